using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using Welraro.SoftManager;

namespace Welraro.SoftManager
{
    /// <summary>
    /// Visual styles a button can be drawn with.
    /// </summary>
    public enum ButtonKind { Primary, Secondary, Ghost, Danger, DangerGhost }

    /// <summary>
    /// Icons a dialog can show.
    /// </summary>
    public enum DialogIcon { Info, Question, Warning, Danger, Success, Logo }

    /// <summary>
    /// Facts about this machine and safe conversions of registry values.
    /// </summary>
    public static class Sys
    {
        public static bool IsAdmin
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        public static bool Is64Bit { get { return Environment.Is64BitOperatingSystem; } }

        public static string AppDataLocal { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public static string AppDataRoaming { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        /// <summary>
        /// Null gives "", a multi-string value is joined with spaces, anything else is its text.
        /// </summary>
        public static string SafeString(object value)
        {
            if (value == null) return "";
            string[] parts = value as string[];
            if (parts != null) return string.Join(" ", parts);
            return Convert.ToString(value) ?? "";
        }

        /// <summary>DWORD, QWORD and numeric strings give their number; anything else gives 0.</summary>
        public static long SafeLong(object value)
        {
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            long parsed;
            return long.TryParse(SafeString(value).Trim(), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// The executable of a command line: the quoted part, else everything up to ".exe", else the
        /// first word, with environment variables expanded. A bare file name is looked up on PATH.
        /// Gives "" when nothing can be taken out.
        /// </summary>
        public static string CommandExe(string commandLine)
        {
            string text = (commandLine ?? "").Trim();
            string exe;
            if (text.StartsWith("\""))
            {
                int close = text.IndexOf('"', 1);
                exe = close > 0 ? text.Substring(1, close - 1) : text.Trim('"');
            }
            else
            {
                int idx = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                int space = text.IndexOf(' ');
                exe = idx > 0 ? text.Substring(0, idx + 4) : (space > 0 ? text.Substring(0, space) : text);
            }
            try
            {
                exe = Environment.ExpandEnvironmentVariables(exe.Trim());
                if (exe.Length > 0 && !Path.IsPathRooted(exe))
                {
                    foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                    {
                        if (dir.Length == 0) continue;
                        if (File.Exists(Path.Combine(dir, exe))) return Path.Combine(dir, exe);
                        // As the Windows shell does, a bare name without an extension is also tried with ".exe".
                        if (!Path.HasExtension(exe) && File.Exists(Path.Combine(dir, exe + ".exe"))) return Path.Combine(dir, exe + ".exe");
                    }
                }
            }
            catch { }
            return exe;
        }
    }
}

namespace Welraro.Interop
{
    /// <summary>
    /// Shared shell and drawing helpers of the pages: menus, clipboard, opening folders, badges.
    /// </summary>
    public static class Ui
    {
        public static ContextMenuStrip Menu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = new MenuRenderer();
            menu.Font = Theme.Body;
            menu.ShowImageMargin = false;
            return menu;
        }

        public static ToolStripMenuItem Item(string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Padding = new Padding(Theme.S(4), Theme.S(3), Theme.S(4), Theme.S(3));
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Opens a folder in the Windows shell, or the folder of a file with the file selected. An
        /// empty or missing path does nothing.
        /// </summary>
        public static void OpenPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
        }

        /// <summary>The clipboard refuses empty text, so an empty value copies nothing.</summary>
        public static void Copy(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Clipboard.SetText(text);
        }

        /// <summary>Cuts text longer than max to max characters, the last being an ellipsis.</summary>
        public static string Trim(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 1)) + "…";
        }

        public static int BadgeWidth(string text, int pad)
        {
            return Theme.Measure(text, Theme.Small).Width + pad * 2;
        }

        /// <summary>A rounded label whose top-left corner is at the given point.</summary>
        public static void DrawBadge(Graphics g, string text, Point at, Color back, Color fore, int pad)
        {
            Rectangle r = new Rectangle(at.X, at.Y, BadgeWidth(text, pad), Theme.S(20));
            Theme.FillRound(g, r, Theme.S(5), back);
            Theme.Text(g, text, Theme.Small, fore, r, StringAlignment.Center, StringAlignment.Center);
        }
    }
}
