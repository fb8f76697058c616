/*
 * Draws a card-style detail view for one PluginEntry. With no entry it shows a vertically centered
 * hint; otherwise it shows an icon, the name, a colored risk badge, the kind and source, the
 * location path, the permissions or detail text, and a kind-specific advice line. SetEntry only
 * stores the entry and invalidates the control, so all drawing happens in OnPaint from that single
 * field. The control paints itself with double buffering, and ResizeRedraw repaints it on every
 * size change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>Side panel showing full path, permissions and a clear expiry notice.</summary>
    public class PluginInfoPane : Control
    {
        /// <summary>
        /// Entry currently shown; null means nothing is selected, and OnPaint then draws only the
        /// hint text.
        /// </summary>
        private PluginEntry _entry;

        public PluginInfoPane()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        public void SetEntry(PluginEntry entry)
        {
            _entry = entry;
            Invalidate();
        }

        /// <summary>
        /// Maps a risk label to its text color: the high-risk label gets Danger, three labels get
        /// Warn, and any other label, including the regular one and null, falls back to Success.
        /// The labels are the exact strings that PluginScanner assigns to Risk.
        /// </summary>
        private static Color RiskColor(string risk)
        {
            switch (risk)
            {
                case "高风险": return Theme.Danger;
                case "权限较多": return Theme.Warn;
                case "来源未知": return Theme.Warn;
                case "待确认": return Theme.Warn;
                default: return Theme.Success;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Clearing to the parent's background first fills the corners outside the rounded
            // card, which would otherwise keep old pixels.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            // Width and Height are clamped to at least 1, so a collapsed control still gives a
            // usable rectangle for the rounded fill and stroke.
            Rectangle b = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            Theme.FillRound(g, b, Theme.S(10), Theme.Card);
            Theme.StrokeRound(g, b, Theme.S(10), Theme.Border, 1f);

            int pad = Theme.S(14);
            if (_entry == null)
            {
                Theme.Text(g, "选择一个插件或可疑软件，查看来源、权限与处理建议。", Theme.Small, Theme.Faint,
                    new Rectangle(pad, 0, Width - pad * 2, Height), StringAlignment.Near, StringAlignment.Center);
                return;
            }

            int iconSize = Theme.S(36);
            // The icon is centered vertically, then shifted up by S(12) so it sits beside the name
            // and badge rows instead of the full height.
            RectangleF iconRect = new RectangleF(pad, (Height - iconSize) / 2f - Theme.S(12), iconSize, iconSize);
            Theme.FillRound(g, iconRect, Theme.S(9), _entry.IsHighRisk ? Theme.DangerSoft : Theme.TealSoft);
            Glyph.Draw(g, _entry.Kind == PluginKind.SuspiciousProgram ? "box" : "plug", new RectangleF(iconRect.X + Theme.S(8), iconRect.Y + Theme.S(8), Theme.S(20), Theme.S(20)),
                _entry.IsHighRisk ? Theme.Danger : Theme.Accent, Theme.SF(1.7f));

            int left = pad + iconSize + Theme.S(12);
            Theme.Text(g, _entry.Name, Theme.BodyBold, Theme.Ink, new Rectangle(left, Theme.S(8), Theme.S(400), Theme.S(22)), StringAlignment.Near, StringAlignment.Center);
            // The badge background follows IsHighRisk first; after that, the regular label gets
            // the soft success color and every other label the soft warning color. The badge text
            // color comes from RiskColor.
            Ui.DrawBadge(g, _entry.Risk, new Point(left, Theme.S(32)), _entry.IsHighRisk ? Theme.DangerSoft : (_entry.Risk == "常规" ? Theme.SuccessSoft : Theme.WarnSoft), RiskColor(_entry.Risk), Theme.S(6));
            // Starts S(72) to the right of the badge origin, so the kind and source share the
            // badge's row.
            Theme.Text(g, _entry.KindText + " · " + _entry.Source, Theme.Small, Theme.Muted, new Rectangle(left + Theme.S(72), Theme.S(29), Width - left - Theme.S(90), Theme.S(20)), StringAlignment.Near, StringAlignment.Center);

            Theme.TextPath(g, _entry.Location, Theme.Small, Theme.Faint, new Rectangle(left, Theme.S(54), Width - left - pad, Theme.S(20)), StringAlignment.Near);
            // Uses the permission list when there is one; otherwise it falls back to Detail, which
            // holds the flag reason for suspicious programs and the CLSID and module path for
            // BHOs.
            string perm = _entry.Permissions.Length > 0 ? "权限：" + _entry.Permissions : _entry.Detail;
            Theme.Wrap(g, perm, Theme.Tiny, Theme.Muted, new Rectangle(pad, Theme.S(74), Width - pad * 2, Theme.S(22)));
            // Anchored to the bottom edge, so the advice stays in place when the pane grows
            // taller.
            Theme.Text(g, "建议：" + (_entry.Kind == PluginKind.SuspiciousProgram ? "确认来源后再卸载；可直接转到软件卸载页处理。" : "来源不明的插件优先移除；保留前请确认其用途。"),
                Theme.Tiny, Theme.Faint, new Rectangle(pad, Height - Theme.S(18), Width - pad * 2, Theme.S(14)), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
