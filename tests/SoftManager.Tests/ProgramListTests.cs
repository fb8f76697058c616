/*
 * Seeds uninstall entries in both registry hives and checks the uninstall page's default list,
 * filters, search, column sorting and detail pane. It then tests the pieces beneath that page:
 * ProgramScanner.ScanAll's flags and de-duplication, ParseDate, ProgramEntry's fallback rules, and
 * UninstallRunner.BuildCommand's silent switches per uninstaller type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Welraro.SoftManager;
using Xunit;

namespace SoftManager.Tests
{
    /// <summary>Job 2: the installed-program list, and the scanner and entry rules it rests on.</summary>
    public class ProgramListTests
    {
        /// <summary>
        /// Five entries: a full one in the machine hive, a plain one in the user hive, one with
        /// ParentKeyName, one with SystemComponent set to 1, and one with no DisplayName. The
        /// default view shows only the first two; filters 3, 4 and 5 reveal the other three one by
        /// one.
        /// </summary>
        private static void WriteSample()
        {
            // EstimatedSize is in KB, so 20480 is shown as "20 MB". The compact date 20240315 is
            // shown as 2024-03-15.
            Harness.AddProgram(RegistryHive.LocalMachine, "editor", "DisplayName", "Foo Editor", "DisplayVersion", "2.1", "Publisher", "Foo Soft",
                "UninstallString", "/apps/foo/uninstall.exe", "EstimatedSize", 20480, "InstallDate", "20240315");
            Harness.AddProgram(RegistryHive.CurrentUser, "player", "DisplayName", "Bar Player", "DisplayVersion", "1.0", "UninstallString", "/apps/bar/unins000.exe");
            Harness.AddProgram(RegistryHive.CurrentUser, "kb1", "DisplayName", "Security Update KB1", "ParentKeyName", "Office", "UninstallString", "x");
            Harness.AddProgram(RegistryHive.CurrentUser, "runtime", "DisplayName", "Some Runtime", "SystemComponent", 1, "UninstallString", "x");
            Harness.AddProgram(RegistryHive.CurrentUser, "ghost", "UninstallString", "/apps/ghost/remove.exe");
        }

        [Fact]
        public void PageListsFiltersSearchesSortsAndShowsDetail()
        {
            Harness.Reset();
            WriteSample();
            using (MainForm form = Harness.Open("uninstall"))
            {
                PageBase page = form.ActivePage;
                DataListView list = Harness.Find<DataListView>(page);
                Func<string[]> names = () => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                Assert.Equal(new[] { "Bar Player", "Foo Editor" }, names());
                ListViewItem foo = list.Items[1];
                // The last column reads "64 位" because the entry was not written under a 32-bit
                // view, matching Is32Bit being false in the scanner test.
                Assert.Equal(new[] { "Foo Editor", "2.1", "20 MB", "2024-03-15", "64 位" }, foo.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());

                ComboBox filter = Harness.Find<ComboBox>(page);
                filter.SelectedIndex = 3;
                Assert.Equal(new[] { "Some Runtime" }, names());
                filter.SelectedIndex = 4;
                Assert.Equal(new[] { "Security Update KB1" }, names());
                filter.SelectedIndex = 5;
                // An entry without a display name is shown as a fixed prefix followed by its key
                // name.
                Assert.Equal(new[] { "（无显示名称）ghost" }, names());
                filter.SelectedIndex = 0;

                // Every word must match some field: "foo 2.1" hits name and version.
                Harness.Find<SearchBox>(page).Text = "foo 2.1";
                // Messages are pumped until the search has been applied, not checked right after
                // the text is set.
                Harness.Pump(() => list.Items.Count == 1);
                Assert.Equal("Foo Editor", list.Items[0].Text);
                Harness.Find<SearchBox>(page).Text = "";
                Harness.Pump(() => list.Items.Count == 2);

                // Clicking the size column sorts ascending, clicking it again descending.
                list.GetType().GetMethod("OnColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(list, new object[] { new ColumnClickEventArgs(2) });
                Assert.Equal(new[] { "Bar Player", "Foo Editor" }, names());
                list.GetType().GetMethod("OnColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(list, new object[] { new ColumnClickEventArgs(2) });
                Assert.Equal(new[] { "Foo Editor", "Bar Player" }, names());

                list.Items[0].Selected = true;
                // DoEvents lets the selection change reach the detail pane before it is read.
                Application.DoEvents();
                ProgramDetailPane pane = Harness.Find<ProgramDetailPane>(page);
                Assert.Equal("Foo Editor", pane.Entry.Name);
                Assert.True(Harness.Button(page, "卸载").Enabled);
            }
        }

        [Fact]
        public void ScannerReadsFlagsAndDedupesAcrossHives()
        {
            Harness.Reset();
            WriteSample();
            // The same name and version in the current user's hive is one program, a new version another.
            Harness.AddProgram(RegistryHive.CurrentUser, "editor", "DisplayName", "Foo Editor", "DisplayVersion", "2.1", "UninstallString", "/other.exe");
            Harness.AddProgram(RegistryHive.CurrentUser, "editor3", "DisplayName", "Foo Editor", "DisplayVersion", "3.0", "UninstallString", "/other.exe");
            Harness.AddProgram(RegistryHive.CurrentUser, "nothing", "Publisher", "No name and no command");
            // Of the eight keys written, six names remain. The user-hive "editor" 2.1 copy merges
            // with the machine entry, "editor3" with version 3.0 stays separate, and "nothing",
            // which has no name and no uninstall command, is dropped. The ordinal sort makes the
            // check independent of scan order.
            List<ProgramEntry> all = ProgramScanner.ScanAll(false);

            Assert.Equal(new[] { "Bar Player", "Foo Editor", "Foo Editor", "Security Update KB1", "Some Runtime", "（无显示名称）ghost" },
                all.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            ProgramEntry foo = all.Single(p => p.Version == "2.1");
            // The surviving 2.1 entry is the machine-hive one, carrying its size and flags.
            Assert.Equal(RegistryHive.LocalMachine, foo.Hive);
            Assert.False(foo.Is32Bit);
            Assert.Equal(20480, foo.SizeKb);
            Assert.Equal(@"HKEY_LOCAL_MACHINE\" + Harness.UninstallPath + @"\editor", foo.RegistryDisplay);
            Assert.True(all.Single(p => p.Name.StartsWith("Security")).IsUpdate);
            Assert.Equal("系统组件", all.Single(p => p.Name == "Some Runtime").KindText);
            // "ghost" is kept because it has an uninstall command, but it is marked hidden for
            // lacking a display name.
            Assert.True(all.Single(p => p.Name.EndsWith("ghost")).IsHidden);
        }

        /// <summary>
        /// Compact, dashed and slashed dates with unpadded month and day all parse; month 13 and an
        /// empty string both show "—".
        /// </summary>
        [Theory]
        [InlineData("20240315", "2024-03-15")]
        [InlineData("2024-03-15", "2024-03-15")]
        [InlineData("2024/3/5", "2024-03-05")]
        [InlineData("20241345", "—")]
        [InlineData("", "—")]
        public void InstallDatesParse(string raw, string shown)
        {
            Assert.Equal(shown, Theme.DateText(ProgramScanner.ParseDate(raw)));
        }

        [Fact]
        public void EntryFallsBackToMsiExecAndHonoursNoRemove()
        {
            // With no UninstallString, an installer entry whose key name is a GUID falls back to
            // MsiExec /X{GUID}. A key name that is not a GUID gives an empty command, and NoRemove
            // blocks uninstalling even when a command exists.
            ProgramEntry msi = new ProgramEntry { KeyName = "{12345678-1234-1234-1234-123456789ABC}", WindowsInstaller = true };
            Assert.Equal("MsiExec.exe /X{12345678-1234-1234-1234-123456789ABC}", msi.EffectiveUninstallString);
            Assert.True(msi.CanUninstall);
            Assert.Equal("", new ProgramEntry { KeyName = "NotAGuid", WindowsInstaller = true }.EffectiveUninstallString);
            Assert.False(new ProgramEntry { UninstallString = "/x.exe", NoRemove = true }.CanUninstall);
            Assert.Equal("（未提供卸载程序）", new ProgramEntry().UninstallDisplay);
        }

        /// <summary>
        /// Each row is command, quiet command, installer flag, expected silent command, and whether
        /// BuildCommand fell back. unins000 gets its four switches, uninstall.exe gets /S, and
        /// Update.exe gets --uninstall. An unknown remove.exe stays unchanged and falls back, a
        /// quiet command is used as given, an installer /I with a GUID becomes /x with /qn
        /// /norestart, and /I without a GUID falls back.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\App\\unins000.exe\"", "", false, "\"C:\\App\\unins000.exe\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-", false)]
        [InlineData("C:\\App\\uninstall.exe", "", false, "C:\\App\\uninstall.exe /S", false)]
        [InlineData("C:\\App\\Update.exe --x", "", false, "C:\\App\\Update.exe --x --uninstall", false)]
        [InlineData("C:\\App\\remove.exe", "", false, "C:\\App\\remove.exe", true)]
        [InlineData("C:\\App\\remove.exe", "C:\\App\\remove.exe /quiet", false, "C:\\App\\remove.exe /quiet", false)]
        [InlineData("MsiExec.exe /I{12345678-1234-1234-1234-123456789ABC}", "", true, "msiexec.exe /x {12345678-1234-1234-1234-123456789ABC} /qn /norestart", false)]
        [InlineData("MsiExec.exe /I", "", true, "MsiExec.exe /I", true)]
        public void SilentCommandsFollowTheUninstaller(string command, string quiet, bool msi, string expected, bool unsupported)
        {
            ProgramEntry entry = new ProgramEntry { UninstallString = command, QuietUninstallString = quiet, WindowsInstaller = msi };
            bool fellBack;
            Assert.Equal(expected, UninstallRunner.BuildCommand(entry, true, out fellBack));
            Assert.Equal(unsupported, fellBack);
            // With silent set to false, the command is returned exactly as stored.
            Assert.Equal(command, UninstallRunner.BuildCommand(entry, false, out fellBack));
        }
    }
}
