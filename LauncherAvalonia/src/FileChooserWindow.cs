/*
 * Runs a modal file dialog in one of three modes: open a file, save a file, or pick a folder. The
 * constructor builds the toolbar, sidebar, center list, preview pane and footer, then calls
 * Navigate, which records history through SetDir and fills the list through Reload. Two sentinel
 * paths stand in for the This PC and Quick Access pages, which RenderGrouped draws as tile groups
 * in the same center host. Confirm or an activated row sets _result and closes the window, and
 * that value becomes the result of ShowDialog. A cut/copy path list and an open-with cache are
 * static, so every open dialog shares them.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using LauncherAvalonia.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FileView = LauncherAvalonia.Controls.FileListView.FileView;

namespace LauncherAvalonia;

/// 文件选择对话框：左侧位置栏 + 文件列表 + 预览窗格 + 地址栏/前进后退 + 类型筛选。
public sealed class FileChooserWindow : Window
{
    /// <summary>
    /// Picks what the list shows and how Confirm builds the result: PickFolder lists folders only
    /// and returns a folder, SaveFile returns a typed path, and OpenFile returns an existing file.
    /// </summary>
    public enum Mode { OpenFile, SaveFile, PickFolder }

    /// <summary>
    /// Sentinels are stored in _dir in place of a real path. The leading NUL character cannot occur
    /// in a file-system path, so neither value can match a real directory, and Navigate, Reload,
    /// SetView and Confirm compare _dir against them directly.
    /// </summary>
    private const string SentinelThisPc = "\0::此电脑::";
    private const string SentinelQuickAccess = "\0::快速访问::";

    private readonly Mode _mode;
    private readonly string[]? _exts;          // 例如 [".txt"]，小写带点
    private string _dir = "";
    private readonly List<string> _hist = new();
    private int _histIdx = -1;
    /// <summary>
    /// Restores the last view from settings when the saved name parses as a FileView, and otherwise
    /// starts in Details.
    /// </summary>
    private FileView _view = (Enum.TryParse<FileView>(AppSettings.Load().DialogView, out var sv) ? sv : FileView.Details);
    private bool _previewOn;
    /// <summary>
    /// Extension filter currently applied to files; it starts as _exts and becomes null when the
    /// user picks "all files" in the filter combo.
    /// </summary>
    private string[]? _activeExts;
    /// <summary>
    /// Wildcard typed into the name box, such as "*.md". While set it replaces _activeExts in
    /// Reload, and SetDir and a filter change clear it.
    /// </summary>
    private string? _userGlob;
    /// <summary>
    /// Both fields record how much the preview toggle widened the window, so that closing the pane
    /// shrinks it by exactly that amount.
    /// </summary>
    private bool _previewWidened;
    private double _previewAddedWidth;
    private List<Row> _rows = new();
    private Row? _selected;
    private string? _result;
    private readonly Button _back;
    private readonly Button _fwd;
    private readonly Button _up;
    private readonly Button _home;
    private readonly Button _refresh;
    private readonly BreadcrumbBar _crumb;
    private readonly Border _viewBtn;
    private readonly Border _previewBtn;
    private readonly PlacesSidebar _sidebar;
    private readonly ContentControl _centerHost;
    private readonly FileListView _listView;
    private readonly Border _previewPane;
    private readonly Image _previewImg;
    private readonly TextBlock _previewText;
    private readonly TextBlock _previewHint;
    private readonly FileNameBox _nameBox;
    private readonly ComboBox? _filterCombo;
    private readonly Button _ok;
    /// <summary>
    /// Generation counter for special pages: each This PC or Quick Access render bumps it, and an
    /// asynchronous network lookup whose captured value no longer matches drops its result.
    /// </summary>
    private int _specialToken;
    /// <summary>
    /// True while the This PC page is shown; BuildGroupDetails then uses only name and type
    /// columns, because drives and network places have no useful date or size.
    /// </summary>
    private bool _thisPcMode;
    /// <summary>
    /// Open-with results are cached per extension, compared case-insensitively. The cache is
    /// static, so it outlives this dialog and later dialogs reuse it.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<LauncherAvalonia.Platform.AppAssoc>> _openWithCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the cut/copy set for this dialog's menus. SetClip keeps one path here, and _clipCut
    /// says whether the next paste moves the item or copies it.
    /// </summary>
    private static readonly List<string> _clipPaths = new();
    private static bool _clipCut;
    /// <summary>
    /// Extensions without the dot that add the "run in terminal" item for a file;
    /// Shell.IsUnixExecutable can add it for other files.
    /// </summary>
    private static readonly HashSet<string> _scriptExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "sh","bash","zsh","fish","py","pyw","pl","rb","js","mjs","cjs","lua","php","r",
        "tcl","awk","ps1","bat","cmd"
    };

    /// <summary>
    /// Item in the type filter combo; a null Exts means no extension filter.
    /// </summary>
    private sealed record FilterOpt(string Label, string[]? Exts);

    /// <summary>
    /// Icon callback shared by the list view, the grouped details view and the tiles. Sizes of 40
    /// and up use extra-large shell icons, and smaller sizes use small ones. A .lnk file asks for
    /// its path-specific icon first and falls back to the generic .lnk icon. Any exception yields
    /// null, which makes callers draw a glyph instead.
    /// </summary>
    private static Avalonia.Media.IImage? RowIcon(object o, double size)
    {
        try
        {
            var r = (Row)o;
            var ext = System.IO.Path.GetExtension(r.Name);
            bool isLnk = System.String.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase);
            if (size >= 40)
                return r.IsDir ? ShellIcons.ForExtraLarge(true, "")
                    : (isLnk ? ShellIcons.ForPathExtraLarge(r.FullPath) ?? ShellIcons.ForExtraLarge(false, ".lnk")
                             : ShellIcons.ForExtraLarge(false, ext) ?? ShellIcons.ForFile(ext, true));
            return r.IsDir ? ShellIcons.ForFolder(false)
                : (isLnk ? ShellIcons.ForPath(r.FullPath, false) ?? ShellIcons.ForFile(".lnk", false)
                         : ShellIcons.ForFile(ext, false));
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the whole layout in code and ends by navigating to the start folder. The public
    /// static methods call this constructor and await ShowDialog.
    /// </summary>
    private FileChooserWindow(Mode mode, string title, string? startDir, string? defaultName, string[]? exts, string confirmText)
    {
        _mode = mode;
        // Normalizes extensions to lower case with a leading dot, so "TXT" and ".Md" become ".txt"
        // and ".md" and compare directly with ToLowerInvariant extensions in Reload. An empty or
        // null array means no filter.
        _exts = exts is { Length: > 0 } ? exts.Select(x => x.StartsWith('.') ? x.ToLowerInvariant() : "." + x.ToLowerInvariant()).ToArray() : null;
        _activeExts = _exts;

        Title = title;
        Width = 880; Height = 580; MinWidth = 640; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Res reads a brush from the application resources by key and returns the fallback brush
        // when the key is missing or is not a brush.
        Background = Res("B.WinBg", Brushes.White);
        // Pointer-over background for buttons carrying the "nav" class, applied to the template's
        // ContentPresenter. NavBtn adds that class to every back, forward, up, home and refresh
        // button.
        Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class("nav").Class(":pointerover")
            .Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
            { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                Res("B.SurfaceActive", Res("B.SelBg", Avalonia.Media.Brushes.Gainsboro))) } });

        // ---------- 顶部 ----------
        _back = NavBtn(0xE72B, "后退", () => GoHistory(-1));
        _fwd = NavBtn(0xE72A, "前进", () => GoHistory(1));
        _up = NavBtn(0xE70E, "上级", GoUp);
        _home = NavBtn(0xE80F, "主页", () => Navigate(HomeDir()));
        _refresh = NavBtn(0xE72C, "刷新", () => Reload(null));
        _crumb = new BreadcrumbBar();
        // Breadcrumb and sidebar clicks both go through Navigate, so they push history the same
        // way typed paths do.
        _crumb.NavigateRequested += p => Navigate(p);
        _viewBtn = IconBtn(0xE8A1, "查看方式");
        _viewBtn.PointerPressed += (_, _) => ShowViewMenu();
        _previewBtn = IconBtn(0xE890, "预览窗格");
        // The preview toggle only flips the flag; ApplyPreviewVisibility shows the pane, resizes
        // the window and refreshes the content.
        _previewBtn.PointerPressed += (_, _) => { _previewOn = !_previewOn; ApplyPreviewVisibility(); };

        var toolbar = new DockPanel { Margin = new Thickness(8, 8, 8, 6) };
        var leftNav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        leftNav.Children.Add(_back); leftNav.Children.Add(_fwd); leftNav.Children.Add(_up); leftNav.Children.Add(_home);
        var rightNav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        rightNav.Children.Add(_refresh); rightNav.Children.Add(_viewBtn); rightNav.Children.Add(_previewBtn);
        DockPanel.SetDock(leftNav, Dock.Left); DockPanel.SetDock(rightNav, Dock.Right);
        toolbar.Children.Add(leftNav); toolbar.Children.Add(rightNav);
        toolbar.Children.Add(new Border { Child = _crumb, Margin = new Thickness(6, 0, 0, 0) });

        // ---------- 左侧栏 + 右区 ----------
        _sidebar = new PlacesSidebar();
        _sidebar.NavigateRequested += p => Navigate(p);

        // Accessors hand each Row field to FileListView by column. RowIcon supplies icons, and the
        // null argument is passed through as-is.
        _listView = new FileListView(o => ((Row)o).Name, o => ((Row)o).IsDir,
            o => ((Row)o).Modified, o => ((Row)o).TypeStr, o => ((Row)o).SizeStr,
            o => ((Row)o).Size, o => ((Row)o).Time, null, RowIcon)
        {
            View = _view
        };
        // Only a Row selection updates state; clearing the selection leaves _selected and the name
        // box as they were.
        _listView.SelectionChanged += (_, _) => { if (_listView.SelectedItem is Row r) Select(r); };
        _listView.ItemActivated += (_, _) => OnActivate();
        _listView.MenuProvider = o => BuildContextMenu(o);
        _centerHost = new ContentControl { HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch, Content = _listView };

        _previewImg = new Image
        {
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MaxWidth = 260, MaxHeight = 280, IsVisible = false
        };
        _previewText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = Res("B.Text2", Brushes.Gray), IsVisible = false };
        _previewHint = new TextBlock { Text = "选择要预览的文件。", Foreground = Res("B.Text3", Brushes.Gray), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) };
        _previewPane = new Border { Width = 240, IsVisible = false, BorderBrush = Res("B.Border", Brushes.Gainsboro), BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(10), Child = new ScrollViewer { Content = new StackPanel { Children = { _previewHint, _previewImg, _previewText } } } };

        var body = new DockPanel();
        DockPanel.SetDock(_sidebar, Dock.Left);
        DockPanel.SetDock(_previewPane, Dock.Right);
        body.Children.Add(_sidebar);
        body.Children.Add(_previewPane);
        body.Children.Add(new Border
        {
            Child = _centerHost, BorderBrush = Res("B.Border", Brushes.Gainsboro), BorderThickness = new Thickness(1),
            Margin = new Thickness(8, 0, 8, 0)
        });

        // ---------- 底栏 ----------
        _nameBox = new FileNameBox { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, DirOnly = mode == Mode.PickFolder, IncludeFiles = mode != Mode.PickFolder, Text = defaultName ?? "" };
        _nameBox.Submitted += Confirm;
        _ok = new Button { Content = confirmText, MinWidth = 88 }; _ok.Classes.Add("new");
        _ok.Click += (_, _) => Confirm();
        var cancel = new Button { Content = "取消", MinWidth = 76 }; cancel.Classes.Add("outline");
        // Closing with null makes the awaited ShowDialog result null, which callers treat as
        // cancel.
        cancel.Click += (_, _) => { _result = null; Close(_result); };
        var bot = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { _ok, cancel }
        };

        // ---------- 文件名行右侧的类型筛选 ----------
        Grid nameRow;
        StackPanel footer;
        // The type filter appears only when extensions were given and the mode lists files.
        if (mode != Mode.PickFolder && _exts != null)
        {
            // Builds the label and tooltip from the normalized list, for example [".txt", ".md"]
            // gives "(*.txt;*.md) 类型".
            var globPat = "(" + string.Join(";", _exts.Select(e => "*" + e)) + ") 类型";
            _filterCombo = new ComboBox { Width = 170, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            _filterCombo.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilterOpt>((o, _) =>
            {
                var tb = new TextBlock { Text = o.Label, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
                tb.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                return tb;
            }, true);
            _filterCombo.Items.Add(new FilterOpt(globPat, _exts));
            _filterCombo.Items.Add(new FilterOpt("所有文件 (*.*)", null));
            _filterCombo.SelectedIndex = 0;
            ToolTip.SetTip(_filterCombo, globPat);
            // Changing the filter drops any typed wildcard so the chosen option takes effect, then
            // re-lists the same folder.
            _filterCombo.SelectionChanged += (_, _) => { _userGlob = null; _activeExts = (_filterCombo.SelectedItem as FilterOpt)?.Exts; Reload(null); };
        }
        nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _nameBox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        Grid.SetColumn(_nameBox, 0); nameRow.Children.Add(_nameBox);
        if (_filterCombo != null)
        {
            _filterCombo.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_filterCombo, 1); nameRow.Children.Add(_filterCombo);
        }
        bot.Margin = new Thickness(0, 8, 0, 0);
        footer = new StackPanel { Margin = new Thickness(10, 6, 10, 10) };
        footer.Children.Add(nameRow);
        footer.Children.Add(bot);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        var root = new DockPanel();
        root.Children.Add(toolbar);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

        // Ctrl+L or Alt+D focuses the address bar. Escape cancels. Browser Back or Alt+Left goes
        // back, and Alt+Right goes forward.
        KeyDown += (_, e) =>
        {
            if ((e.Key == Key.L && e.KeyModifiers == KeyModifiers.Control) || (e.Key == Key.D && e.KeyModifiers == KeyModifiers.Alt))
            { _crumb.FocusAddress(); e.Handled = true; }
            else if (e.Key == Key.Escape) { _result = null; Close(_result); }
            else if (e.Key == Key.BrowserBack || (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt)) { GoHistory(-1); e.Handled = true; }
            else if (e.Key == Key.Right && e.KeyModifiers == KeyModifiers.Alt) { GoHistory(1); e.Handled = true; }
        };

        // The first navigation pushes the first history entry, so the back button starts disabled.
        Navigate(ResolveStart(startDir));
        // 后台预热网络位置枚举
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            // Runs the network and remote-desktop enumeration once off the UI thread, so a later
            // This PC page does not wait as long for its second group; any error is discarded.
            try { LauncherAvalonia.Controls.CtrlUtil.NetworkAndRdpLocations(); } catch { }
        });
    }

    /// 打开文件。exts 形如 ".txt"；startDir 为空或不存在时取主目录。
    public static Task<string?> OpenFileAsync(Window owner, string? title = null, string[]? exts = null, string? startDir = null)
        => new FileChooserWindow(Mode.OpenFile, title ?? "打开", startDir, null, exts, "打开").ShowDialog<string?>(owner);

    /// <summary>
    /// Folder mode passes no extensions, so no filter combo is built and Reload lists directories
    /// only.
    /// </summary>
    public static Task<string?> PickFolderAsync(Window owner, string? title = null, string? startDir = null)
        => new FileChooserWindow(Mode.PickFolder, title ?? "选择文件夹", startDir, null, null, "选择文件夹").ShowDialog<string?>(owner);

    /// <summary>
    /// defaultName pre-fills the name box; Confirm combines a relative name with the current
    /// folder.
    /// </summary>
    public static Task<string?> SaveFileAsync(Window owner, string title, string defaultName, string[]? exts = null, string? startDir = null)
        => new FileChooserWindow(Mode.SaveFile, title, startDir, defaultName, exts, "保存").ShowDialog<string?>(owner);

    // =====================================================================
    // 导航 / 历史
    // =====================================================================

    private static string HomeDir()
    {
        // Falls back to a file-system root when the profile folder is missing or unresolved.
        var p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!Directory.Exists(p)) p = OperatingSystem.IsWindows() ? "C:\\" : "/";
        return p;
    }

    /// <summary>
    /// Any missing or empty start folder opens the home folder instead.
    /// </summary>
    private string ResolveStart(string? startDir)
        => string.IsNullOrEmpty(startDir) || !Directory.Exists(startDir) ? HomeDir() : startDir;

    /// <summary>
    /// Central entry for every move. Blank input is ignored, sentinels open their special pages,
    /// and a real folder is recorded and listed. Pass pushHist false when replaying history.
    /// </summary>
    private void Navigate(string path, bool pushHist = true)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Sentinels are checked before trimming and expansion, since either step could alter the
        // NUL-prefixed value.
        if (path == SentinelThisPc) { ShowThisPc(pushHist); return; }
        if (path == SentinelQuickAccess) { ShowQuickAccess(pushHist); return; }
        // Expands %NAME% style variables, so a typed "%USERPROFILE%\Downloads" resolves on
        // Windows. A path that is neither a folder nor a file is ignored silently.
        path = Environment.ExpandEnvironmentVariables(path.Trim());
        if (!Directory.Exists(path))
        {
            // 可能是文件完整路径：跳到父目录并选中
            if (File.Exists(path))
            {
                var parent = Path.GetDirectoryName(path);
                if (parent != null) { SetDir(parent, pushHist); Reload(Path.GetFileName(path)); }
            }
            return;
        }
        SetDir(path, pushHist);
        Reload(null);
    }

    /// <summary>
    /// Sets _dir, maintains the back/forward stack and refreshes both buttons. It does not list
    /// anything; callers follow it with Reload or a special-page render.
    /// </summary>
    private void SetDir(string path, bool pushHist)
    {
        _userGlob = null;
        _dir = path;
        if (pushHist)
        {
            // Navigating after going back discards the forward entries. For example, history
            // [A,B,C] at B followed by a move to D becomes [A,B,D] with D current.
            if (_histIdx < _hist.Count - 1) _hist.RemoveRange(_histIdx + 1, _hist.Count - _histIdx - 1);
            // A repeat of the newest entry is not added twice, so refreshing or re-entering the
            // same folder leaves history unchanged.
            if (_hist.Count == 0 || !string.Equals(_hist[^1], path, StringComparison.Ordinal))
            { _hist.Add(path); _histIdx = _hist.Count - 1; }
        }
        _back.IsEnabled = _histIdx > 0;
        _fwd.IsEnabled = _histIdx < _hist.Count - 1;
    }

    /// <summary>
    /// Moves the index first and then navigates without pushing, so SetDir only recomputes button
    /// states from the new index. Steps past either end are ignored.
    /// </summary>
    private void GoHistory(int delta)
    {
        var ni = _histIdx + delta;
        if (ni < 0 || ni >= _hist.Count) return;
        _histIdx = ni;
        Navigate(_hist[ni], pushHist: false);
    }

    /// <summary>
    /// Trims one trailing separator first, so "C:\foo\" yields "C:\". At a root the parent comes
    /// back empty or null and nothing happens.
    /// </summary>
    private void GoUp()
    {
        try
        {
            var parent = Path.GetDirectoryName(_dir.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.IsNullOrEmpty(parent)) Navigate(parent);
        }
        catch { }
    }

    // =====================================================================
    // 列表
    // =====================================================================

    private void Reload(string? selectName)
    {
        // A special page has no folder to list; a refresh or filter change redraws the page.
        if (_dir is SentinelThisPc or SentinelQuickAccess) { Navigate(_dir, false); return; }
        // Reload pushes the current folder into the breadcrumb, sidebar highlight and name-box
        // completion before listing. Special pages are redrawn through Navigate instead, which
        // keeps refresh and filter changes working there.
        _crumb.CurrentPath = _dir;
        _sidebar.SelectedPath = _dir;
        _nameBox.CurrentDir = _dir;

        var rows = new List<Row>();
        try
        {
            // Folders come first and then files, each sorted case-insensitively by full path.
            // Names starting with a dot are hidden in both.
            foreach (var d in Directory.EnumerateDirectories(_dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (Path.GetFileName(d).StartsWith('.')) continue;
                rows.Add(MakeRow(d, true));
            }
            // In folder mode files are not enumerated at all, so the filter and wildcard never
            // apply there.
            if (_mode != Mode.PickFolder)
            {
                foreach (var f in Directory.EnumerateFiles(_dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileName(f);
                    if (name.StartsWith('.')) continue;
                    // A typed wildcard takes precedence over the extension filter; without either,
                    // every non-hidden file is listed.
                    if (_userGlob != null)
                    {
                        if (!GlobMatch(name, _userGlob)) continue;
                    }
                    else if (_activeExts != null
                        && !_activeExts.Contains(Path.GetExtension(name).ToLowerInvariant())) continue;
                    rows.Add(MakeRow(f, false));
                }
            }
        }
        catch { /* 无权限等，照常显示空 */ }

        // Replaces the row set and clears the selection before rendering, so a stale Row from the
        // previous folder cannot stay selected. In folder mode the name box shows the current
        // folder as the default answer.
        _rows = rows;
        _selected = null;
        if (_mode == Mode.PickFolder) _nameBox.Text = _dir;
        RenderCenter();
        UpdatePreview(null);

        // After create, rename, paste or zip, the new item's name is reselected
        // case-insensitively. If no row has that name, nothing is selected.
        if (selectName != null)
        {
            var hit = rows.FirstOrDefault(r => string.Equals(r.Name, selectName, StringComparison.OrdinalIgnoreCase));
            if (hit != null) { _listView.SelectedItem = hit; Select(hit); }
        }
    }

    /// <summary>
    /// Overwrites the type column of every row in place and returns the same list, so it can wrap a
    /// row builder inline.
    /// </summary>
    private static List<Row> TagType(List<Row> rows, string type) { foreach (var r in rows) r.TypeStr = type; return rows; }

    /// <summary>
    /// Common setup for both special pages. The sentinel goes into history like a folder, the name
    /// box loses its current folder for relative completion, and the preview is reset.
    /// </summary>
    private void EnterSpecial(string sentinel, bool pushHist)
    {
        SetDir(sentinel, pushHist);
        _crumb.CurrentPath = sentinel;
        _sidebar.SelectedPath = sentinel;
        _nameBox.CurrentDir = "";
        _selected = null;
        UpdatePreview(null);
    }

    /// 此电脑: 本地驱动器即时显示; 网络位置/远程桌面枚举可能耗时, 异步追加分组.
    private void ShowThisPc(bool pushHist)
    {
        // Local drives render immediately as the only group. Network places are looked up on the
        // thread pool and appended as a second group when they arrive.
        EnterSpecial(SentinelThisPc, pushHist);
        _thisPcMode = true;
        // Captures this render's generation so a slower lookup cannot add its group to a page that
        // has since been redrawn.
        var tok = ++_specialToken;
        var groups = new List<(string, List<Row>, bool)>
        {
            ("驱动器", TagType(SpecialRows(CtrlUtil.DrivesLocal()), "本地磁盘"), false)
        };
        RenderGrouped(groups);
        // The continuation runs on the UI synchronization context, so it may change the groups
        // list and re-render controls directly.
        Task.Run(() => TagType(SpecialRows(CtrlUtil.NetworkAndRdpLocations()), "网络位置")).ContinueWith(t =>
        {
            // Another special-page render happened since this lookup started, so its rows are
            // stale and are dropped.
            if (tok != _specialToken) return;
            var net = t.Result;
            if (net.Count == 0) return; // 空网络不出分组标题
            groups.Add(("网络位置", net, false));
            RenderGrouped(groups);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Quick Access shows up to three groups: standard user folders as icons, frequently used
    /// folders as icons, and recent files in the current view. Empty frequent or recent groups are
    /// left out.
    /// </summary>
    private void ShowQuickAccess(bool pushHist)
    {
        EnterSpecial(SentinelQuickAccess, pushHist);
        _thisPcMode = false;
        // Bumping the generation cancels any network lookup still pending from a This PC page.
        _specialToken++;
        var groups = new List<(string, List<Row>, bool)>();
        groups.Add(("此电脑", SystemFolderRows(), true));
        var freq = FreqFolderRows();
        if (freq.Count > 0) groups.Add(("常用文件夹", freq, true));
        var recent = RecentFileRows();
        if (recent.Count > 0) groups.Add(("最近访问", recent, false));
        RenderGrouped(groups);
    }

    /// <summary>
    /// Known user folders, each shown under a fixed label instead of its folder name; missing ones
    /// are skipped.
    /// </summary>
    private List<Row> SystemFolderRows()
    {
        var rows = new List<Row>();
        // Adds a row only when the folder exists, then relabels it with the display name passed
        // in.
        void add(string label, string? p)
        {
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return;
            var r = MakeRow(p, true);
            r.Name = label;
            rows.Add(r);
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        add("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Downloads has no SpecialFolder value here, so it is built from the profile folder and
        // skipped when the profile path is empty.
        add("下载", string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Downloads"));
        add("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        add("图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        add("音乐", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        add("视频", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        return rows;
    }

    /// 常用文件夹: 访问记录中最近访问过的前 12 个目录.
    private List<Row> FreqFolderRows()
    {
        // Reads access records from settings, keeps existing folders, and takes the 12 with the
        // largest LastTicks. Any settings error yields an empty group.
        var rows = new List<Row>();
        try
        {
            var settings = AppSettings.Load();
            foreach (var r in settings.Access.Values
                .Where(a => a.IsDir && Directory.Exists(a.Path))
                .OrderByDescending(a => a.LastTicks)
                .Take(12))
            {
                var row = MakeRow(r.Path, true);
                // Labels a row with the last path segment. For a drive root that segment comes
                // back empty, so the full path is shown instead.
                row.Name = Path.GetFileName(r.Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : r.Path;
                rows.Add(row);
            }
        }
        catch { }
        return rows;
    }

    /// <summary>
    /// Turns named location pairs into folder rows that keep the given names, dropping entries
    /// whose folder does not exist right now.
    /// </summary>
    private List<Row> SpecialRows(IReadOnlyList<(string Name, string Path)> entries)
    {
        var rows = new List<Row>();
        foreach (var (name, p) in entries)
        {
            if (!Directory.Exists(p)) continue;
            var row = MakeRow(p, true);
            row.Name = name;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Same selection as FreqFolderRows but for files: up to 12 existing files, newest LastTicks
    /// first.
    /// </summary>
    private List<Row> RecentFileRows()
    {
        var rows = new List<Row>();
        try
        {
            var settings = AppSettings.Load();
            foreach (var r in settings.Access.Values
                .Where(a => !a.IsDir && File.Exists(a.Path))
                .OrderByDescending(a => a.LastTicks)
                .Take(12))
            {
                rows.Add(MakeRow(r.Path, false));
            }
        }
        catch { }
        return rows;
    }

    /// <summary>
    /// Draws a special page into the center host in place of the list view. Each group gets a
    /// header, then icon tiles, a details table, or tiles laid out for the current view.
    /// </summary>
    private void RenderGrouped(List<(string Title, List<Row> Rows, bool IconOnly)> groups)
    {
        // The previous tiles are discarded, so the remembered selected tile is cleared first.
        _grpSelTile = null;
        var details = _view == FileView.Details;
        var list = _view == FileView.List;
        var host = new StackPanel { Margin = new Thickness(8) };
        foreach (var (title, rows, iconOnly) in groups)
        {
            host.Children.Add(new TextBlock
            {
                Text = title, FontWeight = FontWeight.SemiBold,
                Foreground = Res("B.Text2", Brushes.Gray),
                Margin = new Thickness(4, 10, 0, 4)
            });
            // Icon-only groups stay as tiles even in Details or List view, using a medium, large
            // or small icon size from IconOnlyView.
            if (iconOnly)
            {
                // 图标分组只用图标视图平铺
                var iv = IconOnlyView();
                // Tiles wrap across the width; in List view the else branch stacks them vertically
                // instead.
                var wrapIcons = new WrapPanel();
                foreach (var r in rows)
                    wrapIcons.Children.Add(SpecialTileForView(r, iv));
                host.Children.Add(wrapIcons);
            }
            else if (details)
            {
                host.Children.Add(BuildGroupDetails(rows));
            }
            else
            {
                Panel wrap = !list
                    ? new WrapPanel()
                    : new StackPanel();
                foreach (var r in rows)
                    wrap.Children.Add(SpecialTile(r));
                host.Children.Add(wrap);
            }
        }
        var sv = new ScrollViewer { Content = host, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        // 空白处右击出空白处菜单(刷新/粘贴/在终端打开/属性...)
        sv.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Only right-button releases open the blank-area menu. Tiles mark their own right
            // clicks handled, and handledEventsToo is false, so this menu does not also open over
            // a tile.
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            ClearGrpSel();
            var f = BuildContextMenu(null);
            if (f != null) f.ShowAt(sv, true);
        }, RoutingStrategies.Bubble, handledEventsToo: false);
        _centerHost.Content = sv;
    }

    /// <summary>
    /// Only one special-page tile is highlighted at a time; this field remembers it so hover
    /// handlers can leave it alone.
    /// </summary>
    private Border? _grpSelTile;
    private void ClearGrpSel()
    { if (_grpSelTile != null) { _grpSelTile.Background = Brushes.Transparent; _grpSelTile = null; } }
    /// <summary>
    /// Clears the previous tile's highlight only when a different tile is picked, then paints the
    /// new one with the selection brush or a fixed light blue.
    /// </summary>
    private void SelectGrpTile(Border tile)
    {
        if (_grpSelTile != tile) ClearGrpSel();
        _grpSelTile = tile;
        tile.Background = Res("B.SelBg", new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse("#d8ecfd")));
    }

    private Control SpecialTile(Row r) => SpecialTileForView(r, _view);
    /// <summary>
    /// Maps a view to tile geometry. The arguments are icon size, cell width, cell height (or row
    /// height), max text lines and font size. NaN width means the tile has no fixed width and
    /// stretches.
    /// </summary>
    private Control SpecialTileForView(Row r, FileView v) => v switch
    {
        FileView.Large => SpecialVTile(r, 48, 112, 120, 2, 12.5),
        FileView.Medium => SpecialVTile(r, 40, 84, 98, 2, 12),
        FileView.Small => SpecialHTile(r, 16, 178, 30, 13),
        FileView.List => SpecialHTile(r, 16, double.NaN, 26, 13),
        _ => SpecialHTile(r, 16, double.NaN, 28, 13)
    };

    /// <summary>
    /// Icon-only groups allow just Large, Small or Medium; Details and List fall back to Medium.
    /// </summary>
    private FileView IconOnlyView() => _view switch { FileView.Large => FileView.Large, FileView.Small => FileView.Small, _ => FileView.Medium };

    // 分组的详情视图: 用 DataListView 渲染, 列取 Row 字段.
    private Control BuildGroupDetails(List<Row> rows)
    {
        // Name is the only column shared by both sets. This PC adds a type column, and other pages
        // add date, type and right-aligned size.
        var cols = _thisPcMode
            ? new[]
            {
                new LauncherAvalonia.Tools.ListColumn
                {
                    Title = "名称", Width = 0, Min = 200,
                    Text = o => ((Row)o).Name,
                    Icon = o => RowIcon(o, 16)!,
                    Glyph = o => ((Row)o).IsDir ? "📁" : "📄"
                },
                new LauncherAvalonia.Tools.ListColumn { Title = "类型", Width = 140, Min = 90, Text = o => ((Row)o).TypeStr }
            }
            : new[]
            {
                new LauncherAvalonia.Tools.ListColumn
                {
                    Title = "名称", Width = 0, Min = 200,
                    Text = o => ((Row)o).Name,
                    Icon = o => RowIcon(o, 16)!,
                    Glyph = o => ((Row)o).IsDir ? "📁" : "📄"
                },
                new LauncherAvalonia.Tools.ListColumn { Title = "修改日期", Width = 140, Min = 110, Text = o => ((Row)o).Modified },
                new LauncherAvalonia.Tools.ListColumn { Title = "类型", Width = 90, Min = 70, Text = o => ((Row)o).TypeStr },
                new LauncherAvalonia.Tools.ListColumn { Title = "大小", Width = 90, Min = 60, Align = Avalonia.Layout.HorizontalAlignment.Right,
                    Text = o => ((Row)o).SizeStr }
            };
        // Sizes the table to at most 16 rows of 26 units plus 32 for the header area. For example
        // 3 rows give 110 and 40 rows cap at 448.
        var dlv = new LauncherAvalonia.Tools.DataListView(cols)
        {
            ItemsSource = rows,
            Height = Math.Min(rows.Count, 16) * 26 + 32,
            RowMenuHugsText = true
        };
        dlv.RowDoubleTapped += (_, _) =>
        { if (dlv.SelectedItem is Row r) OpenSpecialRow(r); };
        dlv.RowMenuProvider = o => BuildContextMenu(o as Row);
        return dlv;
    }

    /// <summary>
    /// Gives a special-page tile its behavior: hover tint, left-press selection, right-click menu,
    /// double-click to open, and the full path as tooltip.
    /// </summary>
    private void WireTile(Border hit, Row r)
    {
        hit.Background = Brushes.Transparent;
        hit.Cursor = new Cursor(StandardCursorType.Hand);
        // Hover tinting skips the selected tile so it keeps its selection brush.
        hit.PointerEntered += (_, _) => { if (_grpSelTile != hit) hit.Background = Res("B.Surface3", Brushes.WhiteSmoke); };
        hit.PointerExited += (_, _) => { if (_grpSelTile != hit) hit.Background = Brushes.Transparent; };
        hit.PointerPressed += (_, _) => SelectGrpTile(hit);
        // A right click selects the tile before the menu opens, so the menu and the highlight
        // refer to the same item.
        hit.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            SelectGrpTile(hit);
            var f = BuildContextMenu(r);
            if (f != null) f.ShowAt(hit, true);
            // Marking the event handled keeps the enclosing ScrollViewer from opening the
            // blank-area menu on top of this one.
            e.Handled = true;
        };
        hit.DoubleTapped += (_, _) => OpenSpecialRow(r);
        ToolTip.SetTip(hit, r.FullPath);
    }

    // 中/大图标: 图标顶部 + 文字底部换行 (宽 = cellW - 12)
    private Control SpecialVTile(Row r, double icon, double cellW, double cellH, int maxLines, double font)
    {
        // Falls back to a folder or file glyph at 85% of the icon size when no shell icon is
        // available.
        var iconC = RowIcon(r, icon) is { } src
            ? new Image { Source = src, Width = icon, Height = icon, Stretch = Stretch.Uniform }
            : GlyphIcon.Make(r.IsDir ? 0xE8B7 : 0xE7C3, icon * 0.85, Res("B.Text2", Brushes.Gray));
        // Text width is the cell width minus 12, covering the 6-unit padding on each side. A Large
        // tile allows 100 units over two lines before the ellipsis.
        var name = new TextBlock
        {
            Text = r.Name, FontSize = font, TextAlignment = Avalonia.Media.TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxLines = maxLines,
            MaxWidth = cellW - 12, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        var sp = new StackPanel { Spacing = 4, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        sp.Children.Add(iconC); sp.Children.Add(name);
        var hit = new Border
        {
            Padding = new Thickness(6), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Child = sp
        };
        WireTile(hit, r);
        // The outer fixed-size cell keeps a grid in the WrapPanel, while the inner border sizes to
        // content and carries the highlight.
        return new Border { Width = cellW, Height = cellH, Margin = new Thickness(2), Background = Brushes.Transparent, Child = hit };
    }

    // 小/列表视图: 图标左 + 文字右, 横排
    private Control SpecialHTile(Row r, double icon, double w, double h, double font)
    {
        // The horizontal tile falls back to a glyph at full icon size.
        var iconC = RowIcon(r, icon) is { } src
            ? new Image
            {
                Source = src, Width = icon, Height = icon, Stretch = Stretch.Uniform,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }
            : GlyphIcon.Make(r.IsDir ? 0xE8B7 : 0xE7C3, icon, Res("B.Text2", Brushes.Gray));
        iconC.Margin = new Thickness(0, 0, 8, 0);
        var name = new TextBlock
        {
            Text = r.Name, FontSize = font, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            MaxWidth = 420, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Grid.SetColumn(iconC, 0); Grid.SetColumn(name, 1);
        inner.Children.Add(iconC); inner.Children.Add(name);
        var hit = new Border
        {
            Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(4), Height = h,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Child = inner
        };
        // Small view gives tiles a fixed 178-unit width so they line up in columns; List and
        // Details leave it unset.
        if (!double.IsNaN(w)) hit.Width = w;
        WireTile(hit, r);
        var outer = new Border { Margin = new Thickness(2), Background = Brushes.Transparent, Child = hit };
        // Without a fixed width the outer border stretches, so list-style tiles fill the row.
        if (double.IsNaN(w)) outer.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        return outer;
    }

    /// <summary>
    /// A folder opens in place. A file opens its parent folder, pushes it to history, and reselects
    /// the file there, because special pages cannot show a selection in the regular list.
    /// </summary>
    private void OpenSpecialRow(Row r)
    {
        if (r.IsDir) Navigate(r.FullPath);
        else
        {
            var parent = Path.GetDirectoryName(r.FullPath);
            if (parent != null) { SetDir(parent, true); Reload(Path.GetFileName(r.FullPath)); }
        }
    }

    /// <summary>
    /// Accepts several patterns separated by semicolons, as in "*.txt; *.md". The name matches when
    /// any trimmed, non-empty pattern matches; blank pieces are ignored.
    /// </summary>
    internal static bool GlobMatch(string name, string patterns)
    {
        foreach (var raw in patterns.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Trim();
            if (p.Length > 0 && GlobOne(name, p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive wildcard match where '?' is one character and '*' is any run, including
    /// none. Patterns have no escape character.
    /// </summary>
    private static bool GlobOne(string s, string p)
    {
        s = s.ToLowerInvariant();
        p = p.ToLowerInvariant();
        // star is the index of the latest '*' seen, or -1 if none; mark is the name position that
        // star is currently assumed to cover up to.
        int si = 0, pi = 0, star = -1, mark = 0;
        while (si < s.Length)
        {
            // A literal or '?' match advances both cursors.
            if (pi < p.Length && (p[pi] == '?' || p[pi] == s[si])) { si++; pi++; continue; }
            // On '*', remember where it and the name stand, then first try letting it match
            // nothing.
            if (pi < p.Length && p[pi] == '*') { star = pi; mark = si; pi++; continue; }
            // On a mismatch after a '*', let that star swallow one more character and retry. For
            // example, "report.txt" with "*.txt" advances mark until '.' lines up at index 6, and
            // the rest matches.
            if (star >= 0) { pi = star + 1; mark++; si = mark; continue; }
            return false;
        }
        while (pi < p.Length && p[pi] == '*') pi++;
        // Trailing stars match empty, so "a" matches "a*". Any other leftover pattern fails, so
        // "a" does not match "a?".
        return pi == p.Length;
    }

    /// <summary>
    /// Display data for one list entry. Name may be a friendly label rather than the file name, so
    /// code that opens or operates on an entry uses FullPath.
    /// </summary>
    private sealed class Row
    {
        public string Name = "", FullPath = "", Modified = "", TypeStr = "", SizeStr = "";
        public bool IsDir;
        public DateTime Time;
        public long Size;
    }

    /// <summary>
    /// Fills the display fields from the file system. An access error leaves the row with only its
    /// name, path and kind, and empty date, size and type.
    /// </summary>
    private static Row MakeRow(string full, bool isDir)
    {
        var r = new Row { Name = Path.GetFileName(full), FullPath = full, IsDir = isDir };
        try
        {
            if (isDir)
            {
                var di = new DirectoryInfo(full);
                r.Time = di.LastWriteTime;
                // The date text uses local LastWriteTime in a fixed "yyyy/MM/dd HH:mm" form; Time
                // keeps the raw value for sorting.
                r.Modified = r.Time.ToString("yyyy/MM/dd HH:mm");
                r.TypeStr = "文件夹";
            }
            else
            {
                var fi = new FileInfo(full);
                r.Time = fi.LastWriteTime;
                r.Modified = r.Time.ToString("yyyy/MM/dd HH:mm");
                r.Size = fi.Length;
                r.SizeStr = FmtSize(fi.Length);
                // Type text comes from the upper-cased extension, so "a.tar.gz" shows "GZ 文件" and
                // a file without an extension shows "文件".
                var ext = Path.GetExtension(full).TrimStart('.').ToUpperInvariant();
                r.TypeStr = ext.Length > 0 ? ext + " 文件" : "文件";
            }
        }
        catch { }
        return r;
    }

    /// <summary>
    /// Values under 1024 stay in bytes. Otherwise the value is divided by 1024 until it drops below
    /// 1024 or TB is reached, with at most one decimal. For example 1536 gives "1.5 KB" and 1048576
    /// gives "1 MB".
    /// </summary>
    internal static string FmtSize(long b)
    {
        if (b < 1024) return b + " B";
        string[] us = { "KB", "MB", "GB", "TB" };
        double d = b; int i = -1;
        // The cap stops at TB, so anything larger shows as thousands of TB.
        do { d /= 1024; i++; } while (d >= 1024 && i < us.Length - 1);
        return $"{d:0.#} {us[i]}";
    }

    /// <summary>
    /// Swaps the list view back in after a special page, then hands it the current rows.
    /// </summary>
    private void RenderCenter()
    {
        // The reference check skips reassigning Content when the list view is already there.
        if (!ReferenceEquals(_centerHost.Content, _listView)) _centerHost.Content = _listView;
        _listView.Items = _rows;
    }

    /// <summary>
    /// Records the selection and updates the name box. In folder mode only folders fill it, with
    /// their full path; in file modes only files fill it, with the bare name.
    /// </summary>
    private void Select(Row r)
    {
        _selected = r;
        if (_mode == Mode.PickFolder) { if (r.IsDir) _nameBox.Text = r.FullPath; }
        else if (!r.IsDir) _nameBox.Text = r.Name;
        UpdatePreview(r);
    }

    /// <summary>
    /// Double-click or Enter on a row. A shortcut that resolves to a folder, or a folder itself, is
    /// entered. In open mode a file ends the dialog, and in save mode it only copies the name.
    /// </summary>
    private void OnActivate()
    {
        var r = _selected;
        if (r == null) return;
        // 快捷方式解析到文件夹 → 进入
        if (LauncherAvalonia.Tools.ShortcutInfo.TryResolveDirectoryTarget(r.FullPath, out var lnkTarget)) { Navigate(lnkTarget); return; }

        // Folder rows are entered in every mode, so even folder mode needs the OK button to
        // return.
        if (r.IsDir) { Navigate(r.FullPath); return; }
        // Folder mode has no branch for files, so activating a file there does nothing.
        if (_mode == Mode.OpenFile) { _result = r.FullPath; Close(_result); }
        else if (_mode == Mode.SaveFile) _nameBox.Text = r.Name;
    }

    // 右键菜单:
    // 选中项 → 打开 / 剪切 / 复制 / 重命名 / 复制路径 / 发送到 / 属性;
    // 空白处 → 刷新 / 粘贴 / 新建 / 属性;
    // 末尾附查看方式子菜单.
    private void OpenRow(Row row)
    {
        // Unlike OnActivate, files are handed to the system's default handler rather than chosen,
        // so this only opens them and leaves the dialog running.
        if (LauncherAvalonia.Tools.ShortcutInfo.TryResolveDirectoryTarget(row.FullPath, out var lnkTarget)) { Navigate(lnkTarget); return; }
        if (row.IsDir) { Navigate(row.FullPath); return; }
        Shell.Open(row.FullPath, false, null);
    }

    /// <summary>
    /// Builds the right-click flyout for a row, or for blank space when item is not a Row. Both end
    /// with a view submenu. Callers may show the result or drop it.
    /// </summary>
    private Avalonia.Controls.Primitives.PopupFlyoutBase? BuildContextMenu(object? item)
    {
        // Menu item helper: a disabled item gets no click handler at all, so it never runs its
        // action.
        static Avalonia.Controls.MenuItem Item(string h, System.Action act, int glyph = 0, bool enabled = true, bool bold = false)
        {
            var mi = new Avalonia.Controls.MenuItem { Header = h, IsEnabled = enabled };
            if (glyph != 0) mi.Icon = GlyphIcon.MakeMenu(glyph);
            if (bold) mi.FontWeight = FontWeight.Bold;
            if (enabled) mi.Click += (_, _) => act();
            return mi;
        }
        static Avalonia.Controls.MenuItem Icon(Avalonia.Controls.MenuItem mi, int glyph)
        { mi.Icon = GlyphIcon.MakeMenu(glyph); return mi; }
        var m = new AccessKeyMenuFlyout();
        // Special pages keep a sentinel in _dir, which fails Directory.Exists, so folder-only
        // blank-space actions are disabled or hidden there.
        bool hasDir = _dir.Length > 0 && Directory.Exists(_dir);
        if (item is Row r)
        {
            // 快捷方式解析到文件夹时, 按文件夹处理
            bool lnkOk = LauncherAvalonia.Tools.ShortcutInfo.TryResolveDirectoryTarget(r.FullPath, out var lnkDir);
            // A shortcut to a folder is treated as that folder, so open, paste-into and terminal
            // target the resolved directory rather than the .lnk file.
            string? navigableDir = lnkOk ? lnkDir : (r.IsDir ? r.FullPath : null);
            if (navigableDir != null)
            {
                m.Items.Add(Item("打开(_O)", () => Navigate(navigableDir), 0xE8E5, bold: true));
                m.Items.Add(Item("在新标签打开(_T)", () => MainWin()?.OpenLocationInNewTab(navigableDir, null), 0xE710));
                // Picking a folder from the menu closes the dialog right away with that folder,
                // bypassing Confirm.
                if (_mode == Mode.PickFolder) m.Items.Add(Item("选择此文件夹(_S)", () => { _selected = r; _result = navigableDir; Close(_result); }, 0xE73E));
                m.Items.Add(Item("在终端打开(_E)", () => Shell.OpenTerminal(navigableDir), 0xE756));
            }
            else
            {
                m.Items.Add(Item("选中(_S)", () => { _selected = r; OnActivate(); }, 0xE73E, bold: true));
                m.Items.Add(Item("打开(_O)", () => OpenRow(r), 0xE8E5));
                m.Items.Add(Icon(BuildOpenWithMenu(r.FullPath), 0xE7AC));
                var ext = Path.GetExtension(r.FullPath).TrimStart('.').ToLowerInvariant();
                // Terminal run is offered for known script extensions and for files the shell
                // reports as Unix executables.
                if (_scriptExts.Contains(ext) || Shell.IsUnixExecutable(r.FullPath))
                    m.Items.Add(Item("用终端运行(_R)", () => Shell.RunInTerminal(r.FullPath), 0xE756));
            }
            m.Items.Add(new Avalonia.Controls.Separator());
            m.Items.Add(Item("剪切(_T)", () => SetClip(r.FullPath, true), 0xE8C6));
            m.Items.Add(Item("复制(_C)", () => SetClip(r.FullPath, false), 0xE8C8));
            // Paste-into appears only for folder targets and only when something has been cut or
            // copied.
            if (_clipPaths.Count > 0 && navigableDir != null) m.Items.Add(Item("粘贴到此文件夹(_P)", () => PasteInto(navigableDir), 0xE77F));
            m.Items.Add(Item("重命名(_M)", () => RenameRow(r), 0xE8AC));
            m.Items.Add(new Avalonia.Controls.Separator());
            if (navigableDir == null)
            {
                var parent = Path.GetDirectoryName(r.FullPath);
                if (!string.IsNullOrEmpty(parent)) m.Items.Add(Item("打开所在目录(_I)", () => Navigate(parent), 0xEC50));
            }
            m.Items.Add(Item("复制完整路径(_F)", () => CopyText(r.FullPath), 0xE71B));
            m.Items.Add(Item("在新标签中显示(_X)", () => MainWin()?.OpenLocationInNewTab(r.FullPath, r.FullPath), 0xEC50));
            m.Items.Add(new Avalonia.Controls.Separator());
            m.Items.Add(Icon(BuildSendToMenu(r.FullPath), 0xE72D));
            m.Items.Add(Item("创建桌面快捷方式(_K)", () => { if (!Shell.CreateDesktopShortcut(r.FullPath)) MsgBox("创建桌面快捷方式失败"); }, 0xE718));
            m.Items.Add(new Avalonia.Controls.Separator());
            m.Items.Add(Item("属性(_R)", () => ShowProps(new[] { r.FullPath }), 0xE946));
        }
        else
        {
            m.Items.Add(Item("刷新(_R)", () => Reload(null), 0xE72C));
            m.Items.Add(new Avalonia.Controls.Separator());
            // Blank-space paste targets the folder being shown and stays visible but disabled when
            // there is nothing to paste or no real folder.
            m.Items.Add(Item("粘贴(_P)", () => PasteInto(_dir), 0xE77F, hasDir && _clipPaths.Count > 0));
            if (hasDir)
            {
                m.Items.Add(Item("在终端打开(_E)", () => Shell.OpenTerminal(_dir), 0xE756));
                m.Items.Add(Item("在新标签打开(_T)", () => MainWin()?.OpenLocationInNewTab(_dir, null), 0xE710));
            }
            m.Items.Add(new Avalonia.Controls.Separator());
            // The "new" submenu and its items are all disabled on special pages, so folders and
            // files are only created in a real directory.
            var nw = new Avalonia.Controls.MenuItem { Header = "新建(_W)", IsEnabled = hasDir };
            nw.Icon = GlyphIcon.MakeMenu(0xE710);
            nw.Items.Add(Item("文件夹(_F)", NewFolder, 0xE8B7, hasDir));
            nw.Items.Add(Item("文本文档(_T)", NewTextFile, 0xE7C3, hasDir));
            m.Items.Add(nw);
            if (hasDir) m.Items.Add(Item("复制当前路径(_F)", () => CopyText(_dir), 0xE71B));
            if (hasDir) { m.Items.Add(new Avalonia.Controls.Separator()); m.Items.Add(Item("属性(_A)", () => ShowProps(new[] { _dir }), 0xE946)); }
        }
        // The view submenu marks the current view with a bullet and pads the others with spaces so
        // the labels line up.
        m.Items.Add(new Avalonia.Controls.Separator());
        var viewMenu = new Avalonia.Controls.MenuItem { Header = "查看方式(_V)" };
        Avalonia.Controls.MenuItem It(string h, FileView v)
        {
            var mi = new Avalonia.Controls.MenuItem { Header = (_view == v ? "● " : "    ") + h };
            mi.Click += (_, _) => SetView(v);
            return mi;
        }
        viewMenu.Items.Add(It("详细信息", FileView.Details));
        viewMenu.Items.Add(It("大图标", FileView.Large));
        viewMenu.Items.Add(It("中图标", FileView.Medium));
        viewMenu.Items.Add(It("小图标", FileView.Small));
        viewMenu.Items.Add(It("列表", FileView.List));
        m.Items.Add(viewMenu);
        return m;
    }

    /// 打开方式: 列出能打开该文件的应用 + 常用程序 + "选择其他程序…"。
    /// 子菜单首次展开时才加载.
    private Avalonia.Controls.MenuItem BuildOpenWithMenu(string path)
    {
        // Starts with one disabled placeholder item; the real entries are built on first open.
        var top = new Avalonia.Controls.MenuItem { Header = "打开方式(_H)" };
        var load = new Avalonia.Controls.MenuItem { Header = "(加载中…)", IsEnabled = false };
        top.Items.Add(load);
        // The flag makes the fill happen once per menu instance; reopening the submenu keeps the
        // built items.
        bool filled = false;
        top.SubmenuOpened += (_, _) =>
        {
            if (filled) return; filled = true;
            top.Items.Clear();
            var ext = Path.GetExtension(path);
            IReadOnlyList<LauncherAvalonia.Platform.AppAssoc> apps;
            // Looks up associated apps by extension first. On a miss it queries the platform and
            // caches even an empty result from a failure, so the same extension is not queried
            // again in this process.
            if (!_openWithCache.TryGetValue(ext, out apps!))
            {
                try { apps = LauncherAvalonia.Platform.FileAssociations.Current.GetOpenWith(path); }
                catch { apps = Array.Empty<LauncherAvalonia.Platform.AppAssoc>(); }
                _openWithCache[ext] = apps;
            }
            IReadOnlyList<LauncherAvalonia.Platform.AppAssoc> common;
            try { common = LauncherAvalonia.Platform.FileAssociations.Current.GetCommonApps(); }
            catch { common = Array.Empty<LauncherAvalonia.Platform.AppAssoc>(); }
            // Merges associated apps with common apps and keeps the first entry per executable,
            // compared case-insensitively. Entries without an executable path are dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<LauncherAvalonia.Platform.AppAssoc>();
            foreach (var a in apps.Concat(common))
                if (!string.IsNullOrEmpty(a.ExePath) && seen.Add(a.ExePath)) list.Add(a);
            if (list.Count == 0) { top.Items.Add(new Avalonia.Controls.MenuItem { Header = "(无可用程序)", IsEnabled = false }); }
            else foreach (var a in list)
            {
                var mi = new Avalonia.Controls.MenuItem { Header = a.DisplayName };
                mi.Click += (_, _) => { try { LauncherAvalonia.Platform.FileAssociations.Current.Launch(a, path); } catch { } };
                top.Items.Add(mi);
            }
            top.Items.Add(new Avalonia.Controls.Separator());
            // Lets the user browse for any program with a nested open dialog; on Windows the
            // browse is limited to .exe, .bat, .cmd and .com.
            var other = new Avalonia.Controls.MenuItem { Header = "选择其他程序…" };
            other.Click += async (_, _) =>
            {
                try
                {
                    var pick = await OpenFileAsync(this, "选择用来打开的程序",
                        exts: OperatingSystem.IsWindows() ? new[] { ".exe", ".bat", ".cmd", ".com" } : null);
                    if (!string.IsNullOrEmpty(pick)) Shell.OpenWith(pick, path);
                }
                catch { }
            };
            top.Items.Add(other);
        };
        return top;
    }

    /// 发送到: 桌面快捷方式 / 文档(复制) / 压缩文件夹。
    private Avalonia.Controls.MenuItem BuildSendToMenu(string path)
    {
        // The send-to submenu offers three targets: a desktop shortcut, a copy into Documents, and
        // a zip beside the item.
        var top = new Avalonia.Controls.MenuItem { Header = "发送到(_N)" };
        top.Icon = GlyphIcon.MakeMenu(0xE72D);
        var d = new Avalonia.Controls.MenuItem { Header = "桌面快捷方式(_D)" };
        d.Icon = GlyphIcon.MakeMenu(0xE8A7);
        d.Click += (_, _) => { if (!Shell.CreateDesktopShortcut(path)) MsgBox("创建桌面快捷方式失败"); };
        top.Items.Add(d);
        var docs = new Avalonia.Controls.MenuItem { Header = "文档(_O)" };
        docs.Icon = GlyphIcon.MakeMenu(0xE8A5);
        // Copies, not moves, into the Documents folder, creating it first if needed; failures are
        // reported in a message box.
        docs.Click += async (_, _) =>
        {
            var dest = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(dest)) { MsgBox("找不到文档目录"); return; }
            try
            {
                Directory.CreateDirectory(dest);
                await LauncherAvalonia.Vfs.VfsOps.TransferAsync(new[] { path }, dest, false);
            }
            catch (Exception ex) { MsgBox("发送到文档失败：" + ex.Message); }
        };
        top.Items.Add(docs);
        var zip = new Avalonia.Controls.MenuItem { Header = "压缩文件夹(_Z)" };
        zip.Icon = GlyphIcon.MakeMenu(0xE8B7);
        zip.Click += (_, _) => ZipPath(path);
        top.Items.Add(zip);
        return top;
    }

    /// <summary>
    /// Keeps a single path; a new cut or copy replaces the previous one.
    /// </summary>
    private void SetClip(string path, bool cut)
    {
        _clipPaths.Clear();
        _clipPaths.Add(path);
        _clipCut = cut;
    }

    /// 粘贴: 交给 VfsOps.TransferAsync; 剪切粘贴成功后清空剪贴内容
    private async Task PasteInto(string destDir)
    {
        // Does nothing without a pending item or an existing destination.
        if (_clipPaths.Count == 0 || !Directory.Exists(destDir)) return;
        // Snapshots the sources and the mode before awaiting, so a cut or copy made during the
        // transfer does not change this paste.
        var srcs = _clipPaths.ToList();
        bool move = _clipCut;
        try
        {
            await LauncherAvalonia.Vfs.VfsOps.TransferAsync(srcs, destDir, move);
            // Only a successful move empties the list; a copy can be pasted again.
            if (move) { _clipPaths.Clear(); _clipCut = false; }
            // Reselects the pasted item by the name of its first source, with trailing separators
            // trimmed so a folder path still yields its name.
            Reload(Path.GetFileName(srcs[0].TrimEnd('\\', '/')));
        }
        catch (Exception ex) { MsgBox("粘贴失败：" + ex.Message); }
    }

    /// 重命名: 交给 VfsOps.RenameAsync
    private async Task RenameRow(Row row)
    {
        // Empty, whitespace or unchanged input cancels the rename; otherwise the trimmed text is
        // used both for renaming and for reselecting.
        var input = await PromptAsync("重命名", row.Name);
        if (string.IsNullOrWhiteSpace(input) || input == row.Name) return;
        try
        {
            await LauncherAvalonia.Vfs.VfsOps.RenameAsync(row.FullPath, input.Trim());
            Reload(input.Trim());
        }
        catch (Exception ex) { MsgBox("重命名失败：" + ex.Message); }
    }

    /// 压缩文件夹: 压到所在目录；重名自动加序号
    private async Task ZipPath(string fullPath)
    {
        // Writes the archive next to the item and reselects it after listing. A path with no
        // parent is ignored, and any exception is shown in a message box.
        try
        {
            var parent = Path.GetDirectoryName(fullPath.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(parent)) return;
            var baseName = Path.GetFileNameWithoutExtension(fullPath.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(baseName)) baseName = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
            // The archive is named after the item without its extension, so "notes.txt" gives
            // "notes.zip". A dot-only name falls back to the full name.
            var zip = Path.Combine(parent, baseName + ".zip");
            // Existing names are skipped by numbering from 2: "a.zip", then "a (2).zip", "a
            // (3).zip" and so on.
            int n = 2; while (File.Exists(zip)) zip = Path.Combine(parent, $"{baseName} ({n++}).zip");
            bool isDir = Directory.Exists(fullPath);
            // Compression runs on the thread pool. Reload runs after the await, back in the
            // caller's context.
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create);
                if (isDir)
                {
                    var root = fullPath.TrimEnd('\\', '/');
                    foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        // Each entry is stored under the folder's own name with forward slashes,
                        // so unpacking recreates that top-level folder. Empty subfolders get no
                        // entry, since only files are enumerated.
                        var rel = Path.GetRelativePath(root, f);
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, f,
                            Path.GetFileName(root) + "/" + rel.Replace('\\', '/'));
                    }
                }
                else
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, fullPath, Path.GetFileName(fullPath));
            });
            Reload(Path.GetFileName(zip));
        }
        catch (Exception ex) { MsgBox("压缩失败：" + ex.Message); }
    }

    /// 属性: 非模态窗口（可开多个）
    private void ShowProps(System.Collections.Generic.IReadOnlyList<string> paths)
    {
        // Drops empty paths and does nothing if none remain. The properties window is shown
        // non-modally, so several can be open at once.
        var validPaths = paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (validPaths.Count == 0) return;
        new LauncherAvalonia.Tools.PropertiesWindow(validPaths, null).Show();
    }

    /// <summary>
    /// Minimal modal text prompt whose task yields the entered text, or null on cancel or close.
    /// </summary>
    private Task<string?> PromptAsync(string title, string initial)
    {
        // The completion source is resolved once. OK sets the text before closing, so the later
        // Closing fallback cannot override it.
        var tcs = new TaskCompletionSource<string?>();
        var box = new TextBox { Text = initial, MinWidth = 300 };
        var ok = new Button { Content = "确定", MinWidth = 76 }; ok.Classes.Add("new");
        var cancel = new Button { Content = "取消", MinWidth = 76 };
        var dlg = new Window
        {
            Title = title, SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 12,
                Children =
                {
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Children = { ok, cancel }
                    }
                }
            }
        };
        ok.Click += (_, _) => { tcs.TrySetResult(box.Text); dlg.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(null); dlg.Close(); };
        dlg.Opened += (_, _) => { box.SelectAll(); box.Focus(); };
        // Closing through the title bar or Escape has no button result, so this resolves the
        // prompt as cancelled.
        dlg.Closing += (_, _) => tcs.TrySetResult(null);
        // The dialog is not awaited here; callers await the returned task, which completes from
        // the button or close handlers.
        dlg.ShowDialog(this);
        return tcs.Task;
    }

    /// <summary>
    /// Places plain text on this window's clipboard. Without a top-level or clipboard it quietly
    /// does nothing.
    /// </summary>
    private void CopyText(string text)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } cb) return;
        var data = new Avalonia.Input.DataTransfer();
        data.Add(Avalonia.Input.DataTransferItem.CreateText(text));
        // The clipboard write is started without awaiting it.
        cb.SetDataAsync(data);
    }

    /// <summary>
    /// Creates a folder named "新建文件夹" in the current folder, numbering from 2 on clashes, then
    /// selects it. On special pages the folder check stops it early.
    /// </summary>
    private void NewFolder()
    {
        if (!Directory.Exists(_dir)) return;
        try
        {
            // Clash checks cover both folders and files, because neither may share the new name.
            var name = Path.Combine(_dir, "新建文件夹"); int n = 2;
            while (Directory.Exists(name) || File.Exists(name)) name = Path.Combine(_dir, $"新建文件夹 ({n++})");
            Directory.CreateDirectory(name);
            Reload(Path.GetFileName(name));
        }
        catch (Exception ex) { MsgBox("新建文件夹失败：" + ex.Message); }
    }

    /// <summary>
    /// Creates an empty text file, using the same numbering as NewFolder with the .txt extension
    /// kept after the number.
    /// </summary>
    private void NewTextFile()
    {
        if (!Directory.Exists(_dir)) return;
        try
        {
            // A clash adds the number before the extension, for example "新建文本文档 (2).txt".
            var file = Path.Combine(_dir, "新建文本文档.txt"); int n = 2;
            while (Directory.Exists(file) || File.Exists(file)) file = Path.Combine(_dir, $"新建文本文档 ({n++}).txt");
            File.WriteAllText(file, "");
            Reload(Path.GetFileName(file));
        }
        catch (Exception ex) { MsgBox("新建文本文件失败：" + ex.Message); }
    }

    /// 取主窗口: 先取 Owner, 否则取应用主窗口
    private LauncherAvalonia.MainWindow? MainWin()
        => Owner as LauncherAvalonia.MainWindow
        ?? (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            as LauncherAvalonia.MainWindow;

    /// <summary>
    /// Shows a modal notice owned by this dialog without awaiting it, so the calling handler
    /// continues immediately.
    /// </summary>
    private void MsgBox(string msg)
    {
        var ok = new Button { Content = "确定", MinWidth = 76, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        ok.Classes.Add("new");
        var dlg = new Window
        {
            Title = "提示", Width = 360, SizeToContent = Avalonia.Controls.SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Res("B.Surface", Brushes.White),
            Content = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 14,
                Children =
                {
                    new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Foreground = Res("B.Text", Brushes.Black) },
                    ok
                }
            }
        };
        ok.Click += (_, _) => dlg.Close();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Switches the view and saves it to settings so later dialogs open the same way; a settings
    /// error is ignored. Special pages are redrawn, because their tiles do not follow the list
    /// view's View property.
    /// </summary>
    private void SetView(FileView v)
    {
        _view = v;
        _listView.View = v;
        try { var s = AppSettings.Load(); s.DialogView = v.ToString(); s.Save(); } catch { }
        if (_dir == SentinelThisPc) ShowThisPc(false);
        else if (_dir == SentinelQuickAccess) ShowQuickAccess(false);
    }

    /// <summary>
    /// Toolbar version of the view submenu, anchored to the view button, with the same bullet
    /// marking.
    /// </summary>
    private void ShowViewMenu()
    {
        Avalonia.Controls.MenuItem It(string h, FileView v)
        {
            var mi = new Avalonia.Controls.MenuItem { Header = (_view == v ? "● " : "    ") + h };
            mi.Click += (_, _) => SetView(v);
            return mi;
        }
        new MenuFlyout
        {
            Items =
            {
                It("详细信息", FileView.Details), It("大图标", FileView.Large), It("中图标", FileView.Medium),
                It("小图标", FileView.Small), It("列表", FileView.List)
            }
        }.ShowAt(_viewBtn);
    }

    /// <summary>
    /// Shows or hides the preview pane and keeps the toggle button highlighted while it is on.
    /// Opening it widens the window once, and closing it undoes that widening.
    /// </summary>
    private void ApplyPreviewVisibility()
    {
        _previewPane.IsVisible = _previewOn;
        _previewBtn.Background = _previewOn
            ? Res("B.SelBg", Avalonia.Media.Brushes.LightBlue)
            : Avalonia.Media.Brushes.Transparent;
        if (_previewOn)
        {
            // 打开预览时加宽窗口, 但不超出屏幕工作区
            if (!_previewWidened)
            {
                // Without screen information the width is left unbounded, so the window grows by
                // the full pane width.
                double maxW = double.PositiveInfinity;
                try
                {
                    var wa = Screens.ScreenFromWindow(this)?.WorkingArea;
                    // Working-area pixels are divided by render scaling to get window units, minus
                    // a 40-unit margin. For example 1920 pixels at 1.5 scaling allow 1240.
                    if (wa != null) maxW = wa.Value.Width / RenderScaling - 40;
                }
                catch { }
                // Grows by the pane's 240 units, but no further than the screen allows. From 880
                // wide with a 1000 cap the window grows by only 120.
                double target = Math.Min(Width + _previewPane.Width, maxW);
                // The window is widened only when it can actually grow; otherwise the flag stays
                // false and the next opening tries again.
                if (target > Width) { _previewAddedWidth = target - Width; Width = target; _previewWidened = true; }
            }
            UpdatePreview(_selected);
        }
        else if (_previewWidened)
        {
            // Subtracts exactly what was added, so a user resize in between is kept apart from the
            // preview's share.
            Width -= _previewAddedWidth;
            _previewAddedWidth = 0;
            _previewWidened = false;
        }
    }

    /// <summary>
    /// Extensions previewed as images; other files go to the text or metadata branches.
    /// </summary>
    private static readonly HashSet<string> _imgExt = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico" };
    /// <summary>
    /// Extensions always previewed as text, whatever their size.
    /// </summary>
    private static readonly HashSet<string> _txtExt = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".md", ".log", ".json", ".xml", ".csv", ".ini", ".cs", ".js", ".ts", ".py",
          ".sh", ".html", ".css", ".yml", ".yaml", ".c", ".cpp", ".h", ".java", ".go", ".rs" };

    /// <summary>
    /// Fills the preview pane for a row. It does nothing while the pane is hidden, so
    /// ApplyPreviewVisibility refreshes the pane when it opens.
    /// </summary>
    private void UpdatePreview(Row? r)
    {
        // Every call first clears the previous image and text so content from an earlier row never
        // stays on screen.
        if (!_previewOn) return;
        _previewImg.IsVisible = false; _previewImg.Source = null;
        _previewText.IsVisible = false; _previewText.Text = "";
        // No selection shows the default hint, and a folder shows the word "文件夹" in its place.
        if (r == null || r.IsDir) { _previewHint.IsVisible = true; _previewHint.Text = r == null ? "选择要预览的文件。" : "文件夹"; return; }
        _previewHint.IsVisible = false;
        var ext = Path.GetExtension(r.FullPath);
        try
        {
            if (_imgExt.Contains(ext))
            {
                using var fs = File.OpenRead(r.FullPath);
                // Images over 12 MB (based on the Size read when the row was built) are decoded
                // straight to 260 pixels wide to limit memory; smaller ones are decoded in full
                // and scaled by the Image control.
                _previewImg.Source = r.Size > 12 * 1024 * 1024
                    ? Avalonia.Media.Imaging.Bitmap.DecodeToWidth(fs, 260)
                    : new Avalonia.Media.Imaging.Bitmap(fs);
                _previewImg.IsVisible = true;
            }
            else if (_txtExt.Contains(ext) || r.Size < 65536)
            {
                // Text preview reads only the first 2048 characters. Besides known text types, it
                // also applies to any file under 64 KB, so small binaries may show raw characters.
                var buf = new char[2048];
                using var sr = new StreamReader(r.FullPath);
                int n = sr.Read(buf, 0, buf.Length);
                _previewText.Text = new string(buf, 0, Math.Max(0, n));
                _previewText.IsVisible = true;
            }
            else
            {
                // Large files of other types show type, size and date instead of content.
                _previewText.Text = $"{r.TypeStr}\n{r.SizeStr}\n{r.Modified}";
                _previewText.IsVisible = true;
            }
        }
        catch { _previewText.Text = r.TypeStr + "\n" + r.SizeStr; _previewText.IsVisible = true; }
    }

    /// <summary>
    /// Computes _result for the current mode and closes only when it is non-null. Every early
    /// return keeps the dialog open.
    /// </summary>
    private void Confirm()
    {
        switch (_mode)
        {
            case Mode.PickFolder:
                // Folder mode returns a selected folder, or else the folder being shown. A
                // sentinel result, from a special page, is turned back into null.
                _result = (_selected is { IsDir: true } s) ? s.FullPath : _dir;
                // A special page is no folder, so confirming there picks nothing.
                if (_result is SentinelThisPc or SentinelQuickAccess) _result = null;
                break;
            case Mode.OpenFile:
                // The clicked file counts only while the box still holds its name; a typed name wins.
                if (_selected is { IsDir: false } f && _nameBox.Text == f.Name) _result = f.FullPath;
                else
                {
                    // Typed text is trimmed, and an empty box keeps the dialog open.
                    var t = (_nameBox.Text ?? "").Trim();
                    if (t.Length == 0) return;
                    // Removes one pair of surrounding double quotes, as in a pasted "C:\a
                    // b\x.txt".
                    if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') t = t[1..^1].Trim();
                    // A name containing '*' or '?' becomes a listing filter instead of a result.
                    // For example "C:\docs\*.md" moves to C:\docs and lists only .md files.
                    if (t.IndexOf('*') >= 0 || t.IndexOf('?') >= 0)
                    {
                        // A relative pattern is taken against the current folder before splitting
                        // it into folder and name.
                        var gfull = Path.IsPathRooted(t) ? t : Path.Combine(_dir, t);
                        var gdir = Path.GetDirectoryName(gfull);
                        var gname = Path.GetFileName(gfull);
                        if (string.IsNullOrEmpty(gname) || string.IsNullOrEmpty(gdir) || !Directory.Exists(gdir)) return;
                        // The folder is changed only when the pattern points somewhere else,
                        // compared case-insensitively without trailing separators.
                        if (!string.Equals(gdir.TrimEnd('\\', '/'), _dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                            SetDir(gdir, true);
                        // The wildcard is assigned after SetDir, because SetDir clears _userGlob.
                        _userGlob = gname;
                        Reload(null);
                        _nameBox.Text = gname;
                        return;
                    }
                    // A typed folder opens and the box clears. An existing file becomes the
                    // result.
                    var full = Path.IsPathRooted(t) ? t : Path.Combine(_dir, t);
                    if (System.IO.Directory.Exists(full)) { Navigate(full); _nameBox.Text = ""; return; }
                    if (File.Exists(full)) _result = full;
                    else
                    {
                        // A missing file in another existing folder moves there and keeps the file
                        // name in the box for another try. A missing file in the current folder
                        // keeps the dialog open unchanged.
                        var pdir = Path.GetDirectoryName(full);
                        if (!string.IsNullOrEmpty(pdir) && Directory.Exists(pdir)
                            && !string.Equals(pdir.TrimEnd('\\', '/'), _dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        { Navigate(pdir); _nameBox.Text = Path.GetFileName(full); return; }
                        return;
                    }
                }
                break;
            case Mode.SaveFile:
                // Save mode takes the typed name without checking whether the file exists. Rooted
                // paths are used as typed, and relative names are combined with the current
                // folder.
                var nm = (_nameBox.Text ?? "").Trim();
                // A relative name needs a folder, which a special page is not.
                if (nm.Length == 0 || (!Path.IsPathRooted(nm) && _dir is SentinelThisPc or SentinelQuickAccess)) return;
                // Example: "report.txt" in C:\work gives C:\work\report.txt.
                _result = Path.IsPathRooted(nm) ? nm : Path.Combine(_dir, nm);
                break;
        }
        // The window result goes back through ShowDialog to the awaiting Open, Save or Pick
        // caller.
        if (_result != null) Close(_result);
    }

    // =====================================================================
    // 控件工厂
    // =====================================================================

    private static Avalonia.Media.IBrush Res(string key, Avalonia.Media.IBrush fallback)
        => Application.Current?.Resources.TryGetResource(key, null, out var v) == true
           && v is Avalonia.Media.IBrush br ? br : fallback;

    /// 工具栏右侧的图标按钮: 悬浮时高亮; 预览按钮在预览打开时保持高亮.
    private Avalonia.Controls.Border IconBtn(int glyph, string tip)
    {
        // A bordered glyph used as a toolbar button, clicked through PointerPressed rather than a
        // Button click.
        var b = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(5),
            Background = Brushes.Transparent,
            Child = GlyphIcon.Make(glyph, 16, Res("B.Text2", Brushes.Gray)),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(b, tip);
        // The hover tint applies only while the background is transparent, so the preview button's
        // active highlight is not replaced.
        b.PointerEntered += (_, _) => { if (ReferenceEquals(b.Background, Brushes.Transparent))
            b.Background = Res("B.SurfaceActive", Res("B.SelBg", Brushes.WhiteSmoke)); };
        // Leaving the button clears the tint, except for the preview button while preview is on,
        // which keeps its active brush.
        b.PointerExited += (_, _) => { if (!_previewOn || !ReferenceEquals(b, _previewBtn))
            b.Background = Brushes.Transparent; };
        return b;
    }

    /// <summary>
    /// Toolbar navigation button built from a glyph; the action runs on click.
    /// </summary>
    private Button NavBtn(int glyph, string tip, Action act)
    {
        var b = new Button
        {
            Content = GlyphIcon.Make(glyph, 16, Res("B.Text2", Brushes.Gray))
        };
        // The "nav" class ties the button to the pointer-over style that the constructor adds to
        // the window.
        b.Classes.Add("nav");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => act();
        return b;
    }
}
