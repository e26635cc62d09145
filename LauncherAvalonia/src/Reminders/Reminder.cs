/*
 * Holds one reminder as a plain mutable record of schedule, display, state and sync fields, with
 * all times in UTC; the only computed value is the moment it is actually due.
 */
using System;

namespace LauncherAvalonia.Reminders;

/// <summary>一条提醒。对应 SQLite 表 reminders（见 ReminderStore）。</summary>
public sealed class Reminder
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID, which also serves as the table's primary key in
    /// storage.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string? Body { get; set; }

    public DateTime TriggerAtUtc { get; set; }        // 下次触发（UTC）
    public DateTime? SnoozeUntilUtc { get; set; }     // 稍后再提醒；晚于 TriggerAtUtc 时以它为准
    public Recurrence Repeat { get; set; } = Recurrence.Once();

    public bool Enabled { get; set; } = true;
    public ReminderSource CreatedBy { get; set; } = ReminderSource.User;
    public string? Tags { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public ReminderState State { get; set; } = ReminderState.Pending;
    public ReminderScope Scope { get; set; } = ReminderScope.Local;
    public string? Sound { get; set; }

    public string DeviceId { get; set; } = "";

    /// <summary>同步元数据（Scope=Network）：每次改动 +1；删除时置 Deleted=true（墓碑）。</summary>
    public long Rev { get; set; }
    public bool Deleted { get; set; }

    /// <summary>实际触发时刻 = 稍后再提醒 ?? 正常触发。</summary>
    public DateTime EffectiveDueUtc => SnoozeUntilUtc is { } s && s > TriggerAtUtc ? s : TriggerAtUtc;
}
