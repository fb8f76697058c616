/*
 * Covers uninstalling a program and then clearing what it left behind, force-removing an Uninstall
 * entry, and the system cleanup page, plus the LeftoverScanner helpers those rely on. Each test
 * writes registry keys, folders, Run values and desktop shortcuts into the reset environment. It
 * then drives the page or calls the scanner directly and checks what was found and what is still
 * there afterwards. Shortcuts are built byte by byte as shell links, so that target reading works
 * without a Windows shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Welraro.SoftManager;
using Xunit;

namespace SoftManager.Tests
{
    /// <summary>Jobs 3, 4 and 10: uninstall with its leftover scan, force remove, system cleanup.</summary>
    public class LeftoverTests
    {
        /// <summary>
        /// The user profile folder, which path checks must refuse to delete.
        /// </summary>
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>A shell link holding only a LinkInfo block with a local path, optionally behind an item list.</summary>
        private static void Shortcut(string lnk, string target, bool withIdList = false)
        {
            // Writes a shell link header and a LinkInfo block and nothing else: no string data or
            // extra blocks follow.
            byte[] path = Encoding.Default.GetBytes(target);
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                w.Write(0x4C);
                w.Write(new byte[16]);
                // LinkFlags: 2 marks a LinkInfo block, and 3 adds a target item list before it.
                w.Write(withIdList ? 3 : 2);
                w.Write(new byte[0x4C - 0x18]);
                // The item list is a two-byte size of 4 followed by four bytes, which takes it
                // straight to its terminator.
                if (withIdList) { w.Write((ushort)4); w.Write(new byte[4]); }
                int header = 0x1C;
                // LinkInfoSize is the 0x1C-byte header plus the path, its terminator and an empty
                // suffix: for "/opt/app/run.exe" (16 bytes), 28 + 16 + 2 = 46.
                w.Write(header + path.Length + 2);
                w.Write(header);
                // LinkInfoFlags 1 means a local base path is present; the volume offset is left 0,
                // and the path offset is right after the header.
                w.Write(1);
                w.Write(0);
                w.Write(header);
                w.Write(0);
                // The common path suffix begins just after the path's terminator, at 45 in the
                // example above, and is the closing empty string.
                w.Write(header + path.Length + 1);
                w.Write(path);
                w.Write((short)0);
            }
        }

        [Fact]
        public void UninstallRunsTheUninstallerThenDeletesWhatItLeft()
        {
            string scratch = Harness.Reset();
            string app = Path.Combine(scratch, "Foo");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "foo.bin"), "program");
            File.WriteAllText(Path.Combine(app, "settings.ini"), "left behind");
            // The uninstaller removes its program and itself, and leaves its settings and keys.
            Harness.Script(Path.Combine(app, "uninstall.exe"), "rm \"$(dirname \"$0\")/foo.bin\" \"$0\"; echo \"$@\" > " + scratch + "/args");
            Harness.AddProgram(RegistryHive.CurrentUser, "foo", "DisplayName", "Foo", "Publisher", "Foo Soft", "InstallLocation", app,
                "UninstallString", "\"" + app + "/uninstall.exe\"");
            Harness.SetValue(RegistryHive.CurrentUser, @"Software\Foo Soft\Foo", "Theme", "dark");
            using (MainForm form = Harness.Open("uninstall"))
            {
                Harness.Select(Harness.Find<DataListView>(form.ActivePage), "Foo");
                Harness.Find<CheckLine>(form.ActivePage).Checked = true;
                // The answers confirm the uninstall, delete the leftovers the scan selected, and
                // close the summary.
                List<string> seen = Harness.Answer("开始卸载", "删除选中", "知道了");
                Harness.Button(form.ActivePage, "卸载").PerformClick();

                // With the page's check line ticked, the uninstaller is expected to have been run
                // with /S.
                Assert.Equal("/S", File.ReadAllText(Path.Combine(scratch, "args")).Trim());
                // Three leftovers are deleted, and the asserts that follow check that the folder,
                // the publisher key and the Uninstall entry are all gone.
                Assert.Equal("清理完成|已删除 3 项残留。", seen.Last());
                Assert.False(Directory.Exists(app));
                Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, @"Software\Foo Soft\Foo"));
                Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, Harness.UninstallPath + @"\foo"));
            }
        }

        [Fact]
        public void ForProgramFindsFoldersKeysStartupItemsAndShortcuts()
        {
            string scratch = Harness.Reset();
            string app = Path.Combine(scratch, "Bar");
            Directory.CreateDirectory(app);
            string data = Path.Combine(Sys.AppDataRoaming, "Bar");
            Directory.CreateDirectory(data);
            Harness.SetValue(RegistryHive.LocalMachine, @"Software\Bar", "Path", app);
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "BarTray", "\"" + app + "/tray.exe\" -min");
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Other", "/elsewhere/other.exe");
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bar.lnk"), "");
            // The entry is built in code, and no Uninstall key is written for it.
            ProgramEntry bar = new ProgramEntry { Name = "Bar", InstallLocation = app, Hive = RegistryHive.CurrentUser, SubKeyPath = Harness.UninstallPath + @"\bar" };

            List<LeftoverItem> items = LeftoverScanner.ForProgram(bar);
            // The expected order is: the install folder, the roaming AppData folder of the same
            // name, the machine key under Software, the Run value whose command points into the
            // install folder, and the desktop shortcut matched by its name. "Other" points
            // elsewhere and is not reported.
            Assert.Equal(new[] { "目录|" + app, "目录|" + data, @"注册表项|HKEY_LOCAL_MACHINE\Software\Bar", "启动项|\"" + app + "/tray.exe\" -min", "文件|" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bar.lnk") },
                items.Select(i => i.KindText + "|" + i.Path).ToArray());

            string message;
            Assert.True(items.All(i => LeftoverScanner.Delete(i, out message)));
            Assert.Empty(LeftoverScanner.ForProgram(bar));
            // Deleting a startup item removes only its value: the Run key and the unrelated
            // "Other" value both stay.
            Assert.True(Harness.KeyExists(RegistryHive.CurrentUser, Harness.RunPath));
            Assert.Single(StartupRepository.Scan());
        }

        [Fact]
        public void ForceRemoveDeletesTheEntryAndFolderButNeverASystemFolder()
        {
            string scratch = Harness.Reset();
            string app = Path.Combine(scratch, "Baz");
            Directory.CreateDirectory(app);
            Harness.AddProgram(RegistryHive.CurrentUser, "baz", "DisplayName", "Baz", "InstallLocation", app);
            // An entry whose install folder is the profile itself.
            Harness.AddProgram(RegistryHive.CurrentUser, "home", "DisplayName", "Profile App", "InstallLocation", Home);
            using (MainForm form = Harness.Open("uninstall"))
            {
                DataListView list = Harness.Find<DataListView>(form.ActivePage);
                Harness.Select(list, "Baz");
                List<string> seen = Harness.Answer("条目和目录", "知道了");
                Harness.Click(list.ContextMenuStrip, "强制移除注册表条目…");
                Assert.StartsWith("已移除|", seen.Last());
                Assert.False(Directory.Exists(app));
                Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, Harness.UninstallPath + @"\baz"));

                // After the first removal the list reloads; the test waits for it to hold the one
                // entry that is left.
                Harness.Pump(() => !form.Programs.IsLoading && list.Items.Count == 1);
                Harness.Select(list, "Profile App");
                seen = Harness.Answer("条目和目录", "知道了");
                Harness.Click(list.ContextMenuStrip, "强制移除注册表条目…");
                // The profile folder is refused as a system folder, but the registry entry is
                // still removed.
                Assert.Equal("移除未完全成功|安装目录被判定为系统目录，已跳过删除。", seen.Last());
                Assert.True(Directory.Exists(Home));
                Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, Harness.UninstallPath + @"\home"));
            }
        }

        [Fact]
        public void SafePathRefusesRootsProfileFoldersAndTheirParents()
        {
            string scratch = Harness.Reset();
            // Refused: empty, the root, the profile even with a trailing slash, its parent, the
            // desktop and AppDataLocal; folders below AppDataLocal and the scratch folder are
            // allowed.
            Assert.False(LeftoverScanner.IsSafePath(""));
            Assert.False(LeftoverScanner.IsSafePath("/"));
            Assert.False(LeftoverScanner.IsSafePath(Home + "/"));
            Assert.False(LeftoverScanner.IsSafePath(Path.GetDirectoryName(Home)));
            Assert.False(LeftoverScanner.IsSafePath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
            Assert.False(LeftoverScanner.IsSafePath(Sys.AppDataLocal));
            Assert.True(LeftoverScanner.IsSafePath(Path.Combine(Sys.AppDataLocal, "Vendor")));
            Assert.True(LeftoverScanner.IsSafePath(scratch));

            string message;
            // Delete applies the same check and reports a skip rather than deleting.
            Assert.False(LeftoverScanner.Delete(new LeftoverItem { Kind = LeftoverKind.Folder, Path = Home }, out message));
            Assert.Equal("系统目录，已跳过。", message);
            Assert.True(Directory.Exists(Home));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShortcutTargetReadsTheLocalPath(bool withIdList)
        {
            string scratch = Harness.Reset();
            string lnk = Path.Combine(scratch, "a.lnk");
            Shortcut(lnk, "/opt/app/run.exe", withIdList);
            Assert.Equal("/opt/app/run.exe", LeftoverScanner.ShortcutTarget(lnk));
            // Text that is no shell link yields an empty target rather than an error.
            File.WriteAllText(lnk, "not a shell link");
            Assert.Equal("", LeftoverScanner.ShortcutTarget(lnk));
        }

        [Fact]
        public void CleanupFindsBrokenItemsAndDeletesThem()
        {
            string scratch = Harness.Reset();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Ghost", "\"" + scratch + "/gone/ghost.exe\" --tray");
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Shell", "/bin/sh");
            // A bare program name is found on PATH as the Windows shell finds it, with ".exe".
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Script", "powershell -File x.ps1");
            // Only the Uninstall entry whose install folder is missing is expected to be reported
            // as broken.
            Harness.AddProgram(RegistryHive.CurrentUser, "orphan", "DisplayName", "Orphan", "InstallLocation", scratch + "/gone", "UninstallString", "x");
            Harness.AddProgram(RegistryHive.CurrentUser, "alive", "DisplayName", "Alive", "InstallLocation", scratch, "UninstallString", "x");
            // Broken.lnk targets a missing file and Fine.lnk an existing one, so only the first
            // should be listed.
            Shortcut(Path.Combine(desktop, "Broken.lnk"), scratch + "/gone/app.exe");
            Shortcut(Path.Combine(desktop, "Fine.lnk"), "/bin/sh");
            using (MainForm form = Harness.Open("cleanup"))
            {
                DataListView list = Harness.Find<DataListView>(form.ActivePage);
                Harness.Button(form.ActivePage, "开始扫描").PerformClick();
                Harness.Pump(() => list.Items.Count > 0);
                Assert.Equal(new[] { "启动项|Ghost", "卸载记录|Orphan", "文件|Broken" },
                    list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray());

                // Nothing is selected before the select-all button is pressed, so the delete
                // covers exactly the rows that the button selects.
                list.SelectedItems.Clear();
                Harness.Button(form.ActivePage, "全选").PerformClick();
                List<string> seen = Harness.Answer("确认删除", "知道了");
                Harness.Button(form.ActivePage, "删除选中").PerformClick();
                Assert.Equal("清理完成|已删除 3 个残留项目。", seen.Last());
                // The scan button is re-enabled once the page has finished after the deletion, and
                // the list is then empty.
                Harness.Pump(() => Harness.Button(form.ActivePage, "开始扫描").Enabled);
                Assert.Empty(list.Items);
            }
            // Both working Run values survive: the absolute /bin/sh, and "powershell", which is
            // found on PATH as powershell.exe.
            Assert.Equal(new[] { "Script", "Shell" }, StartupRepository.Scan().Select(s => s.Name).OrderBy(n => n).ToArray());
            Assert.False(File.Exists(Path.Combine(desktop, "Broken.lnk")));
            Assert.True(File.Exists(Path.Combine(desktop, "Fine.lnk")));
            Assert.False(Harness.KeyExists(RegistryHive.CurrentUser, Harness.UninstallPath + @"\orphan"));
        }
    }
}
