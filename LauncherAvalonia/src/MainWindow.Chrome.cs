using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LauncherAvalonia.Controls;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

// The window's chrome and shared state: settings, resources, title bar, navigation row,
// breadcrumb, favourites, sidebar, status line and per-folder preferences.
public partial class MainWindow
{
    internal static AppSettings _settings = AppSettings.Load();
    internal static readonly List<MainWindow> _windows = new();
    // Only a Linux probe can find the tray missing; elsewhere the tray is taken as present.
    static bool _trayUsable = true;

    /// <summary>The settings that the password manager keeps its generator and lock time in.</summary>
    internal AppSettings OptSettings => _settings;

    static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff", ".heic", ".heif", ".avif", ".svg" };
    static readonly HashSet<string> ScriptExts = new(StringComparer.OrdinalIgnoreCase) { "sh", "bash", "zsh", "py", "pl", "rb", "ps1", "bat", "cmd", "js", "command" };
    static readonly HashSet<string> ExeExt = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".com", ".bat", ".cmd", ".msi", ".ps1", ".scr", ".lnk" };
    static readonly HashSet<string> _pseudoFs = new(StringComparer.OrdinalIgnoreCase) { "proc", "sysfs", "tmpfs", "devtmpfs", "devpts", "cgroup", "cgroup2", "overlay", "squashfs", "securityfs", "pstore", "debugfs", "tracefs", "mqueue", "hugetlbfs", "configfs", "fusectl", "autofs", "binfmt_misc", "bpf", "nsfs", "ramfs", "efivarfs", "rpc_pipefs" };
    static readonly HashSet<string> _netFs = NetworkIo.LinuxNetworkFileSystems;
    static readonly Type? _bclFolderT = typeof(IStorageItem).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFolder");
    static readonly Type? _bclFileT = typeof(IStorageItem).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile");
    static string MqLogPath => Path.Combine(Path.GetTempPath(), "fm-marquee.log");
    IBrush _execBrush = Brushes.SeaGreen;
    IBrush DropHiBrush => Res("B.AccentSoft2", Brushes.LightBlue);

    IBrush Res(string key, IBrush fallback) => CtrlUtil.Res(key, fallback);

    static string FmtSize(long b) => FileChooserWindow.FmtSize(b);

    static Button DialogButton(string text, bool primary) => MakeDialogButton(text, primary);

    MenuItem Mi(string header, Action act, int glyph)
    {
        var mi = new MenuItem { Header = header, Icon = MenuIcon(glyph) };
        mi.Click += (_, _) => act();
        return mi;
    }

    static object MenuIcon(int glyph) => GlyphIcon.MakeMenu(glyph);

    /// <summary>A menu icon that shows a tick when the item is the chosen one.</summary>
    object CheckIcon(int glyph, bool on) => on ? GlyphIcon.Make(0xE73E, 15, _accent) : MenuIcon(glyph);

    Control SidebarChevron(bool open) => new TextBlock { FontFamily = _ico, FontSize = 10, Width = 14, Foreground = _text3, VerticalAlignment = VerticalAlignment.Center, Text = char.ConvertFromUtf32(open ? 0xE70D : 0xE76C), Cursor = new Cursor(StandardCursorType.Hand) };

    static void SyncChevron(Control chevron, bool open)
    {
        if (chevron is TextBlock tb) tb.Text = char.ConvertFromUtf32(open ? 0xE70D : 0xE76C);
    }

    /// <summary>The type shown in the Type column and used to sort by type.</summary>
    static string TypeOf(Entry e)
    {
        if (e.IsDrive) return "驱动器";
        if (e.IsDir) return "文件夹";
        var ext = Path.GetExtension(e.Name).TrimStart('.');
        return ext.Length > 0 ? ext.ToUpperInvariant() + " 文件" : "文件";
    }

    static string GlyphFor(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".ico" or ".svg" or ".tif" or ".tiff" or ".heic" or ".heif" or ".avif" => "\uEB9F",
        ".mp4" or ".mkv" or ".avi" or ".mov" or ".wmv" or ".webm" or ".flv" => "\uE714",
        ".mp3" or ".wav" or ".flac" or ".aac" or ".ogg" or ".m4a" => "\uE8D6",
        ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".tgz" or ".bz2" or ".xz" => "\uF012",
        ".exe" or ".msi" or ".appimage" or ".sh" or ".bat" or ".cmd" or ".ps1" => "\uE756",
        ".pdf" => "\uEA90",
        _ => "\uE7C3",
    };

    static int GlyphCp(string glyph) => string.IsNullOrEmpty(glyph) ? 0xE7C3 : char.ConvertToUtf32(glyph, 0);

    void ResolveResources()
    {
        _folder = Res("B.FolderIcon", _folder);
        _file = Res("B.FileIcon", _file);
        _text = Res("B.Text", _text);
        _dim = Res("B.Text2", _dim);
        _text3 = Res("B.Text3", _text3);
        _soft = Res("B.BorderSoft", _soft);
        _accent = Res("B.Accent", _accent);
        _drive = Res("B.Text2", _drive);
        _good = Res("B.Good", _good);
        _execBrush = Res("B.Good", _execBrush);
        // The glyphs are icon-font code points, so the icon font is used rather than F.Icons.
        _ico = CtrlUtil.IconFont();
    }

    // ---------------- Title bar ----------------

    void WireChrome()
    {
        _titleBar = this.FindControl<Border>("TitleBar")!;
        _btnMin.Click += (_, _) => WindowState = WindowState.Minimized;
        _btnMax.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        this.FindControl<Button>("BtnClose")!.Click += (_, _) => Close();
        _titleBar.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_titleBar).Properties.IsLeftButtonPressed || e.Source is Visual v && v.FindAncestorOfType<Button>(true) != null) return;
            if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return; }
            // The drag starts only after the pointer moves a little, so a double-click still
            // reaches the title bar.
            _titleDragArmed = true; _titlePressPos = e.GetPosition(this); _titlePressArgs = e;
        };
        _titleBar.PointerMoved += (_, e) =>
        {
            if (!_titleDragArmed || _titlePressArgs == null) return;
            var p = e.GetPosition(this);
            if (Math.Abs(p.X - _titlePressPos.X) < 4 && Math.Abs(p.Y - _titlePressPos.Y) < 4) return;
            _titleDragArmed = false;
            if (OperatingSystem.IsWindows() && TryGetPlatformHandle()?.Handle is { } h && h != IntPtr.Zero)
            {
                // The native caption drag keeps Aero snap working.
                ReleaseCapture();
                SendMessage(h, 0x00A1 /* WM_NCLBUTTONDOWN */, (IntPtr)2 /* HTCAPTION */, IntPtr.Zero);
            }
            else BeginMoveDrag(_titlePressArgs);
        };
        _titleBar.PointerReleased += (_, _) => _titleDragArmed = false;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty) _btnMax.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        };

        // With no system frame, the outer 6 px of the window resize it.
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            var edge = EdgeAt(e.GetPosition(this));
            var cur = edge switch
            {
                WindowEdge.West or WindowEdge.East => StandardCursorType.SizeWestEast,
                WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
                WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
                WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
                WindowEdge.SouthWest => StandardCursorType.BottomLeftCorner,
                WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
                _ => StandardCursorType.Arrow,
            };
            if (cur == _edgeCursor) return;
            _edgeCursor = cur;
            Cursor = cur == StandardCursorType.Arrow ? null : new Cursor(cur);
        }, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (EdgeAt(e.GetPosition(this)) is { } edge && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                BeginResizeDrag(edge, e);
            }
        }, RoutingStrategies.Tunnel);
    }

    WindowEdge? EdgeAt(Point p)
    {
        if (WindowState != WindowState.Normal || !CanResize) return null;
        const double m = 6;
        bool l = p.X < m, r = p.X > Bounds.Width - m, t = p.Y < m, b = p.Y > Bounds.Height - m;
        if (t && l) return WindowEdge.NorthWest;
        if (t && r) return WindowEdge.NorthEast;
        if (b && l) return WindowEdge.SouthWest;
        if (b && r) return WindowEdge.SouthEast;
        if (l) return WindowEdge.West;
        if (r) return WindowEdge.East;
        if (t) return WindowEdge.North;
        if (b) return WindowEdge.South;
        return null;
    }

    static Window BuildExitConfirmDialog(out Button ok, out Button cancel)
    {
        var text = new TextBlock { Text = "确定要退出 LightExplorer 吗？\n退出后托盘图标、全局快捷键和剪贴板记录都会停止。", FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        ok = MakeDialogButton("退出", true);
        cancel = MakeDialogButton("取消", false);
        cancel.IsCancel = true;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        btns.Children.Add(cancel); btns.Children.Add(ok);
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(text); body.Children.Add(btns);
        var okBtn = ok;
        okBtn.AttachedToVisualTree += (_, _) => okBtn.Focus();
        // Only asked while a window is open (ConfirmExitAsync returns first otherwise).
        return _windows[0].NewDialog("退出", body, 420, 170);
    }

    /// <summary>
    /// Moves the data folder (the settings' data page and the first-run choice), then restarts
    /// the program with --relaunch so every store opens the new folder.
    /// </summary>
    internal async Task<DataMigrationResult> MigrateDataDirectoryAsync(string target, IProgress<DataMigrationProgress>? progress)
    {
        var r = await DataDirectoryService.MigrateAsync(target, progress);
        if (!r.Success) return r;
        try
        {
            SaveSettings();
            var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            // Started as "dotnet LightExplorer.dll", the host needs the program's path again.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") psi.ArgumentList.Add(typeof(Program).Assembly.Location);
            psi.ArgumentList.Add("--relaunch");
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            // Without the restart the old process keeps running on the new root; a later move
            // must stay possible.
            DataDirectoryService.ReleaseMigrationLockAfterRestartFailure();
            return r with { Message = r.Message + "\n自动重启失败，请手动重启程序：" + ex.Message };
        }
        ExitApp();
        return r;
    }

    /// <summary>Opens a path in the first window, as the tray and the second-instance pipe do.</summary>
    public void OpenPathInManager(string path)
    {
        ActivateFromTray();
        OpenExternalPath(path);
    }

    // ---------------- Navigation row ----------------

    void WireNav()
    {
        _btnBack.Click += (_, _) => GoBack();
        _btnFwd.Click += (_, _) => GoForward();
        _btnUp.Click += (_, _) => GoUp();
        _btnRefresh.Click += (_, _) => Refresh();
        this.FindControl<Button>("BtnTabList")!.Click += (_, _) => ShowTabList();
        this.FindControl<Button>("BtnRecent")!.Click += (_, _) => ShowRecentClosed();
        _btnNew.Click += (_, _) =>
        {
            var mf = new AccessKeyMenuFlyout();
            mf.Items.Add(Mi("文件夹(_F)", () => _ = CreateFolder(), 0xE8B7));
            mf.Items.Add(Mi("文本文档(_T)", () => _ = CreateFile("新建文本文档.txt"), 0xE7C3));
            mf.ShowAt(_btnNew);
        };
        _btnCut.Click += (_, _) => SetClip(true);
        _btnCopy.Click += (_, _) => SetClip(false);
        _btnPaste.Click += (_, _) => _ = Paste();
        _btnRename.Click += (_, _) => _ = RenameSelected();
        _btnDelete.Click += (_, _) => _ = DeleteSelected();
        _btnSort.Click += (_, _) => { var mf = new AccessKeyMenuFlyout(); AddSortItems(mf.Items); mf.ShowAt(_btnSort); };
        _btnView.Click += (_, _) => { var mf = new AccessKeyMenuFlyout(); AddViewItems(mf.Items); mf.ShowAt(_btnView); };
        _btnPreview.Click += (_, _) => TogglePreview();
        _addrBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; CommitAddress(_addrBox.Text ?? ""); }
            else if (e.Key == Key.Escape) { e.Handled = true; EndAddressEdit(); }
        };
        _addrBox.LostFocus += (_, _) => EndAddressEdit();
        _userChip.PointerPressed += (_, _) => OpenTool("::login");
        // Tunnel: the window sees the keys before the list's ScrollViewer scrolls with them.
        AddHandler(KeyDownEvent, OnMainKeyDown, RoutingStrategies.Tunnel);
        KeyUp += OnKeyUp;
        var scroll = this.FindControl<ScrollViewer>("ListScroll")!;
        scroll.AddHandler(ContextRequestedEvent, (_, e) =>
        {
            if (e.Handled || IsSpecialPage) return;
            e.Handled = true;
            BuildBlankMenu().ShowAt(scroll, true);
        }, RoutingStrategies.Bubble);
        _preview.IsVisible = _settings.ShowPreview;
        WireSearch();
        WireAddressSuggestions();
        BuildFaves();
        RefreshUserChip();
    }

    void AddViewItems(ItemCollection items)
    {
        foreach (var (label, mode, glyph) in new[] { ("详细信息(_D)", ViewMode.Detail, 0xE8EF), ("大图标(_L)", ViewMode.Large, 0xE8B9), ("中等图标(_M)", ViewMode.Medium, 0xE8A9), ("小图标(_S)", ViewMode.Small, 0xE8FD), ("列表(_I)", ViewMode.List, 0xE8FD), ("内容(_T)", ViewMode.Content, 0xE8A1) })
        {
            var mi = new MenuItem { Header = label, Icon = CheckIcon(glyph, _view == mode) };
            mi.Click += (_, _) => SetView(mode);
            items.Add(mi);
        }
        items.Add(new Separator());
        var compact = new MenuItem { Header = "紧凑模式(_C)", Icon = CheckIcon(0xE8A9, _compact) };
        compact.Click += (_, _) => { _compact = !_compact; _settings.Compact = _compact; PersistSettings(); ReloadView(); };
        items.Add(compact);
    }

    void SetView(ViewMode mode)
    {
        _view = mode;
        _settings.View = mode.ToString();
        SaveDirPref();
        ReloadView();
    }

    void TogglePreview()
    {
        _settings.ShowPreview = !_settings.ShowPreview;
        PersistSettings();
        _btnPreview.Classes.Set("on", _settings.ShowPreview);
        _preview.IsVisible = _settings.ShowPreview;
        if (_settings.ShowPreview) UpdatePreview();
    }

    void BeginAddressEdit()
    {
        _addrBox.Text = _current.StartsWith("::") ? "" : _current;
        _addrBox.IsVisible = true;
        _crumbs.IsVisible = false;
        _addrBox.Focus();
        _addrBox.SelectAll();
    }

    void EndAddressEdit()
    {
        if (!_addrBox.IsVisible) return;
        _addrBox.IsVisible = false;
        _crumbs.IsVisible = true;
        _addrSugBox.IsVisible = false;
        // The keys go back to the list, not to the hidden box.
        this.FindControl<ScrollViewer>("ListScroll")?.Focus();
    }

    /// <summary>A typed address: This PC, a folder, a path inside a zip, a cloud path, or a file to open.</summary>
    void CommitAddress(string input)
    {
        EndAddressEdit();
        var t = InputPath.NormalizeExisting(input.Trim());
        if (t.Length == 0) return;
        if (t == "此电脑" || t == Computer) { Navigate(Computer); return; }
        if (t == "快速访问" || t == QaPath) { Navigate(QaPath); return; }
        if (t.StartsWith("~")) t = Shell.UserHomeDirectory + t[1..];
        if (MountRegistry.IsCloud(t) || TryParseArchivePath(t, out _, out _) || Directory.Exists(t)) Navigate(t);
        else if (File.Exists(t)) OpenFile(t);
        else SetStatus("路径不存在：" + t);
    }

    // ---------------- Breadcrumb ----------------

    static NavCrumb ComputerEntry() => new("此电脑", Computer);

    void BuildCrumbs()
    {
        if (_current == Computer) SetCrumb(new List<NavCrumb> { ComputerEntry() });
        else if (_current == QaPath) SetCrumb(new List<NavCrumb> { new("快速访问", QaPath) });
        else if (_current == Cloud) SetCrumb(new List<NavCrumb> { new("网盘", Cloud) });
        else if (MountRegistry.IsCloud(_current)) SetCrumb(NavCrumb.Expand(_current, new NavCrumb("网盘", Cloud)));
        else SetCrumb(NavCrumb.Expand(_current, ComputerEntry()));
    }

    /// <summary>Shows a chain of crumbs; each one opens its location, its › lists the sub-folders.</summary>
    void SetCrumb(List<NavCrumb> crumbs)
    {
        _crumbs.Children.Clear();
        for (int i = 0; i < crumbs.Count; i++)
        {
            var c = crumbs[i];
            var b = new Button { Content = c.Label };
            b.Classes.Add("crumb");
            b.Click += (_, _) => Navigate(c.Path);
            _crumbs.Children.Add(b);
            if (i == crumbs.Count - 1 && c.Path.StartsWith("::")) break;
            var sep = new Button { Content = new TextBlock { Text = "›", FontSize = 14, Foreground = _text3 }, Padding = new Thickness(3, 0) };
            sep.Classes.Add("crumb");
            var dir = c.Path;
            sep.Click += (_, _) => ShowCrumbMenu(sep, dir);
            _crumbs.Children.Add(sep);
        }
    }

    void ShowCrumbMenu(Control anchor, string dir)
    {
        var mf = new AccessKeyMenuFlyout();
        IEnumerable<(string Label, string Path)> items;
        try
        {
            items = dir == Computer
                ? RealDrives().Select(d => (d.Name, d.RootDirectory.FullName))
                : dir == Cloud ? CloudManager.Accounts.Select(a => (a.DisplayName, MountRegistry.AccountRoot(a.Id)))
                : Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateDirectories().Where(d => !IsHiddenSkipped(d.Attributes)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(200).Select(d => (d.Name, d.FullName))
                : Enumerable.Empty<(string, string)>();
            foreach (var (label, path) in items.ToList())
            {
                var p = path;
                var mi = new MenuItem { Header = label, Icon = MenuIcon(0xE8B7) };
                mi.Click += (_, _) => Navigate(p);
                mf.Items.Add(mi);
            }
        }
        catch (Exception ex) { mf.Items.Add(new MenuItem { Header = ex.Message, IsEnabled = false }); }
        if (mf.Items.Count == 0) mf.Items.Add(new MenuItem { Header = "（空）", IsEnabled = false });
        mf.ShowAt(anchor);
    }

    // ---------------- Favourites and sidebar ----------------

    void SeedFavorites()
    {
        foreach (var (_, path) in CtrlUtil.Favorites())
            if (!_settings.Favorites.Contains(path)) _settings.Favorites.Add(path);
        PersistSettings();
    }

    string FavLabel(string path)
    {
        var n = CtrlUtil.Norm(path);
        if (_settings.FavoriteNames.TryGetValue(n, out var name) && !string.IsNullOrEmpty(name)) return name;
        if (path == Computer) return "此电脑";
        return Path.GetFileName(n) is { Length: > 0 } f ? f : path;
    }

    bool IsPinned(string path) => _settings.Favorites.Any(f => string.Equals(CtrlUtil.Norm(f), CtrlUtil.Norm(path), StringComparison.OrdinalIgnoreCase));

    void RemoveFavorite(string path)
    {
        _settings.Favorites.RemoveAll(f => string.Equals(CtrlUtil.Norm(f), CtrlUtil.Norm(path), StringComparison.OrdinalIgnoreCase));
        PersistSettings();
    }

    internal static void PersistSettings()
    {
        try { _settings.Save(); } catch (Exception ex) { Program.LogCrash("PersistSettings", ex); }
    }

    /// <summary>Counts a visit to a folder or an open of a file, for the frequent and recent lists.</summary>
    void RecordAccess(string path, bool isDir)
    {
        var key = path.TrimEnd('\\', '/');
        if (key.Length == 0) return;
        if (!_settings.Access.TryGetValue(key, out var a)) _settings.Access[key] = a = new AccessRec { Path = path, IsDir = isDir };
        a.Count++;
        a.LastTicks = DateTime.Now.Ticks;
        // Saved in batches: one write a few seconds after the last visit.
        _statsSaveTimer ??= new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _statsSaveTimer.Tick -= OnStatsSave;
        _statsSaveTimer.Tick += OnStatsSave;
        _statsSaveTimer.Stop(); _statsSaveTimer.Start();
    }

    void OnStatsSave(object? s, EventArgs e) { _statsSaveTimer?.Stop(); PersistSettings(); }

    /// <summary>Frequency with a recency decay: a visit counts half as much after two weeks.</summary>
    static double ScoreOf(AccessRec a)
    {
        double days = Math.Max(0, (DateTime.Now.Ticks - a.LastTicks) / (double)TimeSpan.TicksPerDay);
        return a.Count * Math.Pow(0.5, days / 14);
    }

    void BuildFaves()
    {
        _favesBar.Children.Clear();
        foreach (var (label, target) in FavItems())
        {
            var b = new Button { Content = label };
            b.Classes.Add("fave");
            ToolTip.SetTip(b, target);
            b.Click += (_, _) => Navigate(target);
            b.ContextFlyout = PathMenu(target, true);
            // Wrapped in a Border so it is a drop target like the sidebar rows.
            var holder = new Border { Child = b, CornerRadius = new CornerRadius(20) };
            WireFolderDropTarget(holder, target);
            _favesBar.Children.Add(holder);
        }
    }

    static readonly (string Label, string Id)[] ToolNodes =
    {
        ("笔记", "::notes"), ("剪贴板历史", "::clip"), ("密码管理", "::password"), ("工具箱", "::box"),
        ("硬件信息", "::hw"), ("文件搜索", "::search"), ("截图", "::shot"), ("知识库", "::kb"),
        ("提醒", "::reminder"), ("登录", "::login"), ("AI 设置", "::aiset"), ("运行", "::run"),
        ("窗口收纳", "::stashwin"), ("磁盘空间", "::space"), ("设置", "::settings"),
    };

    void BuildSidebar()
    {
        _sidebar.Children.Clear();
        _sidebarNodes.Clear();
        _sidebar.Children.Add(Head("快速访问"));
        _sidebar.Children.Add(NavNode("快速访问", QaPath, "\uE728", _accent, 6));
        foreach (var (label, target) in FavItems())
            _sidebar.Children.Add(NavNode(label, target, "\uE8B7", _folder, 6, pinned: true));
        foreach (var (label, target) in QuickAccess())
            if (!IsPinned(target)) _sidebar.Children.Add(NavNode(label, target, "\uE8B7", _folder, 6));

        _sidebar.Children.Add(Head("此电脑"));
        _sidebar.Children.Add(NavNode("此电脑", Computer, "\uEC4E", _accent, 6));
        foreach (var d in RealDrives())
        {
            var label = d.Name == "/" ? "/" : d.Name.TrimEnd('\\', '/');
            _sidebar.Children.Add(BuildTreeNode(d.RootDirectory.FullName, label, "", _drive, 0));
        }

        _sidebar.Children.Add(Head("网盘"));
        _sidebar.Children.Add(NavNode("网盘", Cloud, "\uE753", _accent, 6));
        foreach (var acc in CloudManager.Accounts)
            _sidebar.Children.Add(BuildCloudTreeNode(MountRegistry.AccountRoot(acc.Id), acc.DisplayName, CloudManager.GlyphFor(acc.Kind), _accent, CloudAccountMenu(acc), 0));

        _sidebar.Children.Add(Head("工具"));
        foreach (var (label, id) in ToolNodes)
            _sidebar.Children.Add(NavNode(label, id, "", _accent, 6));
        SyncSidebarSelection();
    }

    // ---------------- Status, title, buttons ----------------

    void SetStatus(string text) => _statusText.Text = text;

    /// <summary>After a setting that changes what every window lists (hidden files).</summary>
    internal void RefreshAll()
    {
        foreach (var w in _windows) { w.BuildSidebar(); w.Refresh(); }
    }

    void UpdateStatus()
    {
        var stat = this.FindControl<TextBlock>("StatCount");
        if (stat == null) return;
        if (_current == Computer) { stat.Text = $"{_pcCards.Count} 个位置"; return; }
        if (_current == QaPath) { stat.Text = "快速访问"; return; }
        var n = _rows.Count(r => !r.IsUp);
        var sel = SelectedEntries().ToList();
        var text = $"{n} 个项目";
        if (sel.Count > 0)
        {
            text += $"    已选择 {sel.Count} 项";
            var bytes = sel.Where(e => !e.IsDir).Sum(e => e.Size);
            if (bytes > 0) text += "  " + FmtSize(bytes);
        }
        stat.Text = text;
    }

    void UpdateCommandStates()
    {
        bool any = _selIdx.Count > 0 || _selected != null;
        bool writable = InRealDir || MountRegistry.IsCloud(_current) && _current != Cloud || TryParseArchivePath(_current, out _, out _);
        _btnCut.IsEnabled = any && !IsSpecialPage;
        _btnCopy.IsEnabled = any && !IsSpecialPage;
        _btnDelete.IsEnabled = any && !IsSpecialPage;
        _btnRename.IsEnabled = any && !IsSpecialPage;
        _btnPaste.IsEnabled = writable;
        _btnNew.IsEnabled = writable;
        _btnPreview.Classes.Set("on", _settings.ShowPreview);
    }

    void UpdateTitle() => Title = TabLabel(_current) + " - LightExplorer";

    void UpdateNavButtons()
    {
        _btnBack.IsEnabled = _back.Count > 0;
        _btnFwd.IsEnabled = _fwd.Count > 0;
        _btnUp.IsEnabled = !IsSpecialPage && _current != Cloud;
    }

    // ---------------- Columns, sorting and per-folder preferences ----------------

    static readonly (string Title, SortKey Key)[] Columns = { ("名称", SortKey.Name), ("大小", SortKey.Size), ("类型", SortKey.Type), ("修改日期", SortKey.Modified) };

    void ApplyColWidths()
    {
        var hdr = this.FindControl<Grid>("ColHeader");
        if (hdr == null) return;
        hdr.ColumnDefinitions = new ColumnDefinitions(ColDefs);
        if (hdr.Children.Count > 0) return;
        for (int i = 0; i < Columns.Length; i++)
        {
            var (title, key) = Columns[i];
            var b = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 0) };
            b.Classes.Add("crumb");
            b.FontSize = 12.5;
            b.Click += (_, _) => SetSort(key);
            Grid.SetColumn(b, i);
            hdr.Children.Add(b);
        }
        UpdateSortIndicators();
    }

    void UpdateSortIndicators()
    {
        var hdr = this.FindControl<Grid>("ColHeader");
        if (hdr == null) return;
        for (int i = 0; i < hdr.Children.Count && i < Columns.Length; i++)
            if (hdr.Children[i] is Button b)
                b.Content = Columns[i].Title + (Columns[i].Key == _sortKey ? (_sortAsc ? "  ▲" : "  ▼") : "");
    }

    void SetSort(SortKey key)
    {
        // The same column again flips the direction; a new column starts ascending.
        if (_sortKey == key) _sortAsc = !_sortAsc;
        else { _sortKey = key; _sortAsc = true; }
        SaveDirPref();
        SortEntries();
        BuildRows();
        UpdateSortIndicators();
    }

    void ApplyDirPrefs(string path)
    {
        if (_settings.DirPrefs.TryGetValue(path.TrimEnd('\\', '/'), out var p))
        {
            _sortKey = (SortKey)Math.Clamp(p.Col, 0, 3);
            _sortAsc = p.Asc;
            if (Enum.TryParse<ViewMode>(p.View, out var v)) _view = v;
        }
        else
        {
            _sortKey = SortKey.Name; _sortAsc = true;
            _view = Enum.TryParse<ViewMode>(_settings.View, out var v) ? v : ViewMode.Detail;
        }
    }

    void SaveDirPref()
    {
        if (IsSpecialPage || string.IsNullOrEmpty(_current)) return;
        _settings.DirPrefs[_current.TrimEnd('\\', '/')] = new DirPref { Col = (int)_sortKey, Asc = _sortAsc, View = _view.ToString() };
        PersistSettings();
    }

    void SaveSettings()
    {
        SaveActive();
        if (WindowState == WindowState.Normal)
        {
            _settings.Width = Width; _settings.Height = Height;
            _settings.X = Position.X; _settings.Y = Position.Y;
        }
        _settings.Maximized = WindowState == WindowState.Maximized;
        if (_isPrimary)
        {
            _settings.OpenTabs = _tabs.Select(t => t.Cur).Where(p => !string.IsNullOrEmpty(p)).ToList();
            _settings.ActiveTab = Math.Max(0, _active);
            _settings.LastPath = _current;
        }
        PersistSettings();
    }
}
