using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyviDor
{
    /// <summary>
    /// The bar along the bottom of one secondary screen: its shortcuts, folder toolbars and clock.
    /// Every setting it shows lives in AppController, keyed by the screen's DeviceName.
    /// </summary>
    internal sealed class ToolbarForm : Form
    {
        /// <summary>
        /// The formats Normalise accepts, with the pattern each one shows. Anything else shows
        /// date-time-minutes, as Normalise stores it.
        /// </summary>
        private static readonly string[][] ClockFormats =
        {
            new[] { "time-minutes", "HH:mm" },
            new[] { "time-seconds", "HH:mm:ss" },
            new[] { "date", "yyyy-MM-dd" },
            new[] { "date-time-minutes", "yyyy-MM-dd HH:mm" },
            new[] { "date-time-seconds", "yyyy-MM-dd HH:mm:ss" },
            new[] { "date-time-offset", "yyyy-MM-dd HH:mm zzz" },
            new[] { "full", "yyyy-MM-dd'T'HH:mm:sszzz" }
        };
        private static readonly int[] ClockFontSizes = { 8, 9, 11, 13 };

        private readonly AppController controller;
        private readonly ToolTip toolTip = new ToolTip();
        private readonly Label clockLabel;
        private readonly Timer clockTimer;
        private readonly List<Button> shortcutButtons = new List<Button>();
        private readonly List<Button> folderButtons = new List<Button>();
        private readonly List<Image> buttonImages = new List<Image>();
        private Screen screen;
        private bool closingFromController;
        private bool appBarRegistered;
        private int appBarCallbackMessage;
        private bool dragging;
        private int dragStartCursorX;
        private int dragStartLeft;

        public string DeviceName { get; private set; }

        public ToolbarForm(AppController controller, Screen screen)
        {
            this.controller = controller;
            this.screen = screen;
            DeviceName = screen.DeviceName;
            Text = "SyviDor";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            MouseUp += ShowBarMenuOnRightClick;

            clockLabel = new Label();
            clockLabel.TextAlign = ContentAlignment.MiddleCenter;
            clockLabel.MouseUp += ShowBarMenuOnRightClick;
            Controls.Add(clockLabel);
            ApplyClockFont();

            clockTimer = new Timer();
            clockTimer.Interval = 1000;
            clockTimer.Tick += delegate { controller.RunSafely("Updating the clock", UpdateClock); };
            clockTimer.Start();

            RebuildItems();
            PositionBar(true);
        }

        /// <summary>
        /// Places the bar along the bottom of its screen. The screen is looked up again by name,
        /// because a Screen object goes stale after a display change.
        /// </summary>
        public void PositionBar(bool firstPlacement)
        {
            screen = CurrentScreen();
            Rectangle bounds = new Rectangle(screen.Bounds.Left, screen.Bounds.Bottom - controller.Config.barHeight, screen.Bounds.Width, controller.Config.barHeight);
            if (controller.GetReserveScreenSpace(DeviceName))
                bounds = ReserveBottomEdge(bounds);
            else
                RemoveAppBar();

            Bounds = bounds;
            LayoutBar();
            // A display change can leave the bar below other topmost windows, so later placements
            // raise it again.
            if (!firstPlacement)
                BringToFront();
        }

        public void CloseFromController()
        {
            closingFromController = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the controller closes a bar; Alt+F4 would leave its screen without one until
            // the next display refresh.
            if (!closingFromController && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RemoveAppBar();
            clockTimer.Stop();
            clockTimer.Dispose();
            ClearItems();
            toolTip.Dispose();
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // The shell sends ABN_POSCHANGED when the taskbar or another AppBar changes the edge,
            // and the bar asks for its place again.
            if (appBarRegistered && m.Msg == appBarCallbackMessage && m.WParam.ToInt64() == NativeMethods.ABN_POSCHANGED)
                controller.RunSafely("Placing the toolbar again", delegate { PositionBar(false); });
            base.WndProc(ref m);
        }

        private Screen CurrentScreen()
        {
            return Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, DeviceName, StringComparison.OrdinalIgnoreCase)) ?? screen;
        }

        /// <summary>
        /// Registers the bar as an AppBar on the bottom edge, so maximised windows stop above it,
        /// and returns the place the shell gives it.
        /// </summary>
        private Rectangle ReserveBottomEdge(Rectangle proposed)
        {
            NativeMethods.APPBARDATA data = NewAppBarData();
            if (!appBarRegistered)
            {
                appBarCallbackMessage = NativeMethods.RegisterWindowMessage("SyviDor.AppBarMessage");
                data.uCallbackMessage = unchecked((uint)appBarCallbackMessage);
                NativeMethods.SHAppBarMessage(NativeMethods.ABM_NEW, ref data);
                appBarRegistered = true;
            }

            data.uEdge = NativeMethods.ABE_BOTTOM;
            data.rc = new NativeMethods.RECT { Left = proposed.Left, Top = proposed.Top, Right = proposed.Right, Bottom = proposed.Bottom };
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_QUERYPOS, ref data);
            // The shell may raise the bottom edge above another AppBar; the bar keeps its height.
            data.rc.Top = data.rc.Bottom - proposed.Height;
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_SETPOS, ref data);
            return Rectangle.FromLTRB(data.rc.Left, data.rc.Top, data.rc.Right, data.rc.Bottom);
        }

        private void RemoveAppBar()
        {
            if (!appBarRegistered) return;
            NativeMethods.APPBARDATA data = NewAppBarData();
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_REMOVE, ref data);
            appBarRegistered = false;
        }

        private NativeMethods.APPBARDATA NewAppBarData()
        {
            return new NativeMethods.APPBARDATA { cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.APPBARDATA)), hWnd = Handle };
        }

        private void ShowBarMenuOnRightClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                controller.RunSafely("Showing the toolbar menu", delegate { BuildBarMenu().Show(Cursor.Position); });
        }

        private List<ShortcutItem> Shortcuts()
        {
            return ListForThisScreen(controller.Config.monitors);
        }

        private List<FolderToolbarItem> FolderToolbars()
        {
            return ListForThisScreen(controller.Config.folderToolbars);
        }

        /// <summary>
        /// The screen's list in a per-screen dictionary, added when the screen has none yet.
        /// </summary>
        private List<T> ListForThisScreen<T>(Dictionary<string, List<T>> lists)
        {
            List<T> list;
            if (!lists.TryGetValue(DeviceName, out list) || list == null)
                lists[DeviceName] = list = new List<T>();
            return list;
        }

        private void RebuildItems()
        {
            ClearItems();
            foreach (ShortcutItem item in Shortcuts())
            {
                ShortcutItem shortcut = item;
                Button button = NewBarButton();
                button.Image = LoadShortcutImage(shortcut);
                buttonImages.Add(button.Image);
                toolTip.SetToolTip(button, shortcut.name);
                button.Click += delegate { controller.RunSafely("Launching " + shortcut.name, delegate { Launcher.Open(shortcut, CurrentScreen(), shortcut.forceToMonitor || controller.GetLaunchOnMonitor(DeviceName)); }); };
                button.MouseUp += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Right) controller.RunSafely("Showing the shortcut menu", delegate { BuildShortcutMenu(shortcut).Show(Cursor.Position); }); };
                shortcutButtons.Add(button);
            }

            foreach (FolderToolbarItem item in FolderToolbars())
            {
                FolderToolbarItem folder = item;
                Button button = NewBarButton();
                button.Text = folder.name + " »";
                button.Tag = folder;
                toolTip.SetToolTip(button, folder.path);
                button.MouseDown += delegate(object sender, MouseEventArgs e)
                {
                    dragging = false;
                    dragStartCursorX = Cursor.Position.X;
                    dragStartLeft = button.Left;
                };
                button.MouseMove += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) DragFolderToolbar(button); };
                button.MouseUp += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left && dragging)
                        controller.RunSafely("Moving a folder toolbar", delegate { dragging = false; folder.xPosition = button.Left; controller.SaveConfig(); LayoutBar(); });
                    else if (e.Button == MouseButtons.Left)
                        controller.RunSafely("Opening the folder toolbar " + folder.name, delegate { BuildFolderMenu(folder).Show(button, new Point(0, 0), ToolStripDropDownDirection.AboveRight); });
                    else if (e.Button == MouseButtons.Right)
                        controller.RunSafely("Showing the folder toolbar menu", delegate { BuildFolderToolbarMenu(folder).Show(Cursor.Position); });
                };
                folderButtons.Add(button);
            }

            Controls.AddRange(shortcutButtons.Concat(folderButtons).ToArray());
            LayoutBar();
        }

        private Button NewBarButton()
        {
            Button button = new Button();
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(64, 64, 64);
            button.TabStop = false;
            button.UseMnemonic = false;
            return button;
        }

        private void ClearItems()
        {
            foreach (Button button in shortcutButtons.Concat(folderButtons))
            {
                Controls.Remove(button);
                button.Dispose();
            }
            shortcutButtons.Clear();
            folderButtons.Clear();
            // A Button does not dispose its Image, so the bar releases the icons it drew.
            foreach (Image image in buttonImages)
                image.Dispose();
            buttonImages.Clear();
        }

        private Image LoadShortcutImage(ShortcutItem item)
        {
            int size = controller.Config.iconSize;
            using (Bitmap source = NativeMethods.GetShortcutImage(item))
            {
                Bitmap scaled = new Bitmap(size, size);
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, size, size);
                }
                return scaled;
            }
        }

        /// <summary>
        /// The clock sits at the right end; the shortcuts are aligned as a group, and folder
        /// toolbars without a place of their own follow them in list order.
        /// </summary>
        private void LayoutBar()
        {
            int height = ClientSize.Height;
            int clockWidth = TextRenderer.MeasureText(clockLabel.Text, clockLabel.Font).Width + 16;
            clockLabel.SetBounds(ClientSize.Width - clockWidth, 0, clockWidth, height);

            int size = Math.Min(controller.Config.iconSize + 8, height);
            foreach (Button button in folderButtons)
                button.Size = new Size(TextRenderer.MeasureText(button.Text, button.Font).Width + 20, height - 8);
            // Folder toolbars without a place of their own belong to the aligned group.
            List<Button> following = folderButtons.Where(button => ((FolderToolbarItem)button.Tag).xPosition < 0).ToList();
            int groupWidth = shortcutButtons.Count * size + following.Sum(button => button.Width + 4);
            string alignment = controller.GetAlignment(DeviceName);
            int x = alignment == "left" ? 4 : alignment == "right" ? clockLabel.Left - 4 - groupWidth : (ClientSize.Width - groupWidth) / 2;
            foreach (Button button in shortcutButtons)
            {
                button.SetBounds(x, (height - size) / 2, size, size);
                x += size;
            }

            foreach (Button button in folderButtons)
            {
                int xPosition = ((FolderToolbarItem)button.Tag).xPosition;
                button.Location = new Point(xPosition < 0 ? x + 4 : FolderToolbarLeft(button, xPosition), 4);
                if (xPosition < 0) x += button.Width + 4;
            }
        }

        private void DragFolderToolbar(Button button)
        {
            int offset = Cursor.Position.X - dragStartCursorX;
            // A small wobble during a click is not a drag.
            if (!dragging && Math.Abs(offset) < SystemInformation.DragSize.Width) return;
            dragging = true;
            button.Left = FolderToolbarLeft(button, dragStartLeft + offset);
        }

        /// <summary>
        /// A placed folder toolbar stays on the bar, left of the clock.
        /// </summary>
        private int FolderToolbarLeft(Button button, int left)
        {
            return Math.Max(0, Math.Min(left, clockLabel.Left - button.Width));
        }

        private void UpdateClock()
        {
            string text = FormatClock(controller.GetClockFormat(DeviceName), DateTime.Now);
            if (clockLabel.Text == text) return;
            bool widthChanged = clockLabel.Text.Length != text.Length;
            clockLabel.Text = text;
            if (widthChanged) LayoutBar();
        }

        private static string FormatClock(string format, DateTime time)
        {
            string[] known = ClockFormats.FirstOrDefault(pair => pair[0] == format) ?? ClockFormats[3];
            return time.ToString(known[1], CultureInfo.InvariantCulture);
        }

        private void ApplyClockFont()
        {
            Font old = clockLabel.Font;
            clockLabel.Font = new Font(Font.FontFamily, controller.GetClockFontSize(DeviceName), FontStyle.Regular, GraphicsUnit.Point);
            if (old != Font) old.Dispose();
            clockLabel.Text = FormatClock(controller.GetClockFormat(DeviceName), DateTime.Now);
            LayoutBar();
        }

        /// <summary>
        /// Menus are built for each click, so their check marks are current, and disposed once
        /// closed.
        /// </summary>
        private ContextMenuStrip NewMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Closed += delegate { controller.DisposeMenuLater(menu); };
            return menu;
        }

        internal ContextMenuStrip BuildBarMenu()
        {
            ContextMenuStrip menu = NewMenu();
            menu.Items.Add("Add command shortcut...", null, delegate { controller.RunSafely("Adding a shortcut", AddShortcut); });
            menu.Items.Add("Add folder toolbar...", null, delegate { controller.RunSafely("Adding a folder toolbar", AddFolderToolbar); });
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem alignmentMenu = new ToolStripMenuItem("Alignment");
            string currentAlignment = controller.GetAlignment(DeviceName);
            foreach (string[] choice in new[] { new[] { "left", "Left" }, new[] { "centre", "Centre" }, new[] { "right", "Right" } })
            {
                string alignment = choice[0];
                ToolStripMenuItem item = new ToolStripMenuItem(choice[1], null, delegate { controller.RunSafely("Changing the alignment", delegate { controller.SetAlignment(DeviceName, alignment); LayoutBar(); }); });
                item.Checked = alignment == currentAlignment;
                alignmentMenu.DropDownItems.Add(item);
            }
            menu.Items.Add(alignmentMenu);

            ToolStripMenuItem clockMenu = new ToolStripMenuItem("Clock");
            string currentFormat = controller.GetClockFormat(DeviceName);
            foreach (string[] pair in ClockFormats)
            {
                string format = pair[0];
                ToolStripMenuItem item = new ToolStripMenuItem(format + "  (" + FormatClock(format, DateTime.Now) + ")", null, delegate { controller.RunSafely("Changing the clock format", delegate { controller.SetClockFormat(DeviceName, format); UpdateClock(); }); });
                item.Checked = format == currentFormat;
                clockMenu.DropDownItems.Add(item);
            }
            clockMenu.DropDownItems.Add(new ToolStripSeparator());
            int currentSize = controller.GetClockFontSize(DeviceName);
            foreach (int fontSize in ClockFontSizes)
            {
                int size = fontSize;
                ToolStripMenuItem item = new ToolStripMenuItem(size + " pt", null, delegate { controller.RunSafely("Changing the clock size", delegate { controller.SetClockFontSize(DeviceName, size); ApplyClockFont(); }); });
                item.Checked = size == currentSize;
                clockMenu.DropDownItems.Add(item);
            }
            menu.Items.Add(clockMenu);
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem reserveItem = new ToolStripMenuItem("Reserve screen space", null, delegate
            {
                controller.RunSafely("Changing screen reservation", delegate
                {
                    controller.PreserveDesktopIconsWhile(delegate
                    {
                        controller.SetReserveScreenSpace(DeviceName, !controller.GetReserveScreenSpace(DeviceName));
                        PositionBar(false);
                    });
                });
            });
            reserveItem.Checked = controller.GetReserveScreenSpace(DeviceName);
            menu.Items.Add(reserveItem);

            ToolStripMenuItem launchItem = new ToolStripMenuItem("Force launched windows to this monitor", null, delegate
            {
                controller.RunSafely("Changing launch placement", delegate { controller.SetLaunchOnMonitor(DeviceName, !controller.GetLaunchOnMonitor(DeviceName)); });
            });
            launchItem.Checked = controller.GetLaunchOnMonitor(DeviceName);
            menu.Items.Add(launchItem);
            return menu;
        }

        internal ContextMenuStrip BuildShortcutMenu(ShortcutItem shortcut)
        {
            ContextMenuStrip menu = NewMenu();
            menu.Items.Add("Edit...", null, delegate { controller.RunSafely("Editing a shortcut", delegate { EditShortcut(shortcut); }); });
            menu.Items.Add("Remove", null, delegate { controller.RunSafely("Removing a shortcut", delegate { Shortcuts().Remove(shortcut); controller.SaveConfig(); RebuildItems(); }); });
            return menu;
        }

        internal ContextMenuStrip BuildFolderToolbarMenu(FolderToolbarItem folder)
        {
            ContextMenuStrip menu = NewMenu();
            menu.Items.Add("Remove folder toolbar", null, delegate { controller.RunSafely("Removing a folder toolbar", delegate { FolderToolbars().Remove(folder); controller.SaveConfig(); RebuildItems(); }); });
            return menu;
        }

        private void AddShortcut()
        {
            ShortcutItem created;
            if (!ShortcutEditorForm.TryEdit(this, null, out created)) return;
            Shortcuts().Add(created);
            controller.SaveConfig();
            RebuildItems();
        }

        private void EditShortcut(ShortcutItem shortcut)
        {
            ShortcutItem edited;
            if (!ShortcutEditorForm.TryEdit(this, shortcut, out edited)) return;
            List<ShortcutItem> shortcuts = Shortcuts();
            int index = shortcuts.IndexOf(shortcut);
            if (index < 0) return;
            shortcuts[index] = edited;
            controller.SaveConfig();
            RebuildItems();
        }

        private void AddFolderToolbar()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the folder to show as a toolbar";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                FolderToolbars().Add(FolderToolbarItem.FromPath(dialog.SelectedPath));
                controller.SaveConfig();
                RebuildItems();
            }
        }

        /// <summary>
        /// Drops down the folder's contents, as Windows 7's toolbars do. The menu's icons are
        /// released with it.
        /// </summary>
        internal ContextMenuStrip BuildFolderMenu(FolderToolbarItem folder)
        {
            ContextMenuStrip menu = NewMenu();
            List<Image> menuImages = new List<Image>();
            menu.Disposed += delegate { foreach (Image image in menuImages) image.Dispose(); };
            FillFolderMenu(menu.Items, Environment.ExpandEnvironmentVariables(folder.path), menuImages);
            return menu;
        }

        private void FillFolderMenu(ToolStripItemCollection items, string folderPath, List<Image> menuImages)
        {
            foreach (string directory in Directory.GetDirectories(folderPath).Where(IsShown).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string subfolder = directory;
                ToolStripMenuItem item = new ToolStripMenuItem(Path.GetFileName(subfolder));
                // A subfolder is read only when it opens; the placeholder gives it its arrow.
                item.DropDownItems.Add("(empty)");
                item.DropDownOpening += delegate
                {
                    controller.RunSafely("Opening " + subfolder, delegate
                    {
                        if (item.Tag != null) return;
                        item.Tag = subfolder;
                        item.DropDownItems[0].Dispose();
                        FillFolderMenu(item.DropDownItems, subfolder, menuImages);
                    });
                };
                items.Add(item);
            }

            foreach (string file in Directory.GetFiles(folderPath).Where(IsShown).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string target = file;
                Image icon = NativeMethods.TryLoadIconImage(target, 0, true);
                if (icon != null) menuImages.Add(icon);
                items.Add(new ToolStripMenuItem(Path.GetFileName(target), icon, delegate
                {
                    controller.RunSafely("Opening " + target, delegate { Launcher.Open(new ShortcutItem { name = Path.GetFileName(target), path = target }, CurrentScreen(), controller.GetLaunchOnMonitor(DeviceName)); });
                }));
            }

            if (items.Count == 0)
                items.Add(new ToolStripMenuItem("(empty)") { Enabled = false });
        }

        private static bool IsShown(string path)
        {
            // Explorer hides hidden files such as desktop.ini, and so does the toolbar.
            return (File.GetAttributes(path) & FileAttributes.Hidden) == 0;
        }
    }
}
