using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Capabilities;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 工具箱：可搜索的目录，包含本机可用的系统功能（SystemFunctionCatalog）与能力（编码、提醒、通知）。
/// 选中系统功能可启动；选中能力则在输入框里填入参数后运行，显示结果或错误。
/// </summary>
public sealed class ToolboxWindow : ToolWindow
{
    /// <summary>The capabilities the toolbox offers.</summary>
    public static IReadOnlyList<Capability> Capabilities { get; } =
    [
        new Base64EncodeCapability(), new Base64DecodeCapability(), new UrlEncodeCapability(),
        new ReminderCreateCapability(), new ReminderListCapability(), new ReminderCompleteCapability(),
        new ReminderSnoozeCapability(), new ReminderDeleteCapability(), new NotifySendCapability(),
    ];

    /// <summary>One catalogue row: a system function or a capability.</summary>
    public sealed record Entry(string Name, string Category, string Description, string[] Keywords,
        SystemFunction? Function, Capability? Capability)
    {
        public bool Matches(string query) => query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(t =>
            new[] { Name, Category, Description, Function?.Id ?? Capability?.Id ?? "" }.Concat(Keywords)
                .Any(s => s.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    private readonly List<Entry> _all;
    private readonly TextBox _search = new() { PlaceholderText = "搜索工具或系统功能,如 base64、提醒、终端" };
    private readonly DataListView _list;
    private readonly TextBlock _about = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90 };
    private readonly TextBox _output = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140 };
    private readonly Button _run = new() { Content = "运行" };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };

    public ToolboxWindow() : base("工具箱", 760, 600)
    {
        _all = SystemFunctionCatalog.Entries
            .Select(f => new Entry(f.Name, f.Category, f.Description, f.Keywords, f, null))
            .Concat(Capabilities.Select(c => new Entry(c.Title, c.Category, c.Description, c.Keywords, null, c)))
            .ToList();
        _list = new DataListView(
            new ListColumn { Title = "名称", Width = 180, Text = o => ((Entry)o).Name },
            new ListColumn { Title = "分类", Width = 90, Text = o => ((Entry)o).Category },
            new ListColumn { Title = "说明", Width = 0, Text = o => ((Entry)o).Description });
        _list.SelectionChanged += (_, _) => Select(_list.SelectedItem as Entry);
        _list.RowDoubleTapped += (_, _) => Run();
        _search.TextChanged += (_, _) => Filter();
        _run.Classes.Add("cmd");
        _run.Click += (_, _) => Run();

        var detail = new StackPanel { Spacing = 6, Margin = new Thickness(10) };
        detail.Children.Add(_about);
        detail.Children.Add(_input);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(_run); row.Children.Add(_status);
        detail.Children.Add(row);
        detail.Children.Add(_output);

        _search.Margin = new Thickness(10, 8);
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetRow(_list, 1); Grid.SetRow(detail, 2);
        grid.Children.Add(_search); grid.Children.Add(_list); grid.Children.Add(detail);
        SetBody(grid);
        Filter();
        Opened += (_, _) => _search.Focus();
    }

    private void Filter()
    {
        var q = (_search.Text ?? "").Trim();
        var rows = _all.Where(e => e.Matches(q)).ToList();
        _list.ItemsSource = rows;
        // The first hit is selected, so typing a name and pressing 运行 needs no click in the list.
        _list.SelectedItem = rows.FirstOrDefault();
        Select(_list.SelectedItem as Entry);
    }

    private void Select(Entry? e)
    {
        _about.Text = e == null ? "没有匹配的工具" : $"{e.Name} · {e.Category}\n{e.Description}";
        _run.IsEnabled = e != null;
        _run.Content = e?.Function != null ? "打开" : "运行";
        _input.IsVisible = e?.Capability != null;
        _output.IsVisible = e?.Capability != null;
        _status.Text = "";
        if (e?.Capability is { } cap)
        {
            _output.Text = "";
            // A tool with the default schema takes the text itself; any other takes its JSON arguments.
            _input.Text = TakesText(cap) ? "" : ArgsTemplate(cap);
            _input.PlaceholderText = TakesText(cap) ? "输入文本" : "JSON 参数";
        }
    }

    private static bool TakesText(Capability c)
        => c.InputSchema["properties"] is JsonObject p && p.Count == 1 && p.ContainsKey("input");

    /// <summary>A skeleton of the required arguments, e.g. {"title": "", "trigger_at": ""}.</summary>
    private static string ArgsTemplate(Capability c)
    {
        var o = new JsonObject();
        if (c.InputSchema["required"] is JsonArray req)
            foreach (var n in req) o[n!.GetValue<string>()] = "";
        return o.ToJsonString();
    }

    private async void Run()
    {
        if (_list.SelectedItem is not Entry e) return;
        if (e.Function is { } fn)
        {
            var ok = SystemFunctionCatalog.TryOpen(fn);
            _status.Foreground = ok ? Brushes.SeaGreen : Brushes.Firebrick;
            _status.Text = ok ? "已启动 " + fn.Name : "无法启动 " + fn.Name;
            return;
        }
        var cap = e.Capability!;
        var text = _input.Text ?? "";
        JsonElement args;
        try
        {
            args = TakesText(cap)
                ? JsonSerializer.SerializeToElement(new { input = text })
                : JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement;
        }
        catch (JsonException ex) { Show(CapabilityResult.Error("参数不是有效的 JSON: " + ex.Message)); return; }
        _run.IsEnabled = false;
        try { Show(await cap.ExecuteAsync(args)); }
        catch (Exception ex) { Show(CapabilityResult.Error(ex.Message)); }
        finally { _run.IsEnabled = true; }
    }

    private void Show(CapabilityResult r)
    {
        _output.Text = r.Content;
        _status.Foreground = r.IsError ? Brushes.Firebrick : Brushes.SeaGreen;
        _status.Text = r.IsError ? "出错" : "完成";
    }
}
