/*
 * Provides borderless, custom-painted modal dialogs. DialogBase supplies the shared frame: a
 * drop-shadow class style, no system caption, a top band that drags the window by handing the
 * press to Windows as a caption click, and a border plus accent strip painted in OnPaint.
 * AppDialog computes its entire layout in the constructor from the measured message, an optional
 * detail list and the button labels. Its static helpers show it modally and return the clicked
 * button's index, or -1 when it is closed with the X or Escape. LeftoverDialog lists leftover
 * items all preselected, deletes the selected ones through LeftoverScanner.Delete, reports the
 * outcome in an AppDialog and then closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>
    /// 自绘对话框的统一基类：无系统标题栏（按住顶部区域拖动），
    /// 带阴影、双缓冲，统一的边框色。
    /// </summary>
    public class DialogBase : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION tells Windows the left button went down on a
        /// caption, which starts its native window-move loop.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;
        private const int CS_DROPSHADOW = 0x00020000;

        /// <summary>
        /// CS_DROPSHADOW is a window class style, so it takes effect when the handle is created.
        /// OR-ing it into base.CreateParams keeps every other style the form already sets.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        public DialogBase()
        {
            // Without a border Windows draws no caption or frame, so OnPaint draws the edge and
            // OnMouseDown supplies dragging. KeyPreview lets the form's KeyDown see Escape even
            // while a child control has focus.
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.White;
            KeyPreview = true;
            Font = Theme.Body;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only presses in the top S(60) band drag the window. ReleaseCapture drops the mouse
            // capture the form took on button-down so the system move loop can take over.
            if (e.Button == MouseButtons.Left && e.Y < Theme.S(60))
            {
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
        }

        /// <summary>
        /// base.OnPaint is not called. The border is drawn at Width - 1 and Height - 1 so its right
        /// and bottom lines land inside the client area, and the S(3) accent strip is painted over
        /// the top edge.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            g.Clear(Theme.White);
            using (Pen p = new Pen(Theme.BorderStrong))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (SolidBrush b = new SolidBrush(Theme.Accent))
                g.FillRectangle(b, 0, 0, Width, Theme.S(3));
        }

        /// <summary>
        /// The X is two diagonals through the rectangle's centre, each reaching S(4) either way.
        /// Hover adds a rounded background and switches the stroke from the given color to Ink.
        /// </summary>
        protected void DrawCloseButton(Graphics g, Rectangle rect, bool hover, Color color)
        {
            if (hover) Theme.FillRound(g, rect, Theme.S(5), Theme.BgDeep);
            using (Pen p = new Pen(hover ? Theme.Ink : color, Theme.SF(1.4f)))
            {
                int cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;
                int r = Theme.S(4);
                g.DrawLine(p, cx - r, cy - r, cx + r, cy + r);
                g.DrawLine(p, cx + r, cy - r, cx - r, cy + r);
            }
        }
    }

    /// <summary>统一的内联对话框：图标 + 标题 + 正文 + 可选明细列表 + 右下角按钮组。</summary>
    public class AppDialog : DialogBase
    {
        /// <summary>
        /// Each button's position in this array equals its index in _buttonTexts, and that index is
        /// what the dialog returns.
        /// </summary>
        private readonly FlatButton[] _buttons;
        private readonly string[] _buttonTexts;
        /// <summary>
        /// Stays -1 unless a button handler sets it, so Escape, the X or any other close all report
        /// -1.
        /// </summary>
        private int _result;
        private int _defaultIndex;
        private Rectangle _closeRect;
        private bool _closeHover;
        private readonly List<string> _details;
        private ListBox _detailList;

        public string TitleText = "";
        public string MessageText = "";
        public DialogIcon IconKind;
        public string IconGlyph;
        public Color IconSoft, IconStrong;
        public RectangleF IconRect;
        public Rectangle MessageRect;
        public Rectangle DetailsRect;

        private AppDialog(string title, string message, DialogIcon icon, string[] buttons, int defaultIndex,
                          IList<string> details, string detailCaption)
        {
            _buttonTexts = buttons;
            _defaultIndex = defaultIndex;
            _result = -1;
            // Details are copied into a new list. A null argument stays null, and so does an empty
            // one in effect, since both skip the details area.
            _details = details == null ? null : details.ToList();

            int pad = Theme.S(26);
            int w = Theme.S(560);
            int contentW = w - pad * 2;

            // measure message
            int msgH = Math.Max(Theme.S(24), Theme.MeasureHeight(message, Theme.F(10f), contentW));

            int detailsH = 0;
            // Each detail row takes S(21) plus S(12) of padding, capped at S(160). At scale 1,
            // three items give 75, while ten give 222, which is capped to 160 and leaves the list
            // box to scroll.
            if (_details != null && _details.Count > 0)
                detailsH = Math.Min(Theme.S(160), _details.Count * Theme.S(21) + Theme.S(12));

            int btnRowH = Theme.S(36);
            // At scale 1, a one-line message (msgH 24) with no details gives 26+46+16+24+24+36+20
            // = 192, which the next line raises to the 220 minimum.
            int h = pad + Theme.S(46) + Theme.S(16) + msgH + (detailsH > 0 ? detailsH + Theme.S(16) : 0) + Theme.S(24) + btnRowH + Theme.S(20);
            h = Math.Max(h, Theme.S(220));

            Text = title;
            ClientSize = new Size(w, h);

            // The close box sits inside the top drag band, which is why OnMouseDown excludes it.
            _closeRect = new Rectangle(w - Theme.S(40), Theme.S(14), Theme.S(24), Theme.S(24));

            // icon
            int iconSize = Theme.S(40);
            int iconY = pad;
            IconRect = new RectangleF(pad, iconY, iconSize, iconSize);
            // These defaults cover Info and any value the switch does not list. Logo gets an empty
            // glyph because OnPaint draws the logo image instead.
            string glyph = "info"; Color soft = Theme.TealSoft, strong = Theme.Teal;
            switch (icon)
            {
                case DialogIcon.Warning: glyph = "warning"; soft = Theme.WarnSoft; strong = Theme.Warn; break;
                case DialogIcon.Danger: glyph = "warning"; soft = Theme.DangerSoft; strong = Theme.Danger; break;
                case DialogIcon.Success: glyph = "check"; soft = Theme.SuccessSoft; strong = Theme.Success; break;
                case DialogIcon.Question: glyph = "info"; soft = Theme.TealSoft; strong = Theme.Accent; break;
                case DialogIcon.Logo: glyph = ""; soft = Theme.TealSoft; strong = Theme.Teal; break;
            }

            TitleText = title;
            MessageText = message;
            IconKind = icon;
            IconGlyph = glyph;
            IconSoft = soft;
            IconStrong = strong;

            MessageRect = new Rectangle(pad, iconY + iconSize + Theme.S(14), contentW, msgH);

            if (detailsH > 0)
                DetailsRect = new Rectangle(pad, MessageRect.Bottom + Theme.S(12), contentW, detailsH);
            else
                DetailsRect = Rectangle.Empty;

            // details list
            if (_details != null && _details.Count > 0)
            {
                _detailList = new ListBox();
                _detailList.BorderStyle = BorderStyle.None;
                _detailList.BackColor = Theme.Bg;
                _detailList.ForeColor = Theme.Muted;
                _detailList.Font = Theme.Small;
                // With IntegralHeight off, the list box keeps the exact height computed here.
                // SelectionMode None and TabStop false make it a display-only list.
                _detailList.IntegralHeight = false;
                _detailList.SelectionMode = SelectionMode.None;
                _detailList.TabStop = false;
                // The list is inset S(10) horizontally and S(6) vertically inside the rounded
                // frame OnPaint draws, with a minimum height of S(18).
                _detailList.SetBounds(DetailsRect.X + Theme.S(10), DetailsRect.Y + Theme.S(6), DetailsRect.Width - Theme.S(20),
                                      Math.Max(Theme.S(18), DetailsRect.Height - Theme.S(12)));
                foreach (string item in _details)
                    _detailList.Items.Add(Ui.Trim(item, 220));
                Controls.Add(_detailList);
            }

            // buttons
            int btnY = h - Theme.S(20) - btnRowH;
            // Buttons are placed right to left starting at w - pad, so the last label ends up
            // rightmost. Each is at least S(92) wide, or its text width plus S(36), with S(10)
            // between buttons. With {"取消", okText}, the OK button sits at the right and Cancel to
            // its left.
            int x = w - pad;
            _buttons = new FlatButton[_buttonTexts.Length];
            for (int i = _buttonTexts.Length - 1; i >= 0; i--)
            {
                string bt = _buttonTexts[i];
                Size sz = Theme.Measure(bt, Theme.BodyBold);
                int bw = Math.Max(Theme.S(92), sz.Width + Theme.S(36));
                x -= bw;
                FlatButton fb = new FlatButton();
                fb.Text = bt;
                // Only the button at exactly defaultIndex is emphasised: Danger when the icon is
                // Danger, otherwise Primary.
                fb.Kind = i == _defaultIndex ? (icon == DialogIcon.Danger ? ButtonKind.Danger : ButtonKind.Primary) : ButtonKind.Secondary;
                fb.SetBounds(x, btnY, bw, btnRowH);
                // A for-loop variable is a single variable shared across iterations, so each
                // handler must capture its own copy. Without it, every button would report the
                // value i has after the loop ends.
                int index = i;
                fb.Click += delegate { _result = index; Close(); };
                Controls.Add(fb);
                _buttons[i] = fb;
                x -= Theme.S(10);
            }
            // The focus index is clamped into range, so an out-of-range defaultIndex still focuses
            // the nearest end button even though none is styled as the default.
            if (_buttons.Length > 0) _buttons[Math.Max(0, Math.Min(_buttons.Length - 1, _defaultIndex))].Focus();

            // Escape closes with -1. This handler relies on the KeyPreview set in DialogBase to
            // fire while a button has focus.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { _result = -1; Close(); }
            };
        }

        /// <summary>
        /// Draws on top of the base frame: the icon circle, then the title to its right (width
        /// MessageRect.Right - IconRect.Right - S(44), at least S(80), kept clear of the X), then
        /// the wrapped message, the details frame behind the list box, and the close button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // icon
            if (IconKind == DialogIcon.Logo)
            {
                Theme.FillRound(g, IconRect, IconRect.Width / 2f, IconSoft);
                Res.DrawLogo(g, new RectangleF(IconRect.X + Theme.S(6), IconRect.Y + Theme.S(6),
                    IconRect.Width - Theme.S(12), IconRect.Height - Theme.S(12)));
            }
            else
            {
                Theme.FillRound(g, IconRect, IconRect.Width / 2f, IconSoft);
                Glyph.Draw(g, IconGlyph, new RectangleF(IconRect.X + Theme.S(11), IconRect.Y + Theme.S(11),
                    IconRect.Width - Theme.S(22), IconRect.Height - Theme.S(22)), IconStrong, Theme.SF(1.9f));
            }

            // title
            Theme.Text(g, TitleText, Theme.F(12.5f, FontStyle.Bold), Theme.Ink,
                new Rectangle((int)IconRect.Right + Theme.S(14), (int)IconRect.Y + Theme.S(4),
                              Math.Max(Theme.S(80), MessageRect.Right - (int)IconRect.Right - Theme.S(44)), Theme.S(28)));

            // message
            Theme.Wrap(g, MessageText, Theme.F(10f), Theme.Muted, MessageRect);

            // details area
            if (DetailsRect.Height > 0)
            {
                Theme.FillRound(g, DetailsRect, Theme.S(7), Theme.Bg);
                Theme.StrokeRound(g, DetailsRect, Theme.S(7), Theme.Border, 1f);
            }

            DrawCloseButton(g, _closeRect, _closeHover, Theme.Faint);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Repaints only when hover actually flips, and only the close rectangle, rather than
            // on every mouse move.
            bool h = _closeRect.Contains(e.Location);
            if (h != _closeHover)
            {
                _closeHover = h;
                Cursor = h ? Cursors.Hand : Cursors.Default;
                Invalidate(_closeRect);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _closeHover = false; Cursor = Cursors.Default;
            Invalidate(_closeRect);
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A press on the close button, which lies inside the drag band, must not start the
            // window move, or the system move loop would swallow the release and the click.
            if (!_closeRect.Contains(e.Location)) base.OnMouseDown(e);
        }

        /// <summary>
        /// A click that lands on the X closes with -1, the same result as Escape.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (_closeRect.Contains(e.Location)) { _result = -1; Close(); }
        }

        /// <summary>显示对话框，返回点中的按钮下标（关闭返回 -1）。</summary>
        public static int Show(IWin32Window owner, string title, string message, DialogIcon icon, string[] buttons, int defaultIndex)
        {
            // ShowDialog blocks until Close is called. _result is read from the closed form before
            // the using block disposes it.
            using (AppDialog dlg = new AppDialog(title, message, icon, buttons, defaultIndex, null, null))
            {
                dlg.ShowDialog(owner);
                return dlg._result;
            }
        }

        public static int Show(IWin32Window owner, string title, string message, DialogIcon icon, string[] buttons, int defaultIndex, IList<string> details, string detailCaption)
        {
            using (AppDialog dlg = new AppDialog(title, message, icon, buttons, defaultIndex, details, detailCaption))
            {
                dlg.ShowDialog(owner);
                return dlg._result;
            }
        }

        /// <summary>
        /// The single-button wrappers discard the returned index, since the only outcomes are the
        /// one button or a close.
        /// </summary>
        public static void Info(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, DialogIcon.Info, new string[] { "知道了" }, 0);
        }

        public static void Success(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, DialogIcon.Success, new string[] { "知道了" }, 0);
        }

        public static void Error(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, DialogIcon.Danger, new string[] { "知道了" }, 0);
        }

        public static void Warning(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, DialogIcon.Warning, new string[] { "知道了" }, 0);
        }

        /// <summary>
        /// Cancel is index 0 and the OK button is index 1 and the default. The result is true only
        /// for index 1, so Cancel, Escape and the X (-1) all give false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string message, string okText)
        {
            return Show(owner, title, message, DialogIcon.Question,
                        new string[] { "取消", okText }, 1) == 1;
        }

        public static bool ConfirmDanger(IWin32Window owner, string title, string message, string okText)
        {
            return Show(owner, title, message, DialogIcon.Danger,
                        new string[] { "取消", okText }, 1) == 1;
        }

        /// <summary>
        /// Same layout and result as Confirm, with the items shown in the scrollable details area.
        /// </summary>
        public static bool ConfirmList(IWin32Window owner, string title, string message, string okText, IList<string> items)
        {
            using (AppDialog dlg = new AppDialog(title, message, DialogIcon.Question,
                                                  new string[] { "取消", okText }, 1, items, null))
            {
                dlg.ShowDialog(owner);
                return dlg._result == 1;
            }
        }
    }

    /// <summary>卸载后的残留列表：默认全部选中，可删除选中项或保留。</summary>
    public class LeftoverDialog : DialogBase
    {
        private readonly string _title;
        private readonly List<LeftoverItem> _items;
        private readonly DataListView _list;
        private readonly FlatButton _delete;

        public LeftoverDialog(string title, List<LeftoverItem> items)
        {
            _title = title;
            _items = items;
            Text = "卸载残留";
            int pad = Theme.S(26);
            ClientSize = new Size(Theme.S(680), Theme.S(440));

            _list = new DataListView();
            _list.SetRowHeight(Theme.S(30));
            _list.Columns.Add("类型", Theme.S(86));
            _list.Columns.Add("项目", Theme.S(170));
            _list.Columns.Add("位置", Theme.S(360));
            _list.SetBounds(pad, Theme.S(112), ClientSize.Width - pad * 2, Theme.S(250));
            foreach (LeftoverItem item in items)
            {
                // Each row keeps its LeftoverItem in Tag so DeleteSelected can recover it. Rows
                // start selected, so pressing delete without changes removes everything listed.
                ListViewItem row = new ListViewItem(item.KindText);
                row.SubItems.Add(Ui.Trim(item.Title, 120));
                row.SubItems.Add(Ui.Trim(item.Path, 240));
                row.ToolTipText = item.Detail + Environment.NewLine + item.Path;
                row.Tag = item;
                row.Selected = true;
                _list.Items.Add(row);
            }
            // The delete button is enabled only while at least one row is selected.
            _list.SelectedIndexChanged += delegate { _delete.Enabled = _list.SelectedItems.Count > 0; };
            Controls.Add(_list);

            int btnY = ClientSize.Height - Theme.S(20) - Theme.S(36);
            _delete = new FlatButton();
            _delete.Text = "删除选中";
            _delete.GlyphId = "trash-small";
            _delete.Kind = ButtonKind.Danger;
            // Delete is right-aligned pad from the edge, and Keep sits S(10) to its left. Both are
            // S(36) tall and S(20) above the bottom.
            _delete.SetBounds(ClientSize.Width - pad - Theme.S(120), btnY, Theme.S(120), Theme.S(36));
            _delete.Click += delegate { DeleteSelected(); };
            Controls.Add(_delete);

            FlatButton keep = new FlatButton();
            keep.Text = "保留";
            keep.Kind = ButtonKind.Secondary;
            keep.SetBounds(_delete.Left - Theme.S(10) - Theme.S(92), btnY, Theme.S(92), Theme.S(36));
            keep.Click += delegate { Close(); };
            Controls.Add(keep);

            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        }

        public static void ShowFor(IWin32Window owner, string title, List<LeftoverItem> items)
        {
            using (LeftoverDialog dlg = new LeftoverDialog(title, items))
                dlg.ShowDialog(owner);
        }

        /// <summary>
        /// Every selected item is attempted, even after a failure. Successes are counted, and each
        /// failure is collected as title plus message. Failures are then listed in a warning
        /// dialog, otherwise a success dialog is shown, and the dialog closes either way.
        /// </summary>
        private void DeleteSelected()
        {
            int ok = 0;
            List<string> failed = new List<string>();
            Cursor = Cursors.WaitCursor;
            foreach (ListViewItem row in _list.SelectedItems)
            {
                LeftoverItem item = (LeftoverItem)row.Tag;
                string message;
                if (LeftoverScanner.Delete(item, out message)) ok++;
                else failed.Add(item.Title + "：" + message);
            }
            Cursor = Cursors.Default;
            if (failed.Count > 0)
                AppDialog.Show(this, "部分残留未能删除", "已删除 " + ok + " 项，" + failed.Count + " 项失败：", DialogIcon.Warning,
                    new string[] { "知道了" }, 0, failed, null);
            else
                AppDialog.Success(this, "清理完成", "已删除 " + ok + " 项残留。");
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int pad = Theme.S(26);
            RectangleF icon = new RectangleF(pad, pad, Theme.S(40), Theme.S(40));
            Theme.FillRound(g, icon, icon.Width / 2f, Theme.WarnSoft);
            Glyph.Draw(g, "sparkle", new RectangleF(icon.X + Theme.S(11), icon.Y + Theme.S(11), Theme.S(18), Theme.S(18)), Theme.Warn, Theme.SF(1.9f));
            Theme.Text(g, "发现卸载残留", Theme.F(12.5f, FontStyle.Bold), Theme.Ink,
                new Rectangle((int)icon.Right + Theme.S(14), (int)icon.Y + Theme.S(4), Width - (int)icon.Right - pad * 2, Theme.S(28)));
            // The count shown is every item found, not the number currently selected.
            Theme.Text(g, "「" + _title + "」卸载后仍留有 " + _items.Count + " 项，选中的项目将被永久删除。", Theme.F(10f), Theme.Muted,
                new Rectangle(pad, Theme.S(78), Width - pad * 2, Theme.S(24)));
            // The border is drawn one pixel outside the list bounds on every side so it frames the
            // list without being covered by it.
            Theme.StrokeRound(g, new Rectangle(_list.Left - 1, _list.Top - 1, _list.Width + 2, _list.Height + 2), Theme.S(4), Theme.Border);
        }
    }
}
