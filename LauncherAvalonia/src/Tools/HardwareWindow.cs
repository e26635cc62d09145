/*
 * Shows a read-only, monospaced dump of hardware details grouped into titled sections, with
 * buttons to reload or copy it. The constructor places a toolbar above the text box and starts a
 * load when the window opens. RefreshAsync awaits HardwareInfo.Current.CollectAsync, writes each
 * section as a header, divider and lines, adds a timestamp, and then sets the text box once.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools;

public sealed class HardwareWindow : ToolWindow
{
    private readonly TextBox _text;
    public HardwareWindow() : base("硬件信息", 720, 600)
    {
        _text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 12.5, Background = Brushes.White,
            BorderThickness = new Avalonia.Thickness(0), CornerRadius = new Avalonia.CornerRadius(0),
            Padding = new Avalonia.Thickness(8),
        };
        _text.Classes.Add("bare");
        // NoWrap plus automatic scrollbars lets long lines scroll sideways instead of wrapping.
        ScrollViewer.SetVerticalScrollBarVisibility(_text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(_text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);

        var refresh = ToolBtn("刷新"); refresh.Click += async (_, _) => await RefreshAsync();
        // A null Text is copied as an empty string, and nothing is copied when Clipboard is null.
        var copy = ToolBtn("复制全部"); copy.Click += (_, _) => Clipboard?.SetTextAsync(_text.Text ?? "");
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(10, 6) };
        bar.Children.Add(refresh); bar.Children.Add(copy);
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(bar, 0); Grid.SetRow(_text, 1);
        grid.Children.Add(bar); grid.Children.Add(_text);
        SetBody(grid);
        Opened += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // This placeholder stays visible during the await and is replaced once collection finishes
        // or fails.
        _text.Text = "正在读取硬件信息...";
        var sb = new System.Text.StringBuilder();
        try
        {
            foreach (var s in await HardwareInfo.Current.CollectAsync())
            {
                sb.AppendLine();
                sb.AppendLine($"[ {s.Title} ]");
                sb.AppendLine(new string('-', 60));
                foreach (var line in s.Lines) sb.AppendLine(line);
            }
            sb.AppendLine();
            sb.AppendLine($"— 采集于 {DateTime.Now:yyyy-MM-dd HH:mm:ss} —");
        }
        catch (Exception ex) { sb.AppendLine("读取失败: " + ex.Message); }
        _text.Text = sb.ToString();
        // Moving the caret to the start keeps the view at the top after the text is replaced.
        _text.CaretIndex = 0;
    }

    private Button ToolBtn(string text) { var b = new Button { Content = text }; b.Classes.Add("cmd"); return b; }
}
