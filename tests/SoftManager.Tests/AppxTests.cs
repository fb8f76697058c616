using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Welraro.SoftManager;
using Xunit;

namespace SoftManager.Tests
{
    /// <summary>Job 7: app packages through PowerShell and the stand-in Appx module.</summary>
    public class AppxTests
    {
        private const string Calculator = "Microsoft.WindowsCalculator_11.2307.4.0_x64__8wekyb3d8bbwe";
        private const string VcLibs = "Microsoft.VCLibs.140.00_14.0.33519.0_x64__8wekyb3d8bbwe";
        private const string Photos = "Microsoft.Windows.Photos_2024.1.0.0_x64__8wekyb3d8bbwe";
        private const string Notes = "Contoso.Notes_1.2.0.0_neutral__abc";

        /// <summary>
        /// Each line gives full name, publisher, install folder and a flag, with the fields
        /// separated by tabs; the Notes package is written twice, so the page must show it once,
        /// and removal must drop both lines.
        /// </summary>
        private static string WriteList(string scratch)
        {
            string list = Path.Combine(scratch, "packages.txt");
            File.WriteAllLines(list, new[]
            {
                Calculator + "\tCN=Microsoft Corporation, O=Microsoft Corporation\t" + scratch + "\tprovisioned",
                VcLibs + "\tCN=Microsoft Corporation\t\tframework",
                Photos + "\tCN=Microsoft Corporation\t\tnonremovable",
                Notes + "\tCN=Contoso\t\t",
                Notes + "\tCN=Contoso\t\t"
            });
            Environment.SetEnvironmentVariable("APPX_PACKAGE_LIST", list);
            return list;
        }

        private static AppxEntry Entry(string fullName)
        {
            // Name is the full name up to its first underscore, so for Notes it is
            // "Contoso.Notes".
            return new AppxEntry { FullName = fullName, Name = fullName.Split('_')[0] };
        }

        [Fact]
        public void PageListsAppsShowsFrameworksOnRequestAndRemovesOne()
        {
            string list = WriteList(Harness.Reset());
            using (MainForm form = Harness.Open("apps"))
            {
                DataListView view = Harness.Find<DataListView>(form.ActivePage);
                // Apps come before frameworks; within a group the order follows the culture, so it is not checked.
                Func<string[]> titles = () => view.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                // Ordinal sorting puts the ASCII name before the CJK ones, so this checks which
                // three apps are listed, framework hidden, without depending on the page's culture
                // order.
                Assert.Equal(new[] { "Contoso.Notes", "照片", "计算器" }, titles().OrderBy(t => t, StringComparer.Ordinal));
                Harness.Find<CheckLine>(form.ActivePage).Checked = true;
                Assert.Equal("VC++ 运行库", titles().Last());
                // Showing frameworks adds only the VC++ runtime, making four rows from five lines.
                Assert.Equal(4, titles().Length);

                Harness.Select(view, "Contoso.Notes");
                List<string> seen = Harness.Answer("确认移除", "关闭", "知道了");
                Harness.Button(form.ActivePage, "移除应用").PerformClick();
                Assert.Equal("操作完成|已为所有用户移除该应用。", seen.Last());
                // Removal reloads the package list, so the test waits for the reload to finish
                // before it checks the rows.
                Harness.Pump(() => form.Apps.IsLoaded && view.Items.Count == 3);
                Assert.DoesNotContain("Contoso.Notes", titles());
            }
            Assert.DoesNotContain(File.ReadAllLines(list), l => l.StartsWith(Notes));
        }

        [Fact]
        public void NonRemovableAndUnknownPackagesReportTheirFailure()
        {
            string list = WriteList(Harness.Reset());
            string message;
            Assert.False(AppxRepository.Remove(Entry(Photos), out message));
            Assert.Contains("0x80073CFA", message);
            Assert.False(AppxRepository.Remove(Entry("Nobody.Nothing_1.0.0.0_x64__x"), out message));
            Assert.Contains("0x80073CF1", message);
            // Neither failed removal may touch the list, which keeps all five lines.
            Assert.Equal(5, File.ReadAllLines(list).Length);
        }

        [Fact]
        public void RemoveProvisionedDropsOnlyTheProvisionedCopy()
        {
            string list = WriteList(Harness.Reset());
            // A package whose name starts with the calculator's name keeps its provisioned copy.
            string longer = "Microsoft.WindowsCalculatorPlus_1.0.0.0_x64__8wekyb3d8bbwe";
            File.AppendAllLines(list, new[] { longer + "\tCN=Contoso\t\tprovisioned" });
            string message;
            Assert.True(AppxRepository.RemoveProvisioned(Entry(Calculator), out message));
            Assert.Equal("已移除预装包，新用户登录后不会再自动安装该应用。", message);
            string line = File.ReadAllLines(list).Single(l => l.StartsWith(Calculator));
            Assert.DoesNotContain("provisioned", line);
            // The lookalike package keeps its flag, so the match is on the full name, not on a
            // prefix; the calculator itself is still installed.
            Assert.EndsWith("provisioned", File.ReadAllLines(list).Single(l => l.StartsWith(longer)));
            Assert.Contains(AppxRepository.Scan(), a => a.FullName == Calculator);
            // With no provisioned copy left, nothing is removed and that is no success.
            Assert.False(AppxRepository.RemoveProvisioned(Entry(Calculator), out message));
        }
    }
}
