/*
 * Paints a card with the details of one StartupEntry, or a hint when nothing is selected. The card
 * holds a power icon tinted by the enabled state, the name, command, source and location, the
 * status on the right, and a warning when the target is missing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
	public class StartupInfoPane : Control
	{
		StartupEntry _entry;

		public StartupInfoPane()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Theme.Bg;
		}

		public void SetEntry(StartupEntry entry)
		{
			// Only the reference is kept, so later changes to the entry show on the next repaint.
			_entry = entry;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Theme.Quality(g);
			g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
			// Width and height are floored at 1 so that a collapsed pane still yields a valid
			// rectangle.
			Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
			Theme.FillRound(g, bounds, Theme.S(10), Theme.Card);
			Theme.StrokeRound(g, bounds, Theme.S(10), Theme.Border);

			int pad = Theme.S(14);
			if (_entry == null)
			{
				Theme.Text(g, "选择一个启动项可查看完整命令与来源位置。", Theme.Small, Theme.Faint, new Rectangle(pad, 0, Width - pad * 2, Height), StringAlignment.Near);
				return;
			}

			int icon = Theme.S(34);
			RectangleF iconRect = new RectangleF(pad, (Height - icon) / 2f, icon, icon);
			Theme.FillRound(g, iconRect, Theme.S(8), _entry.Enabled ? Theme.TealSoft : Theme.BgDeep);
			Glyph.Draw(g, "power", new RectangleF(iconRect.X + Theme.S(8), iconRect.Y + Theme.S(8), Theme.S(18), Theme.S(18)), _entry.Enabled ? Theme.Accent : Theme.Faint, Theme.SF(1.7f));

			int left = pad + icon + Theme.S(12);
			Theme.Text(g, _entry.Name, Theme.BodyBold, Theme.Ink, new Rectangle(left, Theme.S(10), Theme.S(320), Theme.S(22)));
			// The command column leaves S(250) on the right so it stays clear of the status text.
			// That text is right-aligned in the last S(160) before the padding.
			Theme.TextPath(g, _entry.Command, Theme.Small, Theme.Muted, new Rectangle(left, Theme.S(32), Width - left - pad - Theme.S(250), Theme.S(20)), StringAlignment.Near);
			Theme.Text(g, _entry.SourceLabel + " · " + _entry.Location, Theme.Tiny, Theme.Faint, new Rectangle(left, Theme.S(52), Width - left - pad, Theme.S(18)), StringAlignment.Near);
			Theme.Text(g, _entry.StatusText, Theme.SmallBold, _entry.Enabled ? Theme.Success : Theme.Faint, new Rectangle(Width - Theme.S(160) - pad, Theme.S(10), Theme.S(160), Theme.S(22)), StringAlignment.Far);
			if (_entry.TargetMissing)
			{
				Theme.Text(g, "启动目标已不存在", Theme.Tiny, Theme.Danger, new Rectangle(Width - Theme.S(160) - pad, Theme.S(32), Theme.S(160), Theme.S(18)), StringAlignment.Far);
			}
		}
	}
}
