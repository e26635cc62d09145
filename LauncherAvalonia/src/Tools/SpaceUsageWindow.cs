/*
 * Measures how much disk space a directory tree uses and shows it as a sortable tree with size,
 * file count and percentage columns. Opening or navigating to a path first builds an unsized
 * preview of its immediate subdirectories. A full scan then reads the top-level files on a worker
 * thread and measures each subdirectory in turn, each one walked by up to four parallel workers.
 * Results go into SpaceNode objects, whose change events update the rows through the UI
 * dispatcher. Every scan or refresh owns a CancellationTokenSource stored in _scanCts, and
 * comparing against that instance lets a newer operation silence an older one's status updates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Controls;

namespace LauncherAvalonia.Tools;

public sealed class SpaceUsageWindow : ToolWindow
{
    private readonly MainWindow _owner;
    private readonly TextBox _pathBox;
    private readonly CheckBox _includeFiles;
    private readonly CheckBox _showFiles;
    private readonly Button _scanButton;
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    private readonly TreeView _tree;
    /// <summary>
    /// Item source of the TreeView: the scan root's children followed by the summary node at the
    /// end; the scan root itself is never displayed.
    /// </summary>
    private readonly ObservableCollection<SpaceNode> _roots = new();
    /// <summary>
    /// Parentless node for the directory being measured; it holds the running totals and is the top
    /// of every ancestor walk.
    /// </summary>
    private SpaceNode? _scanRoot;
    /// <summary>
    /// Separate parentless node appended last to the tree; it copies the scan root's totals, and
    /// its refresh action restarts the whole scan.
    /// </summary>
    private SpaceNode? _summaryNode;
    /// <summary>
    /// Token source of the operation currently running, or null; callbacks compare against this
    /// instance to tell whether they still own the UI.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public SpaceUsageWindow(MainWindow owner, string initialPath)
        : base("使用空间统计", 920, 680)
    {
        _owner = owner;
        CanResize = true;
        MinWidth = 620;
        MinHeight = 460;

        _pathBox = new TextBox
        {
            Text = initialPath,
            PlaceholderText = "输入要统计的目录路径",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _includeFiles = new CheckBox { Content = "统计时包括文件", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        _showFiles = new CheckBox { Content = "展开时显示文件及大小", IsChecked = false, VerticalAlignment = VerticalAlignment.Center };
        // Unchecking the include-files option also clears and disables the show-files option,
        // since listed files would have no sizes.
        _includeFiles.IsCheckedChanged += (_, _) =>
        {
            _showFiles.IsEnabled = _includeFiles.IsChecked == true;
            if (_includeFiles.IsChecked != true) _showFiles.IsChecked = false;
        };
        _scanButton = new Button { Content = "立即统计", MinWidth = 92, HorizontalAlignment = HorizontalAlignment.Right };
        // The returned task is discarded; StartScanAsync catches its own exceptions and reports
        // them in the status text.
        _scanButton.Click += (_, _) => _ = StartScanAsync();

        _status = new TextBlock
        {
            Text = "请输入目录后点击“立即统计”",
            FontSize = 12,
            Foreground = Brush("B.Text2", Colors.Gray),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _progress = new ProgressBar { Height = 3, IsIndeterminate = true, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };

        var pathRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        pathRow.Children.Add(new TextBlock { Text = "统计目录", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_pathBox, 1);
        pathRow.Children.Add(_pathBox);
        Grid.SetColumn(_scanButton, 2);
        pathRow.Children.Add(_scanButton);

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 8, 0, 4) };
        options.Children.Add(_includeFiles);
        options.Children.Add(_showFiles);

        _tree = new TreeView
        {
            ItemsSource = _roots,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Builds each row with BuildNodeRow and uses node.Children as the child items, so changes
        // to those collections update the tree.
        _tree.ItemTemplate = new FuncTreeDataTemplate<SpaceNode>(
            (node, _) => BuildNodeRow(node),
            node => node.Children);

        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,120,100,70,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(4, 8, 4, 0)
        };
        var nameHeader = new TextBlock { Text = "名称", Foreground = Brush("B.Text2", Colors.Gray) };
        var sizeHeader = new TextBlock { Text = "大小", Foreground = Brush("B.Text2", Colors.Gray), TextAlignment = TextAlignment.Right };
        var filesHeader = new TextBlock { Text = "文件数", Foreground = Brush("B.Text2", Colors.Gray), TextAlignment = TextAlignment.Right };
        var percentHeader = new TextBlock { Text = "占比", Foreground = Brush("B.Text2", Colors.Gray), TextAlignment = TextAlignment.Right };
        Grid.SetColumn(nameHeader, 0); headerRow.Children.Add(nameHeader);
        Grid.SetColumn(sizeHeader, 1); headerRow.Children.Add(sizeHeader);
        Grid.SetColumn(filesHeader, 2); headerRow.Children.Add(filesHeader);
        Grid.SetColumn(percentHeader, 3); headerRow.Children.Add(percentHeader);

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
            Margin = new Thickness(14, 10, 14, 12)
        };
        body.Children.Add(pathRow); Grid.SetRow(pathRow, 0);
        body.Children.Add(options); Grid.SetRow(options, 1);
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        statusRow.Children.Add(_status);
        Grid.SetColumn(_progress, 1);
        statusRow.Children.Add(_progress);
        body.Children.Add(statusRow); Grid.SetRow(statusRow, 2);
        body.Children.Add(headerRow); Grid.SetRow(headerRow, 3);
        body.Children.Add(_tree); Grid.SetRow(_tree, 4);
        SetBody(body);

        // Shows the unsized preview of the initial path without starting a scan.
        LoadPreview();
        // Closing the window cancels any running scan so its workers stop enumerating.
        Closed += (_, _) => _scanCts?.Cancel();
    }

    /// <summary>
    /// Rebuilds the tree from scratch as an unscanned preview of the path, discarding any previous
    /// results, and then lists only the immediate subdirectories without measuring them. On an
    /// empty or missing path it leaves the tree empty and only sets the status text.
    /// </summary>
    private void LoadPreview()
    {
        string path = (_pathBox.Text ?? "").Trim();
        _roots.Clear();
        _scanRoot = null;
        _summaryNode = null;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            _status.Text = "目录不存在，请检查统计目录路径";
            return;
        }

        try
        {
            var root = SpaceNode.Preview(path, GetDisplayName(path), isDirectory: true, parent: null);
            int subdirCount = 0;
            foreach (string dir in Directory.EnumerateDirectories(path))
            {
                try
                {
                    // Reparse points are skipped, so linked directories are neither listed nor
                    // later descended into; a subdirectory whose attributes cannot be read is
                    // silently left out.
                    if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                    root.Children.Add(SpaceNode.Preview(dir, GetDisplayName(dir), isDirectory: true, parent: root));
                    subdirCount++;
                }
                catch { }
            }
            // All preview nodes have size zero here, so this orders them by name only.
            root.SortChildren();
            _scanRoot = root;
            _summaryNode = SpaceNode.Summary(path, "汇总（" + GetDisplayName(path) + "）");
            RefreshVisibleRoots();
            _status.Text = $"已列出 {subdirCount} 个子目录，大小暂未统计；点击“立即统计”或目录右侧刷新按钮开始统计";
        }
        catch (Exception ex)
        {
            _status.Text = "读取目录失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Republishes the visible top level; called after each change to the root's child list,
    /// because _roots holds copies of those references rather than a live view.
    /// </summary>
    private void RefreshVisibleRoots()
    {
        _roots.Clear();
        if (_scanRoot != null)
        {
            foreach (var child in _scanRoot.Children) _roots.Add(child);
        }
        if (_summaryNode != null) _roots.Add(_summaryNode);
    }

    /// <summary>从外部入口切换统计目标并重新预览；正在统计时自动取消。</summary>
    public void NavigateTo(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        _scanCts?.Cancel();
        _scanCts = null;
        _pathBox.Text = path;
        SetScanning(false, "");
        LoadPreview();
    }

    /// <summary>
    /// Builds one tree row: icon and name, size, file count, percentage and, for directories, a
    /// refresh button and context menu. Column widths match the header grid so the columns line up.
    /// </summary>
    private Control BuildNodeRow(SpaceNode node)
    {
        var name = new TextBlock { Text = node.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        ToolTip.SetTip(name, node.Path);
        // Name is reposted on size and percent changes too. Handlers are attached while the row is
        // in the visual tree, and updates are marshalled to the UI thread because scans run on
        // workers.
        PropertyChangedEventHandler onName = (_, e) =>
        {
            // Matches the name and the two derived texts; any of them triggers a reread of the
            // name.
            if (e.PropertyName is nameof(SpaceNode.Name) or nameof(SpaceNode.SizeText) or nameof(SpaceNode.PercentText))
                Avalonia.Threading.Dispatcher.UIThread.Post(() => name.Text = node.Name);
        };
        var icon = GlyphIcon.Make(node.IsDirectory ? 0xE8B7 : 0xE8A5, 15, Brush("B.Text2", Colors.Gray));
        var first = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        first.Children.Add(icon);
        first.Children.Add(name);

        var size = new TextBlock { Text = node.SizeText, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        var files = new TextBlock { Text = node.FileCountText, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        var percent = new TextBlock { Text = node.PercentText, Width = 70, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Foreground = Brush("B.Text2", Colors.Gray) };
        // Each value column is refreshed only for its own property name; posting keeps the update
        // on the UI thread when the node changes from a scan continuation.
        PropertyChangedEventHandler onValues = (_, e) =>
        {
            if (e.PropertyName == nameof(SpaceNode.SizeText)) Avalonia.Threading.Dispatcher.UIThread.Post(() => size.Text = node.SizeText);
            if (e.PropertyName == nameof(SpaceNode.FileCountText)) Avalonia.Threading.Dispatcher.UIThread.Post(() => files.Text = node.FileCountText);
            if (e.PropertyName == nameof(SpaceNode.PercentText)) Avalonia.Threading.Dispatcher.UIThread.Post(() => percent.Text = node.PercentText);
        };

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,120,100,70,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0),
            MinHeight = 30,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(first, 0); row.Children.Add(first);
        Grid.SetColumn(size, 1); row.Children.Add(size);
        Grid.SetColumn(files, 2); row.Children.Add(files);
        Grid.SetColumn(percent, 3); row.Children.Add(percent);
        // Only directories can be rescanned or opened elsewhere, so file rows get neither the
        // button nor the menu.
        if (node.IsDirectory)
        {
            var refresh = new Button
            {
                Content = GlyphIcon.Make(0xE72C, 14, Brush("B.Text2", Colors.Gray)),
                Width = 28,
                Height = 26,
                Padding = new Thickness(0),
            };
            ToolTip.SetTip(refresh, "重新统计此目录");
            refresh.Click += (_, _) =>
            {
                // The summary node has no parent chain to propagate into, so refreshing it runs a
                // full scan instead.
                if (!node.IsSummary) _ = RefreshNodeAsync(node);
                else _ = StartScanAsync();
            };
            Grid.SetColumn(refresh, 4); row.Children.Add(refresh);

            // 右键菜单：新窗口 / 新标签 / 重新统计
            row.ContextFlyout = BuildNodeMenu(node);
        }

        var border = new Border { Padding = new Thickness(4, 1), Child = row };
        // Unsubscribing when the row leaves the visual tree keeps nodes from holding handlers of
        // rows that are no longer shown.
        border.DetachedFromVisualTree += (_, _) =>
        {
            node.PropertyChanged -= onName;
            node.PropertyChanged -= onValues;
        };
        // Subscribes on attach and rereads all four texts, since the node may have changed while
        // the row was detached.
        border.AttachedToVisualTree += (_, _) =>
        {
            node.PropertyChanged += onName;
            node.PropertyChanged += onValues;
            name.Text = node.Name;
            size.Text = node.SizeText;
            files.Text = node.FileCountText;
            percent.Text = node.PercentText;
        };
        return border;
    }

    /// <summary>
    /// Context menu for directory rows: open the path in a new window, open it in a new tab of the
    /// owner, or rescan it with the same summary special case as the row button.
    /// </summary>
    private MenuFlyout BuildNodeMenu(SpaceNode node)
    {
        var menu = new AccessKeyMenuFlyout();
        var newWindow = new MenuItem { Header = "在新窗口打开(_W)", Icon = GlyphIcon.Make(0xE78B, 15, Brush("B.Text2", Colors.Gray)) };
        newWindow.Click += (_, _) => MainWindow.OpenNewWindow(node.Path);
        menu.Items.Add(newWindow);

        var newTab = new MenuItem { Header = "在新标签打开(_T)", Icon = GlyphIcon.Make(0xE710, 15, Brush("B.Text2", Colors.Gray)) };
        newTab.Click += (_, _) => _owner?.OpenLocationInNewTab(node.Path);
        menu.Items.Add(newTab);

        menu.Items.Add(new Separator());

        var refresh = new MenuItem { Header = "重新统计此目录(_R)", Icon = GlyphIcon.Make(0xE72C, 15, Brush("B.Text2", Colors.Gray)) };
        refresh.Click += (_, _) =>
        {
            if (!node.IsSummary) _ = RefreshNodeAsync(node);
            else _ = StartScanAsync();
        };
        menu.Items.Add(refresh);

        return menu;
    }

    /// <summary>
    /// Full scan of the path in the text box. It cancels any earlier operation, rebuilds the
    /// preview, reads the top-level files, then measures each subdirectory one after another and
    /// adds its totals to the root. For example, 10 MB of top-level files plus subdirectories of 30
    /// MB and 60 MB give a root size of 100 MB. Percentages stay at a dash until the end, because
    /// children show one only once their parent is marked scanned.
    /// </summary>
    private async Task StartScanAsync()
    {
        string path = (_pathBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            _status.Text = "目录不存在，请检查统计目录路径";
            return;
        }

        // Cancelling the previous source makes that operation's awaits throw; because _scanCts is
        // replaced below, its handlers will not touch the status text.
        _scanCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _scanCts = cts;
        LoadPreview();
        // LoadPreview leaves _scanRoot null when listing fails, so there is nothing to fill in.
        if (_scanRoot == null) { _scanCts = null; return; }
        SetScanning(true, "正在统计目录，请稍候…");
        try
        {
            var options = new ScanOptions(IncludeFiles: _includeFiles.IsChecked == true, ShowFiles: _showFiles.IsChecked == true);
            var root = _scanRoot;
            var directProgress = CreateProgressReporter(cts, "正在读取当前目录");

            var direct = await Task.Run(() => ScanDirectFiles(path, options, cts.Token, directProgress), cts.Token);
            // The root starts with only its own files and zero directories; subdirectory totals
            // are added in the loop below.
            root.SetMetrics(direct.Size, direct.Files, 0L);
            root.AddDirectFiles(direct.Children);
            RefreshVisibleRoots();

            // The list is copied because SortChildren and Apply change the collection during the
            // loop.
            var subDirs = root.Children.Where(x => x.IsDirectory).ToList();
            int errors = direct.Errors;
            for (int i = 0; i < subDirs.Count; i++)
            {
                // Checked between subdirectories; inside each one the workers observe the same
                // token.
                cts.Token.ThrowIfCancellationRequested();
                var child = subDirs[i];
                var progress = CreateProgressReporter(cts, $"正在统计 {child.Name}（{i + 1}/{subDirs.Count}）");
                var data = await Task.Run(() => ScanDirectory(child.Path, options, cts.Token, progress), cts.Token);
                child.Apply(data);
                // Each subdirectory counts itself as one directory plus everything under it,
                // matching FinalizeScanData.
                root.SetMetrics(root.Size + data.Size, root.FileCount + data.Files, root.DirectoryCount + 1L + data.Dirs);
                root.SortChildren();
                RefreshVisibleRoots();
                errors += data.Errors;
            }

            // Marking scanned only here makes all child percentages appear together, computed
            // against the final root size.
            root.MarkScanned();
            _summaryNode?.SetMetrics(root.Size, root.FileCount, root.DirectoryCount);
            _summaryNode?.MarkScanned();
            SetScanning(false, FormatComplete(root.Size, root.FileCount, root.DirectoryCount, errors));
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_scanCts, cts)) SetScanning(false, "统计已取消");
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_scanCts, cts)) SetScanning(false, "统计失败：" + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_scanCts, cts)) _scanCts = null;
        }
    }

    /// <summary>
    /// Rescans one directory and spreads the change to every ancestor instead of rescanning them.
    /// The difference is taken before Apply overwrites the node: a node that held 100 bytes and now
    /// measures 140 adds 40 to each ancestor. An unscanned preview node holds zero, so its whole
    /// new size is added.
    /// </summary>
    private async Task RefreshNodeAsync(SpaceNode node)
    {
        // A directory deleted since the last scan cannot be measured, and its ancestors would need
        // a full scan to drop it.
        if (!node.IsDirectory || !Directory.Exists(node.Path))
        {
            _status.Text = "目录已不存在，请先重新统计上级目录";
            return;
        }

        // Shares _scanCts with StartScanAsync, so a refresh cancels a running full scan and the
        // reverse.
        _scanCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _scanCts = cts;
        SetScanning(true, "正在重新统计：" + node.Path);
        try
        {
            var options = new ScanOptions(IncludeFiles: _includeFiles.IsChecked == true, ShowFiles: _showFiles.IsChecked == true);
            var progress = CreateProgressReporter(cts, "正在重新统计");
            var data = await Task.Run(() => ScanDirectory(node.Path, options, cts.Token, progress), cts.Token);
            long sizeDelta = data.Size - node.Size;
            long filesDelta = data.Files - node.FileCount;
            long dirsDelta = data.Dirs - node.DirectoryCount;
            node.Apply(data);
            // The walk follows Parent up to the scan root. The summary node is not a parent, so it
            // takes the root's new totals after the walk.
            for (SpaceNode? ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                ancestor.SetMetrics(
                    ancestor.Size + sizeDelta,
                    ancestor.FileCount + filesDelta,
                    ancestor.DirectoryCount + dirsDelta);
                // Resorting each ancestor keeps siblings ordered by their new sizes.
                ancestor.SortChildren();
            }
            if (_scanRoot != null) _summaryNode?.SetMetrics(_scanRoot.Size, _scanRoot.FileCount, _scanRoot.DirectoryCount);
            SetScanning(false, FormatComplete(data));
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_scanCts, cts)) SetScanning(false, "统计已取消");
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_scanCts, cts)) SetScanning(false, "重新统计失败：" + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_scanCts, cts)) _scanCts = null;
        }
    }

    /// <summary>
    /// Locks the path box, scan button and options while scanning and restores them afterwards.
    /// Show-files is re-enabled only when files are included.
    /// </summary>
    private void SetScanning(bool scanning, string status)
    {
        _scanButton.IsEnabled = !scanning;
        _pathBox.IsEnabled = !scanning;
        _includeFiles.IsEnabled = !scanning;
        _showFiles.IsEnabled = !scanning && _includeFiles.IsChecked == true;
        _progress.IsVisible = scanning;
        _status.Text = status;
    }

    /// <summary>
    /// Progress callbacks arrive on worker threads and are posted to the UI thread. There they are
    /// dropped once the operation no longer owns _scanCts or scanning has ended, so late reports
    /// cannot overwrite a final status.
    /// </summary>
    private ScanProgress CreateProgressReporter(CancellationTokenSource cts, string prefix) =>
        new(snapshot => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_scanCts, cts) || !_progress.IsVisible) return;
            _status.Text = $"{prefix}：已扫描 {FormatSize(snapshot.Bytes)}，{snapshot.Files:N0} 个文件，{snapshot.Directories:N0} 个目录";
        }));

    /// <summary>
    /// Option values are read once when a scan starts, so changing the checkboxes during a scan has
    /// no effect on it.
    /// </summary>
    private readonly record struct ScanOptions(bool IncludeFiles, bool ShowFiles);
    private readonly record struct ScanSnapshot(long Bytes, long Files, long Directories);
    /// <summary>
    /// Pairs a directory path with the ScanData object a worker fills for it.
    /// </summary>
    private readonly record struct ScanWork(string Path, ScanData Data);

    /// <summary>
    /// Thread-safe running counters shared by all workers of one scan, with throttled reporting
    /// through the callback.
    /// </summary>
    private sealed class ScanProgress
    {
        private readonly Action<ScanSnapshot> _callback;
        private long _bytes;
        private long _files;
        private long _directories;
        /// <summary>
        /// Stopwatch timestamp of the last report; zero means nothing has been reported yet, which
        /// lets the first eligible event through.
        /// </summary>
        private long _lastReport;
        private int _events;

        public ScanProgress(Action<ScanSnapshot> callback) { _callback = callback; }

        public void File(long bytes)
        {
            Interlocked.Add(ref _bytes, bytes);
            Interlocked.Increment(ref _files);
            MaybeReport();
        }

        public void Directory()
        {
            Interlocked.Increment(ref _directories);
            MaybeReport();
        }

        /// <summary>
        /// Sends exact totals immediately, bypassing the throttle.
        /// </summary>
        public void ReportFinal(long bytes, long files, long directories) => _callback(new ScanSnapshot(bytes, files, directories));

        private void MaybeReport()
        {
            // 并发统计时每隔一段时间只发一次进度，避免 UI 切换让磁盘吞吐明显下降。
            if ((Interlocked.Increment(ref _events) & 0x3F) != 0) return;
            // Reaching here requires the event counter's low six bits to be zero, so only every
            // 64th event reads the clock.
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            long last = Volatile.Read(ref _lastReport);
            // Reports are at least two seconds apart, since Stopwatch.Frequency is the number of
            // ticks per second.
            if (last != 0 && now - last < System.Diagnostics.Stopwatch.Frequency * 2) return;
            // When several workers pass the time check at once, only the one whose
            // compare-exchange succeeds reports.
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last) return;
            _callback(new ScanSnapshot(Interlocked.Read(ref _bytes), Interlocked.Read(ref _files), Interlocked.Read(ref _directories)));
        }
    }

    /// <summary>
    /// Mutable result of measuring one directory or file. OwnSize and OwnFiles cover files directly
    /// inside the directory, while Size, Files and Dirs become whole-subtree totals once
    /// FinalizeScanData has run. During a scan each instance is written by a single worker.
    /// </summary>
    private sealed class ScanData
    {
        public ScanData(string path, string name, bool isDirectory)
        { Path = path; Name = name; IsDirectory = isDirectory; }
        public string Path { get; }
        public string Name { get; }
        public bool IsDirectory { get; }
        public long Size { get; set; }
        public long Files { get; set; }
        public long Dirs { get; set; }
        public long OwnSize { get; set; }
        public long OwnFiles { get; set; }
        public int Errors { get; set; }
        public List<ScanData> Children { get; } = new();
    }

    /// <summary>
    /// Displayed tree node that raises change notifications for its display texts. Its metrics are
    /// written either from ScanData or by the window's accumulation code.
    /// </summary>
    private sealed class SpaceNode : INotifyPropertyChanged
    {
        private SpaceNode(string path, string name, bool isDirectory, SpaceNode? parent, bool isSummary = false)
        {
            Path = path; Name = name; IsDirectory = isDirectory; Parent = parent; IsSummary = isSummary;
        }
        public string Path { get; }
        public string Name { get; private set; }
        public bool IsDirectory { get; }
        public bool IsSummary { get; }
        public SpaceNode? Parent { get; }
        public long Size { get; private set; }
        public long FileCount { get; private set; }
        public long DirectoryCount { get; private set; }
        public bool IsScanned { get; private set; }
        public ObservableCollection<SpaceNode> Children { get; } = new();
        public string SizeText => IsScanned ? FormatSize(Size) : "待统计";
        public string FileCountText => IsScanned ? $"{FileCount:N0}" : "待统计";
        public string PercentText
        {
            get
            {
                // A node shows a dash until both it and its parent are scanned, so partial totals
                // are never shown as ratios.
                if (!IsScanned || Parent != null && !Parent.IsScanned) return "—";
                if (Parent == null) return "100%";
                if (Parent.Size <= 0) return "0%";
                // For example, 250 bytes under a 1000-byte parent shows 25%, and a third shows
                // 33.33%.
                return $"{(double)Size * 100 / Parent.Size:0.##}%";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Recursively converts a finished ScanData tree into nodes that are all marked scanned and
        /// parented to each other.
        /// </summary>
        public static SpaceNode From(ScanData data, SpaceNode? parent)
        {
            var node = new SpaceNode(data.Path, data.Name, data.IsDirectory, parent)
            {
                Size = data.Size,
                FileCount = data.Files,
                DirectoryCount = data.Dirs,
                IsScanned = true
            };
            foreach (var child in data.Children) node.Children.Add(From(child, node));
            return node;
        }

        public static SpaceNode Preview(string path, string name, bool isDirectory, SpaceNode? parent) =>
            new(path, name, isDirectory, parent);

        public static SpaceNode Summary(string path, string name) => new(path, name, isDirectory: true, parent: null, isSummary: true);

        /// <summary>
        /// Replaces this node's metrics and its whole child list with the scan result, keeping the
        /// node object itself so its parent's list and any attached row stay valid.
        /// </summary>
        public void Apply(ScanData data)
        {
            Size = data.Size;
            FileCount = data.Files;
            DirectoryCount = data.Dirs;
            IsScanned = true;
            Children.Clear();
            foreach (var child in data.Children) Children.Add(From(child, this));
            NotifyAll();
        }

        public void SetMetrics(long size, long files, long directories)
        {
            // Values are clamped at zero, so a negative total from a delta is displayed as zero.
            Size = Math.Max(0L, size);
            FileCount = Math.Max(0L, files);
            DirectoryCount = Math.Max(0L, directories);
            NotifyAll();
        }

        public void AddDirectFiles(IEnumerable<ScanData> files)
        {
            foreach (var file in files)
            {
                Children.Add(From(file, this));
            }
        }

        public void MarkScanned()
        {
            IsScanned = true;
            NotifyAll();
        }

        /// <summary>
        /// Orders children by descending size, then by name ignoring case, and rebuilds the
        /// collection so the tree shows the new order.
        /// </summary>
        public void SortChildren()
        {
            var ordered = Children.OrderByDescending(x => x.Size).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            Children.Clear();
            foreach (var child in ordered) Children.Add(child);
            NotifyAll();
        }

        /// <summary>
        /// Percentages of all descendants depend on this node's size, so a change here renotifies
        /// the percentage down the whole subtree.
        /// </summary>
        private void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new(nameof(SizeText)));
            PropertyChanged?.Invoke(this, new(nameof(FileCountText)));
            PropertyChanged?.Invoke(this, new(nameof(PercentText)));
            foreach (var child in Children) child.NotifyPercent();
        }

        private void NotifyPercent()
        {
            PropertyChanged?.Invoke(this, new(nameof(PercentText)));
            foreach (var child in Children) child.NotifyPercent();
        }
    }

    private static string FormatComplete(ScanData data) =>
        FormatComplete(data.Size, data.Files, data.Dirs, data.Errors);

    private static string FormatComplete(long size, long files, long dirs, int errors)
    {
        if (errors != 0)
            return $"统计完成：{FormatSize(size)}，{files:N0} 个文件，{dirs:N0} 个目录，有 {errors} 项无法访问";
        return $"统计完成：{FormatSize(size)}，{files:N0} 个文件，{dirs:N0} 个目录";
    }

    /// <summary>
    /// Counts only the files directly in the path and ignores subdirectories. StartScanAsync uses
    /// this for the top level and measures subdirectories separately.
    /// </summary>
    private static ScanData ScanDirectFiles(string path, ScanOptions options, CancellationToken ct, ScanProgress progress)
    {
        var data = new ScanData(path, GetDisplayName(path), isDirectory: true);
        try
        {
            foreach (var file in Directory.EnumerateFiles(path))
            {
                ct.ThrowIfCancellationRequested();
                long length = 0;
                bool ok = true;
                // Lengths are read only when files are included; a file whose length cannot be
                // read counts as an error and is not listed.
                try { if (options.IncludeFiles) length = new FileInfo(file).Length; }
                catch { ok = false; data.Errors++; }
                if (ok && options.IncludeFiles)
                {
                    data.OwnSize += length;
                    data.OwnFiles++;
                    progress.File(length);
                }
                if (options.ShowFiles && ok)
                    data.Children.Add(new ScanData(file, Path.GetFileName(file), false) { Size = length, Files = options.IncludeFiles ? 1 : 0 });
            }
        }
        catch { data.Errors++; }
        data.Size = data.OwnSize;
        data.Files = data.OwnFiles;
        progress.ReportFinal(data.Size, data.Files, 0);
        return data;
    }

    /// <summary>
    /// Walks a whole subtree with up to four workers pulling directories from a shared queue.
    /// pending counts directories that have been queued but not finished. It starts at 1 for the
    /// root, is raised before each child is queued, and is lowered after each directory is
    /// processed. It can reach zero only when no work is left, which is when idle workers stop
    /// instead of yielding.
    /// </summary>
    private static ScanData ScanDirectory(string path, ScanOptions options, CancellationToken ct, ScanProgress progress)
    {
        ct.ThrowIfCancellationRequested();
        var root = new ScanData(path, GetDisplayName(path), isDirectory: true);
        var queue = new System.Collections.Concurrent.ConcurrentQueue<ScanWork>();
        queue.Enqueue(new ScanWork(path, root));
        int pending = 1;
        // Uses one worker on a single-processor machine and at most four otherwise.
        int workerCount = Math.Min(4, Math.Max(1, Environment.ProcessorCount));
        var tasks = Enumerable.Range(0, workerCount).Select(_ => Task.Run(() =>
        {
            while (!ct.IsCancellationRequested)
            {
                if (!queue.TryDequeue(out var work))
                {
                    if (Volatile.Read(ref pending) == 0) break;
                    Thread.Yield();
                    continue;
                }

                try
                {
                    ScanOneDirectory(work, options, ct, progress, queue, ref pending);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }, ct)).ToArray();
        // A cancelled worker task makes WaitAll throw; that case is swallowed and turned into an
        // OperationCanceledException by the next line.
        try { Task.WaitAll(tasks); }
        catch (AggregateException) when (ct.IsCancellationRequested)
        { }
        ct.ThrowIfCancellationRequested();

        // Totals are computed only after all workers finish, since children may still have been
        // filling in until then.
        FinalizeScanData(root);
        progress.ReportFinal(root.Size, root.Files, root.Dirs);
        return root;
    }

    /// <summary>
    /// Processes one queued directory: records its own files and queues each subdirectory as a new
    /// work item with an empty ScanData already linked into the parent's children. The file and
    /// directory passes fail independently, each adding one error.
    /// </summary>
    private static void ScanOneDirectory(ScanWork work, ScanOptions options, CancellationToken ct, ScanProgress progress, System.Collections.Concurrent.ConcurrentQueue<ScanWork> queue, ref int pending)
    {
        var data = work.Data;
        try
        {
            foreach (var file in Directory.EnumerateFiles(work.Path))
            {
                ct.ThrowIfCancellationRequested();
                long length = 0;
                bool ok = true;
                try { if (options.IncludeFiles) length = new FileInfo(file).Length; }
                catch { ok = false; data.Errors++; }
                if (ok && options.IncludeFiles)
                {
                    data.OwnSize += length;
                    data.OwnFiles++;
                    progress.File(length);
                }
                if (options.ShowFiles && ok)
                    data.Children.Add(new ScanData(file, Path.GetFileName(file), false) { Size = length, Files = options.IncludeFiles ? 1 : 0 });
            }
        }
        catch { data.Errors++; }

        try
        {
            foreach (var dir in Directory.EnumerateDirectories(work.Path))
            {
                ct.ThrowIfCancellationRequested();
                // Reparse points are not descended into; a directory whose attributes cannot be
                // read adds an error and is skipped.
                try { if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { data.Errors++; continue; }
                var child = new ScanData(dir, GetDisplayName(dir), isDirectory: true);
                data.Children.Add(child);
                progress.Directory();
                Interlocked.Increment(ref pending);
                queue.Enqueue(new ScanWork(dir, child));
            }
        }
        catch { data.Errors++; }
    }

    /// <summary>
    /// Recursively turns own counts into subtree totals and sums errors. For example, 10 bytes of
    /// own files with subdirectory A (5 bytes, 0 dirs) and B (7 bytes, 1 dir) give 22 bytes and
    /// 1+0+1+1 = 3 directories. File children are skipped because their size is already included in
    /// OwnSize. The recursion depth equals the directory depth.
    /// </summary>
    private static void FinalizeScanData(ScanData data)
    {
        if (!data.IsDirectory) return;
        long size = data.OwnSize;
        long files = data.OwnFiles;
        long dirs = 0;
        foreach (var child in data.Children)
        {
            if (!child.IsDirectory) continue;
            FinalizeScanData(child);
            size += child.Size;
            files += child.Files;
            dirs += 1L + child.Dirs;
            data.Errors += child.Errors;
        }
        data.Size = size; data.Files = files; data.Dirs = dirs;
        data.Children.Sort((a, b) => b.Size == a.Size
            ? StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name)
            : b.Size.CompareTo(a.Size));
    }

    /// <summary>
    /// Returns the last path segment, ignoring trailing separators. A path that is only a root,
    /// such as a drive root, is returned unchanged, because it has no file name.
    /// </summary>
    private static string GetDisplayName(string path)
    {
        string? root = Path.GetPathRoot(path);
        if (!string.IsNullOrEmpty(root) && string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) return path;
        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    /// <summary>
    /// Formats bytes with binary units and up to two decimals. For example, 1536 gives 1.5 KB and
    /// 1048576 gives 1 MB. Values under 1024 are shown as whole bytes, and anything past the
    /// petabyte range stays in PB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes:N0} B";
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.##} {units[unit]}";
    }
}
