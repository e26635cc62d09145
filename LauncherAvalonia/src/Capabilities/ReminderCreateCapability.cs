/*
 * Turns AI-supplied JSON arguments into a stored reminder and a human-readable confirmation.
 * ExecuteAsync checks the title, converts trigger_at to UTC, rejects times not in the future, and
 * picks the scope, refusing network scope when cloud sync is not configured. It then builds the
 * recurrence with ParseRepeat, hands the reminder to ReminderService.Create and formats the reply
 * in machine-local time. Any missing or malformed repeat field falls back to a default taken from
 * the trigger's local time, so the create call only ever needs title and trigger_at.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LauncherAvalonia.Reminders;

namespace LauncherAvalonia.Capabilities;

/// <summary>AI 能力:创建提醒(本机 / 网络)。</summary>
public sealed class ReminderCreateCapability : Capability
{
    public override string Id => "reminder.create";
    public override string Title => "创建提醒";
    public override string Description => "创建一个提醒(单次或循环),到点弹系统通知。时间用 ISO8601 绝对时间。";
    public override string Category => "提醒";
    public override string[] Keywords => ["提醒", "闹钟", "remind", "reminder", "alarm", "通知"];

    /// <summary>
    /// A fresh schema object is built on every read; only title and trigger_at are required, and
    /// every other field has a fallback below.
    /// </summary>
    public override JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["title"] = new JsonObject { ["type"] = "string", ["description"] = "提醒标题" },
            ["trigger_at"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "首次触发时间, ISO8601 绝对时间(含时区), 如 2026-07-07T09:00:00+08:00",
            },
            ["body"] = new JsonObject { ["type"] = "string", ["description"] = "备注正文(可选)" },
            ["repeat"] = new JsonObject
            {
                ["type"] = "object",
                ["description"] = "循环规则。用户说每天/每日/每隔/每周/工作日时必须填写；只有明确单次时才可缺省",
                ["properties"] = new JsonObject
                {
                    ["kind"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "once", "every", "daily", "weekly" },
                        ["description"] = "每天/每日=daily；每隔多久=every；每周/工作日=weekly",
                    },
                    ["interval_minutes"] = new JsonObject { ["type"] = "integer", ["description"] = "every 用: 间隔分钟" },
                    ["time_of_day"] = new JsonObject { ["type"] = "string", ["description"] = "daily/weekly 用: HH:mm" },
                    ["days"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "integer" },
                        ["description"] = "weekly 用: 周几 0=周日..6=周六",
                    },
                },
            },
            ["scope"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray { "local", "network" },
                ["description"] = "local=仅本机; network=同步到云,多设备都提醒",
            },
            ["sound"] = new JsonObject { ["type"] = "string", ["description"] = "提示音: 不填=默认; none=静音; 内置音名" },
        },
        ["required"] = new JsonArray { "title", "trigger_at" },
    };

    /// <summary>
    /// The checks run in order and each failure returns an error result, so nothing is created
    /// unless all of them pass.
    /// </summary>
    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        var title = GetStr(args, "title");
        if (string.IsNullOrWhiteSpace(title)) return Err("缺少 title");

        if (!TryParseTime(GetStr(args, "trigger_at"), out var at))
            return Err("trigger_at 无法解析,请给 ISO8601 绝对时间(如 2026-07-07T09:00:00+08:00)");
        // Both sides are UTC, so the caller's offset does not matter; a time equal to now is also
        // rejected.
        if (at <= DateTime.UtcNow) return Err("提醒时间必须晚于当前时间，请确认日期、时区和时间");

        // Any scope other than "network" in any letter case, including none given, yields a local
        // reminder.
        var scope = GetStr(args, "scope").Equals("network", StringComparison.OrdinalIgnoreCase)
            ? ReminderScope.Network : ReminderScope.Local;
        if (scope == ReminderScope.Network && !ReminderSync.IsConfigured)
            return Err("未配置云同步,无法创建网络提醒;请先在提醒设置里开启云同步或改用本机提醒");

        var reminder = new Reminder
        {
            Title = title,
            Body = NullIfWhiteSpace(GetStr(args, "body")),
            TriggerAtUtc = at,
            Repeat = ParseRepeat(args, at),
            Scope = scope,
            Sound = NullIfWhiteSpace(GetStr(args, "sound")),
            CreatedBy = ReminderSource.AI,
        };
        ReminderService.Create(reminder);

        // The confirmation shows the first trigger in this machine's time zone, not in the offset
        // the caller sent.
        var local = reminder.TriggerAtUtc.ToLocalTime();
        var when = reminder.Repeat.IsRecurring
            ? $"{reminder.Repeat.Describe()}（首次：{local:yyyy-MM-dd HH:mm}）"
            : $"{local:yyyy-MM-dd HH:mm} · 一次";
        return Ok($"已创建提醒「{title}」：{when} · {(scope == ReminderScope.Network ? "网络" : "本机")}");
    }

    private static Recurrence ParseRepeat(JsonElement args, DateTime triggerUtc)
    {
        // A missing repeat, or one that is not an object, means a one-shot reminder.
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty("repeat", out var r)
            || r.ValueKind != JsonValueKind.Object)
            return Recurrence.Once();

        // A non-string kind is treated as "once", and the default branch maps unknown kinds to
        // Once as well.
        var kind = r.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString() : "once";

        var recurrence = new Recurrence();
        var localTrigger = triggerUtc.ToLocalTime();
        // This is the fallback for time_of_day; for example, a local trigger at 09:30 gives
        // 9*60+30 = 570.
        int defaultMinutes = localTrigger.Hour * 60 + localTrigger.Minute;

        switch ((kind ?? "once").ToLowerInvariant())
        {
            case "every":
                recurrence.Kind = RepeatKind.Every;
                // A missing or non-Int32 value, such as 1.5, gives 60 minutes, and 0 or a negative
                // value is raised to 1.
                recurrence.IntervalMinutes = r.TryGetProperty("interval_minutes", out var im) && im.ValueKind == JsonValueKind.Number && im.TryGetInt32(out var iv)
                    ? Math.Max(1, iv) : 60;
                break;
            case "daily":
                recurrence.Kind = RepeatKind.Daily;
                recurrence.TimeOfDayMinutes = ParseHhmm(r, defaultMinutes);
                break;
            case "weekly":
                recurrence.Kind = RepeatKind.Weekly;
                recurrence.TimeOfDayMinutes = ParseHhmm(r, defaultMinutes);
                // Non-integer entries are dropped, % 7 maps 7 to 0 (Sunday), and Distinct removes
                // repeats, so [1,8,1] becomes [1].
                if (r.TryGetProperty("days", out var days) && days.ValueKind == JsonValueKind.Array)
                    recurrence.Days = days.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
                        .Select(x => x.GetInt32() % 7)
                        .Distinct().ToArray();
                // When no usable day remains, the trigger's local weekday is used; a trigger on a
                // local Tuesday gives [2].
                if (recurrence.Days.Length == 0)
                    recurrence.Days = [(int)localTrigger.DayOfWeek];
                break;
            default:
                recurrence.Kind = RepeatKind.Once;
                break;
        }
        return recurrence;
    }

    /// <summary>解析 repeat 内的 HH:mm;缺省取触发时刻的本地 时:分。</summary>
    private static int ParseHhmm(JsonElement rp, int fallbackMinutes)
    {
        // "09:00" parses to 540 minutes, but "1" parses as one day, which is 1440 minutes; that
        // fails the range check and falls back.
        if (rp.TryGetProperty("time_of_day", out var tod)
            && tod.ValueKind == JsonValueKind.String
            && TimeSpan.TryParse(tod.GetString(), out var ts))
        {
            double min = ts.TotalMinutes;
            if (min >= 0 && min < 1440) return (int)ts.TotalMinutes;
        }
        // The clamp keeps the fallback inside one day, 0 to 1439.
        return Math.Clamp(fallbackMinutes, 0, 1439);
    }

    private static bool TryParseTime(string s, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Text without an offset is read in the machine's local zone before conversion, so "09:00"
        // on a +08:00 machine becomes 01:00 UTC.
        if (DateTimeOffset.TryParse(s, out var dto)) { utc = dto.UtcDateTime; return true; }
        return false;
    }

    private static string? NullIfWhiteSpace(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
    /// <summary>
    /// No asynchronous work happens here, so results are wrapped in already-completed tasks.
    /// </summary>
    private static Task<CapabilityResult> Ok(string s) => Task.FromResult(CapabilityResult.Text(s));
    private static Task<CapabilityResult> Err(string s) => Task.FromResult(CapabilityResult.Error(s));
}
