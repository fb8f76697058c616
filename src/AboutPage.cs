/*
 * Shows an about page that paints a logo header, a feature checklist, a runtime info table and a
 * disclaimer footer directly in OnPaint, with two buttons pinned along the bottom edge. The
 * installed-program and system-app counts come from the host's Programs and Apps collections, and
 * the page repaints whenever either raises Changed while it is the active page. One button opens
 * the log folder, creating it first. The other builds the same runtime facts as plain text, copies
 * it to the clipboard and confirms through SetStatus.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    public class AboutPage : PageBase
    {
        private FlatButton _openLog;
        private FlatButton _copyInfo;

        public override string NavKey { get { return "about"; } }
        public override string PageTitle { get { return "关于"; } }
        public override string PageSubtitle { get { return "软件管家 · 版权：示例科技有限公司"; } }

        public AboutPage(MainForm host)
            : base(host)
        {
            _openLog = new FlatButton();
            _openLog.Text = "打开日志文件夹";
            _openLog.GlyphId = "folder"; _openLog.GlyphSize = 15; _openLog.Kind = ButtonKind.Secondary;
            _openLog.Click += delegate {
                // CreateDirectory does nothing when the folder already exists, and running it
                // first lets the folder open even before anything has been logged. A failure in
                // either call is shown in an error dialog instead of escaping the click handler.
                try { System.IO.Directory.CreateDirectory(Logger.Folder); Ui.OpenPath(Logger.Folder); }
                catch (Exception ex) { AppDialog.Error(this, "无法打开", ex.Message); }
            };
            Controls.Add(_openLog);

            _copyInfo = new FlatButton();
            _copyInfo.Text = "复制版本信息";
            _copyInfo.GlyphId = "copy"; _copyInfo.GlyphSize = 15; _copyInfo.Kind = ButtonKind.Secondary;
            _copyInfo.Click += delegate {
                // The counts are read at click time, so the copied text matches whatever the info
                // column is currently showing.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("软件管家 Ver1.0 (Build 1.0.0.0)");
                sb.AppendLine("版权：示例科技有限公司");
                sb.AppendLine("操作系统：" + Theme.WindowsName() + " " + Environment.OSVersion.Version);
                sb.AppendLine("系统架构：" + (Sys.Is64Bit ? "64 位" : "32 位"));
                sb.AppendLine("管理员：" + (Sys.IsAdmin ? "是" : "否"));
                sb.AppendLine("已安装软件：" + Host.Programs.NormalItems.Count() + " 个");
                // Framework packages are left out of the app count, using the same filter as the
                // painted info table so the two numbers agree.
                sb.AppendLine("系统应用：" + Host.Apps.All.Count(a => !a.IsFramework) + " 个");
                Ui.Copy(sb.ToString());
                SetStatus("版本信息已复制到剪贴板", "", Theme.Success);
            };
            Controls.Add(_copyInfo);

            // Only the visible page repaints on a collection change. A hidden page is brought up
            // to date by the Invalidate in OnActivated when it is shown again.
            host.Programs.Changed += delegate { if (Host.ActivePage == this) Invalidate(); };
            host.Apps.Changed += delegate { if (Host.ActivePage == this) Invalidate(); };
        }

        public override void OnActivated()
        {
            SetStatus("软件管家", "版权：示例科技有限公司", Theme.Accent);
            Invalidate();
        }

        private void LayoutControls()
        {
            // Both buttons are S(36) tall with their top S(46) above the bottom edge, leaving
            // S(10) below them. The second starts at S(160), which is S(10) past the first
            // button's S(150) width. OnResize calls this so the buttons follow the page height.
            _openLog.SetBounds(0, Height - Theme.S(46), Theme.S(150), Theme.S(36));
            _copyInfo.SetBounds(Theme.S(160), Height - Theme.S(46), Theme.S(130), Theme.S(36));
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutControls(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Quality(g);

            // logo block
            int s = Theme.S(92);
            RectangleF lr = new RectangleF(0, Theme.S(4), s, s);
            Theme.FillRound(g, lr, Theme.S(22), Theme.TealSoft);
            Res.DrawLogo(g, new RectangleF(lr.X + Theme.S(8), lr.Y + Theme.S(8), s - Theme.S(16), s - Theme.S(16)));
            int left = s + Theme.S(22);
            Theme.Text(g, "软件管家", Theme.F(24, FontStyle.Bold), Theme.Ink, new Rectangle(left, Theme.S(10), Width - left, Theme.S(40)));
            Theme.Text(g, "SOFTWARE MANAGER  ·  V1.0", Theme.SmallBold, Theme.Accent, new Rectangle(left + Theme.S(2), Theme.S(50), Width - left, Theme.S(20)));
            Theme.Text(g, "软件卸载 · 系统应用 · 启动项 · 残留清理    版权：示例科技有限公司", Theme.Small, Theme.Muted, new Rectangle(left + Theme.S(2), Theme.S(72), Width - left, Theme.S(20)));

            // The logo square starts at S(4) and is S(92) tall, so its bottom is S(96) and the
            // divider falls at S(112).
            int divY = (int)lr.Bottom + Theme.S(16);
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, 0, divY, Width, divY);

            // two columns
            int colW = Math.Min(Theme.S(470), Width / 2 - Theme.S(10));

            // left column
            int ly = divY + Theme.S(18);
            Theme.Text(g, "功能特性", Theme.BodyBold, Theme.Ink, new Rectangle(0, ly, colW, Theme.S(22)));
            string[] feats = {
                "读取注册表，列出全部已安装软件",
                "静默卸载与多选批量卸载",
                "卸载后自动扫描目录、注册表与快捷方式残留",
                "移除 Windows 内置应用（Appx）与预装包",
                "管理开机启动项，可禁用与恢复",
                "一键导出软件清单为 CSV"
            };
            int fy = ly + Theme.S(30);
            // Each feature row advances S(26). Its badge is an S(18) square filled with corner
            // radius S(9), which makes a circle, with the check glyph inset S(3) on each side.
            for (int i = 0; i < feats.Length; i++)
            {
                RectangleF ck = new RectangleF(0, fy + Theme.S(2), Theme.S(18), Theme.S(18));
                Theme.FillRound(g, ck, Theme.S(9), Theme.SuccessSoft);
                Glyph.Draw(g, "check", new RectangleF(ck.X + Theme.S(3), ck.Y + Theme.S(3), Theme.S(12), Theme.S(12)), Theme.Success, Theme.SF(1.7f));
                Theme.Text(g, feats[i], Theme.Small, Theme.Muted, new Rectangle(Theme.S(28), fy, colW - Theme.S(28), Theme.S(22)));
                fy += Theme.S(26);
            }

            // right column
            int rx = colW + Theme.S(24);
            // colW is min(S(470), Width/2 - S(10)). For example, at scale 1 with Width 800, colW =
            // min(470, 390) = 390, so the right column starts at 414 and is 386 wide.
            int rw = Width - rx;
            int ry = divY + Theme.S(18);
            Theme.Text(g, "运行信息", Theme.BodyBold, Theme.Ink, new Rectangle(rx, ry, rw, Theme.S(22)));
            // Each entry is a label/value pair. Labels get a fixed S(76) cell and values start
            // S(82) from the column edge.
            string[][] info = new string[][] {
                new string[] { "软件版本", "1.0.0.0" },
                new string[] { "操作系统", Theme.WindowsName() + " · " + Environment.OSVersion.Version },
                new string[] { "系统架构", Sys.Is64Bit ? "64 位" : "32 位" },
                new string[] { "运行权限", Sys.IsAdmin ? "管理员" : "标准用户" },
                new string[] { "已安装软件", Host.Programs.NormalItems.Count() + " 个" },
                new string[] { "系统应用", Host.Apps.All.Count(a => !a.IsFramework) + " 个" },
                new string[] { "版权", "示例科技有限公司" },
                new string[] { "日志目录", Logger.Folder }
            };
            int iy = ry + Theme.S(30);
            for (int i = 0; i < info.Length; i++)
            {
                Theme.Text(g, info[i][0], Theme.Small, Theme.Faint, new Rectangle(rx, iy, Theme.S(76), Theme.S(22)));
                // Only the last entry, the log folder path, is drawn with the Tiny font; every
                // other value uses Small.
                Theme.TextPath(g, info[i][1], i == info.Length - 1 ? Theme.Tiny : Theme.Small, Theme.Ink, new Rectangle(rx + Theme.S(82), iy, rw - Theme.S(82), Theme.S(22)));
                iy += Theme.S(26);
            }

            // disclaimer
            int dy = Height - Theme.S(96);
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, 0, dy, Width, dy);
            Theme.Wrap(g, "卸载动作由软件自带的卸载程序完成；强制移除只会删除注册表记录，不会删除程序文件。" +
                " 移除系统应用可能影响 Windows 功能，请谨慎操作。", Theme.Tiny, Theme.Faint,
                new Rectangle(0, dy + Theme.S(8), Width - Theme.S(300), Theme.S(30)));
            Theme.Text(g, "版权：示例科技有限公司 · 保留所有权利", Theme.Tiny, Theme.Faint,
                new Rectangle(Width - Theme.S(290), dy + Theme.S(8), Theme.S(290), Theme.S(16)), StringAlignment.Far);
        }
    }
}
