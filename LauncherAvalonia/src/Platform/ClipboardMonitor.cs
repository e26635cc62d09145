using Avalonia.Input.Platform;
using LauncherAvalonia.Platform.Linux;
using LauncherAvalonia.Platform.Mac;

namespace LauncherAvalonia.Platform;

/// <summary>One clipboard content: Kind is "files", "image" or "text"; for files Text holds the paths, one a line.</summary>
public sealed class ClipCapture
{
    public string Kind { get; init; } = "text";
    public string[]? Files { get; init; }
    public string? Text { get; init; }
    public byte[]? ImagePng { get; init; }
}

public interface IClipboardMonitor
{
    bool Supported { get; }
    /// <summary>Raised on the monitor's own thread for each new clipboard content after Start.</summary>
    event Action<ClipCapture>? Captured;
    void Start();
    void Stop();
    ClipCapture? ReadNow();
    bool HasContent();
    void SetText(string text);
    void SetFiles(string[] paths);
    void SetImage(byte[] png);
}

public static class ClipboardMonitor
{
    // The Mac type touches AppKit in its static fields, so it is only ever created on macOS.
    private static readonly Lazy<IClipboardMonitor> _current = new(() =>
        OperatingSystem.IsMacOS() ? new MacClipboardMonitor()
        : OperatingSystem.IsLinux() ? new LinuxClipboardMonitor()
        : OperatingSystem.IsWindows() ? new Windows.WindowsClipboardMonitor()
        : new NoClipboardMonitor());

    public static IClipboardMonitor Current => _current.Value;

    private sealed class NoClipboardMonitor : IClipboardMonitor
    {
        public bool Supported => false;
        public event Action<ClipCapture>? Captured { add { } remove { } }
        public void Start() { }
        public void Stop() { }
        public ClipCapture? ReadNow() => null;
        public bool HasContent() => false;
        public void SetText(string text) { }
        public void SetFiles(string[] paths) { }
        public void SetImage(byte[] png) { }
    }
}

/// <summary>
/// Copies secrets (passwords): the text is kept out of the clipboard history and cleared from the
/// clipboard after 30 s unless something else was copied meanwhile.
/// </summary>
public static class SensitiveClipboard
{
    internal static TimeSpan ClearDelay = TimeSpan.FromSeconds(30);
    private static readonly object Gate = new();
    private static string? _secret;

    public static bool ShouldSuppress(ClipCapture cap)
    {
        lock (Gate) return _secret != null && cap.Kind == "text" && cap.Text == _secret;
    }

    /// <summary>Without an Avalonia clipboard the system one is used through ClipboardMonitor.</summary>
    public static async Task CopyAsync(IClipboard? clipboard, string text)
    {
        lock (Gate) _secret = text;
        if (clipboard != null) await clipboard.SetTextAsync(text);
        else ClipboardMonitor.Current.SetText(text);
        _ = ClearLaterAsync(clipboard, text);
    }

    private static async Task ClearLaterAsync(IClipboard? clipboard, string text)
    {
        await Task.Delay(ClearDelay);
        try
        {
            var now = clipboard != null ? await clipboard.TryGetTextAsync() : ClipboardMonitor.Current.ReadNow()?.Text;
            if (now == text)
            {
                if (clipboard != null) await clipboard.ClearAsync();
                else if (OperatingSystem.IsLinux()) LinuxFileClipboard.Clear();
                else ClipboardMonitor.Current.SetText("");
            }
        }
        catch { }
        // The history watcher may still see the old content once more; keep suppressing it briefly.
        await Task.Delay(TimeSpan.FromSeconds(3));
        lock (Gate) if (_secret == text) _secret = null;
    }
}
