/*
 * Reads auto-start entries from the registry Run and RunOnce keys, the policy Run key and both
 * startup folders, and disables, restores or deletes them. Disabling removes the live registry
 * value or moves the file into DisabledFolder. It then stores a Base64-encoded, separator-joined
 * restore record under DisabledKeyPath in the current user hive, in a value named by a new GUID.
 * Scan lists those records as disabled entries whose Id is that GUID, and Enable and Delete look
 * the record up by entry.Id. Scan errors are logged per source, and the public operations report
 * failure through a false return and an error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Welraro.SoftManager
{
    /// <summary>读取与管理开机自启项：注册表 Run 键 + 启动文件夹。禁用操作通过备份实现。</summary>
    public static class StartupRepository
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; each value holds one disabled entry's restore record.
        /// </summary>
        public const string DisabledKeyPath = @"Software\Welraro\SoftManager\DisabledStartup";
        /// <summary>
        /// Fields are joined with this control character, and Decode splits on it.
        /// </summary>
        private const char Separator = '\x1F';   // 备份记录的字段分隔符

        public static string DisabledFolder
        {
            // Startup files moved aside by Disable are kept here until they are restored or
            // deleted.
            get { return Path.Combine(Logger.Folder, "DisabledStartup"); }
        }

        /// <summary>扫描全部启动项来源。</summary>
        public static List<StartupEntry> Scan()
        {
            // Sources are appended in this order, then sorted so enabled entries come first, each
            // group ordered by name ignoring case.
            List<StartupEntry> list = new List<StartupEntry>();
            ScanRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "注册表 · 本机（64 位）", false);
            // The 32-bit registry view is read only when Sys.Is64Bit is true.
            if (Sys.Is64Bit)
                ScanRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "注册表 · 本机（32 位）", false);
            ScanRunKey(list, RegistryHive.CurrentUser, RegistryView.Default, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "注册表 · 当前用户", false);
            ScanRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "注册表 · 本机（仅一次）", false);
            if (Sys.Is64Bit)
                ScanRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "注册表 · 本机 32 位（仅一次）", false);
            ScanRunKey(list, RegistryHive.CurrentUser, RegistryView.Default, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "注册表 · 当前用户（仅一次）", false);
            ScanRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", "注册表 · 策略启动项", false);

            ScanStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "启动文件夹 · 公用");
            ScanStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "启动文件夹 · 当前用户");
            ScanDisabled(list);

            list.Sort(delegate(StartupEntry a, StartupEntry b)
            {
                // For an enabled "b" and a disabled "a", "b" sorts first because the enabled state
                // is compared before the name.
                if (a.Enabled != b.Enabled) return a.Enabled ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        private static void ScanRunKey(List<StartupEntry> list, RegistryHive hive, RegistryView view,
            string path, string source, bool isPolicy)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(path))
                {
                    // A key that does not exist adds nothing and is not logged.
                    if (key == null) return;
                    string[] names = key.GetValueNames();
                    foreach (string valueName in names)
                    {
                        // Skips the unnamed default value and values whose text is empty.
                        if (string.IsNullOrEmpty(valueName)) continue;
                        string command = Sys.SafeString(key.GetValue(valueName));
                        if (string.IsNullOrEmpty(command)) continue;
                        string location = (hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + path;
                        StartupEntry entry = new StartupEntry();
                        entry.Name = valueName;
                        entry.Command = command;
                        entry.SourceLabel = source;
                        entry.Location = location;
                        entry.IsRegistry = true;
                        entry.Enabled = true;
                        entry.Hive = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                        entry.View = view;
                        entry.KeyPath = path;
                        entry.ValueName = valueName;
                        // Includes hive, numeric view, key path and value name, so the same value
                        // name under the 64-bit and 32-bit views yields two different Ids.
                        entry.Id = entry.Hive + "|" + (int)view + "|" + path + "|" + valueName;
                        entry.TargetMissing = IsMissing(command);
                        list.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here drops only this key; Scan continues with the remaining sources.
                Logger.Write("读取启动项失败：" + path + " " + ex.Message);
            }
        }

        private static void ScanStartupFolder(List<StartupEntry> list, string folder, string source)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            try
            {
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);
                    // desktop.ini is skipped. Directory.GetFiles lists only top-level files, so
                    // subfolders are not scanned.
                    if (string.Equals(info.Name, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    StartupEntry entry = new StartupEntry();
                    entry.Name = Path.GetFileNameWithoutExtension(file);
                    entry.Command = file;
                    entry.SourceLabel = source;
                    entry.Location = folder;
                    entry.IsRegistry = false;
                    entry.Enabled = true;
                    entry.FilePath = file;
                    // The lowercased full path serves as the Id, so it does not depend on the
                    // casing of the path.
                    entry.Id = file.ToLowerInvariant();
                    entry.TargetMissing = !File.Exists(file);
                    list.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("读取启动文件夹失败：" + ex.Message);
            }
        }

        /// <summary>读取备份中的"已禁用"项目。</summary>
        private static void ScanDisabled(List<StartupEntry> list)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKeyPath))
                {
                    if (key == null) return;
                    string[] names = key.GetValueNames();
                    foreach (string valueName in names)
                    {
                        string payload = Sys.SafeString(key.GetValue(valueName));
                        string[] fields = Decode(payload);
                        // Records that fail to decode or have fewer than 8 fields are skipped
                        // without logging.
                        if (fields == null || fields.Length < 8) continue;
                        StartupEntry entry = new StartupEntry();
                        // The value name is the GUID written by Disable; Enable and Delete use it
                        // to find this record again.
                        entry.Id = valueName;
                        entry.Enabled = false;
                        entry.Name = fields[0];
                        entry.SourceLabel = fields[1] + "（已禁用）";
                        entry.Hive = fields[2];
                        entry.KeyPath = fields[3];
                        entry.ValueName = fields[4];
                        entry.Command = fields[5];
                        entry.FilePath = fields[6];
                        entry.StoredPath = fields[7];
                        // An empty backup-file field marks a registry entry, because Disable
                        // leaves that field empty for registry values.
                        entry.IsRegistry = string.IsNullOrEmpty(entry.StoredPath);
                        entry.Location = entry.IsRegistry
                            ? (entry.Hive == "HKLM" ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + entry.KeyPath
                            : entry.StoredPath;
                        entry.TargetMissing = false;
                        list.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("读取已禁用启动项失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Any decoding failure, such as invalid Base64, returns null. Callers also reject results
        /// with fewer than 8 fields.
        /// </summary>
        private static string[] Decode(string payload)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(payload);
                string text = Encoding.UTF8.GetString(bytes);
                return text.Split(new char[] { Separator });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Field order is fixed: name, source, hive, key path, value name, command, original file,
        /// backup file, registry view. The readers index by position.
        /// </summary>
        private static string Encode(string[] fields)
        {
            string text = string.Join(Separator.ToString(), fields);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static bool IsMissing(string command)
        {
            // A command with no extractable executable, or a path that cannot be checked, counts
            // as present.
            string path = Sys.CommandExe(command);
            if (string.IsNullOrEmpty(path)) return false;
            try { return !File.Exists(path); }
            catch { return false; }
        }

        /// <summary>禁用启动项：备份注册表值或移动启动文件。</summary>
        public static bool Disable(StartupEntry entry, out string error)
        {
            error = "";
            try
            {
                // The same GUID names the restore record and prefixes the moved file, which ties
                // the two together.
                string guid = Guid.NewGuid().ToString("N");
                string backup = "";
                // Strips the disabled suffix so the stored source label does not accumulate it.
                string source = entry.SourceLabel.Replace("（已禁用）", "");
                if (entry.IsRegistry)
                {
                    RegistryHive hive = entry.Hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, entry.View))
                    using (RegistryKey key = baseKey.OpenSubKey(entry.KeyPath, true))
                    {
                        if (key == null) { error = "找不到启动项所在的注册表键。"; return false; }
                        // Passing false means a value that is already gone does not throw.
                        key.DeleteValue(entry.ValueName, false);
                    }
                }
                else
                {
                    Directory.CreateDirectory(DisabledFolder);
                    // The GUID prefix keeps two startup files with the same name from colliding,
                    // as in "<32 hex digits>_App.lnk".
                    string target = Path.Combine(DisabledFolder, guid + "_" + Path.GetFileName(entry.FilePath));
                    File.Move(entry.FilePath, target);
                    backup = target;
                }

                // 备份记录：Base64 编码后写入当前用户的备份键，值名就是启动项的标识。
                string[] fields = new string[]
                {
                    entry.Name, source, entry.Hive, entry.KeyPath, entry.ValueName,
                    entry.Command, entry.FilePath, backup, ((int)entry.View).ToString()
                };
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DisabledKeyPath))
                {
                    key.SetValue(guid, Encode(fields), RegistryValueKind.String);
                }
                Logger.Write("已禁用启动项：" + entry.Name);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Write("禁用启动项失败：" + ex);
                return false;
            }
        }

        /// <summary>恢复（重新启用）。</summary>
        public static bool Enable(StartupEntry entry, out string error)
        {
            error = "";
            try
            {
                string[] fields = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKeyPath))
                {
                    if (key != null)
                    {
                        string payload = Sys.SafeString(key.GetValue(entry.Id));
                        fields = Decode(payload);
                    }
                }
                // A missing key, a missing value or an unreadable record all end up here with the
                // same error.
                if (fields == null || fields.Length < 8) { error = "找不到该启动项的备份信息。"; return false; }

                // A non-empty backup path means the entry was a startup file.
                if (!string.IsNullOrEmpty(fields[7]))
                {
                    // 文件型启动项：把备份文件移回原位置。
                    string backup = fields[7];
                    string original = fields[6];
                    if (!File.Exists(backup)) { error = "备份的启动文件已不存在。"; return false; }
                    string folder = Path.GetDirectoryName(original);
                    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                    // A file already at the original path is deleted and replaced by the backup.
                    if (File.Exists(original)) File.Delete(original);
                    File.Move(backup, original);
                }
                else
                {
                    RegistryHive hive = fields[2] == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                    // Records written before the view was stored have 8 fields and use the default
                    // view.
                    RegistryView view = fields.Length > 8 ? (RegistryView)int.Parse(fields[8]) : RegistryView.Default;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey key = baseKey.CreateSubKey(fields[3]))
                    {
                        key.SetValue(fields[4], fields[5], RegistryValueKind.String);
                    }
                }

                // The record is removed only after the restore succeeded. An exception earlier
                // leaves it in place, so the entry is still listed as disabled.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKeyPath, true))
                {
                    if (key != null) key.DeleteValue(entry.Id, false);
                }
                Logger.Write("已恢复启动项：" + entry.Name);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Write("恢复启动项失败：" + ex);
                return false;
            }
        }

        /// <summary>删除启动项（同时清除它的备份记录）。</summary>
        public static bool Delete(StartupEntry entry, out string error)
        {
            error = "";
            try
            {
                // A disabled entry has no live value or file left, so only its moved file, if any,
                // and its record are removed. For enabled entries, a missing key or file is
                // treated as already deleted and still returns true.
                if (!entry.Enabled)
                {
                    string[] fields = null;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKeyPath))
                    {
                        if (key != null) fields = Decode(Sys.SafeString(key.GetValue(entry.Id)));
                    }
                    if (fields != null && fields.Length >= 8 && !string.IsNullOrEmpty(fields[7]) && File.Exists(fields[7]))
                        File.Delete(fields[7]);
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKeyPath, true))
                    {
                        if (key != null) key.DeleteValue(entry.Id, false);
                    }
                }
                else if (entry.IsRegistry)
                {
                    RegistryHive hive = entry.Hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, entry.View))
                    using (RegistryKey key = baseKey.OpenSubKey(entry.KeyPath, true))
                    {
                        if (key != null) key.DeleteValue(entry.ValueName, false);
                    }
                }
                else if (File.Exists(entry.FilePath))
                {
                    File.Delete(entry.FilePath);
                }
                Logger.Write("已删除启动项：" + entry.Name);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Write("删除启动项失败：" + ex);
                return false;
            }
        }
    }
}
