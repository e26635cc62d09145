using System.Diagnostics;

namespace LightExplorer.Tests.Platform;

/// <summary>Tests that read or change DISPLAY and the X clipboard run one at a time.</summary>
[CollectionDefinition("display", DisableParallelization = true)]
public sealed class DisplayCollection;

static class Kit
{
    public static void NeedsX() =>
        Assert.SkipWhen(!OperatingSystem.IsLinux() || Environment.GetEnvironmentVariable("DISPLAY") is null,
            "needs an X display (.ci/run runs the tests under xvfb-run)");

    public static void NeedsTool(string exe) =>
        Assert.SkipWhen(LauncherAvalonia.Shell.Which(exe) is null, exe + " is not installed (.ci/run installs it)");

    /// <summary>Runs a program, feeding stdin when given; returns its stdout.</summary>
    public static string Run(string exe, string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardInput = stdin != null, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(10_000);
        return output;
    }

    /// <summary>Puts data on the X clipboard the way another program does (xclip in the background, output detached).</summary>
    public static void XclipSet(string type, string file) =>
        Run("/bin/sh", null, "-c", "xclip -selection clipboard -t \"$1\" -i \"$2\" >/dev/null 2>&1", "sh", type, file);

    public static async Task<bool> Until(Func<bool> cond, int ms = 8000)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; await Task.Delay(100))
            if (cond()) return true;
        return cond();
    }

    public static void NeedsPythonDbus() =>
        Assert.SkipWhen(!File.Exists("/usr/bin/dbus-daemon") || Run("/usr/bin/python3", null, "-c", "import dbus, gi; print('ok')").Trim() != "ok",
            "dbus-daemon, python3-dbus or python3-gi missing (.ci/run installs them)");
}

/// <summary>
/// A private D-Bus session bus (DBUS_SESSION_BUS_ADDRESS points at it until disposed), with a
/// Python service on it when given; ReadLine returns what the service prints. Services that the
/// bus starts on demand end with it.
/// </summary>
sealed class PrivateBus : IDisposable
{
    private readonly Process _bus;
    private readonly Process? _service;
    private readonly string? _saved = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");

    public PrivateBus(string? python = null)
    {
        _bus = Process.Start(new ProcessStartInfo("dbus-daemon", ["--session", "--nofork", "--print-address=1"]) { RedirectStandardOutput = true })!;
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", _bus.StandardOutput.ReadLine()!.Trim());
        if (python != null)
            _service = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-c", python]) { RedirectStandardOutput = true })!;
    }

    public Task<string?> ReadLine() => _service!.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", _saved);
        foreach (var p in new[] { _service, _bus })
        {
            try { if (p is { HasExited: false }) p.Kill(entireProcessTree: true); } catch { }
            p?.Dispose();
        }
    }
}
