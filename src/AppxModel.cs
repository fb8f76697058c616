/*
 * Shows the machine's Appx packages on a WinForms page and lets the user remove them. AppxCatalog
 * maps package identities to Chinese display names, AppxEntry holds one package and derives its
 * title, kind and publisher text, and AppxInfoPane paints the selected entry. AppxPage filters
 * AppxRepository.All into list rows whose Tag holds the entry. Selection changes go through
 * UpdateInfo to the pane, the remove button and the status line. A removal runs on a thread-pool
 * thread behind a modal progress dialog, then reloads the repository, and the repository's Changed
 * event rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager
{
    /// <summary>内建应用显示名称，缓解英文技术名称带来的陌生感。</summary>
    public static class AppxCatalog
    {
        /// <summary>
        /// Built once when the type is first used; every lookup goes through the case-insensitive
        /// comparer chosen in BuildNames.
        /// </summary>
        private static readonly Dictionary<string, string> Names = BuildNames();

        private static Dictionary<string, string> BuildNames()
        {
            // Because the comparer is OrdinalIgnoreCase, the lower-case communications key further
            // down hits the same entry as the mixed-case one. The indexer overwrites instead of
            // throwing, so a key written twice keeps its last value; StorePurchaseApp, for
            // example, ends up as 商店购买.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d["Microsoft.WindowsCalculator"] = "计算器";
            d["Microsoft.WindowsStore"] = "Microsoft Store";
            d["Microsoft.StorePurchaseApp"] = "商店购买应用";
            d["Microsoft.DesktopAppInstaller"] = "应用安装程序";
            d["Microsoft.Windows.Photos"] = "照片";
            d["Microsoft.WindowsCamera"] = "相机";
            d["Microsoft.WindowsAlarms"] = "闹钟和时钟";
            d["Microsoft.WindowsSoundRecorder"] = "录音机";
            d["Microsoft.ZuneMusic"] = "媒体播放器（音乐）";
            d["Microsoft.ZuneVideo"] = "电影和电视";
            d["Microsoft.MicrosoftStickyNotes"] = "便笺";
            d["Microsoft.ScreenSketch"] = "截图工具";
            d["Microsoft.Paint"] = "画图";
            d["Microsoft.WindowsNotepad"] = "记事本";
            d["Microsoft.GetHelp"] = "获取帮助";
            d["Microsoft.Getstarted"] = "使用技巧";
            d["Microsoft.MicrosoftSolitaireCollection"] = "微软纸牌";
            d["Microsoft.MicrosoftOfficeHub"] = "Office";
            d["Microsoft.Office.OneNote"] = "OneNote";
            d["Microsoft.OneConnect"] = "移动套餐";
            d["Microsoft.People"] = "人脉";
            d["Microsoft.SkypeApp"] = "Skype";
            d["Microsoft.Teams"] = "Microsoft Teams";
            d["MSTeams"] = "Microsoft Teams";
            d["Microsoft.YourPhone"] = "手机连接";
            d["Microsoft.WindowsMaps"] = "地图";
            d["Microsoft.MicrosoftEdge"] = "Microsoft Edge（经典）";
            d["Microsoft.MicrosoftEdge.Stable"] = "Microsoft Edge";
            d["Microsoft.Edge"] = "Microsoft Edge";
            d["Microsoft.BingWeather"] = "天气";
            d["Microsoft.BingNews"] = "资讯";
            d["Microsoft.BingFinance"] = "财经";
            d["Microsoft.BingSports"] = "体育";
            d["Microsoft.MSN.Weather"] = "天气";
            d["Microsoft.MSN.News"] = "资讯";
            d["Microsoft.MSN.Money"] = "财经";
            d["Microsoft.WindowsFeedbackHub"] = "反馈中心";
            d["Microsoft.WindowsCommunicationsApps"] = "邮件和日历";
            d["microsoft.windowscommunicationsapps"] = "邮件和日历";
            d["Microsoft.MailandCalendar"] = "邮件和日历";
            d["Microsoft.Todos"] = "微软待办";
            d["Microsoft.PowerAutomateDesktop"] = "Power Automate";
            d["Microsoft.WindowsTerminal"] = "Windows Terminal";
            d["Microsoft.Windows.DevHome"] = "开发主页";
            d["Microsoft.Copilot"] = "Copilot";
            d["Microsoft.SecHealthUI"] = "Windows 安全中心";
            d["Microsoft.MixedReality.Portal"] = "混合现实门户";
            d["Microsoft.Microsoft3DViewer"] = "3D 查看器";
            d["Microsoft.Print3D"] = "3D 打印";
            d["Microsoft.XboxApp"] = "Xbox";
            d["Microsoft.XboxGamingOverlay"] = "Xbox Game Bar";
            d["Microsoft.XboxGameOverlay"] = "Xbox Game Bar";
            d["Microsoft.XboxIdentityProvider"] = "Xbox 身份提供程序";
            d["Microsoft.XboxSpeechToTextOverlay"] = "Xbox 语音转文本";
            d["Microsoft.GamingApp"] = "Xbox 应用";
            d["Microsoft.Wallet"] = "钱包";
            d["Microsoft.WebMediaExtensions"] = "Web 媒体扩展";
            d["Microsoft.WebpImageExtension"] = "Webp 图像扩展";
            d["Microsoft.HEIFImageExtension"] = "HEIF 图像扩展";
            d["Microsoft.HEVCVideoExtension"] = "HEVC 视频扩展";
            d["Microsoft.VP9VideoExtensions"] = "VP9 视频扩展";
            d["Microsoft.AV1VideoExtension"] = "AV1 视频扩展";
            d["Microsoft.RawImageExtension"] = "RAW 图像扩展";
            d["Microsoft.MPEG2VideoExtension"] = "MPEG-2 视频扩展";
            d["Microsoft.Windows.Photos"] = "照片";
            d["Microsoft.WindowsCalculator"] = "计算器";
            d["Microsoft.UI.Xaml.2.8"] = "XAML 运行库 2.8";
            d["Microsoft.UI.Xaml.2.7"] = "XAML 运行库 2.7";
            d["Microsoft.VCLibs.140.00"] = "VC++ 运行库";
            d["Microsoft.VCLibs.140.00.UWPDesktop"] = "VC++ 运行库（桌面）";
            d["Microsoft.NET.Native.Framework.2.2"] = ".NET Native 运行库";
            d["Microsoft.NET.Native.Runtime.2.2"] = ".NET Native 运行时";
            d["Microsoft.Services.Store.Engagement"] = "商店服务";
            d["Microsoft.WindowsAppRuntime.1.5"] = "Windows 应用运行时 1.5";
            d["Microsoft.WindowsAppRuntime.1.4"] = "Windows 应用运行时 1.4";
            d["Microsoft.WindowsAppRuntime.1.3"] = "Windows 应用运行时 1.3";
            d["Microsoft.AAD.BrokerPlugin"] = "工作或学校账户";
            d["Microsoft.AccountsControl"] = "账户控制";
            d["Microsoft.LockApp"] = "锁屏界面";
            d["Microsoft.Windows.Cortana"] = "Cortana";
            d["Microsoft.Windows.Search"] = "Windows 搜索";
            d["Microsoft.Windows.StartMenuExperienceHost"] = "开始菜单";
            d["Microsoft.Windows.ShellExperienceHost"] = "Shell 体验主机";
            d["Microsoft.Win32WebViewHost"] = "WebView 宿主";
            d["Microsoft.ECApp"] = "企业应用";
            d["Microsoft.PPIProjection"] = "投影";
            d["Microsoft.CredDialogHost"] = "凭据对话框";
            d["Microsoft.Windows.OOBENetworkCaptivePortal"] = "网络登录";
            d["Microsoft.Windows.OOBENetworkConnectionFlow"] = "网络连接流程";
            d["Microsoft.Windows.PeopleExperienceHost"] = "人脉体验主机";
            d["Microsoft.Windows.ContentDeliveryManager"] = "内容传递管理器";
            d["Microsoft.Windows.FileExplorer"] = "文件资源管理器";
            d["Microsoft.MicrosoftEdgeDevToolsClient"] = "Edge 开发工具";
            d["Microsoft.Advertising.Xaml"] = "广告库";
            d["Microsoft.UI.Xaml"] = "XAML 库";
            d["Microsoft.Winget.Source"] = "WinGet 源";
            d["MicrosoftWindows.Client.CBS"] = "Windows 客户端核心";
            d["MicrosoftWindows.Client.Core"] = "Windows 客户端核心";
            d["MicrosoftWindows.Client.WebExperience"] = "Windows 小组件";
            d["MicrosoftWindows.UndockedDevKit"] = "开发工具包";
            d["Microsoft.Windows.CloudExperienceHost"] = "云体验主机";
            d["Microsoft.Windows.SecureAssessmentBrowser"] = "安全评估浏览器";
            d["Microsoft.Services.Store.Engagement"] = "商店参与服务";
            d["Microsoft.StorePurchaseApp"] = "商店购买";
            d["Microsoft.NET.Native.Framework.1.7"] = ".NET Native 运行库";
            return d;
        }

        /// <summary>
        /// Returns "" for null or empty input, and returns any name missing from the table
        /// unchanged, so "Foo.Bar" comes back as "Foo.Bar".
        /// </summary>
        public static string FriendlyName(string packageName)
        {
            if (string.IsNullOrEmpty(packageName)) return "";
            string name;
            return Names.TryGetValue(packageName, out name) ? name : packageName;
        }
    }

    /// <summary>一个 Appx（UWP）应用。</summary>
    public class AppxEntry
    {
        /// <summary>
        /// Every string field starts as "" rather than null, so the derived properties and the
        /// page's search can call string methods on them directly.
        /// </summary>
        public string Name = "";          // 包标识，如 Microsoft.WindowsCalculator
        public string FullName = "";      // 完整包名
        public string Version = "";
        public string Publisher = "";     // CN=Microsoft Corporation, O=...
        public string InstallLocation = "";
        public string DisplayName = "";
        public bool IsFramework;
        public bool NonRemovable;
        /// <summary>
        /// May stay null; both the list's IconGetter and the info pane check for that before
        /// drawing.
        /// </summary>
        public Bitmap Icon;

        /// <summary>发布者 CN 字段（去掉 CN= 前缀与尾部）。</summary>
        public string PublisherText
        {
            get
            {
                // Takes the text after the first "CN=" (matched case-insensitively) up to the next
                // comma. "CN=Microsoft Corporation, O=Microsoft Corporation" yields "Microsoft
                // Corporation". With no comma after it, the whole remainder is trimmed and
                // returned. Without any CN= the raw Publisher string is returned as it is.
                string p = Publisher;
                int ci = p.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
                if (ci >= 0)
                {
                    string rest = p.Substring(ci + 3);
                    int comma = rest.IndexOf(',');
                    return comma > 0 ? rest.Substring(0, comma).Trim() : rest.Trim();
                }
                return p;
            }
        }

        public string KindText
        {
            get
            {
                // A framework package is reported as a framework even when it is also
                // non-removable, because that check comes first.
                if (IsFramework) return "框架";
                if (NonRemovable) return "系统";
                return "应用";
            }
        }

        public string Title
        {
            get
            {
                // DisplayName is used only when it is set and differs from Name ignoring case;
                // otherwise the property falls back to Name.
                if (!string.IsNullOrEmpty(DisplayName)
                    && !string.Equals(DisplayName, Name, StringComparison.OrdinalIgnoreCase)) return DisplayName;
                // Names made only of 20 or more hex digits and hyphens, such as a 36-character
                // GUID, are shown as the fixed label plus their first 8 characters; any other name
                // is returned unchanged.
                if (Regex.IsMatch(Name, @"^[0-9A-Fa-f\-]{20,}$"))
                    return "系统组件 " + Name.Substring(0, Math.Min(8, Name.Length));
                return Name;
            }
        }
    }

    /// <summary>Appx 详情面板。</summary>
    public class AppxInfoPane : Control
    {
        /// <summary>
        /// Null means nothing is selected, and the pane then paints only the hint text.
        /// </summary>
        private AppxEntry _entry;

        public AppxInfoPane()
        {
            // Painted entirely in OnPaint with double buffering, and redrawn on every resize
            // because the right-aligned text depends on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// Invalidate schedules a repaint so the new entry, or the hint when entry is null, appears
        /// at once.
        /// </summary>
        public void SetEntry(AppxEntry entry) { _entry = entry; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Clearing to the parent's colour lets the area outside the rounded card's corners
            // blend with the page.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            // The one-pixel minimum keeps the rounded-rectangle drawing from getting a zero-sized
            // rectangle while the control has no size yet.
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
            Theme.FillRound(g, r, Theme.S(10), Theme.Card);
            Theme.StrokeRound(g, r, Theme.S(10), Theme.Border, 1f);
            int pad = Theme.S(14);
            if (_entry == null)
            {
                Theme.Text(g, "选择上方的应用可查看包标识、发布者、安装位置等信息。", Theme.Small, Theme.Faint,
                    new Rectangle(pad, 0, Width - pad * 2, Height), StringAlignment.Near, StringAlignment.Center);
                return;
            }
            // 图标
            Bitmap icon = _entry.Icon;
            int iconSize = Theme.S(38);
            if (icon != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The icon is centred vertically in a fixed square slot beside the left padding.
                g.DrawImage(icon, new RectangleF(pad, (Height - iconSize) / 2f, iconSize, iconSize));
            }
            // The text column starts after the icon slot whether or not an icon exists, so titles
            // line up across entries.
            int x = pad + iconSize + Theme.S(12);
            Theme.Text(g, _entry.Title, Theme.BodyBold, Theme.Ink,
                new Rectangle(x, Theme.S(10), Theme.S(260), Theme.S(22)), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, _entry.KindText + " · " + _entry.Version + " · " + _entry.PublisherText, Theme.Small, Theme.Muted,
                new Rectangle(x, Theme.S(32), Theme.S(360), Theme.S(18)), StringAlignment.Near, StringAlignment.Center);
            // The install path and the full package name are right-aligned in fixed-width boxes
            // anchored to the pane's right edge.
            Theme.TextPath(g, _entry.InstallLocation, Theme.Small, Theme.Faint,
                new Rectangle(Width - Theme.S(420) - pad, Theme.S(36), Theme.S(420), Theme.S(24)), StringAlignment.Far);
            Theme.Text(g, _entry.FullName, Theme.Tiny, Theme.Faint,
                new Rectangle(Width - Theme.S(600) - pad, Theme.S(12), Theme.S(600), Theme.S(18)), StringAlignment.Far, StringAlignment.Center);
            // The warning badge appears only for non-removable entries, under the second text
            // line.
            if (_entry.NonRemovable)
                Ui.DrawBadge(g, "系统内置", new Point(x, Theme.S(52)), Theme.WarnSoft, Theme.Warn, Theme.S(6));
        }
    }

    /// <summary>Appx 应用页。</summary>
    public class AppxPage : PageBase
    {
        private readonly AppxRepository _repo;
        private SearchBox _search;
        private CheckLine _frames;
        private FlatButton _refresh;
        private FlatButton _removeButton;
        private DataListView _list;
        private AppxInfoPane _info;
        private EmptyState _empty;
        private System.Windows.Forms.Timer _debounce;
        private ContextMenuStrip _menu;
        private ToolTip _tooltip;

        public override string NavKey { get { return "apps"; } }
        public override string PageTitle { get { return "系统应用"; } }
        public override string PageSubtitle { get { return "管理 Windows 内置应用与 Microsoft Store 应用（Appx），可按用户清理预装内容。"; } }

        /// <summary>
        /// The rows currently shown after filtering; UpdateInfo reads its count for the status
        /// line.
        /// </summary>
        private List<AppxEntry> _filtered = new List<AppxEntry>();

        public AppxPage(MainForm host, AppxRepository repo)
            : base(host)
        {
            _repo = repo;
            _search = new SearchBox();
            _search.Placeholder = "搜索应用名称或包标识";
            // Typing does not filter at once; each change restarts the debounce timer.
            _search.SearchTextChanged += delegate { Debounce(); };
            Controls.Add(_search);

            _frames = new CheckLine();
            _frames.Text = "显示框架包";
            _frames.BackColor = Theme.Bg;
            // Toggling framework packages refilters straight away and keeps the current selection.
            _frames.CheckedChanged += delegate { RefreshList(true); };
            Controls.Add(_frames);

            _tooltip = new ToolTip();
            _tooltip.SetToolTip(_frames, "框架包是其他应用运行所需的运行库，通常不建议移除。");

            _refresh = new FlatButton();
            _refresh.Text = "刷新";
            _refresh.GlyphId = "refresh";
            _refresh.GlyphSize = 15;
            _refresh.Kind = ButtonKind.Secondary;
            _refresh.Click += delegate { Reload(); };
            Controls.Add(_refresh);

            _removeButton = new FlatButton();
            _removeButton.Text = "移除应用";
            _removeButton.GlyphId = "trash-small";
            _removeButton.Kind = ButtonKind.Danger;
            // Stays disabled until UpdateInfo sees a selected row.
            _removeButton.Enabled = false;
            _removeButton.Click += delegate { RemoveSelected(false); };
            Controls.Add(_removeButton);

            _list = new DataListView();
            _list.SetRowHeight(Theme.S(32));
            _list.Columns.Add("应用", Theme.S(250));
            _list.Columns.Add("包标识", Theme.S(300));
            _list.Columns.Add("版本", Theme.S(100));
            _list.Columns.Add("发布者", Theme.S(160));
            _list.Columns.Add("类型", Theme.S(60));
            // The list asks for each row's icon lazily, taking it from the AppxEntry stored in the
            // item's Tag.
            _list.IconGetter = delegate(ListViewItem item)
            {
                AppxEntry entry = item.Tag as AppxEntry;
                return entry != null ? entry.Icon : null;
            };
            _list.SelectedIndexChanged += delegate { UpdateInfo(); };
            _list.DoubleClick += delegate { RemoveSelected(false); };
            _list.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // A right-click on an unselected row selects only that row, so the context menu
                // acts on it. A right-click on a row that is already selected leaves the selection
                // as it is.
                if (e.Button == MouseButtons.Right)
                {
                    ListViewItem hit = _list.GetItemAt(e.X, e.Y);
                    if (hit != null && !hit.Selected) { _list.SelectedItems.Clear(); hit.Selected = true; hit.Focused = true; }
                }
            };
            Controls.Add(_list);

            _empty = new EmptyState();
            _empty.GlyphId = "apps";
            // This text is only the initial state; RefreshList rewrites the title and subtitle
            // whenever the filtered list is empty.
            _empty.Title = "正在读取系统应用…";
            _empty.Subtitle = "正在通过 PowerShell 查询 Appx 包信息。";
            Controls.Add(_empty);

            _info = new AppxInfoPane();
            Controls.Add(_info);

            _menu = BuildMenu();
            _list.ContextMenuStrip = _menu;

            _debounce = new System.Windows.Forms.Timer();
            _debounce.Interval = 180;
            // The timer turns itself off before refreshing, so one burst of typing gives one
            // refresh.
            _debounce.Tick += delegate { _debounce.Enabled = false; RefreshList(true); };

            // Any repository change, such as a finished load, rebuilds the list and tries to keep
            // the selected package.
            _repo.Changed += delegate { RefreshList(true); };

            LayoutControls();
            // Runs once with no selection, which disables the remove button and sets the ready
            // status.
            UpdateInfo();
        }

        public override void OnActivated()
        {
            // A load starts only when none has finished and none is running, so switching back to
            // the page does not query again.
            if (!_repo.IsLoaded && !_repo.IsLoading) _repo.LoadAsync();
            // RefreshList ends with the ready status, so the loading status is set after it.
            RefreshList(false);
            if (!_repo.IsLoaded) SetStatus("正在读取系统应用…", "调用 PowerShell…", Theme.Accent);
            // The navigation count leaves out framework packages, whatever the checkbox says.
            Host.UpdateNavCount("apps", _repo.All.Count(a => !a.IsFramework));
        }

        public override void OnRefreshRequested() { Reload(); }
        public override void FocusSearch() { _search.FocusInput(); }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip menu = Ui.Menu();
            // Both remove items, like the copy and open items, act only on the first selected row.
            menu.Items.Add(Ui.Item("移除应用", delegate { RemoveSelected(false); }));
            menu.Items.Add(Ui.Item("移除预装包…", delegate { RemoveSelected(true); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Ui.Item("复制包标识", delegate
            {
                AppxEntry c = SingleSelected(); if (c != null) Ui.Copy(c.FullName);
            }));
            menu.Items.Add(Ui.Item("复制应用名称", delegate
            {
                AppxEntry c = SingleSelected(); if (c != null) Ui.Copy(c.Title);
            }));
            menu.Items.Add(Ui.Item("打开安装位置", delegate
            {
                AppxEntry c = SingleSelected(); if (c != null) Ui.OpenPath(c.InstallLocation);
            }));
            return menu;
        }

        /// <summary>
        /// Turning the timer off and on restarts its interval, so the refresh fires 180 ms after
        /// the last keystroke. Keys typed 100 ms apart therefore refresh once.
        /// </summary>
        private void Debounce() { _debounce.Enabled = false; _debounce.Enabled = true; }

        private void Reload()
        {
            // A refresh requested during a running load is ignored rather than starting a second
            // load.
            if (_repo.IsLoading) return;
            SetStatus("正在刷新系统应用列表…", "调用 PowerShell…", Theme.Accent);
            _repo.LoadAsync();
        }

        private void LayoutControls()
        {
            // All sizes pass through Theme.S, so the layout scales with the display setting.
            int top = Theme.S(70);
            _search.SetBounds(0, top, Theme.S(300), Theme.S(36));
            _frames.SetBounds(Theme.S(314), top + Theme.S(7), Theme.S(104), Theme.S(24));
            _refresh.SetBounds(Width - Theme.S(88), Theme.S(6), Theme.S(88), Theme.S(34));
            // The remove button is right-aligned on the search row; the refresh button sits
            // higher, near the heading.
            _removeButton.SetBounds(Width - Theme.S(122), top, Theme.S(122), Theme.S(36));

            int listTop = Theme.S(118);
            int detailHeight = Theme.S(78);
            // The detail pane sits on the bottom 30 scaled pixels, which hold the hint. The list
            // stops 10 above the pane but is never shorter than 80.
            int listBottom = Height - Theme.S(30) - detailHeight - Theme.S(10);
            // Example at unit scale with Height 600: listBottom is 600 - 30 - 78 - 10 = 482, so
            // the list spans y 118 to 482, 364 high. The pane then spans y 492 to 570.
            _list.SetBounds(0, listTop, Width, Math.Max(Theme.S(80), listBottom - listTop));
            _empty.Bounds = _list.Bounds;
            // The empty state covers exactly the list's area and is raised above it, so setting
            // its Visible hides or shows the list underneath.
            _empty.BringToFront();
            _info.SetBounds(0, Height - Theme.S(30) - detailHeight, Width, detailHeight);

            // 320 is the sum of the fixed version, publisher and type widths (100 + 160 + 60).
            int versionW = Theme.S(320);
            _list.Columns[0].Width = Theme.S(250);
            // The identity column takes whatever width is left, with at least 220. At unit scale
            // with Width 1000 and a 17-pixel scroll bar it gets 1000 - 250 - 320 - 17 - 4 = 409.
            _list.Columns[1].Width = Math.Max(Theme.S(220), Width - Theme.S(250) - versionW - SystemInformation.VerticalScrollBarWidth - Theme.S(4));
            _list.Columns[2].Width = Theme.S(100);
            _list.Columns[3].Width = Theme.S(160);
            _list.Columns[4].Width = Theme.S(60);
        }

        /// <summary>
        /// Every resize re-runs the whole layout, since the list and pane bounds and the column
        /// widths all derive from Width and Height.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutControls(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Quality(g);
            DrawHeading(g);
            // The removal hint is drawn in the strip between the bottom of the detail pane and the
            // page's bottom edge.
            Theme.Text(g, "提示：移除系统应用不会删除系统文件，但会影响对应功能；需要时可在 Microsoft Store 中重新安装。",
                Theme.Tiny, Theme.Faint,
                new Rectangle(0, Height - Theme.S(24), Width, Theme.S(16)), StringAlignment.Near, StringAlignment.Center);
        }

        private void RefreshList(bool keepSelection)
        {
            // Only the first selected row's FullName is remembered, and only when keepSelection is
            // true; otherwise keep is "" and nothing is reselected.
            string keep = !keepSelection ? "" : _list.SelectedItems.Count > 0
                ? ((AppxEntry)_list.SelectedItems[0].Tag).FullName : "";
            string search = _search.Text.Trim();
            _filtered = _repo.All.Where(a =>
            {
                // Framework packages drop out unless the checkbox is ticked; an empty search term
                // lets every remaining entry through.
                if (!_frames.Checked && a.IsFramework) return false;
                if (search.Length > 0)
                {
                    // A search term matches the title using culture-aware case-insensitive
                    // comparison, and matches the name or raw publisher ordinally ignoring case.
                    // Matching any one of the three is enough.
                    if (a.Title.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0
                        && a.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                        && a.Publisher.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
                return true;
            }).ToList();

            // BeginUpdate and EndUpdate batch the clear and re-add, so the list repaints once
            // instead of once per row.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (AppxEntry entry in _filtered)
            {
                ListViewItem item = new ListViewItem(entry.Title);
                item.SubItems.Add(entry.Name);
                item.SubItems.Add(entry.Version);
                item.SubItems.Add(entry.PublisherText);
                item.SubItems.Add(entry.KindText);
                item.Tag = entry;
                item.ToolTipText = entry.Title + Environment.NewLine + entry.FullName + Environment.NewLine + entry.InstallLocation;
                // Framework rows are drawn faintest and non-removable rows muted; other rows keep
                // the default colour.
                if (entry.IsFramework) item.ForeColor = Theme.Faint;
                else if (entry.NonRemovable) item.ForeColor = Theme.Muted;
                _list.Items.Add(item);
                // Reselection compares by FullName, not by object reference, so it can find the
                // package among any entry objects the repository holds after a reload.
                if (keep.Length > 0 && entry.FullName == keep) item.Selected = true;
            }
            _list.EndUpdate();
            _list.FitLastColumn();

            // An empty result shows one of three messages: a busy loading notice while the
            // repository is loading, the load error if there is one, or a hint to change the
            // search or show frameworks.
            bool empty = _filtered.Count == 0;
            _empty.Visible = empty;
            if (empty)
            {
                if (_repo.IsLoading)
                {
                    _empty.Title = "正在读取系统应用…"; _empty.Subtitle = "首次读取可能需要数秒，请稍候。";
                    _empty.SetBusy(true);
                }
                else
                {
                    _empty.Title = "没有找到系统应用";
                    _empty.Subtitle = _repo.Error.Length > 0 ? "读取失败：" + _repo.Error : "试试更换搜索关键词，或勾选「显示框架包」。";
                    _empty.SetBusy(false);
                }
            }
            else _empty.SetBusy(false);
            // UpdateInfo always sets the ready status; this is why OnActivated sets its loading
            // status only after calling this method.
            UpdateInfo();
            Host.UpdateNavCount("apps", _repo.All.Count(a => !a.IsFramework));
        }

        private void UpdateInfo()
        {
            // The pane and the remove actions use the first selected row; the status line still
            // counts every selected row.
            AppxEntry entry = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as AppxEntry : null;
            _info.SetEntry(entry);
            _removeButton.Enabled = entry != null;
            SetStatus("就绪", "共 " + _filtered.Count + " 项 · 已选 " + _list.SelectedItems.Count + " 项", Theme.Accent);
        }

        private AppxEntry SingleSelected()
        {
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as AppxEntry;
        }

        private void RemoveSelected(bool provisioned)
        {
            // Only one package is handled per call; with nothing selected the user gets a prompt
            // and no removal runs.
            AppxEntry entry = SingleSelected();
            if (entry == null) { AppDialog.Info(this, "请选择应用", "请先在列表中选择要处理的应用。"); return; }
            if (provisioned)
            {
                // Removing the provisioned package uses its own confirmation text. Non-removable
                // apps get an extra warning only in the per-user branch.
                if (!AppDialog.ConfirmDanger(this, "移除预装包", "将删除「" + entry.Title + "」的系统预装包，新用户登录后不会再自动安装该应用。\r\n\r\n该操作不会影响已安装的应用，且可以从 Microsoft Store 重新获取。", "移除预装包")) return;
            }
            else
            {
                string warn = entry.NonRemovable ? "\r\n\r\n注意：这是系统内置应用，移除后可能影响 Windows 的部分功能。" : "";
                if (!AppDialog.ConfirmDanger(this, "移除应用", "将从当前用户和所有用户中移除「" + entry.Title + "」。" + warn + "\r\n\r\n应用数据会被一并删除；需要时可以在 Microsoft Store 中重新安装。", "确认移除")) return;
            }
            ProgressDialog dialog = new ProgressDialog(provisioned ? "正在移除预装包" : "正在移除应用", entry.Title);
            string message = "";
            bool success = false;
            // The removal runs on a thread-pool thread while ShowDialog below blocks this method,
            // so the UI keeps responding. success and message are captured locals that the worker
            // writes before calling Complete.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                dialog.SetStatus("正在调用 Windows 应用部署接口…");
                dialog.AppendLog((provisioned ? "移除预装包：" : "移除应用：") + entry.FullName);
                try
                {
                    // An exception is caught and its message kept, so success stays false and the
                    // failure dialog shows that text.
                    success = provisioned ? AppxRepository.RemoveProvisioned(entry, out message) : AppxRepository.Remove(entry, out message);
                }
                catch (Exception ex) { message = ex.Message; }
                dialog.AppendLog(success ? "操作成功" : "操作失败：" + message);
                // The dialog is marked failed before Complete so that it can show the failed state
                // when it finishes.
                if (!success) dialog.MarkFailed();
                dialog.Complete();
            });
            dialog.ShowDialog(this);
            // A modal form is only hidden on close; the worker is done once it could close.
            dialog.Dispose();
            // After a success the repository reloads, and its Changed event then refreshes the
            // list and the navigation count.
            if (success) { AppDialog.Success(this, "操作完成", message); _repo.LoadAsync(); }
            else AppDialog.Error(this, "操作失败", message);
        }
    }
}
