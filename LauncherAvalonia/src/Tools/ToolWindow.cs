using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LauncherAvalonia.Tools;

/// <summary>
/// Base of the tool windows. By default closing only hides the window, so the owner keeps one
/// instance and brings it back with <see cref="Reveal"/>; DestroyOnClose windows really close.
/// </summary>
public class ToolWindow : Window
{
    /// <summary>True: closing destroys the window; false: closing hides it for a later Reveal.</summary>
    public bool DestroyOnClose { get; set; }

    protected ToolWindow(string title, double width, double height)
    {
        Title = title; Width = width; Height = height;
        Icon = AppInfo.CreateWindowIcon();
        Background = Brush("B.Surface", Colors.White);
        Opened += (_, _) => Localization.ApplyToVisualTree(this);
    }

    /// <summary>Theme brush by key (App resources), or the fallback colour when it is absent.</summary>
    public static IBrush Brush(string key, Color fallback)
        => Application.Current?.Resources.TryGetResource(key, null, out var o) == true && o is IBrush b ? b : new SolidColorBrush(fallback);

    protected void SetBody(Control body) => Content = body;

    /// <summary>Shows the window (again), restores it from minimized and brings it to the front.</summary>
    public void Reveal()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Topmost on then off raises the window without leaving it pinned; windows that are
        // topmost anyway keep it.
        if (!Topmost) { Topmost = true; Topmost = false; }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The user's or the code's own close hides a kept window; shutdown and the owner closing
        // really close it.
        if (!DestroyOnClose && !e.Cancel
            && e.CloseReason is WindowCloseReason.WindowClosing or WindowCloseReason.Undefined)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
