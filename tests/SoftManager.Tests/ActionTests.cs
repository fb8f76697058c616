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
    /// <summary>Jobs 5, 6 and 11: export, the program actions, and the about page.</summary>
    public class ActionTests
    {
        private static void WriteSample(string scratch)
        {
            // The display name holds a comma and quotes so that CSV escaping is exercised; the
            // install date is in yyyyMMdd form, and the folder and uninstaller sit in the scratch
            // folder.
            Harness.AddProgram(RegistryHive.CurrentUser, "foo", "DisplayName", "Foo, \"Pro\"", "DisplayVersion", "2.1", "Publisher", "Foo Soft",
                "InstallLocation", scratch, "UninstallString", "\"" + scratch + "/uninstall.exe\" /remove", "InstallDate", "20240315");
        }

        /// <summary>
        /// Mono's save dialog is a form of its own: the file name goes into its combo box and its
        /// default button saves.
        /// </summary>
        private static void SaveAs(string path)
        {
            // The save dialog is modal, so this must run before the click that opens it; the timer
            // keeps ticking inside the dialog's own loop, polling every 100 ms for a visible form
            // with a default button other than the main window.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.AcceptButton != null && !(f is MainForm));
                if (dialog == null) return;
                timer.Stop();
                Harness.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                // Clicking through BeginInvoke lets the tick return first, so the save runs from
                // the dialog's message loop rather than inside the timer handler.
                dialog.BeginInvoke((MethodInvoker)delegate { ((Button)dialog.AcceptButton).PerformClick(); });
            };
            timer.Start();
        }

        /// <summary>
        /// CSV fields are each quoted with inner quotes doubled, and 20240315 becomes 2024-03-15;
        /// the text row is the name, two spaces, then the version.
        /// </summary>
        [Theory]
        [InlineData("list.csv", "\"Foo, \"\"Pro\"\"\",\"2.1\",\"Foo Soft\",\"2024-03-15\",\"—\",\"64 位\"")]
        [InlineData("list.txt", "Foo, \"Pro\"  2.1")]
        public void ExportWritesTheShownListByExtension(string name, string line)
        {
            string scratch = Harness.Reset();
            WriteSample(scratch);
            string path = Path.Combine(scratch, name);
            using (MainForm form = Harness.Open("uninstall"))
            {
                SaveAs(path);
                List<string> seen = Harness.Answer("知道了");
                Harness.Button(form.ActivePage, "导出").PerformClick();
                // Waits for the one completion dialog, which the export opens after writing the
                // file.
                Harness.Pump(() => seen.Count == 1);
                Assert.StartsWith("导出完成|已导出 1 条记录", seen[0]);
            }
            byte[] bytes = File.ReadAllBytes(path);
            // Both formats must begin with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            Assert.Contains(line, File.ReadAllText(path, Encoding.UTF8));
        }

        [Fact]
        public void ProgramActionsCopyAndOpenTheSelectedProgram()
        {
            string scratch = Harness.Reset();
            // Opening the install folder runs explorer.exe, which the recorder replaces; its log
            // appears only once that process has run, hence the Pump before reading it.
            string explorer = Harness.Recorder(scratch, "explorer.exe");
            WriteSample(scratch);
            using (MainForm form = Harness.Open("uninstall"))
            {
                DataListView list = Harness.Find<DataListView>(form.ActivePage);
                Harness.Select(list, "Foo, \"Pro\"");
                Harness.Click(list.ContextMenuStrip, "复制软件名称");
                Assert.Equal("Foo, \"Pro\"", Clipboard.GetText());
                Harness.Click(list.ContextMenuStrip, "复制注册表路径");
                Assert.Equal(@"HKEY_CURRENT_USER\" + Harness.UninstallPath + @"\foo", Clipboard.GetText());
                Harness.Button(form.ActivePage, "卸载命令").PerformClick();
                Assert.Equal("\"" + scratch + "/uninstall.exe\" /remove", Clipboard.GetText());
                Harness.Button(form.ActivePage, "安装目录").PerformClick();
                Harness.Pump(() => File.Exists(explorer));
                Assert.Equal(scratch, File.ReadAllText(explorer).Trim());
            }
        }

        [Fact]
        public void AboutCopiesVersionInfoAndOpensTheLogFolder()
        {
            string scratch = Harness.Reset();
            string explorer = Harness.Recorder(scratch, "explorer.exe");
            WriteSample(scratch);
            using (MainForm form = Harness.Open("about"))
            {
                Harness.Button(form.ActivePage, "复制版本信息").PerformClick();
                // WriteSample's single entry is what makes the copied text count one installed
                // program.
                Assert.Contains("已安装软件：1 个", Clipboard.GetText());
                Harness.Button(form.ActivePage, "打开日志文件夹").PerformClick();
                Harness.Pump(() => File.Exists(explorer));
                Assert.Equal(Logger.Folder, File.ReadAllText(explorer).Trim());
            }
        }
    }
}
