using System.Text.Json;
using LauncherAvalonia.Capabilities;
using LauncherAvalonia.Reminders;

namespace LightExplorer.Tests.Logic;

public class RecurrenceTests
{
    // Wednesday 2026-07-08 09:30 local.
    static readonly DateTime Fired = new(2026, 7, 8, 9, 30, 0, DateTimeKind.Local);

    [Fact]
    public void NextAfterFollowsEachRepeatKind()
    {
        Assert.Null(Recurrence.Once().NextAfter(Fired));
        Assert.Equal(Fired.AddMinutes(1), new Recurrence { Kind = RepeatKind.Every, IntervalMinutes = 0 }.NextAfter(Fired));
        Assert.Equal(Fired.AddDays(1), new Recurrence { Kind = RepeatKind.Daily, TimeOfDayMinutes = 9 * 60 + 30 }.NextAfter(Fired));
        Assert.Equal(Fired.Date.AddHours(10), new Recurrence { Kind = RepeatKind.Daily, TimeOfDayMinutes = 600 }.NextAfter(Fired));
        // Weekly never repeats on the firing day: Wednesday only gives next Wednesday.
        var weekly = new Recurrence { Kind = RepeatKind.Weekly, TimeOfDayMinutes = 600, Days = [3] };
        Assert.Equal(Fired.Date.AddDays(7).AddHours(10), weekly.NextAfter(Fired));
    }

    [Fact]
    public void RepeatJsonKeepsTheKindAsItsStoredNumber()
    {
        var json = new Recurrence { Kind = RepeatKind.Weekly, Days = [1] }.ToJson();
        Assert.Contains("\"Kind\":3", json);
        Assert.Equal(RepeatKind.Every, Recurrence.FromJson("{\"Kind\":1,\"IntervalMinutes\":90}").Kind);
        Assert.Equal("每 90 分钟", Recurrence.FromJson("{\"Kind\":1,\"IntervalMinutes\":90}").Describe());
        Assert.Equal(RepeatKind.Once, Recurrence.FromJson("{not json").Kind);
    }

    [Fact]
    public void StoreLoadsOnlyPendingAndFiredAsActive()
    {
        var now = DateTime.UtcNow;
        Reminder Make(ReminderState s) => new() { Title = s.ToString(), State = s, TriggerAtUtc = now, CreatedAtUtc = now, UpdatedAtUtc = now, CreatedBy = ReminderSource.AI, Scope = ReminderScope.Network };
        var rows = Enum.GetValues<ReminderState>().Select(Make).ToList();
        rows.ForEach(ReminderStore.Upsert);
        var active = ReminderStore.LoadAll(false).Where(r => rows.Any(x => x.Id == r.Id)).Select(r => r.State).Order();
        Assert.Equal([ReminderState.Pending, ReminderState.Fired], active);
        var back = ReminderStore.Get(rows[3].Id)!;
        Assert.Equal((ReminderState.Missed, ReminderSource.AI, ReminderScope.Network), (back.State, back.CreatedBy, back.Scope));
        rows.ForEach(r => ReminderStore.HardDelete(r.Id));
    }
}

public class EncodingCapabilityTests
{
    static JsonElement Args(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task UrlEncodeAndArgumentRules()
    {
        var url = new UrlEncodeCapability();
        Assert.Equal("a%20b%26c%3D%E4%BD%A0", (await url.ExecuteAsync(Args(new { input = "a b&c=你" }))).Content);
        // A missing, null or non-string input, or args that are no object, read as "".
        Assert.Equal("", (await url.ExecuteAsync(Args(new { other = "x" }))).Content);
        Assert.Equal("", (await url.ExecuteAsync(Args(new { input = 5 }))).Content);
        Assert.Equal("", (await new Base64EncodeCapability().ExecuteAsync(Args(new[] { 1 }))).Content);
    }
}
