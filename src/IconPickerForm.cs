/*
 * Shows every icon found in a file as 48-pixel tiles in a resizable modal dialog and reports which
 * icon number the user picks. TryPick builds the form, and the constructor lays out the controls
 * and then calls LoadIcons, which fills the shared imageList and iconList through NativeMethods
 * and preselects the current icon. Selecting an item enables the OK button. Double-clicking or
 * pressing OK goes through AcceptSelection, which stores the item's Tag in selectedIndex before
 * closing, and TryPick then reads it through SelectedIconIndex.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SyviDor
{
    internal sealed class IconPickerForm : Form
    {
        /// <summary>
        /// Upper limit on how many icons are extracted, so files reporting very large icon counts
        /// still open quickly.
        /// </summary>
        private const int MaximumDisplayedIcons = 256;
        private readonly ListView iconList;
        private readonly ImageList imageList;
        private readonly Label statusLabel;
        private readonly Button okButton;
        /// <summary>
        /// Holds the icon's number inside the file, taken from an item's Tag, not its position in
        /// the list; it stays 0 until an item is selected.
        /// </summary>
        private int selectedIndex;

        public int SelectedIconIndex { get { return selectedIndex; } }

        private IconPickerForm(string sourcePath, int currentIndex)
        {
            Text = "Choose icon";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(650, 470);
            MinimumSize = new Size(520, 360);
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            Label sourceLabel = new Label();
            sourceLabel.AutoEllipsis = true;
            sourceLabel.Location = new Point(12, 10);
            sourceLabel.Size = new Size(626, 22);
            sourceLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sourceLabel.Text = sourcePath;
            Controls.Add(sourceLabel);

            imageList = new ImageList();
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            imageList.ImageSize = new Size(48, 48);
            // Each image is disposed right after it is added. Mono's ImageList copies it only once
            // its handle exists, so the handle is created first.
            GC.KeepAlive(imageList.Handle);

            iconList = new ListView();
            iconList.Location = new Point(12, 38);
            iconList.Size = new Size(626, 372);
            iconList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            iconList.View = View.LargeIcon;
            iconList.MultiSelect = false;
            iconList.HideSelection = false;
            iconList.LargeImageList = imageList;
            // Double-click and the OK button share AcceptSelection, so both apply the same
            // single-selection check.
            iconList.DoubleClick += delegate { AcceptSelection(); };
            iconList.SelectedIndexChanged += delegate { UpdateSelectionState(); };
            Controls.Add(iconList);

            statusLabel = new Label();
            statusLabel.Location = new Point(12, 419);
            statusLabel.Size = new Size(430, 24);
            statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(statusLabel);

            okButton = new Button();
            okButton.Text = "Use icon";
            okButton.Location = new Point(464, 419);
            okButton.Size = new Size(84, 28);
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Stays disabled until UpdateSelectionState sees exactly one selected item;
            // AcceptButton cannot fire while it is disabled.
            okButton.Enabled = false;
            okButton.Click += delegate { AcceptSelection(); };
            Controls.Add(okButton);

            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(554, 419);
            cancelButton.Size = new Size(84, 28);
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Runs last so that imageList, iconList and statusLabel all exist when LoadIcons fills
            // them.
            LoadIcons(sourcePath, currentIndex);
        }

        private void LoadIcons(string sourcePath, int currentIndex)
        {
            // A null path becomes an empty string, and surrounding whitespace is trimmed before
            // environment variables are expanded.
            string expandedPath = Environment.ExpandEnvironmentVariables(sourcePath == null ? "" : sourcePath.Trim());
            int count = NativeMethods.GetIconCount(expandedPath);
            // An .ico file is treated as holding exactly one icon, whatever GetIconCount returned
            // for it.
            if (string.Equals(Path.GetExtension(expandedPath), ".ico", StringComparison.OrdinalIgnoreCase))
            {
                count = 1;
            }

            // When no icons are reported, one attempt is made with the third argument true; if it
            // also fails the list stays empty and the message below is shown.
            if (count <= 0)
            {
                Image fallbackImage = NativeMethods.TryLoadIconImage(expandedPath, 0, true);
                if (fallbackImage != null)
                {
                    imageList.Images.Add(fallbackImage);
                    fallbackImage.Dispose();
                    iconList.Items.Add(new ListViewItem("0", 0) { Tag = 0 });
                    count = 1;
                }
            }
            else
            {
                // Example: a file reporting 300 icons loads only numbers 0 to 255, and the status
                // line later reads "Showing the first 256 of 300".
                int displayCount = Math.Min(count, MaximumDisplayedIcons);
                for (int i = 0; i < displayCount; i++)
                {
                    Image image = NativeMethods.TryLoadIconImage(expandedPath, i, false);
                    // The retry with true is made only for single-icon files; in a multi-icon file
                    // an icon that fails to load is skipped.
                    if (image == null && count == 1)
                    {
                        image = NativeMethods.TryLoadIconImage(expandedPath, i, true);
                    }

                    if (image != null)
                    {
                        // The image position and the icon number can differ: if icon 1 fails, icon
                        // 2 goes in at image position 1 but keeps Tag 2.
                        int imageIndex = imageList.Images.Count;
                        imageList.Images.Add(image);
                        image.Dispose();
                        iconList.Items.Add(new ListViewItem(i.ToString(), imageIndex) { Tag = i });
                    }
                }
            }

            if (iconList.Items.Count == 0)
            {
                statusLabel.Text = "No selectable icons were found in this file.";
                return;
            }

            // Matches currentIndex against the icon number in Tag, not the list position, so the
            // preselection survives skipped icons.
            foreach (ListViewItem item in iconList.Items)
            {
                if ((int)item.Tag == currentIndex)
                {
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                    break;
                }
            }

            // When currentIndex is not among the loaded icons, the first item is selected instead.
            if (iconList.SelectedItems.Count == 0)
            {
                iconList.Items[0].Selected = true;
                iconList.Items[0].Focused = true;
            }

            if (count > MaximumDisplayedIcons)
            {
                statusLabel.Text = "Showing the first " + MaximumDisplayedIcons + " of " + count + " embedded icons.";
            }
            else
            {
                statusLabel.Text = count + (count == 1 ? " icon found." : " icons found.");
            }
        }

        /// <summary>
        /// When the selection becomes empty, selectedIndex keeps its last value, but the OK button
        /// is disabled.
        /// </summary>
        private void UpdateSelectionState()
        {
            okButton.Enabled = iconList.SelectedItems.Count == 1;
            if (iconList.SelectedItems.Count == 1)
            {
                selectedIndex = (int)iconList.SelectedItems[0].Tag;
            }
        }

        private void AcceptSelection()
        {
            if (iconList.SelectedItems.Count != 1)
            {
                return;
            }

            // Reads the Tag again rather than trusting selectedIndex, so the result does not
            // depend on SelectedIndexChanged having fired.
            selectedIndex = (int)iconList.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // imageList is not in Controls, so the base Dispose does not release it.
                imageList.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// selectedIconIndex is 0 whenever false is returned; a blank or whitespace path returns
        /// false without opening the dialog.
        /// </summary>
        public static bool TryPick(IWin32Window owner, string sourcePath, int currentIndex, out int selectedIconIndex)
        {
            selectedIconIndex = 0;
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return false;
            }

            // ShowDialog does not dispose a modal form when it closes, so the using block releases
            // the form and its imageList.
            using (IconPickerForm dialog = new IconPickerForm(sourcePath, currentIndex))
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    selectedIconIndex = dialog.SelectedIconIndex;
                    return true;
                }
            }

            return false;
        }
    }
}
