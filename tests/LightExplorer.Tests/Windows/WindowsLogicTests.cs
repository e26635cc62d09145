using System.Text;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Windows;
using static LauncherAvalonia.Platform.Windows.WindowsVirtualFilePaste;

namespace LightExplorer.Tests.Windows;

// The plain rules of the Windows and macOS classes; their OS calls can't run here.
public class WindowsLogicTests
{
    private static WindowStash.WinInfo Win(long h, string cls, string exe, string cmd, bool visible = true) =>
        new(h, 1, "t", cls, exe, cmd, visible);

    [Fact]
    public void StashFindsRestartedWindowsByClassAndProgramAndClosesTheRest()
    {
        var kept = new StashEntry { Hwnd = 10, Class = "Notepad", Exe = @"C:\W\notepad.exe", Alive = true, Hidden = true };
        var restarted = new StashEntry { Hwnd = 20, Class = "Chrome", Exe = @"C:\c\chrome.exe", CmdLine = "chrome --profile=B", Alive = true, Hidden = true };
        var gone = new StashEntry { Hwnd = 30, Class = "Calc", Exe = @"C:\W\calc.exe", Alive = true, Hidden = true };
        var items = new List<StashEntry> { kept, restarted, gone };
        var windows = new[]
        {
            Win(10, "Notepad", @"c:\w\NOTEPAD.EXE", "", visible: false),
            Win(41, "Chrome", @"C:\c\chrome.exe", "chrome --profile=A"),
            Win(42, "Chrome", @"C:\c\chrome.exe", "chrome --profile=B", visible: false),
            // A handle reused by another program is not the stashed window.
            Win(30, "Other", @"C:\x\other.exe", ""),
        };

        Assert.True(WindowStash.ApplyLiveness(items, windows));
        Assert.Equal((10L, true, true), (kept.Hwnd, kept.Alive, kept.Hidden));
        // The same command line wins over the first window of that class.
        Assert.Equal((42L, true, true), (restarted.Hwnd, restarted.Alive, restarted.Hidden));
        Assert.Equal((0L, false), (gone.Hwnd, gone.Alive));
        // Nothing moved: no change to report, no save.
        Assert.False(WindowStash.ApplyLiveness(items, windows));

        // Two entries of one program never share a window.
        var a = new StashEntry { Hwnd = 1, Class = "C", Exe = "p.exe", Alive = true };
        var b = new StashEntry { Hwnd = 2, Class = "C", Exe = "p.exe", Alive = true };
        WindowStash.ApplyLiveness([a, b], [Win(7, "C", "p.exe", "")]);
        Assert.Equal(7, a.Hwnd);
        Assert.False(b.Alive);
    }

    [Fact]
    public void StashReopenCommandsPickCmdShellOrProgram()
    {
        var dir = Directory.CreateTempSubdirectory("le-stash-").FullName;
        var doc = Path.Combine(dir, "my doc.txt");
        File.WriteAllText(doc, "x");
        var exe = Path.Combine(dir, "app.exe");

        var piped = WindowStash.PlanLaunch("cd x && run.bat | more", "", exe)!;
        Assert.Equal(("cmd.exe", "/c cd x && run.bat | more", false), (piped.FileName, piped.Arguments, piped.UseShellExecute));
        // Without a work folder, the program's own folder.
        Assert.Equal(dir, piped.WorkingDirectory);

        var path = WindowStash.PlanLaunch("\"" + doc + "\"", "", exe)!;
        Assert.Equal((doc, "", true), (path.FileName, path.Arguments, path.UseShellExecute));

        var prog = WindowStash.PlanLaunch("\"C:\\Program Files\\App\\app.exe\" --open \"a b\"", dir, exe)!;
        Assert.Equal(("C:\\Program Files\\App\\app.exe", "--open \"a b\"", true), (prog.FileName, prog.Arguments, prog.UseShellExecute));
        Assert.Equal(dir, prog.WorkingDirectory);
        Assert.Null(WindowStash.PlanLaunch("\"\"", "", exe));
    }

    [Fact]
    public void OffScreenWindowIsPlacedInsideTheWorkAreaWithItsSize()
    {
        var work = new WindowStash.RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1040 };
        Assert.Equal((1120, 0), WindowStash.PlaceInside(new WindowStash.RECT { Left = 5000, Top = -900, Right = 5800, Bottom = -300 }, work));
        // Larger than the screen: the top-left corner stays reachable.
        Assert.Equal((0, 0), WindowStash.PlaceInside(new WindowStash.RECT { Left = -3000, Top = -50, Right = 0, Bottom = 2000 }, work));
    }

    private static byte[] Descriptors(params (string Name, uint Flags, uint Attrs, long Size, long FileTime)[] items)
    {
        var b = new byte[4 + items.Length * 592];
        BitConverter.TryWriteBytes(b.AsSpan(0), items.Length);
        for (int i = 0; i < items.Length; i++)
        {
            int o = 4 + i * 592;
            BitConverter.TryWriteBytes(b.AsSpan(o), items[i].Flags);
            BitConverter.TryWriteBytes(b.AsSpan(o + 36), items[i].Attrs);
            BitConverter.TryWriteBytes(b.AsSpan(o + 56), items[i].FileTime);
            BitConverter.TryWriteBytes(b.AsSpan(o + 64), (uint)(items[i].Size >> 32));
            BitConverter.TryWriteBytes(b.AsSpan(o + 68), (uint)items[i].Size);
            Encoding.Unicode.GetBytes(items[i].Name).CopyTo(b, o + 72);
        }
        return b;
    }

    [Fact]
    public void VirtualPasteReadsTheDescriptorsAndMapsConflicts()
    {
        var when = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Local);
        var list = ParseDescriptors(Descriptors(
            ("Photos", 0x4, 0x10, 0, 0),
            (@"Photos\a.jpg", 0x4 | 0x20 | 0x40, 0x20, 5_000_000_000, when.ToFileTime()),
            ("notes.txt", 0, 0, 0, 0)));
        Assert.Equal(3, list.Count);
        Assert.Equal(new FileDesc("Photos", true, null, null), list[0]);
        Assert.Equal(new FileDesc(@"Photos\a.jpg", false, 5_000_000_000, when), list[1]);
        Assert.Equal(new[] { "Photos", "notes.txt" }, TopNames(list));

        var dest = Directory.CreateTempSubdirectory("le-vpaste-").FullName;
        Directory.CreateDirectory(Path.Combine(dest, "Photos"));
        File.WriteAllText(Path.Combine(dest, "notes.txt"), "");
        File.WriteAllText(Path.Combine(dest, "notes (2).txt"), "");
        var renamed = new Dictionary<string, string>();
        var choices = new Dictionary<string, ConflictAction> { ["Photos"] = ConflictAction.KeepBoth, ["notes.txt"] = ConflictAction.KeepBoth };
        Assert.Equal(Path.Combine(dest, "Photos (2)"), TargetFor("Photos", true, dest, choices, renamed));
        // Everything under a kept-both folder follows its new name.
        Assert.Equal(Path.Combine(dest, "Photos (2)", "a.jpg"), TargetFor(@"Photos\a.jpg", false, dest, choices, renamed));
        Assert.Equal(Path.Combine(dest, "notes (3).txt"), TargetFor("notes.txt", false, dest, choices, renamed));

        choices["Photos"] = ConflictAction.Skip;
        Assert.Null(TargetFor(@"Photos\a.jpg", false, dest, choices, new()));
        // No choice (no conflict) writes under the own name; parent references can't leave dest.
        Assert.Equal(Path.Combine(dest, "x", "evil.txt"), TargetFor(@"x\..\..\evil.txt", false, dest, new(), new()));
    }

    [Fact]
    public void ClipboardDibBecomesTopDownBgraAndFilesBecomeDropFiles()
    {
        // 2x2, 24-bit, bottom-up: rows are padded to 4 bytes; the first stored row is the bottom one.
        var dib = new byte[40 + 2 * 8];
        BitConverter.TryWriteBytes(dib.AsSpan(0), 40);
        BitConverter.TryWriteBytes(dib.AsSpan(4), 2);
        BitConverter.TryWriteBytes(dib.AsSpan(8), 2);
        BitConverter.TryWriteBytes(dib.AsSpan(14), (ushort)24);
        new byte[] { 1, 2, 3, 4, 5, 6, 0, 0, 7, 8, 9, 10, 11, 12, 0, 0 }.CopyTo(dib, 40);
        var px = WindowsClipboardMonitor.DibToBgra(dib, out int w, out int h);
        Assert.Equal((2, 2), (w, h));
        Assert.Equal(new byte[] { 7, 8, 9, 255, 10, 11, 12, 255, 1, 2, 3, 255, 4, 5, 6, 255 }, px);

        // 32-bit with a zero alpha byte everywhere is opaque; palette images are refused.
        BitConverter.TryWriteBytes(dib.AsSpan(14), (ushort)32);
        new byte[] { 1, 2, 3, 0, 4, 5, 6, 0, 7, 8, 9, 0, 10, 11, 12, 0 }.CopyTo(dib, 40);
        Assert.All(WindowsClipboardMonitor.DibToBgra(dib, out _, out _)!.Where((_, i) => i % 4 == 3), a => Assert.Equal(255, a));
        BitConverter.TryWriteBytes(dib.AsSpan(14), (ushort)8);
        Assert.Null(WindowsClipboardMonitor.DibToBgra(dib, out _, out _));

        var drop = WindowsClipboardMonitor.DropFiles([@"C:\a.txt", @"D:\b"]);
        Assert.Equal(20, BitConverter.ToInt32(drop, 0));
        Assert.Equal(1, BitConverter.ToInt32(drop, 16));
        Assert.Equal("C:\\a.txt\0D:\\b\0\0", Encoding.Unicode.GetString(drop, 20, drop.Length - 20));
    }

    [Fact]
    public void HotkeyModifiersBecomeRegisterHotKeyFlags()
    {
        var stash = HotkeyParser.Parse(new LauncherAvalonia.HotkeySettings().Stash);
        Assert.Equal(0x2u | 0x1u, WindowsGlobalHotkeys.Win32Mods(stash.Mods));
        Assert.Equal(0x8u, WindowsGlobalHotkeys.Win32Mods(HotkeyParser.Parse("Win+E").Mods));
        Assert.Equal(0x4u | 0x8u, WindowsGlobalHotkeys.Win32Mods(HotkeyParser.Parse("Shift+Win+F1").Mods));
    }

    [Fact]
    public void MacIoregCountersAndGpuLoadAreRead()
    {
        const string storage = """
            +-o IOBlockStorageDriver  <class IOBlockStorageDriver>
                "Statistics" = {"Operations (Write)"=10,"Bytes (Read)"=1000,"Bytes (Write)"=300}
            +-o IOBlockStorageDriver  <class IOBlockStorageDriver>
                "Statistics" = {"Bytes (Read)"=24,"Bytes (Write)"=0}
            """;
        Assert.Equal((1024UL, 300UL), MacResourceMetricsProvider.IoBytes(storage));
        Assert.Equal(37, MacResourceMetricsProvider.GpuPercent(
            "\"PerformanceStatistics\" = {\"Device Utilization %\"=12,\"Renderer Utilization %\"=90}\n\"Device Utilization %\"=37"));
        Assert.Null(MacResourceMetricsProvider.GpuPercent("no accelerator"));
    }

    [Fact]
    public void JumpListEntriesReopenTheirFolder()
    {
        Assert.Equal((@"C:\LE\LightExplorer.exe", "\"D:\\Work\""), JumpList.Command(@"C:\LE\LightExplorer.exe", null, @"D:\Work\"));
        // A drive root keeps its backslash without escaping the closing quote.
        Assert.Equal("\"C:\\\\\"", JumpList.Command(@"C:\LE\LightExplorer.exe", null, @"C:\").Args);
        Assert.Equal((@"C:\dotnet\dotnet.exe", "\"C:\\LE\\LightExplorer.dll\" \"D:\\a b\""),
            JumpList.Command(@"C:\dotnet\dotnet.exe", @"C:\LE\LightExplorer.dll", @"D:\a b"));
    }
}
