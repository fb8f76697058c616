/*
 * Starts the application: declares DPI awareness, sets the UI scale, allows only one running
 * instance through a named mutex, installs crash handlers, reads an optional start page from the
 * command line and runs the main form. A second instance looks up the first one's window by its
 * title, brings it forward and exits.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    internal static class Program
    {
        private const string WindowTitle = "软件管家";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        private static void Main()
        {
            // 在创建任何窗口之前声明 DPI 感知。
            try { SetProcessDPIAware(); } catch { }

            // 用临时位图读取当前显示器 DPI，作为界面缩放比例的初值。
            try
            {
                // A 1x1 bitmap's graphics reports the screen DPI; for example, 144 DPI gives a
                // scale of 1.5, and anything below 96 is clamped to 1.
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics probeG = Graphics.FromImage(probe))
                    Theme.Scale = Math.Max(1f, probeG.DpiX / 96f);
            }
            catch { Theme.Scale = 1f; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool created;
            // created is true only for the process that creates this mutex, and the Global prefix
            // makes the name visible across sessions.
            var mutex = new Mutex(true, @"Global\Welraro.SoftManager.SingleInstance", out created);
            try
            {
                if (!created)
                {
                    IntPtr window = FindWindow(null, WindowTitle);
                    if (window != IntPtr.Zero)
                    {
                        // Command 9 restores the window if it is minimized, before it is brought
                        // to the front.
                        ShowWindow(window, 9);
                        SetForegroundWindow(window);
                    }
                    else
                    {
                        // If no window with the title is found, the user is only told that the
                        // program is already running.
                        MessageBox.Show("软件管家已经在运行。", WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                // CatchException routes UI-thread exceptions to ThreadException, while exceptions
                // on other threads reach the AppDomain handler.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => HandleCrash(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => HandleCrash(e.ExceptionObject as Exception);

                string page = "";
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i];
                    // Both prefixes are six characters long, so Substring(6) keeps only the value,
                    // e.g. /page:plugins gives plugins; if several are given, the last one wins.
                    if (arg.StartsWith("/page:", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-page:", StringComparison.OrdinalIgnoreCase))
                        page = arg.Substring(6);
                }

                Logger.Write("软件管家启动，版本 1.0.0.0" + (page.Length > 0 ? "，页面：" + page : ""));
                Application.Run(new MainForm(page));
                Logger.Write("软件管家退出");
            }
            finally
            {
                // The mutex is held for the whole run and released here, also on the early return
                // of a second instance.
                if (mutex != null) mutex.Dispose();
            }
        }

        private static void HandleCrash(Exception ex)
        {
            // The AppDomain event can pass an object that is not an Exception, which the as cast
            // turns into null.
            if (ex == null) return;
            // Logging and the dialog are guarded separately, so a failure in one neither stops the
            // other nor throws from inside the handler.
            try { Logger.Write("未处理异常：" + ex); } catch { }
            try
            {
                MessageBox.Show("程序遇到一个问题：\r\n\r\n" + ex.Message + "\r\n\r\n详细信息已写入日志：\r\n" + Logger.FilePath,
                    WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }
    }
}
