/*
 * Builds a tool window with two tabs: a local clipboard history browser and a cloud clipboard
 * list. The local tab keeps its filter state (search text, time range, kind, page and which file
 * records are expanded) in fields. Every filter change resets the page and calls Refresh, which
 * asks ClipboardStore for a total count and one page of items and rebuilds the card list from
 * scratch. Each card wires its copy, pin, delete and preview actions back into ClipboardStore and
 * then calls Refresh again. The cloud tab uses a RemoteSyncStore to upload the current text
 * clipboard and to list the stored records.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

public sealed class ClipboardWindow : ToolWindow
{
    private readonly TextBox _search;
    private readonly StackPanel _rangeBar, _typeBar, _listHost;
    private readonly TextBlock _tip;
    /// <summary>
    /// Trimmed search text, never null; the empty string is what the store receives when nothing is
    /// typed.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Zero-based page index; Refresh clamps it into the range of pages that actually exist.
    /// </summary>
    private int _page;
    private const int PageSize = 50;
    /// <summary>
    /// Created lazily on the first keystroke and reused, so each new keystroke restarts the same
    /// 500 ms countdown.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _searchTimer;
    private readonly Button _prev, _next;
    private readonly TextBlock _pageLbl;
    /// <summary>
    /// Stopping the timer makes it fire once per typing pause, and the page goes back to the first
    /// because the result set has changed.
    /// </summary>
    private void OnSearchTick(object? s, EventArgs e) { _searchTimer?.Stop(); _page = 0; Refresh(); }
    private ClipRange _range;
    /// <summary>
    /// Null means all kinds; otherwise "text", "image" or "files", compared against ClipItem.Kind.
    /// </summary>
    private string? _kind;
    /// <summary>
    /// Ids are toggled by clicking a files card and removed when that record is deleted; Refresh
    /// reads this set to insert FileRow lines under the card.
    /// </summary>
    private readonly HashSet<string> _expanded = new(); // 已展开的「文件」记录 id
    /// <summary>
    /// Supplies the context menu and the folder-opening action used by FileRow.
    /// </summary>
    private readonly MainWindow _main;
    public ClipboardWindow(MainWindow main) : base("剪贴板历史", 600, 720)
    {
        _main = main;
        MinWidth = 460; MinHeight = 460;
        _search = new TextBox { PlaceholderText = "搜索剪贴板…", Margin = new(0, 0, 8, 0) };
        // Each text change stores the trimmed text and restarts the debounce timer; detaching and
        // then reattaching OnSearchTick keeps exactly one handler. Typing three characters quickly
        // therefore causes a single Refresh, 500 ms after the last one.
        _search.GetObservable(TextBox.TextProperty).Subscribe(new Obs(t => { _q = (t ?? "").Trim(); _searchTimer ??= new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; _searchTimer.Stop(); _searchTimer.Tick -= OnSearchTick; _searchTimer.Tick += OnSearchTick; _searchTimer.Start(); }));

        var clear = new Button { Content = "清空" }; clear.Classes.Add("cmd");
        clear.Click += async delegate
        {
            // ConfirmDialog yields false for both Cancel and closing the dialog, so only an
            // explicit confirm clears.
            if (!await ConfirmDialog("清空剪贴板历史", "确定要清空剪贴板历史吗？(置顶项会保留)")) return;
            // Refresh reloads from the store, so the list and counts reflect what the clear left
            // behind.
            ClipboardStore.ClearUnpinned(); Refresh();
        };
        var searchRow = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(10, 10, 10, 6) };
        Grid.SetColumn(_search, 0); searchRow.Children.Add(_search);
        Grid.SetColumn(clear, 1); searchRow.Children.Add(clear);

        _rangeBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _typeBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        BuildRangeBar();
        BuildTypeBar();
        var bars = new StackPanel { Margin = new(10, 0, 10, 6), Spacing = 6 };
        bars.Children.Add(_rangeBar); bars.Children.Add(_typeBar);

        _listHost = new StackPanel { Margin = new(8, 4, 8, 8) };
        var scroll = new ScrollViewer { Content = _listHost, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        _prev = new Button { Content = "上一页", MinWidth = 60 }; _prev.Classes.Add("cmd");
        _next = new Button { Content = "下一页", MinWidth = 60 }; _next.Classes.Add("cmd");
        _pageLbl = new TextBlock { FontSize = 12, Foreground = Brushes.Gray };
        _prev.Click += (_, _) => { if (_page > 0) { _page--; Refresh(); } };
        // No upper bound is checked here: Refresh clamps _page to the last page, and the Next
        // button is disabled there anyway.
        _next.Click += (_, _) => { _page++; Refresh(); };
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        pager.Children.Add(_prev); pager.Children.Add(_pageLbl); pager.Children.Add(_next);
        _pageLbl.VerticalAlignment = VerticalAlignment.Center;
        _pageLbl.Margin = new(6, 0);
        _tip = new TextBlock { Foreground = Brushes.Gray, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };

        // 底栏：左计数 + 右分页
        var statusInner = new Grid { ColumnDefinitions = new("*,Auto") };
        Grid.SetColumn(_tip, 0); statusInner.Children.Add(_tip);
        Grid.SetColumn(pager, 1); statusInner.Children.Add(pager);
        var statusBar = new Border
        {
            Height = 30,
            Background = Brush("B.Surface3", Color.Parse("#f4f6fb")),
            Child = statusInner,
            Padding = new(12, 0),
        };

        // ===== 本地历史(原剪贴板历史,内容塞进 tab 0) =====
        var localRoot = new Grid { RowDefinitions = new("Auto,Auto,*,Auto") };
        Grid.SetRow(searchRow, 0); localRoot.Children.Add(searchRow);
        Grid.SetRow(bars, 1); localRoot.Children.Add(bars);
        Grid.SetRow(scroll, 2); localRoot.Children.Add(scroll);
        Grid.SetRow(statusBar, 3); localRoot.Children.Add(statusBar);

        // ===== 云剪贴板 =====
        var cloudTab = BuildCloudTab();

        // ===== 分 tab 外壳 =====
        var tabs = new TabControl { Padding = new(0) };
        tabs.Items.Add(new TabItem { Header = "本地历史", Content = localRoot });
        tabs.Items.Add(new TabItem { Header = "云剪贴板", Content = cloudTab });
        SetBody(tabs);

        // The first query waits until the window is shown, and focus lands in the search box so
        // typing filters right away.
        Opened += (_, _) => { _search.Focus(); Refresh(); };
    }

    /// <summary>云剪贴板 tab。</summary>
    private Control BuildCloudTab()
    {
        var list = new StackPanel { Spacing = 8, Margin = new(10) };
        // One store instance per tab, captured by the upload handler and by Load below.
        var store = new LauncherAvalonia.Backend.RemoteSyncStore();
        var syncBtn = new Button { Content = "⬆ 同步当前剪贴板到云" };
        syncBtn.Classes.Add("cmd");
        syncBtn.Click += async (_, _) =>
        {
            // When not logged in, Load shows the login hint instead of uploading anything.
            if (!BackendConfig.Current.LoggedIn) { Load(); return; }
            var cap = LauncherAvalonia.Platform.ClipboardMonitor.Current.ReadNow();
            // Only a non-empty text capture is uploaded; the notice is inserted at the top so the
            // existing list stays visible.
            if (cap is null || cap.Kind != "text" || string.IsNullOrEmpty(cap.Text))
            { list.Children.Insert(0, Hint("当前剪贴板不是文本内容(图片/文件同步下一版支持)。")); return; }
            // Disabled during the upload to prevent double submits; the finally block re-enables
            // it on failure too.
            syncBtn.IsEnabled = false;
            try
            {
                // CloudRow reads the "text" and "device" properties of this payload back when it
                // renders the row.
                var json = System.Text.Json.JsonSerializer.Serialize(new { kind = "text", text = cap.Text, device = System.Environment.MachineName });
                // A fresh GUID in "N" format (32 hex digits, no hyphens) is used for each upload,
                // so every sync creates a new record instead of overwriting one.
                await store.PutAsync("clipboard", Guid.NewGuid().ToString("N"), json);
                Load();
            }
            catch (Exception ex) { list.Children.Insert(0, Hint("上传失败:" + ex.Message)); }
            finally { syncBtn.IsEnabled = true; }
        };
        var refresh = new Button { Content = "刷新" }; refresh.Classes.Add("cmd");
        refresh.Click += (_, _) => Load();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(10, 10, 10, 4), Spacing = 8 };
        toolbar.Children.Add(syncBtn); toolbar.Children.Add(refresh);
        var root = new Grid { RowDefinitions = new("Auto,*") };
        Grid.SetRow(toolbar, 0); root.Children.Add(toolbar);
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        // Clears the list, shows a loading hint, then replaces it with the rows or an error; being
        // async void, all failures are caught inside it.
        async void Load()
        {
            list.Children.Clear();
            if (!BackendConfig.Current.LoggedIn) { list.Children.Add(Hint("未登录,请先在侧栏「登录」云同步。")); return; }
            list.Children.Add(Hint("加载中…"));
            try
            {
                var all = await store.ListAsync("clipboard");
                // A second clear removes the loading hint before the results are added.
                list.Children.Clear();
                if (all.Count == 0) { list.Children.Add(Hint("云端还没有内容。点上面「同步当前剪贴板到云」试试。")); return; }
                foreach (var r in all) list.Children.Add(CloudRow(r));
            }
            catch (Exception ex) { list.Children.Clear(); list.Children.Add(Hint($"加载失败:{ex.Message}")); }
        }
        // The cloud list is first loaded while the tab is being built, i.e. during window
        // construction.
        Load();
        return root;
    }

    private Control CloudRow(LauncherAvalonia.Backend.SyncRecord r)
    {
        // These raw values are the fallback shown when the JSON cannot be parsed or lacks the
        // expected properties.
        var text = r.Json; var device = r.DeviceId;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(r.Json);
            if (doc.RootElement.TryGetProperty("text", out var t)) text = t.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("device", out var d)) device = d.GetString() ?? device;
        }
        catch { }
        // The UTC timestamp is converted to local time and shown as month-day hour:minute.
        var meta = new TextBlock { Text = $"{device} · {r.UpdatedAtUtc.ToLocalTime():MM-dd HH:mm}", FontSize = 11.5, Foreground = Brush("B.Text3", Colors.Gray) };
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxLines = 6, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13 };
        var copy = new Button { Content = "复制" }; copy.Classes.Add("cmd");
        // Copies the parsed text, not the raw JSON; the confirmation label stays until the list is
        // rebuilt.
        copy.Click += (_, _) => { LauncherAvalonia.Platform.ClipboardMonitor.Current.SetText(text); copy.Content = "已复制✓"; };
        var left = new StackPanel { Spacing = 4 };
        left.Children.Add(meta); left.Children.Add(body);
        var grid = new Grid { ColumnDefinitions = new("*,Auto") };
        Grid.SetColumn(left, 0); grid.Children.Add(left);
        Grid.SetColumn(copy, 1); grid.Children.Add(copy);
        return new Border { Background = Brush("B.Surface2", Colors.White), CornerRadius = new CornerRadius(8), Padding = new(12, 10), Child = grid };
    }

    /// <summary>范围 chip 行:固定一行。</summary>
    private void BuildRangeBar()
    {
        _rangeBar.Children.Clear();
        _rangeBar.Children.Add(new TextBlock { Text = "时间", FontSize = 12, Foreground = Brush("B.Text3", Colors.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) });
        // A chip is highlighted when its range equals _range; clicking one rebuilds the whole bar
        // to move the highlight, resets the page and reloads.
        void Chip(string label, ClipRange r) => _rangeBar.Children.Add(MakeChip(label, _range == r, () => { _range = r; _page = 0; BuildRangeBar(); Refresh(); }));
        // Only these three ranges exist, so there is no unbounded "all time" option.
        Chip("近1天", ClipRange.Today); Chip("最近1周", ClipRange.Week); Chip("最近1个月", ClipRange.Month);
    }

    /// <summary>类型 chip 行:独立一行,不再被时间区间挤掉。</summary>
    private void BuildTypeBar()
    {
        _typeBar.Children.Clear();
        _typeBar.Children.Add(new TextBlock { Text = "类型", FontSize = 12, Foreground = Brush("B.Text3", Colors.Gray), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) });
        // The Add helper near the end of the file builds each chip; null stands for all kinds.
        Add("全部", null); Add("文字", "text"); Add("图片", "image"); Add("文件", "files");
    }

    /// <summary>
    /// The on flag only picks the highlighted brushes, and act runs on every click.
    /// </summary>
    private Button MakeChip(string label, bool on, Action act)
    {
        var b = new Button
        {
            Content = label,
            FontSize = 12.5,
            Padding = new(10, 3),
            CornerRadius = new(12),
            Background = on ? Brush("B.SelBg", Color.Parse("#d8ecfd")) : Brush("B.Surface3", Color.Parse("#f0f2f7")),
            Foreground = on ? Brush("B.Accent", Colors.DodgerBlue) : Brush("B.Text", Colors.Black),
            BorderThickness = new(0),
        };
        b.Click += (_, _) => act();
        return b;
    }

    public void Refresh()
    {
        _listHost.Children.Clear();
        // The same range, kind and query filters are passed to both Count and Query, so the page
        // math matches the rows returned.
        var total = ClipboardStore.Count(_range, _kind, _q);
        // Ceiling division with at least one page: 120 items give (120 + 49) / 50 = 3 pages, and 0
        // items still give 1.
        var pages = Math.Max(1, (total + PageSize - 1) / PageSize);
        // If the filters shrank the results, e.g. _page 5 with only 3 pages, the index drops to 2,
        // the last page.
        if (_page >= pages) _page = pages - 1;
        if (_page < 0) _page = 0;
        // The offset is page times PageSize, so page 2 skips 100 items and takes the next 50.
        foreach (var it in ClipboardStore.Query(_range, _kind, _q, _page * PageSize, PageSize))
        {
            _listHost.Children.Add(Row(it));
            // Expanded file records get one FileRow per path, placed directly after their card in
            // the same panel.
            if (it.Kind == "files" && _expanded.Contains(it.Id))
                foreach (var f in it.Files) _listHost.Children.Add(FileRow(f));
        }
        _tip.Text = total == 0 ? "无记录" : $"共 {total} 条";
        _pageLbl.Text = $"第 {_page + 1}/{pages} 页";
        // Prev and Next are only enabled when a neighbouring page exists; with a single page both
        // are off.
        _prev.IsEnabled = _page > 0; _next.IsEnabled = _page < pages - 1;
    }

    private Control Row(ClipItem it)
    {
        var kindIcon = new TextBlock { Text = it.Kind == "image" ? "🖼" : it.Kind == "files" ? "📄" : "📋", FontSize = 18, VerticalAlignment = VerticalAlignment.Top, Width = 26, Margin = new(0, 1, 0, 0) };

        Control body;
        if (it.Kind == "image")
        {
            var img = new Avalonia.Controls.Image { MaxHeight = 70, MaxWidth = 300, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Stretch = Avalonia.Media.Stretch.Uniform };
            var id = it.Id;
            // The image bytes are read on a worker thread, and the Bitmap is built on the UI
            // thread via Post. If the bytes are null or cannot be decoded, the image just stays
            // empty.
            _ = Task.Run(() => { var bytes = ClipboardStore.GetImage(id); Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { if (bytes != null) img.Source = new Bitmap(new MemoryStream(bytes)); } catch { } }); });
            ToolTip.SetTip(img, "点击放大");
            body = img;
        }
        else if (it.Kind == "files")
        {
            var panel = new StackPanel { Spacing = 1 };
            bool open = _expanded.Contains(it.Id);
            panel.Children.Add(new TextBlock { Text = $"{(open ? "▾" : "▸")} {it.Files.Length} 个文件", FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brush("B.Text", Colors.Black) });
            if (!open)
            { // 折叠时给个最多 2 行的摘要预览
                // A collapsed card shows at most the first two paths as a preview.
                var sample = it.Files.Length > 2 ? new[] { it.Files[0], it.Files[1] } : it.Files;
                // Trailing separators are trimmed so a folder path such as "C:\Docs\" shows "Docs"
                // instead of an empty name.
                foreach (var p in sample)
                    panel.Children.Add(new TextBlock { Text = "• " + System.IO.Path.GetFileName(p.TrimEnd('\\', '/')), FontSize = 11.5, Foreground = SecondaryTextBrush(), TextTrimming = TextTrimming.CharacterEllipsis });
            }
            body = panel;
        }
        else
            body = new TextBlock { Text = ClipPreview(it.Text), FontSize = 13, Foreground = Brush("B.Text", Colors.Black), TextWrapping = TextWrapping.Wrap, MaxLines = 9, TextTrimming = TextTrimming.CharacterEllipsis };
        var meta = new TextBlock { Text = $"{KindName(it)} · {it.When:MM-dd HH:mm}", FontSize = 11, Foreground = SecondaryTextBrush(), Margin = new(0, 4, 0, 0) };
        var left = new StackPanel(); left.Children.Add(body); left.Children.Add(meta);

        var copy = IconBtn("📋", "复制到剪贴板", () => CopyBack(it));
        var pin = IconBtn(it.Pinned ? "★" : "☆", it.Pinned ? "取消置顶" : "置顶", () => { ClipboardStore.TogglePin(it.Id); Refresh(); });
        // IconBtn always puts a TextBlock in Content, which makes this cast valid and lets the
        // pinned star be recoloured.
        if (it.Pinned) ((TextBlock)pin.Content!).Foreground = Brush("B.Accent", Colors.DodgerBlue);
        // The id is also dropped from _expanded so a deleted record leaves no stale entry behind.
        var del = IconBtn("🗑", "删除", async () => { if (!await ConfirmDialog("删除记录", "确定删除这一条剪贴板记录吗？")) return; ClipboardStore.Delete(it.Id); _expanded.Remove(it.Id); Refresh(); });

        var opsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
        opsPanel.Children.Add(copy); opsPanel.Children.Add(pin); opsPanel.Children.Add(del);

        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        Grid.SetColumn(kindIcon, 0); Grid.SetColumn(left, 1); Grid.SetColumn(opsPanel, 2);
        grid.Children.Add(kindIcon); grid.Children.Add(left); grid.Children.Add(opsPanel);
        var card = new Border
        {
            Child = grid,
            Padding = new(10, 8),
            CornerRadius = new(6),
            Margin = new(0, 0, 0, 8),
            Background = Brush("B.Surface", Colors.White),
            BorderBrush = Brush("B.Border", Color.Parse("#e6e9f0")),
            BorderThickness = new(1),
        };

        // 卡片悬停高亮
        Avalonia.Media.IBrush baseBg = card.Background;
        // The card's original background is captured above, before any hover, so leaving the card
        // restores it exactly.
        Avalonia.Media.IBrush hoverBg = Brush("B.SurfaceHover", Color.Parse("#f2f5fb"));
        card.PointerEntered += (_, _) => card.Background = hoverBg;
        card.PointerExited += (_, _) => card.Background = baseBg;

        // 点击卡片(非按钮)预览
        card.PointerPressed += (_, e) =>
        {
            // Only left-button presses act; right clicks and other buttons do nothing here.
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            if (it.Kind == "image") ZoomImage(it);
            else if (it.Kind == "files") { if (!_expanded.Add(it.Id)) _expanded.Remove(it.Id); Refresh(); }
            else ViewText(it);
        };
        return card;
    }

    /// <summary>文件记录展开后的单行:文件夹/文件 + 文件名,可右键,双击打开。</summary>
    private Control FileRow(string path)
    {
        // The filesystem is checked each time the row is built; a missing path gets a grey name
        // and no context menu.
        bool isDir = System.IO.Directory.Exists(path);
        bool exists = isDir || System.IO.File.Exists(path);
        var icon = new TextBlock { Text = isDir ? "📁" : "📄", FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };
        var name = new TextBlock { Text = System.IO.Path.GetFileName(path.TrimEnd('\\', '/')), FontSize = 12.5, Foreground = exists ? Brush("B.Text", Colors.Black) : SecondaryTextBrush(), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon); content.Children.Add(name);
        var row = new Border
        {
            Child = content,
            Padding = new(34, 4, 10, 4),
            Margin = new(12, 0, 0, 3),
            CornerRadius = new(4),
            Background = Brush("B.Surface3", Color.Parse("#f4f6fb")),
        };
        row.Classes.Add("row");
        ToolTip.SetTip(row, path);
        if (exists)
            row.ContextFlyout = _main.BuildItemMenu(path, isDir);
        // Double-clicking a directory opens it in the main window's manager, while a file goes to
        // Shell.Open.
        row.DoubleTapped += (_, _) => { if (isDir) _main.OpenPathInManager(path); else Shell.Open(path); };
        return row;
    }


    /// <summary>图片预览:独立窗口里按比例显示,可滚动。</summary>
    private void ZoomImage(ClipItem it)
    {
        // Reads the bytes synchronously; if they are null or cannot be decoded, no window opens.
        var bytes = ClipboardStore.GetImage(it.Id);
        if (bytes == null) return;
        Bitmap bmp;
        try { bmp = new Bitmap(new MemoryStream(bytes)); } catch { return; }
        var img = new Avalonia.Controls.Image { Source = bmp, Stretch = Avalonia.Media.Stretch.Uniform };
        var win = new Window
        {
            Title = "图片预览",
            Width = Math.Min(bmp.PixelSize.Width + 40, 1200),
            Height = Math.Min(bmp.PixelSize.Height + 60, 900),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = img, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
        };
        // Shown non-modally and owned by this window, so it is centred over it.
        win.Show(this);
    }

    /// <summary>文本预览</summary>
    private void ViewText(ClipItem it)
    {
        // A read-only TextBox instead of a TextBlock keeps the text selectable and scrollable.
        var box = new TextBox { Text = it.Text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new("Consolas, Cascadia Mono, monospace"), FontSize = 13, BorderThickness = new(0), Padding = new(10) };
        ScrollViewer.SetVerticalScrollBarVisibility(box, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var copy = new Button { Content = "复制", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 8, 12, 10) }; copy.Classes.Add("new");
        copy.Click += (_, _) => CopyBack(it);
        var panel = new Grid { RowDefinitions = new("*,Auto") };
        Grid.SetRow(box, 0); panel.Children.Add(box);
        Grid.SetRow(copy, 1); panel.Children.Add(copy);
        var win = new Window { Title = "剪贴板文本", Width = 720, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        win.Show(this);
    }

    private void CopyBack(ClipItem it)
    {
        var cb = ClipboardMonitor.Current;
        try
        {
            // On an unsupported platform the status tip explains why, and no write is attempted.
            if (!cb.Supported) { _tip.Text = "本平台不支持回写剪贴板"; return; }
            // The write depends on the kind: file records write their path list, images re-read
            // the stored bytes, and everything else writes the text.
            if (it.Kind == "files") cb.SetFiles(it.Files);
            else if (it.Kind == "image") { var bytes = ClipboardStore.GetImage(it.Id); if (bytes != null) cb.SetImage(bytes); }
            else cb.SetText(it.Text);
            _tip.Text = "已复制到剪贴板";
        }
        catch { _tip.Text = "复制失败"; }
    }

    private async Task<bool> ConfirmDialog(string title, string msg)
    {
        // Only the Yes button sets this, so closing the dialog any other way returns false.
        bool ok = false;
        var yes = new Button { Content = "确定", MinWidth = 76 }; yes.Classes.Add("new");
        var no = new Button { Content = "取消", MinWidth = 76 }; no.Classes.Add("outline");
        var dlg = new Window { Title = title, Width = 340, Height = 160, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        yes.Click += (_, _) => { ok = true; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(no); row.Children.Add(yes);
        dlg.Content = new StackPanel { Margin = new(18), Spacing = 16, Children = { new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center }, row } };
        // Modal: the await only completes once the dialog has closed, after which ok holds the
        // choice.
        await dlg.ShowDialog(this);
        return ok;
    }

    // ---------------- 样式工具 ----------------

    private Button IconBtn(string glyph, string tip, Action act)
    {
        // The glyph sits in a TextBlock so callers can recolour it, as the pin button does.
        var b = new Button { Content = new TextBlock { Text = glyph, FontSize = 14 }, Padding = new(6, 2), Background = Brushes.Transparent, BorderThickness = new(0) };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>
    /// Produces the card text: short text in full, long text abridged, always followed by the size
    /// of the full text. Text of 600 characters or fewer with at most 7 newlines is shown whole.
    /// Longer text with 6 or more lines shows the first 4 and the last 2. Otherwise the first 300
    /// characters are shown, plus the last 150 when the length is over 460.
    /// </summary>
    private static string ClipPreview(string t)
    {
        // The size is counted from the UTF-8 bytes of the untouched text, before the carriage
        // returns are removed.
        string size = FmtBytes(System.Text.Encoding.UTF8.GetByteCount(t ?? "")); // 固定字节大小，几 KB 到几十 MB 都真实显示
        t = (t ?? "").Replace("\r", "");
        if (t.Length <= 600 && t.Count(c => c == '\n') <= 7) return t.TrimEnd() + "\n— " + size + " —";
        // 长文本:头 4 行 + 尾 2 行
        var lines = t.Split('\n');
        string head, tail;
        if (lines.Length >= 6) { head = string.Join("\n", lines.Take(4)); tail = string.Join("\n", lines.Skip(lines.Length - 2)); }
        else { head = t.Length > 300 ? t.Substring(0, 300) : t; tail = t.Length > 460 ? t.Substring(t.Length - 150) : ""; }
        return head + (string.IsNullOrEmpty(tail) ? "" : "\n  ……  \n" + tail) + "\n— " + size + " —";
    }

    /// <summary>
    /// Scales by 1024 until the value drops below 1024 or GB is reached: 1536 gives "1.5 KB" and
    /// 5,242,880 gives "5 MB"; anything under 1024 stays in bytes.
    /// </summary>
    private static string FmtBytes(long b)
    {
        if (b < 1024) return b + " B";
        double d = b; string[] u = { "KB", "MB", "GB" }; int i = -1;
        // i starts at -1, so the first division always selects KB; the i limit keeps even huge
        // values in GB.
        do { d /= 1024; i++; } while (d >= 1024 && i < u.Length - 1);
        return d.ToString("0.##") + " " + u[i];
    }

    /// <summary>
    /// File records show their path count; any kind other than image or files is labelled as text.
    /// </summary>
    private static string KindName(ClipItem it) => it.Kind switch
    { "image" => "图片", "files" => $"{it.Files.Length} 个文件", _ => "文本" };

    /// <summary>跟随主题的辅助文字色；保留原硬编码灰作 fallback。</summary>
    private IBrush SecondaryTextBrush() => Brush("B.Text2", Colors.Gray);
    /// <summary>
    /// Applies the same debounce as the constructor's search subscription: store the trimmed text,
    /// then restart the 500 ms timer with a single handler.
    /// </summary>
    private void OnSearchTextChanged(string t)
    {
        _q = (t ?? "").Trim();
        _searchTimer ??= new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _searchTimer.Stop(); _searchTimer.Tick -= OnSearchTick; _searchTimer.Tick += OnSearchTick; _searchTimer.Start();
    }

    /// <summary>
    /// Same confirm-then-clear sequence as the constructor's clear button, shaped as a routed event
    /// handler.
    /// </summary>
    private async void OnClearClick(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmDialog("清空剪贴板历史", "确定要清空剪贴板历史吗？(置顶项会保留)")) return;
        ClipboardStore.ClearUnpinned(); Refresh();
    }

    /// <summary>
    /// Event-handler forms of the pager and Opened lambdas in the constructor; the clamping in
    /// Refresh applies the same way.
    /// </summary>
    private void OnPrevClick(object? sender, RoutedEventArgs e) { if (_page > 0) { _page--; Refresh(); } }
    private void OnNextClick(object? sender, RoutedEventArgs e) { _page++; Refresh(); }
    private void OnWindowOpened(object? sender, EventArgs e) { _search.Focus(); Refresh(); }
    /// <summary>
    /// Grey wrapped text line used for all cloud tab messages: login prompt, loading, empty list
    /// and errors.
    /// </summary>
    internal static Control Hint(string s) => new TextBlock { Text = s, Foreground = Brush("B.Text3", Colors.Gray), Margin = new(4, 8), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Type chip builder: highlighted when k equals _kind; clicking stores k, resets the page,
    /// rebuilds the bar and reloads.
    /// </summary>
    private void Add(string label, string? k) => _typeBar.Children.Add(MakeChip(label, _kind == k, () => { _kind = k; _page = 0; BuildTypeBar(); Refresh(); }));
    /// <summary>
    /// Minimal IObserver adapter so the text observable can feed a lambda; completion and errors
    /// are ignored and only OnNext values are passed on.
    /// </summary>
    private sealed class Obs : IObserver<string>
    {
        private readonly Action<string> _on;
        public Obs(Action<string> on) => _on = on;
        public void OnCompleted() { }
        public void OnError(Exception e) { }
        public void OnNext(string v) => _on(v);
    }
}
