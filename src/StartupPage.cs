/*
 * Shows the startup entries from StartupRepository in a filterable list and lets the user disable,
 * re-enable, delete, copy or locate one. Scan replaces _entries with a fresh repository read,
 * RefreshList filters them by the search text into _filtered and rebuilds the rows, and
 * UpdateSelection syncs the buttons, info pane and status line with the selected row. Typing in
 * the search box is debounced by a timer before RefreshList runs. Every action finds its target
 * through SingleSelected, which reads the StartupEntry stored in a row's Tag. After a successful
 * change the page rescans everything instead of patching the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>管理开机自启项：禁用 / 删除 / 打开位置。</summary>
    public class StartupPage : PageBase
    {
        /// <summary>
        /// RefreshList passes the literal "startup" to Host.UpdateNavCount rather than reading this
        /// property, so changing one leaves the other as it was.
        /// </summary>
        public override string NavKey { get { return "startup"; } }
        public override string PageTitle { get { return "启动项"; } }
        public override string PageSubtitle { get { return "管理开机自动运行的程序。禁用只是暂时停止运行，删除则会永久移除启动记录。"; } }

        private SearchBox _search;
        private FlatButton _refresh;
        private FlatButton _toggle;
        private FlatButton _delete;
        private FlatButton _open;
        private DataListView _list;
        private StartupInfoPane _info;
        private EmptyState _empty;
        /// <summary>
        /// One-shot 180 ms timer that is restarted on every search keystroke.
        /// </summary>
        private Timer _debounce;
        private ToolTip _tooltip;
        private ContextMenuStrip _menu;

        /// <summary>
        /// Full result of the last scan; _filtered is the subset currently shown, in the same
        /// order. Rows carry their entry in Tag, so neither list is indexed by row position.
        /// </summary>
        private List<StartupEntry> _entries = new List<StartupEntry>();
        private List<StartupEntry> _filtered = new List<StartupEntry>();

        public StartupPage(MainForm host) : base(host)
        {
            _search = new SearchBox();
            _search.Placeholder = "搜索启动项名称或命令";
            // Typing only restarts the debounce timer; filtering happens on its tick.
            _search.SearchTextChanged += delegate { Debounce(); };
            Controls.Add(_search);

            _refresh = new FlatButton();
            _refresh.Text = "刷新";
            _refresh.GlyphId = "refresh";
            _refresh.GlyphSize = 15;
            _refresh.Kind = ButtonKind.Secondary;
            _refresh.Click += delegate { Scan(true); };
            Controls.Add(_refresh);

            _toggle = new FlatButton();
            _toggle.Text = "禁用";
            _toggle.GlyphId = "power";
            _toggle.GlyphSize = 15;
            _toggle.Kind = ButtonKind.Secondary;
            // Starts disabled; the UpdateSelection call at the end of the constructor enables it
            // once a row is selected.
            _toggle.Enabled = false;
            _toggle.Click += delegate { ToggleSelected(); };
            Controls.Add(_toggle);

            _delete = new FlatButton();
            _delete.Text = "删除";
            _delete.GlyphId = "trash-small";
            _delete.GlyphSize = 15;
            _delete.Kind = ButtonKind.DangerGhost;
            _delete.Enabled = false;
            _delete.Click += delegate { DeleteSelected(); };
            Controls.Add(_delete);

            _open = new FlatButton();
            _open.Text = "打开位置";
            _open.GlyphId = "folder";
            _open.GlyphSize = 15;
            _open.Kind = ButtonKind.Ghost;
            _open.Enabled = false;
            _open.Click += delegate { OpenSelected(); };
            Controls.Add(_open);

            _tooltip = new ToolTip();
            _tooltip.SetToolTip(_toggle, "禁用不会删除程序，之后可以随时恢复。");

            _list = new DataListView();
            _list.SetRowHeight(Theme.S(32));
            _list.Columns.Add("名称", Theme.S(250));
            _list.Columns.Add("命令", Theme.S(420));
            _list.Columns.Add("来源", Theme.S(190));
            _list.Columns.Add("状态", Theme.S(76));
            _list.SelectedIndexChanged += delegate { UpdateSelection(); };
            _list.DoubleClick += delegate { ToggleSelected(); };
            // A right-click on an unselected row moves the selection to that row, so the context
            // menu acts on the row under the cursor. A right-click on a row that is already
            // selected keeps the current selection.
            _list.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    ListViewItem hit = _list.GetItemAt(e.X, e.Y);
                    if (hit != null && !hit.Selected)
                    {
                        _list.SelectedItems.Clear();
                        hit.Selected = true;
                        hit.Focused = true;
                    }
                }
            };
            Controls.Add(_list);

            // Placed over the list by LayoutControls and shows loading text until the first
            // RefreshList, which either hides it or switches it to the no-results text.
            _empty = new EmptyState();
            _empty.GlyphId = "power";
            _empty.Title = "正在读取启动项…";
            _empty.Subtitle = "读取注册表 Run 键与启动文件夹。";
            Controls.Add(_empty);

            _info = new StartupInfoPane();
            Controls.Add(_info);

            _menu = BuildMenu();
            _list.ContextMenuStrip = _menu;

            _debounce = new Timer();
            _debounce.Interval = 180;
            // The timer disables itself first so it fires once per burst of typing, then refilters
            // and keeps the selection.
            _debounce.Tick += delegate { _debounce.Enabled = false; RefreshList(true); };

            LayoutControls();
            // Sets the initial button state and status text before any entries exist.
            UpdateSelection();
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip menu = Ui.Menu();
            menu.Items.Add(Ui.Item("启用 / 禁用", delegate { ToggleSelected(); }));
            menu.Items.Add(Ui.Item("删除启动项", delegate { DeleteSelected(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Ui.Item("打开文件位置", delegate { OpenSelected(); }));
            // Does nothing when no row is selected.
            menu.Items.Add(Ui.Item("复制启动命令", delegate
            {
                StartupEntry entry = SingleSelected();
                if (entry != null) Ui.Copy(entry.Command);
            }));
            return menu;
        }

        public override void OnActivated()
        {
            // The first visit scans; later visits only refilter the cached entries and drop the
            // selection. Because the test is on the count, a scan that returned no entries is
            // repeated on every activation.
            if (_entries.Count == 0) Scan(false);
            else RefreshList(false);
        }

        public override void OnRefreshRequested()
        {
            Scan(true);
        }

        public override void FocusSearch()
        {
            _search.FocusInput();
        }

        private void Debounce()
        {
            // Turning the timer off and on restarts its interval. For keystrokes 100 ms apart,
            // only one refresh runs, 180 ms after the last key.
            _debounce.Enabled = false;
            _debounce.Enabled = true;
        }

        private void LayoutControls()
        {
            // Action buttons are right-aligned with 8-unit gaps. With Theme.S as identity and
            // Width 1000: _open at x=890, _delete at 1000-110-8-86=796, _toggle at 796-8-92=696.
            int top = Theme.S(70);
            _search.SetBounds(0, top, Theme.S(300), Theme.S(36));
            _refresh.SetBounds(Width - Theme.S(88), Theme.S(6), Theme.S(88), Theme.S(34));
            _open.SetBounds(Width - Theme.S(110), top + Theme.S(2), Theme.S(110), Theme.S(34));
            _delete.SetBounds(Width - Theme.S(110) - Theme.S(8) - Theme.S(86), top + Theme.S(2), Theme.S(86), Theme.S(34));
            _toggle.SetBounds(Width - Theme.S(110) - Theme.S(8) - Theme.S(86) - Theme.S(8) - Theme.S(92), top + Theme.S(2), Theme.S(92), Theme.S(34));

            int infoHeight = Theme.S(78);
            int listTop = Theme.S(118);
            // The info pane sits on the bottom 30, which hold the hint. The list is never shorter
            // than 80 units, even on a page too short to fit it above the info pane.
            int listBottom = Height - Theme.S(30) - infoHeight - Theme.S(10);
            _list.SetBounds(0, listTop, Width, Math.Max(Theme.S(80), listBottom - listTop));
            // The empty state takes the list's bounds and is brought to front so it covers the
            // list while visible.
            _empty.Bounds = _list.Bounds;
            _empty.BringToFront();
            _info.SetBounds(0, Height - Theme.S(30) - infoHeight, Width, infoHeight);
            _list.Columns[0].Width = Theme.S(250);
            // The command column takes whatever the fixed columns and scroll bar leave, but never
            // less than 240. With identity scaling, Width 1000 and a 17-pixel scroll bar:
            // 1000-516-17-4=463.
            _list.Columns[1].Width = Math.Max(Theme.S(240), Width - Theme.S(250 + 190 + 76) - SystemInformation.VerticalScrollBarWidth - Theme.S(4));
            _list.Columns[2].Width = Theme.S(190);
            _list.Columns[3].Width = Theme.S(76);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutControls();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Quality(g);
            DrawHeading(g);
            // The hint is drawn in the bottom 24 units, inside the 30-unit strip kept below the
            // info pane.
            Theme.Text(g, "提示：公用启动项需要管理员权限；禁用后的项目可在本页恢复。", Theme.Tiny, Theme.Faint,
                new Rectangle(0, Height - Theme.S(24), Width, Theme.S(16)), StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// If the repository throws, an error dialog is shown and the previous _entries stay. The
        /// cursor is reset and the list refreshed in both cases.
        /// </summary>
        private void Scan(bool keepSelection)
        {
            Cursor = Cursors.WaitCursor;
            SetStatus("正在读取启动项…", "扫描注册表与启动文件夹", Theme.Accent);
            try
            {
                _entries = StartupRepository.Scan();
            }
            catch (Exception ex)
            {
                AppDialog.Error(this, "读取失败", ex.Message);
            }
            Cursor = Cursors.Default;
            RefreshList(keepSelection);
            // Replaces the selection status that RefreshList just set through UpdateSelection with
            // the total entry count.
            SetStatus("就绪", "共 " + _entries.Count + " 个启动项", Theme.Accent);
        }

        private void RefreshList(bool keepSelection)
        {
            // Captures the Id of the first selected row before the rows are cleared. An empty
            // string means there is nothing to reselect.
            string keep = keepSelection && _list.SelectedItems.Count > 0
                ? ((StartupEntry)_list.SelectedItems[0].Tag).Id : "";
            // An empty query keeps every entry. Otherwise an entry matches when its name, command
            // or source label contains the query, ignoring case.
            string query = _search.Text.Trim();
            _filtered = _entries.Where(delegate(StartupEntry entry)
            {
                if (query.Length == 0) return true;
                return entry.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || entry.Command.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || entry.SourceLabel.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }).ToList();

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (StartupEntry entry in _filtered)
            {
                ListViewItem item = new ListViewItem(entry.Name);
                // The column shows the command shortened by Ui.Trim to 400; the tooltip carries
                // the full command plus its location.
                item.SubItems.Add(Ui.Trim(entry.Command, 400));
                item.SubItems.Add(entry.SourceLabel);
                item.SubItems.Add(entry.StatusText);
                item.Tag = entry;
                item.ToolTipText = entry.Command + Environment.NewLine + entry.Location;
                // Grey for disabled takes precedence over red for a missing target.
                if (!entry.Enabled) item.ForeColor = Theme.Faint;
                else if (entry.TargetMissing) item.ForeColor = Theme.Danger;
                _list.Items.Add(item);
                // Every row whose Id equals the remembered one is selected again.
                if (keepSelection && keep.Length > 0 && entry.Id == keep) item.Selected = true;
            }
            _list.EndUpdate();
            _list.FitLastColumn();

            bool empty = _filtered.Count == 0;
            _empty.Visible = empty;
            if (empty)
            {
                _empty.Title = "没有找到启动项";
                _empty.Subtitle = "系统当前没有匹配的自动运行项目。";
                _empty.SetBusy(false);
            }
            UpdateSelection();
            // The nav badge counts enabled entries among all scanned entries, not just the
            // filtered ones.
            Host.UpdateNavCount("startup", _entries.Count(delegate(StartupEntry entry) { return entry.Enabled; }));
        }

        /// <summary>
        /// An enabled entry shows "禁用" in secondary style, and a disabled one shows "启用" in primary
        /// style. With nothing selected, all three action buttons are disabled.
        /// </summary>
        private void UpdateSelection()
        {
            StartupEntry entry = SingleSelected();
            _toggle.Enabled = entry != null;
            _delete.Enabled = entry != null;
            _open.Enabled = entry != null;
            if (entry != null)
            {
                _toggle.Text = entry.Enabled ? "禁用" : "启用";
                _toggle.Kind = entry.Enabled ? ButtonKind.Secondary : ButtonKind.Primary;
            }
            else
            {
                _toggle.Text = "禁用";
                _toggle.Kind = ButtonKind.Secondary;
            }
            _info.SetEntry(entry);
            // Counts visible rows and all selected rows, even though actions use only the first
            // selected row.
            SetStatus("就绪", "共 " + _filtered.Count + " 项 · 已选 " + _list.SelectedItems.Count + " 项", Theme.Accent);
        }

        /// <summary>
        /// Returns the entry of the first selected row, even when several are selected. Returns
        /// null when nothing is selected or the Tag is not a StartupEntry.
        /// </summary>
        private StartupEntry SingleSelected()
        {
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as StartupEntry;
        }

        /// <summary>
        /// entry is the object from before the rescan, so entry.Enabled still holds the state
        /// before the toggle. An entry that was enabled therefore reports "已禁用". On failure the
        /// list is left as it was.
        /// </summary>
        private void ToggleSelected()
        {
            StartupEntry entry = SingleSelected();
            if (entry == null) return;
            string error;
            bool ok = entry.Enabled
                ? StartupRepository.Disable(entry, out error)
                : StartupRepository.Enable(entry, out error);
            if (!ok)
            {
                AppDialog.Error(this, entry.Enabled ? "禁用失败" : "启用失败", error);
                return;
            }
            // A full rescan clears the selection.
            Scan(false);
            SetStatus(entry.Enabled ? "已禁用启动项" : "已恢复启动项", entry.Name, Theme.Success);
        }

        private void DeleteSelected()
        {
            StartupEntry entry = SingleSelected();
            if (entry == null) return;
            // Cancelling the confirmation leaves everything unchanged.
            if (!AppDialog.ConfirmDanger(this, "删除启动项", "将从系统中永久删除启动项「" + entry.Name + "」。\r\n\r\n程序本身不会被卸载，但下次开机时不会再自动运行。", "确认删除")) return;
            string error;
            if (!StartupRepository.Delete(entry, out error))
            {
                AppDialog.Error(this, "删除失败", error);
                return;
            }
            Scan(false);
            SetStatus("已删除启动项", entry.Name, Theme.Success);
        }

        /// <summary>
        /// File entries open through Ui.OpenPath. For registry entries, regedit is only launched,
        /// so the key path and value name are shown in a dialog for the user to find by hand.
        /// </summary>
        private void OpenSelected()
        {
            StartupEntry entry = SingleSelected();
            if (entry == null) return;
            if (!entry.IsRegistry)
            {
                Ui.OpenPath(entry.FilePath);
                return;
            }
            // 注册表项：打开注册表编辑器，并提示启动项所在的键与值名称。
            try
            {
                System.Diagnostics.Process.Start("regedit.exe");
                AppDialog.Info(this, "注册表位置", "已打开注册表编辑器，请定位到：\r\n\r\n" + entry.Location + "\r\n\r\n值名称：" + entry.ValueName);
            }
            catch (Exception ex)
            {
                // Raised when regedit cannot be started; the location dialog is then not shown.
                AppDialog.Error(this, "无法打开注册表编辑器", ex.Message);
            }
        }
    }
}
