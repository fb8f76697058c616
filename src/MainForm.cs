/*
 * Builds the borderless main window: a header with window buttons, a sidebar holding the NavBar, a
 * content panel that hosts one page at a time, and a status bar, all placed by hand in
 * LayoutChrome. Nav selection flows through SelectionChanged into ShowPage, which swaps in the
 * page kept in _pages under the same key as its NavItem. The two repositories are created in the
 * constructor but start loading only in OnLoad, once their Dispatcher marshals callbacks onto the
 * UI thread; their Changed events update the nav badges. WndProc supplies edge resizing and
 * work-area maximizing for the borderless form, and EdgeHitPass lets child controls covering the
 * edges hand those hits to the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welraro.SoftManager
{
    /// <summary>
    /// 主窗口：无边框自绘，自定义标题栏 + 左侧导航 + 内容区 + 状态栏。
    /// 窗口阴影用 CS_DROPSHADOW 类样式实现。
    /// </summary>
    public class MainForm : Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // CS_DROPSHADOW is a class style, so it has to be set here, before the window
                // handle is created, for the system to draw a shadow around the borderless window.
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        private const int WM_NCHITTEST = 0x84;

        private const int WM_GETMINMAXINFO = 0x24;
        private const int CS_DROPSHADOW = 0x00020000;
        private const int HTCLIENT = 1;
        /// <summary>
        /// Returned by EdgeHitPass so that a child's hit test falls through to the window beneath
        /// it.
        /// </summary>
        private const int HTTRANSPARENT = -1;

        private readonly HeaderBar _header;
        private readonly NavBar _nav;
        private readonly Panel _sidebar;
        private readonly Panel _content;
        private readonly StatusBar _status;

        /// <summary>
        /// Keyed by the same strings as the NavItem keys; ShowPage looks pages up by the selected
        /// item's key, so a nav item with no entry here shows nothing.
        /// </summary>
        private readonly Dictionary<string, PageBase> _pages = new Dictionary<string, PageBase>();
        private PageBase _activePage;
        private readonly string _initialPage;

        public readonly ProgramRepository Programs;
        public readonly AppxRepository Apps;

        public PageBase ActivePage { get { return _activePage; } }

        public MainForm() : this("")
        {
        }

        public MainForm(string initialPage)
        {
            _initialPage = initialPage ?? "";
            Text = "软件管家";
            Icon ic = Res.AppIcon();
            if (ic != null) Icon = ic;
            FormBorderStyle = FormBorderStyle.None;
            // Automatic scaling is off; every size below is passed through Theme.S instead of
            // being scaled by the form.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Theme.S(1280), Theme.S(820));
            MinimumSize = new Size(Theme.S(1080), Theme.S(700));
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler see F5 and Ctrl+F before the focused
            // control does.
            KeyPreview = true;
            Font = Theme.Body;

            // Created before the pages, which receive them in their constructors; loading waits
            // for OnLoad.
            Programs = new ProgramRepository();
            Apps = new AppxRepository();

            // 标题栏
            _header = new HeaderBar();
            _header.MinimizeClicked += (sender, e) => WindowState = FormWindowState.Minimized;
            _header.MaximizeClicked += (sender, e) => ToggleMaximize();
            _header.CloseClicked += (sender, e) => Close();
            Controls.Add(_header);

            // 侧边栏
            _sidebar = new Panel();
            _sidebar.BackColor = Theme.SidebarBg;
            Controls.Add(_sidebar);

            _nav = new NavBar();
            _nav.IsAdmin = Sys.IsAdmin;
            _nav.Items.Add(new NavItem { Key = "uninstall", Title = "软件卸载", Glyph = "uninstall", Count = -1 });
            _nav.Items.Add(new NavItem { Key = "apps", Title = "系统应用", Glyph = "apps", Count = -1 });
            _nav.Items.Add(new NavItem { Key = "plugins", Title = "插件清理", Glyph = "plug", Count = -1 });
            _nav.Items.Add(new NavItem { Key = "startup", Title = "启动项", Glyph = "power", Count = -1 });
            _nav.Items.Add(new NavItem { Key = "cleanup", Title = "残留清理", Glyph = "sparkle", Count = -1 });
            _nav.Items.Add(new NavItem { Key = "about", Title = "关于", Glyph = "info", Count = -1 });
            // SelectedIndex raises this only when the index actually changes, so picking the
            // current item does not call ShowPage.
            _nav.SelectionChanged += (sender, e) => ShowPage(_nav.SelectedKey);
            _nav.Dock = DockStyle.Fill;
            _sidebar.Controls.Add(_nav);

            // 内容区
            _content = new Panel();
            _content.BackColor = Theme.Bg;
            _content.Padding = new Padding(Theme.S(22), Theme.S(16), Theme.S(22), Theme.S(14));
            Controls.Add(_content);

            // 状态栏
            _status = new StatusBar();
            Controls.Add(_status);

            // 页面
            _pages["uninstall"] = new UninstallPage(this, Programs);
            _pages["apps"] = new AppxPage(this, Apps);
            _pages["plugins"] = new PluginsPage(this, Programs);
            _pages["startup"] = new StartupPage(this);
            _pages["cleanup"] = new CleanupPage(this);
            _pages["about"] = new AboutPage(this);

            // Subscribed before OnLoad starts LoadAsync, so the first Changed already updates the
            // badge; the uninstall count uses NormalItems and the apps count leaves out framework
            // packages.
            Programs.Changed += (sender, e) => _nav.SetCount("uninstall", Programs.NormalItems.Count());
            Apps.Changed += (sender, e) => _nav.SetCount("apps", Apps.All.Count(a => !a.IsFramework));

            KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.F5 && _activePage != null)
                {
                    _activePage.OnRefreshRequested();
                    e.Handled = true;
                }
                else if (e.Control && e.KeyCode == Keys.F && _activePage != null)
                {
                    _activePage.FocusSearch();
                    e.Handled = true;
                }
            };

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The chrome covers the whole client area, so each part that reaches a window edge
            // passes the edge hit test on to the form, where WndProc offers the resize.
            foreach (Control part in new Control[] { _header, _sidebar, _nav, _content, _status })
                new EdgeHitPass(this, part);
            // Not every host sends a resize when the window is first shown, so the chrome is laid
            // out once here for the initial size.
            LayoutChrome();
        }

        public void SetStatus(string left, string right, Color dot)
        {
            _status.SetText(left, right, dot);
        }

        public void UpdateNavCount(string key, int count)
        {
            _nav.SetCount(key, count);
        }

        /// <summary>从其他页面（如启动项）跳转并选中卸载页中的指定条目。</summary>
        public void ShowProgramInUninstall(string programName)
        {
            // Switching to index 0 raises SelectionChanged and shows the uninstall page; if index
            // 0 is already selected, no event is raised and the content is left as it is.
            _nav.SelectedIndex = 0;
            UninstallPage page = _pages["uninstall"] as UninstallPage;
            // The checked cast skips the call if another page type sits under this key instead of
            // throwing.
            if (page != null) page.ShowProgram(programName);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The handle exists by OnLoad, so BeginInvoke can queue repository callbacks onto the
            // UI thread; both Dispatchers must be set before LoadAsync starts.
            Programs.Dispatcher = action => BeginInvoke(action);
            Apps.Dispatcher = action => BeginInvoke(action);
            Programs.LoadAsync();
            Apps.LoadAsync();
            // 启动项数量
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Counts enabled startup entries off the UI thread. A failed scan leaves the badge
                // at 0, and the catch around BeginInvoke covers a form whose handle is gone when
                // the scan ends.
                int n = 0;
                try { n = StartupRepository.Scan().FindAll(delegate (StartupEntry s) { return s.Enabled; }).Count; }
                catch { }
                try { BeginInvoke((Action)delegate { _nav.SetCount("startup", n); }); }
                catch { }
            });

            // SelectedIndex already starts at 0, so this assignment raises no event; the explicit
            // ShowPage call is what puts the uninstall page up.
            _nav.SelectedIndex = 0;
            ShowPage("uninstall");
            _status.SetText("正在扫描已安装软件…", "请稍候", Theme.Accent);

            // 命令行参数指定了打开某个页面时，启动后随即跳转
            if (!string.IsNullOrEmpty(_initialPage))
            {
                // Matched case-insensitively against the nav keys; an unknown name leaves the
                // uninstall page showing.
                int idx = PageIndex(_initialPage);
                if (idx >= 0)
                {
                    // This raises SelectionChanged, which shows the page under the nav item's own
                    // key. The direct call after it finds a page only on an exact key match, and
                    // it returns at once if that page is already active.
                    _nav.SelectedIndex = idx;
                    ShowPage(_initialPage);
                }
            }
        }

        private void ShowPage(string key)
        {
            PageBase page;
            if (_pages.TryGetValue(key, out page))
            {
                // Reselecting the active page does nothing, so OnActivated runs once per switch.
                if (ReferenceEquals(_activePage, page)) return;
                Logger.Write("切换到页面：" + key);
                _content.SuspendLayout();
                // Clear detaches the old page without disposing it; the instance stays in _pages
                // and keeps its state for the next visit.
                _content.Controls.Clear();
                page.Dock = DockStyle.Fill;
                _content.Controls.Add(page);
                _content.ResumeLayout();
                _activePage = page;
                // Runs after the page is docked in the panel and _activePage points at it.
                page.OnActivated();
            }
        }

        /// <summary>侧边导航里某个页面 key 对应的边栏索引，用于命令行直达页面。</summary>
        private int PageIndex(string key)
        {
            for (int i = 0; i < _nav.Items.Count; i++)
            {
                if (string.Equals(_nav.Items[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal
                : FormWindowState.Maximized;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChrome();
        }

        private void LayoutChrome()
        {
            // Setting ClientSize in the constructor raises OnResize before the chrome controls
            // exist; this check skips that early call.
            if (_header == null) return;
            // If Theme.S returns its argument unchanged, an 820-high client gives header 62,
            // status 30 and 728 for sidebar and content, with the content panel starting at x 200.
            int headerH = Theme.S(62);
            int statusH = Theme.S(30);
            int sideW = Theme.S(200);
            int w = ClientSize.Width, h = ClientSize.Height;
            // Math.Max keeps every width and height at least 1, e.g. for a zero client size.
            _header.Bounds = new Rectangle(0, 0, Math.Max(1, w), headerH);
            _status.Bounds = new Rectangle(0, h - statusH, Math.Max(1, w), statusH);
            _sidebar.Bounds = new Rectangle(0, headerH, sideW, Math.Max(1, h - headerH - statusH));
            _content.Bounds = new Rectangle(sideW, headerH, Math.Max(1, w - sideW), Math.Max(1, h - headerH - statusH));
        }

        /// <summary>边缘命中测试：无边框窗口也可以拖拽边缘拉伸。</summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                // The base answer comes first. Only points it calls client area, and only in the
                // Normal window state, are checked against the edges.
                base.WndProc(ref m);
                if ((int)m.Result == HTCLIENT && WindowState == FormWindowState.Normal)
                {
                    long lp = m.LParam.ToInt64();
                    // LParam packs screen X in the low 16 bits and Y in the high 16 bits; the
                    // short casts keep negative coordinates on monitors left of or above the
                    // primary one.
                    Point p = PointToClient(new Point((short)(lp & 0xFFFF),
                                                      (short)((lp >> 16) & 0xFFFF)));
                    int edge = Theme.S(6);
                    // Corners are tested before sides, so a point near two sides gets the diagonal
                    // resize; with edge 6, (3, 3) gives top-left.
                    bool left = p.X <= edge, right = p.X >= ClientSize.Width - edge;
                    bool top = p.Y <= edge, bottom = p.Y >= ClientSize.Height - edge;
                    int hit = 0;
                    if (top && left) hit = 13;      // HTTOPLEFT
                    else if (top && right) hit = 14; // HTTOPRIGHT
                    else if (bottom && left) hit = 16; // HTBOTTOMLEFT
                    else if (bottom && right) hit = 17; // HTBOTTOMRIGHT
                    else if (left) hit = 10;        // HTLEFT
                    else if (right) hit = 11;       // HTRIGHT
                    else if (top) hit = 12;         // HTTOP
                    else if (bottom) hit = 15;      // HTBOTTOM
                    // Returning here keeps the resize code; otherwise the base HTCLIENT answer
                    // stands.
                    if (hit != 0) { m.Result = (IntPtr)hit; return; }
                }
            }
            else if (m.Msg == WM_GETMINMAXINFO)
            {
                // 最大化时窗口铺满显示区，不遮住任务栏。
                MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                // MaxPosition is relative to the monitor, so the work area's offset from the
                // monitor bounds is used: a 40-pixel taskbar along the top gives Y 40.
                Screen screen = Screen.FromHandle(Handle);
                Rectangle work = screen.WorkingArea;
                Rectangle all = screen.Bounds;
                info.MaxPosition.X = work.Left - all.Left;
                info.MaxPosition.Y = work.Top - all.Top;
                info.MaxSize.X = work.Width;
                info.MaxSize.Y = work.Height;
                // Drag-resizing is also bounded: no smaller than MinimumSize and no larger than
                // the work area.
                info.MinTrackSize.X = MinimumSize.Width;
                info.MinTrackSize.Y = MinimumSize.Height;
                info.MaxTrackSize.X = work.Width;
                info.MaxTrackSize.Y = work.Height;
                // Writes the changed struct back into the system's buffer; a zero result marks the
                // message as handled.
                Marshal.StructureToPtr(info, m.LParam, false);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Answers a child's hit test with HTTRANSPARENT where the form's own test finds a window
        /// edge, so the system asks the window beneath, up to the form. The control's HandleCreated
        /// handler keeps this object alive for as long as the control lives.
        /// </summary>
        private sealed class EdgeHitPass : NativeWindow
        {
            private readonly MainForm _form;

            public EdgeHitPass(MainForm form, Control part)
            {
                _form = form;
                // The part may have no handle yet when the constructor creates this object, so
                // attaching waits for HandleCreated.
                part.HandleCreated += (sender, e) => AssignHandle(part.Handle);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // Only client-area answers are reconsidered; any other code from the child stays
                // as it is.
                if (m.Msg != WM_NCHITTEST || (int)m.Result != HTCLIENT) return;
                // The copy carries the form's handle and the same screen-coordinate LParam, so the
                // form's WndProc runs its edge test for the point as if it were on the form.
                Message test = Message.Create(_form.Handle, WM_NCHITTEST, m.WParam, m.LParam);
                _form.WndProc(ref test);
                // _nav sits inside _sidebar, so a transparent answer from _nav reaches _sidebar,
                // whose own pass hands it on to the form.
                if ((int)test.Result != HTCLIENT) m.Result = (IntPtr)HTTRANSPARENT;
            }
        }

        /// <summary>
        /// Field order matches the system's MINMAXINFO, five pairs of 32-bit ints, so Marshal can
        /// read and write it in place.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT Reserved;
            public POINT MaxSize;
            public POINT MaxPosition;
            public POINT MinTrackSize;
            public POINT MaxTrackSize;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }
    }

    /// <summary>右键菜单统一配色：去掉默认的刺眼蓝灰。</summary>
    internal class MenuRenderer : ToolStripProfessionalRenderer
    {
        public MenuRenderer()
            : base(new MenuColorTable())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Selected items take the teal text colour and all others the ink colour.
            e.TextColor = e.Item.Selected ? Theme.Teal : Theme.Ink;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Replaces the base drawing with one line across the middle of the separator, inset
            // Theme.S(8) from each side.
            using (Pen pen = new Pen(Theme.Border))
            {
                int y = e.Item.Height / 2;
                e.Graphics.DrawLine(pen, Theme.S(8), y, e.Item.Width - Theme.S(8), y);
            }
        }
    }

    /// <summary>
    /// Each gradient begins and ends on the same colour, so the image margin and selected or
    /// pressed items render flat.
    /// </summary>
    internal class MenuColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected { get { return Theme.TealSoft; } }
        public override Color MenuItemBorder { get { return Theme.TealSoft; } }
        public override Color MenuBorder { get { return Theme.BorderStrong; } }
        public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.TealSoft; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.TealSoft; } }
        public override Color MenuItemPressedGradientBegin { get { return Theme.TealSoft; } }
        public override Color MenuItemPressedGradientEnd { get { return Theme.TealSoft; } }
        public override Color SeparatorDark { get { return Theme.Border; } }
        public override Color SeparatorLight { get { return Theme.Border; } }
    }
}
