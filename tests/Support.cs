using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviDor.Tests
{
    /// <summary>
    /// Shared steps: settings files, the program with its bar for "Display 1", menus and dialogs.
    /// </summary>
    internal static class Ui
    {
        public const string Device = "Display 1";
        private const string TempRoot = "/tmp/syvidor-tests/temp";
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static Ui()
        {
            if (Directory.Exists(TempRoot))
                Directory.Delete(TempRoot, true);
        }

        /// <summary>
        /// Deletes the settings folder, which the run settings put under the tests' own home.
        /// </summary>
        public static string FreshSettings()
        {
            string folder = ConfigStore.SettingsDirectory;
            Assert.Equal("/tmp/syvidor-tests/home/.config/SyviDor", folder);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            return folder;
        }

        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(TempRoot, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Writes config.json, or the file with that suffix; single quotes stand for double ones.
        /// </summary>
        public static void WriteConfig(string json, string suffix = "")
        {
            Directory.CreateDirectory(ConfigStore.SettingsDirectory);
            File.WriteAllText(ConfigStore.ConfigPath + suffix, json.Replace('\'', '"'));
        }

        /// <summary>
        /// Reads the settings as the program does when it starts, with no notice expected.
        /// </summary>
        public static AppConfig Load()
        {
            AppConfig config = null;
            Quiet(delegate { config = ConfigStore.Load(); });
            return config;
        }

        public static List<ShortcutItem> Shortcuts(AppConfig config)
        {
            return config.monitors[Device];
        }

        /// <summary>
        /// Starts the program as Main does, hands its only bar to the body, and always exits.
        /// </summary>
        public static void Run(Action<AppController, ToolbarForm> body)
        {
            AppController controller = null;
            Quiet(delegate { controller = new AppController(); });
            try
            {
                body(controller, Application.OpenForms.OfType<ToolbarForm>().Single());
            }
            finally
            {
                controller.ExitApplication();
            }
        }

        public static List<Button> Buttons(ToolbarForm bar)
        {
            return bar.Controls.OfType<Button>().OrderBy(b => b.Left).ToList();
        }

        public static string[] Tips(ToolbarForm bar)
        {
            ToolTip tip = (ToolTip)typeof(ToolbarForm).GetField("toolTip", Private).GetValue(bar);
            return Buttons(bar).Select(tip.GetToolTip).ToArray();
        }

        /// <summary>
        /// The menu item at the end of a path of texts, each matching the start of an item's text.
        /// </summary>
        public static ToolStripMenuItem Item(ToolStrip menu, params string[] path)
        {
            ToolStripItemCollection items = menu.Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith(text, StringComparison.Ordinal));
                items = item.DropDownItems;
            }
            return item;
        }

        public static void Click(ToolStrip menu, params string[] path)
        {
            Quiet(Item(menu, path).PerformClick);
        }

        public static void Quiet(Action action)
        {
            Assert.Empty(Modal(action));
        }

        /// <summary>
        /// Runs the action while a timer, ticking inside this thread's modal loops, records each form
        /// that comes on top of them (a message box by its message, another form by its title) and
        /// hands it to the next handler, or closes it. Handlers run through BeginInvoke, so a box they
        /// open gets a loop in which the timer goes on. A form still open after 20 s fails the test.
        /// </summary>
        public static List<string> Modal(Action action, params Action<Form>[] handlers)
        {
            List<string> seen = new List<string>();
            Form current = null;
            bool timedOut = false;
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form[] modal = Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !f.IsDisposed).ToArray();
                    timedOut |= DateTime.UtcNow > deadline;
                    if (timedOut)
                        Array.ForEach(modal, f => f.Close());
                    Form top = modal.LastOrDefault();
                    if (timedOut || top == null || top == current)
                        return;
                    current = top;
                    FieldInfo message = top.GetType().GetField("msgbox_text", Private);
                    seen.Add(message == null ? top.Text : (string)message.GetValue(top));
                    Action<Form> handler = (seen.Count <= handlers.Length ? handlers[seen.Count - 1] : null) ?? (f => f.Close());
                    top.BeginInvoke(new MethodInvoker(delegate { handler(top); }));
                };
                timer.Start();
                action();
            }
            Assert.False(timedOut, "A dialog stayed open: " + string.Join(" | ", seen));
            return seen;
        }

        public static List<string> Modal(ToolStripMenuItem item, params Action<Form>[] handlers)
        {
            return Modal(item.PerformClick, handlers);
        }

        /// <summary>
        /// Fills the editor's boxes that are given (not null), then presses Save or Cancel.
        /// </summary>
        public static Action<Form> Editor(string name, string program, string arguments = null, string folder = null, bool save = true)
        {
            return delegate(Form form)
            {
                string[] values = { name, program, arguments, folder };
                string[] boxes = { "nameBox", "programBox", "argumentsBox", "workingDirectoryBox" };
                for (int i = 0; i < boxes.Length; i++)
                    if (values[i] != null)
                        ((TextBox)typeof(ShortcutEditorForm).GetField(boxes[i], Private).GetValue(form)).Text = values[i];
                ((Button)(save ? typeof(ShortcutEditorForm).GetField("okButton", Private).GetValue(form) : form.CancelButton)).PerformClick();
            };
        }
    }
}
