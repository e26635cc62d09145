using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;

namespace LauncherAvalonia.Tools;

/// <summary>
/// Shows the string returned by an async delegate in a read-only, wrapping text box, with a button
/// underneath that copies it.
/// </summary>
public sealed class TextResultWindow : ToolWindow
{
    private readonly TextBox _text;

    /// <summary>
    /// The delegate is not run here; it is called each time Opened fires, so any work starts only
    /// once the window is shown.
    /// </summary>
    public TextResultWindow(string title, Func<Task<string>> work) : base(title, 560, 480)
    {
        DestroyOnClose = true;
        MinWidth = 420;
        MinHeight = 320;

        _text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(10)
        };
        _text.Classes.Add("bare");
        ScrollViewer.SetVerticalScrollBarVisibility(_text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var copyBtn = new Button { Content = "复制" };
        copyBtn.Classes.Add("cmd");
        copyBtn.Click += (_, _) =>
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            // The copy is not awaited, and a null Text copies an empty string; if no top level is
            // found, the click does nothing.
            if (cb is not null) _ = cb.SetTextAsync(_text.Text ?? "");
        };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(10, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        btnPanel.Children.Add(copyBtn);

        // The star row gives the text box all remaining height; the Auto row is only as tall as
        // the button strip.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        Grid.SetRow(_text, 0);
        grid.Children.Add(_text);
        Grid.SetRow(btnPanel, 1);
        grid.Children.Add(btnPanel);
        SetBody(grid);

        Opened += async (_, _) =>
        {
            _text.Text = "处理中…";
            // Errors are caught inside the async void handler so the exception message, prefixed,
            // replaces the placeholder instead of escaping the event.
            try { _text.Text = await work(); }
            catch (Exception ex) { _text.Text = "失败：" + ex.Message; }
        };
    }
}
