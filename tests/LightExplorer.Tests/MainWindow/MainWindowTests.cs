using System.IO.Compression;
using System.Net;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using LauncherAvalonia;
using LauncherAvalonia.Vfs;

namespace LightExplorer.Tests.MainWindowTests;

/// <summary>
/// The main window as App builds it. It grabs hotkeys and watches the X clipboard, so it runs in
/// the platform tests' serial "display" collection; it works on a temporary folder tree: browsing, views and sorting,
/// tabs, the home pages, archives, the sidebar's tools, and the transfers behind the file
/// operations. Private members are reached by name, as the window's own pieces call them.
/// </summary>
[Collection("display")]
public sealed class MainWindowTests : IDisposable
{
    readonly TempDir _tmp = new();
    readonly string _root;

    public MainWindowTests()
    {
        _root = Path.Combine(_tmp.Path, "root");
        Directory.CreateDirectory(Path.Combine(_root, "alpha", "deep"));
        Directory.CreateDirectory(Path.Combine(_root, "beta"));
        File.WriteAllText(Path.Combine(_root, "big.txt"), new string('x', 5000));
        File.WriteAllText(Path.Combine(_root, "small.md"), "s");
        using var z = ZipFile.Open(Path.Combine(_root, "pack.zip"), ZipArchiveMode.Create);
        using (var w = new StreamWriter(z.CreateEntry("inside/one.txt").Open())) w.Write("1");
        // Every test starts from fresh settings and no open window.
        MainWindow._settings = new AppSettings();
        MainWindow._windows.Clear();
    }

    public void Dispose()
    {
        foreach (var w in MainWindow._windows.ToList()) w.Close();
        // The first window starts the process-wide services; later tests start from none.
        LauncherAvalonia.Platform.GlobalHotkeys.Current.Uninstall();
        LauncherAvalonia.Platform.ClipboardMonitor.Current.Stop();
        VfsOps.LocalNative = null;
        typeof(LauncherAvalonia.Reminders.ReminderService).GetField("_inited", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        _tmp.Dispose();
    }

    static object? Call(object target, string name, params object?[] args)
    {
        var m = typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(m.IsStatic ? null : target, args);
    }

    static T Field<T>(object target, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(target)!;

    static void Pump(int ms = 300)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
    }

    static async Task Until(Func<bool> cond, int ms = 5000)
    {
        for (var t = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < t && !cond();) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Dispatcher.UIThread.RunJobs();
    }

    static List<string> Names(MainWindow w) => Field<List<Entry>>(w, "_entries").Select(e => e.Name).ToList();

    MainWindow Open(string path, bool preview = false)
    {
        // The first window loads the settings from disk, as the program does at start.
        new AppSettings { LastPath = path, ShowPreview = preview }.Save();
        var w = new MainWindow();
        w.Show();
        Pump();
        return w;
    }

    async Task Go(MainWindow w, string path)
    {
        Call(w, "Navigate", path, true);
        await Until(() => !Field<bool>(w, "_loading") && Field<string>(w, "_current") == Path.GetFullPath(path));
        Pump(100);
    }

    [AvaloniaFact]
    public async Task StartsOnTheLastFolderAndBrowsesBackForwardAndUp()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        Assert.Equal(new[] { "alpha", "beta", "big.txt", "pack.zip", "small.md" }, Names(w));
        Assert.Equal("root - LightExplorer", w.Title);

        await Go(w, Path.Combine(_root, "alpha"));
        Assert.Equal(new[] { "deep" }, Names(w));
        Call(w, "GoBack");
        await Until(() => Names(w).Contains("beta"));
        Assert.Equal(_root, Field<string>(w, "_current"));
        Call(w, "GoForward");
        await Until(() => Names(w).SequenceEqual(new[] { "deep" }));
        Call(w, "GoUp");
        await Until(() => Field<string>(w, "_current") == _root);

        // A folder that can't be listed shows the notice instead of rows.
        await Go(w, Path.Combine(_root, "missing"));
        await Until(() => Field<string?>(w, "_loadError") != null);
        Assert.NotNull(Field<string?>(w, "_loadError"));
    }

    [AvaloniaFact]
    public async Task AFolderChangedOnDiskRefreshesByItself()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        File.WriteAllText(Path.Combine(_root, "new.txt"), "n");
        await Until(() => Names(w).Contains("new.txt"), 5000);
        Assert.Contains("new.txt", Names(w));
    }

    [AvaloniaFact]
    public async Task SortingAndViewAreRememberedPerFolder()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        Call(w, "SetSort", SortKey.Size);
        Call(w, "SetSort", SortKey.Size);   // the same column again: descending
        Assert.Equal("big.txt", Names(w).First(n => !Directory.Exists(Path.Combine(_root, n))));
        Call(w, "SetView", ViewMode.Large);
        await Go(w, Path.Combine(_root, "beta"));
        Assert.Equal(SortKey.Name, Field<SortKey>(w, "_sortKey"));
        await Go(w, _root);
        Assert.Equal(SortKey.Size, Field<SortKey>(w, "_sortKey"));
        Assert.False(Field<bool>(w, "_sortAsc"));
        Assert.Equal(ViewMode.Large, Field<ViewMode>(w, "_view"));
        Assert.Equal("Large", MainWindow._settings.DirPrefs[_root].View);
    }

    [AvaloniaFact]
    public async Task EveryViewRendersARowPerItem()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        foreach (var v in Enum.GetValues<ViewMode>())
        {
            Call(w, "SetView", v);
            await Until(() => !Field<bool>(w, "_loading"));
            await Until(() => Field<System.Collections.IList>(w, "_rows").Count == 6);
            Assert.Equal(6, Field<System.Collections.IList>(w, "_rows").Count);   // ".." and 5 items
        }

        // More pictures than the thumbnail cache holds: every thumbnail on show stays drawable.
        string pics = Path.Combine(_root, "pics");
        Directory.CreateDirectory(pics);
        using (var sk = new SkiaSharp.SKBitmap(2, 2))
        using (var png = sk.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            for (int i = 0; i < 610; i++) File.WriteAllBytes(Path.Combine(pics, $"p{i:000}.png"), png.ToArray());
        Call(w, "SetView", ViewMode.Large);
        await Go(w, pics);
        Func<Avalonia.Media.Imaging.Bitmap, int> width = b => { try { return b.PixelSize.Width; } catch (Exception) { return 0; } };
        var shown = () => w.GetLogicalDescendants().OfType<Image>().Select(i => i.Source).OfType<Avalonia.Media.Imaging.Bitmap>().Select(width).ToList();
        await Until(() => shown().Count(x => x is 128 or 0) >= 610, 20000);
        Assert.DoesNotContain(0, shown());
    }

    [AvaloniaFact]
    public async Task TabsOpenSwitchReorderCloseAndComeBackAfterARestart()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        Call(w, "NewTab", Path.Combine(_root, "alpha"));
        Call(w, "NewTab", Path.Combine(_root, "alpha"));
        var tabs = Field<List<TabState>>(w, "_tabs");
        Assert.Equal(3, tabs.Count);
        Call(w, "CloseDuplicateTabs");
        Assert.Equal(2, tabs.Count);
        Call(w, "MoveTab", 1, 0);
        Assert.Equal(Path.Combine(_root, "alpha"), tabs[0].Cur);
        Call(w, "SwitchTab", 1);
        Assert.Equal(_root, Field<string>(w, "_current"));
        // Closing another tab keeps where the active tab has gone, and its way back.
        await Go(w, Path.Combine(_root, "beta"));
        Call(w, "CloseTab", 0);
        Assert.Single(tabs);
        Assert.Equal(Path.Combine(_root, "beta"), Field<string>(w, "_current"));
        Call(w, "GoBack");
        await Until(() => Field<string>(w, "_current") == _root);
        Assert.Equal(Path.Combine(_root, "alpha"), MainWindow._settings.RecentClosed[0]);
        Call(w, "RestoreRecentClosed");
        Assert.Equal(2, tabs.Count);

        Call(w, "SaveSettings");
        var saved = AppSettings.Load();
        Assert.Equal(new[] { _root, Path.Combine(_root, "alpha") }, saved.OpenTabs);
        Assert.Equal(1, saved.ActiveTab);
    }

    [AvaloniaFact]
    public async Task HomePagesListDrivesAndFoldersAndPinToggles()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        await Go(w, "::computer");
        Assert.NotEmpty(Field<List<Border>>(w, "_pcCards"));
        var alpha = Path.Combine(_root, "alpha");
        Call(w, "ToggleFavoritePath", alpha);
        Assert.Contains(alpha, MainWindow._settings.Favorites);
        Call(w, "ToggleFavoritePath", alpha);
        Assert.DoesNotContain(alpha, MainWindow._settings.Favorites);
        // A visited folder that is not pinned is a frequent folder on Quick Access.
        await Go(w, alpha);
        var freq = (System.Collections.IEnumerable)Call(w, "FreqFolders")!;
        Assert.Contains(freq.Cast<object>(), f => f.ToString()!.Contains(alpha));
        await Go(w, "::quickaccess");
        Assert.Contains(Field<List<Border>>(w, "_qaCards"), c => c.IsVisible);
    }

    [AvaloniaFact]
    public async Task ADragOnBlankSpaceSelectsTheRowsItCrossesAndAClickedRowTakesTheKeys()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        var rows = w.FindControl<StackPanel>("ListRows")!;
        Control Row(string name) => rows.Children.First(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name));
        Point At(Control c, double y) => c.TranslatePoint(new Point(40, y), w)!.Value;
        var last = rows.Children.Last();
        w.MouseDown(At(last, last.Bounds.Height + 30), MouseButton.Left);
        w.MouseMove(At(Row("big.txt"), 5), RawInputModifiers.LeftMouseButton);
        w.MouseUp(At(Row("big.txt"), 5), MouseButton.Left);
        Assert.Equal(new[] { "big.txt", "pack.zip", "small.md" }, ((IEnumerable<Entry>)Call(w, "SelectedEntries")!).Select(e => e.Name).OrderBy(n => n));

        // After typing in the search box, a click on a row moves the keys to the list.
        w.FindControl<TextBox>("SearchInput")!.Focus();
        w.MouseDown(At(Row("small.md"), 5), MouseButton.Left);
        w.MouseUp(At(Row("small.md"), 5), MouseButton.Left);
        Assert.True(w.FindControl<ScrollViewer>("ListScroll")!.IsFocused);
    }

    [AvaloniaFact]
    public async Task ARemoteDriveThatComesOrGoesRedrawsThisPC()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        await Go(w, "::computer");
        var drive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "thinclient_drives", "D");
        bool Card() => w.FindControl<StackPanel>("ListRows")!.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "远程桌面 (D:)");
        // The monitor's poll, woken now instead of after its 30 s.
        var monitor = LauncherAvalonia.Platform.VolumeChangeMonitor.Current;
        void Poll() => monitor.GetType().BaseType!.GetMethod("RequestRefresh", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(monitor, new object[] { false });
        Directory.CreateDirectory(drive);
        Poll();
        await Until(Card);
        Assert.True(Card());
        Directory.Delete(drive);
        Poll();
        await Until(() => !Card());
        Assert.False(Card());
    }

    [AvaloniaFact]
    public async Task AZipIsBrowsedAsAFolder()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        await Go(w, Path.Combine(_root, "pack.zip"));
        await Until(() => Names(w).Contains("inside"));
        Assert.Equal(new[] { "inside" }, Names(w));
        await Go(w, Path.Combine(_root, "pack.zip", "inside"));
        await Until(() => Names(w).Contains("one.txt"));
        Assert.Equal(new[] { "one.txt" }, Names(w));
    }

    [AvaloniaFact]
    public async Task TheSidebarHasANodeForEveryToolAndEachOpensItsWindow()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        var sidebar = Field<StackPanel>(w, "_sidebar");
        var labels = sidebar.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        foreach (var tool in new[] { "笔记", "剪贴板历史", "密码管理", "工具箱", "硬件信息", "文件搜索", "截图", "知识库", "提醒", "登录", "AI 设置", "运行", "窗口收纳", "磁盘空间", "设置" })
            Assert.Contains(tool, labels);
        Call(w, "OpenTool", "::box");
        Assert.True(Field<Window>(w, "_boxWin").IsVisible);
        Call(w, "OpenTool", "::settings");
        Assert.True(Field<Window>(w, "_settingsWin").IsVisible);
        Call(w, "OpenTool", "::cloud");
        Assert.Equal("::cloud", Field<string>(w, "_current"));
    }

    [AvaloniaFact]
    public async Task APasteIntoTheSameFolderKeepsBothAConflictElsewhereAsksAndAnArchiveEntryIsRefused()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        var src = Path.Combine(_root, "small.md");
        await (Task)Call(w, "DoTransfer", new List<string> { src }, _root, false)!;
        Assert.True(File.Exists(Path.Combine(_root, "small (2).md")));

        // Another folder with the name: the prompt asks, and no progress window comes up over it.
        var other = Path.Combine(_root, "beta", "small.md");
        File.WriteAllText(other, "other");
        var paste = (Task)Call(w, "DoTransfer", new List<string> { src }, Path.Combine(_root, "beta"), false)!;
        await Until(() => w.OwnedWindows.Count > 1, 1000);   // past the progress window's delay
        Press(Assert.Single(w.OwnedWindows), "跳过");
        await paste;
        Assert.Equal("other", File.ReadAllText(other));

        // An entry inside a zip is not copied out, as it is not opened: extract first.
        await (Task)Call(w, "DoTransfer", new List<string> { Path.Combine(_root, "pack.zip", "inside", "one.txt") }, Path.Combine(_root, "beta"), false)!;
        Assert.Equal("请先解压再复制压缩包内的文件", Field<TextBlock>(w, "_statusText").Text);
        Assert.False(File.Exists(Path.Combine(_root, "beta", "one.txt")));
        Assert.Empty(w.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task QuickSearchFindsTabsAndFilesAndTheAddressRowSuggestsFolders()
    {
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        Call(w, "NewTab", Path.Combine(_root, "alpha"));
        var hits = (List<Hit>)Call(w, "CollectHits", "alp")!;
        Assert.Contains(hits, h => h.Cat == SCat.Tabs && h.Path.StartsWith("tab:"));
        await Go(w, _root);
        hits = (List<Hit>)Call(w, "CollectHits", "*.md")!;
        Assert.Equal(new[] { "small.md" }, hits.Where(h => h.Cat == SCat.Files).Select(h => h.Title));
        var sug = (List<(string, string, bool, double)>)Call(w, "AddressSuggestions", Path.Combine(_root, "al"))!;
        Assert.Equal(Path.Combine(_root, "alpha"), sug.Single().Item2);

        // The chosen chip stays while the text changes, and goes back to 全部 when its kind has no hit.
        var box = w.FindControl<TextBox>("SearchInput")!;
        box.Text = "a";
        await Until(() => Field<Border>(w, "_searchPanel").IsVisible);
        var chips = Field<StackPanel>(w, "_searchChips").Children.OfType<Button>();
        chips.First(c => ((string)c.Content!).StartsWith("文件夹")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        bool Shown(string name) => Field<StackPanel>(w, "_searchList").GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name);
        box.Text = "b";
        await Until(() => !Shown("alpha"));
        Assert.True(Shown("beta"));
        Assert.False(Shown("big.txt"));
        box.Text = "small";
        await Until(() => Shown("small.md"));
        Assert.True(Shown("small.md"));
    }

    [AvaloniaFact]
    public async Task ThePreviewPaneShowsTheSelectedTextFile()
    {
        var w = Open(_root, preview: true);
        await Until(() => Names(w).Count == 5);
        Call(w, "ShowPreviewFor", Path.Combine(_root, "small.md"), false, null);
        var pane = Field<Border>(w, "_preview");
        await Until(() => pane.GetLogicalDescendants().OfType<SelectableTextBlock>().Any(t => t.Text == "s"));
        Assert.Contains(pane.GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Text == "s");
    }

    [Fact]
    public void TheFilterMatchesWildcardsWholeAndTextAnywhere()
    {
        var rx = (System.Text.RegularExpressions.Regex?)typeof(MainWindow).GetMethod("BuildFilterRx", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { "*.txt" });
        Assert.Matches(rx!, "a.TXT");
        Assert.DoesNotMatch(rx!, "a.txt.bak");
        Assert.Null(typeof(MainWindow).GetMethod("BuildFilterRx", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { "plain" }));
    }

    [AvaloniaFact]
    public async Task AChangeInTheSettingsWindowIsSavedAndTakesEffect()
    {
        File.WriteAllText(Path.Combine(_root, ".hidden"), "h");
        var w = Open(_root);
        await Until(() => Names(w).Count == 5);
        Call(w, "OpenTool", "::settings");
        Field<Window>(w, "_settingsWin").GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as string) == "显示隐藏文件和系统文件").IsChecked = true;
        await Until(() => Names(w).Contains(".hidden"));
        Assert.Contains(".hidden", Names(w));
        Assert.True(AppSettings.Load().ShowHidden);
    }

    [AvaloniaFact]
    public async Task SigningInMountsTheUsersLeSyncStorageAndSigningOutRemovesIt()
    {
        var w = Open(_root);
        var mine = Directory.CreateDirectory(Path.Combine(LightExplorer.Tests.Backend.BackendTests.DavRoot, "alice")).FullName;
        File.WriteAllText(Path.Combine(mine, "mine.txt"), "x");
        Call(w, "OpenTool", "::login");
        var login = Field<Window>(w, "_loginWin");
        var boxes = login.GetLogicalDescendants().OfType<TextBox>().ToList();
        var button = login.GetLogicalDescendants().OfType<Button>().First();
        async Task SignIn(string pass)
        {
            boxes[0].Text = LightExplorer.Tests.Backend.BackendTests.Url; boxes[1].Text = "alice"; boxes[2].Text = pass;
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Until(() => button.IsEnabled, 10000);
        }
        await SignIn("wrong");
        Assert.Contains(login.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "登录失败:用户名或密码错误");
        Assert.Null(CloudManager.Find("lesync"));

        await SignIn("secret");
        Assert.Equal("LeSync (alice)", CloudManager.Find("lesync")?.DisplayName);
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(CloudAccounts.DataDir, "backend.json"))).RootElement;
        Assert.Equal(LauncherAvalonia.BackendConfig.Current.Token, saved.GetProperty("Token").GetString());
        Call(w, "Navigate", MountRegistry.AccountRoot("lesync"), true);
        await Until(() => Names(w).Contains("mine.txt"), 10000);
        Assert.Contains("mine.txt", Names(w));

        // The window opened again offers 退出登录, which takes the mount away.
        Call(w, "OpenTool", "::login");
        Press(Field<Window>(w, "_loginWin"), "退出登录 (alice)");
        Assert.Null(CloudManager.Find("lesync"));
    }

    [Fact]
    public async Task TheUpdateCheckComparesWithTheServiceVersion()
    {
        using var server = new HttpListener();
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start(); var p = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        server.Prefixes.Add($"http://127.0.0.1:{p}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes("{\"version\":\"99.0.0\",\"url\":\"http://127.0.0.1/d\"}");
            ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
        });
        var (latest, url, error) = await Updater.FetchLatestAsync($"http://127.0.0.1:{p}/latest");
        Assert.Null(error);
        Assert.True(Updater.IsNewer(latest!));
        Assert.False(Updater.IsNewer(new Version(AppInfo.CurrentVersion)));
        server.Stop();
        (_, _, error) = await Updater.FetchLatestAsync($"http://127.0.0.1:{p}/latest");
        Assert.StartsWith("无法连接更新服务", error);
    }


    [AvaloniaFact]
    public async Task ACloudFileEditedElsewhereWaitsForSyncNowUnlessTheAccountSyncsByItself()
    {
        var w = Open(_root);
        var (url, remote) = LightExplorer.Tests.Vfs.Servers.WebDav;
        var acc = new CloudAccount { Kind = CloudKind.WebDav, DisplayName = "dav", AutoSync = false, Config = { ["url"] = url, ["username"] = "u" } };
        CloudManager.Save(acc, new() { ["password"] = "pw" });
        var name = $"wb{Guid.NewGuid():N}.txt";
        File.WriteAllText(Path.Combine(remote, name), "old");
        var local = Path.Combine(_tmp.Path, name);
        File.WriteAllText(local, "old");
        Call(w, "WatchForWriteBack", local, MountRegistry.MakeCloudPath(acc.Id, "/" + name));
        File.WriteAllText(local, "edited");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddSeconds(5));
        // The quiet time passes; without auto-sync the edit stays local until 立即同步修改.
        await Until(() => Field<TextBlock>(w, "_statusText").Text?.Contains("立即同步修改") == true, 8000);
        Assert.Equal("old", File.ReadAllText(Path.Combine(remote, name)));
        await (Task)Call(w, "FlushWriteBacks", acc.Id)!;
        Assert.Equal("edited", File.ReadAllText(Path.Combine(remote, name)));
        var job = CloudSyncManager.Jobs.First(j => j.AccountId == acc.Id);
        Assert.Equal((SyncKind.WriteBack, SyncState.Done), (job.Kind, job.State));

        // With auto-sync the next edit goes up by itself after the quiet time.
        acc.AutoSync = true;
        CloudManager.Save(acc, null);
        File.WriteAllText(local, "again");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddSeconds(10));
        await Until(() => File.ReadAllText(Path.Combine(remote, name)) == "again", 10000);
        Assert.Equal("again", File.ReadAllText(Path.Combine(remote, name)));
        CloudManager.Delete(acc.Id);
    }

    [AvaloniaFact]
    public async Task TheSyncWindowAndTrayItemShowAFailedJobThatRetries()
    {
        foreach (var old in CloudSyncManager.Jobs) CloudSyncManager.Remove(old.Id);
        int tries = 0;
        var job = CloudSyncManager.Begin("acc", "dav", "/x.txt", "x.txt", SyncDirection.Upload, SyncKind.WriteBack, 3,
            _ => { tries++; return Task.CompletedTask; });
        CloudSyncManager.Fail(job, "offline");
        var tray = new TraySyncStatus(() => { });
        Assert.Equal("同步失败：1 项", tray.Item.Header);
        var win = new LauncherAvalonia.Tools.CloudSyncWindow();
        win.Show();
        Pump();
        Assert.Contains(win.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "offline");
        win.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == "全部重试")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => tray.Item.Header == "同步已经完成");
        Assert.Equal((1, SyncState.Done, "同步已经完成"), (tries, job.State, tray.Item.Header));
        Assert.DoesNotContain(win.GetLogicalDescendants().OfType<Button>(), b => (b.Content as string) == "重试");
        win.Close();
    }
    static Window Dialog(MainWindow w, string title) =>
        w.OwnedWindows.Single(d => d.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == title));

    static void Press(Window dlg, string label) =>
        dlg.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == label)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task AnExecutableAsksUntilRunIsRememberedAndAScriptAsksAsAScript()
    {
        var w = Open(_root);
        var marker = Path.Combine(_root, "ran.txt");
        var tool = Path.Combine(_root, "tool");
        File.WriteAllText(tool, $"#!/bin/sh\necho x >> '{marker}'\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Call(w, "OpenFile", tool);
        Pump();
        var ask = Dialog(w, "可执行文件");
        ask.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Press(ask, "直接运行");
        await Until(() => File.Exists(marker));
        Assert.Equal("run", MainWindow._settings.ExecAction);
        // Remembered: the second open runs without a dialog.
        Call(w, "OpenFile", tool);
        Pump();
        Assert.Empty(w.OwnedWindows);
        await Until(() => File.ReadAllLines(marker).Length == 2);
        Assert.Equal(2, File.ReadAllLines(marker).Length);

        // A script with the execute bit asks how to open it as a script; a cancel runs nothing.
        var script = Path.Combine(_root, "job.sh");
        File.Copy(tool, script);
        Call(w, "OpenFile", script);
        Pump();
        Press(Dialog(w, "打开脚本"), "取消");
        Pump();
        Assert.Equal(2, File.ReadAllLines(marker).Length);
        Assert.Equal("", MainWindow._settings.ScriptAction);
    }
}

/// <summary>The drop effect that dragged files get, by modifier keys, target program and volume.</summary>
public sealed class DropEffectTests
{
    static DragDropEffects Effect(string src, string? targetDir, KeyModifiers mods, bool onProgram = false)
    {
        var item = (Avalonia.Platform.Storage.IStorageItem)typeof(MainWindow).GetMethod("BclWrap", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { src })!;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(item));
        var e = new DragEventArgs(DragDrop.DropEvent, data, new Border(), default, mods);
        return (DragDropEffects)typeof(MainWindow).GetMethod("DragEffectFor", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object?[] { e, targetDir, onProgram })!;
    }

    [Fact]
    public void ModifiersPickLinkCopyOrMoveAndTheVolumeDecidesWithoutThem()
    {
        using var tmp = new TempDir();
        var src = Path.Combine(tmp.Path, "a.txt");
        File.WriteAllText(src, "a");
        var here = Directory.CreateDirectory(Path.Combine(tmp.Path, "sub")).FullName;
        Assert.Equal(DragDropEffects.Move, Effect(src, here, KeyModifiers.None));   // same volume
        Assert.Equal(DragDropEffects.Copy, Effect(src, here, KeyModifiers.Control));
        Assert.Equal(DragDropEffects.Move, Effect(src, here, KeyModifiers.Shift));
        Assert.Equal(DragDropEffects.Link, Effect(src, here, KeyModifiers.Control | KeyModifiers.Shift));
        Assert.Equal(DragDropEffects.Link, Effect(src, here, KeyModifiers.Alt));
        Assert.Equal(DragDropEffects.Link, Effect(src, null, KeyModifiers.None, onProgram: true));
        // A cloud folder is always a copy, and never a link.
        Assert.Equal(DragDropEffects.Copy, Effect(src, "cloud:acc:/docs", KeyModifiers.Alt));
    }
}
