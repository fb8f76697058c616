/*
 * Wraps a borderless TextBox in a painted rounded frame, with a magnifier on the left and a clear
 * glyph on the right while there is text. The control forwards Text and raises SearchTextChanged
 * on every inner change, including clears by Escape or by a click on the glyph. It handles clicks
 * that land in its padding outside the text box.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
/// <summary>圆角搜索输入框。</summary>
public class SearchBox : Control
{
	const int EM_SETCUEBANNER = 0x1501;
	readonly TextBox _box;
	string _placeholder = "搜索名称、发行商或安装位置";
	bool _focused, _hoverClear;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

	public string Placeholder
	{
		get { return _placeholder; }
		set
		{
			_placeholder = value;
			// Before the handle exists, the HandleCreated handler sends the stored text instead,
			// so setting Placeholder early still works. wParam 1 keeps the cue visible while the
			// box has focus.
			if (_box.IsHandleCreated) SendMessage(_box.Handle, EM_SETCUEBANNER, (IntPtr)1, _placeholder);
		}
	}

	public override string Text { get { return _box.Text; } set { _box.Text = value; } }
	public event EventHandler SearchTextChanged;

	/// <summary>
	/// The clear rectangle starts S(28) from the right edge and is vertically centred. That puts it
	/// in the padding past the text box, so the outer control receives its mouse events.
	/// </summary>
	Rectangle ClearRect { get { return new Rectangle(Width - Theme.S(28), (Height - Theme.S(20)) / 2, Theme.S(20), Theme.S(20)); } }

	public SearchBox()
	{
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Theme.Card;
		Height = Theme.S(36);

		_box = new TextBox();
		_box.BorderStyle = BorderStyle.None;
		_box.Font = Theme.Body;
		_box.BackColor = Theme.Card;
		_box.ForeColor = Theme.Ink;
		_box.TextChanged += delegate { if (SearchTextChanged != null) SearchTextChanged(this, EventArgs.Empty); Invalidate(); };
		_box.GotFocus += delegate { _focused = true; Invalidate(); };
		_box.LostFocus += delegate { _focused = false; Invalidate(); };
		_box.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) _box.Text = ""; };
		Controls.Add(_box);
		_box.HandleCreated += delegate { SendMessage(_box.Handle, EM_SETCUEBANNER, (IntPtr)1, _placeholder); };
	}

	public void FocusInput()
	{
		_box.Focus();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// The constructor sets Height before it creates _box, which raises this resize while _box
		// is still null.
		if (_box != null)
		{
			int left = Theme.S(32);
			int h = _box.PreferredHeight;
			// The S(32) insets keep the box clear of the magnifier and the clear glyph. Width is
			// floored at 10 and top at 0, so a small control never gets negative bounds.
			_box.SetBounds(left, Math.Max(0, (Height - h) / 2), Math.Max(10, Width - left - Theme.S(32)), h);
			Invalidate();
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		bool hover = _box.Text.Length > 0 && ClearRect.Contains(e.Location);
		// The cursor and repaint change only when the hover state flips, not on every move.
		if (hover != _hoverClear)
		{
			_hoverClear = hover;
			Cursor = hover ? Cursors.Hand : Cursors.IBeam;
			Invalidate();
		}
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		_hoverClear = false; Cursor = Cursors.IBeam; Invalidate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (_box.Text.Length > 0 && ClearRect.Contains(e.Location)) { _box.Text = ""; return; }
		_box.Focus();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		Theme.Quality(g);
		g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
		Rectangle bounds = new Rectangle(0, 0, Width, Height);
		Theme.FillRound(g, bounds, Theme.S(8), Theme.Card);
		Theme.StrokeRound(g, bounds, Theme.S(8), _focused ? Theme.Accent : Theme.Border, _focused ? 1.4f : 1f);
		// 放大镜
		RectangleF mag = new RectangleF(Theme.S(11), (Height - Theme.S(15)) / 2f, Theme.S(15), Theme.S(15));
		Glyph.Draw(g, "search", mag, _focused ? Theme.Accent : Theme.Faint, Theme.SF(1.6f));
		// 清除按钮
		if (_box.Text.Length > 0)
		{
			Rectangle cr = ClearRect;
			if (_hoverClear)
			{
				Theme.FillRound(g, cr, Theme.S(10), Theme.BgDeep);
			}
			Glyph.Draw(g, "close", new RectangleF(cr.X + Theme.S(5), cr.Y + Theme.S(5), Theme.S(10), Theme.S(10)), _hoverClear ? Theme.Teal : Theme.Faint, Theme.SF(1.4f));
		}
	}
}
}
