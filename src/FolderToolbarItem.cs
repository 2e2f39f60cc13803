using System.IO;

namespace SyviDor
{
    /// <summary>
    /// A Windows 7-style toolbar that drops down the contents of one folder.
    /// </summary>
    internal sealed class FolderToolbarItem
    {
        public string path;
        public string name;
        /// <summary>
        /// The toolbar's left edge on its bar. -1 places it automatically, right after the
        /// shortcuts.
        /// </summary>
        public int xPosition = -1;

        public static FolderToolbarItem FromPath(string path)
        {
            string cleaned = ShortcutItem.CleanPath(path);
            // A drive root such as C:\ has no last part, so it keeps its own text as the name.
            string name = Path.GetFileName(cleaned.TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(name)) name = cleaned;
            return new FolderToolbarItem { path = cleaned, name = name };
        }
    }
}
