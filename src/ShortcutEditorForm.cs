/*
 * Adds or edits one ShortcutItem in a fixed-size modal dialog with fields for name, program,
 * arguments, working folder, custom icon, icon number and the monitor option. TryEdit opens the
 * form on a Copy of the existing item, so the caller's item is never handed to the form. Leaving a
 * text field, changing the icon number, browsing or showing the form calls UpdateIconPreview,
 * which builds a temporary item with BuildPreviewItem and asks NativeMethods for its image. The
 * browse buttons fill fields from standard dialogs, and BrowseIcon passes the chosen file on to
 * IconPickerForm. SaveShortcut validates the fields, splits a pasted command when Arguments is
 * empty and stores the new ShortcutItem in result before closing with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyviDor
{
    internal sealed class ShortcutEditorForm : Form
    {
        private readonly TextBox nameBox;
        private readonly TextBox programBox;
        private readonly TextBox argumentsBox;
        private readonly TextBox workingDirectoryBox;
        private readonly TextBox iconPathBox;
        private readonly NumericUpDown iconIndexBox;
        private readonly PictureBox iconPreview;
        private readonly Label iconStatus;
        private readonly CheckBox forceMonitorBox;
        private readonly Button okButton;
        /// <summary>
        /// Stays null unless SaveShortcut succeeds; TryEdit checks for null as well as for
        /// DialogResult.OK.
        /// </summary>
        private ShortcutItem result;

        public ShortcutItem Result { get { return result; } }

        private ShortcutEditorForm(ShortcutItem existing)
        {
            // A null existing item means the form is adding a new shortcut, which sets the title
            // here and leaves the fields empty below.
            Text = existing == null ? "Add command shortcut" : "Edit shortcut";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(760, 445);
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            Label intro = new Label();
            intro.AutoSize = false;
            intro.Location = new Point(14, 12);
            intro.Size = new Size(732, 38);
            intro.Text = "Enter a program path and its arguments separately, or paste a complete command into Program / command. A custom icon may be selected from an ICO, EXE, DLL, CPL, OCX, SCR, ICL, or shortcut file.";
            Controls.Add(intro);

            Label nameLabel = MakeLabel("Display name", 58);
            nameBox = MakeTextBox(58, 616);
            Controls.Add(nameLabel);
            Controls.Add(nameBox);

            Label programLabel = MakeLabel("Program / command", 94);
            programBox = MakeTextBox(94, 520);
            // Only leaving the box refreshes the preview, not each keystroke, so no icon lookup
            // runs while a path is half typed.
            programBox.Leave += delegate { UpdateIconPreview(); };
            Controls.Add(programLabel);
            Controls.Add(programBox);

            Button browseProgramButton = MakeButton("Browse...", 656, 91, 90);
            browseProgramButton.Click += delegate { BrowseProgram(); };
            Controls.Add(browseProgramButton);

            Label argumentsLabel = MakeLabel("Arguments", 130);
            argumentsBox = MakeTextBox(130, 616);
            argumentsBox.Leave += delegate { UpdateIconPreview(); };
            Controls.Add(argumentsLabel);
            Controls.Add(argumentsBox);

            Label workingLabel = MakeLabel("Working folder", 166);
            workingDirectoryBox = MakeTextBox(166, 520);
            workingDirectoryBox.Leave += delegate { UpdateIconPreview(); };
            Controls.Add(workingLabel);
            Controls.Add(workingDirectoryBox);

            Button browseWorkingButton = MakeButton("Browse...", 656, 163, 90);
            browseWorkingButton.Click += delegate { BrowseWorkingDirectory(); };
            Controls.Add(browseWorkingButton);

            Label iconLabel = MakeLabel("Custom icon", 202);
            iconPathBox = MakeTextBox(202, 420);
            iconPathBox.Leave += delegate { UpdateIconPreview(); };
            Controls.Add(iconLabel);
            Controls.Add(iconPathBox);

            Button browseIconButton = MakeButton("Choose...", 556, 199, 90);
            browseIconButton.Click += delegate { BrowseIcon(); };
            Controls.Add(browseIconButton);

            Button clearIconButton = MakeButton("Automatic", 656, 199, 90);
            // Setting Value to 0 fires ValueChanged only when the value actually changes, so the
            // explicit call also refreshes the preview when the index was already 0.
            clearIconButton.Click += delegate
            {
                iconPathBox.Text = "";
                iconIndexBox.Value = 0;
                UpdateIconPreview();
            };
            Controls.Add(clearIconButton);

            Label iconIndexLabel = MakeLabel("Icon number", 238);
            iconIndexBox = new NumericUpDown();
            iconIndexBox.Location = new Point(130, 240);
            iconIndexBox.Size = new Size(92, 23);
            iconIndexBox.Minimum = 0;
            iconIndexBox.Maximum = 9999;
            iconIndexBox.ValueChanged += delegate { UpdateIconPreview(); };
            Controls.Add(iconIndexLabel);
            Controls.Add(iconIndexBox);

            Label iconIndexHelp = new Label();
            iconIndexHelp.AutoSize = false;
            iconIndexHelp.Location = new Point(232, 238);
            iconIndexHelp.Size = new Size(310, 28);
            iconIndexHelp.TextAlign = ContentAlignment.MiddleLeft;
            iconIndexHelp.ForeColor = SystemColors.GrayText;
            iconIndexHelp.Text = "Used when the selected EXE or DLL contains several icons.";
            Controls.Add(iconIndexHelp);

            iconPreview = new PictureBox();
            iconPreview.Location = new Point(656, 238);
            iconPreview.Size = new Size(64, 64);
            iconPreview.BorderStyle = BorderStyle.FixedSingle;
            iconPreview.SizeMode = PictureBoxSizeMode.CenterImage;
            Controls.Add(iconPreview);

            iconStatus = new Label();
            iconStatus.AutoSize = false;
            iconStatus.Location = new Point(130, 274);
            iconStatus.Size = new Size(510, 44);
            iconStatus.ForeColor = SystemColors.GrayText;
            iconStatus.Text = "Leave Custom icon empty to use the application icon automatically. Commands using --processStart, including Discord, are resolved to the real application executable where possible.";
            Controls.Add(iconStatus);

            forceMonitorBox = new CheckBox();
            forceMonitorBox.AutoSize = true;
            forceMonitorBox.Location = new Point(14, 326);
            forceMonitorBox.Text = "Force launched application window to this shortcut's monitor";
            // Only an existing item can start with the box checked; a new shortcut starts
            // unchecked.
            forceMonitorBox.Checked = existing != null && existing.forceToMonitor;
            Controls.Add(forceMonitorBox);

            Label monitorHelp = new Label();
            monitorHelp.AutoSize = false;
            monitorHelp.Location = new Point(14, 350);
            monitorHelp.Size = new Size(548, 44);
            monitorHelp.ForeColor = SystemColors.GrayText;
            monitorHelp.Text = "When Arguments is empty, a pasted complete command is split automatically. Environment variables such as %LOCALAPPDATA% are supported in program, working-folder, and icon paths.";
            Controls.Add(monitorHelp);

            okButton = MakeButton("Save", 570, 398, 84);
            okButton.Click += delegate { SaveShortcut(); };
            Controls.Add(okButton);

            Button cancelButton = MakeButton("Cancel", 662, 398, 84);
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;

            if (existing != null)
            {
                nameBox.Text = existing.name == null ? "" : existing.name;
                programBox.Text = existing.path == null ? "" : existing.path;
                argumentsBox.Text = existing.arguments == null ? "" : existing.arguments;
                workingDirectoryBox.Text = existing.workingDirectory == null ? "" : existing.workingDirectory;
                iconPathBox.Text = existing.iconPath == null ? "" : existing.iconPath;
                // NumericUpDown throws when Value is set outside Minimum to Maximum, so the stored
                // index is clamped first; for example, -1 becomes 0 and 12000 becomes 9999.
                iconIndexBox.Value = Math.Max(0, Math.Min((int)iconIndexBox.Maximum, existing.iconIndex));
            }

            // Setting the fields above raises no preview update, apart from a ValueChanged when
            // the index is not 0, so Shown refreshes once with all values in place.
            Shown += delegate { UpdateIconPreview(); };
        }

        private Label MakeLabel(string text, int top)
        {
            // Labels sit at x 14 and are 110 wide, with the matching input column starting at x
            // 130.
            return new Label { Text = text, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(14, top), Size = new Size(110, 27) };
        }

        private TextBox MakeTextBox(int top, int width)
        {
            // The 2-pixel offset aligns the 23-pixel-high text box with its 27-pixel label at the
            // same top.
            return new TextBox { Location = new Point(130, top + 2), Size = new Size(width, 23) };
        }

        private Button MakeButton(string text, int left, int top, int width)
        {
            return new Button { Text = text, Location = new Point(left, top), Size = new Size(width, 27) };
        }

        private void BrowseProgram()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a program, shortcut, or file";
                dialog.Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd;*.com;*.url;*.msc|All files|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                string currentText = programBox.Text.Trim();
                string possiblePath;
                string possibleArguments;
                // Preselects the file in the dialog only when the current text parses as a command
                // and its expanded program path exists on disk.
                if (ShortcutItem.TrySplitCommandLine(currentText, out possiblePath, out possibleArguments) && System.IO.File.Exists(Environment.ExpandEnvironmentVariables(possiblePath)))
                {
                    dialog.FileName = Environment.ExpandEnvironmentVariables(possiblePath);
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Replaces the whole text of the program box with the chosen file, and
                    // suggests a name only while the name box is blank.
                    programBox.Text = dialog.FileName;
                    if (string.IsNullOrWhiteSpace(nameBox.Text))
                    {
                        nameBox.Text = ShortcutItem.SuggestName(dialog.FileName, argumentsBox.Text);
                    }
                    UpdateIconPreview();
                }
            }
        }

        private void BrowseWorkingDirectory()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the shortcut working folder";
                // The folder dialog starts at the current folder only when the expanded text names
                // an existing directory.
                string currentText = Environment.ExpandEnvironmentVariables(workingDirectoryBox.Text.Trim());
                if (System.IO.Directory.Exists(currentText))
                {
                    dialog.SelectedPath = currentText;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    workingDirectoryBox.Text = dialog.SelectedPath;
                    UpdateIconPreview();
                }
            }
        }

        private void BrowseIcon()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose an icon source";
                dialog.Filter = "Icon sources|*.ico;*.exe;*.dll;*.icl;*.cpl;*.ocx;*.scr;*.lnk|Icon files|*.ico|Programs and libraries|*.exe;*.dll;*.icl;*.cpl;*.ocx;*.scr|All files|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                string currentText = Environment.ExpandEnvironmentVariables(iconPathBox.Text.Trim());
                if (System.IO.File.Exists(currentText))
                {
                    dialog.FileName = currentText;
                }

                // Both the file dialog and the icon picker must succeed; cancelling either leaves
                // the icon path and number unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                int selectedIcon;
                // The current icon number is passed so the picker can preselect it.
                if (IconPickerForm.TryPick(this, dialog.FileName, (int)iconIndexBox.Value, out selectedIcon))
                {
                    iconPathBox.Text = dialog.FileName;
                    // Clamps the picked number into the box's 0 to 9999 range before assigning it,
                    // because an out-of-range Value throws.
                    iconIndexBox.Value = Math.Max(iconIndexBox.Minimum, Math.Min(iconIndexBox.Maximum, selectedIcon));
                    UpdateIconPreview();
                }
            }
        }

        private void UpdateIconPreview()
        {
            try
            {
                ShortcutItem previewItem = BuildPreviewItem();
                Image image = NativeMethods.GetShortcutImage(previewItem);
                Image oldImage = iconPreview.Image;
                // The new image is assigned before the old one is disposed, so the PictureBox
                // never displays a disposed image.
                iconPreview.Image = image;
                if (oldImage != null)
                {
                    oldImage.Dispose();
                }

                // The status line reports a custom icon's file and number, or notes that the file
                // is missing while the automatic icon stands in.
                if (previewItem.HasCustomIcon)
                {
                    string expanded = previewItem.ExpandedIconPath;
                    iconStatus.Text = System.IO.File.Exists(expanded)
                        ? "Custom icon: " + expanded + ", icon " + previewItem.iconIndex
                        : "The custom icon file cannot currently be found. The automatic icon will be used until it is available.";
                }
                else
                {
                    string automatic = previewItem.ResolveAutomaticIconPath();
                    // The comparison ignores case; a resolved icon path that differs from the
                    // expanded program path gets the "found at" wording.
                    if (!string.Equals(automatic, previewItem.ExpandedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        iconStatus.Text = "Automatic application icon found at: " + automatic;
                    }
                    else
                    {
                        iconStatus.Text = "Automatic icon from: " + automatic;
                    }
                }
            }
            catch (Exception ex)
            {
                iconStatus.Text = "Icon preview failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds a throwaway item from the current fields for the preview only; unlike
        /// SaveShortcut it never warns and accepts an empty program.
        /// </summary>
        private ShortcutItem BuildPreviewItem()
        {
            string path = programBox.Text.Trim();
            string arguments = argumentsBox.Text.Trim();

            string possiblePath;
            string possibleArguments;
            // The program text is split only when Arguments is empty; with Arguments set to "-x",
            // the program text is used whole as the path.
            if (arguments.Length == 0 && ShortcutItem.TrySplitCommandLine(path, out possiblePath, out possibleArguments))
            {
                path = possiblePath;
                arguments = possibleArguments;
            }

            return new ShortcutItem
            {
                name = nameBox.Text.Trim(),
                path = ShortcutItem.CleanPath(path),
                arguments = arguments,
                workingDirectory = ShortcutItem.CleanPath(workingDirectoryBox.Text),
                iconPath = ShortcutItem.CleanPath(iconPathBox.Text),
                iconIndex = (int)iconIndexBox.Value,
                forceToMonitor = forceMonitorBox.Checked
            };
        }

        /// <summary>
        /// Validates the fields and stores the result; on a warning the form stays open and focus
        /// returns to the program box.
        /// </summary>
        private void SaveShortcut()
        {
            string path = programBox.Text.Trim();
            string arguments = argumentsBox.Text.Trim();
            string finalPath = path;
            string finalArguments = arguments;

            // The check uses the trimmed text, so a program box holding only spaces also shows
            // this warning.
            if (path.Length == 0)
            {
                MessageBox.Show(this, "Enter a program path or command.", "SyviDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                programBox.Focus();
                return;
            }

            if (arguments.Length == 0)
            {
                string possiblePath;
                string possibleArguments;
                // If the text does not parse as a command, the whole trimmed text stays as the
                // path with empty arguments.
                if (ShortcutItem.TrySplitCommandLine(path, out possiblePath, out possibleArguments))
                {
                    finalPath = possiblePath;
                    finalArguments = possibleArguments;
                }
            }
            else
            {
                finalPath = ShortcutItem.CleanPath(path);
            }

            // Every path goes through CleanPath here, including the one already cleaned in the
            // branch above.
            finalPath = ShortcutItem.CleanPath(finalPath);
            // Shows a second warning when cleaning leaves nothing, as opposed to an empty box.
            if (finalPath.Length == 0)
            {
                MessageBox.Show(this, "The program path could not be read.", "SyviDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                programBox.Focus();
                return;
            }

            string name = nameBox.Text.Trim();
            if (name.Length == 0)
            {
                // The name is suggested from the final path and arguments after splitting, not
                // from the raw text in the box.
                name = ShortcutItem.SuggestName(finalPath, finalArguments);
            }

            result = new ShortcutItem
            {
                name = name,
                path = finalPath,
                arguments = finalArguments,
                workingDirectory = ShortcutItem.CleanPath(workingDirectoryBox.Text),
                iconPath = ShortcutItem.CleanPath(iconPathBox.Text),
                iconIndex = (int)iconIndexBox.Value,
                forceToMonitor = forceMonitorBox.Checked
            };
            // DialogResult is set before Close so ShowDialog in TryEdit returns OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The preview image came from GetShortcutImage and belongs to this form, so it is
            // disposed here and the PictureBox is cleared.
            if (disposing && iconPreview != null && iconPreview.Image != null)
            {
                iconPreview.Image.Dispose();
                iconPreview.Image = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A null existing item opens the form in add mode; edited is null whenever false is
        /// returned, including after Cancel.
        /// </summary>
        public static bool TryEdit(IWin32Window owner, ShortcutItem existing, out ShortcutItem edited)
        {
            using (ShortcutEditorForm dialog = new ShortcutEditorForm(existing == null ? null : existing.Copy()))
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK && dialog.Result != null)
                {
                    edited = dialog.Result;
                    return true;
                }
            }

            edited = null;
            return false;
        }
    }
}
