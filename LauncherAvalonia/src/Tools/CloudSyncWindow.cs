/*
 * Shows the cloud sync jobs from CloudSyncManager in two sections: queued, running or done jobs,
 * and failed jobs. The constructor subscribes to the static CloudSyncManager.Changed event and
 * OnClosing unsubscribes. Each change is posted to the UI thread and schedules one rebuild 120 ms
 * later, so a burst of changes collapses into a single refresh. Rebuild clears the list and
 * recreates every row from the current Jobs list. Failed jobs can be retried one at a time or all
 * together through CloudSyncManager.RetryJob.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia.Tools;

/// <summary>云同步管理：进行中 / 最近完成 / 失败；失败可重试（及时显示进度与错误）</summary>
public sealed class CloudSyncWindow : ToolWindow
{
    private readonly StackPanel _list;
    /// <summary>
    /// True while a delayed rebuild is pending. It is read and written only inside UI-thread
    /// callbacks.
    /// </summary>
    private bool _queued;

    public CloudSyncWindow() : base("同步管理", 720, 480)
    {
        DestroyOnClose = true;
        // Row 0 sizes to the toolbar, and row 1 takes the remaining height for the scrolling list.
        Grid root = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 10) };
        Button retryAll = new() { Content = "全部重试" }; retryAll.Classes.Add("cmd");
        retryAll.Click += (_, _) => { foreach (SyncJob j in CloudSyncManager.Jobs.Where(j => j.State == SyncState.Failed)) CloudSyncManager.RetryJob(j); };
        Button clear = new() { Content = "清空已完成" }; clear.Classes.Add("cmd");
        clear.Click += (_, _) => CloudSyncManager.ClearDone();
        toolbar.Children.Add(retryAll); toolbar.Children.Add(clear);
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        _list = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 12, 12) };
        // Horizontal scrolling is disabled so rows get the viewport width. The star name column in
        // JobRow then trims long names with an ellipsis instead of widening.
        ScrollViewer scroll = new() { Content = _list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        SetBody(root);

        CloudSyncManager.Changed += OnChanged;
        // Fills the list once so current jobs appear before any Changed event.
        Rebuild();
    }

    private void OnChanged()
    {
        // 合并避免在渲染线程遍历 Jobs 时被修改
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Changes arriving within the 120 ms window stop here, because the pending rebuild
            // reads the newest Jobs anyway. For example, five changes in 50 ms produce one
            // Rebuild.
            if (_queued) return;
            _queued = true;
            // The flag is cleared before Rebuild runs, so any change raised afterwards schedules
            // another rebuild.
            Avalonia.Threading.DispatcherTimer.RunOnce(() => { _queued = false; Rebuild(); }, TimeSpan.FromMilliseconds(120));
        });
    }

    protected override void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Detaching from the static event stops the manager from calling into this window after it
        // closes.
        CloudSyncManager.Changed -= OnChanged;
        base.OnClosing(e);
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        IReadOnlyList<SyncJob> all = CloudSyncManager.Jobs;
        // Done jobs stay in this section until ClearDone removes them. Jobs in a state other than
        // these four appear in neither section.
        List<SyncJob> active = all.Where(j => j.State is SyncState.Queued or SyncState.Running or SyncState.Done).ToList();
        List<SyncJob> failed = all.Where(j => j.State == SyncState.Failed).ToList();

        AddSection($"进行中 / 最近完成（{active.Count}）");
        if (active.Count == 0) AddHint("暂无");
        else foreach (SyncJob j in active) _list.Children.Add(JobRow(j, false));

        AddSection($"失败（{failed.Count}）");
        if (failed.Count == 0) AddHint("暂无");
        else foreach (SyncJob j in failed) _list.Children.Add(JobRow(j, true));
    }

    private void AddSection(string title)
    {
        _list.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Brush("B.Text", Colors.Black), Margin = new Thickness(2, 12, 0, 4) });
    }

    private void AddHint(string s)
    {
        _list.Children.Add(new TextBlock { Text = s, FontSize = 12, Foreground = Brush("B.Text3", Color.Parse("#888")), Margin = new Thickness(8, 2, 0, 2) });
    }

    private Border JobRow(SyncJob j, bool failedRow)
    {
        string dir = j.Direction == SyncDirection.Upload ? "↑" : "↓";
        // The columns are the direction arrow, the name (which takes the remaining width), the
        // account, the status, and a retry button.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), Height = 30 };
        TextBlock icon = new() { Text = dir, FontSize = 14, Width = 22, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = j.Direction == SyncDirection.Upload ? new SolidColorBrush(Color.FromRgb(26, 111, 208)) : new SolidColorBrush(Color.FromRgb(46, 160, 67)) };
        Grid.SetColumn(icon, 0); row.Children.Add(icon);

        TextBlock name = new() { Text = j.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("B.Text", Colors.Black) };
        ToolTip.SetTip(name, j.AccountName + " · " + j.BackendPath);
        Grid.SetColumn(name, 1); row.Children.Add(name);

        TextBlock acc = new() { Text = j.AccountName, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0), Foreground = Brush("B.Text3", Color.Parse("#888")) };
        Grid.SetColumn(acc, 2); row.Children.Add(acc);

        // Done rows show the total size and the finish time, falling back to the start time.
        // Running rows with a known Total show percent and bytes. For example, Progress 0.5 with
        // Done 1536 and Total 3072 gives "50% · 1.5 KB/3 KB". The int cast truncates, so 0.999
        // shows 99%.
        string status = failedRow ? (j.Error ?? "失败") :
            j.State == SyncState.Done ? $"{FmtSize(j.Total)} · {(j.FinishedAt ?? j.StartedAt):HH:mm:ss}" :
            (j.Total > 0 ? $"{(int)(j.Progress * 100)}% · {FmtSize(j.Done)}/{FmtSize(j.Total)}" : "传输中…");
        TextBlock st = new() { Text = status, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
            Foreground = failedRow ? new SolidColorBrush(Color.FromRgb(208, 58, 47)) : Brush("B.Text3", Color.Parse("#888")), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 };
        Grid.SetColumn(st, 3); row.Children.Add(st);

        // A failed job without a Retry value shows only its error text, with no button.
        if (failedRow && j.Retry is not null)
        {
            Button retry = new() { Content = "重试", VerticalAlignment = VerticalAlignment.Center };
            retry.Classes.Add("cmd"); retry.Click += (_, _) => CloudSyncManager.RetryJob(j);
            Grid.SetColumn(retry, 4); row.Children.Add(retry);
        }
        return new Border { Child = row, Padding = new Thickness(6, 0), CornerRadius = new CornerRadius(4) };
    }

    /// <summary>
    /// Divides by 1024 per step and drops trailing zeros. For example, 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB". Sizes of 1024 GB or more are still printed in GB.
    /// </summary>
    private static string FmtSize(long b)
    {
        if (b < 1024) return $"{b} B";
        double kb = b / 1024.0; if (kb < 1024) return $"{kb:0.#} KB";
        double mb = kb / 1024.0; if (mb < 1024) return $"{mb:0.#} MB";
        return $"{mb / 1024:0.##} GB";
    }
}
