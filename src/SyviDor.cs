/*
 * Runs a tray-resident Windows Forms app that keeps a ToolbarForm on each non-primary display and
 * rebuilds the set when displays change. Main holds a session-wide named mutex so a second launch
 * only shows a message, then runs AppController as the application context. AppController loads
 * the config and builds a hidden dispatcher form, the tray icon and its menu, then builds the
 * toolbars. Every rebuild captures the desktop icon layout first and reapplies it on a timer in
 * three passes. Per-display getters supply defaults and normalise values, setters save at once,
 * and ExitApplication tears everything down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyviDor
{
    /// <summary>
    /// Owns the toolbar list, tray objects and restore timer; its members run on the UI thread, and
    /// work from other threads is queued through the host form.
    /// </summary>
    internal sealed class AppController : ApplicationContext
    {
        public AppConfig Config { get; private set; }
        /// <summary>
        /// Holds at most one bar per secondary display, matched by DeviceName without regard to
        /// case.
        /// </summary>
        private readonly List<ToolbarForm> bars = new List<ToolbarForm>();
        /// <summary>
        /// Invisible off-screen form whose window handle is only used as a target for BeginInvoke.
        /// </summary>
        private readonly Form host;
        private readonly NotifyIcon trayIcon;
        private readonly ContextMenuStrip trayMenu;
        private readonly ToolStripMenuItem trayStartupItem;
        private readonly System.Windows.Forms.Timer desktopIconRestoreTimer;
        /// <summary>
        /// Together with desktopIconRestorePass, drives the timed restore: the pass count runs 0 to
        /// 3 for the current snapshot.
        /// </summary>
        private DesktopIconLayoutSnapshot pendingDesktopIconLayout;
        private int desktopIconRestorePass;
        /// <summary>
        /// Set once by ExitApplication; after that, display changes, timer passes and new restores
        /// are ignored.
        /// </summary>
        private bool exiting;

        public AppController()
        {
            Config = ConfigStore.Load();
            host = new Form();
            host.ShowInTaskbar = false;
            host.FormBorderStyle = FormBorderStyle.None;
            host.StartPosition = FormStartPosition.Manual;
            host.Size = new Size(1, 1);
            host.Location = new Point(-32000, -32000);
            host.Opacity = 0;
            // Showing and then hiding the form creates its window handle, which
            // DisplaySettingsChanged and DisposeMenuLater need before they can queue work.
            host.Load += delegate { host.Hide(); };
            // A close that happens during ExitApplication is expected and is not logged.
            host.FormClosed += delegate { if (!exiting) ErrorLog.Write("Hidden dispatcher form closed unexpectedly", null); };

            trayMenu = new ContextMenuStrip();
            trayStartupItem = new ToolStripMenuItem("Start with Windows");
            trayStartupItem.Checked = Config.startWithWindows;
            // Each tray action goes through RunSafely, so a failure is reported and the message
            // loop keeps running.
            trayStartupItem.Click += delegate { RunSafely("Changing Start with Windows", ToggleStartup); };
            trayMenu.Items.Add(trayStartupItem);
            trayMenu.Items.Add("Refresh displays", null, delegate { RunSafely("Refreshing displays", RebuildBars); });
            trayMenu.Items.Add("Open settings folder", null, delegate { RunSafely("Opening settings folder", ConfigStore.OpenSettingsDirectory); });
            trayMenu.Items.Add("Open error log", null, delegate { RunSafely("Opening error log", ConfigStore.OpenErrorLog); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Version / About — " + GetVersionLabel(), null, delegate { RunSafely("Showing version information", ShowAbout); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Exit SyviDor", null, delegate { RunSafely("Exiting application", ExitApplication); });

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "SyviDor";
            trayIcon.Visible = true;
            trayIcon.ContextMenuStrip = trayMenu;
            // A double-click on the tray icon does the same as Refresh displays.
            trayIcon.DoubleClick += delegate { RunSafely("Refreshing displays", RebuildBars); };

            desktopIconRestoreTimer = new System.Windows.Forms.Timer();
            desktopIconRestoreTimer.Interval = 200;
            desktopIconRestoreTimer.Tick += DesktopIconRestoreTimerTick;
            // SystemEvents may raise this event on another thread, so the handler only queues a
            // rebuild onto the host form.
            SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
            host.Show();
            RebuildBars();
        }

        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            try
            {
                // BeginInvoke returns at once, and the rebuild runs later on the UI thread;
                // nothing is queued once exiting or before the handle exists.
                if (!exiting && host.IsHandleCreated && !host.IsDisposed)
                    host.BeginInvoke(new MethodInvoker(delegate { RunSafely("Responding to a display change", RebuildBars); }));
            }
            catch (Exception ex)
            {
                ErrorLog.Write("DisplaySettingsChanged dispatch", ex);
            }
        }

        /// <summary>
        /// A null action is a no-op, and any exception is shown with the context label instead of
        /// propagating.
        /// </summary>
        public void RunSafely(string context, Action action)
        {
            try
            {
                if (action != null) action();
            }
            catch (Exception ex)
            {
                ErrorLog.Show(context, ex);
            }
        }

        /// <summary>
        /// Disposal is posted to the host's message queue, so the menu is disposed only after the
        /// current message finishes; if the host has no handle, the menu is left undisposed.
        /// </summary>
        public void DisposeMenuLater(ContextMenuStrip menu)
        {
            if (menu == null) return;
            try
            {
                if (host.IsHandleCreated && !host.IsDisposed)
                    host.BeginInvoke(new MethodInvoker(delegate
                    {
                        try { if (!menu.IsDisposed) menu.Dispose(); }
                        catch (Exception ex) { ErrorLog.Write("Disposing a temporary menu", ex); }
                    }));
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Scheduling menu disposal", ex);
            }
        }

        public void RebuildBars()
        {
            // The core runs between an icon-layout capture and a scheduled restore.
            PreserveDesktopIconsWhile(RebuildBarsCore);
        }

        private void RebuildBarsCore()
        {
            // ToDictionary throws on a duplicate device name; callers going through RunSafely
            // report that as an error.
            var expected = Screen.AllScreens
                .Where(s => !s.Primary)
                .ToDictionary(s => s.DeviceName, s => s, StringComparer.OrdinalIgnoreCase);

            // Iterates over a copy because bars is modified inside the loop; a bar is dropped from
            // the list even if closing it throws.
            foreach (var bar in bars.ToArray())
                if (!expected.ContainsKey(bar.DeviceName))
                {
                    try { bar.CloseFromController(); }
                    catch (Exception ex) { ErrorLog.Write("Closing a toolbar for a removed display", ex); }
                    bars.Remove(bar);
                }

            foreach (var pair in expected)
            {
                // Displays that already have a bar are only repositioned; a failure to create one
                // bar is reported, and the loop goes on to the other displays.
                var existing = bars.FirstOrDefault(b => string.Equals(b.DeviceName, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                    existing.PositionBar(false);
                else
                    try { var bar = new ToolbarForm(this, pair.Value); bars.Add(bar); bar.Show(); }
                    catch (Exception ex) { ErrorLog.Show("Creating the toolbar for " + pair.Value.DeviceName, ex); }
            }

            RefreshTrayMenu();
        }

        public void PreserveDesktopIconsWhile(Action action)
        {
            // The snapshot is taken before the action, and the finally block schedules the restore
            // even if the action throws; the exception still propagates.
            DesktopIconLayoutSnapshot snapshot = DesktopIconLayout.Capture();
            try
            {
                if (action != null)
                    action();
            }
            finally
            {
                ScheduleDesktopIconRestore(snapshot);
            }
        }

        private void ScheduleDesktopIconRestore(DesktopIconLayoutSnapshot snapshot)
        {
            // A null or empty snapshot schedules nothing, and any restore already pending keeps
            // running.
            if (snapshot == null || snapshot.IsEmpty || exiting)
                return;

            // A new snapshot replaces a pending one and restarts from pass 0 at 200 ms.
            pendingDesktopIconLayout = snapshot;
            desktopIconRestorePass = 0;
            desktopIconRestoreTimer.Stop();
            desktopIconRestoreTimer.Interval = 200;
            desktopIconRestoreTimer.Start();
        }

        private void DesktopIconRestoreTimerTick(object sender, EventArgs e)
        {
            if (pendingDesktopIconLayout == null || exiting)
            {
                desktopIconRestoreTimer.Stop();
                return;
            }

            // Timing: pass 1 runs about 200 ms after scheduling, pass 2 about 600 ms later, and
            // pass 3 about 1200 ms after that (roughly 2 s in all), and then the timer stops.
            DesktopIconLayout.Restore(pendingDesktopIconLayout);
            desktopIconRestorePass++;

            if (desktopIconRestorePass == 1)
                desktopIconRestoreTimer.Interval = 600;
            else if (desktopIconRestorePass == 2)
                desktopIconRestoreTimer.Interval = 1200;
            else
            {
                desktopIconRestoreTimer.Stop();
                pendingDesktopIconLayout = null;
                desktopIconRestorePass = 0;
            }
        }

        public string GetAlignment(string device)
        {
            string value;
            // A missing or blank value becomes "centre", and "Center" or "CENTER" also read as
            // "centre"; other values are only lower-cased.
            if (!Config.alignments.TryGetValue(device, out value) || string.IsNullOrWhiteSpace(value))
                value = "centre";
            value = value.ToLowerInvariant();
            if (value == "center") value = "centre";
            return value;
        }

        public void SetAlignment(string device, string alignment)
        {
            // Setters store the raw value and save the whole config at once; normalisation happens
            // only on read.
            Config.alignments[device] = alignment;
            SaveConfig();
        }

        public bool GetLaunchOnMonitor(string device)
        {
            bool value;
            // Defaults to false when the display has no entry.
            return Config.launchOnMonitor.TryGetValue(device, out value) && value;
        }

        public void SetLaunchOnMonitor(string device, bool enabled)
        {
            Config.launchOnMonitor[device] = enabled;
            SaveConfig();
        }

        public bool GetReserveScreenSpace(string device)
        {
            bool value;
            // Defaults to true when the display has no entry; only a stored false disables it.
            return !Config.reserveScreenSpace.TryGetValue(device, out value) || value;
        }

        public void SetReserveScreenSpace(string device, bool enabled)
        {
            Config.reserveScreenSpace[device] = enabled;
            SaveConfig();
        }

        public string GetClockFormat(string device)
        {
            string value;
            // Defaults to "date-time-minutes" when the value is missing or blank; the result is
            // lower-cased.
            if (!Config.clockFormats.TryGetValue(device, out value) || string.IsNullOrWhiteSpace(value))
                value = "date-time-minutes";
            return value.ToLowerInvariant();
        }

        public void SetClockFormat(string device, string format)
        {
            Config.clockFormats[device] = format;
            SaveConfig();
        }

        public int GetClockFontSize(string device)
        {
            int value;
            if (!Config.clockFontSizes.TryGetValue(device, out value)) value = 9;
            // Only 8, 9, 11 and 13 are accepted; for example, a stored 10 reads back as 9,
            // although SetClockFontSize stores any int.
            if (value != 8 && value != 9 && value != 11 && value != 13) value = 9;
            return value;
        }

        public void SetClockFontSize(string device, int size)
        {
            Config.clockFontSizes[device] = size;
            SaveConfig();
        }

        public string GetVersionLabel()
        {
            Version version = typeof(AppController).Assembly.GetName().Version;
            if (version == null)
                return "v1.0";

            // Build is -1 when the version has only two parts, so 1.2 gives "v1.2.0"; a null
            // version gives "v1.0".
            int build = version.Build < 0 ? 0 : version.Build;
            return "v" + version.Major + "." + version.Minor + "." + build;
        }

        public void ShowAbout()
        {
            Version version = typeof(AppController).Assembly.GetName().Version;
            // The About box shows the full four-part version, while its title uses the short
            // label.
            string shownVersion = version == null ? GetVersionLabel() : version.ToString();
            MessageBox.Show(
                "SyviDor\r\n" +
                "Version " + shownVersion + "\r\n\r\n" +
                "Independent secondary-monitor taskbars with per-screen launchers, Windows AppBar screen reservation, ISO 8601 clock options, custom icons, and Windows 7-style folder toolbars.",
                "SyviDor — " + GetVersionLabel(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        public void ToggleStartup()
        {
            bool desired = !Config.startWithWindows;
            // The config and the tray check change only when ConfigStore.SetStartup reports
            // success.
            if (ConfigStore.SetStartup(desired))
            {
                Config.startWithWindows = desired;
                SaveConfig();
                RefreshTrayMenu();
            }
        }

        public void SaveConfig() { ConfigStore.Save(Config); }

        private void RefreshTrayMenu()
        {
            if (trayStartupItem != null && !trayStartupItem.IsDisposed)
                trayStartupItem.Checked = Config.startWithWindows;
        }

        public void ExitApplication()
        {
            // A second call returns at once, so Dispose and the tray Exit item can both reach this
            // method.
            if (exiting) return;

            // Captured before any bar closes. The three restores are immediate, then after 200 ms,
            // then after 500 ms more, with DoEvents pumping messages between them, because the
            // timer tick ignores passes once exiting is set.
            DesktopIconLayoutSnapshot snapshot = DesktopIconLayout.Capture();
            exiting = true;

            // Unhooks the static SystemEvents handler so it no longer holds this controller.
            try { SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged; } catch { }
            foreach (var bar in bars.ToArray())
            {
                try { bar.CloseFromController(); }
                catch (Exception ex) { ErrorLog.Write("Closing toolbar during exit", ex); }
            }
            bars.Clear();

            try
            {
                DesktopIconLayout.Restore(snapshot);
                Application.DoEvents();
                Thread.Sleep(200);
                DesktopIconLayout.Restore(snapshot);
                Application.DoEvents();
                Thread.Sleep(500);
                DesktopIconLayout.Restore(snapshot);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Preserving desktop icons while exiting", ex);
            }

            try
            {
                desktopIconRestoreTimer.Stop();
                desktopIconRestoreTimer.Dispose();
                pendingDesktopIconLayout = null;
            }
            catch { }
            // Hides the icon before disposing it, and each teardown step is isolated so one
            // failure does not skip the rest.
            try { trayIcon.Visible = false; trayIcon.Dispose(); } catch { }
            try { trayMenu.Dispose(); } catch { }
            try { if (!host.IsDisposed) host.Close(); host.Dispose(); } catch { }
            // Ends the message loop started by Application.Run in Main.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposal outside ExitApplication runs the full exit path first.
            if (disposing && !exiting) ExitApplication();
            base.Dispose(disposing);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool created;
            // A "Local\" mutex is per session; created is false when another instance already owns
            // it, and the mutex stays held until Run returns.
            using (new Mutex(true, "Local\\SyviDor-v0.4", out created))
            {
                if (!created)
                {
                    MessageBox.Show("SyviDor is already running.", "SyviDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Global handlers are installed before the controller is constructed, so startup
                // errors are covered.
                ErrorLog.InstallGlobalHandlers();
                // Exceptions thrown by the constructor or escaping the message loop are shown
                // rather than ending the process silently.
                try { Application.Run(new AppController()); }
                catch (Exception ex) { ErrorLog.Show("Application startup failure", ex); }
            }
        }
    }
}
