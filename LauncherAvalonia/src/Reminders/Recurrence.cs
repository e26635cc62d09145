/*
 * Models a reminder's repeat rule as a small mutable object that is stored as JSON text and read
 * back as a one-shot rule whenever the text is empty or unparsable. NextAfter computes the next
 * local fire time from a given fire time. Describe and its two helpers build a short Chinese label
 * from the same fields. Which fields matter depends on Kind: IntervalMinutes for Every,
 * TimeOfDayMinutes for Daily and Weekly, and Days only for Weekly.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia.Reminders;

/// <summary>周期重复规则；存为 JSON（repeat_json 列）。</summary>
public sealed class Recurrence
{
    public RepeatKind Kind { get; set; } = RepeatKind.Once;
    public int IntervalMinutes { get; set; } = 0;   // Every：间隔分钟
    public int TimeOfDayMinutes { get; set; } = 0;  // Daily/Weekly：当日 0～1439
    public int[] Days { get; set; } = Array.Empty<int>(); // Weekly：DayOfWeek 0=周日..6=周六

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static Recurrence Once() => new() { Kind = RepeatKind.Once };

    public bool IsRecurring => Kind != RepeatKind.Once;

    /// <summary>完成本次触发后，计算下一次触发（本地时间）；一次性规则返回 null。</summary>
    public DateTime? NextAfter(DateTime firedLocal)
    {
        switch (Kind)
        {
            case RepeatKind.Once:
                return null;

            case RepeatKind.Every:
                // Intervals of zero or less are raised to one minute, so a bad value cannot return
                // the same instant again.
                return firedLocal.AddMinutes(Math.Max(1, IntervalMinutes));

            case RepeatKind.Daily:
            {
                var tod = TimeSpan.FromMinutes(Math.Clamp(TimeOfDayMinutes, 0, 24 * 60 - 1));
                var next = firedLocal.Date + tod;
                // Because the test is <=, firing exactly at the time of day rolls to tomorrow; for
                // example, fired at 08:30 with 510 minutes gives 08:30 the next day.
                if (next <= firedLocal) next = next.AddDays(1);
                return next;
            }

            case RepeatKind.Weekly:
            {
                if (Days.Length == 0) return null;
                var tod = TimeSpan.FromMinutes(Math.Clamp(TimeOfDayMinutes, 0, 24 * 60 - 1));
                // 在接下来 1～8 天里找第一个落在勾选星期的日子
                for (var i = 1; i <= 8; i++)
                {
                    // The search starts at tomorrow and never picks a later time today. Eight days
                    // reach the same weekday one week on; for example, fired on a Monday with Days
                    // {1} gives the next Monday at i=7.
                    var cand = firedLocal.Date.AddDays(i) + tod;
                    if (Array.IndexOf(Days, (int)cand.DayOfWeek) >= 0) return cand;
                }
                return null;
            }
        }
        return null;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    public static Recurrence FromJson(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Once();
        // A JSON literal null deserializes to null and malformed text throws, so both cases end up
        // as Once.
        try { return JsonSerializer.Deserialize<Recurrence>(s!, JsonOpts) ?? Once(); }
        catch { return Once(); }
    }

    /// <summary>人话描述，如 "每天 08:30"、"每周一三五 09:00"、"每 30 分钟"。</summary>
    public string Describe()
    {
        switch (Kind)
        {
            case RepeatKind.Once: return "一次";
            // Whole hours are shown in hours: 120 gives "每 2 小时", while 90 gives "每 90 分钟".
            case RepeatKind.Every: return IntervalMinutes % 60 == 0 ? $"每 {IntervalMinutes / 60} 小时" : $"每 {IntervalMinutes} 分钟";
            case RepeatKind.Daily: return "每天 " + Hhmm(TimeOfDayMinutes);
            case RepeatKind.Weekly: return "每周" + DaysText() + " " + Hhmm(TimeOfDayMinutes);
        }
        return "一次";
    }

    private string DaysText()
    {
        if (Days.Length == 0) return "";
        string[] names = { "日", "一", "二", "三", "四", "五", "六" };
        var parts = new string[Days.Length];
        // Days keep their stored order, and values outside 0..6 are clamped, so {1,3,5} gives
        // "一三五" and 9 shows as "六".
        for (var i = 0; i < Days.Length; i++) parts[i] = names[Math.Clamp(Days[i], 0, 6)];
        return string.Join("", parts);
    }

    private static string Hhmm(int minutes)
    {
        minutes = Math.Clamp(minutes, 0, 24 * 60 - 1);
        return $"{minutes / 60:D2}:{minutes % 60:D2}";
    }
}
