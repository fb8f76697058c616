using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;

namespace Welraro.SoftManager
{
    /// <summary>
    /// Reads installed-program entries from the three Windows Uninstall registry hives
    /// (HKLM 64-bit, HKLM 32-bit on 64-bit OS, and HKCU). Read-only.
    /// </summary>
    public static class ProgramScanner
    {
        /// <summary>Read every hive, load icons, dedupe, and sort by Name (case-insensitive).</summary>
        public static List<ProgramEntry> ScanAll()
        {
            return ScanAll(true);
        }

        /// <summary>Read every hive. Pass <c>loadIcons=false</c> when you only need the
        /// uninstall command line — skips loading the icons.</summary>
        public static List<ProgramEntry> ScanAll(bool loadIcons)
        {
            List<ProgramEntry> all = new List<ProgramEntry>();
            // On 64-bit Windows HKLM holds separate 64-bit and 32-bit Uninstall keys, so both
            // views are read and only the second is tagged Is32Bit. Otherwise there is a single
            // default view.
            if (Sys.Is64Bit)
            {
                ScanHive(all, RegistryHive.LocalMachine, RegistryView.Registry64, false);
                ScanHive(all, RegistryHive.LocalMachine, RegistryView.Registry32, true);
            }
            else
            {
                ScanHive(all, RegistryHive.LocalMachine, RegistryView.Default, false);
            }
            ScanHive(all, RegistryHive.CurrentUser, RegistryView.Default, false);

            // Dedupe at the (Name, Version) level. Prefer the 64-bit view of a given app over its 32-bit
            // view when both exist; otherwise prefer the one that has an icon when the other doesn't.
            Dictionary<string, ProgramEntry> byKey = new Dictionary<string, ProgramEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ProgramEntry p in all)
            {
                // The key is compared case-insensitively, and different versions of the same name
                // stay as separate entries.
                string key = p.Name + "|" + p.Version;
                ProgramEntry existing;
                if (!byKey.TryGetValue(key, out existing))
                {
                    byKey[key] = p;
                    continue;
                }
                // A 64-bit record replaces a 32-bit one. Failing that, a record with a DisplayIcon
                // replaces one without. In all other cases the first record read is kept, in scan
                // order: 64-bit, 32-bit, then current user.
                if (existing.Is32Bit && !p.Is32Bit) byKey[key] = p;
                else if (string.IsNullOrEmpty(existing.DisplayIcon) && !string.IsNullOrEmpty(p.DisplayIcon)) byKey[key] = p;
            }

            List<ProgramEntry> result = byKey.Values.ToList();

            // Pre-load each entry's icon so the page can paint rows from memory.
            if (loadIcons)
            {
                foreach (ProgramEntry p in result)
                {
                    // Icons load only after dedupe, so dropped duplicates never load an image. The
                    // size is S(32) but never below 24 pixels.
                    p.Icon = IconLoader.Load(p.DisplayIcon, Math.Max(24, Theme.S(32)));
                    if (p.Icon == null)
                        p.Icon = IconLoader.Fallback(Math.Max(24, Theme.S(32)), "box", Theme.TealSoft, Theme.Accent);
                }
            }

            // Sorting uses the current culture, case-insensitive, so the order follows the user's
            // locale.
            result.Sort(delegate(ProgramEntry a, ProgramEntry b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            Logger.Write("扫描已安装软件完成：" + result.Count + " 项");
            return result;
        }

        static void ScanHive(List<ProgramEntry> list, RegistryHive hive, RegistryView view, bool is32BitView)
        {
            try
            {
                // OpenBaseKey with an explicit view reads that view whether this process is 32- or
                // 64-bit.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null) return;
                    string[] names = uninstall.GetSubKeyNames();
                    foreach (string keyName in names)
                    {
                        // An unreadable subkey is skipped on its own. A failure of the whole hive
                        // is logged, and the other hives are still scanned.
                        try
                        {
                            using (RegistryKey sub = uninstall.OpenSubKey(keyName))
                            {
                                if (sub == null) continue;
                                ProgramEntry entry = Read(sub, hive, view, is32BitView, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + keyName, keyName);
                                if (entry != null) list.Add(entry);
                            }
                        }
                        catch { /* skip unreadable subkey */ }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("读取卸载注册表失败：" + ex.Message);
            }
        }

        static ProgramEntry Read(RegistryKey key, RegistryHive hive, RegistryView view, bool is32Bit,
            string subKeyPath, string keyName)
        {
            string name = Sys.SafeString(key.GetValue("DisplayName"));
            string uninstall = Sys.SafeString(key.GetValue("UninstallString"));
            string quiet = Sys.SafeString(key.GetValue("QuietUninstallString"));
            // Hidden / system entries often lack a DisplayName — keep those as long as they have an uninstall command.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(uninstall)) return null;

            ProgramEntry e = new ProgramEntry();
            // A nameless entry gets a placeholder followed by its key name, so it stays distinct
            // in the list and in dedupe.
            e.Name = string.IsNullOrEmpty(name) ? "（无显示名称）" + keyName : name;
            // Hidden = the uninstall entry has no DisplayName at all (so Windows would never show it).
            // We display it anyway because real uninstall commands still exist here.
            e.IsHidden = string.IsNullOrEmpty(name);
            e.Version = Sys.SafeString(key.GetValue("DisplayVersion"));
            e.Publisher = Sys.SafeString(key.GetValue("Publisher"));
            // Surrounding spaces and quotes are stripped so the value can be opened directly as a
            // folder.
            e.InstallLocation = Sys.SafeString(key.GetValue("InstallLocation")).Trim().Trim('"');
            e.UninstallString = uninstall;
            e.QuietUninstallString = quiet;
            e.DisplayIcon = Sys.SafeString(key.GetValue("DisplayIcon"));
            e.InstallDateRaw = Sys.SafeString(key.GetValue("InstallDate"));
            e.UrlInfo = Sys.SafeString(key.GetValue("URLInfoAbout"));
            e.HelpLink = Sys.SafeString(key.GetValue("HelpLink"));

            e.KeyName = keyName;
            e.SubKeyPath = subKeyPath;
            e.Hive = hive;
            e.View = view;
            e.Is32Bit = is32Bit;
            // A flag is true only when the value reads exactly "1"; any other value leaves it
            // false.
            e.SystemComponent = Sys.SafeString(key.GetValue("SystemComponent")) == "1";
            e.NoRemove = Sys.SafeString(key.GetValue("NoRemove")) == "1";
            e.WindowsInstaller = Sys.SafeString(key.GetValue("WindowsInstaller")) == "1";

            e.SizeKb = Sys.SafeLong(key.GetValue("EstimatedSize"));   // KB
            e.InstallDate = ParseDate(e.InstallDateRaw);

            string parent = Sys.SafeString(key.GetValue("ParentKeyName"));
            string releaseType = Sys.SafeString(key.GetValue("ReleaseType"));
            // Update entries carry a ParentKeyName (their parent program). A non-empty
            // ReleaseType that includes the word "update" also indicates a Windows update / KB.
            e.IsUpdate = (parent.Length > 0) || IsUpdateRelease(releaseType);

            return e;
        }

        private static readonly string[] UpdateReleaseTypes = new string[]
        { "security update", "update rollup", "hotfix", "service pack", "update" };

        private static bool IsUpdateRelease(string release)
        {
            // Matching is by substring after lowercasing, so "Security Update" and "Update Rollup"
            // both count.
            if (release.Length == 0) return false;
            string lower = release.ToLowerInvariant();
            for (int i = 0; i < UpdateReleaseTypes.Length; i++)
                if (lower.Contains(UpdateReleaseTypes[i])) return true;
            return false;
        }

        /// <summary>Accepts yyyyMMdd (8 digits) or any .NET-parseable date; returns null on failure.</summary>
        public static DateTime? ParseDate(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Separators are dropped first, so a year-month-day value written with dashes or
            // slashes still parses as yyyyMMdd. Anything else goes to a current-culture TryParse
            // of the raw text.
            string digits = new string(raw.Where(char.IsDigit).ToArray());
            DateTime dt;
            if (digits.Length == 8 && DateTime.TryParseExact(digits, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out dt)) return dt;
            if (DateTime.TryParse(raw, out dt)) return dt;
            return null;
        }
    }
}
