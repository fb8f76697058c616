using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Welraro.SoftManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftManager.Tests
{
    /// <summary>
    /// Shared set-up for the tests: a clean registry and desktop, registry writers, message pumping,
    /// and answers to the program's modal dialogs. tests/run points HOME and MONO_REGISTRY_PATH at a
    /// fresh folder, so nothing here touches a real registry.
    /// </summary>
    public static class Harness
    {
        public const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string RunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Removes what earlier tests wrote and gives a fresh scratch folder.</summary>
        public static string Reset()
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    root.DeleteSubKeyTree("SOFTWARE", false);
            }
            foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Sys.AppDataLocal, Sys.AppDataRoaming })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            string scratch = Path.Combine(Path.GetTempPath(), "softmanager-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            return scratch;
        }

        /// <summary>Writes an Uninstall entry; values are strings unless given as int.</summary>
        public static void AddProgram(RegistryHive hive, string key, params object[] nameValues)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey k = root.CreateSubKey(UninstallPath + "\\" + key))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                    k.SetValue((string)nameValues[i], nameValues[i + 1]);
            }
        }

        public static void SetValue(RegistryHive hive, string path, string name, string value)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey k = root.CreateSubKey(path))
                k.SetValue(name, value);
        }

        public static bool KeyExists(RegistryHive hive, string path)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey k = root.OpenSubKey(path))
                return k != null;
        }

        /// <summary>An executable shell script standing in for a Windows program.</summary>
        public static string Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Puts a program of this name first on PATH that records each call's arguments, one line a
        /// call, in the returned file, in place of the stand-in in stubs/ that only prints them.
        /// </summary>
        public static string Recorder(string scratch, string name)
        {
            string bin = Path.Combine(scratch, "bin");
            string log = Path.Combine(scratch, name + ".log");
            Script(Path.Combine(bin, name), "echo \"$*\" >> \"" + log + "\"");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        /// <summary>Runs the message loop until the condition holds; fails after the timeout.</summary>
        public static void Pump(Func<bool> until, int timeoutMs = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!until())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not reached");
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        public static MainForm Open(string page)
        {
            MainForm form = new Window(page);
            form.Show();
            Pump(() => form.Programs.IsLoaded && form.Apps.IsLoaded);
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// The main window that waits for its program and app-package scans before it is disposed:
        /// they report back through it, also when an action has started them again.
        /// </summary>
        private class Window : MainForm
        {
            public Window(string page) : base(page)
            {
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) Pump(() => !Programs.IsLoading && !Apps.IsLoading);
                base.Dispose(disposing);
            }
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public static T Find<T>(Control parent) where T : Control
        {
            return All(parent).OfType<T>().First();
        }

        /// <summary>Selects the row with this first-column text, as a click would.</summary>
        public static ListViewItem Select(DataListView list, string text)
        {
            ListViewItem row = list.Items.Cast<ListViewItem>().First(i => i.Text == text);
            list.SelectedItems.Clear();
            row.Selected = true;
            Application.DoEvents();
            return row;
        }

        public static FlatButton Button(Control parent, string text)
        {
            return All(parent).OfType<FlatButton>().First(b => b.Text == text && b.Visible);
        }

        public static void Click(ContextMenuStrip menu, string text)
        {
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Answers the dialogs that open from now on, in order, by clicking the button with each
        /// given text, and records each answered dialog's message. Call before the action that
        /// opens them.
        /// </summary>
        public static List<string> Answer(params string[] buttons)
        {
            Queue<string> queue = new Queue<string>(buttons);
            List<string> seen = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 60;
            timer.Tick += delegate
            {
                if (queue.Count == 0) { timer.Stop(); return; }
                foreach (Form form in Application.OpenForms.OfType<DialogBase>().ToList())
                {
                    FlatButton button = All(form).OfType<FlatButton>().FirstOrDefault(b => b.Text == queue.Peek() && b.Enabled && b.Visible);
                    if (button == null || !form.Visible) continue;
                    queue.Dequeue();
                    AppDialog dialog = form as AppDialog;
                    seen.Add(dialog != null ? dialog.TitleText + "|" + dialog.MessageText : form.Text);
                    // Clicked from the message loop, so a dialog this click opens does not hold up
                    // the timer's next tick.
                    form.BeginInvoke((MethodInvoker)button.PerformClick);
                    return;
                }
            };
            timer.Start();
            return seen;
        }
    }
}
