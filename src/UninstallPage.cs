/*
 * Lists installed-program entries from a ProgramRepository, narrows them by a category dropdown
 * and space-separated search tokens, sorts them by the clicked column, and lets the user
 * uninstall, export or force-remove entries. Filter changes, debounced search edits, column clicks
 * and the repository's Changed event all lead to RefreshList, which rebuilds the rows from
 * BuildFiltered, restores the previous selection and then updates the uninstall button, detail
 * pane and status. Uninstalling runs UninstallSelected, then a confirmation, then StartBatch.
 * StartBatch runs each uninstaller in turn on a thread-pool worker behind a modal ProgressDialog,
 * then scans leftovers for programs whose uninstaller started and was not canceled. ExportCsv
 * writes _filtered, the rows last shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>软件卸载页面：已安装软件列表、筛选、静默卸载、批量卸载、残留扫描。</summary>
    public class UninstallPage : PageBase
    {
        /// <summary>
        /// Source of every entry shown here; its Changed event is subscribed in the constructor and
        /// triggers a refresh that keeps the selection.
        /// </summary>
        private readonly ProgramRepository _repo;
        private SearchBox _search;
        private ComboBox _filter;
        private CheckLine _silent;
        private FlatButton _refresh;
        private FlatButton _export;
        private FlatButton _uninstallButton;
        private DataListView _list;
        private ProgramDetailPane _detail;
        private EmptyState _empty;
        private System.Windows.Forms.Timer _debounce;
        private ToolTip _tooltip;
        private ContextMenuStrip _menu;

        /// <summary>
        /// Result of the last BuildFiltered, already sorted in display order. ExportCsv and the
        /// status counts read it. It stays empty until the first RefreshList.
        /// </summary>
        private List<ProgramEntry> _filtered = new List<ProgramEntry>();
        /// <summary>
        /// Category key that BuildFiltered switches on. It is set by the dropdown handler and by
        /// ShowProgram, and any value it does not recognise is treated as "all".
        /// </summary>
        private string _filterKey = "all";
        /// <summary>
        /// Index of the column CompareProgram sorts by, 0 being the name; _sortAsc gives the
        /// direction and flips when the same column is clicked again.
        /// </summary>
        private int _sortColumn;
        private bool _sortAsc = true;

        public override string NavKey { get { return "uninstall"; } }
        public override string PageTitle { get { return "软件卸载"; } }
        public override string PageSubtitle { get { return "集中管理本机已安装的软件，支持静默卸载、批量卸载与卸载后残留清理。"; } }

        public UninstallPage(MainForm host, ProgramRepository repo) : base(host)
        {
            _repo = repo;

            _search = new SearchBox();
            _search.Placeholder = "搜索软件名称、发行商或安装位置";
            // Each edit only restarts the debounce timer, so a burst of keystrokes causes a single
            // rebuild of the list.
            _search.SearchTextChanged += delegate { Debounce(); };
            Controls.Add(_search);

            _filter = new ComboBox();
            _filter.DropDownStyle = ComboBoxStyle.DropDownList;
            _filter.FlatStyle = FlatStyle.Flat;
            _filter.Font = Theme.Body;
            _filter.BackColor = Theme.Card;
            _filter.ForeColor = Theme.Ink;
            // The item order matters: the SelectedIndexChanged switch below maps indices 1 to 5
            // onto filter keys by position.
            _filter.Items.AddRange(new object[] { "全部软件", "32 位软件", "64 位软件", "系统组件", "系统更新", "隐藏条目" });
            // Set before the handler is attached, so this initial selection does not trigger a
            // RefreshList during construction.
            _filter.SelectedIndex = 0;
            _filter.SelectedIndexChanged += delegate
            {
                // Index 0, or no selection at all, falls to the default branch and means "all".
                switch (_filter.SelectedIndex)
                {
                    case 1: _filterKey = "x86"; break;
                    case 2: _filterKey = "x64"; break;
                    case 3: _filterKey = "component"; break;
                    case 4: _filterKey = "update"; break;
                    case 5: _filterKey = "hidden"; break;
                    default: _filterKey = "all"; break;
                }
                RefreshList(true);
            };
            Controls.Add(_filter);

            _silent = new CheckLine();
            _silent.Text = "静默卸载";
            _silent.BackColor = Theme.Bg;
            Controls.Add(_silent);

            _tooltip = new ToolTip();
            _tooltip.SetToolTip(_silent, "尽可能使用静默参数，不显示卸载向导。");
            _tooltip.SetToolTip(_filter, "按类别筛选已安装软件。");

            _refresh = new FlatButton();
            _refresh.Text = "刷新"; _refresh.GlyphId = "refresh"; _refresh.GlyphSize = 15; _refresh.Kind = ButtonKind.Secondary;
            _refresh.Click += delegate { Reload(); };
            Controls.Add(_refresh);

            _export = new FlatButton();
            _export.Text = "导出"; _export.GlyphId = "export"; _export.GlyphSize = 15; _export.Kind = ButtonKind.Secondary;
            _export.Click += delegate { ExportCsv(); };
            Controls.Add(_export);

            _uninstallButton = new FlatButton();
            _uninstallButton.Text = "卸载"; _uninstallButton.GlyphId = "uninstall"; _uninstallButton.Kind = ButtonKind.Primary;
            // Starts disabled; UpdateSelection enables it only when at least one selected entry
            // has CanUninstall.
            _uninstallButton.Enabled = false;
            _uninstallButton.Click += delegate { UninstallSelected(_silent.Checked); };
            Controls.Add(_uninstallButton);

            _list = new DataListView();
            _list.SetRowHeight(Theme.S(32));
            _list.Columns.Add("软件名称", Theme.S(300));
            _list.Columns.Add("版本", Theme.S(80));
            _list.Columns.Add("大小", Theme.S(72));
            _list.Columns.Add("安装日期", Theme.S(88));
            _list.Columns.Add("类型", Theme.S(62));
            _list.RightColumns = new int[] { 2 };
            _list.SortedColumn = 0;
            // The icon is read from the ProgramEntry stored in each row's Tag; a row without an
            // entry gets null.
            _list.IconGetter = delegate(ListViewItem item)
            {
                ProgramEntry p = item.Tag as ProgramEntry;
                return p != null ? p.Icon : null;
            };
            _list.SelectedIndexChanged += delegate { UpdateSelection(); };
            _list.ColumnClick += delegate(object sender, ColumnClickEventArgs e)
            {
                // Clicking the current sort column flips the direction, while a new column starts
                // ascending. For example, size ascending becomes size descending on a second
                // click, and a click on the date column then gives date ascending.
                if (_sortColumn == e.Column) _sortAsc = !_sortAsc; else { _sortColumn = e.Column; _sortAsc = true; }
                _list.SortedColumn = _sortColumn;
                _list.SortAscending = _sortAsc;
                // The rows are re-sorted by rebuilding them in CompareProgram order, not by the
                // ListView's own sorting.
                RefreshList(true);
            };
            _list.DoubleClick += delegate { UninstallSelected(_silent.Checked); };
            _list.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // A right-click on an unselected row makes that row the only selection, so the
                // context menu acts on the row under the cursor. A right-click inside an existing
                // multi-selection keeps that selection.
                if (e.Button == MouseButtons.Right)
                {
                    ListViewItem item = _list.GetItemAt(e.X, e.Y);
                    if (item != null && !item.Selected)
                    {
                        _list.SelectedItems.Clear();
                        item.Selected = true;
                        item.Focused = true;
                    }
                }
            };
            Controls.Add(_list);

            _empty = new EmptyState();
            _empty.GlyphId = "uninstall";
            _empty.Title = "正在扫描已安装软件…";
            _empty.Subtitle = "正在读取注册表中的 Uninstall 信息并提取程序图标。";
            Controls.Add(_empty);

            _detail = new ProgramDetailPane();
            _detail.UninstallClicked += delegate { UninstallSelected(_silent.Checked); };
            _detail.FolderClicked += delegate { if (_detail.Entry != null) Ui.OpenPath(_detail.Entry.InstallLocation); };
            _detail.CopyClicked += delegate { if (_detail.Entry != null) Ui.Copy(_detail.Entry.EffectiveUninstallString); };
            Controls.Add(_detail);

            _menu = BuildMenu();
            _list.ContextMenuStrip = _menu;

            _debounce = new System.Windows.Forms.Timer();
            // Quiet period in milliseconds after the last search edit before the list is rebuilt.
            _debounce.Interval = 180;
            // The timer turns itself off first, so each burst of edits yields exactly one refresh.
            _debounce.Tick += delegate { _debounce.Enabled = false; RefreshList(true); };
            _repo.Changed += delegate { RefreshList(true); };

            // Lays out the controls and sets the button and detail pane to their no-selection
            // state before the page is first shown.
            LayoutControls();
            UpdateSelection();
        }

        public override void OnActivated()
        {
            // A load is started only when the repository is neither loaded nor loading, so
            // activating the page again does not begin overlapping loads.
            if (!_repo.IsLoaded && !_repo.IsLoading) _repo.LoadAsync();
            if (!_repo.IsLoaded) SetStatus("正在扫描已安装软件…", "读取注册表…", Theme.Accent);
            // The selection is not kept here, because the page is being shown afresh.
            RefreshList(false);
            // The navigation badge counts NormalItems, so it does not depend on the current filter
            // or search.
            Host.UpdateNavCount("uninstall", _repo.NormalItems.Count());
        }

        public override void OnRefreshRequested() { Reload(); }
        public override void FocusSearch() { _search.FocusInput(); }

        /// <summary>由清理页跳转过来时设置搜索关键词并定位。</summary>
        public void ShowProgram(string programName)
        {
            // Resets the category so the searched program cannot be hidden by a filter. Changing
            // SelectedIndex from another value also fires the dropdown handler, which refreshes
            // the list on its own.
            _filterKey = "all";
            _filter.SelectedIndex = 0;
            _search.Text = programName ?? "";
            RefreshList(false);
            _search.FocusInput();
        }

        private ContextMenuStrip BuildMenu()
        {
            // The two uninstall items ignore the silent checkbox: the first always runs
            // interactively and the second always runs silently. The single-entry items act on the
            // first selected row.
            ContextMenuStrip menu = Ui.Menu();
            menu.Items.Add(Ui.Item("卸载", delegate { UninstallSelected(false); }));
            menu.Items.Add(Ui.Item("静默卸载", delegate { UninstallSelected(true); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Ui.Item("打开安装目录", delegate { ProgramEntry p = SingleSelected(); if (p != null) Ui.OpenPath(p.InstallLocation); }));
            menu.Items.Add(Ui.Item("复制软件名称", delegate { ProgramEntry p = SingleSelected(); if (p != null) Ui.Copy(p.Name); }));
            menu.Items.Add(Ui.Item("复制卸载命令", delegate { ProgramEntry p = SingleSelected(); if (p != null) Ui.Copy(p.EffectiveUninstallString); }));
            menu.Items.Add(Ui.Item("复制注册表路径", delegate { ProgramEntry p = SingleSelected(); if (p != null) Ui.Copy(p.RegistryDisplay); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Ui.Item("强制移除注册表条目…", delegate { ProgramEntry p = SingleSelected(); if (p != null) ForceRemove(p); }));
            return menu;
        }

        /// <summary>
        /// Turning Enabled off and on restarts the interval, so it counts from the last keystroke.
        /// For example, three keys typed 100 ms apart give one refresh 180 ms after the third key.
        /// </summary>
        private void Debounce() { _debounce.Enabled = false; _debounce.Enabled = true; }

        private void Reload()
        {
            // Does nothing while a load is already running, so a second load is never started on
            // top of it.
            if (_repo.IsLoading) return;
            SetStatus("正在刷新已安装软件列表…", "读取注册表…", Theme.Accent);
            _repo.LoadAsync();
        }

        private void LayoutControls()
        {
            // Every coordinate passes through Theme.S for scaling. The toolbar band starts 70
            // scaled pixels down, and the list starts below it at 118.
            int bandY = Theme.S(70);
            int barHeight = Theme.S(36);

            _search.SetBounds(0, bandY, Theme.S(300), barHeight);
            _filter.SetBounds(Theme.S(312), bandY + Theme.S(8), Theme.S(150), Theme.S(26));

            _refresh.SetBounds(Width - Theme.S(88), Theme.S(6), Theme.S(88), Theme.S(34));
            // Export sits directly left of refresh: 186 is the 88 width of refresh plus the 88
            // width of export plus a 10 gap.
            _export.SetBounds(Width - Theme.S(186), Theme.S(6), Theme.S(88), Theme.S(34));
            _uninstallButton.SetBounds(Width - Theme.S(124), bandY, Theme.S(124), barHeight);
            // The checkbox is placed 14 scaled pixels to the left of the uninstall button, sharing
            // its band.
            _silent.SetBounds(Width - Theme.S(124) - Theme.S(14) - Theme.S(92), bandY + Theme.S(7), Theme.S(92), Theme.S(24));

            int contentTop = Theme.S(118);
            int contentBottom = Height - Theme.S(30);
            // The detail pane appears only when the page is at least 860 scaled pixels wide.
            // Narrower pages hide it and give the list the full width.
            bool showDetail = Width >= Theme.S(860);
            int detailWidth = showDetail ? Theme.S(302) : 0;
            int listWidth = showDetail ? Width - detailWidth - Theme.S(16) : Width;

            // The height is clamped to at least 80 scaled pixels, so a very short page still
            // leaves a usable list.
            _list.SetBounds(0, contentTop, listWidth, Math.Max(Theme.S(80), contentBottom - contentTop));
            // The empty-state panel covers exactly the list area and is kept on top, so it hides
            // the list whenever it is visible.
            _empty.Bounds = _list.Bounds;
            _empty.BringToFront();

            _detail.Visible = showDetail;
            if (showDetail) _detail.SetBounds(Width - detailWidth, contentTop, detailWidth, Math.Max(Theme.S(80), contentBottom - contentTop));

            // 322 is the sum of the four fixed columns (96+70+92+64). The name column takes the
            // rest minus the scrollbar and a 10-pixel margin, but never less than 210. For
            // example, if Theme.S returns its argument unchanged, a 900-wide list with a 17-pixel
            // scrollbar gets 900-322-17-10 = 551.
            int fixedColumns = Theme.S(322);
            int nameWidth = Math.Max(Theme.S(210), listWidth - fixedColumns - SystemInformation.VerticalScrollBarWidth - Theme.S(10));
            _list.Columns[0].Width = nameWidth;
            // These widths replace the ones given when the columns were added in the constructor.
            _list.Columns[1].Width = Theme.S(96);
            _list.Columns[2].Width = Theme.S(70);
            _list.Columns[3].Width = Theme.S(92);
            _list.Columns[4].Width = Theme.S(64);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Positions depend on Width and Height, so every resize recomputes the whole layout.
            LayoutControls();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Quality(g);
            DrawHeading(g);

            // 底部提示
            Theme.Text(g, "提示：卸载由软件自带的卸载程序完成；勾选「静默卸载」可尽量减少交互。",
                Theme.Tiny, Theme.Faint, new Rectangle(0, Height - Theme.S(24), Width, Theme.S(16)),
                StringAlignment.Near, StringAlignment.Center);
        }

        // ======================================================================
        // 列表
        // ======================================================================

        private List<ProgramEntry> BuildFiltered()
        {
            // Starts from every entry. Each switch branch then replaces the query with a Where, so
            // no branch leaves it unfiltered.
            IEnumerable<ProgramEntry> query = _repo.All;
            switch (_filterKey)
            {
                // The bitness filters exclude system components, updates and hidden entries, and
                // then split the rest on Is32Bit.
                case "x86": query = query.Where(delegate(ProgramEntry p) { return !p.SystemComponent && !p.IsUpdate && !p.IsHidden && p.Is32Bit; }); break;
                case "x64": query = query.Where(delegate(ProgramEntry p) { return !p.SystemComponent && !p.IsUpdate && !p.IsHidden && !p.Is32Bit; }); break;
                case "component": query = query.Where(delegate(ProgramEntry p) { return p.SystemComponent; }); break;
                case "update": query = query.Where(delegate(ProgramEntry p) { return p.IsUpdate; }); break;
                case "hidden": query = query.Where(delegate(ProgramEntry p) { return p.IsHidden; }); break;
                // The "all" key also excludes system components, updates and hidden entries; those
                // are only reachable through their own categories. An entry that is both hidden
                // and a component appears under both of those.
                default: query = query.Where(delegate(ProgramEntry p) { return !p.SystemComponent && !p.IsUpdate && !p.IsHidden; }); break;
            }

            string search = _search.Text.Trim();
            if (search.Length > 0)
            {
                // Splits on spaces only. Every token must match at least one of name, publisher,
                // install location or version. For example, "micro 2019" matches an entry whose
                // publisher contains "Micro" and whose version contains "2019".
                string[] tokens = search.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                query = query.Where(delegate(ProgramEntry p)
                {
                    foreach (string token in tokens)
                    {
                        if (!Contains(p.Name, token) && !Contains(p.Publisher, token) && !Contains(p.InstallLocation, token) && !Contains(p.Version, token))
                            return false;
                    }
                    return true;
                });
            }

            // The query is materialised once here, so the filter and search run a single time per
            // refresh.
            List<ProgramEntry> list = query.ToList();
            list.Sort(CompareProgram);
            return list;
        }

        private static bool Contains(string text, string token)
        {
            // A null or empty field never matches. Matching ignores case under the current
            // culture.
            return !string.IsNullOrEmpty(text) && text.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private int CompareProgram(ProgramEntry a, ProgramEntry b)
        {
            int result;
            switch (_sortColumn)
            {
                // Versions compare as plain text, so "10.0" sorts before "9.1" because "1" comes
                // before "9".
                case 1: result = string.Compare(a.Version, b.Version, StringComparison.CurrentCultureIgnoreCase); break;
                case 2: result = a.SizeKb.CompareTo(b.SizeKb); break;
                case 3:
                    // Missing install dates become DateTime.MinValue, so undated entries come
                    // first in ascending order.
                    DateTime da = a.InstallDate.HasValue ? a.InstallDate.Value : DateTime.MinValue;
                    DateTime db = b.InstallDate.HasValue ? b.InstallDate.Value : DateTime.MinValue;
                    result = da.CompareTo(db);
                    break;
                case 4: result = string.Compare(a.KindText, b.KindText, StringComparison.CurrentCultureIgnoreCase); break;
                default: result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); break;
            }
            // Ties are broken by name. The sign of the whole result is flipped for descending
            // order, so the name tie-break reverses too.
            if (result == 0) result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return _sortAsc ? result : -result;
        }

        private void RefreshList(bool keepSelection)
        {
            // The selection is remembered as registry display plus "|" plus name, because every
            // row is recreated below and the entries themselves may be new objects after a reload.
            List<string> selectedNames = new List<string>();
            if (keepSelection)
            {
                foreach (ListViewItem item in _list.SelectedItems)
                {
                    ProgramEntry p = item.Tag as ProgramEntry;
                    if (p != null) selectedNames.Add(p.RegistryDisplay + "|" + p.Name);
                }
            }

            _filtered = BuildFiltered();
            // BeginUpdate and EndUpdate suspend redrawing while all rows are cleared and added
            // again.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ProgramEntry p in _filtered)
            {
                ListViewItem item = new ListViewItem(p.Name);
                item.SubItems.Add(EmptyDash(p.Version));
                item.SubItems.Add(p.SizeText);
                item.SubItems.Add(Theme.DateText(p.InstallDate));
                item.SubItems.Add(p.KindText);
                item.Tag = p;
                // The tooltip shows three lines: name, publisher (or "未知发行商" when the publisher is
                // blank) and install location.
                item.ToolTipText = p.Name + Environment.NewLine + (p.Publisher.Length > 0 ? p.Publisher : "未知发行商") + Environment.NewLine + p.InstallLocation;
                if (p.IsSystemItem) item.ForeColor = Theme.Muted;
                _list.Items.Add(item);
                // A row is reselected when its key was remembered. Several entries sharing one key
                // would all be reselected.
                if (keepSelection && selectedNames.Contains(p.RegistryDisplay + "|" + p.Name)) item.Selected = true;
            }
            _list.EndUpdate();
            _list.FitLastColumn();
            // Keeps the header's sort indicator matching the order that CompareProgram produced.
            _list.SortedColumn = _sortColumn;
            _list.SortAscending = _sortAsc;
            _list.Invalidate();

            bool empty = _filtered.Count == 0;
            _empty.Visible = empty;
            if (empty)
            {
                // While the repository is still loading, an empty result means "scanning".
                // Otherwise it means nothing matched, and the subtitle shows the repository error
                // if there is one.
                if (_repo.IsLoading)
                {
                    _empty.Title = "正在扫描已安装软件…";
                    _empty.Subtitle = "正在读取注册表中的 Uninstall 信息并提取程序图标。";
                    _empty.SetBusy(true);
                }
                else
                {
                    _empty.Title = "没有找到匹配的软件";
                    _empty.Subtitle = _repo.Error.Length > 0 ? "读取注册表时出现问题：" + _repo.Error : "试试更换筛选条件，或清空搜索关键词。";
                    _empty.SetBusy(false);
                }
            }
            else _empty.SetBusy(false);

            UpdateSelection();
            Host.UpdateNavCount("uninstall", _repo.NormalItems.Count());
            // The totals are shown only after loading, so the "scanning" status set by OnActivated
            // or Reload stays visible until the load finishes.
            if (_repo.IsLoaded) SetStatus("就绪", "共 " + _filtered.Count + " 项 · 已选 " + _list.SelectedItems.Count + " 项", Theme.Accent);
        }

        private static string EmptyDash(string text) { return string.IsNullOrEmpty(text) ? "—" : text; }

        private void UpdateSelection()
        {
            int count = _list.SelectedItems.Count;
            ProgramEntry single = null;
            // The detail pane receives the first selected entry together with the count, so it can
            // tell a single selection from a multi-selection.
            if (count > 0) single = _list.SelectedItems[0].Tag as ProgramEntry;

            // The button is enabled if any selected entry can be uninstalled; UninstallSelected
            // later drops the ones that cannot.
            _uninstallButton.Enabled = count > 0 && _list.SelectedItems.Cast<ListViewItem>().Any(delegate(ListViewItem i)
            {
                ProgramEntry p = i.Tag as ProgramEntry;
                return p != null && p.CanUninstall;
            });

            _detail.SetSelection(single, count);

            if (_repo.IsLoaded) SetStatus("就绪", "共 " + _filtered.Count + " 项 · 已选 " + count + " 项", Theme.Accent);
        }

        private ProgramEntry SingleSelected()
        {
            if (_list.SelectedItems.Count == 0) return null;
            // With several rows selected, this is the first one in SelectedItems order.
            return _list.SelectedItems[0].Tag as ProgramEntry;
        }

        private List<ProgramEntry> SelectedEntries()
        {
            List<ProgramEntry> list = new List<ProgramEntry>();
            // Collects the entries of the selected rows in SelectedItems order, skipping any row
            // whose Tag is not a ProgramEntry.
            foreach (ListViewItem item in _list.SelectedItems)
            {
                ProgramEntry p = item.Tag as ProgramEntry;
                if (p != null) list.Add(p);
            }
            return list;
        }

        // ======================================================================
        // 卸载
        // ======================================================================

        private void UninstallSelected(bool silent)
        {
            List<ProgramEntry> targets = SelectedEntries();
            if (targets.Count == 0)
            {
                AppDialog.Info(this, "请选择软件", "请先在列表中选择要卸载的软件。");
                return;
            }

            // Entries without CanUninstall are dropped without notice whenever at least one
            // runnable entry remains.
            List<ProgramEntry> runnable = targets.Where(delegate(ProgramEntry p) { return p.CanUninstall; }).ToList();
            if (runnable.Count == 0)
            {
                AppDialog.Warning(this, "无法直接卸载", "所选项目没有提供卸载程序（或已被标记为不可卸载）。\r\n可在右键菜单中选择「强制移除注册表条目」来清理列表记录。");
                return;
            }

            // 检查是否有软件缺少静默参数
            bool anyFallback = false;
            if (silent)
            {
                // Builds each command here only to learn whether the silent parameters fall back.
                // The command string is discarded and built again in StartBatch.
                for (int i = 0; i < runnable.Count; i++)
                {
                    bool fallback;
                    UninstallRunner.BuildCommand(runnable[i], true, out fallback);
                    if (fallback) anyFallback = true;
                }
            }

            // 确认对话框
            StringBuilder body = new StringBuilder();
            body.AppendLine(silent ? "将尝试以静默方式卸载所选软件。部分安装程序的静默参数可能不被支持。"
                : "将启动软件自带的卸载程序，请在弹出的窗口中完成卸载。");
            body.AppendLine();
            // The count line appears only for batches of more than one. The names themselves go to
            // the dialog separately as the detail list.
            if (runnable.Count > 1) body.AppendLine("共 " + runnable.Count + " 个软件，将依次卸载：");
            if (anyFallback) body.AppendLine("注意：部分软件没有可用的静默参数，将以普通交互方式运行。");
            body.AppendLine();
            body.AppendLine("卸载过程可能需要管理员权限，耗时取决于软件大小。");

            // Each detail line is the name, followed by the version after two spaces when a
            // version is present.
            List<string> detail = runnable.Select(delegate(ProgramEntry p) { return p.Name + (p.Version.Length > 0 ? "  " + p.Version : ""); }).ToList();
            if (!AppDialog.ConfirmList(this, silent ? "静默卸载" : "卸载软件", body.ToString(), "开始卸载", detail))
                return;

            StartBatch(runnable, silent);
        }

        private void StartBatch(List<ProgramEntry> targets, bool silent)
        {
            // Pairs each entry with its result. Result stays null for any item the worker skipped
            // or never reached.
            List<BatchItem> batch = targets.Select(delegate(ProgramEntry t) { return new BatchItem { Entry = t }; }).ToList();

            ProgressDialog dialog = new ProgressDialog("正在卸载", targets.Count == 1 ? targets[0].Name : "批量卸载 " + targets.Count + " 个软件");
            dialog.SetAutoClose(true);

            ThreadPool.QueueUserWorkItem(delegate
            {
                bool failed = false;
                // Runs the items strictly one after another. Run receives the log method and a
                // callback that reports dialog.Canceled.
                for (int i = 0; i < batch.Count; i++)
                {
                    BatchItem item = batch[i];
                    // Cancellation is checked before each item; the items after that point keep a
                    // null Result.
                    if (dialog.Canceled) { failed = true; break; }

                    dialog.SetSubtitle((i + 1) + " / " + batch.Count + " · " + item.Entry.Name);
                    dialog.SetStatus("正在构建卸载命令…");

                    bool fellBack;
                    string command = UninstallRunner.BuildCommand(item.Entry, silent, out fellBack);
                    // An entry without a command is logged and marked as failed, and the batch
                    // moves on; its Result stays null.
                    if (string.IsNullOrEmpty(command))
                    {
                        dialog.AppendLog("跳过 " + item.Entry.Name + "：没有卸载命令。");
                        failed = true;
                        continue;
                    }
                    if (fellBack) dialog.AppendLog("该软件未提供静默参数，将使用普通卸载方式。");

                    dialog.AppendLog("准备卸载：" + item.Entry.Name);
                    dialog.AppendLog("执行命令：" + command);
                    dialog.SetStatus("请在卸载程序中完成操作…如果窗口被遮挡，请查看任务栏。");

                    item.Result = UninstallRunner.Run(command, dialog.AppendLog, delegate { return dialog.Canceled; });

                    // Three outcomes count as failure. A run that did not start, and a run that
                    // ended with an error, let the batch continue. A canceled run stops the whole
                    // batch.
                    if (!item.Result.Started)
                    {
                        failed = true;
                        dialog.AppendLog("启动失败：" + item.Result.Error);
                    }
                    else if (item.Result.Canceled)
                    {
                        dialog.AppendLog("已停止等待，卸载程序可能仍在后台运行。");
                        failed = true;
                        break;
                    }
                    else if (!string.IsNullOrEmpty(item.Result.Error))
                    {
                        failed = true;
                        dialog.AppendLog("注意：" + item.Result.Error);
                    }
                    dialog.SetStatus("卸载程序已结束，准备处理下一个…");
                }

                // MarkFailed is called before Complete so the final state reflects any failed
                // item.
                if (failed) dialog.MarkFailed();
                dialog.Complete();
            });

            // ShowDialog blocks the UI thread, so everything below runs only after the dialog has
            // closed.
            dialog.ShowDialog(this);
            // A modal form is only hidden on close; the worker is done once it could close.
            dialog.Dispose();

            // 收集已运行卸载程序的软件
            List<ProgramEntry> confirmed = batch.Where(delegate(BatchItem b) { return b.Result != null && b.Result.Started && !b.Result.Canceled; })
                                                .Select(delegate(BatchItem b) { return b.Entry; }).ToList();

            // A null Result is reported only when the user did not cancel, because a canceled
            // batch leaves later items unreached on purpose. Canceled runs appear in neither
            // problems nor confirmed.
            List<string> problems = new List<string>();
            foreach (BatchItem b in batch)
            {
                if (b.Result == null)
                {
                    if (!dialog.Canceled) problems.Add(b.Entry.Name + "：未能启动卸载程序");
                }
                else if (!b.Result.Started)
                {
                    problems.Add(b.Entry.Name + "：" + b.Result.Error);
                }
                else if (!string.IsNullOrEmpty(b.Result.Error))
                {
                    problems.Add(b.Entry.Name + "：" + b.Result.Error);
                }
            }

            // When no uninstaller ran, the problems (if any) are shown and the method stops, with
            // no leftover scan and no reload.
            if (confirmed.Count == 0)
            {
                if (problems.Count > 0)
                    AppDialog.Show(this, "卸载未完成", "没有软件被成功卸载：", DialogIcon.Warning, new[] { "知道了" }, 0, problems, "详细信息");
                return;
            }

            // The leftover scan runs synchronously on the UI thread, so a wait cursor is shown
            // while it runs.
            Cursor = Cursors.WaitCursor;
            SetStatus("正在扫描卸载残留…", "检查目录与注册表", Theme.Accent);

            List<LeftoverItem> leftovers = new List<LeftoverItem>();
            // Leftovers are de-duplicated by kind plus path, ignoring case, because several
            // programs can share a folder or key; the first occurrence is kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProgramEntry p in confirmed)
            {
                // A scan failure for one program is logged and skipped, and the remaining programs
                // are still scanned.
                try
                {
                    foreach (LeftoverItem item in LeftoverScanner.ForProgram(p))
                    {
                        string key = item.Kind + "|" + item.Path;
                        if (seen.Add(key)) leftovers.Add(item);
                    }
                }
                catch (Exception ex) { Logger.Write("残留扫描失败：" + ex.Message); }
            }

            Cursor = Cursors.Default;
            SetStatus("就绪", "已处理 " + confirmed.Count + " 个软件", Theme.Accent);

            // 刷新列表
            Host.Programs.LoadAsync();

            // The leftover dialog takes priority. The success message appears only when there are
            // neither leftovers nor problems, and the problem list is shown after either of them.
            if (leftovers.Count > 0)
            {
                LeftoverDialog.ShowFor(this, confirmed.Count == 1 ? confirmed[0].Name : confirmed.Count + " 个软件", leftovers);
            }
            else if (problems.Count == 0)
            {
                AppDialog.Success(this, "卸载完成", confirmed.Count == 1 ? confirmed[0].Name + " 已卸载，未发现残留项目。" : "已卸载 " + confirmed.Count + " 个软件，未发现残留项目。");
            }

            if (problems.Count > 0)
                AppDialog.Show(this, "部分软件需要确认", "以下项目未能确认卸载完成：", DialogIcon.Warning, new[] { "知道了" }, 0, problems, "详细信息");
        }

        private void ForceRemove(ProgramEntry entry)
        {
            // The directory option is offered only when the install location is set and exists on
            // disk.
            bool hasPath = !string.IsNullOrEmpty(entry.InstallLocation) && Directory.Exists(entry.InstallLocation);
            string message = "将删除「" + entry.Name + "」的注册表卸载信息，Windows 与卸载工具将不再显示该软件。\r\n\r\n"
                + "软件文件默认不会被删除" + (hasPath ? "，也可以同时删除安装目录。" : "。");

            // The button index decides the action: 0 cancels, 1 removes the entry only, and 2
            // (offered only with a path) also removes the folder.
            string[] buttons = hasPath ? new[] { "取消", "仅移除条目", "条目和目录" } : new[] { "取消", "移除条目" };
            int choice = AppDialog.Show(this, "强制移除", message, DialogIcon.Warning, buttons, 0);
            // Any choice of 0 or less leaves everything unchanged.
            if (choice <= 0) return;

            bool alsoDirectory = hasPath && choice == 2;
            string error = "";

            // 删除注册表项
            try
            {
                // Opening the entry's own hive with its registry view makes SubKeyPath resolve in
                // the correct 32-bit or 64-bit branch. Passing false to DeleteSubKeyTree means a
                // subkey that is already gone raises no error.
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(entry.Hive, entry.View))
                {
                    root.DeleteSubKeyTree(entry.SubKeyPath, false);
                }
                Logger.Write("强制移除注册表条目：" + entry.RegistryDisplay);
            }
            catch (Exception ex)
            {
                // A registry failure is kept in error, but the directory step still runs.
                error = ex.Message;
            }

            if (alsoDirectory)
            {
                try
                {
                    // The recursive delete happens only when LeftoverScanner.IsSafePath accepts
                    // the folder; otherwise a note is added to error.
                    if (LeftoverScanner.IsSafePath(entry.InstallLocation))
                        Directory.Delete(entry.InstallLocation, true);
                    else
                        error += (error.Length > 0 ? "\r\n" : "") + "安装目录被判定为系统目录，已跳过删除。";
                }
                catch (Exception ex) { error += (error.Length > 0 ? "\r\n" : "") + "删除目录失败：" + ex.Message; }
            }

            // Errors from both steps are joined with CRLF into one message.
            if (error.Length > 0)
                AppDialog.Error(this, "移除未完全成功", error);
            else
                AppDialog.Success(this, "已移除", "注册表条目已删除。如需重新安装，请再次运行安装程序。");

            Host.Programs.LoadAsync();
        }

        private void ExportCsv()
        {
            // Exports _filtered, so the file contains exactly the rows the current filter and
            // search show, in the same order.
            if (_filtered.Count == 0) { AppDialog.Info(this, "没有可导出的数据", "当前筛选结果为空。"); return; }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 文件 (*.csv)|*.csv|文本文件 (*.txt)|*.txt";
                // The default file name carries a timestamp to the minute, which avoids clashes
                // between exports.
                dialog.FileName = "已安装软件_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    StringBuilder text = new StringBuilder();
                    // The format follows the extension of the chosen file name, not the filter
                    // index; any name not ending in .csv gets the plain-text layout.
                    bool csv = dialog.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                    if (csv)
                    {
                        text.AppendLine("名称,版本,发行商,安装日期,大小,类型,安装位置,卸载命令");
                    }
                    else
                    {
                        text.AppendLine("软件管家 Ver1.0  软件清单  导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                        text.AppendLine();
                    }
                    foreach (ProgramEntry p in _filtered)
                    {
                        if (csv)
                        {
                            // Every field is quoted through Csv. The uninstall column uses
                            // UninstallDisplay, whereas the copy actions in the menu use
                            // EffectiveUninstallString.
                            text.AppendLine(string.Join(",", new[] { Csv(p.Name), Csv(p.Version), Csv(p.Publisher), Csv(Theme.DateText(p.InstallDate)), Csv(p.SizeText), Csv(p.KindText), Csv(p.InstallLocation), Csv(p.UninstallDisplay) }));
                        }
                        else
                        {
                            text.AppendLine(p.Name + "  " + p.Version);
                            text.AppendLine("    发行商：" + p.Publisher);
                            text.AppendLine("    安装位置：" + p.InstallLocation);
                            text.AppendLine();
                        }
                    }
                    // UTF8Encoding(true) writes a byte-order mark, so readers can detect UTF-8 for
                    // the Chinese headers.
                    File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true));
                    AppDialog.Success(this, "导出完成", "已导出 " + _filtered.Count + " 条记录：\r\n" + dialog.FileName);
                }
                catch (Exception ex) { AppDialog.Error(this, "导出失败", ex.Message); }
            }
        }

        private static string Csv(string text)
        {
            // Null becomes an empty unquoted field. Any other text has its quotes doubled and is
            // then wrapped in quotes, so commas and line breaks stay inside one field. For
            // example, He said "hi" becomes "He said ""hi""".
            if (text == null) return "";
            string escaped = text.Replace("\"", "\"\"");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Links one batch entry to the UninstallResult the worker writes. After the dialog closes,
        /// StartBatch reads these results to decide which programs to scan and which problems to
        /// report.
        /// </summary>
        private class BatchItem
        {
            public ProgramEntry Entry;
            public UninstallResult Result;
        }
    }
}
