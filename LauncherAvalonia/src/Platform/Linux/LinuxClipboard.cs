using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// The system clipboard through the desktop's command-line tools: xclip on X11, wl-copy/wl-paste
/// on Wayland. A null type means plain text.
/// </summary>
internal static class ClipTool
{
    private static bool Wayland => LinuxSession.IsWayland && OnPath("wl-copy");

    public static bool Available => Wayland || (LinuxSession.HasX11 && OnPath("xclip"));

    private static bool OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(d => File.Exists(Path.Combine(d, exe)));

    public static IReadOnlyList<string> Targets()
    {
        var raw = Wayland ? Run("wl-paste", ["-l"]) : Run("xclip", ["-selection", "clipboard", "-o", "-t", "TARGETS"]);
        return raw == null ? [] : Encoding.UTF8.GetString(raw).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static byte[]? Read(string? type) => Wayland
        ? Run("wl-paste", type == null ? ["-n", "-t", "text"] : ["-n", "-t", type])
        : Run("xclip", type == null ? ["-selection", "clipboard", "-o"] : ["-selection", "clipboard", "-o", "-t", type]);

    /// <summary>
    /// The tool stays in the background serving the data until another program takes the
    /// clipboard; its output goes to /dev/null so it holds no pipe of ours.
    /// </summary>
    public static bool Write(string? type, byte[] data)
    {
        var cmd = Wayland ? "exec wl-copy" + (type == null ? "" : " -t \"$1\"")
                          : "exec xclip -selection clipboard -i" + (type == null ? "" : " -t \"$1\"");
        try
        {
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true };
            foreach (var a in new[] { "-c", cmd + " >/dev/null 2>&1", "sh", type ?? "" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return false;
            p.StandardInput.BaseStream.Write(data);
            p.StandardInput.Close();
            if (!p.WaitForExit(3000) || p.ExitCode != 0) return false;
            // The tool takes the clipboard in its background child, after the parent exits: wait
            // (up to 1 s) until the new data is served, so a read right after sees it.
            for (int i = 0; i < 40 && !(Read(type) ?? []).AsSpan().SequenceEqual(data); i++) Thread.Sleep(25);
            return true;
        }
        catch { return false; }
    }

    public static bool Clear() => Wayland ? Run("wl-copy", ["--clear"]) != null : Write(null, []);

    /// <summary>Stdout of a finished, successful run; null on a failure or after 3 s.</summary>
    private static byte[]? Run(string exe, string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return null;
            var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(3000)) { try { p.Kill(); } catch { } return null; }
            copy.Wait(1000);
            return p.ExitCode == 0 ? ms.ToArray() : null;
        }
        catch { return null; }
    }

    internal static List<string> ParseUris(IEnumerable<string> lines)
    {
        var list = new List<string>();
        foreach (var l in lines)
        {
            var s = l.Trim();
            if (s.Length == 0 || s.StartsWith('#')) continue;
            if (Uri.TryCreate(s, UriKind.Absolute, out var u) && u.IsFile) list.Add(u.LocalPath);
        }
        return list;
    }
}

/// <summary>
/// Files copied or cut to the system clipboard in the form file managers use:
/// x-special/gnome-copied-files ("copy"/"cut" then one URI a line), read back also from text/uri-list.
/// </summary>
public static class LinuxFileClipboard
{
    private const string Gnome = "x-special/gnome-copied-files";
    private const string UriList = "text/uri-list";

    public static bool Available => ClipTool.Available;

    public static bool SetFiles(List<string> paths, bool cut)
    {
        if (paths.Count == 0) return false;
        var payload = new X11DragSource(paths, cut).BuildGnome();
        return ClipTool.Write(Gnome, Encoding.UTF8.GetBytes(payload));
    }

    public static bool TryGetFiles(out List<string> files, out bool cut)
    {
        files = [];
        cut = false;
        if (!Available) return false;
        var targets = ClipTool.Targets();
        if (targets.Contains(Gnome) && ClipTool.Read(Gnome) is { } g)
        {
            var lines = Encoding.UTF8.GetString(g).Split('\n');
            cut = lines[0].Trim() == "cut";
            files = ClipTool.ParseUris(lines.Skip(1));
        }
        else if (targets.Contains(UriList) && ClipTool.Read(UriList) is { } u)
            files = ClipTool.ParseUris(Encoding.UTF8.GetString(u).Split('\n'));
        return files.Count > 0;
    }

    public static void Clear() => ClipTool.Clear();
}

/// <summary>
/// Watches the clipboard by polling it once a second (no change notification reaches a
/// command-line tool) and reports each new content as files, image or text.
/// </summary>
internal sealed class LinuxClipboardMonitor : IClipboardMonitor
{
    // One per run: a loop told to stop ends on its own, and a Start right after a Stop runs a new one.
    private CancellationTokenSource? _run;
    private string? _last;

    public bool Supported => ClipTool.Available;

    public event Action<ClipCapture>? Captured;

    public void Start()
    {
        if (_run is not null || !Supported) return;
        var run = _run = new CancellationTokenSource();
        new Thread(() => Loop(run.Token)) { IsBackground = true, Name = "ClipboardWatcherLinux" }.Start();
    }

    public void Stop() { _run?.Cancel(); _run = null; }

    private void Loop(CancellationToken stop)
    {
        // What is already on the clipboard at Start is the baseline, not a new copy; it is read
        // here so Start does not run the clipboard tool on the UI thread.
        try { _last = Signature(ReadNow()); } catch { }
        while (!stop.IsCancellationRequested)
        {
            Thread.Sleep(1000);
            try
            {
                var cap = ReadNow();
                var sig = Signature(cap);
                if (sig == _last) continue;
                _last = sig;
                if (cap is not null) Captured?.Invoke(cap);
            }
            catch { }
        }
    }

    private static string? Signature(ClipCapture? c) => c == null ? null
        : c.Kind + "|" + (c.ImagePng != null ? Convert.ToHexString(SHA1.HashData(c.ImagePng)) : c.Text);

    public ClipCapture? ReadNow()
    {
        if (!Supported) return null;
        var targets = ClipTool.Targets();
        if (targets.Count == 0) return null;
        if (LinuxFileClipboard.TryGetFiles(out var files, out _))
        {
            var arr = files.ToArray();
            return new ClipCapture { Kind = "files", Files = arr, Text = string.Join("\n", arr) };
        }
        if (targets.Contains("image/png") && ClipTool.Read("image/png") is { Length: > 0 } png)
            return new ClipCapture { Kind = "image", ImagePng = png };
        var text = ClipTool.Read(null);
        return text is { Length: > 0 } ? new ClipCapture { Kind = "text", Text = Encoding.UTF8.GetString(text) } : null;
    }

    public bool HasContent() => Supported && ClipTool.Targets().Count > 0;

    public void SetText(string text) => ClipTool.Write(null, Encoding.UTF8.GetBytes(text ?? ""));

    public void SetFiles(string[] paths) => LinuxFileClipboard.SetFiles(paths.ToList(), false);

    public void SetImage(byte[] png) => ClipTool.Write("image/png", png);
}
