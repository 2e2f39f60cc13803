using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SyviDor
{
    /// <summary>
    /// One launcher button. The fields are config.json's keys; the computed properties are
    /// ignored by the serializer, so they are never written.
    /// </summary>
    internal sealed class ShortcutItem
    {
        private static readonly string[] ProgramExtensions = { ".exe", ".com", ".bat", ".cmd", ".lnk", ".msc" };
        private static readonly Regex ProcessStartPattern = new Regex("--processStart\\s+(?:\"([^\"]*)\"|(\\S+))", RegexOptions.IgnoreCase);

        public string name;
        public string path;
        public string arguments;
        public string workingDirectory;
        public string iconPath;
        public int iconIndex;
        public bool forceToMonitor;

        [ScriptIgnore]
        public string ExpandedPath
        {
            get { return Environment.ExpandEnvironmentVariables(CleanPath(path)); }
        }

        [ScriptIgnore]
        public string ExpandedWorkingDirectory
        {
            get { return Environment.ExpandEnvironmentVariables(CleanPath(workingDirectory)); }
        }

        [ScriptIgnore]
        public string ExpandedIconPath
        {
            get { return Environment.ExpandEnvironmentVariables(CleanPath(iconPath)); }
        }

        [ScriptIgnore]
        public bool HasCustomIcon
        {
            get { return !string.IsNullOrWhiteSpace(iconPath); }
        }

        /// <summary>
        /// The command as the launch log shows it: the quoted path, then the arguments.
        /// </summary>
        [ScriptIgnore]
        public string CommandLine
        {
            get { return "\"" + CleanPath(path) + "\"" + (string.IsNullOrWhiteSpace(arguments) ? "" : " " + arguments.Trim()); }
        }

        public ShortcutItem Copy()
        {
            return (ShortcutItem)MemberwiseClone();
        }

        /// <summary>
        /// Null becomes empty; surrounding spaces and one pair of surrounding quotes go, so
        /// "\"C:\\App\\app.exe\"" becomes C:\App\app.exe.
        /// </summary>
        public static string CleanPath(string value)
        {
            if (value == null) return "";
            string cleaned = value.Trim();
            if (cleaned.Length >= 2 && cleaned[0] == '"' && cleaned[cleaned.Length - 1] == '"')
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Trim();
            return cleaned;
        }

        /// <summary>
        /// Reads a pasted complete command. Windows paths hold spaces, so an unquoted command is
        /// cut where the part before the space names an existing file, else after the first part
        /// that ends in a program extension, else at the first space. Arguments may come back
        /// empty for a plain path.
        /// </summary>
        public static bool TrySplitCommandLine(string text, out string path, out string arguments)
        {
            path = "";
            arguments = "";
            if (string.IsNullOrWhiteSpace(text)) return false;
            string command = text.Trim();

            if (command[0] == '"')
            {
                int closing = command.IndexOf('"', 1);
                path = closing < 0 ? command.Substring(1) : command.Substring(1, closing - 1);
                arguments = closing < 0 ? "" : command.Substring(closing + 1).Trim();
            }
            else if (NamesExistingFile(command) || Directory.Exists(Environment.ExpandEnvironmentVariables(command)))
            {
                path = command;
            }
            else
            {
                int cut = FindSpace(command, part => NamesExistingFile(part));
                if (cut < 0) cut = FindSpace(command, part => ProgramExtensions.Any(extension => part.EndsWith(extension, StringComparison.OrdinalIgnoreCase)));
                if (cut < 0) cut = command.IndexOf(' ');
                path = cut < 0 ? command : command.Substring(0, cut);
                arguments = cut < 0 ? "" : command.Substring(cut + 1).Trim();
            }

            path = CleanPath(path);
            return path.Length > 0;
        }

        private static int FindSpace(string command, Func<string, bool> endsPath)
        {
            for (int space = command.IndexOf(' '); space >= 0; space = command.IndexOf(' ', space + 1))
                if (endsPath(command.Substring(0, space))) return space;
            return -1;
        }

        private static bool NamesExistingFile(string candidate)
        {
            try { return File.Exists(Environment.ExpandEnvironmentVariables(candidate)); }
            catch { return false; }
        }

        /// <summary>
        /// The application that a launcher such as Update.exe --processStart Discord.exe really
        /// starts; null when the arguments name none.
        /// </summary>
        public static string FindProcessStartTarget(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments)) return null;
            Match match = ProcessStartPattern.Match(arguments);
            if (!match.Success) return null;
            return match.Groups[1].Success ? match.Groups[1].Value.Trim() : match.Groups[2].Value;
        }

        public static string SuggestName(string path, string arguments)
        {
            string target = FindProcessStartTarget(arguments);
            string source = string.IsNullOrWhiteSpace(target) ? CleanPath(path) : target;
            try { return Path.GetFileNameWithoutExtension(source); }
            catch { return source; }
        }

        /// <summary>
        /// A --processStart launcher carries a generic icon, so the icon is taken from the real
        /// application: beside the launcher, or in its newest app-* version folder, such as
        /// %LOCALAPPDATA%\Discord\app-1.0.9\Discord.exe.
        /// </summary>
        public string ResolveAutomaticIconPath()
        {
            string expanded = ExpandedPath;
            string target = FindProcessStartTarget(arguments);
            if (string.IsNullOrWhiteSpace(target)) return expanded;

            try
            {
                string folder = Path.GetDirectoryName(expanded);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return expanded;

                string beside = Path.Combine(folder, target);
                if (File.Exists(beside)) return beside;

                string newest = Directory.GetDirectories(folder, "app-*")
                    .Select(version => Path.Combine(version, target))
                    .Where(File.Exists)
                    .OrderByDescending(candidate => ParseAppVersion(candidate))
                    .FirstOrDefault();
                if (newest != null) return newest;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Resolving the automatic icon for " + CommandLine, ex);
            }

            return expanded;
        }

        private static Version ParseAppVersion(string targetPath)
        {
            // app-1.0.9 gives 1.0.9; a folder name that is no version sorts below every version.
            Version version;
            string folder = Path.GetFileName(Path.GetDirectoryName(targetPath));
            return Version.TryParse(folder.Substring("app-".Length), out version) ? version : new Version(0, 0);
        }
    }
}
