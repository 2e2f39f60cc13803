/*
 * Loads, repairs, migrates and saves the application's JSON settings file in a per-user folder
 * under roaming application data, and keeps the per-user Windows startup entry in line with it.
 * Load tries config.json first, then a backslash-repaired reading of it, then the .previous and
 * .tmp files that Save leaves behind, and finally defaults. It may then pull shortcuts from a
 * .broken file when the result has none. Every loaded config passes through Normalise, which
 * clamps values and migrates layouts by their stored version, and is then written back by Save.
 * Save writes to a temporary file and swaps it in, keeping the replaced file as .previous.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyviDor
{
    internal static class ConfigStore
    {
        /// <summary>
        /// Used as the settings folder name, the Run-key value name and every message box caption,
        /// so changing it also changes where settings are looked for and which registry value is
        /// written or deleted.
        /// </summary>
        private const string StartupValueName = "SyviDor";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER in SetStartup, so the entry affects only the current
        /// Windows user.
        /// </summary>
        private const string StartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static string SettingsDirectory
        {
            // Recomputed on each access and not created here, which is why Load, Save and the two
            // Open methods call Directory.CreateDirectory first.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StartupValueName); }
        }

        public static string ConfigPath
        {
            // The companion files .previous, .tmp and .broken are formed by appending a suffix to
            // this full path, so they sit beside it in the same folder.
            get { return Path.Combine(SettingsDirectory, "config.json"); }
        }

        public static AppConfig Load()
        {
            // Created up front because PreserveBrokenConfig and Save write into this folder;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(SettingsDirectory);

            AppConfig loaded = null;
            // Holds the parse failure of config.json itself so the recovery log entries can
            // include it; it stays null if the file was missing or deserialised to null.
            Exception originalError = null;
            bool repairedManualJson = false;
            bool restoredAutomaticBackup = false;
            bool restoredHistoricalBrokenShortcuts = false;

            // Recovery starts only when config.json exists but fails to load; a missing file goes
            // straight to defaults, and a good file skips every fallback below.
            if (File.Exists(ConfigPath) && !TryLoadFile(ConfigPath, out loaded, out originalError))
            {
                // Copied before any recovery so the unreadable text survives even though Save
                // later overwrites config.json.
                string brokenBackup = PreserveBrokenConfig();

                // Second try on the same file with lone backslashes escaped, for hand-written
                // Windows paths such as C:\Tools\App.exe.
                if (TryLoadRepairedJson(ConfigPath, out loaded))
                {
                    repairedManualJson = true;
                    ErrorLog.Write("Repaired manually edited config.json. Original preserved at " + brokenBackup, originalError);
                }
                else
                {
                    // Save's File.Replace moves the replaced config here, so this holds the
                    // settings as they were before the most recent save.
                    string previousPath = ConfigPath + ".previous";
                    if (TryLoadFile(previousPath, out loaded, out _))
                    {
                        restoredAutomaticBackup = true;
                        ErrorLog.Write("Restored settings from config.json.previous. Broken file preserved at " + brokenBackup, originalError);
                    }
                    else
                    {
                        // Save writes here first and File.Replace or File.Move then removes it, so
                        // a .tmp file normally exists only when a save stopped partway.
                        string temporaryPath = ConfigPath + ".tmp";
                        if (TryLoadFile(temporaryPath, out loaded, out _))
                        {
                            restoredAutomaticBackup = true;
                            ErrorLog.Write("Restored settings from config.json.tmp. Broken file preserved at " + brokenBackup, originalError);
                        }
                    }
                }
            }

            // When config.json is missing or every fallback failed, defaults are used and no
            // message box is shown; the broken text survives in the timestamped copy and, after
            // Save's replace, in .previous.
            if (loaded == null)
            {
                loaded = new AppConfig();
            }

            string historicalBrokenPath = ConfigPath + ".broken";
            // Only a config with no entries at all, counting both monitor lists and folder
            // toolbars, is replaced from the .broken file, so a config the user has filled is
            // never overwritten by it.
            if (CountShortcuts(loaded) == 0 && File.Exists(historicalBrokenPath))
            {
                AppConfig historical;
                Exception recoveryError;
                // Same two-stage read as for config.json: strict first, then the backslash repair.
                // recoveryError keeps the strict failure for the log even when the repair
                // succeeds.
                bool historicalLoaded = TryLoadFile(historicalBrokenPath, out historical, out recoveryError);
                if (!historicalLoaded)
                {
                    historicalLoaded = TryLoadRepairedJson(historicalBrokenPath, out historical);
                }

                if (historicalLoaded && historical != null)
                {
                    // Normalised before counting so null items and folder toolbars with blank
                    // paths are dropped and do not count as recovered shortcuts.
                    Normalise(historical);
                    if (CountShortcuts(historical) > 0)
                    {
                        // Runs before Save overwrites config.json, so the empty file being
                        // replaced keeps a timestamped copy.
                        PreserveCurrentResetConfig();
                        loaded = historical;
                        restoredHistoricalBrokenShortcuts = true;
                        ErrorLog.Write("Recovered shortcuts from the v0.5 config.json.broken file", recoveryError);
                    }
                }
            }

            // Runs on every path, including defaults and the already normalised historical config,
            // so Save and callers always get clamped values and case-insensitive dictionaries.
            Normalise(loaded);
            // Written back even when nothing was repaired, which stamps version 12 and puts the
            // normalised values on disk.
            Save(loaded);
            // Re-applied on each load so the Run entry follows the saved flag and points at the
            // executable's current location.
            SetStartup(loaded.startWithWindows);

            if (restoredHistoricalBrokenShortcuts)
            {
                // Renamed once its items are saved in config.json; left in place, it would refill
                // a config that the user empties later, on every start.
                try
                {
                    File.Move(historicalBrokenPath, historicalBrokenPath + "-recovered-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                }
                catch (Exception ex)
                {
                    // A failed rename is only logged and does not stop the load.
                    ErrorLog.Write("Retiring the recovered config.json.broken", ex);
                }
            }

            // At most one message is shown, in this priority: historical recovery, manual-JSON
            // repair, backup restore. The last two exclude each other, but the historical flag can
            // be set together with either.
            if (restoredHistoricalBrokenShortcuts)
            {
                MessageBox.Show(
                    "SyviDor recovered your shortcuts from the config.json.broken file created by the previous version. The empty reset configuration was also preserved in the settings folder.",
                    StartupValueName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (repairedManualJson)
            {
                MessageBox.Show(
                    "SyviDor repaired config.json after a manual edit. Your settings were retained and the original text was preserved as a broken-config backup in the settings folder.",
                    StartupValueName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (restoredAutomaticBackup)
            {
                MessageBox.Show(
                    "SyviDor could not read config.json, so it restored the previous automatic backup instead of resetting all settings. The unreadable file was preserved in the settings folder.",
                    StartupValueName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return loaded;
        }

        /// <summary>
        /// Sums list lengths across the per-monitor shortcut lists and the folder-toolbar lists,
        /// skipping null dictionaries and null lists; monitors with 3 and 0 items plus one toolbar
        /// list of 2 gives 5. Raw entries are counted, so null items count unless Normalise ran
        /// first.
        /// </summary>
        private static int CountShortcuts(AppConfig config)
        {
            if (config == null)
            {
                return 0;
            }

            int count = 0;
            if (config.monitors != null)
            {
                foreach (KeyValuePair<string, List<ShortcutItem>> pair in config.monitors)
                {
                    if (pair.Value != null)
                    {
                        count += pair.Value.Count;
                    }
                }
            }

            if (config.folderToolbars != null)
            {
                foreach (KeyValuePair<string, List<FolderToolbarItem>> pair in config.folderToolbars)
                {
                    if (pair.Value != null)
                    {
                        count += pair.Value.Count;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Copies config.json to config.empty-reset-&lt;stamp&gt;.json with no numeric suffix; with
        /// overwrite false an existing file of that name makes the copy throw, and the catch logs
        /// it so Load continues.
        /// </summary>
        private static void PreserveCurrentResetConfig()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return;
                }

                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string resetPath = Path.Combine(SettingsDirectory, "config.empty-reset-" + stamp + ".json");
                File.Copy(ConfigPath, resetPath, false);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Preserving the empty reset configuration", ex);
            }
        }

        /// <summary>
        /// Strict read: a missing path, an exception or a null deserialisation result all return
        /// false, with error set only for an exception; result is null whenever false is returned.
        /// </summary>
        private static bool TryLoadFile(string path, out AppConfig result, out Exception error)
        {
            result = null;
            error = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                result = Serializer.Deserialize<AppConfig>(text);
                return result != null;
            }
            catch (Exception ex)
            {
                error = ex;
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Unlike TryLoadFile it does not check existence first; a missing file throws inside the
        /// try and is logged as a failed repair.
        /// </summary>
        private static bool TryLoadRepairedJson(string path, out AppConfig result)
        {
            result = null;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                string repaired = EscapeManualWindowsPathBackslashes(text);
                result = Serializer.Deserialize<AppConfig>(repaired);
                return result != null;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Automatic JSON repair failed", ex);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the backup path for log text, or a placeholder sentence when the copy fails, so
        /// callers can put either straight into a message.
        /// </summary>
        private static string PreserveBrokenConfig()
        {
            try
            {
                // The stamp has one-second resolution; a name already taken in the same second
                // gets -2, -3 and so on, so config.broken-<stamp>.json existing leads to
                // config.broken-<stamp>-2.json.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string backupPath = Path.Combine(SettingsDirectory, "config.broken-" + stamp + ".json");
                int attempt = 2;
                while (File.Exists(backupPath))
                {
                    backupPath = Path.Combine(SettingsDirectory, "config.broken-" + stamp + "-" + attempt + ".json");
                    attempt++;
                }

                File.Copy(ConfigPath, backupPath, false);
                return backupPath;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Preserving unreadable config.json", ex);
                return "(backup could not be created)";
            }
        }

        private static string EscapeManualWindowsPathBackslashes(string json)
        {
            StringBuilder result = new StringBuilder(json.Length + 64);
            bool inString = false;

            for (int i = 0; i < json.Length; i++)
            {
                char current = json[i];

                if (!inString)
                {
                    result.Append(current);
                    if (current == '"')
                    {
                        inString = true;
                    }
                    continue;
                }

                // Reached only for an unescaped quote, since an escaped one is consumed together
                // with its backslash below, so the string really ends here.
                if (current == '"')
                {
                    result.Append(current);
                    inString = false;
                    continue;
                }

                if (current != '\\')
                {
                    result.Append(current);
                    continue;
                }

                // A backslash as the last character has nothing to pair with and is doubled.
                if (i + 1 >= json.Length)
                {
                    result.Append("\\\\");
                    continue;
                }

                char next = json[i + 1];
                switch (next)
                {
                    case '"':
                    case '\\':
                    case '/':
                        result.Append(current);
                        result.Append(next);
                        // Skips the escaped character so a \" pair does not end the string and a
                        // \\ pair is not split into two lone backslashes.
                        i++;
                        break;
                    case 'u':
                        if (i + 5 < json.Length && IsHex(json[i + 2]) && IsHex(json[i + 3]) && IsHex(json[i + 4]) && IsHex(json[i + 5]))
                        {
                            result.Append(json.Substring(i, 6));
                            i += 5;
                        }
                        else
                        {
                            result.Append("\\\\");
                        }
                        break;
                    default:
                        // A single backslash is invalid in JSON, but legitimate inside
                        // a Windows path such as C:\Tools\App.exe. Preserve it as text.
                        result.Append("\\\\");
                        break;
                }
            }

            return result.ToString();
        }

        private static bool IsHex(char value)
        {
            return (value >= '0' && value <= '9') || (value >= 'a' && value <= 'f') || (value >= 'A' && value <= 'F');
        }

        /// <summary>
        /// Sets version to 12 on the caller's object before serialising. The text goes to
        /// config.json.tmp without a byte-order mark, then File.Replace swaps it in and moves the
        /// old file to config.json.previous, the fallback Load reads.
        /// </summary>
        public static void Save(AppConfig config)
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                config.version = 12;
                string json = PrettyJson(Serializer.Serialize(config));

                string temporary = ConfigPath + ".tmp";
                File.WriteAllText(temporary, json, new UTF8Encoding(false));

                if (File.Exists(ConfigPath))
                {
                    string backup = ConfigPath + ".previous";
                    try
                    {
                        File.Replace(temporary, ConfigPath, backup, true);
                    }
                    catch
                    {
                        // If Replace fails, the new text is copied over config.json directly and
                        // .previous is not updated.
                        File.Copy(temporary, ConfigPath, true);
                        File.Delete(temporary);
                    }
                }
                else
                {
                    // First save: there is no existing file to replace or back up, so the
                    // temporary file is simply renamed.
                    File.Move(temporary, ConfigPath);
                }
            }
            catch (Exception ex)
            {
                // Reported through ErrorLog.Show and not rethrown, so callers such as Load carry
                // on with the in-memory config.
                ErrorLog.Show("Saving settings", ex);
            }
        }

        /// <summary>
        /// Mutates config in place: each dictionary is replaced by a case-insensitive copy that is
        /// never null, then values are clamped or defaulted and items repaired. originalVersion is
        /// read before version becomes 12 because the migrations below test for stored versions
        /// under 11 and 12.
        /// </summary>
        private static void Normalise(AppConfig config)
        {
            int originalVersion = config.version;
            // Keys differing only in case collapse into one entry, and the one enumerated last
            // wins.
            config.monitors = CopyDictionary(config.monitors);
            config.alignments = CopyDictionary(config.alignments);
            config.launchOnMonitor = CopyDictionary(config.launchOnMonitor);
            config.reserveScreenSpace = CopyDictionary(config.reserveScreenSpace);
            config.clockFormats = CopyDictionary(config.clockFormats);
            config.clockFontSizes = CopyDictionary(config.clockFontSizes);
            config.folderToolbars = CopyFolderToolbarDictionary(config.folderToolbars);
            config.version = 12;

            // Out-of-range sizes fall back to defaults, not to the nearest limit: a barHeight of
            // 100 becomes 48, not 96.
            if (config.barHeight < 36 || config.barHeight > 96) config.barHeight = 48;
            if (config.iconSize < 20 || config.iconSize > 64) config.iconSize = 32;

            List<string> keys = new List<string>(config.alignments.Keys);
            foreach (string key in keys)
            {
                // Lower-cased first, so "Center" becomes "center" and then "centre"; null or
                // unknown values become "centre".
                string value = config.alignments[key] == null ? "centre" : config.alignments[key].ToLowerInvariant();
                if (value != "left" && value != "centre" && value != "center" && value != "right") value = "centre";
                if (value == "center") value = "centre";
                config.alignments[key] = value;
            }

            List<string> clockKeys = new List<string>(config.clockFormats.Keys);
            foreach (string key in clockKeys)
            {
                string value = config.clockFormats[key] == null ? "date-time-minutes" : config.clockFormats[key].ToLowerInvariant();
                // Seven formats are accepted, compared after lower-casing, so "Date" is stored as
                // "date"; null or anything else becomes "date-time-minutes".
                if (value != "time-minutes" && value != "time-seconds" && value != "date" && value != "date-time-minutes" && value != "date-time-seconds" && value != "date-time-offset" && value != "full") value = "date-time-minutes";
                config.clockFormats[key] = value;
            }

            List<string> clockFontKeys = new List<string>(config.clockFontSizes.Keys);
            foreach (string key in clockFontKeys)
            {
                int size = config.clockFontSizes[key];
                // Only 8, 9, 11 and 13 are allowed; 10, for example, becomes 9.
                if (size != 8 && size != 9 && size != 11 && size != 13) size = 9;
                config.clockFontSizes[key] = size;
            }

            List<string> monitorKeys = new List<string>(config.monitors.Keys);
            foreach (string key in monitorKeys)
            {
                List<ShortcutItem> source = config.monitors[key];
                List<ShortcutItem> clean = new List<ShortcutItem>();
                bool wasLaunchOnMonitor = false;
                // For stored versions below 12 the monitor's launchOnMonitor flag is looked up
                // case-insensitively and later copied onto each of its items as forceToMonitor;
                // TryGetValue leaves it false when the key is absent.
                if (originalVersion < 12) config.launchOnMonitor.TryGetValue(key, out wasLaunchOnMonitor);
                if (source != null)
                {
                    foreach (ShortcutItem item in source)
                    {
                        if (item == null) continue;
                        // Control characters are turned back into backslash text before Trim, so a
                        // value whose JSON held C:\temp, which parses to a tab, reads as C:\temp
                        // again, and a tab at either end is not trimmed away.
                        item.path = RepairControlCharacters(item.path).Trim();
                        item.arguments = RepairControlCharacters(item.arguments).Trim();
                        item.workingDirectory = RepairControlCharacters(item.workingDirectory).Trim();
                        item.iconPath = RepairControlCharacters(item.iconPath).Trim();
                        // Any index outside 0 to 9999 resets to 0.
                        if (item.iconIndex < 0 || item.iconIndex > 9999) item.iconIndex = 0;
                        item.name = item.name == null ? "" : item.name.Trim();
                        string repairedPath;
                        string repairedArguments;
                        // With no arguments, ShortcutItem.TrySplitCommandLine gets the whole path
                        // and, on success, its two outputs replace path and arguments; when
                        // arguments exist, only CleanPath is applied to the path.
                        if (string.IsNullOrWhiteSpace(item.arguments))
                        {
                            if (ShortcutItem.TrySplitCommandLine(item.path, out repairedPath, out repairedArguments))
                            {
                                item.path = repairedPath;
                                item.arguments = repairedArguments;
                            }
                        }
                        else
                        {
                            item.path = ShortcutItem.CleanPath(item.path);
                        }
                        // A blank name is filled from path and arguments after both are final.
                        if (string.IsNullOrWhiteSpace(item.name)) item.name = ShortcutItem.SuggestName(item.path, item.arguments);
                        if (originalVersion < 12 && wasLaunchOnMonitor) item.forceToMonitor = true;
                        clean.Add(item);
                    }
                }
                // Null items are dropped; items whose path is blank are kept here, unlike folder
                // toolbars.
                config.monitors[key] = clean;
            }

            List<string> folderKeys = new List<string>(config.folderToolbars.Keys);
            foreach (string key in folderKeys)
            {
                List<FolderToolbarItem> source = config.folderToolbars[key];
                List<FolderToolbarItem> clean = new List<FolderToolbarItem>();
                if (source != null)
                {
                    foreach (FolderToolbarItem item in source)
                    {
                        if (item == null) continue;
                        // Cleaned in the same order as shortcut paths: control characters
                        // restored, trimmed, then ShortcutItem.CleanPath. Items whose path ends up
                        // blank are dropped.
                        item.path = ShortcutItem.CleanPath(RepairControlCharacters(item.path).Trim());
                        item.name = item.name == null ? "" : item.name.Trim();
                        if (string.IsNullOrWhiteSpace(item.path)) continue;
                        if (string.IsNullOrWhiteSpace(item.name))
                        {
                            item.name = FolderToolbarItem.FromPath(item.path).name;
                        }
                        // Positions from configs below version 11, and any value below -1, are
                        // reset to -1.
                        if (originalVersion < 11 || item.xPosition < -1) item.xPosition = -1;
                        clean.Add(item);
                    }
                }
                config.folderToolbars[key] = clean;
            }
        }

        /// <summary>
        /// Turns each of these five control characters into a backslash and its escape letter, a
        /// tab into \t for example; null becomes an empty string so callers can Trim without a
        /// check.
        /// </summary>
        private static string RepairControlCharacters(string value)
        {
            if (value == null) return "";
            return value
                .Replace("\t", "\\t")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f");
        }

        /// <summary>
        /// This and the other copy helpers build a new dictionary with ordinal case-insensitive
        /// keys and return an empty one for null; values are copied by reference, so the lists stay
        /// shared with the source.
        /// </summary>
        private static Dictionary<string, List<ShortcutItem>> CopyDictionary(Dictionary<string, List<ShortcutItem>> source)
        {
            Dictionary<string, List<ShortcutItem>> copy = new Dictionary<string, List<ShortcutItem>>(StringComparer.OrdinalIgnoreCase);
            if (source != null)
            {
                foreach (KeyValuePair<string, List<ShortcutItem>> pair in source)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            return copy;
        }

        private static Dictionary<string, List<FolderToolbarItem>> CopyFolderToolbarDictionary(Dictionary<string, List<FolderToolbarItem>> source)
        {
            Dictionary<string, List<FolderToolbarItem>> copy = new Dictionary<string, List<FolderToolbarItem>>(StringComparer.OrdinalIgnoreCase);
            if (source != null)
            {
                foreach (KeyValuePair<string, List<FolderToolbarItem>> pair in source)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            return copy;
        }

        private static Dictionary<string, string> CopyDictionary(Dictionary<string, string> source)
        {
            Dictionary<string, string> copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (source != null)
            {
                foreach (KeyValuePair<string, string> pair in source)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            return copy;
        }

        private static Dictionary<string, bool> CopyDictionary(Dictionary<string, bool> source)
        {
            Dictionary<string, bool> copy = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (source != null)
            {
                foreach (KeyValuePair<string, bool> pair in source)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            return copy;
        }

        private static Dictionary<string, int> CopyDictionary(Dictionary<string, int> source)
        {
            Dictionary<string, int> copy = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (source != null)
            {
                foreach (KeyValuePair<string, int> pair in source)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            return copy;
        }

        /// <summary>
        /// Returns true after writing or removing the value, and false when the key could not be
        /// opened or an error was shown to the user.
        /// </summary>
        public static bool SetStartup(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupRegistryPath))
                {
                    if (key == null) return false;
                    if (enabled)
                    {
                        // Quoted so an executable path containing spaces is read as one program
                        // path when Windows runs it.
                        string command = "\"" + Application.ExecutablePath + "\"";
                        key.SetValue(StartupValueName, command, RegistryValueKind.String);
                    }
                    else
                    {
                        // throwOnMissingValue is false, so disabling when no entry exists is not
                        // an error.
                        key.DeleteValue(StartupValueName, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Windows startup could not be changed.\r\n\r\n" + ex.Message, StartupValueName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public static void OpenSettingsDirectory()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                // UseShellExecute lets the shell open the folder in its default viewer; creating
                // the directory first gives it something to open on a fresh install.
                Process.Start(new ProcessStartInfo { FileName = SettingsDirectory, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StartupValueName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void OpenErrorLog()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                // A placeholder log is written when none exists so the shell has a file to open.
                if (!File.Exists(ErrorLog.LogPath)) File.WriteAllText(ErrorLog.LogPath, "No errors have been recorded.\r\n", new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo { FileName = ErrorLog.LogPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorLog.Show("Opening the error log", ex);
            }
        }

        /// <summary>
        /// Reformats the serializer's single-line output with two spaces of indentation per level.
        /// inString and escaped leave string literals untouched, escaped quotes included; outside
        /// strings, whitespace is dropped, each comma and opening bracket ends a line, and ':'
        /// becomes ": ". {"a":[1,2]} comes out on six lines with 1 and 2 indented four spaces.
        /// </summary>
        private static string PrettyJson(string json)
        {
            StringBuilder output = new StringBuilder();
            bool inString = false;
            bool escaped = false;
            int depth = 0;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (inString)
                {
                    output.Append(c);
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    output.Append(c);
                    continue;
                }

                if (c == '{' || c == '[')
                {
                    output.Append(c);
                    output.AppendLine();
                    depth++;
                    output.Append(new string(' ', depth * 2));
                    continue;
                }

                if (c == '}' || c == ']')
                {
                    output.AppendLine();
                    depth--;
                    output.Append(new string(' ', depth * 2));
                    output.Append(c);
                    continue;
                }

                if (c == ',')
                {
                    output.Append(c);
                    output.AppendLine();
                    output.Append(new string(' ', depth * 2));
                    continue;
                }

                if (c == ':')
                {
                    output.Append(": ");
                    continue;
                }

                if (!char.IsWhiteSpace(c)) output.Append(c);
            }

            return output.ToString();
        }

        /// <summary>
        /// One JavaScriptSerializer, created with default settings, serves every read and write in
        /// this class.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
    }
}
