/*
 * Tests how shortcut commands are split, named and given icons, the shortcut editor, and
 * launching, including a forced launch onto a chosen screen. The tests create their own files and
 * folders under Ui.TempFolder, so the path checks run against real disk entries. The launch tests
 * start real processes and poll for what they leave behind, because the program runs on its own
 * after Launcher.Open returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyviDor.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void TrySplitCommandLineFindsWhereTheProgramEnds()
        {
            // The folder and file names contain spaces, so the splitter has to find where the
            // program ends without splitting at every space.
            string folder = Directory.CreateDirectory(Path.Combine(Ui.TempFolder(), "My Tools")).FullName;
            string tool = Path.Combine(folder, "my tool");
            File.WriteAllText(tool, "");
            Assert.Null(Split(" "));
            // A quoted empty program is refused, just as blank text is.
            Assert.Null(Split("\"\" -x"));
            Assert.Equal(tool + "|-a \"b c\"", Split("\"" + tool + "\" -a \"b c\""));
            Assert.Equal(tool + "|", Split(tool));
            Assert.Equal(folder + "|", Split(folder));
            // Without quotes, the program is the longest leading text that names an existing file,
            // even across its space.
            Assert.Equal(tool + "|--go now", Split(tool + " --go now"));
            // app.exe does not exist, but its folder does, so the split falls at the first space
            // after that folder.
            Assert.Equal(folder + "/app.exe|--flag x", Split(folder + "/app.exe --flag x"));
            // Outer spaces are trimmed, and a plain name ends at its first space; the rest, inner
            // spaces included, are the arguments.
            Assert.Equal("notepad|readme.txt now", Split(" notepad  readme.txt now "));
        }

        /// <summary>
        /// Joins the two parts with "|", or gives null when the split is refused.
        /// </summary>
        private static string Split(string text)
        {
            string path, arguments;
            return ShortcutItem.TrySplitCommandLine(text, out path, out arguments) ? path + "|" + arguments : null;
        }

        [Fact]
        public void ProcessStartTargetNamesTheShortcutAndGivesItsIcon()
        {
            Assert.Equal("Discord.exe", ShortcutItem.FindProcessStartTarget("--processStart Discord.exe --x"));
            // The flag is matched without regard to case, and a quoted value keeps its space.
            Assert.Equal("My App.exe", ShortcutItem.FindProcessStartTarget("--PROCESSSTART \"My App.exe\""));
            Assert.Null(ShortcutItem.FindProcessStartTarget("--process Discord.exe"));
            Assert.Equal("Discord", ShortcutItem.SuggestName("/opt/Discord/Update.exe", "--processStart Discord.exe"));
            // The name drops quotes and extension; the --processStart target, when present, wins
            // over the program's own name.
            Assert.Equal("Update", ShortcutItem.SuggestName("\"/opt/Discord/Update.exe\"", "--flag"));

            string folder = Ui.TempFolder(), update = Path.Combine(folder, "Update.exe");
            // The version folders compare by number, so 1.0.10 beats 1.0.9; app-9.x is never
            // chosen.
            foreach (string version in new[] { "app-1.0.9", "app-1.0.10", "app-9.x" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, version)).FullName, "Discord.exe"), "");
            ShortcutItem item = new ShortcutItem { path = update, arguments = "--processStart Discord.exe" };
            Assert.Equal(Path.Combine(folder, "app-1.0.10", "Discord.exe"), item.ResolveAutomaticIconPath());
            File.WriteAllText(Path.Combine(folder, "Discord.exe"), "");
            // A target file right next to the program wins over any version folder.
            Assert.Equal(Path.Combine(folder, "Discord.exe"), item.ResolveAutomaticIconPath());
            // An unknown target, or no arguments at all, leads back to the program itself, with
            // its quotes removed.
            Assert.Equal(update, new ShortcutItem { path = "\"" + update + "\"", arguments = "--processStart Slack.exe" }.ResolveAutomaticIconPath());
            Assert.Equal(update, new ShortcutItem { path = update }.ResolveAutomaticIconPath());
        }

        [Fact]
        public void EditorRefusesAnEmptyProgramAndCancelKeepsTheShortcut()
        {
            ShortcutItem original = new ShortcutItem { name = "Shell", path = "/bin/sh", arguments = "-c true" };
            ShortcutItem edited = original;
            bool saved = true;
            // The editor is opened three times, with a message box after each of the first two;
            // the null entries stand for those boxes.
            List<string> seen = Ui.Modal(() => saved = ShortcutEditorForm.TryEdit(null, original, out edited),
                Ui.Editor("Other", " "), null, Ui.Editor(null, "\"\""), null, Ui.Editor(null, null, save: false));
            // A blank program and a quoted empty one each get their own message, and the editor
            // reopens.
            Assert.Equal(new[] { "Edit shortcut", "Enter a program path or command.", "Edit shortcut", "The program path could not be read.", "Edit shortcut" }, seen);
            Assert.False(saved);
            // After a cancel, TryEdit gives false and a null result, and the original is left as
            // it was.
            Assert.Null(edited);
            Assert.Equal("Shell|/bin/sh|-c true", original.name + "|" + original.path + "|" + original.arguments);
        }

        [Fact]
        public void LaunchRunsTheCommandInItsFolderAndReportsAProgramThatCannotStart()
        {
            Ui.FreshSettings();
            string work = Ui.TempFolder(), scripts = Ui.TempFolder(), script = Path.Combine(scripts, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\npwd > out.txt\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            // The first command writes its working directory to out.txt.
            Ui.Quiet(() => Launcher.Open(new ShortcutItem { path = "/bin/sh", arguments = "-c \"pwd > out.txt\"", workingDirectory = work }, null, false));
            // The script has no working directory set, so it runs in its own folder.
            Ui.Quiet(() => Launcher.Open(new ShortcutItem { path = script }, null, false));
            foreach (string folder in new[] { work, scripts })
            {
                string output = Path.Combine(folder, "out.txt");
                // Waits up to 100 × 100 ms = 10 s for the file to appear and hold data.
                for (int i = 0; i < 100 && (!File.Exists(output) || new FileInfo(output).Length == 0); i++)
                    Thread.Sleep(100);
                Assert.Equal(folder + "\n", File.ReadAllText(output));
            }

            string missing = Path.Combine(work, "missing");
            // A missing program brings up exactly one message.
            string seen = Assert.Single(Ui.Modal(() => Launcher.Open(new ShortcutItem { path = missing, arguments = "-x" }, null, false)));
            Assert.StartsWith("The shortcut could not be opened.\r\n\r\n", seen);
            // The log line quotes the program path and then gives the arguments.
            Assert.Contains("] Process.Start failed for \"" + missing + "\" -x\r\n", File.ReadAllText(ErrorLog.LogPath));
        }

        [Fact]
        public void ForcedLaunchMovesTheNewWindowIntoTheTargetScreen()
        {
            Ui.FreshSettings();
            Screen screen = Screen.AllScreens.Single(s => s.DeviceName == Ui.Device);
            // Xterms that were already running are recorded so that neither the search nor the
            // cleanup touches them.
            HashSet<int> earlier = new HashSet<int>(Process.GetProcessesByName("xterm").Select(p => p.Id));
            try
            {
                // The geometry asks for a position far into the screen, so only a move by Launcher
                // can centre the window.
                Ui.Quiet(() => Launcher.Open(new ShortcutItem { path = "xterm", arguments = "-geometry 80x24+1400+820" }, screen, true));
                NativeMethods.RECT rect = new NativeMethods.RECT();
                // Polls for up to 5 s, reading the rectangle of the newest xterm window on each
                // pass.
                for (int i = 0; i < 50 && !Centred(rect, screen.WorkingArea); i++)
                {
                    Thread.Sleep(100);
                    foreach (IntPtr window in NativeMethods.GetCandidateWindows())
                    {
                        uint pid;
                        NativeMethods.GetWindowThreadProcessId(window, out pid);
                        if (!earlier.Contains((int)pid) && Process.GetProcessById((int)pid).ProcessName == "xterm")
                            NativeMethods.GetWindowRect(window, out rect);
                    }
                }
                Assert.True(Centred(rect, screen.WorkingArea), rect.Left + "," + rect.Top + "," + rect.Right + "," + rect.Bottom);
            }
            finally
            {
                // Only the xterms started by this test are killed.
                foreach (Process xterm in Process.GetProcessesByName("xterm").Where(p => !earlier.Contains(p.Id)))
                    xterm.Kill();
            }
        }

        /// <summary>
        /// Where Launcher puts a window of this size: centred in the area, at least 20 px in.
        /// </summary>
        private static bool Centred(NativeMethods.RECT rect, System.Drawing.Rectangle area)
        {
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            // The width and height floors skip windows that are not yet their full size. For a
            // 1280-wide area and a 500-wide window, Left = area.Left + max(20, 390) = area.Left +
            // 390.
            return width >= 480 && height >= 320 && rect.Left == area.Left + Math.Max(20, (area.Width - width) / 2)
                && rect.Top == area.Top + Math.Max(20, (area.Height - height) / 2);
        }
    }
}
