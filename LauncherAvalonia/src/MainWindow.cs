/*
 * Holds the shared state of the launcher's main window, a partial class whose behaviour lives in
 * other files. It defines pseudo-paths for virtual pages, view sizing and sort settings, and
 * bookkeeping for selection, dragging, renaming, search, loading and preview. It also keeps
 * references to the tool windows it opens, and Win32 P/Invoke declarations for window geometry,
 * hit testing, shell execution and shell file operations. The only logic here decides whether the
 * filter text is a wildcard pattern or a plain substring, and tests each name against it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Vfs;
using System.IO;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Tools;

namespace LauncherAvalonia;

public partial class MainWindow : Window, INativeFileOps
{
    /// <summary>
    /// Names starting with "::" cannot be real file system paths, so these mark virtual pages held
    /// in _current. IsSpecialPage covers only the computer and quick access pages, not Cloud.
    /// </summary>
    const string Computer = "::computer";
    const string QaPath = "::quickaccess";
    const string Cloud = "::cloud";
    bool IsSpecialPage => _current == Computer || _current == QaPath;

    Regex _filterRx;
    /// <summary>
    /// Returns null when the trimmed filter is empty or has no * or ?, so plain text falls back to
    /// substring matching. Regex.Escape turns * into \* and ? into \?, and the Replace calls turn
    /// them back into wildcards. For example, "*.txt" becomes ^.*\.txt$ and must match the whole
    /// name. Any failure to build the regex also yields null.
    /// </summary>
    static Regex BuildFilterRx(string filter)
    {
        var filt = filter.Trim();
        if (filt.Length == 0 || (filt.IndexOf('*') < 0 && filt.IndexOf('?') < 0)) return null;
        var pat = "^" + Regex.Escape(filt).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        try { return new Regex(pat, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
        catch { return null; }
    }

    /// <summary>
    /// An empty or whitespace-only filter matches everything. _filterRx is only read here, not
    /// rebuilt, so it reflects whatever filter it was last built from. Without a regex, "rep"
    /// matches "Report.doc" because the substring test ignores case.
    /// </summary>
    bool MatchesFilter(string name)
    {
        var filt = _filter.Trim();
        if (filt.Length == 0) return true;
        if (_filterRx != null) return _filterRx.IsMatch(name);
        return name.Contains(filt, StringComparison.OrdinalIgnoreCase);
    }
    Entry _selected;
    bool _clipCut;
    uint _clipSeqAtCopy;
    SortKey _sortKey = SortKey.Name;

    /// <summary>
    /// Row heights in pixels shrink in compact mode: 34 to 26 for detail rows, 28 to 22 for list
    /// rows and 30 to 24 for tree rows.
    /// </summary>
    double DetailRowH => _compact ? 26 : 34;

    double ListRowH => _compact ? 22 : 28;

    double TreeRowH => _compact ? 24 : 30; // tighter tree rows

    double IconCellGap => _compact ? 0 : 2;

    /// <summary>
    /// Three fixed widths from _colW followed by a star column that takes the remaining space, so
    /// widths 200, 80 and 120 give "200,80,120,*".
    /// </summary>
    string ColDefs => $"{_colW[0]},{_colW[1]},{_colW[2]},*";

    ViewMode _view = ViewMode.Detail;
    bool _compact;
    string _pendingSelectPath;
    string _pendingRenamePath;
    List<string> _pendingSelectPaths;
    DateTime _typeAheadAt = DateTime.MinValue;
    Point _tabDragStart;
    bool _tabDragging;
    Border _tabGhost;
    Border _tabDropLine;
    Avalonia.Threading.DispatcherTimer _tabScrollTimer;
    double _tabDragViewX;
    double _tabScrollVpW;
    long _uiBeat;
    /// <summary>
    /// These fields are static, so the tray icon and the exit and hint flags are shared by every
    /// MainWindow instance, while _isPrimary is per window.
    /// </summary>
    static TrayIcon _tray;
    static bool _exiting;
    static bool _trayHintShown;
    bool _isPrimary;
    StandardCursorType _edgeCursor;
    Border _titleBar;
    static Action<object> _postCallback;
    /// <summary>
    /// Backed by _settings, so reading or setting it reads or writes the settings object, not a
    /// field of this window.
    /// </summary>
    bool _showHidden { get => _settings.ShowHidden; set => _settings.ShowHidden = value; }

    /// <summary>
    /// With hidden items off, anything flagged Hidden or System is skipped; with them on,
    /// attributes never cause a skip.
    /// </summary>
    bool IsHiddenSkipped(FileAttributes a)
        => !_showHidden && (a.HasFlag(FileAttributes.Hidden) || a.HasFlag(FileAttributes.System));

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    const uint WM_NCHITTEST = 0x0084;

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    Point _titlePressPos;
    PointerPressedEventArgs _titlePressArgs;
    bool _titleDragArmed;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    /// <summary>
    /// Operation codes and flag bits for SHFILEOPSTRUCT; FOF_ALLOWUNDO sends deletions to the
    /// Recycle Bin instead of removing them outright.
    /// </summary>
    const uint FO_MOVE = 0x0001;
    const uint FO_COPY = 0x0002;
    const uint FO_DELETE = 0x0003;

    const ushort FOF_SILENT = 0x0004;
    const ushort FOF_NOCONFIRMATION = 0x0010;
    const ushort FOF_ALLOWUNDO = 0x0040;
    const ushort FOF_NOERRORUI = 0x0400;
    const ushort FOF_WANTNUKEWARNING = 0x4000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    [DllImport("shell32.dll")]
    static extern int SHMultiFileProperties(System.Runtime.InteropServices.ComTypes.IDataObject pdtobj, int flags);

    DispatcherTimer _statsSaveTimer;

    MenuFlyout _bgFlyout;

    int _addrSugToken;
    bool _addrSuppress;

    const int RecentFilesShown = 20;

    DispatcherTimer _addrDebounce;

    int _searchToken;
    Action _searchFirst;
    bool _searchMenuOpen;
    SCat _searchCat = SCat.All;
    DispatcherTimer _searchRender;

    // row-level click-drag for native shell drag
    bool _dragging;
    Point _pressPt;
    PointerPressedEventArgs _pressArgs;

    DispatcherTimer _renameClickTimer;
    Entry _renameClickEntry;

    bool _marqueeActive;
    bool _marqueeShown;
    Point _marqueeStart;

    (Control root, Action dismiss)? _activeEditor;
    Control _activeEditorExtra; // e.g. .rename-sub line so a later exit can strip it

    int _mqMoves;

    Border _dropHi;
    IBrush _dropHiPrev;
    bool _dropHiHadLocal;
    List<string> _dragCloudPaths;

    bool _switcherOpen;
    int _switchSel;

    bool _inlineRenaming;
    TextBox _inlineBox;
    Action<bool> _inlineFinish;

    string _loadError;
    int _loadToken;
    CancellationTokenSource _loadCts;
    LoadingDialog _loadDlg;
    DispatcherTimer _loadTick;
    /// <summary>
    /// Marked volatile so that reads see writes made on another thread without taking a lock.
    /// </summary>
    volatile int _loadFound;
    int _renderDone;
    bool _loading;
    // True while a load's rows are being rendered in chunks. A fresh Load
    // arriving meanwhile must not clear ListRows under the in-flight render.
    bool _loadRendering;
    const int RenderChunk = 200;
    FileSystemWatcher _watcher;
    DispatcherTimer _watchTimer;

    Border _qaSelCard;
    Border _pcSelCard;
    long _homeTypeAt;

    static long _jlLast;

    /// <summary>
    /// The 24L literal keeps the product in long arithmetic; it equals 25,165,824 bytes.
    /// </summary>
    const long ThumbMaxBytes = 24L * 1024 * 1024;
    const int ThumbCacheMax = 600;

    int _tipToken;
    DispatcherTimer _previewDebounce;
    int _previewToken;
    CancellationTokenSource _previewCts; // cancels the in-flight preview load
    string _previewedPath; // path the preview is showing; suppresses spurious reloads

    MenuFlyout _rowMenu;
    MenuItem _pinItem;
    MenuItem _searchHereItem;
    MenuItem _delItem;
    MenuItem _renameItem;
    bool _ctxShift;
    bool _ctxBlank;
    MenuItem _openWithItem;
    MenuItem _newTabItem;
    MenuItem _newWinItem;

    LauncherAvalonia.Platform.INativeContextMenu _rowNative;

    MenuItem _runTermItem;

    HardwareWindow _hwWin;
    ToolboxWindow _boxWin;
    NotesWindow _notesWin;
    KnowledgeWindow _kbWin;
    ClipboardWindow _clipWin;
    PasswordManagerWindow _passwordWin;
    RunWindow _runWin;
    SettingsWindow _settingsWin;
    StashWindow _stashWin;
    ReminderWindow _reminderWin;
    LoginWindow _loginWin;
    SpaceUsageWindow _spaceWin;

    // while a screenshot overlay is up, suppress the usage-popup blur refit
    // so the page can't move the selection home underneath the capture
    static bool _shotOverlayOpen;

    // delay the sync rebuild while a download is in flight, so progress
    // flips complete instead of redrawing the whole list mid-transfer
    int _openDownloadDepth;
    bool _syncRebuildQueued;

    CloudSyncWindow _syncWin;

    // quiet period for a change-detected target to flush to its source
    const int WriteBackQuietMs = 3000;
}
