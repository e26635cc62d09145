/*
 * Keeps a tray menu item's text in step with the cloud sync job list. OnChanged coalesces change
 * notifications with an interlocked flag and posts the start of a 200 ms timer to the UI thread.
 * The timer's tick stops the timer, clears the flag and rebuilds the header from the current jobs.
 * Dispose detaches the handler and stops the timer, and _disposed keeps late posts and ticks from
 * touching the item.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using LauncherAvalonia.Vfs;
namespace LauncherAvalonia;
using static Localization;

internal sealed class TraySyncStatus : IDisposable
{
    private readonly DispatcherTimer _timer;
    private int _queued;
    private bool _disposed;

    public NativeMenuItem Item { get; } = new();

    public TraySyncStatus(System.Action open)
    {
        Item.Click += (_, _) => open();
        _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            // The flag is cleared before Refresh so that a change arriving during the refresh
            // schedules another one.
            Interlocked.Exchange(ref _queued, 0);
            if (!_disposed) Refresh();
        };
        CloudSyncManager.Changed += OnChanged;
        Refresh();
    }

    private void OnChanged()
    {
        // Only the first change since the last tick posts; later ones return here until the tick
        // resets the flag to 0.
        if (Interlocked.Exchange(ref _queued, 1) != 0) return;
        Dispatcher.UIThread.Post(() => { if (!_disposed) _timer.Start(); });
    }

    private void Refresh()
    {
        var all = CloudSyncManager.Jobs;
        var active = all.Where(j => j.State is SyncState.Queued or SyncState.Running).ToArray();
        int failed = all.Count(j => j.State == SyncState.Failed);
        if (active.Length > 0)
        {
            double done = active.Sum(j => Math.Max(0L, j.Done));
            // The total shows only if every active job knows its size, so one job with Total 0
            // turns the whole total into the unknown-size text.
            string total = active.All(j => j.Total > 0) ? Size(active.Sum(j => j.Total)) : T("tray.syncUnknown", "大小未知");
            Item.Header = T("tray.syncRunning", "正在同步：{0}/{1}", Size(done), total);
            if (failed > 0)
                Item.Header += T("tray.syncFailedSuffix", "（{0} 项失败）", failed);
        }
        else if (failed > 0)
            Item.Header = T("tray.syncFailed", "同步失败：{0} 项", failed);
        else if (all.Any(j => j.State == SyncState.Done))
            Item.Header = T("tray.syncDone", "同步已经完成");
        else
            Item.Header = T("tray.syncIdle", "同步状态：暂无任务");
    }

    private static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // For example, 1536 becomes 1.5 KB. The loop stops at TB, so larger values stay in TB.
        for (; bytes >= 1024 && i < units.Length - 1; bytes /= 1024, i++) { }
        return $"{bytes:0.#} {units[i]}";
    }

    public void Dispose()
    {
        _disposed = true;
        CloudSyncManager.Changed -= OnChanged;
        _timer.Stop();
    }
}
