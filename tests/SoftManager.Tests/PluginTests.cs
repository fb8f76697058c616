/*
 * Builds a fixture of browser extensions, a helper-object registry key, a toolbar value and a
 * small program list, then checks three things: what PluginScanner.Scan reports, how
 * PluginScanner.Delete removes each kind, and how the plugin page behaves. The page tests cover
 * filtering, opening locations, deleting, and sending a suspicious program to the uninstall page.
 * Each test starts with Harness.Reset and then calls WriteSample, so the scan always sees the same
 * files and keys. The expected kinds, names, risk labels and scores are asserted as exact strings,
 * so any change to the scoring shows up here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Welraro.SoftManager;
using Xunit;

namespace SoftManager.Tests
{
    /// <summary>Job 8: browser extensions, IE helper objects, toolbars and suspicious programs.</summary>
    public class PluginTests
    {
        /// <summary>
        /// The same identifier is both the helper-object subkey name and the toolbar value's data,
        /// so the two registry findings point at one object.
        /// </summary>
        private const string Clsid = "{11111111-2222-3333-4444-555555555555}";
        private const string BhoPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

        private static string Chrome { get { return Path.Combine(Sys.AppDataLocal, "Google", "Chrome", "User Data"); } }
        private static string FirefoxExtensions { get { return Path.Combine(Sys.AppDataRoaming, "Mozilla", "Firefox", "Profiles", "abc.default", "extensions"); } }

        /// <summary>
        /// Concatenates JSON by hand, with no escaping of the name or permissions, so callers pass
        /// plain text only. For example, Manifest("R", "tabs") yields "permissions": ["tabs"], and
        /// with no permissions the list is [].
        /// </summary>
        private static string Manifest(string name, params string[] permissions)
        {
            return "{ \"name\": \"" + name + "\", \"default_locale\": \"zh_CN\", \"permissions\": [" +
                string.Join(", ", permissions.Select(p => "\"" + p + "\"")) + "] }";
        }

        /// <summary>
        /// Returns the version folder, not the id folder, so WriteSample can add locale files
        /// beside that version's manifest.
        /// </summary>
        private static string ChromeExtension(string id, string version, string manifest)
        {
            string dir = Path.Combine(Chrome, "Default", "Extensions", id, version);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
            return dir;
        }

        private static void WriteSample()
        {
            // Two versions: the higher one is read, and its name comes from its en messages.
            ChromeExtension("abcdef", "1.0", Manifest("Old Name"));
            // The placeholder name is resolved through _locales/en/messages.json, which is why "Ad
            // Helper" and not "Old Name" is expected.
            string v2 = ChromeExtension("abcdef", "2.0", Manifest("__MSG_appName__", "<all_urls>", "cookies", "tabs"));
            Directory.CreateDirectory(Path.Combine(v2, "_locales", "en"));
            File.WriteAllText(Path.Combine(v2, "_locales", "en", "messages.json"), "{ \"appName\": { \"message\": \"Ad Helper\" } }");
            // Lives under "System Profile"; no expected result mentions "Hidden", so extensions in
            // that profile must not be reported.
            string system = Path.Combine(Chrome, "System Profile", "Extensions", "sys", "1.0");
            Directory.CreateDirectory(system);
            File.WriteAllText(Path.Combine(system, "manifest.json"), Manifest("Hidden"));

            Directory.CreateDirectory(Path.Combine(FirefoxExtensions, "unpacked@x"));
            File.WriteAllText(Path.Combine(FirefoxExtensions, "unpacked@x", "manifest.json"), Manifest("Reader", "tabs", "bookmarks"));
            // The packed extension is a zip with manifest.json at its root, while "unpacked@x" is
            // a plain folder; the scan must read both forms.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(FirefoxExtensions, "packed@x.xpi"), ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                w.Write(Manifest("Proxy Switch", "proxy", "storage"));

            // In the current user's hive: Mono keeps one registry view, so HKLM would be read twice.
            Harness.SetValue(RegistryHive.CurrentUser, BhoPath + "\\" + Clsid, "NoExplorer", "1");
            Harness.SetValue(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Internet Explorer\Toolbar", "SearchBar", Clsid);
        }

        /// <summary>
        /// Only "No Publisher Tool" (whitespace-only publisher) and "Tiny Helper" (300 KB, no
        /// install location) are expected as suspicious. The empty-publisher entry and "Big Suite",
        /// which has an install location, are not reported.
        /// </summary>
        private static List<ProgramEntry> Programs()
        {
            return new List<ProgramEntry>
            {
                new ProgramEntry { Name = "Tiny Helper", SizeKb = 300, Publisher = "Acme" },
                new ProgramEntry { Name = "No Publisher Tool", Publisher = " " },
                new ProgramEntry { Name = "Intel Driver", Publisher = "" },
                new ProgramEntry { Name = "Big Suite", SizeKb = 300, Publisher = "Acme", InstallLocation = "/opt/big" }
            };
        }

        [Fact]
        public void ScanFindsEveryKindWithItsRisk()
        {
            Harness.Reset();
            WriteSample();
            List<PluginEntry> all = PluginScanner.Scan(Programs());
            // Each string is Kind|Name|Risk|RiskScore, grouped as extensions, then the helper
            // object, the toolbar and suspicious programs.
            Assert.Equal(new[]
            {
                "BrowserExtension|Ad Helper|高风险|6", "BrowserExtension|Proxy Switch|权限较多|3", "BrowserExtension|Reader|常规|2",
                "Bho|BHO " + Clsid + "|来源未知|4", "Toolbar|SearchBar|待确认|2",
                "SuspiciousProgram|No Publisher Tool|待确认|0", "SuspiciousProgram|Tiny Helper|待确认|0"
            }, all.Select(p => p.Kind + "|" + p.Name + "|" + p.Risk + "|" + p.RiskScore).ToArray());
            PluginEntry ad = all[0];
            // The whole extension folder is deleted, with every version in it.
            Assert.EndsWith("Extensions/abcdef", ad.DeletePath);
            // Permissions come from the 2.0 manifest, joined with ", " in manifest order.
            Assert.Equal("<all_urls>, cookies, tabs", ad.Permissions);
            // all.Last() is "Tiny Helper", whose detail text names its small size and missing
            // install location.
            Assert.Equal("体积较小且未提供安装位置，可能为捆绑组件", all.Last().Detail);
        }

        [Fact]
        public void DeleteRemovesEachKindInItsOwnWay()
        {
            Harness.Reset();
            WriteSample();
            List<PluginEntry> all = PluginScanner.Scan(Programs());
            string error;
            foreach (PluginEntry entry in all.Where(p => p.Kind != PluginKind.SuspiciousProgram))
                Assert.True(PluginScanner.Delete(entry, out error), entry.Name + " " + error);
            // Suspicious programs are refused with a fixed message; they are removed through the
            // uninstall page instead.
            Assert.False(PluginScanner.Delete(all.Last(), out error));
            Assert.Equal("该类型不支持直接删除。", error);

            Assert.False(Directory.Exists(Path.Combine(Chrome, "Default", "Extensions", "abcdef")));
            // Both the packed .xpi file and the unpacked folder must be gone, leaving the
            // extensions folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(FirefoxExtensions));
            Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, BhoPath + "\\" + Clsid));
            // Only the two suspicious programs remain after a rescan, which shows the toolbar
            // value was removed as well.
            Assert.Equal(2, PluginScanner.Scan(Programs()).Count);
            // A second delete of an extension that is already gone reports failure.
            Assert.False(PluginScanner.Delete(all[0], out error));
        }

        [Fact]
        public void PageFiltersDeletesAndSendsSuspiciousProgramsToTheUninstallList()
        {
            // The recorder stands in for the shell; the test waits for its file to appear and then
            // reads the arguments written to it.
            string explorer = Harness.Recorder(Harness.Reset(), "explorer.exe");
            WriteSample();
            // Registers a matching uninstall entry, so the uninstall page reached at the end has
            // "No Publisher Tool" to show.
            Harness.AddProgram(RegistryHive.CurrentUser, "tool", "DisplayName", "No Publisher Tool", "UninstallString", "/x.exe");
            using (MainForm form = Harness.Open("plugins"))
            {
                PageBase page = form.ActivePage;
                DataListView list = Harness.Find<DataListView>(page);
                // Filter index 1 shows extensions only.
                Harness.Find<ComboBox>(page).SelectedIndex = 1;
                Assert.Equal(new[] { "Ad Helper", "Proxy Switch", "Reader" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());

                // A packed extension is a file: the shell opens its folder with the file selected.
                Harness.Select(list, "Proxy Switch");
                Harness.Button(page, "打开位置").PerformClick();
                Harness.Pump(() => File.Exists(explorer));
                // Backslashes are turned into slashes so the comparison holds on either path
                // separator.
                Assert.Equal("/select," + Path.Combine(FirefoxExtensions, "packed@x.xpi"), File.ReadAllText(explorer).Trim().Replace('\\', '/'));

                // A toolbar of the current user is looked for in its own hive.
                Harness.Find<ComboBox>(page).SelectedIndex = 3;
                Harness.Select(list, "SearchBar");
                // Answer queues the button to press on the next message box and returns a list
                // that collects each box as "title|text".
                List<string> seen = Harness.Answer("知道了");
                Harness.Button(page, "打开位置").PerformClick();
                Assert.Equal("注册表位置|已打开注册表编辑器，请定位到：\r\n\r\nHKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Internet Explorer\\Toolbar", seen.Single());

                Harness.Find<ComboBox>(page).SelectedIndex = 1;
                Harness.Select(list, "Reader");
                seen = Harness.Answer("确认删除");
                Harness.Button(page, "删除插件").PerformClick();
                // Pumps until the confirmation was shown once and the extension list has dropped
                // from three items to two.
                Harness.Pump(() => seen.Count == 1 && list.Items.Count == 2);
                Assert.False(Directory.Exists(Path.Combine(FirefoxExtensions, "unpacked@x")));

                // Index 4 lists suspicious programs; "去卸载" switches to the uninstall page with the
                // program's name in its search box.
                Harness.Find<ComboBox>(page).SelectedIndex = 4;
                Harness.Select(list, "No Publisher Tool");
                Harness.Button(page, "去卸载").PerformClick();
                Assert.Equal("uninstall", form.ActivePage.NavKey);
                Assert.Equal("No Publisher Tool", Harness.Find<SearchBox>(form.ActivePage).Text);
            }
        }
    }
}
