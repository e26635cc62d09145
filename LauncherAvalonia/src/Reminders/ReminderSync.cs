using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LauncherAvalonia.Backend;

namespace LauncherAvalonia.Reminders;

/// <summary>
/// 网络提醒同步：经 LeSync 同步存储（集合 "reminders"）推送整条提醒（删除为墓碑），
/// 定时拉取后交给 ReminderService.MergeFromRemote 按 Rev 合并。未登录时不工作。
/// </summary>
public static class ReminderSync
{
    private const string Collection = "reminders";
    private static readonly TimeSpan PullEvery = TimeSpan.FromMinutes(2);
    private static readonly object Gate = new();
    private static Timer? _timer;

    /// <summary>Network reminders need a LeSync sign-in; a sign-in made later is picked up by the next pull.</summary>
    public static bool IsConfigured => BackendConfig.Current.LoggedIn;

    /// <summary>Starts the periodic pull (the first one at once). Later calls do nothing.</summary>
    public static void Start()
    {
        lock (Gate)
            _timer ??= new Timer(_ => _ = PullAsync(), null, TimeSpan.Zero, PullEvery);
    }

    /// <summary>Pushes one network reminder. Fire-and-forget: failures and the signed-out state are swallowed.</summary>
    public static async Task TryPushAsync(Reminder m)
    {
        if (m.Scope != ReminderScope.Network || !IsConfigured) return;
        try { await new RemoteSyncStore().PutAsync(Collection, m.Id, JsonSerializer.Serialize(m)).ConfigureAwait(false); }
        catch (Exception ex) { Program.LogCrash("ReminderSync.Push", ex); }
    }

    /// <summary>Lists the server's reminders and merges them; false when signed out or the call failed.</summary>
    public static async Task<bool> PullAsync()
    {
        if (!IsConfigured) return false;
        try
        {
            var rows = await new RemoteSyncStore().ListAsync(Collection).ConfigureAwait(false);
            var remote = rows.Select(r => Decode(r.Json)).Where(r => r is { Scope: ReminderScope.Network }).ToList();
            ReminderService.MergeFromRemote(remote!);
            return true;
        }
        catch (Exception ex) { Program.LogCrash("ReminderSync.Pull", ex); return false; }
    }

    private static Reminder? Decode(string json)
    {
        try { return JsonSerializer.Deserialize<Reminder>(json); }
        catch (JsonException) { return null; }
    }
}
