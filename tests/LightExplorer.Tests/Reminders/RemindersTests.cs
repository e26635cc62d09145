using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LauncherAvalonia;
using LauncherAvalonia.Backend;
using LauncherAvalonia.Capabilities;
using LauncherAvalonia.Platform.Notify;
using LauncherAvalonia.Reminders;
using LauncherAvalonia.Tools;

namespace LightExplorer.Tests.Reminders;

/// <summary>The scheduler, its store and BackendConfig.Current are process-wide, so these tests run alone.</summary>
[CollectionDefinition("Reminders", DisableParallelization = true)]
public class RemindersCollection;

[Collection("Reminders")]
public class RemindersTests
{
    static JsonElement Args(object value) => JsonSerializer.SerializeToElement(value);

    static DateTime WholeSeconds(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    static void Pump(Func<bool> done, int seconds = 10)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    static T Find<T>(ILogical root, Func<T, bool>? match = null) where T : ILogical
        => root.GetLogicalDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    static Button Btn(ILogical root, string text) => Find<Button>(root, b => b.Content as string == text);

    static void Click(Button b) { b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Dispatcher.UIThread.RunJobs(); }

    static IEnumerable<Window> Toasts()
        => (IEnumerable<Window>)typeof(FallbackNotifier).GetField("Live", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [AvaloniaFact]
    public void OneOffFiresWithSnoozeAndDone_SnoozeThenComplete()
    {
        var m = ReminderService.Create(new Reminder { Title = "喝水", TriggerAtUtc = DateTime.UtcNow.AddSeconds(1) });
        Window? toast = null;
        Pump(() => (toast = Toasts().FirstOrDefault(t => t.GetLogicalDescendants().OfType<TextBlock>().Any(x => x.Text == "喝水"))) != null);
        Assert.Equal(ReminderState.Fired, ReminderService.Get(m.Id)!.State);

        Click(Btn(toast!, "稍后 10 分钟"));
        Btn(toast!, "已处理");
        Pump(() => ReminderService.Get(m.Id)!.SnoozeUntilUtc != null);
        var snoozed = ReminderService.Get(m.Id)!;
        Assert.Equal(ReminderState.Pending, snoozed.State);
        Assert.InRange(snoozed.EffectiveDueUtc - DateTime.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));

        ReminderService.Complete(m.Id);
        var done = ReminderService.Get(m.Id)!;
        Assert.Equal((ReminderState.Done, false, null), (done.State, done.Enabled, done.SnoozeUntilUtc));
        ReminderService.Delete(m.Id);
        Assert.Null(ReminderService.Get(m.Id));
    }

    [Fact]
    public void CompleteAdvancesRecurringReminders()
    {
        // An overdue every-30-minutes reminder snaps to the next point of its grid: 70 minutes late gives +90.
        var gridStart = WholeSeconds(DateTime.UtcNow.AddMinutes(-70));
        var every = ReminderService.Create(new Reminder { Title = "every", TriggerAtUtc = gridStart, Enabled = false, Repeat = new Recurrence { Kind = RepeatKind.Every, IntervalMinutes = 30 } });
        ReminderService.Complete(every.Id);
        var e = ReminderService.Get(every.Id)!;
        Assert.Equal((gridStart.AddMinutes(90), ReminderState.Pending, true), (e.TriggerAtUtc, e.State, e.Enabled));

        // Weekly goes to the first ticked weekday after the one it fired for, at its time of day.
        var at = WholeSeconds(DateTime.UtcNow.AddHours(1));
        var local = at.ToLocalTime();
        var weekly = ReminderService.Create(new Reminder { Title = "weekly", TriggerAtUtc = at, Repeat = new Recurrence { Kind = RepeatKind.Weekly, TimeOfDayMinutes = 600, Days = [((int)local.DayOfWeek + 2) % 7] } });
        ReminderService.Complete(weekly.Id);
        Assert.Equal(local.Date.AddDays(2).AddHours(10).ToUniversalTime(), ReminderService.Get(weekly.Id)!.TriggerAtUtc);

        // A weekly rule without days has no next time, so it ends instead of ringing again.
        var broken = ReminderService.Create(new Reminder { Title = "no days", TriggerAtUtc = at, Repeat = new Recurrence { Kind = RepeatKind.Weekly } });
        ReminderService.Complete(broken.Id);
        Assert.Equal((ReminderState.Done, false), (ReminderService.Get(broken.Id)!.State, ReminderService.Get(broken.Id)!.Enabled));
        foreach (var id in new[] { every.Id, weekly.Id, broken.Id }) ReminderService.Delete(id);
    }

    [Fact]
    public void StartUpMarksOverdueAndUnansweredRemindersMissed()
    {
        var now = DateTime.UtcNow;
        Reminder Row(string title, DateTime at, ReminderState s) => new() { Title = title, TriggerAtUtc = at, State = s, CreatedAtUtc = now, UpdatedAtUtc = now, Rev = 1 };
        var rows = new[] { Row("overdue", now.AddHours(-2), ReminderState.Pending), Row("unanswered", now.AddMinutes(-5), ReminderState.Fired), Row("ahead", now.AddHours(2), ReminderState.Pending) };
        foreach (var r in rows) ReminderStore.Upsert(r);
        ReminderService.Init();
        Assert.Equal([ReminderState.Missed, ReminderState.Missed, ReminderState.Pending], rows.Select(r => ReminderService.Get(r.Id)!.State));
        foreach (var r in rows) ReminderService.Delete(r.Id);
        // The store lives in the data folder that DataDirectoryService chooses (and relocates).
        Assert.True(File.Exists(Path.Combine(DataDirectoryService.RemindersDirectory, "reminders.db")));
    }

    [Fact]
    public async Task ReminderCapabilitiesRefuseMissingFieldsBadTimesAndSignedOutNetwork()
    {
        var cap = new ReminderCreateCapability();
        var future = DateTimeOffset.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:sszzz");
        var before = ReminderService.List().Count;
        async Task<string> Err(object args) { var r = await cap.ExecuteAsync(Args(args)); Assert.True(r.IsError); return r.Content; }

        Assert.Equal("缺少 title", await Err(new { trigger_at = future }));
        Assert.StartsWith("trigger_at 无法解析", await Err(new { title = "x" }));
        Assert.StartsWith("trigger_at 无法解析", await Err(new { title = "x", trigger_at = "明天九点" }));
        Assert.StartsWith("提醒时间必须晚于当前时间", await Err(new { title = "x", trigger_at = DateTimeOffset.Now.AddMinutes(-1).ToString("o") }));
        var cfg = BackendConfig.Current; var token = cfg.Token;
        cfg.Token = "";
        try { Assert.StartsWith("未配置云同步", await Err(new { title = "x", trigger_at = future, scope = "network" })); }
        finally { cfg.Token = token; }
        Assert.Equal(before, ReminderService.List().Count);

        // Repeat rules: an every-interval below 1 becomes 1; weekly without usable days takes the first time's weekday.
        var ok = await cap.ExecuteAsync(Args(new { title = "r", trigger_at = future, repeat = new { kind = "EVERY", interval_minutes = 0 } }));
        Assert.False(ok.IsError, ok.Content);
        var w = await cap.ExecuteAsync(Args(new { title = "w", trigger_at = future, repeat = new { kind = "weekly", time_of_day = "25:00", days = Array.Empty<int>() } }));
        Assert.False(w.IsError, w.Content);
        var made = ReminderService.List().Where(r => r.CreatedBy == ReminderSource.AI).ToList();
        var local = DateTimeOffset.Parse(future).LocalDateTime;
        Assert.Equal(1, made.Single(r => r.Title == "r").Repeat.IntervalMinutes);
        var wr = made.Single(r => r.Title == "w").Repeat;
        Assert.Equal([(int)local.DayOfWeek], wr.Days);
        Assert.Equal(local.Hour * 60 + local.Minute, wr.TimeOfDayMinutes);

        // Snooze: an unknown id is refused; minutes below 1 become 1, a missing count 10.
        var snooze = new ReminderSnoozeCapability();
        Assert.Equal("找不到该 id 的提醒", (await snooze.ExecuteAsync(Args(new { id = "nope", minutes = 5 }))).Content);
        var id = made[0].Id;
        Assert.Equal($"已推迟提醒 {id} 1 分钟", (await snooze.ExecuteAsync(Args(new { id, minutes = -5 }))).Content);
        Assert.Equal($"已推迟提醒 {id} 10 分钟", (await snooze.ExecuteAsync(Args(new { id }))).Content);
        Assert.InRange(ReminderService.Get(id)!.SnoozeUntilUtc!.Value - DateTime.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        Assert.Equal("缺少 title", (await new NotifySendCapability().ExecuteAsync(Args(new { body = "x" }))).Content);
        made.ForEach(r => ReminderService.Delete(r.Id));
    }

    [AvaloniaFact]
    public void ReminderWindowCreatesEditsDisablesDeletesAndFollowsOtherChanges()
    {
        var w = new ReminderWindow();
        w.Show();
        var list = Find<DataListView>(w);
        List<Reminder> Rows() => ((IEnumerable<Reminder>)list.ItemsSource!).ToList();
        var title = Find<TextBox>(w, t => t.PlaceholderText == "标题");
        var when = Find<TextBox>(w, t => t.PlaceholderText == "yyyy-MM-dd HH:mm");

        title.Text = "开会";
        when.Text = "2001-01-01 09:00";
        Click(Btn(w, "保存"));
        Assert.DoesNotContain(Rows(), r => r.Title == "开会");
        Assert.Equal("提醒时间必须晚于当前时间", Find<TextBlock>(w, t => t.Text?.StartsWith("提醒时间") == true).Text);

        when.Text = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm");
        Find<ComboBox>(w).SelectedIndex = (int)RepeatKind.Daily;
        Click(Btn(w, "保存"));
        var made = Rows().Single(r => r.Title == "开会");
        Assert.Equal(RepeatKind.Daily, made.Repeat.Kind);
        Assert.Same(made, list.SelectedItem);

        title.Text = "开周会";
        Click(Btn(w, "保存"));
        Click(Btn(w, "启用/停用"));
        var edited = ReminderService.Get(made.Id)!;
        Assert.Equal(("开周会", false), (edited.Title, edited.Enabled));

        // A change made elsewhere (here: the service, as a notification or capability would) reaches the list.
        var other = ReminderService.Create(new Reminder { Title = "别处", TriggerAtUtc = DateTime.UtcNow.AddHours(3) });
        Pump(() => Rows().Any(r => r.Id == other.Id));

        list.SelectedItem = Rows().Single(r => r.Id == made.Id);
        Click(Btn(w, "删除"));
        ReminderService.Delete(other.Id);
        Pump(() => Rows().All(r => r.Id != made.Id && r.Id != other.Id));
        Assert.Null(ReminderService.Get(made.Id));
    }

    [AvaloniaFact]
    public void ToolboxSearchesAndRunsEncodingAndReminderCapabilities()
    {
        var w = new ToolboxWindow();
        w.Show();
        var list = Find<DataListView>(w);
        var search = Find<TextBox>(w, t => t.PlaceholderText?.StartsWith("搜索") == true);
        var input = Find<TextBox>(w, t => t.AcceptsReturn && !t.IsReadOnly);
        var output = Find<TextBox>(w, t => t.IsReadOnly);
        var run = Find<Button>(w);
        Assert.True(run.IsEnabled);
        List<ToolboxWindow.Entry> Rows() => ((IEnumerable<ToolboxWindow.Entry>)list.ItemsSource!).ToList();
        string Run(string name, string text)
        {
            list.SelectedItem = Rows().Single(e => e.Name == name);
            input.Text = text;
            output.Text = "";
            Click(run);
            Pump(() => output.Text != "" && run.IsEnabled);
            return output.Text!;
        }

        search.Text = "base64";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Base64 编码", "Base64 解码"], Rows().Select(e => e.Name));
        Assert.Equal("5L2g5aW9", Run("Base64 编码", "你好"));
        Assert.Equal("你好", Run("Base64 解码", "5L2g5aW9"));
        Assert.StartsWith("不是有效的 Base64", Run("Base64 解码", "%%%"));
        Assert.Equal("出错", Find<TextBlock>(w, t => t.Text == "出错").Text);

        search.Text = "url";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("a%20b", Run("URL 编码", "a b"));

        search.Text = "提醒";
        Dispatcher.UIThread.RunJobs();
        var at = DateTimeOffset.Now.AddDays(1).ToString("o");
        Assert.StartsWith("已创建提醒「工具箱」", Run("创建提醒", $$"""{"title":"工具箱","trigger_at":"{{at}}"}"""));
        var id = ReminderService.List().Single(r => r.Title == "工具箱").Id;
        Assert.Contains("工具箱", Run("列出提醒", ""));
        Assert.StartsWith("参数不是有效的 JSON", Run("完成提醒", "{id:"));
        Assert.Equal("已完成提醒 " + id, Run("完成提醒", $$"""{"id":"{{id[..8]}}"}"""));
        Assert.Equal(ReminderState.Done, ReminderService.Get(id)!.State);
        Assert.Equal("已删除提醒 " + id, Run("删除提醒", $$"""{"id":"{{id}}"}"""));
        Assert.Equal("找不到该 id 的提醒", Run("删除提醒", $$"""{"id":"{{id}}"}"""));
    }

    [Fact]
    public async Task SyncPushesAndMergesByRevWhileSignedIn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "lesync", "lesync_stub.py"))) dir = dir.Parent!;
        var psi = new ProcessStartInfo("python3", [Path.Combine(dir.FullName, "stubs", "lesync", "lesync_stub.py"), "--port", "0", "--user", "bob:pw"]) { RedirectStandardOutput = true };
        using var stub = Process.Start(psi)!;
        var cfg = BackendConfig.Current;
        var (url, token, exp) = (cfg.ServerUrl, cfg.Token, cfg.TokenExp);
        try
        {
            cfg.ServerUrl = stub.StandardOutput.ReadLine()!.Replace("listening on ", "");
            var login = await LesyncClient.LoginAsync(cfg.ServerUrl, "bob", "pw");
            (cfg.Token, cfg.TokenExp) = (login.Token, login.Exp);
            Assert.True(ReminderSync.IsConfigured);

            var m = ReminderService.Create(new Reminder { Title = "全设备", TriggerAtUtc = DateTime.UtcNow.AddDays(1), Scope = ReminderScope.Network });
            await ReminderSync.TryPushAsync(m);
            var store = new RemoteSyncStore();
            var pushed = JsonSerializer.Deserialize<Reminder>((await store.ListAsync("reminders")).Single(r => r.Id == m.Id).Json)!;
            Assert.Equal(("全设备", m.Rev), (pushed.Title, pushed.Rev));

            // Another device's later revision wins; an older one is ignored.
            pushed.Title = "别的设备改过"; pushed.Rev = m.Rev + 1;
            await store.PutAsync("reminders", m.Id, JsonSerializer.Serialize(pushed));
            Assert.True(await ReminderSync.PullAsync());
            Assert.Equal("别的设备改过", ReminderService.Get(m.Id)!.Title);
            pushed.Title = "旧"; pushed.Rev = 1;
            await store.PutAsync("reminders", m.Id, JsonSerializer.Serialize(pushed));
            await ReminderSync.PullAsync();
            Assert.Equal("别的设备改过", ReminderService.Get(m.Id)!.Title);

            // Deleting leaves a tombstone on the server, so the other devices drop it too.
            ReminderService.Delete(m.Id);
            await ReminderSync.TryPushAsync(ReminderStore.Get(m.Id)!);
            Assert.True(JsonSerializer.Deserialize<Reminder>((await store.ListAsync("reminders")).Single(r => r.Id == m.Id).Json)!.Deleted);

            cfg.Token = "";
            Assert.False(ReminderSync.IsConfigured);
            Assert.False(await ReminderSync.PullAsync());
        }
        finally
        {
            (cfg.ServerUrl, cfg.Token, cfg.TokenExp) = (url, token, exp);
            stub.Kill();
        }
    }
}
