using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Welraro.SoftManager
{
    /// <summary>一项卸载残留或系统残留，以及删除时重新找到它所需的信息。</summary>
    public class LeftoverItem
    {
        public LeftoverKind Kind;
        public string Title = "";
        /// <summary>A file-system path, or the full registry path for the two registry kinds.</summary>
        public string Path = "";
        public string Detail = "";
        /// <summary>Hive, view and subkey of a RegistryKey or UninstallEntry item.</summary>
        public RegistryHive Hive;
        public RegistryView View;
        public string SubKey = "";
        /// <summary>The startup entry of a StartupItem item.</summary>
        public StartupEntry Startup;

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case LeftoverKind.Folder: return "目录";
                    case LeftoverKind.File: return "文件";
                    case LeftoverKind.RegistryKey: return "注册表项";
                    case LeftoverKind.UninstallEntry: return "卸载记录";
                    default: return "启动项";
                }
            }
        }
    }

    /// <summary>查找卸载后留下的目录、注册表与快捷方式，以及系统中失效的记录，并负责删除。</summary>
    public static class LeftoverScanner
    {
        /// <summary>Folders that are never deleted, nor any folder that holds one of them.</summary>
        private static readonly Environment.SpecialFolder[] ProtectedFolders =
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup
        };

        /// <summary>
        /// Shortcut folders, and whether their subfolders are searched too. The desktop is read only
        /// at its top level, so the user's own folders there are left alone.
        /// </summary>
        private static readonly KeyValuePair<Environment.SpecialFolder, bool>[] ShortcutFolders =
        {
            new KeyValuePair<Environment.SpecialFolder, bool>(Environment.SpecialFolder.DesktopDirectory, false),
            new KeyValuePair<Environment.SpecialFolder, bool>(Environment.SpecialFolder.CommonDesktopDirectory, false),
            new KeyValuePair<Environment.SpecialFolder, bool>(Environment.SpecialFolder.StartMenu, true),
            new KeyValuePair<Environment.SpecialFolder, bool>(Environment.SpecialFolder.CommonStartMenu, true)
        };

        /// <summary>卸载后：安装目录、卸载记录、AppData 目录、Software 键、启动项与桌面快捷方式。</summary>
        public static List<LeftoverItem> ForProgram(ProgramEntry program)
        {
            List<LeftoverItem> list = new List<LeftoverItem>();
            string location = program.InstallLocation;
            if (!string.IsNullOrEmpty(location) && Directory.Exists(location) && IsSafePath(location))
                list.Add(new LeftoverItem { Kind = LeftoverKind.Folder, Title = program.Name, Path = location, Detail = "安装目录仍然存在" });

            AddKey(list, program.Hive, program.View, program.SubKeyPath, LeftoverKind.UninstallEntry, program.Name, "卸载记录仍然存在");

            // A name that is not a plain file name (for example one holding \ or :) is not looked
            // for as a folder or key of its own.
            string name = program.Name;
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return list;
            foreach (string root in new[] { Sys.AppDataLocal, Sys.AppDataRoaming })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string folder = Path.Combine(root, name);
                if (Directory.Exists(folder) && IsSafePath(folder))
                    list.Add(new LeftoverItem { Kind = LeftoverKind.Folder, Title = name, Path = folder, Detail = "应用数据目录" });
            }

            List<string> keys = new List<string> { @"Software\" + name };
            if (program.Publisher.Length > 0 && program.Publisher.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                keys.Add(@"Software\" + program.Publisher + @"\" + name);
            foreach (string key in keys)
            {
                AddKey(list, RegistryHive.CurrentUser, RegistryView.Default, key, LeftoverKind.RegistryKey, name, "当前用户的软件设置");
                // The program's own view, so a 32-bit program's settings are found where it wrote them.
                AddKey(list, RegistryHive.LocalMachine, program.View, key, LeftoverKind.RegistryKey, name, "本机的软件设置");
            }

            if (!string.IsNullOrEmpty(location))
            {
                string prefix = location.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (StartupEntry entry in StartupRepository.Scan())
                {
                    string exe = Sys.CommandExe(entry.Command);
                    if (entry.Enabled && exe.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        list.Add(new LeftoverItem { Kind = LeftoverKind.StartupItem, Title = entry.Name, Path = entry.Command, Detail = "指向安装目录的启动项", Startup = entry });
                }
            }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrEmpty(desktop))
            {
                string shortcut = Path.Combine(desktop, name + ".lnk");
                if (File.Exists(shortcut))
                    list.Add(new LeftoverItem { Kind = LeftoverKind.File, Title = name, Path = shortcut, Detail = "桌面快捷方式" });
            }
            return list;
        }

        private static void AddKey(List<LeftoverItem> list, RegistryHive hive, RegistryView view, string subKey,
            LeftoverKind kind, string title, string detail)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    if (key == null) return;
                }
            }
            catch { return; }
            string path = (hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + subKey;
            list.Add(new LeftoverItem { Kind = kind, Title = title, Path = path, Detail = detail, Hive = hive, View = view, SubKey = subKey });
        }

        /// <summary>
        /// Enabled startup items whose target is gone, uninstall entries whose install folder is
        /// gone, shortcuts whose target is gone, and empty folders among the Start Menu folders.
        /// Pass the programs already read, or null to read them now.
        /// </summary>
        public static List<LeftoverItem> SystemScan(List<ProgramEntry> programs)
        {
            List<LeftoverItem> list = new List<LeftoverItem>();
            foreach (StartupEntry entry in StartupRepository.Scan())
            {
                if (entry.Enabled && entry.TargetMissing)
                    list.Add(new LeftoverItem { Kind = LeftoverKind.StartupItem, Title = entry.Name, Path = entry.Command, Detail = "启动目标已不存在 · " + entry.SourceLabel, Startup = entry });
            }

            foreach (ProgramEntry p in programs ?? ProgramScanner.ScanAll(false))
            {
                string location = p.InstallLocation;
                if (location.Length > 0 && !Directory.Exists(location) && !File.Exists(location))
                    list.Add(new LeftoverItem { Kind = LeftoverKind.UninstallEntry, Title = p.Name, Path = p.RegistryDisplay, Detail = "安装目录已不存在：" + location, Hive = p.Hive, View = p.View, SubKey = p.SubKeyPath });
            }

            foreach (KeyValuePair<Environment.SpecialFolder, bool> pair in ShortcutFolders)
            {
                string folder = Environment.GetFolderPath(pair.Key);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                SearchOption depth = pair.Value ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                try
                {
                    foreach (string file in Directory.GetFiles(folder, "*.lnk", depth))
                    {
                        string target = ShortcutTarget(file);
                        if (target.Length > 0 && !File.Exists(target) && !Directory.Exists(target))
                            list.Add(new LeftoverItem { Kind = LeftoverKind.File, Title = Path.GetFileNameWithoutExtension(file), Path = file, Detail = "快捷方式目标已不存在：" + target });
                    }
                    if (!pair.Value) continue;
                    foreach (string dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
                    {
                        if (Directory.GetFileSystemEntries(dir).Length == 0)
                            list.Add(new LeftoverItem { Kind = LeftoverKind.Folder, Title = Path.GetFileName(dir), Path = dir, Detail = "空的快捷方式目录" });
                    }
                }
                catch (Exception ex) { Logger.Write("扫描快捷方式失败：" + folder + " " + ex.Message); }
            }
            Logger.Write("残留扫描完成：" + list.Count + " 项");
            return list;
        }

        /// <summary>
        /// The local path a shell link (.lnk) points to, read from the link's LinkInfo block, or ""
        /// when the file is no shell link or holds no local path.
        /// </summary>
        public static string ShortcutTarget(string lnkPath)
        {
            try
            {
                byte[] data = File.ReadAllBytes(lnkPath);
                // The header is 0x4C bytes and starts with its own size; the link flags are at 0x14.
                if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C) return "";
                int flags = BitConverter.ToInt32(data, 0x14);
                int info = 0x4C;
                // HasLinkTargetIDList: a size-prefixed item list comes first.
                if ((flags & 1) != 0) info += 2 + BitConverter.ToUInt16(data, info);
                // HasLinkInfo, and in it VolumeIDAndLocalBasePath.
                if ((flags & 2) == 0 || (BitConverter.ToInt32(data, info + 8) & 1) == 0) return "";
                return ReadAnsi(data, info + BitConverter.ToInt32(data, info + 16))
                    + ReadAnsi(data, info + BitConverter.ToInt32(data, info + 24));
            }
            catch { return ""; }
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            int end = start;
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.Default.GetString(data, start, end - start);
        }

        /// <summary>
        /// False for an empty path, a root, and the system and profile folders or any folder that
        /// holds one of them; true otherwise.
        /// </summary>
        public static bool IsSafePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full;
            try { full = Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return false; }
            if (full.Length == 0 || full.Length <= Path.GetPathRoot(full).TrimEnd('\\', '/').Length) return false;
            foreach (Environment.SpecialFolder folder in ProtectedFolders)
            {
                string special = Environment.GetFolderPath(folder).TrimEnd('\\', '/');
                if (special.Length == 0) continue;
                if (special.Equals(full, StringComparison.OrdinalIgnoreCase)
                    || special.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>删除一项残留；失败时 message 给出原因。</summary>
        public static bool Delete(LeftoverItem item, out string message)
        {
            message = "";
            try
            {
                switch (item.Kind)
                {
                    case LeftoverKind.Folder:
                        if (!IsSafePath(item.Path)) { message = "系统目录，已跳过。"; return false; }
                        if (Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
                        break;
                    case LeftoverKind.File:
                        if (File.Exists(item.Path)) File.Delete(item.Path);
                        break;
                    case LeftoverKind.RegistryKey:
                    case LeftoverKind.UninstallEntry:
                        using (RegistryKey root = RegistryKey.OpenBaseKey(item.Hive, item.View))
                            root.DeleteSubKeyTree(item.SubKey, false);
                        break;
                    case LeftoverKind.StartupItem:
                        if (!StartupRepository.Delete(item.Startup, out message)) return false;
                        break;
                }
                Logger.Write("已删除残留：" + item.KindText + " " + item.Path);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logger.Write("删除残留失败：" + item.Path + " " + ex.Message);
                return false;
            }
        }
    }
}
