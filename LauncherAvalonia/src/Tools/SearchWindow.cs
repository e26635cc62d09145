/*
 * Searches for files and folders by name, and optionally by text content, either under a local
 * directory or inside a cloud account through the VFS search. Starting a search resets shared
 * state, shows a busy dialog and starts a background task. Local search spreads directories over
 * several worker tasks, while cloud search streams entries from VfsSearch. Both producers push
 * SearchResult rows into a concurrent queue, and a 100 ms dispatcher timer moves them onto the
 * list's observable collection on the UI thread. A search finishes when its producer sets the done
 * flag and the queue drains, or when StopSearch cancels the token; the flag is set under
 * _doneLock.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace LauncherAvalonia.Tools;

public sealed class SearchWindow : ToolWindow
{
    /// <summary>
    /// SizeStr doubles as the directory marker: "&lt;DIR&gt;" is tested by the name glyph, the size
    /// column, the row menu and the completion logic. FullPath is a local path or a cloud vpath.
    /// </summary>
    public sealed record SearchResult(string Name, string Dir, string SizeStr, string Modified, string FullPath);
    private readonly TextBox _keyword;
    private readonly AutoCompleteBox _dir;
    private readonly Button _btnSearch, _btnStop;
    private readonly CheckBox _chkExact, _chkCase, _chkRegex, _chkContent, _chkSkip, _chkNoFollow;
    private readonly ComboBox _type;
    private readonly ComboBox _source;
    /// <summary>
    /// Parallel to the items of _source: index 0 holds null for the local machine, and each later
    /// index holds the account id whose label sits at the same position.
    /// </summary>
    private readonly List<string?> _sourceIds;
    private Button _browse = null!;
    /// <summary>
    /// The cloud vpath to search under; it is null while the local source is selected.
    /// </summary>
    private string? _cloudScope;
    private DataListView _list = null!;
    private readonly TextBlock _status;
    private readonly ObservableCollection<SearchResult> _results;
    /// <summary>
    /// Filled from background threads and drained only by PullResults on the UI thread, so _results
    /// itself is never touched off the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<SearchResult> _pending;
    private readonly DispatcherTimer _pull;
    private readonly MainWindow _main;
    private CancellationTokenSource? _cts;
    private bool _searching;
    /// <summary>
    /// Written by the background producer and read by the timer tick, hence volatile; _searching is
    /// only touched on the UI thread.
    /// </summary>
    private volatile bool _searchDone;
    private volatile string? _searchError;
    /// <summary>
    /// Makes the producer's "not cancelled, so mark done" check atomic with StopSearch's Cancel. A
    /// finishing task therefore either completes before the cancel or sees it. It can never flag a
    /// search as done after that search was stopped.
    /// </summary>
    private readonly object _doneLock = new();
    /// <summary>
    /// Counts rows already moved into _results, not rows still waiting in _pending.
    /// </summary>
    private int _resultCount;
    private Stopwatch? _sw;
    private LoadingDialog? _busy;

    /// <summary>
    /// Compared against a directory's own name only, case-insensitively, and only when the
    /// skip-cache box is checked.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", "node_modules", ".npm", ".yarn", "bower_components",
        "__pycache__", ".pytest_cache", ".mypy_cache", ".tox", ".cache",
        ".nuget", ".gradle", ".venv", "venv", "$RECYCLE.BIN", "System Volume Information", "WinSxS",
    };

    /// <summary>
    /// Absolute prefixes compared ordinally after backslashes become '/', see IsSkippedPath.
    /// </summary>
    private static readonly string[] SkipPaths = { "/proc", "/sys", "/dev", "/run", "/snap", "/var/lib/docker", "/var/cache", "/var/snap" };

    // Extensions that are never worth reading as text (fast path for content search).
    private static readonly HashSet<string> BinaryExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".so", ".dylib", ".bin", ".o", ".a", ".lib", ".obj", ".pdb", ".class", ".pyc", ".wasm",
        ".zip", ".rar", ".7z", ".gz", ".tar", ".bz2", ".xz", ".zst", ".jar", ".apk", ".iso", ".dmg", ".cab",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff", ".psd", ".heic",
        ".mp3", ".wav", ".flac", ".ogg", ".aac", ".m4a", ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm",
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".sqlite", ".db", ".mdb", ".ttf", ".otf", ".woff", ".woff2",
    };

    // Fast substring content search on raw bytes — no GZipStream/StreamReader/string decode.
    private sealed class ContentSearcher
    {
        /// <summary>
        /// Registers the code-pages provider so code page 936 (GBK) can be obtained; any failure
        /// yields null, which disables the GBK needle.
        /// </summary>
        private static System.Text.Encoding? InitGbk() { try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); return System.Text.Encoding.GetEncoding(936); } catch { return null; } }
        private static readonly System.Text.Encoding? Gbk = InitGbk();
        /// <summary>
        /// The UTF-8 needle always exists. The GBK needle is set only for keywords with non-ASCII
        /// characters whose GBK bytes differ from the UTF-8 ones.
        /// </summary>
        private readonly byte[] _utf8Needle, _gbkNeedle;
        private readonly bool _ignoreCase;
        private const int ChunkSize = 262144;     // 256 KiB
        /// <summary>
        /// The check runs after each chunk, so a file can be read up to one chunk past this limit
        /// before scanning stops.
        /// </summary>
        private const long MaxScan = 16777216;    // only the first 16 MiB of the file is scanned

        public ContentSearcher(string keyword, bool caseSens)
        {
            // Ignoring case folds only ASCII letters, both here and on the scanned bytes. "Hello"
            // becomes "hello", but non-ASCII characters must match byte for byte.
            _ignoreCase = !caseSens;
            var u = System.Text.Encoding.UTF8.GetBytes(keyword);
            if (_ignoreCase) AsciiLower(u);
            _utf8Needle = u;
            // Pure ASCII keywords encode identically in GBK and UTF-8, so a second needle is built
            // only when some character is above 127.
            if (Gbk != null && keyword.Any(c => c > 127))
            {
                try
                {
                    var g = Gbk.GetBytes(keyword);
                    if (_ignoreCase) AsciiLower(g);
                    // Identical bytes would only repeat the UTF-8 search, so the GBK needle stays
                    // null.
                    if (!g.AsSpan().SequenceEqual(u)) _gbkNeedle = g;
                }
                catch { }
            }
        }

        /// <summary>
        /// An empty needle would match every position, so StartSearch drops a searcher that is not
        /// valid.
        /// </summary>
        public bool Valid => _utf8Needle.Length > 0;

        private static void AsciiLower(Span<byte> b)
        {
            for (int i = 0; i < b.Length; i++)
                if (b[i] >= (byte)'A' && b[i] <= (byte)'Z') b[i] = (byte)(b[i] + 32);
        }

        /// <summary>
        /// Reads the file in 256 KiB chunks into a pooled buffer with spare room for `overlap`
        /// bytes carried over from the previous chunk. This finds a needle that straddles a chunk
        /// boundary. For example, with a 5-byte needle the overlap is 4. After a full first chunk,
        /// its last 4 bytes move to buf[0..4], and the next read fills from index 4 onward.
        /// </summary>
        public bool Matches(string path)
        {
            if (_utf8Needle.Length == 0) return false;
            // The longest needle minus one is the most bytes of a match that can sit before a
            // chunk boundary.
            var overlap = (_gbkNeedle != null ? Math.Max(_utf8Needle.Length, _gbkNeedle.Length) : _utf8Needle.Length) - 1;
            var pool = System.Buffers.ArrayPool<byte>.Shared;
            var buf = pool.Rent(ChunkSize + overlap);
            try
            {
                // A buffer size of 1 turns off FileStream's own buffering, since reads are already
                // chunk-sized. FileShare.ReadWrite allows reading files that other processes hold
                // open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
                int start = 0;
                long scanned = 0;
                bool first = true;
                while (true)
                {
                    int n = fs.Read(buf, start, ChunkSize);
                    if (n <= 0) break;
                    int end = start + n;
                    if (first)
                    {
                        first = false;
                        // Only the first 8 KiB of the first chunk is probed. Any NUL byte there
                        // makes the file count as binary, and that includes UTF-16 text.
                        int probe = Math.Min(8192, end);
                        if (Array.IndexOf(buf, (byte)0, 0, probe) >= 0) return false; // binary
                    }
                    // Only the newly read bytes are folded, because the carried-over overlap was
                    // already lowered in the previous pass.
                    if (_ignoreCase) AsciiLower(buf.AsSpan(start, n));
                    var span = new ReadOnlySpan<byte>(buf, 0, end);
                    if (span.IndexOf(_utf8Needle) >= 0) return true;
                    if (_gbkNeedle != null && span.IndexOf(_gbkNeedle) >= 0) return true;
                    scanned += n;
                    if (scanned >= MaxScan) break;
                    // After a short read smaller than the overlap, the bytes are kept and the next
                    // read appends after them, so no tail is lost.
                    if (overlap > 0 && end >= overlap)
                    {
                        Buffer.BlockCopy(buf, end - overlap, buf, 0, overlap);
                        start = overlap;
                    }
                    else start = end;
                }
                return false;
            }
            catch { return false; }
            finally { pool.Return(buf); }
        }
    }

    /// <summary>
    /// Builds the controls, wires their events and stacks five rows: keyword, source and directory,
    /// options, result list and status bar.
    /// </summary>
    public SearchWindow(MainWindow main) : base("文件搜索", 820, 600)
    {
        _main = main;
        DestroyOnClose = true;
        MinWidth = 560;
        MinHeight = 400;

        _results = new();
        _pending = new();

        _keyword = new TextBox { PlaceholderText = "输入关键字，支持通配符 * ?" };
        _dir = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.None,
            MinimumPrefixLength = 0,
            IsTextCompletionEnabled = false,
            MaxDropDownHeight = 300,
        };
        _btnSearch = new Button { Content = "🔍 搜索" }; _btnSearch.Classes.Add("new");
        _btnStop = new Button { Content = "⏹ 停止", IsVisible = false }; _btnStop.Classes.Add("cmd");

        _chkExact = new CheckBox { Content = "精确匹配" };
        _chkCase = new CheckBox { Content = "区分大小写" };
        _chkRegex = new CheckBox { Content = "正则" };
        _chkContent = new CheckBox { Content = "搜索内容" };
        _chkSkip = new CheckBox { Content = "跳过缓存目录", IsChecked = true };
        _chkNoFollow = new CheckBox { Content = "不跟随符号链接", IsChecked = true };
        _type = new ComboBox { Width = 120 };
        _source = new ComboBox { Width = 170 };
        _sourceIds = new List<string?>();
        _status = new TextBlock { Text = "就绪", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0), Foreground = Brushes.Gray };

        _btnSearch.Click += (_, _) => StartSearch();
        _btnStop.Click += (_, _) => StopSearch();
        _keyword.KeyDown += (_, e) => { if (e.Key == Key.Enter) { StartSearch(); e.Handled = true; } };
        // Regex and exact matching exclude each other. Checking regex clears and locks the exact
        // box, and BuildMatcher also tests regex first.
        _chkRegex.IsCheckedChanged += (_, _) =>
        {
            if (_chkRegex.IsChecked == true)
            {
                _chkExact.IsChecked = false;
                _chkExact.IsEnabled = false;
            }
            else
            {
                _chkExact.IsEnabled = true;
            }
        };

        // StartSearch hands the selected label to GetTypeExtensions, so these labels must match
        // that method's switch keys; index 0 means no type filter.
        _type.ItemsSource = new[] { "所有类型", "文件夹", "文档", "图片", "视频", "音频", "压缩包", "代码", "可执行文件" };
        _type.SelectedIndex = 0;

        // Labels and ids are appended in step, so an index into _source is also an index into
        // _sourceIds.
        var sourceNames = new List<string> { "本机（此电脑）" };
        _sourceIds.Add(null);
        foreach (var acc in LauncherAvalonia.Vfs.CloudManager.Accounts)
        {
            _sourceIds.Add(acc.Id);
            sourceNames.Add("网盘：" + acc.DisplayName);
        }
        _source.ItemsSource = sourceNames;
        _source.SelectedIndex = 0;
        _source.SelectionChanged += (_, _) => OnSourceChanged();

        // Directory suggestions for the typed text are computed on a pool thread by MatchDirs.
        _dir.AsyncPopulator = (text, ct) => Task.Run<IEnumerable<object>>(() => MatchDirs(text ?? ""), ct);
        _browse = new Button { Content = "浏览…" };
        _browse.Classes.Add("cmd");
        _browse.Click += async (_, _) =>
        {
            var p = await FileChooserWindow.PickFolderAsync(this, "选择搜索目录", _dir.Text);
            if (!string.IsNullOrEmpty(p)) _dir.Text = p;
        };
        var optRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(10, 8, 10, 4),
        };
        var kwLabel = new TextBlock { Text = "关键字", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        AddCol(optRow, kwLabel, 0);
        AddCol(optRow, _keyword, 1);
        _btnSearch.Margin = new Thickness(8, 0, 0, 0);
        AddCol(optRow, _btnSearch, 2);
        _btnStop.Margin = new Thickness(8, 0, 0, 0);
        AddCol(optRow, _btnStop, 3);

        // Search-dir row
        var dirRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(10, 0, 10, 4),
        };
        var srcLabel = new TextBlock { Text = "来源", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        AddCol(dirRow, srcLabel, 0);
        AddCol(dirRow, _source, 1);
        var dirLabel = new TextBlock { Text = "目录", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
        AddCol(dirRow, dirLabel, 2);
        AddCol(dirRow, _dir, 3);
        _browse.Margin = new Thickness(8, 0, 0, 0);
        AddCol(dirRow, _browse, 4);

        var chkRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 6) };
        foreach (var chk in new Control[] { _chkSkip, _chkNoFollow, _chkExact, _chkCase, _chkRegex, _chkContent })
        {
            chk.Margin = new Thickness(0, 0, 14, 0);
            chk.VerticalAlignment = VerticalAlignment.Center;
            chkRow.Children.Add(chk);
        }
        chkRow.Children.Add(new TextBlock { Text = "类型", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        chkRow.Children.Add(_type);

        // Results list
        _list = new DataListView(new[]
        {
            new ListColumn { Title = "名称", Width = 220, Min = 90, Text = o => ((SearchResult)o).Name,
                Glyph = o => ((SearchResult)o).SizeStr == "<DIR>" ? "📁" : "📄" },
            new ListColumn { Title = "路径", Width = 320, Min = 120, Text = o => ((SearchResult)o).Dir },
            new ListColumn { Title = "大小", Width = 90, Align = HorizontalAlignment.Right, Text = o => ((SearchResult)o).SizeStr == "<DIR>" ? "" : ((SearchResult)o).SizeStr },
            new ListColumn { Title = "修改时间", Width = 150, Min = 120, Text = o => ((SearchResult)o).Modified },
        })
        { ItemsSource = _results };
        // Double-tap and Enter both go through OpenSelected.
        _list.RowDoubleTapped += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { OpenSelected(); e.Handled = true; } };

        var sbDock = new Border { Height = 26, Background = ToolWindow.Brush("B.Surface3", Color.Parse("#f4f6fb")), Child = _status };

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        AddRow(grid, optRow, 0);
        AddRow(grid, dirRow, 1);
        AddRow(grid, chkRow, 2);
        AddRow(grid, _list, 3);
        AddRow(grid, sbDock, 4);
        SetBody(grid);

        // The context menu comes from the main window, with the directory flag derived from the
        // "<DIR>" marker.
        _list.RowMenuProvider = o =>
        {
            var r = (SearchResult)o;
            return _main.BuildItemMenu(r.FullPath, r.SizeStr == "<DIR>");
        };

        // Results are batched through this timer rather than added one by one from worker threads.
        _pull = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _pull.Tick += PullResults;
        // Escape cancels only a running search; otherwise the key passes on.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _searching) { StopSearch(); e.Handled = true; } };
        Opened += (_, _) =>
        {
            _keyword.Focus();
            _keyword.SelectAll();
        };
    }

    /// <summary>Fill the search-directory box.</summary>
    public void SetSearchDir(string dir) => _dir.Text = dir;

    /// <summary>Switch the source to a cloud account and seed the search into <paramref name="scopeVpath"/> (cwd or current selection).</summary>
    public void SelectCloudSource(string accountId, string? scopeVpath = null)
    {
        // An id not in the list leaves the window unchanged. Changing SelectedIndex runs
        // OnSourceChanged, which resets _cloudScope to the account root. That is why the narrower
        // scope is assigned only after the selection.
        var i = _sourceIds.IndexOf(accountId);
        if (i < 0) return;
        _source.SelectedIndex = i;
        if (!string.IsNullOrEmpty(scopeVpath) && LauncherAvalonia.Vfs.MountRegistry.ParseCloud(scopeVpath, out var accId, out _) && accId == accountId)
        {
            _cloudScope = scopeVpath;
            _dir.Text = FriendlyScope(scopeVpath);
        }
        _keyword.Focus();
    }

    /// <summary>
    /// Builds the label shown in the disabled directory box. A relative part of "/docs/" gives "… ·
    /// /docs", while "/" or an empty part gives the whole-drive label. A vpath that is not a cloud
    /// path is returned unchanged.
    /// </summary>
    private static string FriendlyScope(string vpath)
    {
        if (!LauncherAvalonia.Vfs.MountRegistry.ParseCloud(vpath, out var accId, out var rel)) return vpath;
        var acc = LauncherAvalonia.Vfs.CloudManager.Find(accId);
        var name = acc?.DisplayName ?? accId;
        rel = (rel ?? "/").TrimEnd('/');
        return string.IsNullOrEmpty(rel) ? "网盘：" + name + " · 整盘" : "网盘：" + name + " · " + rel;
    }

    private string? SelectedAccountId()
    {
        int i = _source.SelectedIndex;
        // No selection (-1) or an index past the id list falls back to the local source.
        if (i < 0 || i >= _sourceIds.Count) return null;
        return _sourceIds[i];
    }

    /// <summary>
    /// Switching to local re-enables browsing and replaces the directory text with the user profile
    /// when it is empty or still shows a cloud label. Switching to a cloud account locks the
    /// directory box, because the scope then comes from _cloudScope and not from the typed text.
    /// </summary>
    private void OnSourceChanged()
    {
        var acc = SelectedAccountId();
        if (acc == null)
        {
            _cloudScope = null;
            _browse.IsEnabled = true;
            _dir.IsEnabled = true;
            if (string.IsNullOrWhiteSpace(_dir.Text) || _dir.Text.StartsWith("网盘：", StringComparison.Ordinal))
                _dir.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return;
        }
        _cloudScope = LauncherAvalonia.Vfs.MountRegistry.AccountRoot(acc);
        _dir.Text = FriendlyScope(_cloudScope);
        _dir.IsEnabled = false;
        _browse.IsEnabled = false;
    }

    /// <summary>
    /// Resets the same state as the local path in StartSearch, then runs VfsSearch on a pool thread
    /// with a callback that turns each entry into a SearchResult.
    /// </summary>
    private void StartCloudSearch(string accId, string keyword)
    {
        _searching = true;
        _searchDone = false;
        _searchError = null;
        _resultCount = 0;
        while (_pending.TryDequeue(out _)) { }
        _results.Clear();
        _btnSearch.IsVisible = false;
        _btnStop.IsVisible = true;
        _pull.Start();
        _status.Text = "搜索中...";
        _busy = new LoadingDialog("正在搜索", "🔍", showProgress: false, cancellable: false);
        _busy.SetText("正在搜索…");
        _busy.Cancelled += () => { if (_searching) StopSearch(); };
        try { _busy.Show(this); } catch { }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _sw = Stopwatch.StartNew();

        string root = _cloudScope ?? LauncherAvalonia.Vfs.MountRegistry.AccountRoot(accId);
        _ = Task.Run(async () =>
        {
            try
            {
                await LauncherAvalonia.Vfs.VfsSearch.SearchAsync(root, keyword, true, e =>
                {
                    // Uses the same thresholds as local results: 1536 bytes gives "1.5 KB", and 5
                    // MiB gives "5.0 MB".
                    string size = e.IsDir ? "<DIR>" : e.Size < 1024 ? e.Size + " B" : e.Size < 1048576 ? (e.Size / 1024.0).ToString("F1") + " KB" : (e.Size / 1048576.0).ToString("F1") + " MB";
                    // An unset modification time shows as blank rather than as the minimum date.
                    string mod = e.Modified != default ? e.Modified.ToString("yyyy-MM-dd HH:mm") : "";
                    _pending.Enqueue(new SearchResult(e.Name, CloudParent(e.FullPath), size, mod, e.FullPath));
                }, 5000, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures after cancellation stay silent. Any other failure replaces the final
                // "done" status text with this message.
                if (!ct.IsCancellationRequested) _searchError = "搜索失败：" + ex.Message;
            }
            finally { lock (_doneLock) { if (!ct.IsCancellationRequested) _searchDone = true; } }
        }, ct);
    }

    /// <summary>
    /// Gives the parent of a vpath: "/a/b/c/" becomes "/a/b". A path whose only slash is the
    /// leading one, such as "/x", or one with no slash, is returned whole.
    /// </summary>
    private static string CloudParent(string vpath)
    {
        var p = (vpath ?? "").TrimEnd('/');
        int i = p.LastIndexOf('/');
        return i <= 0 ? p : p[..i];
    }

    /// <summary>
    /// Splits the typed text into a directory and a name prefix, then lists that directory's
    /// subfolders starting with the prefix. "C:\Us" lists folders of "C:\" beginning with "Us",
    /// while text ending in a separator lists every subfolder. At most 40 are collected, in
    /// enumeration order, before sorting. Any error yields an empty list.
    /// </summary>
    private static List<string> MatchDirs(string input)
    {
        var list = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(input)) return list;
            input = Environment.ExpandEnvironmentVariables(input.Trim());
            if (OperatingSystem.IsWindows()) input = input.Replace('/', '\\');
            string dir, prefix;
            char last = input[^1];
            if (last == '\\' || last == '/') { dir = input[..^1]; prefix = ""; }
            else { dir = Path.GetDirectoryName(input) ?? ""; prefix = Path.GetFileName(input); }
            // A bare "C:" is drive-relative, so a backslash is appended to mean the root. On Unix,
            // input "/" leaves an empty directory part, which becomes "/".
            if (OperatingSystem.IsWindows() && dir.Length == 2 && dir[1] == ':') dir += "\\";
            else if (!OperatingSystem.IsWindows() && dir.Length == 0 && input.StartsWith('/')) dir = "/";
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            // Inaccessible folders are skipped instead of throwing, and System-attributed folders
            // are left out of the suggestions.
            var opt = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
            foreach (var d in Directory.EnumerateDirectories(dir, "*", opt))
            {
                if (prefix.Length == 0 || Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(d);
                    if (list.Count >= 40) break;
                }
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return list;
    }

    // Tiny grid helpers (keep the layout code compact)
    private static void AddCol(Grid g, Control c, int col) { Grid.SetColumn(c, col); g.Children.Add(c); }
    private static void AddRow(Grid g, Control c, int row) { Grid.SetRow(c, row); g.Children.Add(c); }

    private void OpenSelected()
    {
        if (_list.SelectedItem is not SearchResult r) return;
        // Existing directories open in the main window's file manager; anything else is handed to
        // Shell.Open.
        if (Directory.Exists(r.FullPath)) _main.OpenPathInManager(r.FullPath);
        else Shell.Open(r.FullPath, false, null);
    }

    /// <summary>
    /// A running search is stopped first and an empty keyword does nothing. A selected cloud
    /// account routes to StartCloudSearch before the local directory is checked.
    /// </summary>
    private void StartSearch()
    {
        if (_searching) StopSearch();
        var keyword = (_keyword.Text ?? "").Trim();
        if (keyword.Length == 0) return;

        var accId = SelectedAccountId();
        if (accId != null) { StartCloudSearch(accId, keyword); return; }

        var dir = (_dir.Text ?? "").Trim();

        if (!Directory.Exists(dir))
        {
            _status.Text = "目录不存在";
            return;
        }

        _searching = true;
        _searchDone = false;
        _resultCount = 0;
        _searchError = null;
        // Drain leftovers
        while (_pending.TryDequeue(out _)) { }
        _results.Clear();
        _btnSearch.IsVisible = false;
        _btnStop.IsVisible = true;
        _pull.Start();
        _status.Text = "搜索中...";

        bool exact = _chkExact.IsChecked == true;
        bool caseSens = _chkCase.IsChecked == true;
        bool withContent = _chkContent.IsChecked == true;
        var skipCache = _chkSkip.IsChecked == true;
        // If the chosen directory itself lies under a SkipPaths root, for example "/proc/1",
        // absolute pruning is turned off so the search can still descend. Name-based SkipDirs
        // pruning still applies.
        var absSkip = skipCache && !IsSkippedPath(dir);   // search target sits inside a skipped tree → don't prune
        bool noFollow = _chkNoFollow.IsChecked == true;
        bool useRegex = _chkRegex.IsChecked == true;
        var typeFilter = _type.SelectedIndex > 0 ? _type.SelectedItem?.ToString() : null;

        // Extension filter
        var exts = GetTypeExtensions(typeFilter);
        // The folder label has no extension set, so GetTypeExtensions returns null; ScanDir then
        // lists no files at all.
        bool foldersOnly = typeFilter == "文件夹";

        // Build match function
        var matcher = BuildMatcher(keyword, exact, caseSens, useRegex);
        ContentSearcher? content = withContent ? new ContentSearcher(keyword, caseSens) : null;
        if (content != null && !content.Valid) content = null;

        // The dialog is only a progress indicator here; stopping goes through StopSearch, which
        // also closes it.
        _busy = new LoadingDialog("正在搜索", "🔍", showProgress: false, cancellable: false);
        _busy.SetText("正在搜索…");
        _busy.Cancelled += () => { if (_searching) StopSearch(); };
        try { _busy.Show(this); } catch { }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _sw = Stopwatch.StartNew();

        _ = Task.Run(() =>
        {
            // WalkSearch blocks this pool thread until all of its workers finish or the token is
            // cancelled.
            try { WalkSearch(dir, matcher, content, skipCache, absSkip, noFollow, exts, foldersOnly, ct); }
            catch (OperationCanceledException) { }
            finally { lock (_doneLock) { if (!ct.IsCancellationRequested) _searchDone = true; } }
        }, ct);
    }

    /// <summary>
    /// Moves at most 100 queued rows per tick, about 1000 per second at the 100 ms interval.
    /// Completion waits for both the done flag and an empty queue, so rows produced just before the
    /// end are still shown.
    /// </summary>
    private void PullResults(object? sender, EventArgs e)
    {
        int pulled = 0;
        while (pulled < 100 && _pending.TryDequeue(out var r))
        {
            _results.Add(r);
            pulled++;
        }
        _resultCount += pulled;

        if (_searching)
        {
            _status.Text = $"搜索中... 已找到 {_resultCount} 项 ({_sw!.Elapsed.TotalSeconds:F1}s)";
            _busy?.SetText($"正在搜索… 已找到 {_resultCount} 项");
        }
        // The status then shows either the producer's error or the total count and elapsed time.
        if (_searchDone && _pending.IsEmpty)
        {
            _sw?.Stop();
            _searching = false;
            _pull.Stop();
            _btnSearch.IsVisible = true;
            _btnStop.IsVisible = false;
            _status.Text = _searchError ?? $"完成 — 共 {_resultCount} 项 ({_sw!.Elapsed.TotalSeconds:F1}s)";
            CloseBusy();
        }
    }

    private void CloseBusy()
    {
        if (_busy == null) return;
        // The field is cleared before Complete, so a second call from StopSearch or OnClosing does
        // nothing.
        var b = _busy; _busy = null;
        b.Complete();
    }

    private void StopSearch()
    {
        // Cancelling inside the lock keeps a finishing producer from setting the done flag at the
        // same moment.
        lock (_doneLock) _cts?.Cancel();
        _searchDone = true;
        // This last pull moves at most 100 more queued rows into the list. The status written
        // afterwards replaces any completion text that PullResults may have set.
        PullResults(null, EventArgs.Empty);
        _searching = false;
        _pull.Stop();
        _btnSearch.IsVisible = true;
        _btnStop.IsVisible = false;
        _status.Text = $"已停止 — {_resultCount} 项";
        CloseBusy();
    }

    /// <summary>
    /// Precedence is regex, then wildcards, then exact, then substring. An invalid regex matches
    /// nothing. A keyword with wildcards ignores the exact box and must match the whole name:
    /// "*.txt" becomes "^.*\.txt$", because Regex.Escape turns * and ? into \* and \?, which are
    /// then replaced.
    /// </summary>
    private static Func<string, bool> BuildMatcher(string keyword, bool exact, bool caseSens, bool useRegex)
    {
        var opts = RegexOptions.Compiled | RegexOptions.Singleline;
        if (!caseSens) opts |= RegexOptions.IgnoreCase;

        if (useRegex)
        {
            try
            {
                var rx = new Regex(keyword, opts);
                return name => rx.IsMatch(name);
            }
            catch { return _ => false; }
        }

        if (keyword.Contains('*') || keyword.Contains('?'))
        {
            var pattern = Regex.Escape(keyword).Replace("\\*", ".*").Replace("\\?", ".");
            var rx = new Regex("^" + pattern + "$", opts);
            return name => rx.IsMatch(name);
        }

        if (exact)
        {
            if (!caseSens) return name => name.Equals(keyword, StringComparison.OrdinalIgnoreCase);
            return name => name.Equals(keyword, StringComparison.Ordinal);
        }

        if (!caseSens) return name => name.Contains(keyword, StringComparison.OrdinalIgnoreCase);
        return name => name.Contains(keyword, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches a root itself or anything below it. "/proc" and "/proc/1" are skipped, but
    /// "/processes" is not, because the prefix test appends '/'.
    /// </summary>
    private static bool IsSkippedPath(string full)
    {
        var f = full.Replace('\\', '/').TrimEnd('/');
        foreach (var s in SkipPaths)
            if (f.Equals(s, StringComparison.Ordinal) || f.StartsWith(s + "/", StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool IsSymlinkDir(string dir)
    {
        // Any reparse point counts, so junctions do too. If the attributes cannot be read, the
        // directory is treated as a normal one and is descended.
        try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; } catch { return false; }
    }

    /// <summary>
    /// `outstanding` counts directories that are queued or being scanned, starting at 1 for the
    /// root. Each subdirectory adds one before it is queued, and each finished scan removes one. At
    /// zero no work remains, so CompleteAdding ends every worker's enumeration. Example: a root
    /// with two leaf subfolders goes 1 → 3 → 2 → 1 → 0.
    /// </summary>
    private void WalkSearch(string root, Func<string, bool> matcher, ContentSearcher? content, bool skipCache, bool absSkip, bool noFollow, HashSet<string>? exts, bool foldersOnly, CancellationToken ct)
    {
        // Parallel, bounded search: a queue of directories drained by a few workers.
        int workerCount = Math.Clamp(Environment.ProcessorCount, 2, 8);
        var work = new BlockingCollection<string>();
        work.Add(root);
        int outstanding = 1;
        var workers = new Task[workerCount];
        for (int w = 0; w < workerCount; w++)
        {
            workers[w] = Task.Run(() =>
            {
                try
                {
                    foreach (var dir in work.GetConsumingEnumerable(ct))
                    {
                        try
                        {
                            foreach (var sub in ScanDir(dir, matcher, content, skipCache, absSkip, noFollow, exts, foldersOnly, ct))
                            {
                                Interlocked.Increment(ref outstanding);
                                try { work.Add(sub); }
                                catch (InvalidOperationException) { Interlocked.Decrement(ref outstanding); }
                            }
                        }
                        finally
                        {
                            // Decrementing in finally keeps the count correct even if ScanDir
                            // throws partway through.
                            if (Interlocked.Decrement(ref outstanding) == 0) work.CompleteAdding();
                        }
                        if (ct.IsCancellationRequested) break;
                    }
                }
                catch (OperationCanceledException) { }
            }, ct);
        }
        // Cancellation returns control without waiting further for the workers.
        try { Task.WaitAll(workers, ct); } catch (OperationCanceledException) { }
        work.Dispose();
    }

    /// <summary>Search <paramref name="dir"/>'s own entries (files + sub-directories); returns the
    /// sub-directories that still need scanning after applying the skip rules.</summary>
    private IEnumerable<string> ScanDir(string dir, Func<string, bool> matcher, ContentSearcher? content, bool skipCache, bool absSkip, bool noFollow, HashSet<string>? exts, bool foldersOnly, CancellationToken ct)
    {
        var subs = new List<string>();
        if (ct.IsCancellationRequested) return subs;

        string[] subDirs;
        // A directory that cannot be listed simply contributes no entries and no subfolders.
        try { subDirs = Directory.GetDirectories(dir); } catch { subDirs = Array.Empty<string>(); }
        string[] files;
        try { files = foldersOnly ? Array.Empty<string>() : Directory.GetFiles(dir); } catch { files = Array.Empty<string>(); }
        foreach (var f in files)
        {
            if (ct.IsCancellationRequested) break;
            var fname = Path.GetFileName(f);
            // A file without an extension has an empty extension string, so it is excluded
            // whenever a type set is active.
            if (exts != null && !exts.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
            bool nameMatch = matcher(fname);
            bool contentMatch = false;
            // Content is read only when the name did not already match and the extension is not in
            // BinaryExts. Name matches therefore cost no file I/O.
            if (!nameMatch && content != null && !BinaryExts.Contains(Path.GetExtension(f)))
                contentMatch = content.Matches(f);
            if (!nameMatch && !contentMatch) continue;
            try
            {
                var fi = new FileInfo(f);
                // Sizes of 1 GiB or more stay in MB, for example "2048.0 MB".
                string size = fi.Length < 1024 ? $"{fi.Length} B" : fi.Length < 1048576 ? $"{fi.Length / 1024.0:F1} KB" : $"{fi.Length / 1048576.0:F1} MB";
                // A file that vanishes or cannot be stat'ed between listing and FileInfo is
                // dropped silently.
                _pending.Enqueue(new SearchResult(fname, Path.GetDirectoryName(f) ?? "", size, fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), f));
            }
            catch { }
        }

        foreach (var d in subDirs)
        {
            if (ct.IsCancellationRequested) break;
            var dname = Path.GetFileName(d);
            if (skipCache && SkipDirs.Contains(dname)) continue;
            if (absSkip && IsSkippedPath(d)) continue;
            // Show the directory itself when its name matches, even if we don't descend into it.
            if (matcher(dname))
            {
                try
                {
                    var di = new DirectoryInfo(d);
                    _pending.Enqueue(new SearchResult(dname, Path.GetDirectoryName(d) ?? "", "<DIR>", di.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), d));
                }
                catch { }
            }
            if (noFollow && IsSymlinkDir(d)) continue;
            subs.Add(d);
        }
        return subs;
    }

    /// <summary>
    /// Returns a fresh case-insensitive set per call. The keys must equal the type combo's labels,
    /// and anything else, including the folder label and null, yields null, meaning no extension
    /// filter.
    /// </summary>
    private static HashSet<string>? GetTypeExtensions(string? type) => type switch
    {
        "文档" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".txt", ".doc", ".docx", ".pdf", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".odt", ".csv", ".md" },
        "图片" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".svg", ".ico", ".webp", ".tiff", ".psd" },
        "视频" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg" },
        "音频" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".aac", ".ogg", ".wma", ".m4a", ".opus" },
        "压缩包" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".cab", ".iso" },
        "代码" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".cs", ".js", ".ts", ".py", ".java", ".cpp", ".c", ".h", ".go", ".rs", ".rb", ".php", ".html", ".css", ".json", ".xml", ".yaml", ".yml", ".sql", ".sh", ".bat", ".ps1" },
        "可执行文件" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".msi", ".bat", ".cmd", ".ps1", ".sh", ".com", ".dll" },
        _ => null,
    };

    /// <summary>
    /// Cancels any running producer and stops the timer before the window goes away, so no tick
    /// touches the closed window's list.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        _cts?.Cancel();
        _pull.Stop();
        _searching = false;
        CloseBusy();
        base.OnClosing(e);
    }
}
