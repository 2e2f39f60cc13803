/*
 * Drives the running toolbar end to end through its controller, its bar form and its menus, then
 * checks the saved settings, the registry, the log and what the bar shows. Each test first calls
 * Ui.FreshSettings, and Ui.WriteConfig can seed a config before the run. Ui.Run hands the lambda a
 * live controller and the bar on Ui.Device, and closes everything when the lambda returns. A
 * second Ui.Run then stands for a restart, so whatever it sees came back from the saved file.
 * Ui.Load reads that file again, which proves each change was written to disk and not only held in
 * memory.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyviDor.Tests
{
    public class BarTests
    {
        /// <summary>
        /// The per-user Run key; Windows starts the programs whose values are listed under it when
        /// the user logs on.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartShowsOneBarAlongTheBottomOfTheSecondaryScreenAndExitClosesIt()
        {
            Ui.FreshSettings();
            ToolbarForm shown = null;
            Ui.Run((controller, bar) =>
            {
                shown = bar;
                Assert.Equal(Ui.Device, bar.DeviceName);
                Assert.True(bar.Visible);
                // The bar spans the whole screen width and is 48 px tall; 672 + 48 = 720, so its
                // bottom edge is at y 720.
                Assert.Equal(new Rectangle(0, 672, 1280, 48), bar.Bounds);
                // Rebuilding the bars again must reuse this form, so Single fails if a second
                // ToolbarForm was left open.
                Ui.Quiet(controller.RebuildBars);
                Assert.Same(bar, Application.OpenForms.OfType<ToolbarForm>().Single());
                // Carriage returns are stripped so the check holds with either line ending; the
                // file starts with version 12 and a false startup flag, indented by two spaces.
                string json = File.ReadAllText(ConfigStore.ConfigPath).Replace("\r", "");
                Assert.StartsWith("{\n  \"version\": 12,\n  \"startWithWindows\": false,\n", json);
            });
            // After Ui.Run returns, the form it handed out must be disposed and no ToolbarForm may
            // remain open.
            Assert.True(shown.IsDisposed);
            Assert.Empty(Application.OpenForms.OfType<ToolbarForm>());
        }

        [Fact]
        public void StartWithWindowsSetsTheRunValueAndTheSetting()
        {
            Ui.FreshSettings();
            Ui.Run((controller, bar) =>
            {
                Ui.Quiet(controller.ToggleStartup);
                // The Run value is the executable path wrapped in quotes, so a path that contains
                // spaces still starts as one program.
                Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
                Assert.True(Ui.Load().startWithWindows);

                // Loading the settings puts back a Run value that they ask for.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    key.DeleteValue("SyviDor");
                // Loading must not clear the setting when the value has gone; it writes the value
                // back instead, as the NotNull check shows.
                Assert.True(Ui.Load().startWithWindows);
                Assert.NotNull(RunValue());

                Ui.Quiet(controller.ToggleStartup);
                // Toggling again removes the value entirely, so RunValue gives null rather than an
                // empty string.
                Assert.Null(RunValue());
                Assert.False(Ui.Load().startWithWindows);
            });
        }

        /// <summary>
        /// Returns null both when the Run key is missing and when it has no SyviDor value.
        /// </summary>
        private static object RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key == null ? null : key.GetValue("SyviDor");
        }

        [Fact]
        public void BarMenuSettingsAreSavedAndShownAgainAfterARestart()
        {
            Ui.FreshSettings();
            Ui.Run((controller, bar) =>
            {
                // Each click is followed by a fresh Load, so every menu change must reach the file
                // at once.
                Ui.Click(bar.BuildBarMenu(), "Alignment", "Right");
                Assert.Equal("right", Ui.Load().alignments[Ui.Device]);
                Ui.Click(bar.BuildBarMenu(), "Clock", "time-seconds");
                Assert.Equal("time-seconds", Ui.Load().clockFormats[Ui.Device]);
                Ui.Click(bar.BuildBarMenu(), "Clock", "13 pt");
                Assert.Equal(13, Ui.Load().clockFontSizes[Ui.Device]);
                // This toggle reads false afterwards, so reserving screen space starts out on;
                // forcing launched windows starts out off.
                Ui.Click(bar.BuildBarMenu(), "Reserve screen space");
                Assert.False(Ui.Load().reserveScreenSpace[Ui.Device]);
                Ui.Click(bar.BuildBarMenu(), "Force launched windows");
                Assert.True(Ui.Load().launchOnMonitor[Ui.Device]);
            });
            Ui.Run((controller, bar) =>
            {
                // A single menu is built here and checked item by item, so each check reflects the
                // restored state.
                ContextMenuStrip menu = bar.BuildBarMenu();
                Assert.True(Ui.Item(menu, "Alignment", "Right").Checked);
                Assert.True(Ui.Item(menu, "Clock", "time-seconds").Checked);
                Assert.True(Ui.Item(menu, "Clock", "13 pt").Checked);
                Assert.False(Ui.Item(menu, "Reserve screen space").Checked);
                Assert.True(Ui.Item(menu, "Force launched windows").Checked);
                // The 13 pt size from the first run has to reach the clock label's font, not only
                // the checked menu item.
                Assert.Equal(13f, bar.Controls.OfType<Label>().Single().Font.SizeInPoints);
            });
        }

        [Fact]
        public void ShortcutsAreAddedEditedAlignedAndRemovedThroughTheBar()
        {
            Ui.FreshSettings();
            string folder = Ui.TempFolder();
            Ui.Run((controller, bar) =>
            {
                // The editor is the only window shown. With no name given, the name becomes the
                // program's file name, xterm, and "-title first" becomes the arguments.
                Assert.Equal(new[] { "Add command shortcut" }, Ui.Modal(Ui.Item(bar.BuildBarMenu(), "Add command shortcut"), Ui.Editor("", "xterm -title first")));
                Ui.Modal(Ui.Item(bar.BuildBarMenu(), "Add command shortcut"), Ui.Editor("Shell", "/bin/sh", "-c true", folder));
                Assert.Equal(new[] { "xterm|xterm|-title first|", "Shell|/bin/sh|-c true|" + folder },
                    Ui.Shortcuts(Ui.Load()).Select(s => s.name + "|" + s.path + "|" + s.arguments + "|" + s.workingDirectory));
                Assert.Equal(new[] { "xterm", "Shell" }, Ui.Tips(bar));

                ShortcutItem[] items = Ui.Shortcuts(controller.Config).ToArray();
                // Passing null for the program keeps the path as it was, since only the name
                // changes in the next check.
                Assert.Equal(new[] { "Edit shortcut" }, Ui.Modal(Ui.Item(bar.BuildShortcutMenu(items[1]), "Edit..."), Ui.Editor("Renamed", null)));
                // Cancelling the editor leaves items[0] unchanged on disk and on the bar.
                Ui.Modal(Ui.Item(bar.BuildShortcutMenu(items[0]), "Edit..."), Ui.Editor("Nope", "/bin/false", save: false));
                Assert.Equal(new[] { "xterm|xterm|-title first", "Renamed|/bin/sh|-c true" },
                    Ui.Shortcuts(Ui.Load()).Select(s => s.name + "|" + s.path + "|" + s.arguments));
                Assert.Equal(new[] { "xterm", "Renamed" }, Ui.Tips(bar));

                Ui.Click(bar.BuildBarMenu(), "Alignment", "Left");
                // Buttons sit 4 px from the left edge, 40 px apart.
                Assert.Equal(new[] { 4, 44 }, Ui.Buttons(bar).Select(b => b.Left));
                Ui.Click(bar.BuildBarMenu(), "Alignment", "Centre");
                // Two 40 px steps make an 80 px group, and (1280 − 80) / 2 = 600 centres it.
                Assert.Equal(new[] { 600, 640 }, Ui.Buttons(bar).Select(b => b.Left));
                Ui.Click(bar.BuildBarMenu(), "Alignment", "Right");
                // With right alignment, the last button ends 4 px before the clock.
                Assert.Equal(bar.Controls.OfType<Label>().Single().Left - 4, Ui.Buttons(bar).Last().Right);

                // Remove acts at once with no confirmation, and the remaining tooltips update with
                // it.
                Ui.Click(bar.BuildShortcutMenu(items[0]), "Remove");
                Assert.Equal("Renamed", Ui.Shortcuts(Ui.Load()).Single().name);
                Assert.Equal(new[] { "Renamed" }, Ui.Tips(bar));
            });
        }

        [Fact]
        public void ClockShowsEachFormatAndAnUnknownOneAsDateTimeMinutes()
        {
            Ui.FreshSettings();
            // The file holds the unknown format "weekday", so the clock falls back to date, space
            // and minutes.
            Ui.WriteConfig("{'version': 12, 'clockFormats': {'Display 1': 'weekday'}}");
            Ui.Run((controller, bar) =>
            {
                Label clock = bar.Controls.OfType<Label>().Single();
                // The clock must use digits with these separators, such as 2024-05-01 13:07
                // +02:00.
                const string Date = @"\d{4}-\d\d-\d\d", Time = @"\d\d:\d\d", Offset = @"[+-]\d\d:\d\d";
                Assert.Matches("^" + Date + " " + Time + "$", clock.Text);
                string[][] formats =
                {
                    new[] { "time-minutes", Time },
                    new[] { "time-seconds", Time + @":\d\d" },
                    new[] { "date", Date },
                    new[] { "date-time-minutes", Date + " " + Time },
                    new[] { "date-time-seconds", Date + " " + Time + @":\d\d" },
                    new[] { "date-time-offset", Date + " " + Time + " " + Offset },
                    new[] { "full", Date + "T" + Time + @":\d\d" + Offset }
                };
                foreach (string[] format in formats)
                {
                    // The menu item text starts with the format name, two spaces and "(", so this
                    // prefix picks that item.
                    Ui.Click(bar.BuildBarMenu(), "Clock", format[0] + "  (");
                    Assert.Matches("^" + format[1] + "$", clock.Text);
                }
            });
        }

        [Fact]
        public void FolderToolbarDropsDownItsFolderKeepsWhereItIsDraggedAndIsRemoved()
        {
            Ui.FreshSettings();
            string root = Ui.TempFolder(), empty = Ui.TempFolder();
            Directory.CreateDirectory(Path.Combine(root, "Sub"));
            // The files are created in the order b then a, so the later check proves the menu
            // sorts its items rather than keeping disk order.
            foreach (string file in new[] { "Sub/inner.txt", "b.txt", "a.txt" })
                File.WriteAllText(Path.Combine(root, file), "");
            Ui.WriteConfig("{'version': 12, 'folderToolbars': {'Display 1': [{'path': '" + root + "'}, {'path': '" + empty + "'}]}}");
            int dragged = 0;
            Ui.Run((controller, bar) =>
            {
                FolderToolbarItem[] folders = controller.Config.folderToolbars[Ui.Device].ToArray();
                ContextMenuStrip menu = bar.BuildFolderMenu(folders[0]);
                // The subfolder comes first and the files follow in name order.
                Assert.Equal(new[] { "Sub", "a.txt", "b.txt" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                ToolStripMenuItem sub = (ToolStripMenuItem)menu.Items[0];
                // The subfolder's contents are only checked after the menu is shown and its
                // drop-down is opened.
                Ui.Quiet(delegate { menu.Show(bar, Point.Empty); sub.ShowDropDown(); });
                Assert.Equal("inner.txt", sub.DropDownItems.Cast<ToolStripItem>().Single().Text);
                menu.Close();
                // An empty folder still gets a menu, with one disabled "(empty)" item.
                ToolStripItem placeholder = bar.BuildFolderMenu(folders[1]).Items.Cast<ToolStripItem>().Single();
                Assert.Equal("(empty)", placeholder.Text);
                Assert.False(placeholder.Enabled);

                // Placed automatically, toolbars go with the aligned group; a drag places one, and
                // the group closes up behind it at once.
                Ui.Click(bar.BuildBarMenu(), "Alignment", "Right");
                Button[] buttons = Ui.Buttons(bar).ToArray();
                // The button text is the folder's name followed by " »".
                Assert.Equal(Path.GetFileName(root) + " »", buttons[0].Text);
                int groupRight = bar.Controls.OfType<Label>().Single().Left - 4;
                Assert.Equal(groupRight, buttons[1].Right);
                // The cursor moves from x 700 to x 500, so the dragged button should end up 200 px
                // left of where it started.
                dragged = buttons[1].Left - 200;
                Cursor.Position = new Point(700, 690);
                Mouse(buttons[1], "OnMouseDown");
                Cursor.Position = new Point(500, 690);
                Mouse(buttons[1], "OnMouseMove");
                // The mouse-up saves the new place as the toolbar's xPosition, and the other
                // button slides right to fill the gap.
                Ui.Quiet(() => Mouse(buttons[1], "OnMouseUp"));
                Assert.Equal(dragged, Ui.Load().folderToolbars[Ui.Device][1].xPosition);
                Assert.Equal(groupRight, buttons[0].Right);

                // Removing the first toolbar leaves only the dragged empty one in the file.
                Ui.Click(bar.BuildFolderToolbarMenu(folders[0]), "Remove folder toolbar");
                Assert.Equal(empty, Ui.Load().folderToolbars[Ui.Device].Single().path);
            });
            // After the restart, the one remaining button sits at the saved xPosition instead of
            // joining the aligned group.
            Ui.Run((controller, bar) => Assert.Equal(dragged, Ui.Buttons(bar).Single().Left));
        }

        /// <summary>
        /// OnMouseDown, OnMouseMove and OnMouseUp are protected members of Control, so they are
        /// called through reflection. The arguments are always a left click at (5, 5), so any
        /// movement has to come from Cursor.Position.
        /// </summary>
        private static void Mouse(Control control, string method)
        {
            MouseEventArgs left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { left });
        }

        [Fact]
        public void FailingActionsAreShownAndLoggedAndTheBarKeepsWorking()
        {
            // Under Mono the shell cannot open a .log file, so opening the new log fails and says so.
            Ui.FreshSettings();
            // Exactly one message is shown, and it reports the failure.
            Assert.StartsWith("Opening the error log failed.", Assert.Single(Ui.Modal(ConfigStore.OpenErrorLog)));
            // Opening the log creates it first, with a header saying nothing has been recorded
            // yet.
            Assert.StartsWith("No errors have been recorded.\r\n", File.ReadAllText(ErrorLog.LogPath));

            string gone = Ui.TempFolder();
            Ui.WriteConfig("{'version': 12, 'folderToolbars': {'Display 1': [{'path': '" + gone + "', 'name': 'Gone'}]}}");
            // The folder is deleted only after the config names it, so the toolbar is loaded for a
            // path that no longer exists.
            Directory.Delete(gone);
            Ui.Run((controller, bar) =>
            {
                // Clicking the toolbar of a folder that has gone fails inside RunSafely.
                string seen = Assert.Single(Ui.Modal(() => Mouse(Ui.Buttons(bar).Single(), "OnMouseUp")));
                // The message names the action and the toolbar, followed by a blank line before
                // the details.
                Assert.StartsWith("Opening the folder toolbar Gone failed.\r\n\r\n", seen);
                // Each log entry starts with a closing bracket and the action, followed on the
                // next line by the exception type.
                Assert.Contains("] Opening the folder toolbar Gone\r\nSystem.IO.DirectoryNotFoundException", File.ReadAllText(ErrorLog.LogPath));

                // A save that fails is shown and logged, and the next one goes through.
                Directory.CreateDirectory(ConfigStore.ConfigPath + ".tmp");
                // A directory sitting at the temporary file's path makes the save fail before
                // config.json is touched.
                Assert.StartsWith("Saving settings failed.\r\n\r\n", Assert.Single(Ui.Modal(Ui.Item(bar.BuildBarMenu(), "Alignment", "Left"))));
                Assert.Contains("] Saving settings\r\n", File.ReadAllText(ErrorLog.LogPath));
                Directory.Delete(ConfigStore.ConfigPath + ".tmp");
                // Once the directory is removed, the very next save succeeds, so a failed save
                // leaves nothing stuck.
                Ui.Click(bar.BuildBarMenu(), "Alignment", "Right");
                Assert.Equal("right", Ui.Load().alignments[Ui.Device]);
            });
        }

        [Fact]
        public void ShortcutImagesFallBackAndTheBarDrawsThemAtTheIconSize()
        {
            Ui.FreshSettings();
            string folder = Ui.TempFolder();
            string red = Icon(folder, "red.ico", Color.Red), blue = Icon(folder, "blue.ico", Color.Blue);
            // An iconPath that can be read wins over the program's own icon.
            Assert.Equal(Color.Red.ToArgb(), Centre(NativeMethods.GetShortcutImage(new ShortcutItem { path = blue, iconPath = red })));
            // When the iconPath file is missing, the icon comes from path instead.
            Assert.Equal(Color.Blue.ToArgb(), Centre(NativeMethods.GetShortcutImage(new ShortcutItem { path = blue, iconPath = folder + "/gone.ico" })));
            // When neither file exists, the image equals the generic application icon.
            Assert.Equal(Centre(SystemIcons.Application.ToBitmap()), Centre(NativeMethods.GetShortcutImage(new ShortcutItem { path = folder + "/gone" })));

            // iconSize 24 makes the bar draw the 16 px icon at 24 × 24.
            Ui.WriteConfig("{'version': 12, 'iconSize': 24, 'monitors': {'Display 1': [{'path': '/bin/sh', 'iconPath': '" + red + "'}]}}");
            Ui.Run((controller, bar) =>
            {
                Bitmap image = (Bitmap)Ui.Buttons(bar).Single().Image;
                Assert.Equal(new Size(24, 24), image.Size);
                // The centre of a 24 px image is (12, 12).
                Assert.Equal(Color.Red.ToArgb(), image.GetPixel(12, 12).ToArgb());
            });
        }

        /// <summary>
        /// Writes a 16 × 16 icon of one solid colour, so any pixel of it shows that colour, and
        /// returns the file's path.
        /// </summary>
        private static string Icon(string folder, string name, Color color)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (FileStream stream = File.Create(path))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(color);
                System.Drawing.Icon.FromHandle(bitmap.GetHicon()).Save(stream);
            }
            return path;
        }

        /// <summary>
        /// Reads the middle pixel and disposes the image, so each caller passes in a bitmap it no
        /// longer needs.
        /// </summary>
        private static int Centre(Bitmap image)
        {
            Assert.NotNull(image);
            using (image)
                return image.GetPixel(image.Width / 2, image.Height / 2).ToArgb();
        }
    }
}
