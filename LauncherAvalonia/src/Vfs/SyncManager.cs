/*
 * Tracks upload and download jobs in an in-memory table keyed by job id and raises Changed after
 * each change so views can refresh. A caller starts a job with Begin, which marks it Running,
 * reports bytes with Report, and ends it with Complete or Fail. Failed jobs keep their Retry
 * closure for RetryJob. Job fields are plain mutable fields updated without locking, and Changed
 * runs synchronously on whichever thread made the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

public enum SyncState { Queued, Running, Done, Failed }

public enum SyncDirection { Upload, Download }

/// <summary>Transfer: a copy or move the user started; WriteBack: a cloud file edited locally and sent back.</summary>
public enum SyncKind { Transfer, WriteBack }

public sealed class SyncJob
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountId = "";
    public string AccountName = "";
    public string BackendPath = "";
    public string Name = "";
    public SyncDirection Direction;
    public SyncKind Kind;
    public long Total;
    public long Done;
    public SyncState State;
    public DateTime StartedAt = DateTime.Now;
    public DateTime? FinishedAt;
    public string? Error;
    public Func<CancellationToken, Task>? Retry;   // 失败时重试闭包

    public string VPath => MountRegistry.MakeCloudPath(AccountId, BackendPath);
    /// <summary>
    /// Done over Total, clamped to 0..1, so 50 of 200 gives 0.25; with an unknown Total of 0 it is
    /// 1 once Done, and 0 otherwise.
    /// </summary>
    public double Progress => Total <= 0 ? (State == SyncState.Done ? 1 : 0) : Math.Clamp((double)Done / Total, 0, 1);
}

public static class CloudSyncManager
{
    public enum PathState { None, Transferring, Failed }

    private static readonly ConcurrentDictionary<string, SyncJob> _jobs = new();
    public static event Action? Changed;
    private static void Raise() => Changed?.Invoke();

    /// <summary>
    /// A snapshot list with the newest start first.
    /// </summary>
    public static IReadOnlyList<SyncJob> Jobs => _jobs.Values.OrderByDescending(j => j.StartedAt).ToList();
    public static bool HasActive => _jobs.Values.Any(j => j.State is SyncState.Running or SyncState.Queued);
    public static bool HasFailed => _jobs.Values.Any(j => j.State == SyncState.Failed);

    public static SyncJob Begin(string accId, string accName, string backendPath, string name, SyncDirection dir, SyncKind kind, long total, Func<CancellationToken, Task>? retry = null)
    {
        var j = new SyncJob { AccountId = accId, AccountName = accName, BackendPath = backendPath, Name = name,
            Direction = dir, Kind = kind, Total = total, State = SyncState.Running, StartedAt = DateTime.Now,
            Retry = retry };
        _jobs[j.Id] = j;
        Raise();
        return j;
    }

    public static void Report(SyncJob j, long done) { j.Done = done; Raise(); }

    public static void Complete(SyncJob j)
    {
        j.State = SyncState.Done; j.FinishedAt = DateTime.Now;
        if (j.Total > 0) j.Done = j.Total;   // Total 未知（0）时保持原值
        Raise();
        TrimHistory();   // 已完成记录封顶，防无上限堆积
    }

    public static void Fail(SyncJob j, string err)
    {
        j.State = SyncState.Failed; j.FinishedAt = DateTime.Now; j.Error = err;
        Raise();
    }

    public static void Remove(string id) { if (_jobs.TryRemove(id, out _)) Raise(); }

    public static void ClearDone()
    {
        bool any = false;
        // Keys are collected first, and Changed fires once, only if something was removed.
        foreach (string id in _jobs.Where(p => p.Value.State == SyncState.Done).Select(p => p.Key).ToList())
            any |= _jobs.TryRemove(id, out _);
        if (any) Raise();
    }

    /// <summary>重试：失败任务重跑其闭包</summary>
    public static async Task RetryJob(SyncJob j)
    {
        if (j.Retry == null) return;
        // Progress and timing are reset so the rerun looks like a fresh job. The closure runs
        // without cancellation, and its exception message becomes the job's Error.
        j.State = SyncState.Running; j.Error = null; j.Done = 0; j.StartedAt = DateTime.Now; j.FinishedAt = null;
        Raise();
        try { await j.Retry(CancellationToken.None); Complete(j); }
        catch (Exception ex) { Fail(j, ex.Message); }
    }

    /// <summary>该路径相关的传输状态（用于给云端路径条目打标）</summary>
    public static PathState StateForPath(string vpath)
    {
        // An active job on the path wins immediately. Failed is returned only when no job there is
        // active, and finished jobs count as None.
        var s = PathState.None;
        foreach (var j in _jobs.Values)
        {
            if (j.VPath != vpath) continue;
            if (j.State is SyncState.Running or SyncState.Queued) return PathState.Transferring;
            if (j.State == SyncState.Failed) s = PathState.Failed;
        }
        return s;
    }

    /// <summary>按完成时间倒序只保留最新 keep 条成功记录，超出的从内存表移除。
    /// 运行中/失败的任务一律不删，进度条/失败重试不受影响。</summary>
    private static void TrimHistory(int keep = 50)
    {
        // Sorted by finish time, newest first, so with 53 finished jobs and keep 50 the three
        // oldest are removed. Jobs in other states are never touched, and no Changed is raised for
        // trimmed jobs.
        var done = _jobs.Values.Where(j => j.State == SyncState.Done)
            .OrderByDescending(j => j.FinishedAt ?? j.StartedAt).ToList();
        if (done.Count <= keep) return;
        foreach (var j in done.Skip(keep)) _jobs.TryRemove(j.Id, out _);
    }
}
