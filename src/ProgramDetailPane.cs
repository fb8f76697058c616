/*
 * Draws a rounded card describing one selected ProgramEntry, or a centred prompt when none is
 * selected, and hosts three FlatButton children whose clicks are re-raised as the pane's own
 * events with the pane as sender. SetSelection stores the entry and selection count, updates the
 * buttons' text, visibility and enabled state, positions them and invalidates, so OnPaint always
 * redraws from those stored fields. The buttons are anchored to the bottom edge by LayoutButtons,
 * which runs on every resize and every selection change. OnPaint stacks header, badges, divider
 * and label/value rows top-down, carrying a running y through DrawRow.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>
    /// Detail pane for the selected installed program — a rounded card holding an icon header,
    /// badges and a label/value table, with three flat action buttons at the bottom edge.
    /// </summary>
    public class ProgramDetailPane : Control
    {
        /// <summary>
        /// Null selects the empty-state drawing in OnPaint and disables every button.
        /// </summary>
        ProgramEntry _entry;
        /// <summary>
        /// A value above 1 switches the uninstall text and the badge to multi-selection wording and
        /// hides the folder and copy buttons.
        /// </summary>
        int _count;
        readonly FlatButton _uninstall;
        readonly FlatButton _folder;
        readonly FlatButton _copy;

        public ProgramEntry Entry { get { return _entry; } }

        /// <summary>Fired when the primary uninstall button is clicked.</summary>
        public event EventHandler UninstallClicked;

        /// <summary>Fired when the "安装目录" (open folder) button is clicked.</summary>
        public event EventHandler FolderClicked;

        /// <summary>Fired when the "卸载命令" (copy command) button is clicked.</summary>
        public event EventHandler CopyClicked;

        public ProgramDetailPane()
        {
            // ResizeRedraw is needed because card, rows and badges are laid out from Width and
            // Height, so any size change must repaint the whole surface.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;

            _uninstall = new FlatButton();
            _uninstall.Text = "卸载此软件";
            _uninstall.GlyphId = "uninstall";
            _uninstall.Kind = ButtonKind.Primary;
            // The null check skips raising the event when no handler is attached.
            _uninstall.Click += delegate { if (UninstallClicked != null) UninstallClicked(this, EventArgs.Empty); };
            Controls.Add(_uninstall);

            _folder = new FlatButton();
            _folder.Text = "安装目录";
            _folder.GlyphId = "folder";
            _folder.GlyphSize = 15;
            _folder.Kind = ButtonKind.Secondary;
            _folder.Click += delegate { if (FolderClicked != null) FolderClicked(this, EventArgs.Empty); };
            Controls.Add(_folder);

            _copy = new FlatButton();
            _copy.Text = "卸载命令";
            _copy.GlyphId = "copy";
            _copy.GlyphSize = 15;
            _copy.Kind = ButtonKind.Secondary;
            _copy.Click += delegate { if (CopyClicked != null) CopyClicked(this, EventArgs.Empty); };
            Controls.Add(_copy);
        }

        /// <summary>Shows the given selection. <paramref name="count"/> is the number of programs currently selected.</summary>
        public void SetSelection(ProgramEntry entry, int count)
        {
            _entry = entry;
            _count = count;
            bool has = (entry != null);
            // CanUninstall is false when the entry has no effective uninstall command or is marked
            // NoRemove, so such entries keep the button disabled.
            bool canUninstall = has && entry.CanUninstall;
            _uninstall.Enabled = canUninstall;
            // With count 3 the text becomes "卸载所选 3 个"; a count of 0 or 1 restores the single-item
            // label.
            _uninstall.Text = count > 1 ? "卸载所选 " + count + " 个" : "卸载此软件";
            // Counts of 0 and 1 keep these two buttons visible; with no entry they stay visible
            // but disabled through has.
            _folder.Visible = (count <= 1);
            _copy.Visible = (count <= 1);
            // The copy button needs only an entry, while the folder button also needs a non-empty
            // InstallLocation.
            _folder.Enabled = has && !string.IsNullOrEmpty(entry.InstallLocation);
            _copy.Enabled = has;
            // Buttons are repositioned before Invalidate so the repaint and the child controls
            // agree on the current size.
            LayoutButtons();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int pad = Theme.S(16);
            int innerW = Width - pad * 2;
            // Below the minimum width the buttons keep whatever bounds they last had.
            if (innerW < Theme.S(60)) return; // pane too narrow
            _uninstall.SetBounds(pad, Height - Theme.S(104), innerW, Theme.S(38));
            // The two secondary buttons share the row with a S(10) gap; integer division can leave
            // one spare pixel, e.g. innerW 269 and gap 10 give half 129, filling 268.
            int half = (innerW - Theme.S(10)) / 2;
            _folder.SetBounds(pad, Height - Theme.S(56), half, Theme.S(34));
            _copy.SetBounds(pad + half + Theme.S(10), Height - Theme.S(56), half, Theme.S(34));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Clearing with the parent's colour makes the corners outside the rounded card blend
            // into the surrounding surface.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);

            // ---- main card background ----
            Rectangle card = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            Theme.FillRound(g, card, Theme.S(10), Theme.Card);
            Theme.StrokeRound(g, card, Theme.S(10), Theme.Border, 1f);

            int pad = Theme.S(16);

            // The empty state returns early, so no header, rows or warning box are drawn without
            // an entry.
            if (_entry == null)
            {
                // ---- empty state ----
                int iconD = Theme.S(62);
                // The circle is centred horizontally by subtracting half its diameter from the
                // pane's midpoint.
                RectangleF iconRect = new RectangleF(Width / 2f - iconD / 2f, Theme.S(64), iconD, iconD);
                Theme.FillRound(g, iconRect, iconD / 2f, Theme.TealSoft);
                Glyph.Draw(g, "box",
                    new RectangleF(iconRect.X + Theme.S(18), iconRect.Y + Theme.S(18), Theme.S(26), Theme.S(26)),
                    Theme.Accent, Theme.SF(1.8f));
                Theme.Text(g, "未选择软件", Theme.F(11f, FontStyle.Bold), Theme.Ink,
                    new Rectangle(pad, (int)iconRect.Bottom + Theme.S(16), Width - pad * 2, Theme.S(24)),
                    StringAlignment.Center, StringAlignment.Center);
                Theme.Wrap(g, "在左侧列表中选择一个软件，查看版本、发行商、安装位置等详细信息。",
                    Theme.Small, Theme.Faint,
                    new Rectangle(pad + Theme.S(8), (int)iconRect.Bottom + Theme.S(44),
                        Width - pad * 2 - Theme.S(16), Theme.S(60)));
                return;
            }

            // ---- header: 44x44 icon + Name + "Version · Publisher" ----
            int iconSize = Theme.S(44);
            RectangleF headIcon = new RectangleF(pad, pad, iconSize, iconSize);
            Bitmap icon = _entry.Icon;
            // ProgramScanner fills Icon with a fallback when it loads icons, but entries scanned
            // without icons keep null and take the drawn box glyph.
            if (icon != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(icon, headIcon);
            }
            else
            {
                Theme.FillRound(g, headIcon, Theme.S(10), Theme.TealSoft);
                Glyph.Draw(g, "box",
                    new RectangleF(headIcon.X + Theme.S(10), headIcon.Y + Theme.S(10), Theme.S(24), Theme.S(24)),
                    Theme.Accent, Theme.SF(1.7f));
            }
            int textX = pad + iconSize + Theme.S(12);
            Theme.Wrap(g, _entry.Name, Theme.F(11f, FontStyle.Bold), Theme.Ink,
                new Rectangle(textX, pad - Theme.S(1), Width - textX - pad, Theme.S(44)));
            // Version and Publisher are read without null checks and rely on ProgramEntry starting
            // them as empty strings; "1.2" and "Acme" give "版本 1.2 · Acme", and a missing version
            // leaves just the publisher.
            string meta = "";
            if (_entry.Version.Length > 0) meta = "版本 " + _entry.Version;
            if (_entry.Publisher.Length > 0) meta += (meta.Length > 0 ? " · " : "") + _entry.Publisher;
            Theme.Text(g, meta, Theme.Small, Theme.Muted,
                new Rectangle(textX, pad + Theme.S(44), Width - textX - pad, Theme.S(20)),
                StringAlignment.Near, StringAlignment.Center);

            // ---- architecture / system / status badges ----
            int badgeY = pad + Theme.S(68);
            int bx = pad;
            // When several programs are selected a count badge replaces the architecture and
            // status badges; bx moves right by each badge's width plus a gap.
            if (_count > 1)
            {
                string text = "已选择 " + _count + " 项";
                Ui.DrawBadge(g, text, new Point(bx, badgeY), Theme.TealSoft, Theme.Teal, Theme.S(6));
                bx += Ui.BadgeWidth(text, Theme.S(6)) + Theme.S(6);
            }
            else
            {
                Ui.DrawBadge(g, _entry.ArchitectureText, new Point(bx, badgeY), Theme.TealSoft, Theme.Teal, Theme.S(6));
                bx += Ui.BadgeWidth(_entry.ArchitectureText, Theme.S(6)) + Theme.S(6);
                // Only the first matching status badge is drawn, in the order system component,
                // update, hidden, no uninstaller, then uninstallable.
                if (_entry.SystemComponent) Ui.DrawBadge(g, "系统组件", new Point(bx, badgeY), Theme.WarnSoft, Theme.Warn, Theme.S(6));
                else if (_entry.IsUpdate) Ui.DrawBadge(g, "系统更新", new Point(bx, badgeY), Theme.WarnSoft, Theme.Warn, Theme.S(6));
                else if (_entry.IsHidden) Ui.DrawBadge(g, "隐藏条目", new Point(bx, badgeY), Theme.BgDeep, Theme.Muted, Theme.S(6));
                else if (!_entry.CanUninstall) Ui.DrawBadge(g, "无卸载程序", new Point(bx, badgeY), Theme.DangerSoft, Theme.Danger, Theme.S(6));
                else Ui.DrawBadge(g, "可卸载", new Point(bx, badgeY), Theme.SuccessSoft, Theme.Success, Theme.S(6));
            }

            // ---- divider ----
            int dividerY = badgeY + Theme.S(32);
            using (Pen divider = new Pen(Theme.Border))
                g.DrawLine(divider, pad, dividerY, Width - pad, dividerY);

            // ---- label / value rows ----
            int rowY = dividerY + Theme.S(12);
            int rowH = Theme.S(22);
            // Each DrawRow call advances rowY by rowH, so the call order sets the vertical order
            // of the rows.
            DrawRow(g, "发行商", Empty(_entry.Publisher), ref rowY, rowH);
            DrawRow(g, "版本", Empty(_entry.Version), ref rowY, rowH);
            DrawRow(g, "安装日期", Theme.DateText(_entry.InstallDate), ref rowY, rowH);
            DrawRow(g, "占用空间", _entry.SizeText, ref rowY, rowH);
            // multi-line rows
            Theme.Text(g, "安装位置", Theme.Small, Theme.Faint, new Rectangle(pad, rowY, Theme.S(60), Theme.S(18)),
                StringAlignment.Near, StringAlignment.Center);
            // The install path may wrap into a taller box, so rowY is advanced by a fixed S(42)
            // here instead of through DrawRow.
            string loc = Empty(_entry.InstallLocation);
            Theme.Wrap(g, loc, Theme.Small, Theme.Muted,
                new Rectangle(pad + Theme.S(66), rowY - Theme.S(2), Width - pad * 2 - Theme.S(66), Theme.S(38)));
            rowY += Theme.S(42);
            // Without an uninstall command the row says so; otherwise it reports silent support
            // according to whether QuietUninstallString is non-empty.
            DrawRow(g, "卸载方式", !_entry.CanUninstall ? "未提供卸载程序"
                : (string.IsNullOrEmpty(_entry.QuietUninstallString) ? "交互式卸载" : "支持静默卸载"), ref rowY, rowH);
            Theme.Text(g, "卸载命令", Theme.Small, Theme.Faint, new Rectangle(pad, rowY, Theme.S(60), Theme.S(18)),
                StringAlignment.Near, StringAlignment.Center);
            // UninstallDisplay shows a placeholder text when no effective command exists, so this
            // cell is never blank.
            Theme.Wrap(g, _entry.UninstallDisplay, Theme.Tiny, Theme.Faint,
                new Rectangle(pad + Theme.S(66), rowY - Theme.S(2), Width - pad * 2 - Theme.S(66), Theme.S(48)));

            // ---- system item warning ----
            if (_entry.IsSystemItem)
            {
                // The box spans Height-S(142) to Height-S(112), just above the uninstall button at
                // Height-S(104); IsSystemItem is also true for hidden entries.
                Rectangle warnBox = new Rectangle(pad, Height - Theme.S(142), Width - pad * 2, Theme.S(30));
                Theme.FillRound(g, warnBox, Theme.S(6), Theme.WarnSoft);
                Theme.Wrap(g, "系统组件 / 更新项不建议卸载，可能影响系统功能。", Theme.Tiny, Theme.Warn,
                    new Rectangle(warnBox.X + Theme.S(8), warnBox.Y + Theme.S(4), warnBox.Width - Theme.S(16), warnBox.Height - Theme.S(8)));
            }
        }

        /// <summary>
        /// Missing values render as an em dash so empty rows stay visually aligned.
        /// </summary>
        private static string Empty(string text)
        {
            return string.IsNullOrEmpty(text) ? "—" : text;
        }

        /// <summary>
        /// The label column is S(60) wide and values start at pad+S(66); y is passed by ref so
        /// consecutive rows stack without overlap.
        /// </summary>
        private void DrawRow(Graphics g, string label, string value, ref int y, int height)
        {
            int pad = Theme.S(16);
            Theme.Text(g, label, Theme.Small, Theme.Faint, new Rectangle(pad, y, Theme.S(60), height),
                StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, value, Theme.Small, Theme.Ink, new Rectangle(pad + Theme.S(66), y, Width - pad * 2 - Theme.S(66), height),
                StringAlignment.Near, StringAlignment.Center);
            y += height;
        }
    }
}
