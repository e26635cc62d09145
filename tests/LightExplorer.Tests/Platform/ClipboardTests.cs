using System.Text;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class ClipboardTests
{
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    [Fact]
    public async Task MonitorCapturesTextImageAndFilesAndWritesThemBack()
    {
        Kit.NeedsX();
        Kit.NeedsTool("xclip");
        using var tmp = new TempDir();
        var mon = ClipboardMonitor.Current;
        Assert.True(mon.Supported);
        var got = new List<ClipCapture>();
        mon.Captured += c => { lock (got) got.Add(c); };
        // A Start right after a Stop (the last window closed, a new one opened) still watches.
        mon.Start();
        mon.Stop();
        mon.Start();
        try
        {
            // The monitor takes what is on the clipboard when it starts as its baseline.
            await Task.Delay(1500);
            File.WriteAllText(Path.Combine(tmp.Path, "t"), "剪贴板 text");
            Kit.XclipSet("UTF8_STRING", Path.Combine(tmp.Path, "t"));
            Assert.True(await Kit.Until(() => { lock (got) return got.Any(c => c.Kind == "text" && c.Text == "剪贴板 text"); }));

            File.WriteAllBytes(Path.Combine(tmp.Path, "p"), Png);
            Kit.XclipSet("image/png", Path.Combine(tmp.Path, "p"));
            Assert.True(await Kit.Until(() => { lock (got) return got.Any(c => c.Kind == "image" && c.ImagePng!.SequenceEqual(Png)); }));

            var file = Path.Combine(tmp.Path, "a b.txt");
            File.WriteAllText(Path.Combine(tmp.Path, "u"), new Uri(file).AbsoluteUri + "\r\n");
            Kit.XclipSet("text/uri-list", Path.Combine(tmp.Path, "u"));
            Assert.True(await Kit.Until(() => { lock (got) return got.Any(c => c.Kind == "files" && c.Files!.SequenceEqual([file]) && c.Text == file); }));
        }
        finally { mon.Stop(); }

        mon.SetText("写回");
        Assert.Equal("写回", Kit.Run("xclip", null, "-selection", "clipboard", "-o"));
        mon.SetImage(Png);
        Assert.Equal("image", mon.ReadNow()!.Kind);
        mon.SetFiles(["/tmp/x y"]);
        Assert.Equal(["/tmp/x y"], mon.ReadNow()!.Files!);
        Assert.True(mon.HasContent());
    }

    [Fact]
    public async Task SensitiveCopyStaysOutOfHistoryAndIsClearedUnlessReplaced()
    {
        Kit.NeedsX();
        Kit.NeedsTool("xclip");
        var delay = SensitiveClipboard.ClearDelay;
        SensitiveClipboard.ClearDelay = TimeSpan.FromSeconds(1);
        try
        {
            await SensitiveClipboard.CopyAsync(null, "pa55word");
            Assert.Equal("pa55word", Kit.Run("xclip", null, "-selection", "clipboard", "-o"));
            Assert.True(SensitiveClipboard.ShouldSuppress(new ClipCapture { Kind = "text", Text = "pa55word" }));
            Assert.False(SensitiveClipboard.ShouldSuppress(new ClipCapture { Kind = "text", Text = "other" }));
            Assert.True(await Kit.Until(() => Kit.Run("xclip", null, "-selection", "clipboard", "-o") == "", 5000));

            // Something copied after the secret is left alone.
            await SensitiveClipboard.CopyAsync(null, "secret2");
            ClipboardMonitor.Current.SetText("user's own copy");
            await Task.Delay(2500);
            Assert.Equal("user's own copy", Kit.Run("xclip", null, "-selection", "clipboard", "-o"));
        }
        finally { SensitiveClipboard.ClearDelay = delay; }
    }

    [Fact]
    public async Task FileClipboardRoundTripsWithFileManagerPayloads()
    {
        Kit.NeedsX();
        Kit.NeedsTool("xclip");
        Assert.True(LinuxFileClipboard.Available);
        Assert.True(LinuxFileClipboard.SetFiles(["/srv/a.txt", "/srv/中 文"], cut: true));
        // What a GNOME file manager reads: "cut" then one URI a line.
        Assert.Equal("cut\nfile:///srv/a.txt\nfile:///srv/%E4%B8%AD%20%E6%96%87",
            Kit.Run("xclip", null, "-selection", "clipboard", "-o", "-t", "x-special/gnome-copied-files"));
        Assert.True(LinuxFileClipboard.TryGetFiles(out var files, out var cut));
        Assert.True(cut);
        Assert.Equal(["/srv/a.txt", "/srv/中 文"], files);

        // A copy from a file manager that offers only text/uri-list (comments skipped, non-file URIs ignored).
        using var tmp = new TempDir();
        File.WriteAllText(Path.Combine(tmp.Path, "u"), "# from dolphin\r\nfile:///home/u/x.png\r\nhttps://example.org/\r\n");
        Kit.XclipSet("text/uri-list", Path.Combine(tmp.Path, "u"));
        cut = true;
        Assert.True(await Kit.Until(() => LinuxFileClipboard.TryGetFiles(out files, out cut) && files[0] == "/home/u/x.png"));
        Assert.False(cut);
        Assert.Equal(["/home/u/x.png"], files);

        LinuxFileClipboard.Clear();
        Assert.False(LinuxFileClipboard.TryGetFiles(out _, out _));
    }
}
