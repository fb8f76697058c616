/*
 * Paints a custom title bar with a gradient background, a logo, title and company text, and three
 * window buttons at the right edge. LayoutButtons recomputes the button rectangles from the
 * current width, and both painting and mouse handling read those rectangles. Button clicks raise
 * events for the owning form to act on. A left press anywhere else starts a window move.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    public class HeaderBar : Control
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// WM_NCLBUTTONDOWN with HTCAPTION tells the window a left press happened on its caption,
        /// which starts the system move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        public event EventHandler MinimizeClicked;
        public event EventHandler MaximizeClicked;
        public event EventHandler CloseClicked;

        /// <summary>
        /// Read on each paint; changing one after the control is shown needs an Invalidate before
        /// it appears.
        /// </summary>
        public string Subtitle = "SOFTWARE MANAGER";
        public string Company = "版权：示例科技有限公司";
        public string VersionText = "V1.0";

        private Rectangle _min, _max, _close;
        /// <summary>
        /// Index of the hovered button, matching the paint loop: 0 minimize, 1 maximize, 2 close,
        /// -1 none.
        /// </summary>
        private int _hover = -1;

        public HeaderBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(62);
            BackColor = Theme.TealDeep;
            // At this point the control still has its default width, so the buttons reach their
            // final place only when OnResize lays them out again.
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int w = Theme.S(38), h = Theme.S(26), pad = Theme.S(9);
            // Close ends S(8) from the right edge, and maximize and minimize follow directly to
            // its left with no gap, each w wide.
            _close = new Rectangle(Width - w - Theme.S(8), pad, w, h);
            _max = new Rectangle(_close.X - w, pad, w, h);
            _min = new Rectangle(_max.X - w, pad, w, h);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutButtons();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hover = -1;
            if (_close.Contains(e.Location)) hover = 2;
            else if (_max.Contains(e.Location)) hover = 1;
            else if (_min.Contains(e.Location)) hover = 0;
            // Repaints only when the hovered button changes, not on every mouse move.
            if (hover != _hover) { _hover = hover; Invalidate(); }
            Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (_close.Contains(e.Location)) { if (CloseClicked != null) CloseClicked(this, EventArgs.Empty); return; }
            if (_max.Contains(e.Location)) { if (MaximizeClicked != null) MaximizeClicked(this, EventArgs.Empty); return; }
            if (_min.Contains(e.Location)) { if (MinimizeClicked != null) MinimizeClicked(this, EventArgs.Empty); return; }
            // For a press outside the buttons, mouse capture is released first, so the system can
            // take over the drag through the caption message.
            Form f = FindForm();
            if (f != null)
            {
                ReleaseCapture();
                SendMessage(f.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Cursor = Cursors.Default;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // LinearGradientBrush rejects an empty rectangle, so width and height are kept at
            // least 1 while the control is collapsed.
            Rectangle rect = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            using (LinearGradientBrush bg = new LinearGradientBrush(rect, Theme.HeaderTop, Theme.HeaderBottom, LinearGradientMode.Horizontal))
                g.FillRectangle(bg, rect);

            int pad = Theme.S(20);
            int logoSize = Theme.S(38);
            RectangleF logo = new RectangleF(pad, (Height - logoSize) / 2f, logoSize, logoSize);
            // The white backing plate reaches S(3) beyond the logo on every side.
            Theme.FillRound(g, new RectangleF(logo.X - Theme.S(3), logo.Y - Theme.S(3), logo.Width + Theme.S(6), logo.Height + Theme.S(6)), Theme.S(11), Theme.White);
            Res.DrawLogo(g, logo);

            int textX = (int)logo.Right + Theme.S(12);
            Theme.Text(g, "软件管家", Theme.F(15, FontStyle.Bold), Theme.White, new Rectangle(textX, Theme.S(13), Theme.S(220), Theme.S(26)), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, Subtitle + "   ·   " + VersionText, Theme.Tiny, Color.FromArgb(188, 219, 213),
                new Rectangle(textX + Theme.S(1), Theme.S(38), Theme.S(300), Theme.S(16)), StringAlignment.Near, StringAlignment.Center);

            // Company and feature lines end S(16) left of the minimize button, so they follow the
            // buttons on resize.
            int compRight = _min.X - Theme.S(16);
            Rectangle compRect = new Rectangle(compRight - Theme.S(300), Theme.S(15), Theme.S(300), Theme.S(18));
            Theme.Text(g, Company, Theme.Small, Color.FromArgb(196, 224, 218), compRect, StringAlignment.Far, StringAlignment.Center);
            Theme.Text(g, "软件卸载 · 系统应用 · 启动项 · 残留清理", Theme.Tiny, Color.FromArgb(148, 189, 182),
                new Rectangle(compRight - Theme.S(360), Theme.S(33), Theme.S(360), Theme.S(16)), StringAlignment.Far, StringAlignment.Center);

            // Draws the buttons in hover-index order. When hovered, close gets a red fill and a
            // white stroke, and the other two a faint white overlay.
            for (int i = 0; i < 3; i++)
            {
                Rectangle r = i == 2 ? _close : (i == 1 ? _max : _min);
                bool hot = _hover == i;
                Color stroke = Color.FromArgb(214, 236, 231);
                if (hot)
                {
                    Theme.FillRound(g, r, Theme.S(6), i == 2 ? Color.FromArgb(196, 52, 55) : Color.FromArgb(30, 255, 255, 255));
                    if (i == 2) stroke = Color.White;
                }
                using (Pen pen = new Pen(stroke, Theme.SF(1.3f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // d is half the glyph size, so each glyph spans 2d around the button center.
                    int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, d = Theme.S(5);
                    switch (i)
                    {
                        case 0: g.DrawLine(pen, cx - d, cy, cx + d, cy); break;
                        case 1: g.DrawRectangle(pen, cx - d, cy - d, d * 2, d * 2); break;
                        default: g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d); g.DrawLine(pen, cx + d, cy - d, cx - d, cy + d); break;
                    }
                }
            }

            using (Pen line = new Pen(Color.FromArgb(26, 255, 255, 255))) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
    }
}
