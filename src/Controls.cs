using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    /// <summary>内容区页面的基类：标题、副标题，以及写到主窗口状态栏的状态。</summary>
    public abstract class PageBase : Control
    {
        private readonly MainForm _host;

        protected PageBase(MainForm host)
        {
            _host = host;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Font = Theme.Body;
        }

        public MainForm Host { get { return _host; } }

        public abstract string NavKey { get; }
        public abstract string PageTitle { get; }
        public abstract string PageSubtitle { get; }

        /// <summary>Runs each time the page is put on screen.</summary>
        public virtual void OnActivated() { }
        /// <summary>F5.</summary>
        public virtual void OnRefreshRequested() { }
        /// <summary>Ctrl+F.</summary>
        public virtual void FocusSearch() { }

        /// <summary>
        /// Only the page on screen owns the status bar, so a hidden page that reloads in the
        /// background does not overwrite what the visible page shows.
        /// </summary>
        public void SetStatus(string left, string right, Color dot)
        {
            if (ReferenceEquals(_host.ActivePage, this)) _host.SetStatus(left, right, dot);
        }

        /// <summary>Title and subtitle in the top band; the right 220 pixels stay free for buttons.</summary>
        protected void DrawHeading(Graphics g)
        {
            int w = Width - Theme.S(220);
            Theme.Text(g, PageTitle, Theme.F(16f, FontStyle.Bold), Theme.Ink, new Rectangle(0, 0, w, Theme.S(34)));
            Theme.Text(g, PageSubtitle, Theme.Small, Theme.Muted, new Rectangle(0, Theme.S(36), w, Theme.S(22)));
        }
    }

    /// <summary>主窗口底部状态栏：状态点 + 左侧说明 + 右侧统计。</summary>
    public class StatusBar : Control
    {
        private string _left = "";
        private string _right = "";
        private Color _dot = Theme.Accent;

        public StatusBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Height = Theme.S(30);
        }

        public void SetText(string left, string right, Color dot)
        {
            _left = left ?? "";
            _right = right ?? "";
            _dot = dot;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            g.Clear(Theme.Card);
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, 0, 0, Width, 0);
            int d = Theme.S(8);
            using (SolidBrush b = new SolidBrush(_dot))
                g.FillEllipse(b, Theme.S(18), (Height - d) / 2f, d, d);
            Theme.Text(g, _left, Theme.Small, Theme.Muted, new Rectangle(Theme.S(34), 0, Width / 2, Height));
            Theme.Text(g, _right, Theme.Small, Theme.Faint, new Rectangle(Width / 2, 0, Width / 2 - Theme.S(18), Height), StringAlignment.Far);
        }
    }

    /// <summary>扁平圆角按钮：可带图标，样式由 Kind 决定。</summary>
    public class FlatButton : Button
    {
        private ButtonKind _kind = ButtonKind.Secondary;
        private string _glyphId = "";
        private int _glyphSize = 16;
        private bool _hover;
        private bool _pressed;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.BodyBold;
            Cursor = Cursors.Hand;
        }

        public ButtonKind Kind { get { return _kind; } set { _kind = value; Invalidate(); } }
        public string GlyphId { get { return _glyphId; } set { _glyphId = value ?? ""; Invalidate(); } }
        /// <summary>Unscaled size of the glyph box; Theme.S is applied when painting.</summary>
        public int GlyphSize { get { return _glyphSize; } set { _glyphSize = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);

            bool hot = Enabled && (_hover || _pressed);
            Color fill, ink, border = Color.Empty;
            switch (_kind)
            {
                case ButtonKind.Primary:
                    fill = hot ? Theme.Teal : Theme.Accent; ink = Theme.White; break;
                case ButtonKind.Danger:
                    fill = hot ? ControlPaint.Dark(Theme.Danger, 0.1f) : Theme.Danger; ink = Theme.White; break;
                case ButtonKind.Ghost:
                    fill = hot ? Theme.TealSoft : Color.Empty; ink = Theme.Teal; break;
                case ButtonKind.DangerGhost:
                    fill = hot ? Theme.DangerSoft : Color.Empty; ink = Theme.Danger; break;
                default:
                    fill = hot ? Theme.BgDeep : Theme.Card; ink = Theme.Ink; border = Theme.BorderStrong; break;
            }
            if (!Enabled)
            {
                // Filled kinds turn grey; outline and ghost kinds keep their shape with faint ink.
                if (_kind == ButtonKind.Primary || _kind == ButtonKind.Danger) fill = Theme.BgDeep;
                if (!border.IsEmpty) border = Theme.Border;
                ink = Theme.Faint;
            }

            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            if (!fill.IsEmpty) Theme.FillRound(g, r, Theme.S(7), fill);
            if (!border.IsEmpty) Theme.StrokeRound(g, r, Theme.S(7), border, 1f);

            // Glyph and text are centred together as one group.
            int glyph = _glyphId.Length > 0 ? Theme.S(_glyphSize) : 0;
            int gap = glyph > 0 && Text.Length > 0 ? Theme.S(6) : 0;
            int textW = Text.Length > 0 ? Theme.Measure(Text, Font).Width + Theme.S(2) : 0;
            int x = (Width - glyph - gap - textW) / 2;
            if (glyph > 0)
                Glyph.Draw(g, _glyphId, new RectangleF(x, (Height - glyph) / 2f, glyph, glyph), ink, Theme.SF(1.8f));
            Theme.Text(g, Text, Font, ink, new Rectangle(x + glyph + gap, 0, Math.Max(1, textW), Height), StringAlignment.Near);
        }
    }

    /// <summary>
    /// 自绘明细列表：行高可调、首列图标、数字列右对齐、排序列在表头显示箭头。
    /// </summary>
    public class DataListView : ListView
    {
        /// <summary>Indexes of the columns drawn right-aligned.</summary>
        public int[] RightColumns = new int[0];
        /// <summary>The column whose header shows the sort arrow; -1 shows none.</summary>
        public int SortedColumn = -1;
        public bool SortAscending = true;
        /// <summary>Supplies the icon drawn at the start of the first column.</summary>
        public Func<ListViewItem, Image> IconGetter;

        private ImageList _rowSizer;

        public DataListView()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            OwnerDraw = true;
            ShowItemToolTips = true;
            BorderStyle = BorderStyle.None;
            BackColor = Theme.Card;
            ForeColor = Theme.Ink;
            Font = Theme.Body;
            DoubleBuffered = true;
        }

        /// <summary>
        /// A list view takes its row height from the small image list, so a one-pixel-wide image
        /// list of the wanted height sets it.
        /// </summary>
        public void SetRowHeight(int height)
        {
            _rowSizer = new ImageList();
            _rowSizer.ImageSize = new Size(1, Math.Max(1, Math.Min(256, height)));
            SmallImageList = _rowSizer;
        }

        /// <summary>Widens the last column to the free width on the right, never narrows it.</summary>
        public void FitLastColumn()
        {
            if (Columns.Count == 0) return;
            int used = 0;
            for (int i = 0; i < Columns.Count - 1; i++) used += Columns[i].Width;
            int rest = ClientSize.Width - used;
            ColumnHeader last = Columns[Columns.Count - 1];
            if (rest > last.Width) last.Width = rest;
        }

        private StringAlignment AlignmentOf(int column)
        {
            return Array.IndexOf(RightColumns ?? new int[0], column) >= 0 ? StringAlignment.Far : StringAlignment.Near;
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, r);
            using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
            Rectangle text = new Rectangle(r.X + Theme.S(8), r.Y, r.Width - Theme.S(26), r.Height);
            Theme.Text(g, e.Header.Text, Theme.SmallBold, Theme.Muted, text, AlignmentOf(e.ColumnIndex));
            if (e.ColumnIndex == SortedColumn)
            {
                // A small filled triangle at the right edge: up for ascending, down for descending.
                float cx = r.Right - Theme.S(12), cy = r.Y + r.Height / 2f, d = Theme.SF(3.5f);
                PointF[] tri = SortAscending
                    ? new[] { new PointF(cx - d, cy + d / 2), new PointF(cx + d, cy + d / 2), new PointF(cx, cy - d / 2) }
                    : new[] { new PointF(cx - d, cy - d / 2), new PointF(cx + d, cy - d / 2), new PointF(cx, cy + d / 2) };
                using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillPolygon(b, tri);
            }
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            Color back = e.Item.Selected ? Theme.TealSoft : Theme.Card;
            using (SolidBrush b = new SolidBrush(back)) e.Graphics.FillRectangle(b, e.Bounds);
            using (Pen p = new Pen(Theme.Bg)) e.Graphics.DrawLine(p, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            // The first sub-item reports the whole row; it is cut back to its own column.
            if (e.ColumnIndex == 0 && Columns.Count > 0) r.Width = Math.Min(r.Width, Columns[0].Width);
            int x = r.X + Theme.S(8);
            if (e.ColumnIndex == 0 && IconGetter != null)
            {
                Image icon = IconGetter(e.Item);
                int size = Math.Min(Theme.S(20), r.Height - Theme.S(6));
                if (icon != null && size > 0)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(icon, new Rectangle(x, r.Y + (r.Height - size) / 2, size, size));
                }
                x += size + Theme.S(8);
            }
            Theme.Text(g, e.SubItem.Text, Font, e.Item.ForeColor, new Rectangle(x, r.Y, r.Right - x - Theme.S(8), r.Height), AlignmentOf(e.ColumnIndex));
        }
    }

    /// <summary>列表为空或正在加载时覆盖在列表上的提示面板。</summary>
    public class EmptyState : CardPanel
    {
        private string _glyphId = "box";
        private string _title = "";
        private string _subtitle = "";
        private bool _busy;
        private float _angle;
        private readonly Timer _spin;

        public EmptyState()
        {
            _spin = new Timer();
            _spin.Interval = 40;
            _spin.Tick += delegate { _angle = (_angle + 12) % 360; Invalidate(); };
        }

        public string GlyphId { get { return _glyphId; } set { _glyphId = value ?? ""; Invalidate(); } }
        public string Title { get { return _title; } set { _title = value ?? ""; Invalidate(); } }
        public string Subtitle { get { return _subtitle; } set { _subtitle = value ?? ""; Invalidate(); } }

        /// <summary>While busy, an arc turns around the icon.</summary>
        public void SetBusy(bool busy)
        {
            _busy = busy;
            _spin.Enabled = busy;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _spin.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The card itself is painted by CardPanel as the background.
            Graphics g = e.Graphics;
            Theme.Quality(g);
            int d = Theme.S(64);
            int top = Math.Max(Theme.S(12), Height / 2 - Theme.S(72));
            RectangleF circle = new RectangleF((Width - d) / 2f, top, d, d);
            Theme.FillRound(g, circle, d / 2f, Theme.TealSoft);
            Glyph.Draw(g, _glyphId, new RectangleF(circle.X + Theme.S(19), circle.Y + Theme.S(19), Theme.S(26), Theme.S(26)), Theme.Accent, Theme.SF(1.8f));
            if (_busy)
            {
                using (Pen p = new Pen(Theme.Accent, Theme.SF(3f)))
                {
                    p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawArc(p, circle.X - Theme.S(5), circle.Y - Theme.S(5), d + Theme.S(10), d + Theme.S(10), _angle, 90);
                }
            }
            int y = (int)circle.Bottom + Theme.S(18);
            Theme.Text(g, _title, Theme.F(11f, FontStyle.Bold), Theme.Ink, new Rectangle(Theme.S(16), y, Width - Theme.S(32), Theme.S(26)), StringAlignment.Center);
            Theme.Text(g, _subtitle, Theme.Small, Theme.Muted, new Rectangle(Theme.S(16), y + Theme.S(28), Width - Theme.S(32), Theme.S(22)), StringAlignment.Center);
        }
    }
}
