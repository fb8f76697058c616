/*
 * Tests StartupRepository both through the startup page and directly. Disabling a Run value
 * removes it and keeps a backup record under DisabledKeyPath, and enabling writes it back. A file
 * item is moved into DisabledFolder and back, and backup records that cannot be read are skipped
 * on scan.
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
    /// <summary>Job 9: startup items, disabled through a backup record and restored from it.</summary>
    public class StartupTests
    {
        /// <summary>
        /// Returns null when either the Run key or the value is missing, which is how a disabled
        /// item is detected.
        /// </summary>
        private static string RunValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Harness.RunPath))
                return key == null ? null : key.GetValue(name) as string;
        }

        [Fact]
        public void PageDisablesEnablesDeletesAndOpensTheRegistryLocation()
        {
            string scratch = Harness.Reset();
            string regedit = Harness.Recorder(scratch, "regedit.exe");
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Tray", "\"/bin/sh\" -c tray");
            // Points to a file that does not exist in the scratch folder, so the item is listed
            // first and drawn in Theme.Danger.
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Gone", scratch + "/gone.exe /min");
            using (MainForm form = Harness.Open("startup"))
            {
                PageBase page = form.ActivePage;
                DataListView list = Harness.Find<DataListView>(page);
                // SubItems[3] is the status column.
                Assert.Equal(new[] { "Gone|已启用", "Tray|已启用" }, list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[3].Text).ToArray());
                Assert.Equal(Theme.Danger, list.Items[0].ForeColor);

                Harness.Select(list, "Tray");
                Harness.Button(page, "禁用").PerformClick();
                // Disabling deletes the Run value itself, but the item stays listed, now marked
                // disabled.
                Assert.Null(RunValue("Tray"));
                Assert.Equal("已禁用", list.Items.Cast<ListViewItem>().Single(i => i.Text == "Tray").SubItems[3].Text);

                Harness.Select(list, "Tray");
                Harness.Button(page, "启用").PerformClick();
                // Enabling restores the exact original command, quotes included.
                Assert.Equal("\"/bin/sh\" -c tray", RunValue("Tray"));

                Harness.Select(list, "Gone");
                List<string> seen = Harness.Answer("知道了");
                Harness.Button(page, "打开位置").PerformClick();
                Assert.Equal(@"注册表位置|已打开注册表编辑器，请定位到：" + "\r\n\r\n" + @"HKEY_CURRENT_USER\" + Harness.RunPath + "\r\n\r\n值名称：Gone", seen.Single());
                // The registry editor is launched after the message box is answered, so the test
                // waits for the recorder file.
                Harness.Pump(() => File.Exists(regedit));

                // "Gone" is disabled first and then deleted, so deletion must also remove its
                // backup record.
                Harness.Select(list, "Gone");
                Harness.Button(page, "禁用").PerformClick();
                Harness.Select(list, "Gone");
                Harness.Answer("确认删除");
                Harness.Button(page, "删除").PerformClick();
                Assert.Equal(new[] { "Tray" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
            }
            // No backup values remain: enabling "Tray" and deleting the disabled "Gone" both
            // removed their records.
            using (RegistryKey backups = Registry.CurrentUser.OpenSubKey(StartupRepository.DisabledKeyPath))
                Assert.Empty(backups.GetValueNames());
        }

        [Fact]
        public void FileItemsMoveToTheBackupFolderAndBack()
        {
            string scratch = Harness.Reset();
            string file = Path.Combine(scratch, "Startup", "notes.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "link");
            // A FilePath marks this as a file item, which is moved rather than removed from the
            // registry.
            StartupEntry entry = new StartupEntry { Name = "notes", Command = file, FilePath = file, SourceLabel = "启动文件夹 · 当前用户" };
            string error;
            Assert.True(StartupRepository.Disable(entry, out error));
            Assert.False(File.Exists(file));
            StartupEntry disabled = StartupRepository.Scan().Single();
            Assert.Equal("启动文件夹 · 当前用户（已禁用）", disabled.SourceLabel);
            // The scan reports the disabled item from its backup, with a marked source label and a
            // StoredPath inside DisabledFolder.
            Assert.StartsWith(StartupRepository.DisabledFolder, disabled.StoredPath);

            // The original folder is removed, so Enable must recreate it before moving the file
            // back.
            Directory.Delete(Path.GetDirectoryName(file));
            Assert.True(StartupRepository.Enable(disabled, out error));
            Assert.Equal("link", File.ReadAllText(file));
            Assert.Empty(StartupRepository.Scan());
            // The backup record is consumed by the first Enable, so a second one fails with the
            // fixed message.
            Assert.False(StartupRepository.Enable(disabled, out error));
            Assert.Equal("找不到该启动项的备份信息。", error);
        }

        [Fact]
        public void DamagedBackupRecordsAreSkipped()
        {
            Harness.Reset();
            // Records are "\x1F"-separated fields encoded in base64. This one has three fields, so
            // it is skipped like the value that is not valid base64.
            string shortRecord = Convert.ToBase64String(Encoding.UTF8.GetBytes("a\x1Fb\x1Fc"));
            Harness.SetValue(RegistryHive.CurrentUser, StartupRepository.DisabledKeyPath, "bad", "not base64!");
            Harness.SetValue(RegistryHive.CurrentUser, StartupRepository.DisabledKeyPath, "short", shortRecord);
            // A readable record with eight fields.
            string good = string.Join("\x1F", new[] { "Tray", "注册表 · 当前用户", "HKCU", Harness.RunPath, "Tray", "/bin/sh", "", "" });
            Harness.SetValue(RegistryHive.CurrentUser, StartupRepository.DisabledKeyPath, "good", Convert.ToBase64String(Encoding.UTF8.GetBytes(good)));
            StartupEntry entry = StartupRepository.Scan().Single();
            // The entry's Id is the backup value's name, and its Location spells out the short
            // hive name in full.
            Assert.Equal("good", entry.Id);
            Assert.True(entry.IsRegistry);
            Assert.Equal(@"HKEY_CURRENT_USER\" + Harness.RunPath, entry.Location);
        }
    }
}
