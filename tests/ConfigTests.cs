/*
 * Loads hand-written, broken and old-format config files through ConfigStore.Load and checks how
 * each is repaired. A copy kept aside or a notice to the user has to come with each repair.
 * Ui.WriteConfig writes a file next to config.json, ending in the suffix it is given. Ui.Load
 * reads config.json back, to show that the repaired form was also saved.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SyviDor.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ABrokenConfigIsRepairedOrRestoredAndOldShortcutsAreRecovered()
        {
            string folder = Ui.FreshSettings();
            // With no version field, the file counts as edited by hand. It is repaired instead of
            // rejected, and the shortcut survives.
            Ui.WriteConfig(@"{'monitors': {'Display 1': [{'name': 'App', 'path': 'C:\Tools\app.exe'}]}}");
            string manual = File.ReadAllText(ConfigStore.ConfigPath);
            AppConfig config = LoadWithNotice("SyviDor repaired config.json after a manual edit.");
            Assert.Equal(@"C:\Tools\app.exe", Ui.Shortcuts(config).Single().path);
            // The unchanged manual text is kept in a timestamped config.broken copy.
            Assert.Equal(manual, File.ReadAllText(Directory.GetFiles(folder, "config.broken-*.json").Single()));
            Assert.Equal(@"C:\Tools\app.exe", Ui.Shortcuts(Ui.Load()).Single().path);

            // Unreadable text: the last good copy, else the file an interrupted save left.
            const string Restored = "SyviDor could not read config.json, so it restored the previous automatic backup";
            Ui.WriteConfig("{ not json");
            Ui.WriteConfig("{'monitors': {'Display 1': [{'name': 'Previous', 'path': '/bin/sh'}]}}", ".previous");
            // With the main file unreadable, the .previous backup is restored.
            Assert.Equal("Previous", Ui.Shortcuts(LoadWithNotice(Restored)).Single().name);
            Ui.WriteConfig("{ not json");
            File.Delete(ConfigStore.ConfigPath + ".previous");
            Ui.WriteConfig("{'monitors': {'Display 1': [{'name': 'Temporary', 'path': '/bin/sh'}]}}", ".tmp");
            // When no .previous file exists either, the .tmp file left by an interrupted save is
            // used.
            Assert.Equal("Temporary", Ui.Shortcuts(LoadWithNotice(Restored)).Single().name);
            // Each of the three repairs kept its own broken copy: one for the manual edit and two
            // for the unreadable text.
            Assert.Equal(3, Directory.GetFiles(folder, "config.broken-*.json").Length);
            Assert.Equal("Temporary", Ui.Shortcuts(Ui.Load()).Single().name);

            // The shortcuts of an older version's config.json.broken go into an empty config, once.
            Ui.FreshSettings();
            Ui.WriteConfig("{'version': 12}");
            Ui.WriteConfig(@"{'monitors': {'Display 1': [{'name': 'Old', 'path': 'C:\Old\old.exe'}]}}", ".broken");
            // An empty version 12 config takes its shortcuts from the legacy .broken file, and the
            // user is told.
            config = LoadWithNotice("SyviDor recovered your shortcuts from the config.json.broken file");
            Assert.Equal(@"C:\Old\old.exe", Ui.Shortcuts(config).Single().path);
            // The empty config that was replaced is kept as config.empty-reset copy.
            Assert.Contains("\"version\": 12", File.ReadAllText(Directory.GetFiles(folder, "config.empty-reset-*.json").Single()));
            Assert.Equal("Old", Ui.Shortcuts(Ui.Load()).Single().name);
            Ui.WriteConfig("{'monitors': {'Display 1': []}}");
            // An empty list written on purpose stays empty, so the recovery only ever happens
            // once.
            Assert.Empty(Ui.Shortcuts(Ui.Load()));
        }

        /// <summary>
        /// Expects exactly one message starting with the given notice while Load runs, then returns
        /// the config that was loaded.
        /// </summary>
        private static AppConfig LoadWithNotice(string notice)
        {
            AppConfig config = null;
            Assert.StartsWith(notice, Assert.Single(Ui.Modal(() => config = ConfigStore.Load())));
            return config;
        }

        [Fact]
        public void LoadNormalisesAHandEditedFile()
        {
            Ui.FreshSettings();
            Ui.WriteConfig("{'version': 11, 'alignments': {'Display 1': 'Center', 'Display 2': 'middle'}, " +
                "'clockFormats': {'Display 1': 'weekday'}, 'clockFontSizes': {'Display 1': 10, 'Display 2': 11}, " +
                "'barHeight': 20, 'iconSize': 100, 'launchOnMonitor': {'display 1': true}, " +
                "'monitors': {'Display 1': [{'path': '/usr/bin/xterm -title hi'}, null], 'Display 2': [{'name': 'Sh', 'path': '/bin/sh'}]}, " +
                "'folderToolbars': {'Display 1': [{'path': ' '}, {'path': '/usr/share', 'xPosition': 300}, {'path': '/tmp', 'xPosition': -7}]}}");
            // Version 11 input shows how each field is repaired and moved to the current form.
            AppConfig config = Ui.Load();
            Assert.Equal("centre", config.alignments["Display 1"]);
            // Both spellings become "centre", and the lowercase key finds "Display 2", so keys are
            // matched without regard to case.
            Assert.Equal("centre", config.alignments["display 2"]);
            Assert.Equal("date-time-minutes", config.clockFormats["Display 1"]);
            Assert.Equal(new[] { 9, 11 }, config.clockFontSizes.Values);
            // barHeight 20 comes back as 48 and iconSize 100 as 32.
            Assert.Equal(new[] { 48, 32 }, new[] { config.barHeight, config.iconSize });
            ShortcutItem xterm = Ui.Shortcuts(config).Single();
            // A path holding a whole command is split into program and arguments, and the name is
            // taken from the program. The null entry is dropped.
            Assert.Equal(new[] { "xterm", "/usr/bin/xterm", "-title hi" }, new[] { xterm.name, xterm.path, xterm.arguments });
            // launchOnMonitor, even under the lowercase "display 1", moves onto that screen's
            // shortcuts as forceToMonitor.
            Assert.True(xterm.forceToMonitor);
            Assert.False(config.monitors["Display 2"].Single().forceToMonitor);
            // The blank path is dropped, names come from the last folder, and the negative place
            // becomes −1, which means automatic placement.
            Assert.Equal(new[] { "share 300", "tmp -1" }, config.folderToolbars["Display 1"].Select(f => f.name + " " + f.xPosition));
            Assert.Contains("\"version\": 12", File.ReadAllText(ConfigStore.ConfigPath));

            // Placement moved onto shortcuts at version 12; folder toolbar places came at 11.
            Ui.WriteConfig("{'version': 12, 'launchOnMonitor': {'Display 1': true}, 'monitors': {'Display 1': [{'path': '/bin/sh'}]}}");
            // At version 12 the old launchOnMonitor map is ignored.
            Assert.False(Ui.Shortcuts(Ui.Load()).Single().forceToMonitor);
            Ui.WriteConfig("{'version': 10, 'folderToolbars': {'Display 1': [{'path': '/tmp', 'xPosition': 300}]}}");
            // A place saved before version 11 is reset to −1.
            Assert.Equal(-1, Ui.Load().folderToolbars["Display 1"].Single().xPosition);
        }
    }
}
