/*
 * Builds a page that lists browser add-ons and suspicious programs, lets the user filter and
 * search them, and removes or opens the selected one. Scan fills _entries from PluginScanner.
 * RefreshList narrows _entries into _filtered by the kind filter and the search text, then
 * rebuilds the rows. UpdateSelection syncs the buttons, info pane and status with the first
 * selected row. The search box, filter, scan button, context menu and the program repository's
 * Changed event all lead into these methods, and the delete and open actions read the entry stored
 * in each row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>
    /// 插件清理：浏览器扩展、BHO、工具栏，以及可疑小软件。
    /// </summary>
    public class PluginsPage : PageBase
    {
        /// <summary>
        /// Shared program list; its load state decides whether Scan passes installed programs to
        /// the scanner, and its Changed event triggers a rescan.
        /// </summary>
        private readonly ProgramRepository _programs;
        private SearchBox _search;
        private ComboBox _filter;
        private FlatButton _refresh;
        private FlatButton _openButton;
        private FlatButton _deleteButton;
        private DataListView _list;
        private PluginInfoPane _info;
        private EmptyState _empty;
        private System.Windows.Forms.Timer _debounce;
        private ToolTip _tooltip;
        private ContextMenuStrip _menu;
        /// <summary>
        /// _entries holds the last successful scan, and _filtered is the subset currently shown, in
        /// the same order as the list rows.
        /// </summary>
        private List<PluginEntry> _entries = new List<PluginEntry>();
        private List<PluginEntry> _filtered = new List<PluginEntry>();
        /// <summary>
        /// Set from the combo box index; RefreshList matches it against each entry's kind, and
        /// "all" lets every kind through.
        /// </summary>
        private string _filterKey = "all";
        /// <summary>
        /// Set while Scan runs, so a nested call returns at once instead of scanning again.
        /// </summary>
        private bool _scanning;

        public override string NavKey { get { return "plugins"; } }
        public override string PageTitle { get { return "插件清理"; } }
        public override string PageSubtitle { get { return "检查浏览器扩展、浏览器辅助对象（BHO）、IE 工具栏，以及缺少发行商信息的小软件。"; } }

        public PluginsPage(MainForm host, ProgramRepository programs) : base(host)
        {
            _programs = programs;

            _search = new SearchBox();
            _search.Placeholder = "搜索插件名称、浏览器或路径";
            _search.SearchTextChanged += (s, e) => Debounce();
            Controls.Add(_search);

            _filter = new ComboBox();
            _filter.DropDownStyle = ComboBoxStyle.DropDownList;
            _filter.FlatStyle = FlatStyle.Flat;
            _filter.Font = Theme.Body;
            _filter.BackColor = Theme.Card;
            _filter.ForeColor = Theme.Ink;
            // The item order must match the switch below: indexes 1 to 4 map to extension, bho,
            // toolbar and program, and any other index maps to all.
            _filter.Items.AddRange(new object[] { "全部项目", "浏览器扩展", "浏览器插件 BHO", "IE 工具栏", "可疑小软件" });
            _filter.SelectedIndex = 0;
            _filter.SelectedIndexChanged += (s, e) =>
            {
                switch (_filter.SelectedIndex)
                {
                    case 1: _filterKey = "extension"; break;
                    case 2: _filterKey = "bho"; break;
                    case 3: _filterKey = "toolbar"; break;
                    case 4: _filterKey = "program"; break;
                    default: _filterKey = "all"; break;
                }
                RefreshList(true);
            };
            Controls.Add(_filter);

            _refresh = new FlatButton();
            _refresh.Text = "扫描";
            _refresh.GlyphId = "refresh";
            _refresh.GlyphSize = 15;
            _refresh.Kind = ButtonKind.Secondary;
            _refresh.Click += (s, e) => Scan(true);
            Controls.Add(_refresh);

            _openButton = new FlatButton();
            _openButton.Text = "打开位置";
            _openButton.GlyphId = "folder";
            _openButton.GlyphSize = 15;
            _openButton.Kind = ButtonKind.Ghost;
            _openButton.Enabled = false;
            _openButton.Click += (s, e) => OpenSelected();
            Controls.Add(_openButton);

            _deleteButton = new FlatButton();
            _deleteButton.Text = "删除插件";
            _deleteButton.GlyphId = "trash-small";
            _deleteButton.Kind = ButtonKind.Danger;
            _deleteButton.Enabled = false;
            _deleteButton.Click += (s, e) => DeleteSelected();
            Controls.Add(_deleteButton);

            _tooltip = new ToolTip();
            _tooltip.SetToolTip(_deleteButton, "删除浏览器扩展前请先关闭浏览器。");

            _list = new DataListView();
            _list.SetRowHeight(Theme.S(32));
            _list.Columns.Add("名称", Theme.S(250));
            _list.Columns.Add("类型", Theme.S(110));
            _list.Columns.Add("风险", Theme.S(84));
            _list.Columns.Add("来源", Theme.S(190));
            _list.Columns.Add("位置", Theme.S(360));
            _list.SelectedIndexChanged += (s, e) => UpdateSelection();
            _list.DoubleClick += (s, e) => OpenSelected();
            // Right-clicking an unselected row makes it the only selection, so the context menu
            // acts on the row under the cursor; right-clicking inside the current selection leaves
            // that selection unchanged.
            _list.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    var hit = _list.GetItemAt(e.X, e.Y);
                    if (hit != null && !hit.Selected) { _list.SelectedItems.Clear(); hit.Selected = true; hit.Focused = true; }
                }
            };
            Controls.Add(_list);

            _empty = new EmptyState();
            _empty.GlyphId = "plug";
            _empty.Title = "正在扫描插件…";
            _empty.Subtitle = "读取浏览器扩展、BHO、IE 工具栏与可疑小软件。";
            Controls.Add(_empty);

            _info = new PluginInfoPane();
            Controls.Add(_info);

            _menu = BuildMenu();
            _list.ContextMenuStrip = _menu;

            _debounce = new System.Windows.Forms.Timer();
            _debounce.Interval = 180;
            // The tick disables the timer first, so each burst of typing causes only one refresh.
            _debounce.Tick += (s, e) => { _debounce.Enabled = false; RefreshList(true); };

            // Rescans only while the page is visible; a hidden page catches up through
            // OnActivated.
            _programs.Changed += (s, e) => { if (Visible) Scan(false); };

            // Runs the first layout and a selection update with nothing selected, which leaves the
            // delete and open buttons disabled.
            LayoutControls();
            UpdateSelection();
        }

        public override void OnActivated() { Scan(false); }

        public override void OnRefreshRequested() { Scan(true); }
        public override void FocusSearch() { _search.FocusInput(); }

        private ContextMenuStrip BuildMenu()
        {
            var menu = Ui.Menu();
            menu.Items.Add(Ui.Item("删除插件", (s, e) => DeleteSelected()));
            menu.Items.Add(Ui.Item("打开位置", (s, e) => OpenSelected()));
            menu.Items.Add(Ui.Item("在软件卸载中查看", (s, e) =>
            {
                // Only entries linked to an installed program can be shown on the uninstall page;
                // for other entries this item does nothing.
                var entry = SingleSelected();
                if (entry != null && entry.Program != null) Host.ShowProgramInUninstall(entry.Program.Name);
            }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Ui.Item("复制插件信息", (s, e) =>
            {
                var entry = SingleSelected();
                // Copies the name, kind and risk, source and location on separate lines, and adds
                // a permissions line only when the entry has permissions.
                if (entry != null) Ui.Copy(entry.Name + Environment.NewLine + entry.KindText + " · " + entry.Risk + Environment.NewLine + entry.Source + Environment.NewLine + entry.Location +
                    (entry.Permissions.Length > 0 ? Environment.NewLine + "权限：" + entry.Permissions : ""));
            }));
            return menu;
        }

        /// <summary>
        /// Turning the timer off and on restarts its 180 ms interval, so the refresh runs 180 ms
        /// after the last keystroke.
        /// </summary>
        private void Debounce() { _debounce.Enabled = false; _debounce.Enabled = true; }

        private void LayoutControls()
        {
            // Controls sit at fixed scaled offsets from the page edges. At scale 1 on a 1000 by
            // 600 page, the list spans y 118 to 460 and the info pane fills y 470 to 570, above
            // the hint line.
            int y = Theme.S(70);
            _search.SetBounds(0, y, Theme.S(300), Theme.S(36));
            _filter.SetBounds(Theme.S(312), y + Theme.S(8), Theme.S(160), Theme.S(26));
            _refresh.SetBounds(Width - Theme.S(88), Theme.S(6), Theme.S(88), Theme.S(34));
            _openButton.SetBounds(Width - Theme.S(88) - Theme.S(10) - Theme.S(104), Theme.S(6), Theme.S(104), Theme.S(34));
            _deleteButton.SetBounds(Width - Theme.S(124), y, Theme.S(124), Theme.S(36));

            int summaryH = Theme.S(100);
            int listTop = Theme.S(118);
            // The summary pane sits on the bottom 30, which hold the hint. The list keeps at least
            // S(80) height even when the page is too short for the summary pane.
            int listBottom = Height - Theme.S(30) - summaryH - Theme.S(10);
            _list.SetBounds(0, listTop, Width, Math.Max(Theme.S(80), listBottom - listTop));
            // The empty-state panel covers exactly the list area and is brought to the front, so
            // it hides the list whenever it is visible.
            _empty.Bounds = _list.Bounds;
            _empty.BringToFront();
            _info.SetBounds(0, Height - Theme.S(30) - summaryH, Width, summaryH);

            _list.Columns[0].Width = Theme.S(250);
            _list.Columns[1].Width = Theme.S(110);
            _list.Columns[2].Width = Theme.S(84);
            _list.Columns[3].Width = Theme.S(190);
            // The other four columns add up to S(634). The last column takes the rest minus the
            // scroll bar and a margin, for example 1000 - 634 - 17 - 8 = 341 at scale 1, but never
            // less than S(200).
            _list.Columns[4].Width = Math.Max(Theme.S(200), Width - Theme.S(634) - SystemInformation.VerticalScrollBarWidth - Theme.S(8));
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
            Theme.Text(g, "提示：浏览器扩展需先关闭浏览器再删除；BHO 与工具栏只移除加载项，不删除程序文件。可疑小软件请转到软件卸载页确认。",
                Theme.Tiny, Theme.Faint, new Rectangle(0, Height - Theme.S(24), Width, Theme.S(16)), StringAlignment.Near, StringAlignment.Center);
        }

        // ---------- 扫描 ----------

        private void Scan(bool keepSelection)
        {
            // Returns at once if a scan is already in progress.
            if (_scanning) return;
            _scanning = true;
            Cursor = Cursors.WaitCursor;
            SetStatus("正在扫描插件…", "读取浏览器扩展与注册表", Theme.Accent);

            List<PluginEntry> results = null;
            string error = null;
            // The scan is a direct call on the calling thread; the program list is passed only
            // once the repository has loaded, and null is passed before that.
            try { results = PluginScanner.Scan(_programs.IsLoaded ? _programs.All : null); }
            catch (Exception ex) { error = ex.Message; }

            Cursor = Cursors.Default;
            _scanning = false;
            // On failure results stays null and the previous entries are kept, so the list still
            // shows the last good scan.
            if (results != null) _entries = results;
            RefreshList(keepSelection);
            // The navigation count uses all entries, not just the filtered ones.
            Host.UpdateNavCount("plugins", _entries.Count);
            // This status is written after RefreshList because RefreshList, through
            // UpdateSelection, sets its own ready status first.
            if (error != null) SetStatus("扫描失败", error, Theme.Danger);
            else SetStatus("就绪", "共 " + _filtered.Count + " 项", Theme.Accent);
        }

        private void RefreshList(bool keepSelection)
        {
            // Remembers the first selected row by its composite key, so the row can be reselected
            // after the rows are rebuilt.
            string keep = keepSelection && _list.SelectedItems.Count > 0 ? PluginKey((PluginEntry)_list.SelectedItems[0].Tag) : "";
            string search = _search.Text.Trim();
            // An entry passes if its kind matches the filter key and, when search text is present,
            // that text occurs case-insensitively in its name, source, location or publisher.
            _filtered = _entries.Where(entry =>
            {
                switch (_filterKey)
                {
                    case "extension": if (entry.Kind != PluginKind.BrowserExtension) return false; break;
                    case "bho": if (entry.Kind != PluginKind.Bho) return false; break;
                    case "toolbar": if (entry.Kind != PluginKind.Toolbar) return false; break;
                    case "program": if (entry.Kind != PluginKind.SuspiciousProgram) return false; break;
                }
                if (search.Length == 0) return true;
                return entry.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || entry.Source.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || entry.Location.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || entry.Publisher.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }).ToList();

            // BeginUpdate and EndUpdate stop the list from redrawing for each row added.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (PluginEntry entry in _filtered)
            {
                var item = new ListViewItem(entry.Name);
                item.SubItems.Add(entry.KindText);
                item.SubItems.Add(entry.Risk);
                item.SubItems.Add(entry.Source);
                item.SubItems.Add(Ui.Trim(entry.Location, 300));
                // The entry itself is kept in Tag; SingleSelected and every action read it back
                // from there rather than from the cell texts.
                item.Tag = entry;
                item.ToolTipText = entry.Name + Environment.NewLine + entry.KindText + Environment.NewLine + entry.Detail;
                // High-risk entries get the danger color; otherwise the two uncertain risk labels
                // get the warning color.
                if (entry.IsHighRisk) item.ForeColor = Theme.Danger;
                else if (entry.Risk == "待确认" || entry.Risk == "来源未知") item.ForeColor = Theme.Warn;
                _list.Items.Add(item);
                // Every row whose key equals the remembered key is reselected.
                if (keep.Length > 0 && PluginKey(entry) == keep) item.Selected = true;
            }
            _list.EndUpdate();
            _list.FitLastColumn();

            bool showEmpty = _filtered.Count == 0;
            _empty.Visible = showEmpty;
            if (showEmpty)
            {
                // Replaces the scanning text set in the constructor once a refresh finds nothing
                // to show.
                _empty.Title = "没有发现需要处理的插件";
                _empty.Subtitle = "没有检测到浏览器扩展、BHO 或可疑小软件。";
                _empty.SetBusy(false);
            }
            UpdateSelection();
        }

        private static string PluginKey(PluginEntry entry)
        {
            // Joins kind, name, location, registry subkey and value name with | separators, so
            // entries that share a name but differ in location or registry value keep distinct
            // keys.
            return entry.Kind + "|" + entry.Name + "|" + entry.Location + "|" + entry.SubKey + "|" + entry.ValueName;
        }

        private PluginEntry SingleSelected()
        {
            if (_list.SelectedItems.Count == 0) return null;
            // Only the first selected row counts; the result is null when nothing is selected or
            // the row's Tag is not a PluginEntry.
            return _list.SelectedItems[0].Tag as PluginEntry;
        }

        private void UpdateSelection()
        {
            PluginEntry entry = SingleSelected();
            _deleteButton.Enabled = entry != null;
            // Opening needs a non-empty location, while deleting only needs a selection.
            _openButton.Enabled = entry != null && !string.IsNullOrEmpty(entry.Location);

            if (entry == null)
            {
                _deleteButton.Text = "删除插件";
                _deleteButton.Kind = ButtonKind.Danger;
            }
            else if (entry.Kind == PluginKind.SuspiciousProgram)
            {
                _deleteButton.Text = "去卸载";
                _deleteButton.Kind = ButtonKind.Primary;
            }
            else
            {
                _deleteButton.Text = "删除插件";
                _deleteButton.Kind = ButtonKind.Danger;
            }

            _info.SetEntry(entry);
            SetStatus("就绪", "共 " + _filtered.Count + " 项 · 已选 " + _list.SelectedItems.Count + " 项", Theme.Accent);
        }

        // ---------- 操作 ----------

        private void DeleteSelected()
        {
            PluginEntry entry = SingleSelected();
            if (entry == null) { AppDialog.Info(this, "请选择项目", "请先在列表中选择要处理的插件。"); return; }
            // Suspicious programs are handed to the uninstall page instead of being deleted;
            // without a linked program nothing happens.
            if (entry.Kind == PluginKind.SuspiciousProgram)
            {
                if (entry.Program != null) Host.ShowProgramInUninstall(entry.Program.Name);
                return;
            }
            string message;
            // Browser extensions get the file-deletion warning about closing the browser first;
            // BHOs and toolbars fall to the registry-only message.
            switch (entry.Kind)
            {
                case PluginKind.BrowserExtension:
                    message = "将删除浏览器扩展「" + entry.Name + "」的文件。\r\n\r\n请先关闭对应的浏览器，否则删除可能失败或扩展被自动恢复。\r\n删除后可在浏览器扩展商店重新安装。";
                    break;
                default:
                    message = "将移除「" + entry.Name + "」这个浏览器加载项。\r\n\r\n只会删除注册表中的加载项记录，不会删除程序文件。\r\n建议关闭浏览器后再操作。";
                    break;
            }
            // Nothing is deleted unless the user confirms the danger dialog.
            if (!AppDialog.ConfirmDanger(this, "删除插件", message, "确认删除")) return;

            string error;
            if (PluginScanner.Delete(entry, out error))
            {
                // The deleted entry is gone after the rescan, so no selection is kept. The rescan
                // ends with its own ready status, so the success status is set after it.
                Scan(false);
                SetStatus("已删除插件", entry.Name, Theme.Success);
            }
            else
            {
                // On failure the entry stays listed, and the error text from PluginScanner.Delete
                // is shown with a hint to close the browser.
                AppDialog.Error(this, "删除失败", error + "\r\n\r\n如果是浏览器占用导致，请关闭浏览器后重试。\r\n也可以点击「打开位置」手动处理。");
            }
        }

        private void OpenSelected()
        {
            PluginEntry entry = SingleSelected();
            if (entry == null) return;
            try
            {
                // A BHO whose location is an existing file is opened directly; other registry
                // items, and BHOs without such a file, open the registry editor with a hint.
                if (entry.IsRegistryItem)
                {
                    // BHO 有对应 DLL 的可以直接定位，否则打开注册表编辑器
                    string path = entry.Kind == PluginKind.Bho ? entry.Location : "";
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) Ui.OpenPath(path);
                    else
                    {
                        System.Diagnostics.Process.Start("regedit.exe");
                        // The hint names the entry's own hive before SubKey.
                        string hive = entry.Hive == "HKCU" ? "HKEY_CURRENT_USER\\" : "HKEY_LOCAL_MACHINE\\";
                        AppDialog.Info(this, "注册表位置", "已打开注册表编辑器，请定位到：\r\n\r\n" + hive + entry.SubKey);
                    }
                }
                else if (!string.IsNullOrEmpty(entry.Location))
                {
                    // File-based entries open their location directly; entries with an empty
                    // location do nothing.
                    Ui.OpenPath(entry.Location);
                }
            }
            catch (Exception ex) { AppDialog.Error(this, "无法打开", ex.Message); }
        }
    }
}
