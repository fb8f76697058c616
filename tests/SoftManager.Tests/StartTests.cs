/*
 * Opens the main window on a requested page and checks the title, search focus, refresh, logging,
 * and the fallback for an unknown page key.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Welraro.SoftManager;
using Xunit;

namespace SoftManager.Tests
{
    /// <summary>Job 1: the main window opens on a page, fills the badges, takes F5 and Ctrl+F, logs.</summary>
    public class StartTests
    {
        [Fact]
        public void OpensOnTheAskedPageAndLogsEachSwitch()
        {
            Harness.Reset();
            Harness.AddProgram(RegistryHive.CurrentUser, "one", "DisplayName", "One", "UninstallString", "/x/one.exe");
            Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Tray", "/bin/sh");
            // The key is given in capitals yet the startup page opens, so page keys are matched
            // regardless of case.
            using (MainForm form = Harness.Open("STARTUP"))
            {
                Assert.Equal("startup", form.ActivePage.NavKey);
                Assert.Equal("软件管家", form.Text);
                // Ctrl+F reaches the page's search box, F5 rescans it.
                form.ActivePage.FocusSearch();
                Application.DoEvents();
                Assert.True(Harness.Find<SearchBox>(form.ActivePage).ContainsFocus);
                // This value is added after the page has loaded, so the second item appears only
                // through OnRefreshRequested.
                Harness.SetValue(RegistryHive.CurrentUser, Harness.RunPath, "Second", "/bin/sh");
                form.ActivePage.OnRefreshRequested();
                Assert.Equal(2, Harness.Find<DataListView>(form.ActivePage).Items.Count);
            }
            // The log is read after the form is disposed; it must record the page switch and a
            // count of 1 for the single seeded program.
            string log = File.ReadAllText(Logger.FilePath);
            Assert.StartsWith(Logger.Folder, Logger.FilePath);
            Assert.Contains("切换到页面：startup", log);
            Assert.Contains("扫描已安装软件完成：1 项", log);
        }

        [Fact]
        public void UnknownPageFallsBackToTheUninstallList()
        {
            Harness.Reset();
            using (MainForm form = Harness.Open("nosuchpage"))
                Assert.Equal("uninstall", form.ActivePage.NavKey);
        }
    }
}
