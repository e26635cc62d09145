/*
 * Builds a small about dialog with the app icon, a heading, the current version and a description
 * stacked in the centre, plus an OK button that closes it. The base ToolWindow receives the title
 * and an initial size of 500×360. The constructor then sets the closing behaviour, minimum size
 * and centring on the owner. Finally it hands the padded stack to SetBody as the window content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace LauncherAvalonia.Tools;
using static Localization;

/// <summary>关于 LightExplorer 窗口。</summary>
public sealed class AboutWindow : ToolWindow
{
    public AboutWindow() : base("关于 LightExplorer", 500, 360)
    {
        // 关于窗口无记忆价值 —— 关闭即销毁
        DestroyOnClose = true;
        // The minimums sit just under the initial 500×360, so the window can shrink only a little.
        MinWidth = 440d; MinHeight = 320d;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // IsDefault lets the Enter key activate this button, which closes the window.
        var okButton = new Button
        {
            Content = T("ui.ok", "确定"), IsDefault = true, MinWidth = 86,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0),
        };
        okButton.Click += (_, _) => Close();
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0,
            Children =
            {
                AppInfo.CreateIcon(72),
                new TextBlock
                {
                    Text = T("about.heading", "LightExplorer 闪电文件管理器"), FontSize = 22, FontWeight = FontWeight.SemiBold,
                    Foreground = Brush("B.Text", Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Center,
                },
                new TextBlock
                {
                    Text = T("about.version", "版本 v{0}", AppInfo.CurrentVersion), FontSize = 13,
                    Foreground = Brush("B.Text2", Color.FromRgb(102, 102, 102)), HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = Avalonia.Media.TextAlignment.Center, Margin = new Thickness(0, 5, 0, 0),
                },
                new TextBlock
                {
                    Text = T("about.description", "跨平台的轻量文件管理器与效率工具集，支持多标签、云盘、压缩包浏览、图片查看和常用工具。"),
                    FontSize = 13, Foreground = Brush("B.Text", Colors.Black),
                    TextWrapping = TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 390, Margin = new Thickness(0, 18, 0, 0),
                },
                okButton,
            },
        };
        SetBody(new Border { Padding = new Thickness(24, 16), Child = panel });
    }
}
