/*
 * Shows the model names that an AI service endpoint reports, lets the user filter them with a
 * search box, and copies a chosen name to the clipboard. The constructor builds a layout of
 * toolbar, endpoint label, scrolling list and status bar, and starts a load when the window opens;
 * the refresh button starts another load. LoadModelsAsync fills _models and then calls RenderList.
 * RenderList rebuilds the rows from _models and the current search text on every keystroke. The
 * _loading flag blocks overlapping loads and keeps RenderList from overwriting the status text
 * that LoadModelsAsync sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

/// <summary>可用模型查看窗口：读取 /models，支持搜索和复制模型名。</summary>
public sealed class AiModelsWindow : ToolWindow
{
    readonly string _endpoint;
    readonly string _apiKey;
    readonly TextBox _search;
    readonly StackPanel _list;
    readonly TextBlock _status;
    /// <summary>
    /// Holds the complete unfiltered result of the last successful load; RenderList reads it but
    /// never changes it.
    /// </summary>
    readonly List<string> _models = [];
    bool _loading;

    public AiModelsWindow(string endpoint, string apiKey)
        : base(Localization.T("aiModels.title", "可用模型"), 680, 640)
    {
        _endpoint = endpoint.Trim();
        _apiKey = apiKey.Trim();
        MinWidth = 520; MinHeight = 420;
        _search = new TextBox
        {
            PlaceholderText = Localization.T("aiModels.search", "搜索模型名称…"),
            MinWidth = 240
        };
        // Filtering is done on the client, so typing never triggers a new request.
        _search.TextChanged += (_, _) => RenderList();
        _list = new StackPanel { Spacing = 6 };
        _status = new TextBlock { Foreground = Brush("B.Text3", Colors.Gray), TextWrapping = TextWrapping.Wrap };

        var refresh = new Button { Content = Localization.T("ui.refresh", "刷新") };
        refresh.Classes.Add("outline");
        refresh.Click += async (_, _) => await LoadModelsAsync();

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(12, 12, 12, 6)
        };
        Grid.SetColumn(_search, 0); toolbar.Children.Add(_search);
        Grid.SetColumn(refresh, 1); toolbar.Children.Add(refresh);

        var endpointLabel = new TextBlock
        {
            Text = Localization.T("aiModels.endpoint", "Endpoint：") + (_endpoint.Length == 0 ? Localization.T("aiModels.notSet", "（未填写）") : _endpoint),
            Foreground = Brush("B.Text3", Colors.Gray),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Avalonia.Thickness(12, 0, 12, 8)
        };
        // The tooltip shows the full endpoint when the label is trimmed with an ellipsis.
        ToolTip.SetTip(endpointLabel, _endpoint);
        var scroll = new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Avalonia.Thickness(12, 0)
        };
        var statusBar = new Border
        {
            Background = Brush("B.Surface3", Color.Parse("#f4f6fb")),
            Padding = new Avalonia.Thickness(12, 8),
            Child = _status
        };
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        Grid.SetRow(toolbar, 0); root.Children.Add(toolbar);
        Grid.SetRow(endpointLabel, 1); root.Children.Add(endpointLabel);
        Grid.SetRow(scroll, 2); root.Children.Add(scroll);
        Grid.SetRow(statusBar, 3); root.Children.Add(statusBar);
        SetBody(root);
        Opened += async (_, _) => await LoadModelsAsync();
    }

    async Task LoadModelsAsync()
    {
        // A refresh click during a load is ignored, not queued.
        if (_loading) return;
        _loading = true;
        _status.Text = Localization.T("aiModels.reading", "正在读取 /models…");
        // Removes the old rows before awaiting, so rows from a previous load never show alongside
        // the new status.
        _list.Children.Clear();
        // The finally block resets _loading even when ListModelsAsync throws, so refresh keeps
        // working afterwards.
        try
        {
            var result = await AiClient.ListModelsAsync(_endpoint, _apiKey);
            // The cache is cleared only after the request returns; after a failed load, searching
            // shows an empty list.
            _models.Clear();
            if (!result.Ok)
            {
                // Falls back to the generic failure text when the result carries no error message.
                _status.Text = Localization.Display(result.Error ?? Localization.T("aiModels.loadFailed", "读取模型列表失败。"));
                return;
            }
            _models.AddRange(result.Models);
            // _loading is still true here, so RenderList leaves the status alone and the summary
            // below is written instead.
            RenderList();
            _status.Text = _models.Count == 0
                ? Localization.T("aiModels.noneReturned", "请求成功，但服务没有返回可用模型。")
                : Localization.T("aiModels.summary", "共 {0} 个模型；点击右侧“复制”可复制模型名称。", _models.Count);
        }
        finally { _loading = false; }
    }

    void RenderList()
    {
        _list.Children.Clear();
        // The search Text can be null, so it is treated as an empty query.
        var query = _search.Text?.Trim() ?? "";
        // Matching is a case-insensitive substring test; for example, query "ABC" keeps "xabcx".
        // An empty query reuses _models directly without copying it.
        var models = string.IsNullOrEmpty(query)
            ? _models
            : _models.Where(m => m.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        if (models.Count == 0)
        {
            // The "no matches" hint appears only when models exist but none match; an empty result
            // relies on the load status instead.
            if (_models.Count > 0)
                _list.Children.Add(new TextBlock { Text = Localization.T("aiModels.noMatches", "没有匹配的模型。"), Foreground = Brush("B.Text3", Colors.Gray), Margin = new Avalonia.Thickness(4, 10) });
            return;
        }
        foreach (var model in models)
            _list.Children.Add(ModelRow(model));
        // Refreshes the count shown in the status, for example "3 / 10" when 3 of 10 names match.
        if (!_loading)
            _status.Text = query.Length == 0
                ? Localization.T("aiModels.summary", "共 {0} 个模型；点击右侧“复制”可复制模型名称。", _models.Count)
                : Localization.T("aiModels.matched", "匹配到 {0} / {1} 个模型。", models.Count, _models.Count);
    }

    /// <summary>
    /// Builds one bordered row with the name and a copy button; the click handler captures this
    /// row's model string.
    /// </summary>
    Control ModelRow(string model)
    {
        var name = new TextBlock
        {
            Text = model,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13.5
        };
        // Long names are trimmed with an ellipsis, so the tooltip carries the full text.
        ToolTip.SetTip(name, model);
        var copy = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = {
                    GlyphIcon.MakeMenu(0xE8C8, 13),
                    new TextBlock { Text = Localization.T("aiModels.copy", "复制"), VerticalAlignment = VerticalAlignment.Center }
                }
            },
            Padding = new Avalonia.Thickness(8, 0),
            MinHeight = 28
        };
        copy.Classes.Add("outline");
        copy.Click += (_, _) =>
        {
            // Clipboard errors are shown in the status bar rather than propagated out of the click
            // handler.
            try
            {
                ClipboardMonitor.Current.SetText(model);
                _status.Text = Localization.T("aiModels.copied", "已复制：") + model;
            }
            catch (Exception ex) { _status.Text = Localization.T("aiModels.copyFailed", "复制失败：") + Localization.Display(ex.Message); }
        };
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(name, 0); row.Children.Add(name);
        Grid.SetColumn(copy, 1); row.Children.Add(copy);
        return new Border
        {
            Background = Brush("B.Surface2", Colors.White),
            BorderBrush = Brush("B.Border", Color.Parse("#e6e9f0")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Avalonia.Thickness(10, 6),
            Child = row
        };
    }
}
