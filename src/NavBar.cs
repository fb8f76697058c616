/*
 * Owner-drawn vertical list of NavItem entries with hover, selection, optional count badges and a
 * footer showing the admin flag. Painting and mouse hit testing both use ItemRect, so they share
 * one geometry. Clicks and the Up and Down keys both go through the SelectedIndex setter, which
 * raises SelectionChanged only for a valid, different index. Callers fill Items directly and
 * change badges through SetCount, which repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    public class NavItem
    {
        public string Key;
        public string Title;
        public string Glyph;
        public int Count = -1;   // <0 不显示统计
    }

    /// <summary>
    /// 左侧导航栏（自绘）。当前项为白底圆角高亮卡片，带左侧强调色指示条。
    /// </summary>
    public class NavBar : Control
    {
        private readonly List<NavItem> _items = new List<NavItem>();
        /// <summary>
        /// Starts at 0 before any item exists, so the first item counts as selected and setting
        /// index 0 later raises no event.
        /// </summary>
        private int _selected;
        /// <summary>
        /// -1 means no item is under the mouse.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Stays true until the owner assigns IsAdmin; it affects only the footer shield colour and
        /// label.
        /// </summary>
        private bool _admin = true;

        public event EventHandler SelectionChanged;

        public NavBar()
        {
            // Selectable together with TabStop lets the control take focus, which OnMouseDown
            // requests so the arrow keys reach OnKeyDown.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SidebarBg;
            TabStop = true;
            Height = Theme.S(400);
        }

        /// <summary>
        /// This is the live list; adding items does not repaint by itself.
        /// </summary>
        public IList<NavItem> Items { get { return _items; } }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Out-of-range and unchanged values, e.g. -1 or the current index, are dropped
                // without an event.
                if (value >= 0 && value < _items.Count && value != _selected)
                {
                    _selected = value;
                    Invalidate();
                    if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
                }
            }
        }

        public string SelectedKey
        {
            // Empty string when no valid item is selected, such as before any items are added.
            get { return (_selected >= 0 && _selected < _items.Count) ? _items[_selected].Key : ""; }
        }

        public bool IsAdmin
        {
            get { return _admin; }
            set { _admin = value; Invalidate(); }
        }

        public void SetCount(string key, int count)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // Only the first item with an ordinal, case-sensitive key match is updated; an
                // unknown key changes nothing.
                if (_items[i].Key == key) { _items[i].Count = count; Invalidate(); break; }
            }
        }

        private int ItemHeight { get { return Theme.S(44); } }
        private int TopOffset { get { return Theme.S(14); } }

        private Rectangle ItemRect(int index)
        {
            // Items stack with a 4-unit gap. If Theme.S leaves values unchanged, index 2 sits at y
            // 14 + 2 × 48 = 110, inset 10 from each side and 44 tall.
            return new Rectangle(Theme.S(10), TopOffset + index * (ItemHeight + Theme.S(4)),
                                 Width - Theme.S(20), ItemHeight);
        }

        private int IndexAt(Point p)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // Points in the gaps between cards match no item and give -1.
                if (ItemRect(i).Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = IndexAt(e.Location);
            // The cursor and the repaint change only when the hovered item changes, not on every
            // move.
            if (h != _hover)
            {
                _hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Cursor = Cursors.Default;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = IndexAt(e.Location);
            if (i >= 0) SelectedIndex = i;
            Focus();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys would otherwise be taken for focus navigation and never reach OnKeyDown.
            if (keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The index is clamped to the ends, and the setter then drops an unchanged one, so
            // Down on the last item raises nothing; with no items, the -1 result is rejected.
            if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(_items.Count - 1, _selected + 1);
            else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, _selected - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            g.Clear(Theme.SidebarBg);

            for (int i = 0; i < _items.Count; i++)
            {
                NavItem item = _items[i];
                Rectangle r = ItemRect(i);
                bool sel = (i == _selected);
                bool hover = (i == _hover);

                if (sel)
                {
                    // 白底圆角卡片 + 阴影 + 描边
                    Theme.Shadow(g, r, Theme.S(9), Theme.S(3), 16);
                    Theme.FillRound(g, r, Theme.S(9), Theme.White);
                    Theme.StrokeRound(g, r, Theme.S(9), Color.FromArgb(30, 22, 154, 142), 1f);
                    // 左侧指示条
                    using (SolidBrush b = new SolidBrush(Theme.Accent))
                        g.FillRectangle(b, r.X, r.Y + Theme.S(10), Theme.S(3), r.Height - Theme.S(20));
                }
                else if (hover)
                {
                    Theme.FillRound(g, r, Theme.S(9), Theme.SidebarHover);
                }

                // Selected items use teal text and the accent icon colour; others use muted
                // colours.
                Color ink = sel ? Theme.Teal : Theme.Muted;
                Color ic = sel ? Theme.Accent : Color.FromArgb(112, 136, 132);
                RectangleF iconR = new RectangleF(r.X + Theme.S(14), r.Y + (r.Height - Theme.S(18)) / 2f,
                                                   Theme.S(18), Theme.S(18));
                // The soft square behind a selected icon reaches 4 units past it on each side.
                if (sel)
                    Theme.FillRound(g, new RectangleF(iconR.X - Theme.S(4), iconR.Y - Theme.S(4), iconR.Width + Theme.S(8), iconR.Height + Theme.S(8)), Theme.S(7), Theme.TealSoft);
                Glyph.Draw(g, item.Glyph, iconR, ic, Theme.SF(1.65f));
                // The title box starts 44 units in and stops 90 short of the card's right edge,
                // leaving room for the badge.
                Theme.Text(g, item.Title, sel ? Theme.BodyBold : Theme.Body, ink,
                           new Rectangle(r.X + Theme.S(44), r.Y, r.Width - Theme.S(90), r.Height),
                           StringAlignment.Near, StringAlignment.Center);

                if (item.Count >= 0)
                {
                    string num = item.Count.ToString();
                    Size sz = Theme.Measure(num, Theme.Small);
                    // The badge is at least 22 wide, otherwise text width plus 12, and is
                    // right-aligned 10 inside the card, so longer counts grow leftward.
                    int w = Math.Max(Theme.S(22), sz.Width + Theme.S(12));
                    Rectangle badge = new Rectangle(r.Right - w - Theme.S(10), r.Y + (r.Height - Theme.S(20)) / 2, w, Theme.S(20));
                    Theme.FillRound(g, badge, Theme.S(10), sel ? Theme.TealSoft : Color.FromArgb(223, 236, 233));
                    Theme.Text(g, num, Theme.Small, sel ? Theme.Teal : Theme.Faint, badge,
                               StringAlignment.Center, StringAlignment.Center);
                }
            }

            // 底部：管理员标识 + 版本
            int fy = Height - Theme.S(56);
            // The footer is anchored 56 units above the bottom edge, with its divider 10 units
            // higher, independent of the item count.
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, Theme.S(16), fy - Theme.S(10), Width - Theme.S(16), fy - Theme.S(10));
            RectangleF shieldRect = new RectangleF(Theme.S(18), fy + Theme.S(2), Theme.S(15), Theme.S(15));
            // Colour and label both follow _admin.
            Glyph.Draw(g, "shield", shieldRect, _admin ? Theme.Success : Theme.Faint, Theme.SF(1.6f));
            Theme.Text(g, _admin ? "管理员模式" : "普通权限", Theme.Small,
                       _admin ? Theme.Success : Theme.Faint,
                       new Rectangle(Theme.S(39), fy, Width - Theme.S(60), Theme.S(20)),
                       StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "Ver 1.0.0.0", Theme.Tiny, Theme.Faint,
                       new Rectangle(Theme.S(18), fy + Theme.S(22), Width - Theme.S(36), Theme.S(16)),
                       StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "示例软件工作室", Theme.Tiny, Color.FromArgb(150, 168, 165),
                       new Rectangle(Theme.S(18), fy + Theme.S(38), Width - Theme.S(36), Theme.S(14)),
                       StringAlignment.Near, StringAlignment.Center);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Item widths and footer lines depend on Width, so the whole control is repainted.
            Invalidate();
        }
    }
}
