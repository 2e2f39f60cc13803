/*
 * Starts a toolbar shortcut through the shell and, when asked, pulls the window it opens onto a
 * chosen monitor. Open wraps OpenCore so that failures are logged instead of thrown. OpenCore
 * records the candidate windows, the foreground window and the expected process names before
 * launching, then hands them and the started process ID to WatchAndMove on a thread-pool thread.
 * WatchAndMove polls for about 6.4 seconds and matches windows by process ID, by being new since
 * the snapshot, by a foreground change or by process name; MoveWindowToScreen centres each match
 * in the target working area. The snapshot must be taken before Process.Start, or the new window
 * would already be part of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SyviDor
{
    internal static class Launcher
    {
        /// <summary>
        /// Public entry point: any exception escaping OpenCore is reported through ErrorLog.Show
        /// and does not reach the caller.
        /// </summary>
        public static void Open(ShortcutItem item, Screen targetScreen, bool forceToScreen)
        {
            try
            {
                OpenCore(item, targetScreen, forceToScreen);
            }
            catch (Exception ex)
            {
                ErrorLog.Show("Launching a toolbar shortcut", ex);
            }
        }

        private static void OpenCore(ShortcutItem item, Screen targetScreen, bool forceToScreen)
        {
            // An item with no path launches nothing and starts no watcher.
            if (item == null || string.IsNullOrWhiteSpace(item.path))
            {
                return;
            }

            HashSet<IntPtr> before = null;
            IntPtr previousForeground = IntPtr.Zero;
            TargetDisplay target = null;
            HashSet<string> expectedProcessNames = null;

            // Pre-launch state is captured only when placement is requested; if any part of the
            // capture throws, placement is switched off and the shortcut still launches normally.
            if (forceToScreen && targetScreen != null)
            {
                try
                {
                    before = NativeMethods.GetCandidateWindows();
                    previousForeground = NativeMethods.GetForegroundWindow();
                    // The watcher works only from these two copied values, taken at click time.
                    target = new TargetDisplay
                    {
                        DeviceName = targetScreen.DeviceName,
                        WorkingArea = targetScreen.WorkingArea
                    };
                    expectedProcessNames = GetExpectedProcessNames(item);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Preparing monitor placement", ex);
                    forceToScreen = false;
                }
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = item.ExpandedPath;
            psi.Arguments = item.arguments ?? "";
            // Shell execution lets the path be a document, folder or URL as well as an executable,
            // and in that mode Process.Start can return null when no new process is created, so
            // started is null-checked below.
            psi.UseShellExecute = true;

            // An explicit working directory wins; otherwise the folder of an existing file path is
            // used, and for anything else none is set.
            if (!string.IsNullOrWhiteSpace(item.workingDirectory))
            {
                psi.WorkingDirectory = item.ExpandedWorkingDirectory;
            }
            else
            {
                try
                {
                    if (File.Exists(item.ExpandedPath))
                    {
                        psi.WorkingDirectory = Path.GetDirectoryName(item.ExpandedPath);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Resolving shortcut working directory", ex);
                }
            }

            Process started = null;
            try
            {
                started = Process.Start(psi);
            }
            catch (Exception ex)
            {
                // A failed launch is shown to the user and logged, and it ends the call before any
                // watcher starts.
                MessageBox.Show(
                    "The shortcut could not be opened.\r\n\r\n" + ex.Message,
                    "SyviDor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                ErrorLog.Write("Process.Start failed for " + item.CommandLine, ex);
                return;
            }

            // Without placement, the Process handle is released at once.
            if (!forceToScreen || target == null)
            {
                if (started != null)
                {
                    started.Dispose();
                }
                return;
            }

            // startedPid stays 0 when no Process came back or its Id could not be read, and
            // WatchAndMove treats 0 as meaning that no PID match is possible. The handle is
            // disposed in finally either way, so only the number reaches the watcher.
            uint startedPid = 0;
            if (started != null)
            {
                try
                {
                    startedPid = unchecked((uint)started.Id);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Reading the launched process ID", ex);
                }
                finally
                {
                    started.Dispose();
                }
            }

            // Polling runs on a pool thread so the UI thread is not blocked for several seconds;
            // errors there are logged, not shown.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    WatchAndMove(before, previousForeground, startedPid, target, expectedProcessNames);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Monitoring a launched application window", ex);
                }
            });
        }

        /// <summary>
        /// Polls 32 times at 200 ms intervals, about 6.4 seconds in all. moved records the handles
        /// already placed; a placed window is moved again only when it is found off the target
        /// monitor, so a window that jumps back is corrected, but one that stays put is not
        /// re-centred on every round.
        /// </summary>
        private static void WatchAndMove(HashSet<IntPtr> before, IntPtr previousForeground, uint startedPid, TargetDisplay target, HashSet<string> expectedProcessNames)
        {
            HashSet<IntPtr> moved = new HashSet<IntPtr>();

            for (int attempt = 0; attempt < 32; attempt++)
            {
                Thread.Sleep(200);

                HashSet<IntPtr> current;
                try
                {
                    current = NativeMethods.GetCandidateWindows();
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Enumerating windows after launch", ex);
                    continue;
                }

                // Direct process match. This catches normal EXEs.
                foreach (IntPtr hWnd in current)
                {
                    try
                    {
                        uint pid;
                        NativeMethods.GetWindowThreadProcessId(hWnd, out pid);

                        bool directPidMatch = startedPid != 0 && pid == startedPid;
                        // Any window missing from the pre-launch snapshot counts as launched by
                        // this shortcut, whichever process owns it.
                        bool brandNewWindow = before != null && !before.Contains(hWnd);

                        if ((directPidMatch || brandNewWindow) &&
                            (!moved.Contains(hWnd) || !IsOnScreen(hWnd, target)))
                        {
                            MoveWindowToScreen(hWnd, target);
                            moved.Add(hWnd);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write("Inspecting a candidate application window", ex);
                    }
                }

                // Single-instance fallback. Needed when clicking a shortcut opens
                // an already-running app owned by another process.
                try
                {
                    // Covers a foreground window that changed since launch and is among the
                    // candidates. It is moved if it belongs to the started PID, if its process has
                    // an expected name, or if it is new since the snapshot.
                    IntPtr foreground = NativeMethods.GetForegroundWindow();
                    if (foreground != IntPtr.Zero &&
                        foreground != previousForeground &&
                        current.Contains(foreground))
                    {
                        uint fgPid;
                        NativeMethods.GetWindowThreadProcessId(foreground, out fgPid);

                        bool foregroundBrandNew = before != null && !before.Contains(foreground);
                        if (((startedPid != 0 && fgPid == startedPid) ||
                             ProcessMatches(fgPid, expectedProcessNames) ||
                             foregroundBrandNew) &&
                            (!moved.Contains(foreground) || !IsOnScreen(foreground, target)))
                        {
                            MoveWindowToScreen(foreground, target);
                            moved.Add(foreground);
                        }
                    }

                    // Process-name fallback for apps that hand off to another PID.
                    if (moved.Count == 0 && attempt >= 4 && expectedProcessNames != null && expectedProcessNames.Count > 0)
                    {
                        IntPtr match = IntPtr.Zero;
                        int matchCount = 0;
                        foreach (IntPtr hWnd in current)
                        {
                            uint pid;
                            NativeMethods.GetWindowThreadProcessId(hWnd, out pid);
                            if (ProcessMatches(pid, expectedProcessNames))
                            {
                                match = hWnd;
                                matchCount++;
                                if (matchCount > 1)
                                {
                                    break;
                                }
                            }
                        }

                        if (matchCount == 1 && match != IntPtr.Zero)
                        {
                            MoveWindowToScreen(match, target);
                            moved.Add(match);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Applying single-instance window placement", ex);
                }
            }
        }

        /// <summary>
        /// Collects case-insensitive base names from the expanded path, from any target
        /// FindProcessStartTarget pulls out of the arguments, and from the automatic icon path. A
        /// path ending in notepad.exe adds "notepad", which is the form that Process.ProcessName
        /// reports.
        /// </summary>
        private static HashSet<string> GetExpectedProcessNames(ShortcutItem item)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (item == null)
            {
                return names;
            }

            AddProcessName(names, item.ExpandedPath);

            string processStartTarget = ShortcutItem.FindProcessStartTarget(item.arguments);
            if (!string.IsNullOrWhiteSpace(processStartTarget))
            {
                AddProcessName(names, processStartTarget);
            }

            try
            {
                AddProcessName(names, item.ResolveAutomaticIconPath());
            }
            catch
            {
                // Icon resolution is only a process-name fallback clue.
            }

            return names;
        }

        private static void AddProcessName(HashSet<string> names, string pathOrName)
        {
            if (names == null || string.IsNullOrWhiteSpace(pathOrName))
            {
                return;
            }

            try
            {
                // Each hint is cleaned and its environment variables expanded before the extension
                // is stripped; a hint that yields an empty name is skipped.
                string expanded = Environment.ExpandEnvironmentVariables(ShortcutItem.CleanPath(pathOrName));
                string name = Path.GetFileNameWithoutExtension(expanded);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }
            catch
            {
                // Ignore relative or malformed hints.
            }
        }

        /// <summary>
        /// A PID of 0 or an empty name set never matches, and a process that has exited or cannot
        /// be opened also gives false.
        /// </summary>
        private static bool ProcessMatches(uint pid, HashSet<string> expectedProcessNames)
        {
            if (pid == 0 || expectedProcessNames == null || expectedProcessNames.Count == 0)
            {
                return false;
            }

            try
            {
                using (Process p = Process.GetProcessById(unchecked((int)pid)))
                {
                    return expectedProcessNames.Contains(p.ProcessName);
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsOnScreen(IntPtr hWnd, TargetDisplay target)
        {
            try
            {
                // Screen.FromHandle picks the monitor that holds most of the window. Any failure
                // counts as off-screen, so the caller moves the window again.
                Screen current = Screen.FromHandle(hWnd);
                return string.Equals(current.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void MoveWindowToScreen(IntPtr hWnd, TargetDisplay target)
        {
            try
            {
                if (!NativeMethods.IsWindow(hWnd))
                {
                    return;
                }

                NativeMethods.RECT rect;
                if (!NativeMethods.GetWindowRect(hWnd, out rect))
                {
                    return;
                }

                // A maximized window is restored first so that SetWindowPos sets its normal bounds
                // on the target monitor; it is then maximized again there, which makes it fill the
                // new monitor.
                bool wasZoomed = NativeMethods.IsZoomed(hWnd);
                if (wasZoomed)
                {
                    NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
                }

                Rectangle area = target.WorkingArea;
                // The size is clamped to at least 480×320 and to at most the working area less 80
                // px, but never below 480×320. For a 1920×1040 area and a 2000×900 window, width
                // becomes 1840 and height stays 900.
                int width = Math.Max(480, rect.Right - rect.Left);
                int height = Math.Max(320, rect.Bottom - rect.Top);
                width = Math.Min(width, Math.Max(480, area.Width - 80));
                height = Math.Min(height, Math.Max(320, area.Height - 80));

                // The window is centred with at least a 20 px margin. In the example above, x is
                // left+40 and y is top+70. On an area narrower than 520 px, x is left+20 and the
                // 480 px window runs past the right edge.
                int x = area.Left + Math.Max(20, (area.Width - width) / 2);
                int y = area.Top + Math.Max(20, (area.Height - height) / 2);

                // Neither the z-order nor the focus changes, so whatever window the launch
                // activated keeps the focus.
                NativeMethods.SetWindowPos(
                    hWnd,
                    IntPtr.Zero,
                    x,
                    y,
                    width,
                    height,
                    NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);

                if (wasZoomed)
                {
                    NativeMethods.ShowWindow(hWnd, NativeMethods.SW_MAXIMIZE);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Moving a launched window", ex);
            }
        }

        /// <summary>
        /// A plain holder for the target monitor's identity and bounds, passed from the UI thread
        /// to the watcher.
        /// </summary>
        private sealed class TargetDisplay
        {
            public string DeviceName;
            public Rectangle WorkingArea;
        }
    }
}
