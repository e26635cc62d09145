/*
 * Schedules reminders with one shared one-shot timer, which is re-armed after every mutation and
 * every tick to the earliest due time among enabled pending reminders. The view-facing methods
 * read and write through ReminderStore, push Network-scope changes through ReminderSync, then
 * raise Changed and reschedule. When the timer fires, due reminders are marked Fired and shown as
 * notifications whose snooze and done buttons route back into Snooze and Complete. Init must run
 * first so that overdue reminders are marked Missed before the timer starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LauncherAvalonia.Platform.Notify;

namespace LauncherAvalonia.Reminders;

/// <summary>
/// 提醒调度器。公开 API 仅返回/接收 Reminder（时间一律 UTC,展示由视图转本地）。
/// 单个定时器唤醒到最早的到期提醒（单次最长休眠 6 小时）；启动时把已到期未处理的
/// 提醒标记为已过期并弹一条汇总通知。
/// </summary>
public static class ReminderService
{
    private static readonly object Gate = new();
    private static Timer? _timer;
    private static bool _inited;
    private static readonly TimeSpan MaxSleep = TimeSpan.FromHours(6);

    /// <summary>列表/到期状态变化（UI 订阅以刷新）。</summary>
    public static event Action? Changed;

    /// <summary>某条提醒响了（视图可订阅做额外处理；系统通知已自动弹出）。</summary>
    public static event Action<Reminder>? Fired;

    /// <summary>本机唯一标识（跨设备同步的变更归属）。首次生成并缓存。</summary>
    public static string DeviceId => _deviceId.Value;

    public static void Init()
    {
        // A second call returns here, so catch-up and the first schedule happen only once per
        // process.
        lock (Gate) { if (_inited) return; _inited = true; }
        // This must come before Reschedule; otherwise overdue reminders would still be Pending and
        // would fire one by one at zero delay instead of being summarised as Missed.
        CatchUpMissed();
        Reschedule();
    }

    // ---------- 对视图暴露的 API（仍用 Reminder 模型）----------

    public static IReadOnlyList<Reminder> List(bool includeInactive = true) => ReminderStore.LoadAll(includeInactive);

    public static Reminder? Get(string id) => ReminderStore.Get(id);

    public static Reminder Create(Reminder m)
    {
        var now = DateTime.UtcNow;
        if (string.IsNullOrEmpty(m.Id)) m.Id = Guid.NewGuid().ToString("N");
        m.CreatedAtUtc = now; m.UpdatedAtUtc = now;
        if (string.IsNullOrEmpty(m.DeviceId)) m.DeviceId = DeviceId;
        // Rev starts at 1 or keeps a higher incoming value, and the state is forced to Pending
        // whatever the caller set.
        m.Rev = Math.Max(1, m.Rev); m.State = ReminderState.Pending;
        ReminderStore.Upsert(m);
        AfterMutate(m);
        return m;
    }

    public static void Update(Reminder m)
    {
        // Every update bumps Rev, local-scope ones too, and MergeFromRemote relies on a higher Rev
        // to win.
        m.UpdatedAtUtc = DateTime.UtcNow; m.Rev++;
        ReminderStore.Upsert(m);
        AfterMutate(m);
    }

    /// <summary>删除；Network 范围走墓碑并尝试立即推送,否则本地硬删。</summary>
    public static void Delete(string id)
    {
        var m = ReminderStore.Get(id);
        if (m is null) return;
        LauncherAvalonia.Platform.Notify.NotificationCenter.Dismiss(id);
        if (m.Scope == ReminderScope.Network)
        {
            // The row is kept with deleted=1 so the tombstone can sync, while LoadAll leaves it
            // out locally.
            m.Deleted = true;
            m.UpdatedAtUtc = DateTime.UtcNow; m.Rev++;
            ReminderStore.Upsert(m);
            ReminderSync.TryPushAsync(m);   // 其他设备同样收到删除墓碑
        }
        else
        {
            ReminderStore.HardDelete(id);
        }
        Changed?.Invoke();
        Reschedule();
    }

    /// <summary>「稍后再说」：把实际触发时刻设为当前时刻 + by（不改动原 TriggerAtUtc）。</summary>
    public static void Snooze(string id, TimeSpan by)
    {
        var m = ReminderStore.Get(id);
        if (m is null) return;
        LauncherAvalonia.Platform.Notify.NotificationCenter.Dismiss(id);
        // TriggerAtUtc stays untouched so recurring grids are not shifted. EffectiveDueUtc uses
        // the snooze only while it is later than the trigger; for example, snoozing 10 minutes at
        // 08:05 on a reminder due at 08:00 makes it due at 08:15.
        m.SnoozeUntilUtc = DateTime.UtcNow + by;
        m.State = ReminderState.Pending;   // 重新进入待触发
        Update(m);
    }

    /// <summary>「已处理」：重复提醒推进到下一次，一次性提醒标记完成。</summary>
    public static void Complete(string id)
    {
        var m = ReminderStore.Get(id);
        if (m is null) return;
        LauncherAvalonia.Platform.Notify.NotificationCenter.Dismiss(id);
        var now = DateTime.UtcNow;
        var fired = m.EffectiveDueUtc;      // 往期触发时间（作下一拍起点）
        m.SnoozeUntilUtc = null;
        if (m.Repeat.IsRecurring)
        {
            // 重复：推下一次，保持 Enabled。以当前时刻与往期触发中较后者为起点 → 跳过错过的只显最近一次。
            AdvanceRecurring(m, fired > now ? fired : now);
            // When AdvanceRecurring finds no next time it has already set Done, and this check
            // keeps that result instead of re-enabling the reminder.
            if (m.State != ReminderState.Done) { m.State = ReminderState.Pending; m.Enabled = true; }
        }
        else
        {
            // 一次性：标记已处理并关闭开关。
            m.State = ReminderState.Done; m.Enabled = false;
        }
        Update(m);
    }

    /// <summary>开关：开启时把已处理/已过期的提醒重置为待触发。</summary>
    public static void SetEnabled(string id, bool on)
    {
        var m = ReminderStore.Get(id);
        if (m is null) return;
        m.Enabled = on;
        // Fired reminders are not reset here; only Done and Missed go back to Pending.
        if (on && m.State is ReminderState.Done or ReminderState.Missed)
            m.State = ReminderState.Pending;
        Update(m);
    }

    // ---------- 内部 ----------

    private static void AfterMutate(Reminder m)
    {
        if (m.Scope == ReminderScope.Network)
            ReminderSync.TryPushAsync(m);
        Changed?.Invoke();
        Reschedule();
    }

    /// <summary>启动补查：已到期仍未处理的提醒标记为 Missed（已过期），并弹一条汇总通知。</summary>
    private static void CatchUpMissed()
    {
        var now = DateTime.UtcNow;
        var missed = new List<Reminder>();
        // LoadAll(false) returns enabled, non-deleted rows in state Pending or Fired, so a
        // reminder left Fired by a previous run also becomes Missed.
        foreach (var m in ReminderStore.LoadAll(false))
        {
            if (m.EffectiveDueUtc > now) continue;
            m.SnoozeUntilUtc = null;
            m.State = ReminderState.Missed;
            m.UpdatedAtUtc = now;
            // Rev is not bumped and nothing is pushed, so this state change stays on this device.
            ReminderStore.Upsert(m);
            missed.Add(m);
        }
        if (missed.Count > 0)
        {
            // A single miss shows one title, two or three are joined with "、", and more show the
            // first three plus a count; for example, five missed gives "A、B、C 等 5 条".
            var summary = missed.Count == 1
                ? missed[0].Title
                : string.Join("、", missed.Take(3).Select(x => x.Title)) + (missed.Count > 3 ? $" 等 {missed.Count} 条" : "");
            _ = NotificationCenter.NotifyAsync(new NotificationRequest(
                $"有 {missed.Count} 条逾期提醒未处理", summary + "\n请打开“提醒”查看并处理。",
                Urgency.Normal, null, null, null, null, false, true));
        }
    }

    /// <summary>重算下次唤醒：取所有待触发提醒中最早的到期时刻。</summary>
    private static void Reschedule()
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            // DateTime.MaxValue stands for "no pending reminder" and turns the timer off just
            // below.
            var next = ActivePending().Select(m => m.EffectiveDueUtc).DefaultIfEmpty(DateTime.MaxValue).Min();

            // The timer is created once in a disarmed state. Later calls only change its due time
            // and never set a period, so each tick is one-shot and gets re-armed in Tick's
            // finally.
            _timer ??= new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
            if (next == DateTime.MaxValue) { _timer.Change(Timeout.Infinite, Timeout.Infinite); return; }

            var delay = next - now;
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            // A due time 10 hours away wakes the timer after 6 hours; Tick then finds nothing due
            // and reschedules for the remaining 4.
            if (delay > MaxSleep) delay = MaxSleep;    // 防极端超长 due 单次挂死
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    private static void Tick()
    {
        try
        {
            var now = DateTime.UtcNow;
            foreach (var m in ActivePending())
            {
                // FireOne sets the state to Fired, so the reminder drops out of ActivePending and
                // is not fired again on the next pass.
                if (m.EffectiveDueUtc <= now) FireOne(m, now);
            }
        }
        catch { /* 定时器回调别崩：下一拍再来 */ }
        finally { Reschedule(); }
    }

    private static void FireOne(Reminder m, DateTime now)
    {
        m.SnoozeUntilUtc = null;     // 稍后再提醒已消费
        m.State = ReminderState.Fired;
        m.UpdatedAtUtc = now;
        if (m.Scope == ReminderScope.Network)
        {
            m.Rev++;                 // 推给服务器让其他设备也响
            ReminderSync.TryPushAsync(m);
        }
        ReminderStore.Upsert(m);
        Fired?.Invoke(m);
        Changed?.Invoke();
        NotificationCenter.NotifyAsync(new NotificationRequest(
                string.IsNullOrEmpty(m.Title) ? "提醒" : m.Title, m.Body ?? "", Urgency.Normal, null,
                new[] { new NotifyAction("snooze", "稍后 10 分钟"), new NotifyAction("done", "已处理") },
                m.Id, m.Sound, false, true))
            .ContinueWith(t =>
            {
                try
                {
                    // A failed notification task, or any action id other than these two, leaves
                    // the reminder Fired and therefore outside the schedule.
                    var action = t.IsCompletedSuccessfully ? t.Result.ActionId : null;
                    if (action == "snooze") { Snooze(m.Id, TimeSpan.FromMinutes(10)); return; }
                    if (action == "done") Complete(m.Id);
                }
                catch { /* 通知回调中的异常忽略 */ }
            });
    }

    /// <summary>把重复提醒推到 after（UTC）之后的下一次触发（一次性规则由调用方直接 Complete）。</summary>
    private static void AdvanceRecurring(Reminder m, DateTime after)
    {
        var afterLocal = after.ToLocalTime();
        DateTime? nextLocal = null;
        switch (m.Repeat.Kind)
        {
            case RepeatKind.Every:
            {
                var interval = Math.Max(1, m.Repeat.IntervalMinutes);
                var trigLocal = m.TriggerAtUtc.ToLocalTime();   // 钉在网格上（不被手动延后拖偏）
                if (trigLocal > afterLocal) nextLocal = trigLocal;
                else
                {
                    var elapsed = (afterLocal - trigLocal).TotalMinutes;
                    // This steps to the first grid point strictly after "after". For example, a
                    // trigger of 08:00 with a 30-minute interval and after = 09:10 gives elapsed
                    // 70, steps 3 and a next time of 09:30; after = 09:00 also gives 09:30.
                    var steps = Math.Floor(elapsed / interval) + 1;
                    nextLocal = trigLocal.AddMinutes(steps * interval);
                }
                break;
            }
            case RepeatKind.Daily:
            {
                var tod = TimeSpan.FromMinutes(Math.Clamp(m.Repeat.TimeOfDayMinutes, 0, 24 * 60 - 1));
                var next = afterLocal.Date + tod;
                // Same rule as Daily in Recurrence.NextAfter: a time of day equal to "after" rolls
                // to the next day.
                if (next <= afterLocal) next = next.AddDays(1);
                nextLocal = next;
                break;
            }
            case RepeatKind.Weekly:
            {
                var tod = TimeSpan.FromMinutes(Math.Clamp(m.Repeat.TimeOfDayMinutes, 0, 24 * 60 - 1));
                // 从今天（含今天的 time-of-day）起往后找第一个勾选的星期
                for (var i = 0; i <= 7; i++)
                {
                    var cand = afterLocal.Date.AddDays(i) + tod;
                    // Unlike Recurrence.NextAfter, this checks today first, and eight candidates
                    // reach the same weekday one week on.
                    if (cand <= afterLocal) continue;
                    if (Array.IndexOf(m.Repeat.Days, (int)cand.DayOfWeek) >= 0) { nextLocal = cand; break; }
                }
                break;
            }
        }
        // A Once rule, or a Weekly rule with no days, finds no next time and takes the else
        // branch.
        if (nextLocal is { } n)
        {
            // The next time is worked out in local time and then converted, so Daily and Weekly
            // keep their wall-clock time when the UTC offset changes.
            m.TriggerAtUtc = n.ToUniversalTime();
            m.State = ReminderState.Pending;
            m.Enabled = true;
        }
        else
        {
            // 没推进出去（数据异常），当成处理完兜底，避免卡在响里
            m.State = ReminderState.Done;
            m.Enabled = false;
        }
    }

    /// <summary>库中当前所有应调度的提醒（已启用、未删除、待触发）。</summary>
    private static IEnumerable<Reminder> ActivePending()
        => ReminderStore.LoadAll(false).Where(m => m.Enabled && !m.Deleted && m.State == ReminderState.Pending);

    /// <summary>合并服务器下行的提醒：本机不存在 或 远端 Rev 更高 就覆盖；删除墓碑自然会被覆盖掉。</summary>
    public static void MergeFromRemote(IEnumerable<Reminder> remote)
    {
        var applied = false;
        foreach (var r in remote)
        {
            var local = ReminderStore.Get(r.Id);
            // The comparison is strictly greater, so an equal Rev keeps the local copy. The remote
            // row is stored as received, including its Deleted flag and state.
            if (local is null || r.Rev > local.Rev)
            {
                ReminderStore.Upsert(r);
                applied = true;
            }
        }
        if (applied) { Changed?.Invoke(); Reschedule(); }
    }

    /// <summary>本机设备 ID：首次生成后写入文件，之后复用。</summary>
    private static readonly Lazy<string> _deviceId = new(LoadOrCreateDeviceId);

    private static string LoadOrCreateDeviceId()
    {
        // Any I/O failure falls back to an id prefixed with "dev-" that is never written to disk,
        // so it stays stable only for this process through the Lazy cache.
        try
        {
            var dir = DataDirectoryService.RemindersDirectory;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "device.id");
            if (File.Exists(path))
            {
                var s = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            // Persists the first 12 hex characters of a new GUID.
            var fresh = Guid.NewGuid().ToString("N")[..12];
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch { return "dev-" + Guid.NewGuid().ToString("N")[..8]; }
    }
}
