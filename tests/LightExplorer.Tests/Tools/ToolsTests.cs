using System.Diagnostics;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using LauncherAvalonia.Platform;
using LauncherAvalonia;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;
using LightExplorer.Tests.Vfs;
using SkiaSharp;

namespace LightExplorer.Tests;

/// <summary>The tool windows (run box, search, space usage, hardware, resource monitor, network, about) and the image viewer.</summary>
public class ToolsTests
{
    // Three frames of 100×100 (red, green, blue), looping.
    const string Gif3 = "R0lGODlhZABkAPAAAP8AAAAAACH5BAAUAAAAIf8LTkVUU0NBUEUyLjADAQAAACwAAAAAZABkAAACc4SPqcvtD6OctNqLs968+w+G4kiW5omm6sq27gvH8kzX9o3n+s73/g8MCofEovGITCqXzKbzCY1Kp9Sq9YrNarfcrvcLDovH5LL5jE6r1+y2+w2Py+f0uv2Oz+v3/L7/DxgoOEhYaHiImKi4yNjo+AhpWAAAIfkEABQAAAAsAAAAAGQAZACAAIAAAAAAAnOEj6nL7Q+jnLTai7PevPsPhuJIluaJpurKtu4Lx/JM1/aN5/rO9/4PDAqHxKLxiEwql8ym8wmNSqfUqvWKzWq33K73Cw6Lx+Sy+YxOq9fstvsNj8vn9Lr9js/r9/y+/w8YKDhIWGh4iJiouMjY6PgIaVgAACH5BAAUAAAALAAAAABkAGQAgAAA/wAAAAJzhI+py+0Po5y02ouz3rz7D4biSJbmiabqyrbuC8fyTNf2jef6zvf+DwwKh8Si8YhMKpfMpvMJjUqn1Kr1is1qt9yu9wsOi8fksvmMTqvX7Lb7DY/L5/S6/Y7P6/f8vv8PGCg4SFhoeIiYqLjI2Oj4CGlYAAA7";

    static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();

    static async Task<bool> Until(Func<bool> done, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return true;
            await Task.Delay(20);
        }
        return done();
    }

    static string Dump(Visual root) => string.Join("|", All<TextBlock>(root).Select(t => t.Text));

    static bool Shows(Visual root, string part) =>
        All<TextBlock>(root).Any(t => t.Text?.Contains(part) == true) || All<TextBox>(root).Any(t => t.Text?.Contains(part) == true);

    static void Click(Window w, Visual target)
    {
        var p = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    static Button Btn(Visual root, string label) => All<Button>(root).First(b => b.IsEffectivelyVisible
        && ((b.Content as string) == label || All<TextBlock>(b).Any(t => t.Text == label)));

    static void Key(Window w, Key key, PhysicalKey physical)
    {
        w.KeyPress(key, RawInputModifiers.None, physical, null);
        if (w.IsVisible) w.KeyRelease(key, RawInputModifiers.None, physical, null);
        Dispatcher.UIThread.RunJobs();
    }

    static void WritePng(string path, int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.OrangeRed);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    static (int W, int H) PngSize(byte[] png) { using var b = SKBitmap.Decode(png); return (b.Width, b.Height); }

    static ImageViewerWindow Viewer(string path) => (ImageViewerWindow)Activator.CreateInstance(typeof(ImageViewerWindow),
        BindingFlags.NonPublic | BindingFlags.Instance, null, [path, null], null)!;

    [AvaloniaFact]
    public async Task ImageViewerPagesThroughTheFolderTurnsAndCloses()
    {
        using var tmp = new TempDir();
        WritePng(Path.Combine(tmp.Path, "a.png"), 40, 20);
        WritePng(Path.Combine(tmp.Path, "b.png"), 20, 40);
        File.WriteAllText(Path.Combine(tmp.Path, "notes.txt"), "not an image");
        var w = Viewer(Path.Combine(tmp.Path, "a.png"));
        w.Show();
        Assert.True(await Until(() => w.Title!.StartsWith("a.png")));
        Assert.True(Shows(w, "a.png  [1/2]"));
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);
        Assert.True(await Until(() => w.Title!.StartsWith("b.png")));
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);   // wraps to the first
        Assert.True(await Until(() => w.Title!.StartsWith("a.png")));
        var img = All<Image>(w).First();
        Key(w, Avalonia.Input.Key.R, PhysicalKey.R);
        Assert.Contains(((Avalonia.Media.TransformGroup)img.RenderTransform!).Children, t => t is Avalonia.Media.RotateTransform { Angle: 90 });
        Key(w, Avalonia.Input.Key.Escape, PhysicalKey.Escape);
        Assert.False(w.IsVisible);

        // Paging on while the first image still decodes ends on the page asked for.
        WritePng(Path.Combine(tmp.Path, "c.png"), 4000, 3000);
        WritePng(Path.Combine(tmp.Path, "d.png"), 30, 30);
        w = Viewer(Path.Combine(tmp.Path, "c.png"));
        w.Show();
        Dispatcher.UIThread.RunJobs();
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);
        Assert.True(await Until(() => w.Title!.StartsWith("d.png")), w.Title);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ViewerDecodesHeicAndSvgAnimatesGifsAndReportsABrokenFile()
    {
        Assert.SkipWhen(!File.Exists("/usr/bin/heif-enc"), "heif-enc (libheif-examples) makes the HEIC");
        using var tmp = new TempDir();
        var png = Path.Combine(tmp.Path, "src.png");
        WritePng(png, 64, 48);
        var heic = Path.Combine(tmp.Path, "a.heic");
        Process.Start("heif-enc", ["-o", heic, png])!.WaitForExit();
        File.Delete(png);
        using (var s = File.OpenRead(heic)) Assert.Equal((64, 48), PngSize(ImageFormatDecoder.RasterizeHeif(s, 4096, 4096)));
        var svg = Path.Combine(tmp.Path, "b.svg");
        File.WriteAllText(svg, """<svg xmlns="http://www.w3.org/2000/svg" width="200" height="100"><rect width="200" height="100" fill="green"/></svg>""");
        using (var s = File.OpenRead(svg)) Assert.Equal((100, 50), PngSize(ImageFormatDecoder.RasterizeSvg(s, 100, 100)));
        File.WriteAllBytes(Path.Combine(tmp.Path, "c.gif"), Convert.FromBase64String(Gif3));
        File.WriteAllText(Path.Combine(tmp.Path, "d.heic"), "broken");

        var w = Viewer(heic);
        w.Show();
        Assert.True(await Until(() => w.Title!.StartsWith("a.heic")));
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);
        Assert.True(await Until(() => w.Title!.StartsWith("b.svg")));
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);
        Assert.True(await Until(() => w.Title!.StartsWith("c.gif")));
        var gif = All<Avalonia.Labs.Gif.GifImage>(w).Single();
        Assert.NotNull(gif.Source);
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);
        Assert.True(await Until(() => Shows(w, "无法加载")));
        Assert.Null(gif.Source);
        Key(w, Avalonia.Input.Key.Right, PhysicalKey.ArrowRight);   // still usable: wraps to the first
        Assert.True(await Until(() => w.Title!.StartsWith("a.heic") && !Shows(w, "无法加载")));
        w.Close();
    }

    [AvaloniaFact]
    public void BitmapCacheEvictsTheLeastRecentlyUsedOfATierPastItsLimit()
    {
        // 2000×2000 is the largest small-tier size (16 MB counted); 19 of them fit under 300 MB, 20 don't.
        Bitmap Make() => new WriteableBitmap(new PixelSize(2000, 2000), new Vector(96, 96));
        var keys = Enumerable.Range(0, 20).Select(i => "/cache-test/" + i).ToArray();
        for (int i = 0; i < 19; i++) BitmapCache.Put(keys[i], Make());
        BitmapCache.Put("/cache-test/large", new WriteableBitmap(new PixelSize(2001, 2000), new Vector(96, 96)));
        Assert.NotNull(BitmapCache.Get(keys[0]));   // touched: now the newest
        BitmapCache.Put(keys[19], Make());
        Assert.NotNull(BitmapCache.Get(keys[0]));
        Assert.Null(BitmapCache.Get(keys[1]));
        Assert.NotNull(BitmapCache.Get(keys[2]));
        Assert.NotNull(BitmapCache.Get("/cache-test/large"));   // the other tier is not touched
        Assert.NotNull(BitmapCache.Get(keys[19].ToUpperInvariant()));
        foreach (var k in keys.Append("/cache-test/large")) BitmapCache.Invalidate(k);
    }

    [AvaloniaFact]
    public async Task RunBoxCompletesPathsRecordsHistoryAndReportsAnUnknownProgram()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(Path.Combine(tmp.Path, "my dir", "inner"));
        var w = new RunWindow(null!);
        w.Show();
        var input = All<TextBox>(w).First();
        input.Text = "cat \"" + tmp.Path + "/my";   // an open quote: the path after it is completed
        Assert.True(await Until(() => Shows(w, "my dir")));
        input.Focus();
        Key(w, Avalonia.Input.Key.Tab, PhysicalKey.Tab);
        Assert.Equal("cat \"" + tmp.Path + "/my dir/", input.Text);
        Assert.True(await Until(() => Shows(w, "inner")));

        input.Text = "nosuch-le-program --flag";
        await Until(() => false, 200);
        Key(w, Avalonia.Input.Key.Enter, PhysicalKey.Enter);
        Assert.True(Shows(w, "无法运行：nosuch-le-program --flag"));
        Assert.True(w.IsVisible);
        Assert.NotNull(RunStore.Find("nosuch-le-program --flag"));
        w.Close();
    }

    static Func<string, bool> Matcher(string keyword, bool exact = false, bool caseSens = false, bool regex = false) =>
        (Func<string, bool>)typeof(SearchWindow).GetMethod("BuildMatcher", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [keyword, exact, caseSens, regex])!;

    [Fact]
    public void SearchMatchesByPartWildcardExactCaseAndRegex()
    {
        Assert.True(Matcher("port")("Report.TXT"));
        Assert.False(Matcher("port", caseSens: true)("rePORT.txt"));
        // Wildcards cover the whole name, even with exact ticked.
        Assert.True(Matcher("rep*.t?t")("report_old.txt"));
        Assert.False(Matcher("rep*.t?t")("my report.txt"));
        Assert.True(Matcher("a*.txt", exact: true)("abc.txt"));
        Assert.True(Matcher("Report.txt", exact: true)("report.TXT"));
        Assert.False(Matcher("Report", exact: true)("Report.txt"));
        Assert.False(Matcher("Report.txt", exact: true, caseSens: true)("report.txt"));
        Assert.True(Matcher(@"^\d{4}-", regex: true)("2024-plan.doc"));
        Assert.False(Matcher("([", regex: true)("(["));
    }

    [AvaloniaFact]
    public async Task SearchFindsNamesAndUtf8AndGbkContent()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(Path.Combine(tmp.Path, "sub"));
        File.WriteAllText(Path.Combine(tmp.Path, "u.txt"), "hello 你好世界");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(Path.Combine(tmp.Path, "sub", "g.txt"), Encoding.GetEncoding(936).GetBytes("GBK 你好"));
        File.WriteAllText(Path.Combine(tmp.Path, "sub", "你好.md"), "x");
        File.WriteAllText(Path.Combine(tmp.Path, "other.txt"), "nothing");

        var w = new SearchWindow(null!);
        w.SetSearchDir(tmp.Path);
        w.Show();
        var keyword = All<TextBox>(w).First();
        CheckBox Check(string label) => All<CheckBox>(w).First(c => (string?)c.Content == label);
        Button SearchButton() => Btn(w, "🔍 搜索");
        async Task<int> Search(string text)
        {
            keyword.Text = text;
            Click(w, SearchButton());
            Assert.True(await Until(() => Shows(w, "完成 — 共")));
            var status = All<TextBlock>(w).First(t => t.Text?.StartsWith("完成 — 共") == true);
            var n = int.Parse(status.Text!.Split(' ')[3]);
            status.Text = "";
            return n;
        }
        Assert.Equal(1, await Search("你好"));          // the name only
        Check("搜索内容").IsChecked = true;
        Assert.Equal(3, await Search("你好"));          // + u.txt (UTF-8) and g.txt (GBK)
        w.Close();
    }

    [AvaloniaFact]
    public async Task SearchLooksInACloudAccount()
    {
        var (endpoint, bucket) = Servers.NewBucket();
        var s3 = new CloudAccount { Kind = CloudKind.S3, DisplayName = "search-s3", Config = { ["bucket"] = bucket, ["endpoint"] = endpoint } };
        CloudManager.Save(s3, new() { ["accessKey"] = "k", ["secretKey"] = "s" });
        MountRegistry.TryGet(s3.Id, out var p);
        await ProviderTests.Write(p!, "/docs/Report-2024.txt", "r");
        await ProviderTests.Write(p!, "/docs/other.txt", "o");
        var gone = new CloudAccount { Kind = CloudKind.S3, DisplayName = "search-gone", Config = { ["bucket"] = bucket + "-gone", ["endpoint"] = endpoint } };
        CloudManager.Save(gone, new() { ["accessKey"] = "k", ["secretKey"] = "s" });

        var w = new SearchWindow(null!);
        w.Show();
        w.SelectCloudSource(s3.Id);
        All<TextBox>(w).First().Text = "report";
        Click(w, Btn(w, "🔍 搜索"));
        Assert.True(await Until(() => Shows(w, "完成 — 共 1 项")), Dump(w));
        Assert.True(Shows(w, "Report-2024.txt"));

        // A search that fails ends on its error, not on an empty result.
        w.SelectCloudSource(gone.Id);
        Click(w, Btn(w, "🔍 搜索"));
        Assert.True(await Until(() => All<Button>(w).Any(b => b.IsEffectivelyVisible && (b.Content as string) == "🔍 搜索")), Dump(w));
        Assert.True(Shows(w, "搜索失败"), Dump(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task SpaceUsageTotalsSizesPercentagesAndFollowsANodeRescan()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(Path.Combine(tmp.Path, "a", "deep"));
        Directory.CreateDirectory(Path.Combine(tmp.Path, "b"));
        File.WriteAllBytes(Path.Combine(tmp.Path, "a", "deep", "1.bin"), new byte[300]);
        File.WriteAllBytes(Path.Combine(tmp.Path, "a", "2.bin"), new byte[100]);
        File.WriteAllBytes(Path.Combine(tmp.Path, "b", "3.bin"), new byte[100]);
        File.WriteAllBytes(Path.Combine(tmp.Path, "top.bin"), new byte[500]);

        var w = new SpaceUsageWindow(null!, tmp.Path);
        w.Show();
        Click(w, Btn(w, "立即统计"));
        Assert.True(await Until(() => Shows(w, "统计完成：1,000 B，4 个文件，3 个目录")), Dump(w));
        Assert.True(Shows(w, "40%") && Shows(w, "10%") && Shows(w, "100%"));   // a: 400 of 1000, b: 100

        File.WriteAllBytes(Path.Combine(tmp.Path, "b", "4.bin"), new byte[1000]);
        var rowB = All<Grid>(w).First(g => g.Children.OfType<StackPanel>().Any(sp => sp.Children.OfType<TextBlock>().Any(t => t.Text == "b")));
        Click(w, rowB.Children.OfType<Button>().Single());
        Assert.True(await Until(() => Shows(w, "1.95 KB")), Dump(w));   // the summary row follows the rescan (2000 B)
        Assert.True(Shows(w, "55%") && Shows(w, "20%"));     // b: 1100 of 2000, a: 400
        w.Close();
    }

    [AvaloniaFact]
    public async Task PropertiesCountTheSizeFilesAndFoldersOfAFolder()
    {
        using var tmp = new TempDir();
        Directory.CreateDirectory(Path.Combine(tmp.Path, "sub", "inner"));
        File.WriteAllBytes(Path.Combine(tmp.Path, "a.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(tmp.Path, "sub", ".b"), new byte[536]);
        var w = new PropertiesWindow([tmp.Path]);
        w.Show();
        Assert.True(await Until(() => Shows(w, $"（{1536:N0} 字节），2 个文件，2 个文件夹")), Dump(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task HardwareWindowShowsTheCollectedSectionsAndRefreshes()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "LinuxHardwareInfo");
        var w = new HardwareWindow();
        w.Show();
        Assert.True(await Until(() => Shows(w, "[ CPU ]") && Shows(w, "[ 内存 ]")));
        var box = All<TextBox>(w).First();
        box.Text = "";
        Click(w, Btn(w, "刷新"));
        Assert.True(await Until(() => Shows(w, "[ CPU ]")));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ResourceMonitorShowsNumbersAndSavesTheChosenMetrics()
    {
        var w = new ResourceMonitorWindow();
        w.Show();
        Assert.True(await Until(() => All<TextBlock>(w).Any(t => t.IsEffectivelyVisible && t.Text?.Contains('%') == true)));
        typeof(ResourceMonitorWindow).GetMethod("SetExpanded", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, [true]);
        w.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        Click(w, Btn(w, "⚙"));
        w.UpdateLayout();
        var checks = w.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Tag is ResourceMetricKind).ToList();
        Assert.True(checks.Count > 2, Dump(w));
        // A click on the glyph reaches the button: the settings are shown.
        Assert.True(checks[0].IsEffectivelyVisible);
        foreach (var c in checks) c.IsChecked = c == checks[1];
        w.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == "应用").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var file = Path.Combine(DataDirectoryService.Root, "resource-monitor.json");
        Assert.True(await Until(() => File.Exists(file) && ResourceMonitorPreferences.Load() is { Expanded: true } p && p.Metrics().Count() == 1), Dump(w) + (File.Exists(file) ? File.ReadAllText(file) : "nofile"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task NetworkNeighbourhoodRefusesAnInvalidAddressAndTakesSmbAndUncForms()
    {
        var w = new NetworkNeighborhoodWindow(null!);
        w.Show();
        var address = All<TextBox>(w).First();
        Assert.True(await Until(() => !Shows(w, "正在发现"), 30000));   // discovery on open ends first
        async Task<string> Try(string text)
        {
            address.Text = text;
            address.Focus();
            Key(w, Avalonia.Input.Key.Enter, PhysicalKey.Enter);
            await Until(() => false, 300);
            return string.Join("|", All<TextBlock>(w).Select(t => t.Text));
        }
        Assert.Contains("请输入服务器名", await Try("smb://user@127.0.0.1/share"));
        Assert.Contains("请输入服务器名", await Try(@"\\bad host!\share"));
        Assert.DoesNotContain("请输入服务器名", await Try("smb://127.0.0.1/share"));
        Assert.DoesNotContain("请输入服务器名", await Try(@"\\127.0.0.1\share"));
        w.Close();
    }
}
