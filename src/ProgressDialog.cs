/*
 * Shows a progress dialog for a long background task. A worker pushes subtitle, status and log
 * lines through the public setters, which move to the UI thread with BeginInvoke. Meanwhile a 33
 * ms timer slides a highlight beam along the bar. Complete is the one switch from running to
 * finished: it stops the beam, colors the bar for success or failure, swaps the cancel button for
 * an enabled close button and may schedule an automatic close.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
/// <summary>带流动进度条与运行日志的进度弹窗。</summary>
public class ProgressDialog : DialogBase
{
	string _title, _subtitle;
	string _status = "准备中…";
	float _phase;
	/// <summary>
	/// MarkFailed sets _failed. Complete reads it once to choose the close button kind and the
	/// message, and OnPaint reads it for the bar and status colors.
	/// </summary>
	bool _completed, _failed;
	readonly TextBox _log;
	readonly DateTime _started = DateTime.Now;
	readonly Timer _timer;
	readonly FlatButton _cancelButton, _closeButton;
	bool _canceled, _autoClose;
	public bool Canceled { get { return _canceled; } }
	public string LogText { get { return _log.Text; } }
	readonly object _sync = new object();

	public ProgressDialog(string title, string subtitle)
	{
		_title = title; _subtitle = subtitle;
		ClientSize = new Size(Theme.S(640), Theme.S(430));

		_cancelButton = new FlatButton(); _cancelButton.Text = "取消等待"; _cancelButton.Kind = ButtonKind.Secondary;
		_cancelButton.SetBounds(Theme.S(432), Theme.S(378), Theme.S(92), Theme.S(34));
		// Cancelling only records the request, which the caller reads through Canceled. The dialog
		// stays open, and because _completed is still false it still refuses user closes.
		_cancelButton.Click += delegate { _canceled = true; _cancelButton.Enabled = false; SetStatus("已请求停止等待，卸载程序仍会在后台继续运行。"); AppendLog("用户取消了等待。"); };
		Controls.Add(_cancelButton);
		_closeButton = new FlatButton(); _closeButton.Text = "关闭"; _closeButton.Kind = ButtonKind.Primary;
		_closeButton.SetBounds(Theme.S(534), Theme.S(378), Theme.S(92), Theme.S(34)); _closeButton.Enabled = false;
		_closeButton.Click += delegate { Close(); };
		Controls.Add(_closeButton);

		_log = new TextBox();
		_log.Multiline = true; _log.ReadOnly = true; _log.BorderStyle = BorderStyle.None;
		_log.BackColor = Theme.Bg; _log.ForeColor = Theme.Muted;
		_log.Font = Theme.Mono; _log.ScrollBars = ScrollBars.Vertical;
		_log.SetBounds(Theme.S(26), Theme.S(166), Theme.S(588), Theme.S(198));
		Controls.Add(_log);

		_timer = new Timer(); _timer.Interval = 33;
		_timer.Tick += delegate
		{
			// Each 33 ms tick advances the phase by 0.018, so one sweep takes about 56 ticks,
			// close to 1.8 seconds. Only the strip around the bar is repainted.
			_phase = (_phase + 0.018f) % 1f;
			Invalidate(new Rectangle(Theme.S(26), Theme.S(104), Theme.S(588), Theme.S(14)));
		};
		_timer.Enabled = true;
		// Until Complete enables the close button the worker still reports here and the timer
		// runs, so a user close by Alt+F4 or the system menu waits for it.
		FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!_completed && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
		// With the handle made here, on the UI thread, a worker's calls are posted even before
		// ShowDialog runs.
		CreateHandle();
	}

	public void SetSubtitle(string text)
	{
		if (InvokeRequired) { BeginInvoke(new Action<string>(SetSubtitle), text); return; }
		_subtitle = text; Invalidate(new Rectangle(0, 0, Width, Theme.S(110)));
	}

	public void SetStatus(string text)
	{
		if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; }
		_status = text; Invalidate(new Rectangle(Theme.S(26), Theme.S(104), Theme.S(588), Theme.S(60)));
	}

	public void AppendLog(string text)
	{
		if (InvokeRequired) { BeginInvoke(new Action<string>(AppendLog), text); return; }
		string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text;
		_log.AppendText(line + Environment.NewLine);
		_log.SelectionStart = _log.TextLength;
		_log.ScrollToCaret();
	}

	/// <summary>
	/// MarkFailed and SetAutoClose only set fields and do not marshal to the UI thread. They matter
	/// only if they run before Complete reads them, so call them first.
	/// </summary>
	public void MarkFailed() { _failed = true; }
	public void SetAutoClose(bool value) { _autoClose = value; }

	public void Complete()
	{
		if (InvokeRequired) { BeginInvoke(new Action(Complete)); return; }
		// Repeat calls return here, so several exit paths can call Complete without rebuilding the
		// end state.
		if (_completed) return;
		_completed = true;
		_timer.Enabled = false;
		_cancelButton.Visible = false;
		_closeButton.Enabled = true;
		_closeButton.Kind = _failed ? ButtonKind.Danger : ButtonKind.Primary;
		_closeButton.Focus();
		// Elapsed time counts from construction and is truncated, so 12.9 seconds shows as 12.
		SetStatus(_failed ? "操作结束，存在需要注意的问题，请查看日志。" : "操作完成。用时 " + (int)(DateTime.Now - _started).TotalSeconds + " 秒。");
		if (_autoClose && !_failed)
		{
			// A one-shot 900 ms timer disposes itself and then closes. By then _completed is true,
			// so the closing handler lets the close through.
			Timer closer = new Timer();
			closer.Interval = 900;
			closer.Tick += delegate { closer.Enabled = false; closer.Dispose(); Close(); };
			closer.Start();
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		Graphics g = e.Graphics;

		// logo 徽章
		RectangleF logo = new RectangleF(Theme.S(26), Theme.S(26), Theme.S(38), Theme.S(38));
		Theme.FillRound(g, new RectangleF(logo.X - Theme.S(3), logo.Y - Theme.S(3), logo.Width + Theme.S(6), logo.Height + Theme.S(6)), Theme.S(11), Theme.White);
		Res.DrawLogo(g, logo);
		Theme.Text(g, _title, Theme.F(14f, FontStyle.Bold), Theme.Ink, new Rectangle(Theme.S(78), Theme.S(20), Theme.S(520), Theme.S(28)));
		Theme.Text(g, _subtitle, Theme.Small, Theme.Muted, new Rectangle(Theme.S(79), Theme.S(44), Theme.S(520), Theme.S(20)));

		// 进度条
		Rectangle bar = new Rectangle(Theme.S(26), Theme.S(108), Theme.S(588), Theme.S(7));
		Theme.FillRound(g, bar, Theme.S(4), Theme.TealSoft);
		if (_completed)
		{
			Theme.FillRound(g, bar, Theme.S(4), _failed ? Theme.Danger : Theme.Success);
		}
		else
		{
			int beamWidth = Theme.S(120);
			int span = bar.Width + beamWidth;
			// At phase 0 the beam sits just left of the bar, and near phase 1 just past its right
			// end, so it enters and leaves fully. At 0.5 its centre lands on the bar centre: lead
			// plus half the beam equals bar.X plus half of bar.Width.
			int lead = bar.X - beamWidth + (int)(span * _phase);
			RectangleF beam = new RectangleF(lead, bar.Y, beamWidth, bar.Height);
			// Saving the state lets Restore drop the rounded clip before the status text and log
			// frame are drawn.
			GraphicsState state = g.Save();
			using (GraphicsPath clip = Theme.Round(bar, Theme.S(4))) { g.SetClip(clip); }
			// The gradient spans the beam, so its highlight moves with it. LinearGradientBrush throws
			// on a zero-width rectangle, so the width is floored at 2.
			using (LinearGradientBrush brush = new LinearGradientBrush(
				new Rectangle(lead, bar.Y, Math.Max(2, beamWidth), bar.Height), Theme.TealSoft, Theme.TealSoft, LinearGradientMode.Horizontal))
			{
				ColorBlend blend = new ColorBlend(3);
				blend.Colors = new Color[] { Theme.TealSoft, Theme.Accent, Theme.TealSoft };
				blend.Positions = new float[] { 0f, 0.5f, 1f };
				brush.InterpolationColors = blend;
				g.FillRectangle(brush, beam);
			}
			g.Restore(state);
		}

		Color statusColor = _failed ? Theme.Danger : Theme.Muted;
		Theme.Text(g, _status, Theme.Small, statusColor, new Rectangle(Theme.S(26), Theme.S(126), Theme.S(588), Theme.S(26)));
		Theme.Text(g, "运行日志", Theme.SmallBold, Theme.Faint, new Rectangle(Theme.S(26), Theme.S(148), Theme.S(200), Theme.S(16)));

		Rectangle logFrame = new Rectangle(Theme.S(26), Theme.S(166), Theme.S(588), Theme.S(198));
		Theme.StrokeRound(g, logFrame, Theme.S(7), Theme.Border);
	}
}
}
