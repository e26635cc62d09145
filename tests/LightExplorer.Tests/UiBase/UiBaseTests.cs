using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LauncherAvalonia.Tools;

namespace LightExplorer.Tests;

public class UiBaseTests
{
    sealed class KeptTool : ToolWindow
    {
        public KeptTool() : base("kept", 300, 200) => SetBody(new TextBlock { Text = "body" });
    }

    static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(v => match?.Invoke(v) ?? true);

    static void Click(Window w, Visual target, MouseButton button = MouseButton.Left)
    {
        var p = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, button);
        w.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void ToolWindowHidesOnCloseRevealsSameInstanceAndDestroyOnCloseCloses()
    {
        var kept = new KeptTool();
        int opened = 0; bool keptClosed = false;
        kept.Opened += (_, _) => opened++;
        kept.Closed += (_, _) => keptClosed = true;
        kept.Show();
        kept.Close();
        Assert.False(kept.IsVisible);
        Assert.False(keptClosed);
        kept.Reveal();
        Assert.True(kept.IsVisible);
        Assert.Equal(2, opened);

        var about = new AboutWindow();
        bool aboutClosed = false;
        about.Closed += (_, _) => aboutClosed = true;
        about.Show();
        about.Close();
        Assert.True(aboutClosed);
    }

    [AvaloniaFact]
    public void DataListViewFollowsRowsSortsSelectsAndOpensMenus()
    {
        var items = new ObservableCollection<string>();
        var rowMenu = new MenuFlyout { Items = { new MenuItem { Header = "row" } } };
        var bgMenu = new MenuFlyout { Items = { new MenuItem { Header = "bg" } } };
        var list = new DataListView(
            new ListColumn { Title = "名称", Width = 0, Text = o => (string)o },
            new ListColumn { Title = "长度", Width = 80, Text = o => ((string)o).Length.ToString() })
        { ItemsSource = items, RowMenuProvider = o => rowMenu, BackgroundMenuProvider = () => bgMenu };
        var w = new Window { Width = 500, Height = 400, Content = list };
        w.Show();
        int selChanges = 0, doubles = 0;
        list.SelectionChanged += (_, _) => selChanges++;
        list.RowDoubleTapped += (_, _) => doubles++;
        foreach (var s in new[] { "b", "ccc", "a" }) items.Add(s);
        Dispatcher.UIThread.RunJobs();
        var box = Find<ListBox>(list);
        Assert.Equal(3, box.GetRealizedContainers().Count());

        // Header click sorts by that column's text, a second click reverses; rows added later
        // land in their sorted place.
        var nameHead = Find<TextBlock>(list, t => t.Text == "名称");
        Click(w, nameHead);
        Assert.Equal(new[] { "a", "b", "ccc" }, box.ItemsSource!.Cast<string>());
        Click(w, nameHead);
        items.Add("d");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "d", "ccc", "b", "a" }, box.ItemsSource!.Cast<string>());

        (int, bool)? external = null;
        list.ExternalSort = (c, asc) => external = (c, asc);
        Click(w, Find<TextBlock>(list, t => t.Text == "长度"));
        Assert.Equal((1, true), external);
        Assert.Equal("长度 ▲", Find<TextBlock>(list, t => t.Text!.StartsWith("长度")).Text);

        var row = (ListBoxItem)box.ContainerFromIndex(0)!;
        Click(w, row);
        Assert.Equal("d", list.SelectedItem);
        Assert.True(selChanges > 0);
        Click(w, row);
        Assert.Equal(1, doubles);

        var second = (ListBoxItem)box.ContainerFromIndex(1)!;
        Click(w, second, MouseButton.Right);
        Assert.True(rowMenu.IsOpen);
        Assert.Equal("ccc", list.SelectedItem);
        rowMenu.Hide();
        var p = new Point(250, 380);
        w.MouseDown(p, MouseButton.Right); w.MouseUp(p, MouseButton.Right);
        Assert.True(bgMenu.IsOpen);
        bgMenu.Hide();

        // With RowMenuHugsText, the empty part of a row counts as background.
        list.RowMenuHugsText = true;
        p = second.TranslatePoint(new Point(second.Bounds.Width - 4, 13), w)!.Value;
        w.MouseDown(p, MouseButton.Right); w.MouseUp(p, MouseButton.Right);
        Assert.True(bgMenu.IsOpen);
        Assert.False(rowMenu.IsOpen);
    }

    [AvaloniaFact]
    public void LoadingDialogShowsProgressAndCancelReachesTheCaller()
    {
        // Progress form (its own file's parameters): a determinate bar with the percentage.
        var progress = new LoadingDialog("复制", null, false, true);
        progress.Show();
        progress.SetProgress("a.txt", 0.456);
        Assert.Equal(46, Find<ProgressBar>(progress).Value);
        bool completedCancel = false;
        progress.Cancelled += () => completedCancel = true;
        progress.Complete();
        Assert.False(completedCancel);

        // The Cancel button reaches the caller through Cancelled.
        var paste = new LoadingDialog("正在粘贴", null, indeterminate: true, cancellable: true);
        var cts = new CancellationTokenSource();
        paste.Cancelled += () => cts.Cancel();
        paste.Show();
        bool closed = false;
        paste.Closed += (_, _) => closed = true;
        Find<Button>(paste, b => (string?)b.Content == "取消").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(cts.IsCancellationRequested);
        Assert.True(closed);
    }
}
