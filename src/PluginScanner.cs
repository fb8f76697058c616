/*
 * Builds the plugin list by probing several sources in turn. These are the extension folders of
 * Chromium-family browsers and Firefox profiles, Browser Helper Object and IE toolbar
 * registrations in the machine and user registry hives, and uninstall entries that
 * IsSuspiciousProgram flags. Each source appends PluginEntry records to one shared list.
 * Exceptions inside a source are swallowed, so an unreadable profile, file or key only drops its
 * own items. Extension risk comes from a weighted score over declared permissions, and registry
 * items get fixed scores. Delete later uses the path, hive, view, subkey or value name recorded at
 * scan time to remove an entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>Enumerates browser extensions, IE helper objects, IE toolbars and suspicious programs.</summary>
    public static class PluginScanner
    {
        private static readonly string[] PermissionWatch = new string[]
        {
            "management","proxy","nativeMessaging","debugger","cookies","history","downloads",
            "webRequest","webRequestBlocking","scripting","tabs","clipboardRead","clipboardWrite",
            "contentSettings","bookmarks","topSites","<all_urls>","file:///*"
        };

        /// <summary>
        /// Substrings of a program name that exclude it from the suspicious check. Matching is a
        /// plain case-insensitive substring test, so any name containing "update" or "sdk" anywhere
        /// is skipped. The trailing space in "hp " limits that part to matches followed by a space.
        /// </summary>
        private static readonly string[] TrustedNameParts = new string[]
        {
            "microsoft","windows","visual c++",".net","intel","amd","nvidia","realtek","driver","update",
            "runtime","redistributable","sdk","framework","office","edge","defender","dell","lenovo","hp ",
            "华硕","联想","惠普","戴尔"
        };

        /// <summary>
        /// Runs the sources in a fixed order and then sorts the combined list. The programs
        /// argument may be null, and in that case the suspicious-program pass is skipped.
        /// </summary>
        public static List<PluginEntry> Scan(List<ProgramEntry> programs)
        {
            var list = new List<PluginEntry>();
            string local = Sys.AppDataLocal;
            // Chromium browsers
            ScanChromium(list, Path.Combine(local, @"Google\Chrome\User Data"), "Google Chrome");
            // Each call returns without adding anything when that browser's User Data folder does
            // not exist.
            ScanChromium(list, Path.Combine(local, @"Google\Chrome Beta\User Data"), "Chrome Beta");
            ScanChromium(list, Path.Combine(local, @"Microsoft\Edge\User Data"), "Microsoft Edge");
            ScanChromium(list, Path.Combine(local, @"Microsoft\Edge Beta\User Data"), "Edge Beta");
            ScanChromium(list, Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"), "Brave");
            ScanChromium(list, Path.Combine(local, @"Chromium\User Data"), "Chromium");
            string roaming = Sys.AppDataRoaming;
            ScanFirefox(list, roaming);
            // Legacy IE helper objects
            ScanBho(list, RegistryHive.LocalMachine, RegistryView.Registry64, "本机（64 位）");
            // On a 64-bit system, the 32-bit view of HKLM is a separate registry location, so it
            // gets its own pass and label.
            if (Sys.Is64Bit) ScanBho(list, RegistryHive.LocalMachine, RegistryView.Registry32, "本机（32 位）");
            ScanBho(list, RegistryHive.CurrentUser, RegistryView.Default, "当前用户");
            ScanToolbar(list, RegistryHive.LocalMachine, RegistryView.Registry64, "本机（64 位）");
            if (Sys.Is64Bit) ScanToolbar(list, RegistryHive.LocalMachine, RegistryView.Registry32, "本机（32 位）");
            ScanToolbar(list, RegistryHive.CurrentUser, RegistryView.Default, "当前用户");
            // Suspicious uninstall entries
            if (programs != null)
            {
                foreach (ProgramEntry p in programs)
                {
                    string reason;
                    // reason receives the text that becomes the entry's Detail, which the info
                    // pane shows when there are no permissions.
                    if (IsSuspiciousProgram(p, out reason))
                    {
                        PluginEntry e = new PluginEntry();
                        e.Kind = PluginKind.SuspiciousProgram;
                        e.Name = p.Name;
                        // Suspicious programs keep their ProgramEntry in Program and get no
                        // DeletePath or registry fields, so Delete reports them as unsupported.
                        e.Risk = "待确认";
                        e.Source = string.IsNullOrEmpty(p.Publisher) ? "无发行商信息" : p.Publisher;
                        e.Location = p.InstallLocation;
                        e.Detail = reason;
                        e.Program = p;
                        list.Add(e);
                    }
                }
            }
            // Groups entries by Kind in enum order, then puts higher RiskScore first within a
            // kind, and breaks ties by name ignoring case in the current culture. Example: two
            // extensions scoring 7 and 2 list the 7 first, while two extensions scoring 2 sort
            // alphabetically.
            list.Sort(delegate (PluginEntry a, PluginEntry b)
            {
                int c = a.Kind.CompareTo(b.Kind);
                if (c != 0) return c;
                if (a.RiskScore == b.RiskScore) return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                return b.RiskScore.CompareTo(a.RiskScore);
            });
            Logger.Write("插件扫描完成：" + list.Count + " 项");
            return list;
        }

        /// <summary>
        /// Treats each subfolder of User Data as a profile, skipping "System Profile", and each
        /// subfolder of a profile's Extensions folder as one extension ID. A failure to list a
        /// folder skips that level, and an exception on a single extension drops only that
        /// extension.
        /// </summary>
        private static void ScanChromium(List<PluginEntry> list, string userData, string browserName)
        {
            if (string.IsNullOrEmpty(userData) || !Directory.Exists(userData)) return;
            string[] profiles;
            try { profiles = Directory.GetDirectories(userData); } catch { return; }
            foreach (string profile in profiles)
            {
                string profileName = Path.GetFileName(profile);
                if (profileName.Equals("System Profile", StringComparison.OrdinalIgnoreCase)) continue;
                string extensions = Path.Combine(profile, "Extensions");
                if (!Directory.Exists(extensions)) continue;
                string[] ids;
                try { ids = Directory.GetDirectories(extensions); } catch { continue; }
                foreach (string extDir in ids)
                {
                    try
                    {
                        string manifest = FindManifest(extDir);
                        if (manifest == null) continue;
                        string json = File.ReadAllText(manifest, Encoding.UTF8);
                        string versionDir = Path.GetDirectoryName(manifest);
                        string name = ReadJsonString(json, "name");
                        // Falls back to the extension ID folder name when the manifest has no name
                        // string.
                        if (string.IsNullOrEmpty(name)) name = Path.GetFileName(extDir);
                        // The version folder is passed because that is where the _locales folder
                        // sits next to the manifest that was read.
                        name = ResolveLocalized(versionDir, json, name);
                        List<string> permissions = ReadPermissions(json);
                        PluginEntry e = new PluginEntry();
                        e.Kind = PluginKind.BrowserExtension;
                        e.Name = Ui.Trim(name, 120);
                        e.Browser = browserName;
                        e.Source = browserName + " · " + profileName;
                        e.Location = extDir;
                        // DeletePath is the ID folder, not the version folder, so Delete removes
                        // every installed version of the extension.
                        e.DeletePath = extDir;
                        e.Publisher = "扩展 ID " + Path.GetFileName(extDir);
                        // Only the first 16 permissions are stored for display, while
                        // ApplyExtensionRisk still scores the full list.
                        e.Permissions = string.Join(", ", permissions.Take(16).ToArray());
                        e.Detail = BuildExtensionDetail(browserName, versionDir, permissions);
                        ApplyExtensionRisk(e, permissions);
                        list.Add(e);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Puts the browser and the version folder on the first line. When permissions exist, up to
        /// 20 of them follow on a second line; with none, only the first line is returned.
        /// </summary>
        private static string BuildExtensionDetail(string browser, string versionDir, List<string> permissions)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(browser);
            sb.Append(" 扩展文件：");
            sb.Append(versionDir);
            if (permissions.Count > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("声明权限：");
                sb.Append(string.Join("、", permissions.Take(20).ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Picks the manifest in the highest-versioned subfolder, read from the folder name up to
        /// its first underscore (Chromium names them like 1.2.3_0). One that isn't a version counts
        /// as 0.0, so any parsable version beats it; among equal versions the first
        /// folder found wins. If no subfolder has a manifest, a manifest.json directly in the
        /// extension folder is used.
        /// </summary>
        private static string FindManifest(string extensionDir)
        {
            string[] versions;
            try { versions = Directory.GetDirectories(extensionDir); }
            catch { versions = new string[0]; }
            string best = null; Version bestVersion = null;
            foreach (string v in versions)
            {
                string manifest = Path.Combine(v, "manifest.json");
                if (!File.Exists(manifest)) continue;
                Version parsed;
                // Example: folders 1.10.0_0 and 1.9.2_0 parse to 1.10.0 and 1.9.2, and 1.10.0 wins
                // because Version compares numerically. A folder named 5_0 gives "5", which
                // Version.TryParse rejects because it needs at least two parts, so that folder
                // counts as 0.0.
                if (!Version.TryParse(Path.GetFileName(v).Split('_')[0], out parsed)) parsed = new Version(0, 0);
                if (bestVersion == null || parsed > bestVersion) { best = manifest; bestVersion = parsed; }
            }
            if (best != null) return best;
            string direct = Path.Combine(extensionDir, "manifest.json");
            return File.Exists(direct) ? direct : null;
        }

        private static void ApplyExtensionRisk(PluginEntry entry, List<string> permissions)
        {
            int score = 0;
            foreach (string perm in permissions)
            {
                string p = perm.ToLowerInvariant();
                switch (p)
                {
                    case "<all_urls>":
                    case "file:///*":
                        score += 3; break;
                    case "tabs":
                    case "bookmarks":
                    case "topsites":
                        score += 1; break;
                    case "management":
                    case "proxy":
                    case "nativemessaging":
                        score += 3; break;
                    case "debugger":
                    case "cookies":
                    case "webrequest":
                    case "webrequestblocking":
                        score += 2; break;
                    case "history":
                    case "downloads":
                    case "scripting":
                    case "clipboardread":
                    case "clipboardwrite":
                    case "contentsettings":
                        score += 2; break;
                }
            }
            entry.RiskScore = score;
            // A score of 6 or more gets the high-risk label, 3 to 5 gets the many-permissions
            // label, and below 3 gets the regular label. Example: tabs (1) + cookies (2) +
            // <all_urls> (3) = 6, which is high risk.
            if (score >= 6) entry.Risk = "高风险";
            else if (score >= 3) entry.Risk = "权限较多";
            else entry.Risk = "常规";
        }

        /// <summary>
        /// Looks in every profile's extensions folder for .xpi archives and unpacked extension
        /// folders. Any other entry leaves json null and is ignored.
        /// </summary>
        private static void ScanFirefox(List<PluginEntry> list, string roaming)
        {
            string root = Path.Combine(roaming, @"Mozilla\Firefox\Profiles");
            if (!Directory.Exists(root)) return;
            string[] profiles;
            try { profiles = Directory.GetDirectories(root); } catch { return; }
            foreach (string profile in profiles)
            {
                string folder = Path.Combine(profile, "extensions");
                if (!Directory.Exists(folder)) continue;
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(folder); }
                catch { continue; }
                foreach (string file in entries)
                {
                    string lower = file.ToLowerInvariant();
                    try
                    {
                        string json = null;
                        if (lower.EndsWith(".xpi"))
                        {
                            json = ReadZipManifest(file);
                        }
                        else if (Directory.Exists(file))
                        {
                            // Unpacked extension: manifest.json sits in the folder.
                            string manifest = Path.Combine(file, "manifest.json");
                            if (File.Exists(manifest)) json = File.ReadAllText(manifest, Encoding.UTF8);
                        }
                        if (json != null)
                        {
                            string name = ReadJsonString(json, "name");
                            // Falls back to the file or folder name without its extension when the
                            // manifest has no name.
                            if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(file);
                            // Only unpacked folders get a folder here. For .xpi files null is
                            // passed, so a __MSG_ name stays unresolved.
                            name = ResolveLocalized(Directory.Exists(file) ? file : null, json, name);
                            List<string> permissions = ReadPermissions(json);
                            PluginEntry e = new PluginEntry();
                            e.Kind = PluginKind.BrowserExtension;
                            e.Name = Ui.Trim(name, 120);
                            e.Browser = "Mozilla Firefox";
                            e.Source = "Firefox · " + Path.GetFileName(profile);
                            e.Location = file;
                            e.DeletePath = file;
                            e.Publisher = "Firefox 扩展";
                            e.Permissions = string.Join(", ", permissions.Take(16).ToArray());
                            e.Detail = "Firefox 扩展文件：" + file;
                            ApplyExtensionRisk(e, permissions);
                            list.Add(e);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads manifest.json from the archive root. A missing entry or any error while opening or
        /// reading returns null, which the caller treats the same as having no manifest.
        /// </summary>
        private static string ReadZipManifest(string xpiPath)
        {
            try
            {
                using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(xpiPath))
                {
                    System.IO.Compression.ZipArchiveEntry entry = zip.GetEntry("manifest.json");
                    if (entry == null) return null;
                    using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes each subkey name under the Browser Helper Objects key as a CLSID. It then looks up
        /// that CLSID's display name and in-process server path under HKCR in the same registry
        /// view.
        /// </summary>
        private static void ScanBho(List<PluginEntry> list, RegistryHive hive, RegistryView view, string label)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                {
                    using (RegistryKey bhoRoot = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects"))
                    {
                        if (bhoRoot == null) return;
                        string[] names = bhoRoot.GetSubKeyNames();
                        foreach (string clsid in names)
                        {
                            string displayName = ClsidDisplayName(view, clsid);
                            string server = ClsidServerPath(view, clsid);
                            string company = "";
                            // The company name is read from the module's version resource only
                            // when the server path points to an existing file; otherwise it stays
                            // empty.
                            if (!string.IsNullOrEmpty(server) && File.Exists(server))
                            {
                                try { company = System.Diagnostics.FileVersionInfo.GetVersionInfo(server).CompanyName ?? ""; }
                                catch { }
                            }
                            PluginEntry e = new PluginEntry();
                            e.Kind = PluginKind.Bho;
                            e.Name = string.IsNullOrEmpty(displayName) ? ("BHO " + clsid) : displayName;
                            e.Source = "浏览器插件 · " + label;
                            e.Publisher = string.IsNullOrEmpty(company) ? "未知发布者" : company;
                            e.Location = server;
                            e.Detail = "CLSID：" + clsid + Environment.NewLine + "加载模块：" + server;
                            e.Hive = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                            e.View = view;
                            // The full per-CLSID subkey is recorded so Delete can remove the whole
                            // registration tree in the recorded hive and view.
                            e.SubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + clsid;
                            // Only the company name decides the risk. No company gives the
                            // unknown-source label with score 4, and any company gives the regular
                            // label with score 1.
                            e.Risk = string.IsNullOrEmpty(company) ? "来源未知" : "常规";
                            e.RiskScore = string.IsNullOrEmpty(company) ? 4 : 1;
                            list.Add(e);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the default value of the CLSID key in HKCR, or an empty string when the key is
        /// missing or cannot be read.
        /// </summary>
        private static string ClsidDisplayName(RegistryView view, string clsid)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                using (RegistryKey key = root.OpenSubKey(@"CLSID\" + clsid))
                    if (key != null) return Sys.SafeString(key.GetValue(null));
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the default value of InProcServer32 with surrounding quotes removed and
        /// environment variables expanded. Example: a quoted "%SystemRoot%\x.dll" becomes the
        /// expanded absolute path without quotes. Returns an empty string when the key is missing
        /// or an error occurs.
        /// </summary>
        private static string ClsidServerPath(RegistryView view, string clsid)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view))
                using (RegistryKey key = root.OpenSubKey(@"CLSID\" + clsid + @"\InProcServer32"))
                    if (key != null)
                    {
                        string v = Sys.SafeString(key.GetValue(null));
                        return Environment.ExpandEnvironmentVariables(v.Trim('"'));
                    }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Toolbar registrations are values, not subkeys, under the Toolbar key, and each value's
        /// data is a CLSID. The value name is kept in ValueName so Delete can remove just that
        /// value.
        /// </summary>
        private static void ScanToolbar(List<PluginEntry> list, RegistryHive hive, RegistryView view, string label)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                {
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Toolbar"))
                    {
                        if (key == null) return;
                        string[] values = key.GetValueNames();
                        foreach (string valueName in values)
                        {
                            string clsid = Sys.SafeString(key.GetValue(valueName));
                            // Data counts as a CLSID only if it starts with a brace and has at
                            // least 30 characters; a braced GUID has 38. Other data is skipped.
                            if (!clsid.StartsWith("{") || clsid.Length < 30) continue;
                            string name = ClsidDisplayName(view, clsid);
                            PluginEntry e = new PluginEntry();
                            e.Kind = PluginKind.Toolbar;
                            e.Name = string.IsNullOrEmpty(name) ? valueName : name;
                            e.Source = "IE 工具栏 · " + label;
                            e.Publisher = valueName;
                            e.Location = (hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER") + @"\SOFTWARE\Microsoft\Internet Explorer\Toolbar";
                            e.Detail = "工具栏名称：" + valueName + Environment.NewLine + "CLSID：" + clsid;
                            e.Hive = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                            e.View = view;
                            e.SubKey = @"SOFTWARE\Microsoft\Internet Explorer\Toolbar";
                            e.ValueName = valueName;
                            // Toolbars always get the to-be-confirmed label and score 2, whatever
                            // their publisher.
                            e.Risk = "待确认";
                            e.RiskScore = 2;
                            list.Add(e);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// System items, Windows Installer entries and names containing any trusted part are never
        /// flagged. Otherwise a program is flagged when its publisher is empty, "unknown" or the
        /// Chinese word for unknown, or when its size is known and below 15 × 1024 = 15360 KB with
        /// no install location. Example: 8000 KB with an empty InstallLocation is flagged, while
        /// SizeKb 0 is treated as unknown and does not trigger the size rule.
        /// </summary>
        public static bool IsSuspiciousProgram(ProgramEntry program, out string reason)
        {
            reason = "";
            if (program.IsSystemItem || program.WindowsInstaller) return false;
            string name = program.Name.ToLowerInvariant();
            for (int i = 0; i < TrustedNameParts.Length; i++)
            {
                if (name.IndexOf(TrustedNameParts[i], StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            string publisher = program.Publisher.Trim().ToLowerInvariant();
            if (publisher.Length == 0 || publisher == "unknown" || publisher == "未知")
            {
                reason = "没有发行商信息，无法确认来源";
                return true;
            }
            if (program.SizeKb > 0 && program.SizeKb < 15 * 1024 && program.InstallLocation.Length == 0)
            {
                reason = "体积较小且未提供安装位置，可能为捆绑组件";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes an entry using the locators recorded at scan time: the extension folder or .xpi
        /// file, the whole BHO subkey, or a single toolbar value. It returns false with a message
        /// when the extension is already gone, when the kind has no handler, as for suspicious
        /// programs, or on any exception. Exceptions are also logged, and access errors on HKLM
        /// arrive through that path.
        /// </summary>
        public static bool Delete(PluginEntry entry, out string error)
        {
            error = "";
            try
            {
                switch (entry.Kind)
                {
                    case PluginKind.BrowserExtension:
                        if (Directory.Exists(entry.DeletePath)) Directory.Delete(entry.DeletePath, true);
                        else if (File.Exists(entry.DeletePath)) File.Delete(entry.DeletePath);
                        else { error = "插件文件已不存在。"; return false; }
                        Logger.Write("已删除浏览器扩展：" + entry.Name + " " + entry.DeletePath);
                        return true;
                    case PluginKind.Bho:
                        RegistryHive hive = entry.Hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, entry.View))
                            root.DeleteSubKeyTree(entry.SubKey, false);
                        Logger.Write("已删除 BHO：" + entry.Name);
                        return true;
                    case PluginKind.Toolbar:
                        RegistryHive h = entry.Hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                        using (RegistryKey root = RegistryKey.OpenBaseKey(h, entry.View))
                        using (RegistryKey key = root.OpenSubKey(entry.SubKey, true))
                            if (key != null) key.DeleteValue(entry.ValueName, false);
                        Logger.Write("已删除 IE 工具栏：" + entry.Name);
                        return true;
                }
                error = "该类型不支持直接删除。";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Write("删除插件失败：" + entry.Name + " " + ex);
                return false;
            }
        }

        /// <summary>
        /// Finds the first "key": "string" pair in the text by regex, in document order and
        /// regardless of nesting. Escapes are decoded with Regex.Unescape, and the raw capture is
        /// returned if decoding throws. An empty string is returned for empty input or no match.
        /// </summary>
        private static string ReadJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return "";
            try { return Regex.Unescape(m.Groups[1].Value); }
            catch { return m.Groups[1].Value; }
        }

        /// <summary>
        /// Collects every quoted string inside the permissions, host_permissions and
        /// optional_permissions arrays. Each array is matched non-greedily up to the first closing
        /// bracket. Duplicates are dropped by exact comparison and first-seen order is kept.
        /// Example: ["tabs","&lt;all_urls&gt;"] followed by ["tabs"] yields tabs, &lt;all_urls&gt;.
        /// </summary>
        private static List<string> ReadPermissions(string json)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(json)) return result;
            MatchCollection lists = Regex.Matches(json, "\"(?:permissions|host_permissions|optional_permissions)\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
            foreach (Match m in lists)
            {
                MatchCollection items = Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"");
                foreach (Match item in items)
                {
                    string value = item.Groups[1].Value;
                    if (!result.Contains(value)) result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// Acts only on names starting with __MSG_ and only when a folder is given. It reads
        /// _locales/&lt;default_locale&gt;/messages.json, using "en" when no default_locale is
        /// declared and falling back to the en folder when that file is missing. It does not use
        /// the key after __MSG_; it takes the message of an appName entry, then of extensionName,
        /// and otherwise returns the original name.
        /// </summary>
        private static string ResolveLocalized(string folder, string json, string name)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith("__MSG_")) return name;
            if (string.IsNullOrEmpty(folder)) return name;
            string locale = ReadJsonString(json, "default_locale");
            if (string.IsNullOrEmpty(locale)) locale = "en";
            string messages = Path.Combine(folder, "_locales", locale, "messages.json");
            if (!File.Exists(messages)) messages = Path.Combine(folder, "_locales", "en", "messages.json");
            if (!File.Exists(messages)) return name;
            try
            {
                string content = File.ReadAllText(messages, Encoding.UTF8);
                Match m = Regex.Match(content, "\"appName\"\\s*:\\s*\\{[^}]*?\"message\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Singleline);
                if (!m.Success) m = Regex.Match(content, "\"extensionName\"\\s*:\\s*\\{[^}]*?\"message\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Singleline);
                if (m.Success) return Regex.Unescape(m.Groups[1].Value);
            }
            catch { }
            return name;
        }

        /// <summary>
        /// Returns the Risk label unchanged.
        /// </summary>
        public static string RiskColorText(PluginEntry entry) { return entry.Risk; }
    }
}
