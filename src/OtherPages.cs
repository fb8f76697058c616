/*
 * Lists and removes installed Windows app packages, and provides a leftover-cleanup page with two
 * small owner-drawn controls. AppxRepository runs a generated PowerShell script from a temporary
 * file on a pool thread, parses its tab-separated lines into AppxEntry objects, and hands them
 * back through Dispatcher before raising Changed. Removal works the same way: a per-call script
 * prints a RESULT marker, and the C# side searches the output for it. CleanupPage runs
 * LeftoverScanner off the UI thread and marshals the results back with BeginInvoke, and rescans
 * after every delete so the list matches what is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Welraro.Interop;

namespace Welraro.SoftManager {
/// <summary>
/// Holds the last scan result; callers read All, IsLoading, IsLoaded and Error after Changed fires,
/// and set Dispatcher first if Apply must run on a particular thread.
/// </summary>
public class AppxRepository
{
    public readonly List<AppxEntry> All = new List<AppxEntry>();
    /// <summary>
    /// Set only by LoadAsync and cleared by Apply; a second LoadAsync while this is true does
    /// nothing.
    /// </summary>
    public bool IsLoading;
    public bool IsLoaded;
    public string Error = "";
    /// <summary>
    /// Receives a callback from the worker thread and is expected to run it elsewhere; when null,
    /// Apply runs directly on the pool thread.
    /// </summary>
    public Action<Action> Dispatcher;

    public event EventHandler Changed;

    public void LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        // Scan is slow (it starts PowerShell), so it runs on the thread pool; an exception leaves
        // result null and turns the message into error.
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<AppxEntry> result = null;
            string error = null;
            try { result = Scan(); }
            catch (Exception ex) { error = ex.Message; Logger.Write("扫描系统应用异常：" + ex); }
            if (Dispatcher != null) Dispatcher(delegate { Apply(result, error); });
            else Apply(result, error);
        });
    }

    /// <summary>
    /// Clears All even when result is null, so a failed scan leaves an empty list with Error set
    /// and IsLoaded still true.
    /// </summary>
    private void Apply(List<AppxEntry> result, string error)
    {
        IsLoading = false;
        IsLoaded = true;
        All.Clear();
        if (result != null) All.AddRange(result);
        Error = error ?? "";
        if (Changed != null) Changed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared by all instances; the listing script never changes, so it is built once.
    /// </summary>
    private static string _cachedScript;

    private static string BuildScript()
    {
        // This cache check is not locked, so two threads building at the same moment would each
        // build an equal script and one would win.
        if (_cachedScript != null) return _cachedScript;
        StringBuilder b = new StringBuilder();
        b.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
        // Package names and publishers can contain non-ASCII text, so output is forced to UTF-8
        // for the parser.
        b.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
        b.AppendLine("$pkgs = @()");
        // If the all-users query throws, the script falls back to listing only the current user's
        // packages.
        b.AppendLine("try { $pkgs = Get-AppxPackage -AllUsers -ErrorAction Stop } catch { $pkgs = Get-AppxPackage -ErrorAction SilentlyContinue }");
        b.AppendLine("foreach ($p in $pkgs) {");
        b.AppendLine("  $parts = @($p.Name, $p.PackageFullName, $p.Version.ToString(), $p.Publisher, $p.InstallLocation, [string]$p.IsFramework, [string]$p.NonRemovable)");
        b.AppendLine("  foreach ($part in $parts) { if ($null -eq $part) { $part = '' } }");
        // Joins the seven fields with a tab and turns any CR or LF inside a field into a space, so
        // each package becomes exactly one line that Scan can split into seven columns.
        b.AppendLine("  ($parts -join [char]9) -replace \"[`r`n]\", ' '");
        b.AppendLine("}");
        _cachedScript = b.ToString();
        return _cachedScript;
    }

    public static List<AppxEntry> Scan()
    {
        // Uses a fixed temp file name, written without a BOM, and deletes it best-effort once the
        // run returns.
        string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welraro_appx_list.ps1");
        System.IO.File.WriteAllText(tmp, BuildScript(), new System.Text.UTF8Encoding(false));
        int code;
        string output = Ps.RunFile(tmp, 120000, out code);
        try { System.IO.File.Delete(tmp); } catch { }

        List<AppxEntry> list = new List<AppxEntry>();
        // Empty output is treated as a failure rather than as "no packages"; the exception reaches
        // LoadAsync and becomes Error.
        if (String.IsNullOrEmpty(output)) throw new Exception("未能读取系统应用列表（PowerShell 返回为空）");

        string[] lines = output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string[] cols = line.Split('\t');
            // Lines with fewer than seven columns are skipped, and extra columns are ignored.
            if (cols.Length < 7) continue;
            AppxEntry e = new AppxEntry();
            e.Name = cols[0].Trim();
            e.FullName = cols[1].Trim();
            e.Version = cols[2].Trim();
            e.Publisher = cols[3].Trim();
            e.InstallLocation = cols[4].Trim();
            // PowerShell prints booleans as "True"/"False", so the flags are parsed by text match;
            // anything else reads as false.
            e.IsFramework = cols[5].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            e.NonRemovable = cols[6].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            e.DisplayName = AppxCatalog.FriendlyName(e.Name);
            // Entries without a Name or FullName are dropped after being built, so DisplayName
            // lookup still runs for them.
            if (String.IsNullOrEmpty(e.Name) || String.IsNullOrEmpty(e.FullName)) continue;
            list.Add(e);
        }

        // The same package can be listed more than once; entries are keyed by FullName ignoring
        // case, and the first one seen is kept.
        Dictionary<string, AppxEntry> map = new Dictionary<string, AppxEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (AppxEntry e in list)
        {
            if (!map.ContainsKey(e.FullName)) map[e.FullName] = e;
        }

        List<AppxEntry> result = map.Values.ToList();
        foreach (AppxEntry e in result)
        {
            // Icons are loaded only after de-duplication, so each package gets one bitmap.
            e.Icon = LoadIcon(e);
        }
        result.Sort(delegate(AppxEntry a, AppxEntry b)
        {
            // false sorts before true, so ordinary apps come first and framework packages after,
            // each group ordered by Title in the current culture ignoring case.
            int kind = a.IsFramework.CompareTo(b.IsFramework);
            if (kind != 0) return kind;
            return String.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
        });
        Logger.Write("扫描系统应用完成：" + result.Count + " 项");
        return result;
    }

    /// <summary>
    /// Tries each candidate under InstallLocation in order and returns the first that exists and
    /// loads; any error on one candidate moves on to the next, and with no usable file a generated
    /// "apps" glyph is returned.
    /// </summary>
    private static Bitmap LoadIcon(AppxEntry entry)
    {
        if (!String.IsNullOrEmpty(entry.InstallLocation))
        {
            string[] candidates =
            {
                System.IO.Path.Combine("Assets", "Square44x44Logo.png"),
                System.IO.Path.Combine("Assets", "Logo.png"),
                "Square44x44Logo.png", "Logo.png",
                System.IO.Path.Combine("Assets", "Square44x44Logo.scale-200.png"),
                System.IO.Path.Combine("Assets", "Square44x44Logo.targetsize-48.png"),
                System.IO.Path.Combine("Assets", "Square44x44Logo.targetsize-96.png")
            };
            foreach (string rel in candidates)
            {
                try
                {
                    string path = System.IO.Path.Combine(entry.InstallLocation, rel);
                    if (!System.IO.File.Exists(path)) continue;
                    // The source image is disposed right after scaling, which releases the file
                    // lock Image.FromFile holds.
                    using (Image img = Image.FromFile(path))
                    {
                        // The size is Theme.S(32) but never below 24: if Theme.S(32) gives 48 the
                        // icon is 48, and if it gave 20 it would be raised to 24.
                        return IconLoader.Scale(img, Math.Max(24, Theme.S(32)));
                    }
                }
                catch { }
            }
        }

        return IconLoader.Fallback(Math.Max(24, Theme.S(32)), "apps", Theme.TealSoft, Theme.Accent);
    }

    /// <summary>
    /// Returns true when the script printed an OK marker; message then tells whether the app was
    /// removed for all users or only the current one, and otherwise carries the PowerShell error
    /// text.
    /// </summary>
    public static bool Remove(AppxEntry entry, out string message)
    {
        message = "";
        // The name is placed inside a single-quoted PowerShell string, where a quote is escaped by
        // doubling it: a'b becomes 'a''b'.
        string name = entry.FullName.Replace("'", "''");
        StringBuilder b = new StringBuilder();
        b.AppendLine("$ErrorActionPreference = 'Continue'");
        b.AppendLine("$p = '" + name + "'");
        b.AppendLine("try {");
        // Removing for all users is tried first; if it throws, the inner try removes the package
        // for the current user only.
        b.AppendLine("  Remove-AppxPackage -Package $p -AllUsers -ErrorAction Stop");
        b.AppendLine("  'RESULT:OK-ALL'");
        b.AppendLine("} catch {");
        b.AppendLine("  try {");
        b.AppendLine("    Remove-AppxPackage -Package $p -ErrorAction Stop");
        b.AppendLine("    'RESULT:OK-USER'");
        b.AppendLine("  } catch { 'RESULT:FAIL ' + $_.Exception.Message }");
        b.AppendLine("}");
        string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welraro_appx_remove.ps1");
        System.IO.File.WriteAllText(tmp, b.ToString(), new System.Text.UTF8Encoding(false));
        int code;
        string output = Ps.RunFile(tmp, 300000, out code);
        try { System.IO.File.Delete(tmp); } catch { }
        Logger.Write("移除系统应用：" + entry.FullName + Environment.NewLine + output);
        // "RESULT:OK" matches both OK-ALL and OK-USER, and the more specific marker is checked
        // next to pick the message.
        if (output.IndexOf("RESULT:OK", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            message = output.IndexOf("RESULT:OK-ALL", StringComparison.OrdinalIgnoreCase) >= 0
                ? "已为所有用户移除该应用。"
                : "已为当前用户移除该应用。";
            return true;
        }
        int idx = output.IndexOf("RESULT:FAIL", StringComparison.OrdinalIgnoreCase);
        // Takes everything after the FAIL marker as the message; when no marker was printed, the
        // raw output is passed through Ui.Trim with 400, or a fixed text is used if the output is
        // empty.
        if (idx >= 0) message = output.Substring(idx + "RESULT:FAIL".Length).Trim();
        else message = String.IsNullOrEmpty(output) ? "移除失败（无返回信息）" : Ui.Trim(output, 400);
        return false;
    }

    /// <summary>
    /// Removes the provisioned copy of the package so new user profiles do not get it; the
    /// installed copy for existing users is left to Remove.
    /// </summary>
    public static bool RemoveProvisioned(AppxEntry entry, out string message)
    {
        message = "";
        // The trailing _* makes -like match the provisioned packages of exactly this Name, whatever
        // their version, and not others whose names merely start with it.
        string name = entry.Name.Replace("'", "''") + "_*";
        StringBuilder b = new StringBuilder();
        // With 'Stop', an error in the query also ends the script before the marker, so a failed
        // lookup reports false.
        b.AppendLine("$ErrorActionPreference = 'Stop'");
        b.AppendLine("$found = @(Get-AppxProvisionedPackage -Online | Where-Object { $_.PackageName -like '" + name + "' })");
        // A failed removal stops the script, and nothing matched prints nothing, so this marker
        // is printed only when every matching package was removed.
        b.AppendLine("if ($found.Count -gt 0) { $found | Remove-AppxProvisionedPackage -Online -ErrorAction Stop; 'RESULT:DONE' }");
        string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welraro_appx_provision.ps1");
        System.IO.File.WriteAllText(tmp, b.ToString(), new System.Text.UTF8Encoding(false));
        int code;
        string output = Ps.RunFile(tmp, 300000, out code);
        try { System.IO.File.Delete(tmp); } catch { }
        Logger.Write("移除预装包：" + entry.Name + Environment.NewLine + output);
        // When no package matched, the script prints nothing and this returns false with the
        // generic failure text.
        if (output.IndexOf("RESULT:DONE", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            message = "已移除预装包，新用户登录后不会再自动安装该应用。";
            return true;
        }
        message = String.IsNullOrEmpty(output) ? "操作失败" : Ui.Trim(output, 400);
        return false;
    }
}

// =====================================================================
// 基础控件
// =====================================================================

public class CardPanel : Panel
{
    /// <summary>
    /// A logical value, passed through Theme.S each time the panel is painted.
    /// </summary>
    public int Radius = 10;
    public Color BorderColor = Theme.Border;
    public Color FillColor = Theme.Card;

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
    }

    /// <summary>
    /// All drawing happens here: the panel is cleared to its parent's colour so the corners outside
    /// the rounded shape blend in, then the shape is filled and outlined.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Quality(g);
        g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
        // Math.Max keeps the rectangle at least 1×1 so a zero-sized panel still gets a valid shape
        // to draw.
        Rectangle r = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height));
        Theme.FillRound(g, r, Theme.S(Radius), FillColor);
        Theme.StrokeRound(g, r, Theme.S(Radius), BorderColor, 1f);
    }

    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); }
}

public class CheckLine : Control
{
    private bool _checked;
    /// <summary>
    /// The setter repaints and raises CheckedChanged only when the value actually changes, so
    /// assigning the same value is silent.
    /// </summary>
    public bool Checked
    {
        get { return _checked; }
        set
        {
            if (_checked != value)
            {
                _checked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
    }
    public event EventHandler CheckedChanged;

    public CheckLine()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        Font = Theme.Body;
        Height = Theme.S(26);
    }

    /// <summary>
    /// Toggles on mouse down through the Checked setter, so a click also raises CheckedChanged; a
    /// disabled control ignores clicks.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (Enabled) Checked = !_checked;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Quality(g);
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        int box = Theme.S(16);
        // Centres the box vertically: with a height of 26 and a box of 16 (if Theme.S returns its
        // argument) the box starts at y = 5.
        Rectangle b = new Rectangle(0, (Height - box) / 2, box, box);
        if (_checked)
        {
            Theme.FillRound(g, b, Theme.S(4), Theme.Accent);
            // The check glyph is inset by Theme.S(3) on every side of the filled box.
            Glyph.Draw(g, "check", new RectangleF(b.X + Theme.S(3), b.Y + Theme.S(3), box - Theme.S(6), box - Theme.S(6)), Theme.White, Theme.SF(1.9f));
        }
        else
        {
            Theme.FillRound(g, b, Theme.S(4), Theme.Card);
            Theme.StrokeRound(g, b, Theme.S(4), Enabled ? Theme.BorderStrong : Theme.Border, 1.2f);
        }
        // The label starts Theme.S(8) to the right of the box and fills the rest of the width,
        // drawn fainter when disabled.
        Theme.Text(g, Text, Font, Enabled ? Theme.Muted : Theme.Faint,
            new Rectangle(box + Theme.S(8), 0, Width - box - Theme.S(8), Height),
            StringAlignment.Near, StringAlignment.Center);
    }
}

// =====================================================================
// 残留清理页
// =====================================================================

public class CleanupPage : PageBase
{
    /// <summary>
    /// The same "cleanup" key is used when the page reports its item count through
    /// Host.UpdateNavCount.
    /// </summary>
    public override string NavKey { get { return "cleanup"; } }
    public override string PageTitle { get { return "残留清理"; } }
    public override string PageSubtitle { get { return "扫描系统中失效的启动项、孤立的卸载信息与空目录，释放被占用的列表记录。"; } }

    private FlatButton _scan;
    private FlatButton _delete;
    private FlatButton _selectAll;
    private DataListView _list;
    private EmptyState _empty;
    private Label _countLabel;
    private Rectangle _cardRect;
    /// <summary>
    /// The items from the latest scan; FillList builds the rows from it and UpdateSelection reads
    /// its count.
    /// </summary>
    private List<LeftoverItem> _items = new List<LeftoverItem>();
    /// <summary>
    /// True from StartScan until the results are applied; it blocks a second scan and keeps the
    /// delete and select-all buttons off.
    /// </summary>
    private bool _scanning;

    public CleanupPage(MainForm host) : base(host)
    {
        _scan = new FlatButton(); _scan.Text = "开始扫描"; _scan.GlyphId = "sparkle"; _scan.Kind = ButtonKind.Primary;
        _scan.Click += delegate { StartScan(); };
        Controls.Add(_scan);

        _selectAll = new FlatButton(); _selectAll.Text = "全选"; _selectAll.Kind = ButtonKind.Secondary; _selectAll.Enabled = false;
        _selectAll.Click += delegate
        {
            // Each row is selected here, and UpdateSelection is then called so the buttons and
            // count reflect the new selection.
            foreach (ListViewItem item in _list.Items) item.Selected = true;
            UpdateSelection();
        };
        Controls.Add(_selectAll);

        _delete = new FlatButton(); _delete.Text = "删除选中"; _delete.GlyphId = "trash-small"; _delete.Kind = ButtonKind.Danger; _delete.Enabled = false;
        _delete.Click += delegate { DeleteSelected(); };
        Controls.Add(_delete);

        _countLabel = new Label();
        _countLabel.AutoSize = false;
        _countLabel.BackColor = Theme.Bg;
        _countLabel.ForeColor = Theme.Muted;
        _countLabel.Font = Theme.Small;
        _countLabel.TextAlign = ContentAlignment.MiddleLeft;
        Controls.Add(_countLabel);

        _list = new DataListView();
        _list.SetRowHeight(Theme.S(32));
        _list.Columns.Add("类型", Theme.S(100));
        _list.Columns.Add("项目", Theme.S(240));
        _list.Columns.Add("位置", Theme.S(420));
        _list.Columns.Add("说明", Theme.S(200));
        _list.SelectedIndexChanged += delegate { UpdateSelection(); };
        Controls.Add(_list);

        _empty = new EmptyState();
        _empty.GlyphId = "sparkle";
        _empty.Title = "还没有扫描";
        _empty.Subtitle = "点击“开始扫描”，查找失效的启动项和孤立的卸载注册表项。";
        Controls.Add(_empty);

        LayoutControls();
        UpdateSelection();
    }

    /// <summary>
    /// Only resets the status text while nothing has been scanned and no scan is running, so an
    /// earlier result stays on screen.
    /// </summary>
    public override void OnActivated() { UpdateSelection(); if (_items.Count == 0 && !_scanning) SetStatus("就绪", "尚未扫描", Theme.Accent); }
    public override void OnRefreshRequested() { StartScan(); }

    /// <summary>
    /// Lays out top to bottom: the scan button at the top right, the info card at 70, the list
    /// filling the space down to 58 above the bottom, and the count label and buttons in the
    /// footer.
    /// </summary>
    private void LayoutControls()
    {
        int top = Theme.S(70);
        _scan.SetBounds(Width - Theme.S(124), Theme.S(6), Theme.S(124), Theme.S(34));
        // The card rectangle is kept for OnPaint, which draws the card itself, so painting relies
        // on this having run.
        Rectangle card = _cardRect = new Rectangle(0, top, Width, Theme.S(76));
        int listTop = card.Bottom + Theme.S(14);
        int listBottom = Height - Theme.S(58);
        _list.SetBounds(0, listTop, Width, Math.Max(Theme.S(80), listBottom - listTop));
        // The empty-state panel covers exactly the list area and sits in front of it; StartScan
        // switches which of the two is visible.
        _empty.Bounds = _list.Bounds;
        _empty.BringToFront();
        _countLabel.SetBounds(0, Height - Theme.S(46), Theme.S(400), Theme.S(30));
        _delete.SetBounds(Width - Theme.S(130), Height - Theme.S(50), Theme.S(130), Theme.S(36));
        _selectAll.SetBounds(Width - Theme.S(130) - Theme.S(10) - Theme.S(80), Height - Theme.S(50), Theme.S(80), Theme.S(36));
        _list.Columns[0].Width = Theme.S(100);
        _list.Columns[1].Width = Theme.S(240);
        // The location column takes the width not used by the other three columns (100+240+200 =
        // 540), the scrollbar and a small margin, with 260 as a floor; at a width of 1200 and a
        // 17-pixel scrollbar that is 1200-540-17-4 = 639.
        _list.Columns[2].Width = Math.Max(Theme.S(260), Width - Theme.S(540) - SystemInformation.VerticalScrollBarWidth - Theme.S(4));
        _list.Columns[3].Width = Theme.S(200);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutControls(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Theme.Quality(g);

        DrawHeading(g);
        Theme.FillRound(g, _cardRect, Theme.S(10), Theme.Card);
        Theme.StrokeRound(g, _cardRect, Theme.S(10), Theme.Border, 1f);

        RectangleF iconBox = new RectangleF(_cardRect.X + Theme.S(16), _cardRect.Y + Theme.S(16), Theme.S(44), Theme.S(44));
        // A corner radius of 22 on a 44-wide box turns the icon background into a circle.
        Theme.FillRound(g, iconBox, Theme.S(22), Theme.TealSoft);
        Glyph.Draw(g, "sparkle", new RectangleF(iconBox.X + Theme.S(12), iconBox.Y + Theme.S(12), Theme.S(20), Theme.S(20)), Theme.Accent, Theme.SF(1.8f));
        Theme.Text(g, "扫描系统残留", Theme.BodyBold, Theme.Ink,
            new Rectangle(_cardRect.X + Theme.S(74), _cardRect.Y + Theme.S(12), Theme.S(300), Theme.S(22)), StringAlignment.Near, StringAlignment.Center);
        Theme.Text(g, "检查失效的启动项、找不到安装目录的卸载记录，以及残留的快捷方式。",
            Theme.Small, Theme.Muted,
            new Rectangle(_cardRect.X + Theme.S(74), _cardRect.Y + Theme.S(34), Width - Theme.S(96), Theme.S(20)), StringAlignment.Near, StringAlignment.Center);
        Theme.Text(g, "删除前请确认路径；系统目录会自动跳过。", Theme.Tiny, Theme.Faint,
            new Rectangle(_cardRect.X + Theme.S(74), _cardRect.Y + Theme.S(52), Width - Theme.S(96), Theme.S(16)), StringAlignment.Near, StringAlignment.Center);
    }

    /// <summary>
    /// Shows a busy empty state, runs LeftoverScanner.SystemScan on a pool thread, then applies the
    /// results on the UI thread through BeginInvoke, because the list and buttons belong to that
    /// thread.
    /// </summary>
    private void StartScan()
    {
        if (_scanning) return;
        _scanning = true;
        _scan.Enabled = false;
        _list.Visible = false;
        _empty.Visible = true;
        _empty.Title = "正在扫描系统残留…";
        _empty.Subtitle = "检查启动项、卸载注册表和快捷方式。";
        _empty.SetBusy(true);
        SetStatus("正在扫描系统残留…", "请稍候", Theme.Accent);

        ThreadPool.QueueUserWorkItem(delegate
        {
            List<LeftoverItem> result = new List<LeftoverItem>();
            string error = null;
            // If the scan throws, result stays the empty list created above, so the page shows the
            // error in the empty state rather than an old list.
            try { result = LeftoverScanner.SystemScan(null); }
            catch (Exception ex) { error = ex.Message; }
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate
            {
                _scanning = false;
                _scan.Enabled = true;
                _items = result;
                FillList();
                _empty.SetBusy(false);
                _list.Visible = _items.Count > 0;
                _empty.Visible = _items.Count == 0;
                if (error != null) { _empty.Title = "扫描失败"; _empty.Subtitle = error; }
                else if (_items.Count == 0) { _empty.Title = "没有发现残留"; _empty.Subtitle = "系统比较干净，无需清理。"; }
                if (error != null) SetStatus("扫描失败", error, Theme.Danger);
                else SetStatus("扫描完成", "发现 " + _items.Count + " 项", Theme.Success);
                Host.UpdateNavCount("cleanup", _items.Count);
            });
        });
    }

    /// <summary>
    /// Rebuilds every row from _items; BeginUpdate/EndUpdate keep the list from redrawing once per
    /// row.
    /// </summary>
    private void FillList()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (LeftoverItem it in _items)
        {
            ListViewItem row = new ListViewItem(it.KindText);
            row.SubItems.Add(Ui.Trim(it.Title, 120));
            row.SubItems.Add(Ui.Trim(it.Path, 240));
            row.SubItems.Add(Ui.Trim(it.Detail, 120));
            // The row keeps its LeftoverItem in Tag, which DeleteSelected reads back to know what
            // to delete.
            row.Tag = it;
            row.ToolTipText = it.Detail + Environment.NewLine + it.Path;
            // Every found item starts selected, so pressing delete right after a scan targets all
            // of them.
            row.Selected = true;
            _list.Items.Add(row);
        }
        _list.EndUpdate();
        _list.FitLastColumn();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        int selected = _list.SelectedItems.Count;
        _delete.Enabled = selected > 0 && !_scanning;
        _selectAll.Enabled = _list.Items.Count > 0 && !_scanning;
        // Shows one of three texts: scanning, not yet scanned, or totals such as "共 5 项 · 已选 3 项"
        // for 5 items with 3 selected.
        _countLabel.Text = _items.Count == 0 ? (_scanning ? "正在扫描…" : "尚未扫描")
            : "共 " + _items.Count + " 项 · 已选 " + selected + " 项";
    }

    /// <summary>
    /// Deletes the selected items one by one on the UI thread after a confirmation, counts
    /// successes, lists each failure with its message, and then rescans so the list reflects what
    /// is left.
    /// </summary>
    private void DeleteSelected()
    {
        List<LeftoverItem> targets = new List<LeftoverItem>();
        foreach (ListViewItem row in _list.SelectedItems)
        {
            LeftoverItem it = row.Tag as LeftoverItem;
            if (it != null) targets.Add(it);
        }
        // Nothing to do when no selected row carries a LeftoverItem, so no dialog is shown.
        if (targets.Count == 0) return;
        if (!AppDialog.ConfirmDanger(this, "删除残留",
            "将永久删除选中的 " + targets.Count + " 个项目，且无法撤销。\r\n\r\n其中可能包含注册表项或目录，请确认后再继续。", "确认删除"))
            return;

        int ok = 0;
        List<string> failed = new List<string>();
        Cursor = Cursors.WaitCursor;
        foreach (LeftoverItem it in targets)
        {
            string message;
            if (LeftoverScanner.Delete(it, out message)) ok++;
            else failed.Add(it.Title + "：" + message);
        }
        Cursor = Cursors.Default;

        if (failed.Count > 0)
        {
            AppDialog.Show(this, "部分项目未能删除", "已删除 " + ok + " 项，" + failed.Count + " 项失败（可能被占用或权限不足）：", DialogIcon.Warning,
                new string[] { "知道了" }, 0, failed, null);
        }
        else
        {
            AppDialog.Success(this, "清理完成", "已删除 " + ok + " 个残留项目。");
        }
        // Rescans after both full and partial success, so items that were deleted disappear and
        // failed ones stay listed.
        StartScan();
    }
}

}
