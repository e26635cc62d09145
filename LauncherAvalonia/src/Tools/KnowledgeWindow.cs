/*
 * Builds a knowledge-base browser window with a search box, a row of kind filter buttons, a list
 * of items and a detail pane. Typing in the search box or clicking a filter button calls Reload,
 * which queries KnowledgeStore and refills the collection bound to the list. Picking a list item
 * calls ShowDetail, which rebuilds the detail pane and its action buttons for that item. Pin and
 * delete write to the store and then reload the list. The search text and the current kind filter
 * are the shared state that every reload reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LauncherAvalonia.Knowledge;
using Avalonia.Reactive;

namespace LauncherAvalonia.Tools;

public sealed class KnowledgeWindow : ToolWindow
{
    private readonly TextBox _search;
    private readonly StackPanel _pills;
    private readonly ListBox _list;
    private readonly ObservableCollection<KnowledgeItem> _items;
    private readonly TextBlock _dTitle, _dMeta;
    private readonly ContentControl _dBody;
    private readonly StackPanel _dActions;
    /// <summary>
    /// Kind the list is limited to; null means all kinds, which is the value at start and after
    /// clicking the first button.
    /// </summary>
    private string? _kindFilter;

    /// <summary>
    /// Labels that share a kind apply the same filter, because a button stores only its kind.
    /// </summary>
    static readonly (string Label, string? Kind)[] Pills =
    {
        ("全部", null), ("剪贴板", "clip"), ("收纳", "capture"), ("截图", "capture"),
        ("笔记", "note"), ("AI", "ai_gen"),
    };

    public KnowledgeWindow() : base("知识库", 1000, 660)
    {
        MinWidth = 720; MinHeight = 460;
        // Runs before any control is built, so the store is set up before the first Reload.
        KnowledgeStore.Init();

        // 顶部：搜索 + 筛选胶囊
        _search = new TextBox { PlaceholderText = "搜索知识库…" };
        _pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*"), Margin = new Thickness(14, 10, 14, 6) };
        top.Children.Add(_search);
        // Each text change only restarts the debounce timer, so the store is queried once typing
        // pauses.
        _search.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => DebounceSearch()));
        BuildPills();
        var pillScroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _pills, Height = 36, Margin = new Thickness(14, 0, 14, 8) };

        // 条目列表
        _items = new ObservableCollection<KnowledgeItem>();
        _list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _list.ItemsSource = _items;
        _list.ItemTemplate = new FuncDataTemplate<KnowledgeItem>((it, _) => BuildListItem(it), true);
        _list.SelectionChanged += (_, _) => ShowDetail(_list.SelectedItem as KnowledgeItem);

        var left = new Border { Width = 320, Background = Brush("B.Surface", Colors.White), BorderBrush = Brush("B.Border", Color.Parse("#e6e9f0")),
            BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto } };

        // 详情
        _dTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black };
        _dMeta = new TextBlock { FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 8) };
        _dBody = new ContentControl();
        _dActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var detailPane = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"), Margin = new Thickness(18) };
        Grid.SetRow(_dActions, 0); detailPane.Children.Add(_dActions);
        Grid.SetRow(_dTitle, 1); detailPane.Children.Add(_dTitle);
        Grid.SetRow(_dMeta, 2); detailPane.Children.Add(_dMeta);
        var bodyScroll = new ScrollViewer { Content = _dBody, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(bodyScroll, 3); detailPane.Children.Add(bodyScroll);

        // 整体：左列表 + 右详情
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(left, 0); content.Children.Add(left);
        Grid.SetColumn(detailPane, 1); content.Children.Add(detailPane);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetRow(top, 0); root.Children.Add(top);
        Grid.SetRow(pillScroll, 1); root.Children.Add(pillScroll);
        Grid.SetRow(content, 2); root.Children.Add(content);
        SetBody(root);
        // The list stays empty until the window opens, then loads once from the current search
        // text and filter.
        Opened += (_, _) => Reload();
    }

    public void Refresh() => Reload();

    private void BuildPills()
    {
        _pills.Children.Clear();
        var seenLabels = new System.Collections.Generic.HashSet<string>();
        foreach (var (label, kind) in Pills)
        {
            // Buttons are kept unique by label, not by kind, so the two labels that map to capture
            // each get their own button.
            if (!seenLabels.Add(label)) continue;
            var b = new Button { Content = label }; b.Classes.Add("scat");
            // Each button's handler stores its own kind from this copy, and clicking it reloads
            // the list with that filter.
            var capturedKind = kind;
            b.Click += (_, _) => { _kindFilter = capturedKind; Reload(); };
            _pills.Children.Add(b);
        }
    }

    private Control BuildListItem(KnowledgeItem it)
    {
        var panel = new StackPanel { Margin = new Thickness(6), Spacing = 2 };
        // An item with a blank title shows the first non-blank line of its body instead.
        var title = string.IsNullOrWhiteSpace(it.Title) ? Preview(it.Body) : it.Title;
        panel.Children.Add(new TextBlock { Text = (it.Pinned ? "📌 " : "") + title, FontWeight = FontWeight.SemiBold, FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.Black });
        // 图片条目正文是文件名/哈希，不显示预览（右侧会渲染大图）
        if (it.BodyFormat != "image-ref")
            panel.Children.Add(new TextBlock { Text = Preview(it.Body), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("B.Text2", Colors.Gray) });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        meta.Children.Add(new TextBlock { Text = KindLabel(it.Kind), FontSize = 11, Foreground = Brushes.White,
            Background = Brush("B.Accent", Colors.SteelBlue), Padding = new Thickness(5, 0) });
        // Shows month, day and time only, with no year; the detail pane adds the year.
        meta.Children.Add(new TextBlock { Text = it.CapturedAtLocal.ToString("MM-dd HH:mm"), FontSize = 11, Foreground = Brush("B.Text3", Colors.Gray) });
        panel.Children.Add(meta);
        return panel;
    }

    private void ShowDetail(KnowledgeItem? it)
    {
        // Cleared first, so buttons from the previously shown item don't pile up.
        _dActions.Children.Clear();
        // A null item, meaning no selection, blanks the whole pane.
        if (it == null) { _dTitle.Text = ""; _dMeta.Text = ""; _dBody.Content = null; return; }
        _dTitle.Text = string.IsNullOrWhiteSpace(it.Title) ? Preview(it.Body) : it.Title;
        _dMeta.Text = $"{KindLabel(it.Kind)} · {it.CapturedAtLocal:yyyy-MM-dd HH:mm}"
            + (string.IsNullOrEmpty(it.Category) ? "" : $" · {it.Category}")
            + (string.IsNullOrEmpty(it.Source) ? "" : $" · {it.Source}");

        // 通用按钮：置顶 / 删除 / 复制
        var pin = new Button { Content = it.Pinned ? "取消置顶" : "置顶" }; pin.Classes.Add("cmd");
        // Sends the opposite of the Pinned value of the item as shown, then reloads so the pin
        // mark and sort order refresh.
        pin.Click += (_, _) => { KnowledgeStore.Pin(it.Id, !it.Pinned); Reload(); };
        var del = new Button { Content = "删除" }; del.Classes.Add("cmd");
        // Blanks the detail pane after the reload, because the deleted item is no longer shown in
        // the list.
        del.Click += (_, _) => { KnowledgeStore.SoftDelete(it.Id); Reload(); _dBody.Content = null; _dTitle.Text = ""; _dMeta.Text = ""; };
        var copy = new Button { Content = "复制" }; copy.Classes.Add("cmd");
        _dActions.Children.Add(pin); _dActions.Children.Add(del); _dActions.Children.Add(copy);

        // An image-ref item with an empty body falls through to the text branch.
        if (it.BodyFormat == "image-ref" && !string.IsNullOrEmpty(it.Body))
        {
            // The body holds a name relative to the blobs folder, which is joined here to form the
            // full file path.
            var path = System.IO.Path.Combine(KnowledgeStore.BlobsDir, it.Body);
            try
            {
                var bmp = new Bitmap(path);
                _dBody.Content = new Image { Source = bmp, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, MaxWidth = 900 };
            }
            catch { _dBody.Content = new TextBlock { Text = $"(图片缺失：{path})", Foreground = Brushes.Gray }; }
            // Copies SourceRef when it is set, otherwise the local file path, never the image
            // pixels.
            copy.Click += (_, _) => { var clip = Clipboard; if (!string.IsNullOrEmpty(it.SourceRef)) clip?.SetTextAsync(it.SourceRef); else clip?.SetTextAsync(path); };
            // 额外："打开图片"按钮
            var open = new Button { Content = "打开图片" }; open.Classes.Add("cmd");
            open.Click += (_, _) => Shell.Open(path);
            _dActions.Children.Add(open);
        }
        else
        {
            // clip/note/ai_gen/bookmark：直接只读显示正文
            _dBody.Content = new TextBox { Text = it.Body ?? "", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0), Classes = { "bare" } };
            copy.Click += (_, _) => { var clip = Clipboard; clip?.SetTextAsync(it.Body ?? ""); };
        }
    }

    private DispatcherTimer? _searchDebounce;
    private void DebounceSearch()
    {
        // The timer is created once and reused; every call restarts the 200 ms wait.
        _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounce.Stop();
        // Removing before adding keeps exactly one Tick handler however many times this runs.
        _searchDebounce.Tick -= OnSearchTick;
        _searchDebounce.Tick += OnSearchTick;
        _searchDebounce.Start();
    }
    private void OnSearchTick(object? s, EventArgs e)
    {
        // Stopped so that one pause in typing triggers only one reload.
        _searchDebounce!.Stop();
        Reload();
    }

    private void Reload()
    {
        var q = (_search.Text ?? "").Trim();
        // With a query, Search runs over all kinds; without one, Recent applies the kind filter
        // itself. Both return at most 200 rows.
        var rows = q.Length > 0 ? KnowledgeStore.Search(q, 200) : KnowledgeStore.Recent(200, _kindFilter);
        // A search is filtered by kind only after the 200-row limit, so a filtered search can show
        // fewer than 200 rows even when more matches exist.
        if (q.Length > 0 && _kindFilter != null)
            rows = rows.Where(r => r.Kind == _kindFilter).ToList();
        _items.Clear();
        foreach (var r in rows) _items.Add(r);
    }

    private static string Preview(string? body)
    {
        // Null, empty or whitespace-only bodies show "(空)".
        if (string.IsNullOrWhiteSpace(body)) return "(空)";
        var first = body.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "";
        // Lines over 80 characters are cut to 80, counting the ellipsis: a 100-character line
        // keeps its first 77 characters plus "...".
        return first.Length <= 80 ? first : first[..77] + "...";
    }

    /// <summary>
    /// Unknown kinds are shown as the raw kind string.
    /// </summary>
    private static string KindLabel(string k) => k switch
    {
        "clip" => "剪贴板", "capture" => "收纳", "note" => "笔记", "ai_gen" => "AI", "bookmark" => "书签", _ => k,
    };
}
