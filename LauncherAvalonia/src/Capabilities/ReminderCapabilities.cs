/*
 * Exposes reminder actions (listing, deleting, completing and snoozing) and an immediate system
 * notification as capabilities, each with metadata and a JSON input schema. Each ExecuteAsync
 * reads the JSON arguments and returns a text or error result wrapped in an already completed
 * task. Delete, complete and snooze all pass the given id through
 * ReminderDeleteCapability.ResolveId first, so either a full id or a prefix copied from the list
 * output works. Only an id that resolves reaches ReminderService.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LauncherAvalonia.Platform;
using Notify = LauncherAvalonia.Platform.Notify;
using LauncherAvalonia.Reminders;

namespace LauncherAvalonia.Capabilities;

public sealed class ReminderListCapability : Capability
{
    public override string Id => "reminder.list";
    public override string Title => "列出提醒";
    public override string Description => "列出当前所有提醒(标题/时间/循环/来源/开关/id)。";
    public override string Category => "提醒";
    public override string[] Keywords => new[] { "提醒", "列表", "remind", "list" };
    public override JsonObject InputSchema => new() { ["type"] = "object", ["properties"] = new JsonObject() };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        // Sorting ascending by trigger time puts the earliest reminder first in the text.
        var all = ReminderService.List(true)
            .OrderBy(m => m.TriggerAtUtc).ToList();
        if (all.Count == 0) return Task.FromResult(CapabilityResult.Text("(没有提醒)"));

        var sb = new StringBuilder();
        foreach (var m in all)
        {
            var local = m.TriggerAtUtc.ToLocalTime();
            // Only the first 8 characters of the id are shown, and an id shorter than that is
            // shown whole. ResolveId accepts this prefix as input for the other reminder
            // capabilities. The trigger time is converted to local time and printed as MM-dd
            // HH:mm.
            sb.AppendLine($"- [{m.Id[..Math.Min(8, m.Id.Length)]}] {m.Title} · {local:MM-dd HH:mm} · {m.Repeat.Describe()} · {(m.Scope == ReminderScope.Network ? "网络" : "本机")} · {(m.Enabled ? "启用" : "停用")} · {StateText(m.State)}");
        }
        // TrimEnd removes the trailing newline that AppendLine adds after the last entry.
        return Task.FromResult(CapabilityResult.Text(sb.ToString().TrimEnd()));
    }

    /// <summary>
    /// Any state other than Done, Missed and Fired is shown as pending.
    /// </summary>
    private static string StateText(ReminderState s) => s switch
    {
        ReminderState.Done => "已完成",
        ReminderState.Missed => "已错过",
        ReminderState.Fired => "已触发",
        _ => "待触发",
    };
}

public sealed class ReminderDeleteCapability : Capability
{
    public override string Id => "reminder.delete";
    public override string Title => "删除提醒";
    public override string Description => "按 id 删除一个提醒。";
    public override string Category => "提醒";
    public override string[] Keywords => new[] { "提醒", "删除", "remind", "delete" };
    public override JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject { ["id"] = new JsonObject { ["type"] = "string", ["description"] = "提醒 id(可用 reminder.list 查)" } },
        ["required"] = new JsonArray("id")
    };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        var id = ResolveId(GetStr(args, "id"));
        if (id == null) return Task.FromResult(CapabilityResult.Error("找不到该 id 的提醒"));
        ReminderService.Delete(id);
        return Task.FromResult(CapabilityResult.Text("已删除提醒 " + id));
    }

    /// <summary>支持完整 id 或前缀匹配。</summary>
    internal static string? ResolveId(string idOrPrefix)
    {
        // Null, empty or whitespace input resolves to null, and the caller turns null into a
        // not-found error.
        if (string.IsNullOrWhiteSpace(idOrPrefix)) return null;
        // An exact match is checked first, so a full id is used as given even when it is also a
        // prefix of another reminder's id.
        if (ReminderService.Get(idOrPrefix) != null) return idOrPrefix;
        // Otherwise the first reminder whose id starts with the input, ignoring case, is chosen in
        // the order List returns. If no id matches, the result is null.
        return ReminderService.List(true).FirstOrDefault(m => m.Id.StartsWith(idOrPrefix, StringComparison.OrdinalIgnoreCase))?.Id;
    }
}

public sealed class ReminderCompleteCapability : Capability
{
    public override string Id => "reminder.complete";
    public override string Title => "完成提醒";
    public override string Description => "按 id 把提醒标记为完成(停用)。";
    public override string Category => "提醒";
    public override string[] Keywords => new[] { "提醒", "完成", "remind", "done", "complete" };
    public override JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject { ["id"] = new JsonObject { ["type"] = "string" } },
        ["required"] = new JsonArray("id")
    };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        // Uses the same id resolution as delete, so an 8-character prefix from reminder.list is
        // enough here.
        var id = ReminderDeleteCapability.ResolveId(GetStr(args, "id"));
        if (id == null) return Task.FromResult(CapabilityResult.Error("找不到该 id 的提醒"));
        ReminderService.Complete(id);
        return Task.FromResult(CapabilityResult.Text("已完成提醒 " + id));
    }
}

public sealed class ReminderSnoozeCapability : Capability
{
    public override string Id => "reminder.snooze";
    public override string Title => "稍后提醒";
    public override string Description => "把提醒推迟 N 分钟。";
    public override string Category => "提醒";
    public override string[] Keywords => new[] { "提醒", "稍后", "推迟", "snooze" };
    public override JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject { ["id"] = new JsonObject { ["type"] = "string" }, ["minutes"] = new JsonObject { ["type"] = "integer", ["description"] = "推迟分钟数" } },
        ["required"] = new JsonArray("id", "minutes")
    };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        var id = ReminderDeleteCapability.ResolveId(GetStr(args, "id"));
        if (id == null) return Task.FromResult(CapabilityResult.Error("找不到该 id 的提醒"));
        // If minutes is missing, is not a JSON number, or does not fit in an Int32, it defaults to
        // 10. Values below 1 are raised to 1, so 0 or -5 give 1, while 30 stays 30.
        int minutes = args.TryGetProperty("minutes", out var mEl) && mEl.ValueKind == JsonValueKind.Number && mEl.TryGetInt32(out var m) ? Math.Max(1, m) : 10;
        ReminderService.Snooze(id, TimeSpan.FromMinutes(minutes));
        return Task.FromResult(CapabilityResult.Text($"已推迟提醒 {id} {minutes} 分钟"));
    }
}

public sealed class NotifySendCapability : Capability
{
    public override string Id => "notify.send";
    public override string Title => "发送通知";
    public override string Description => "立即弹一条系统通知(标题+正文),不创建提醒。";
    public override string Category => "提醒";
    public override string[] Keywords => new[] { "通知", "弹窗", "notify", "notification" };
    public override JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["title"] = new JsonObject { ["type"] = "string" },
            ["body"] = new JsonObject { ["type"] = "string" },
            ["urgency"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("low", "normal", "critical") },
        },
        ["required"] = new JsonArray("title"),
    };

    public override Task<CapabilityResult> ExecuteAsync(JsonElement args)
    {
        var title = GetStr(args, "title");
        // A title that is only whitespace is rejected the same way as a missing one.
        if (string.IsNullOrWhiteSpace(title)) return Task.FromResult(CapabilityResult.Error("缺少 title"));
        // Urgency matching ignores case. Any other value, including "normal", selects Normal.
        var urgency = GetStr(args, "urgency").ToLowerInvariant() switch
        {
            "critical" => Notify.Urgency.Critical,
            "low" => Notify.Urgency.Low,
            _ => Notify.Urgency.Normal,
        };
        Notify.NotificationCenter.NotifyAsync(title, GetStr(args, "body"), urgency);
        return Task.FromResult(CapabilityResult.Text("已发送通知"));
    }
}
