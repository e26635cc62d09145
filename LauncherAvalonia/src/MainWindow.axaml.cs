/*
 * Builds the file-manager main window and wires the process-wide services around it. The
 * constructor loads shared settings when no window exists yet, restores size, position and view,
 * starts cloud and reminder services, builds the chrome and sidebar, then registers the window in
 * the shared _windows list. The window that finds the list empty becomes primary and alone starts
 * the tray, hang watchdog, shell-verb cache thread, named-pipe IPC server, clipboard watcher,
 * hotkeys and volume monitor. Paths arriving from the pipe, the tray or a pending startup path are
 * posted to the UI thread, resolved to a directory and shown in a matching tab or a new one.
 * Closing a primary window that has a native handle hides it instead, and ExitApp is the route
 * that ends the process.
 */
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

/// <summary>
/// 文件管理主窗口（LightExplorer）。
/// </summary>
public partial class MainWindow : Window, INativeFileOps
{
    private readonly List<string> _back = new();
    private readonly List<string> _fwd = new();
    private string _current = "";
    private string _filter = "";
    private List<Entry> _entries = new();
    private readonly HashSet<int> _selIdx = new();
    private int _anchor = -1;
    private int _pendingCtrlToggle = -1;
    private List<string> _clipPaths = new();
    private bool _sortAsc = true;
    private readonly double[] _colW = { 280, 120, 160 };
    /// <summary>
    /// Each drawn list row with its entry; IsUp marks a row that is not a real entry of the folder.
    /// </summary>
    private readonly List<(Border Panel, Entry Entry, bool IsUp)> _rows = new();
    private int _selIndex = -1;
    private string _typeAhead = "";
    /// <summary>
    /// Open tabs of this window; OpenOrActivateTab searches their Cur locations to reuse a tab
    /// instead of opening a duplicate.
    /// </summary>
    private readonly List<TabState> _tabs = new();
    private int _tabDragFrom = -1;
    private string _tabDragLabel = "";
    private int _active = -1;
    private IBrush _folder = Brushes.Goldenrod;
    private IBrush _file = Brushes.SteelBlue;
    private IBrush _text = Brushes.Black;
    private IBrush _dim = Brushes.Gray;
    private IBrush _soft = Brushes.LightGray;
    private IBrush _accent = Brushes.DodgerBlue;
    private IBrush _text3 = Brushes.Gray;
    private IBrush _drive = Brushes.Gray;
    private IBrush _good = Brushes.Green;
    private FontFamily _ico = FontFamily.Default;
    private List<(string, string, bool, double)> _addrSugRows = new();
    private readonly List<AddrRow> _addrPool = new();
    private int _addrSugSel = -1;
    private string _addrTyped = "";
    private string _pendingAddrQuery = "";
    private string _addrRenderedSig = "\0";
    private string _searchQ = "";
    private Func<string, bool> _searchMatch = _ => true;
    private readonly List<Hit> _hits = new();
    /// <summary>
    /// Case-insensitive on every OS, unlike SameLocation, which ignores case only on Windows.
    /// </summary>
    private readonly HashSet<string> _hitPaths = new(StringComparer.OrdinalIgnoreCase);
    private int _searchSel = -1;
    private readonly List<(Border row, Hit hit)> _searchRows = new();
    private readonly HashSet<int> _marqueeBase = new();
    private readonly List<string> _recentClosed = new();
    private readonly List<Border> _qaCards = new();
    private readonly List<Border> _pcCards = new();
    private readonly List<Border> _homeNav = new();
    private readonly Dictionary<Border, Action> _homeAct = new();
    private readonly Dictionary<Border, string> _homeNm = new();
    private int _homeSel = -1;
    private string _homeType = "";
    private readonly HashSet<string> _collapsedSections = new();
    /// <summary>
    /// Maps a path, case-insensitively, to its node in _thumbLru, so an entry can be reached
    /// without walking the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Path, Bitmap Bmp)>> _thumbMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<(string Path, Bitmap Bmp)> _thumbLru = new();
    private readonly Dictionary<string, IReadOnlyList<AppAssoc>> _assocCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Control> _rowVerbItems = new();
    private readonly List<(string, Border)> _sidebarNodes = new();
    private readonly List<FileSystemWatcher> _cloudWatchers = new();
    private readonly object _pendingLock = new();
    private readonly Dictionary<string, PendingWriteBack> _pendingWb = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<System.Threading.Timer> _cloudWbTimers = new();

    public MainWindow()
    {
        InitializeComponent();
        // Migration, settings load and favorite seeding run only when no window is registered, so
        // later windows reuse the already-loaded shared _settings.
        if (_windows.Count == 0) { Migration.RunOnce(); _settings = AppSettings.Load(); if (_settings.Favorites.Count == 0) SeedFavorites(); }
        _recentClosed.AddRange(_settings.RecentClosed);
        AutoStartup.Apply(_settings.AutoStart);
        // Saved sizes under 700 wide or 500 high are ignored and the designed size stays; a saved
        // width of 650 keeps the default width.
        if (_settings.Width >= 700)
        {
            Width = _settings.Width;
        }
        if (_settings.Height >= 500)
        {
            Height = _settings.Height;
        }
        // NaN in either coordinate counts as no saved position; Manual must be set so the assigned
        // Position is honoured.
        if (!double.IsNaN(_settings.X) && !double.IsNaN(_settings.Y))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Coordinates are truncated, so a saved X of 120.7 places the window at 120.
            Position = new PixelPoint((int)_settings.X, (int)_settings.Y);
        }
        if (_settings.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
        // An empty or unrecognised View string falls back to Detail.
        _view = Enum.TryParse<ViewMode>(_settings.View, out var m) ? m : ViewMode.Detail;
        _compact = _settings.Compact;
        // A blank directory setting becomes null rather than an empty root.
        CloudCache.OverrideRoot = string.IsNullOrWhiteSpace(_settings.CloudCacheDir) ? null : _settings.CloudCacheDir;
        CloudManager.Init();
        CloudCache.ClearTemp();
        // Each new window takes over as VfsOps' native-operation handler; the Closed handler
        // passes it on when this window goes away.
        VfsOps.LocalNative = this;
        LauncherAvalonia.Reminders.ReminderService.Init();
        LauncherAvalonia.Reminders.ReminderSync.Start();
        HookCloudSync();

        ResolveResources(); WireChrome(); WireNav(); WireDragDrop();
        BuildSidebar();
        var hdr = this.FindControl<Grid>("ColHeader");
        // The column header shows only in Detail view and never on a special page.
        if (hdr != null) hdr.IsVisible = _view == ViewMode.Detail && !IsSpecialPage;

        // 多窗口注册；只有首个窗口负责托盘/剪贴板监控/托盘首次提示
        bool primary = _windows.Count == 0;
        _isPrimary = primary;
        _windows.Add(this);
        // Only the primary window restores saved tabs; any other window opens on the start page.
        if (primary) RestoreTabsOrOpenDefault();
        else NewTab(StartPagePath());

        // After ExitApp sets _exiting, closes pass straight through. Otherwise settings are saved,
        // and a primary window with a native handle cancels the close and hides; the first time
        // there is no usable tray it goes through ShowNoTrayHintThenHide instead of the tray
        // notice.
        Closing += (_, e) =>
        {
            if (_exiting) return;
            SaveSettings();
            if (_isPrimary && HasNativeShell)
            {
                e.Cancel = true;
                if (!_trayUsable && !_trayHintShown)
                {
                    _trayHintShown = true;
                    _ = ShowNoTrayHintThenHide();
                    return;
                }
                NotifyHiddenToTray();
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            // With no windows left, LocalNative becomes null and no jump-list refresh is
            // requested.
            _windows.Remove(this);
            // A closed window can't ask about conflicts any more; one that is still open does.
            if (VfsOps.LocalNative == this) VfsOps.LocalNative = _windows.FirstOrDefault();
            _windows.FirstOrDefault()?.ScheduleJumpListRefresh(true);
        };
        if (primary)
        {
            SetupTray();
            StartHangWatchdog();
            StartShellVerbCache();
            StartIpcServer();
            StartClipboardWatcher();
            InstallHotkeys();
            // A drive or mount that comes or goes redraws each window's drives and its 此电脑 page.
            VolumeChangeMonitor.Current.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The work is posted to the UI thread before touching controls; only windows
                // currently showing the Computer page are refreshed.
                foreach (var w in _windows) { w.BuildSidebar(); if (w._current == Computer) w.Refresh(); }
            });
            VolumeChangeMonitor.Current.Start();
            NotesWindow.RestoreAtStartup();
            if (OperatingSystem.IsWindows()) Updater.CheckOnStartup(this);
            if (!string.IsNullOrEmpty(Program.PendingPath))
            {
                // Copied to a local so the posted callback opens the value read here, after the
                // constructor has returned.
                var pp = Program.PendingPath;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenExternalPath(pp));
            }
            // 启动期就把任务栏跳转列表刷好
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ScheduleJumpListRefresh(true));
        }
        // 窗口打开后记录一次窗口/边框几何，便于排查边框与阴影问题。
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => { LogWindowMetrics("opened"); },
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>转储窗口/边框几何，定位是谁把根窗口推有阴影大小。</summary>
    private void LogWindowMetrics(string tag)
    {
        // Any failure is swallowed, so this diagnostic never breaks window startup; output is
        // appended to fm-window.log in the temp folder.
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"--- {tag} {DateTime.Now:HH:mm:ss.fff} ---");
            sb.AppendLine($"WindowState={WindowState} Decorations={SystemDecorations} ClientSize={ClientSize} Bounds={Bounds} Position={Position}");
            sb.AppendLine($"OffScreenMargin={OffScreenMargin} WindowDecorationMargin={WindowDecorationMargin}");
            if (Content is Control root)
                sb.AppendLine($"Root[{root.GetType().Name}] Bounds={root.Bounds} ->win={root.TranslatePoint(new Point(0, 0), this)} Margin={root?.Margin}");
            if (this.FindControl<Border>("TitleBar") is { } tb)
                sb.AppendLine($"TitleBar Bounds={tb.Bounds} ->win={tb.TranslatePoint(new Point(0, 0), this)}");
            if (this.FindControl<Button>("BtnClose") is { } bc)
                sb.AppendLine($"BtnClose Bounds={bc.Bounds} ->win={bc.TranslatePoint(new Point(0, 0), this)}");
            System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fm-window.log"), sb.ToString());
        }
        catch { }
    }

    /// <summary>监听第二个实例转发的路径，新窗口打开（单实例行为）。
    /// 协议：普通消息=定位/打开路径，"&lt;new-window&gt;"：总是新开一个窗口。</summary>
    private void StartIpcServer() => new Thread(() =>
    {
        // Each pass creates a pipe allowing one server instance, waits for a client, reads until
        // the client closes, trims the text and posts it to the UI thread. Errors sleep 200 ms
        // before retrying, so a broken pipe does not spin the thread.
        while (true)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeServerStream("LightExplorer.FileManager.IPC", System.IO.Pipes.PipeDirection.In, 1);
                pipe.WaitForConnection();
                using var r = new System.IO.StreamReader(pipe, Encoding.UTF8);
                var msg = r.ReadToEnd()?.Trim();
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnExternalRequest(msg));
            }
            catch { Thread.Sleep(200); }
        }
    })
    { IsBackground = true, Name = "IPCServer" }.Start();

    /// <summary>系统级剪贴板监控（Windows 监听器 / X11 轮询），把复制过的内容
    /// （文件 / 图片 / 文本）自动存进历史，并驱动各窗口的历史面板刷新。</summary>
    private void StartClipboardWatcher()
    {
        var mon = ClipboardMonitor.Current;
        // Without platform support nothing is hooked and no history is captured.
        if (!mon.Supported) return;
        mon.Captured += cap => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Suppressed captures are dropped before they reach the store.
                if (SensitiveClipboard.ShouldSuppress(cap)) return;
                // History panels refresh in every window, and only when the store reports the
                // capture was added.
                if (ClipboardStore.Add(cap))
                    foreach (var w in _windows) w._clipWin?.Refresh();
            }
            catch { }
        });
        try { mon.Start(); } catch { }
    }

    private void OnExternalRequest(string? msg)
    {
        // Only the exact ordinal text "<new-window>" opens a window; anything else, including
        // empty text or "<activate>", just brings the first window forward via ActivateOrOpen.
        if (string.Equals(msg, "<new-window>", StringComparison.Ordinal))
        {
            OpenNewWindow();
            return;
        }
        ActivateOrOpen(msg);
    }

    private void ActivateFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Switching Topmost on and off lifts the window above others without leaving it pinned.
        Topmost = true; Topmost = false;
    }

    private void OpenExternalPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            string? dir = null;
            // Special page identifiers pass through as-is instead of being treated as file-system
            // paths.
            if (path == Computer || path == QaPath || path == Cloud) dir = path;
            else
            {
                // A shortcut that resolves to a directory wins; a directory opens itself, and a
                // file opens its parent, so C:\a\b.txt opens C:\a. A path that does not exist
                // leaves dir null and nothing opens.
                if ((File.Exists(path) || Directory.Exists(path)) &&
                    ShortcutInfo.TryResolveDirectoryTarget(path, out var linkTarget))
                    dir = linkTarget;
                else if (Directory.Exists(path)) dir = Path.GetFullPath(path);
                else if (File.Exists(path)) dir = Path.GetDirectoryName(Path.GetFullPath(path));
            }
            if (!string.IsNullOrEmpty(dir)) OpenOrActivateTab(dir);
        }
        catch (Exception ex) { Program.LogCrash("MainWindow.OpenExternalPath", ex); }
    }

    private void OpenOrActivateTab(string path)
    {
        // The active tab's state is saved first, so it is not lost when switching or adding.
        SaveActive();
        int existing = _tabs.FindIndex(t => SameLocation(t.Cur, path));
        if (existing >= 0) SwitchTab(existing);
        else NewTab(path);
    }

    private static bool SameLocation(string left, string right)
    {
        // Blank input never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        // Locations starting with "::" are identifiers, compared exactly without path
        // normalization.
        if (left.StartsWith("::", StringComparison.Ordinal) || right.StartsWith("::", StringComparison.Ordinal))
            return string.Equals(left, right, StringComparison.Ordinal);
        try { left = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)); right = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)); }
        catch { }
        return string.Equals(left, right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    // ---------------- 后台预建扩展菜单缓存 ----------------
    // 启动时刷新一次，之后每 5 分钟在后台线程再刷新。
    private void StartShellVerbCache()
    {
        new Thread(() =>
        {
            // Refresh failures are ignored so the thread survives and tries again next cycle.
            try { ShellExtensions.Current.RefreshCache(); } catch { }
            while (true)
            {
                // 300,000 ms, five minutes between refreshes.
                Thread.Sleep(300_000);
                try { ShellExtensions.Current.RefreshCache(); } catch { }
            }
        }) { IsBackground = true, Name = "ShellVerbCache" }.Start();
    }

    // -------- 卡死看门狗（为闪退/卡死排障）--------
    // 背景线程周期性地往 UI 线程派一个探针；若 UI 线程超过阈值没响应（_uiBeat 早阈值仍是旧值），
    // 就把“检测到卡死 + 瞬间阻塞的操作”写进崩溃日志。
    private volatile string _lastOp = "(启动)";
    /// <summary>
    /// Stored in a volatile field so the watchdog thread reads the latest value.
    /// </summary>
    private void Op(string what) => _lastOp = what;

    private void StartHangWatchdog()
    {
        // Seeded before the watchdog starts so it does not report a hang on its first check.
        Volatile.Write(ref _uiBeat, Environment.TickCount64);
        // The timer ticks on the UI thread every 800 ms, so _uiBeat only advances while that
        // thread is free.
        var beat = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        beat.Tick += (_, _) => Volatile.Write(ref _uiBeat, Environment.TickCount64);
        beat.Start();
        new Thread(() =>
        {
            bool reported = false;
            while (true)
            {
                Thread.Sleep(1000);
                var lag = Environment.TickCount64 - Volatile.Read(ref _uiBeat);
                // A lag above 5000 ms is logged once; the flag resets only after lag falls below
                // 1500 ms. Lags of 6000 then 7000 log once, a later 900 re-arms, and values
                // between 1500 and 5000 change nothing.
                if (lag > 5000)
                {
                    if (!reported)
                    {
                        reported = true;
                        Program.LogCrash("UI-HANG", new Exception($"UI 线程无响应 ≥{lag}ms；最近操作: {_lastOp}"));
                    }
                }
                else if (lag < 1500) reported = false;
            }
        }) { IsBackground = true, Name = "HangWatchdog" }.Start();
    }

    /// <summary>
    /// True when the platform reports a non-zero window handle.
    /// </summary>
    private bool HasNativeShell => (TryGetPlatformHandle()?.Handle ?? IntPtr.Zero) != IntPtr.Zero;

    private static void ActivateOrOpen(string? path = null)
    {
        // Always targets _windows[0], the oldest registered window; with none, a new window is
        // opened with the path.
        var w = _windows.Count > 0 ? _windows[0] : null;
        if (w is null) { OpenNewWindow(path); return; }
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        w.Topmost = true; w.Topmost = false;
        // Avalonia Activate 在 Windows 上受前台锁限制，
        // 用 Win32 强制前台把主窗口确实顶出来。
        ForegroundHelper.Bring(w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        // "<activate>" only raises the window and opens nothing.
        if (!string.IsNullOrEmpty(path) && path != "<activate>") w.OpenExternalPath(path);
    }

    public static void OpenNewWindow(string? path = null)
    {
        // Built through the normal constructor, so it is primary only when no other window is
        // registered.
        var w = new MainWindow();
        w.Show();
        if (!string.IsNullOrEmpty(path) && path != "<activate>") w.OpenExternalPath(path);
    }

    private void SetupTray()
    {
        // 先探测 SNI 服务是否真的存在，并记入 _trayUsable。
        if (OperatingSystem.IsLinux())
        {
            // Outside Linux _trayUsable is not changed here; a failed probe counts as no tray.
            try { _trayUsable = LinuxTray.HasStatusNotifierHost(); }
            catch { _trayUsable = false; }
        }
        try
        {
            _tray = new TrayIcon { ToolTipText = "LightExplorer", IsVisible = true };
            // Falls back to the bundled app icon when the window has none.
            _tray.Icon = Icon ?? new WindowIcon(AssetLoader.Open(new Uri("avares://LightExplorer/Assets/app.png")));
            var menu = new NativeMenu();
            var miOpen = new NativeMenuItem("打开 / 激活"); miOpen.Click += (_, _) => ActivateOrOpen();
            var miNew = new NativeMenuItem("新建窗口"); miNew.Click += (_, _) => OpenNewWindow();
            var miSettings = new NativeMenuItem("设置"); miSettings.Click += (_, _) => { ActivateOrOpen(); _windows.FirstOrDefault()?.OpenTool("::settings"); };
            var miUpdate = new NativeMenuItem("检查更新 (v" + LauncherAvalonia.AppInfo.CurrentVersion + ")");
            miUpdate.Click += (_, _) => { ActivateOrOpen(); Updater.CheckManual(_windows.FirstOrDefault() ?? this); };
            var miExit = new NativeMenuItem("退出"); miExit.Click += async (_, _) => { if (await ConfirmExitAsync()) ExitApp(); };
            // The sync window really closes, so a closed one is replaced by a new one.
            var sync = new TraySyncStatus(() =>
            {
                // The sync window is created lazily; its Closed handler clears the field so the
                // next click builds a fresh one.
                if (_syncWin == null) { _syncWin = new CloudSyncWindow(); _syncWin.Closed += (_, _) => _syncWin = null; }
                _syncWin.Reveal();
            });
            menu.Add(miOpen); menu.Add(miNew); menu.Add(miSettings); menu.Add(miUpdate); menu.Add(sync.Item);
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(miExit);
            _tray.Menu = menu;
            _tray.Clicked += (_, _) => ActivateOrOpen();
            // Registering the icon with the application is what makes it appear; any failure in
            // this block leaves the app without a tray.
            Application.Current!.SetValue(TrayIcon.IconsProperty, new TrayIcons { _tray });
        }
        catch { /* 托盘不可用时退化为无托盘 */ }
    }

    private void ToggleVisible()
    {
        // Hides only a visible, non-minimized window; otherwise it shows, restores and activates
        // it.
        if (IsVisible && WindowState != WindowState.Minimized) Hide();
        else { Show(); WindowState = WindowState.Normal; Activate(); }
    }

    /// <summary>显式退出（托盘“退出”菜单，以及关窗但无托盘时的兜底）。直接结束应用，保证进程退出。</summary>
    public static void ExitApp()
    {
        // Set first so the Closing handlers raised during shutdown skip saving and hiding.
        _exiting = true;
        _windows.FirstOrDefault()?.SaveSettings();
        try { ClipboardMonitor.Current.Stop(); } catch { }
        try { GlobalHotkeys.Current.Uninstall(); } catch { }
        if (_tray != null) _tray.IsVisible = false;   // 立即撤掉托盘图标
        // Shuts down through the desktop lifetime when there is one, else ends the process
        // directly with code 0.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown();
        else
            Environment.Exit(0);
    }

    /// <summary>把主窗口拉到前台并弹出退出确认框；没有窗口时直接允许退出。</summary>
    private static async Task<bool> ConfirmExitAsync()
    {
        var owner = _windows.FirstOrDefault();
        // With no window to own the dialog, exit is allowed without asking.
        if (owner is null) return true;
        if (!owner.IsVisible) owner.Show();
        if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
        owner.Activate();
        // Only the OK button sets this, so closing the dialog any other way returns false.
        bool ok = false;
        var dlg = BuildExitConfirmDialog(out var btnOk, out var btnCancel);
        btnOk.Click += (_, _) => { ok = true; dlg.Close(); };
        btnCancel.Click += (_, _) => dlg.Close();
        await dlg.ShowDialog(owner);
        return ok;
    }
}
