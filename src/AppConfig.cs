using System;
using System.Collections.Generic;

namespace SyviDor
{
    /// <summary>
    /// The settings that config.json holds. Field names are the JSON keys, and the per-screen
    /// dictionaries are keyed by Screen.DeviceName.
    /// </summary>
    internal sealed class AppConfig
    {
        /// <summary>
        /// Left at 0 here, so a file that lacks it reads as written before versions existed and
        /// Normalise runs every migration for it.
        /// </summary>
        public int version;
        public bool startWithWindows;
        public int barHeight = 48;
        public int iconSize = 32;
        public Dictionary<string, List<ShortcutItem>> monitors = new Dictionary<string, List<ShortcutItem>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> alignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> launchOnMonitor = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> reserveScreenSpace = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> clockFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> clockFontSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<FolderToolbarItem>> folderToolbars = new Dictionary<string, List<FolderToolbarItem>>(StringComparer.OrdinalIgnoreCase);
    }
}
