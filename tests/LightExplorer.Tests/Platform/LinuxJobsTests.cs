using System.Diagnostics;
using System.Net.Sockets;
using LauncherAvalonia;
using LauncherAvalonia.Platform;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class LinuxJobsTests
{
    /// <summary>A launcher in the user's applications folder whose Exec links the opened file to a marker.</summary>
    private static string InstallLauncher(string id, string mime, string marker)
    {
        var apps = Path.Combine(Shell.UserHomeDirectory, ".local", "share", "applications");
        Directory.CreateDirectory(apps);
        var file = Path.Combine(apps, id + ".desktop");
        File.WriteAllText(file, $"[Desktop Entry]\nType=Application\nName=LE {id}\nExec=ln -s %f {marker}\nMimeType={mime};\n");
        Kit.Run("xdg-mime", null, "default", id + ".desktop", mime);
        return file;
    }

    [Fact]
    public async Task OpenWithListsDesktopEntriesAndShellStartsTheRightPrograms()
    {
        // xdg-open uses desktop entries only in a graphical session.
        Kit.NeedsX();
        Kit.NeedsTool("xdg-mime");
        Kit.NeedsTool("file");
        using var tmp = new TempDir();
        var doc = Path.Combine(tmp.Path, "note.txt");
        File.WriteAllText(doc, "hello");
        var viaLaunch = Path.Combine(tmp.Path, "launched");
        var desktop = InstallLauncher("le-viewer", "text/plain", viaLaunch);

        var apps = FileAssociations.Current.GetOpenWith(doc);
        var viewer = Assert.Single(apps, a => a.DisplayName == "LE le-viewer");
        Assert.Equal(desktop, viewer.DesktopFile);
        Assert.True(FileAssociations.Current.Launch(viewer, doc));
        Assert.True(await Kit.Until(() => new FileInfo(viaLaunch).LinkTarget == doc));

        // Shell.Open goes through xdg-open to the default application of the type.
        var viaOpen = Path.Combine(tmp.Path, "opened");
        InstallLauncher("le-viewer2", "text/plain", viaOpen);
        Assert.True(Shell.Open(doc));
        Assert.True(await Kit.Until(() => new FileInfo(viaOpen).LinkTarget == doc));

        var viaFolder = Path.Combine(tmp.Path, "folder");
        InstallLauncher("le-files", "inode/directory", viaFolder);
        Assert.True(Shell.OpenFolderInOs(tmp.Path));
        Assert.True(await Kit.Until(() => new FileInfo(viaFolder).LinkTarget == tmp.Path));

        // The user's $TERMINAL: started in the folder, and given the script to run.
        var term = Path.Combine(tmp.Path, "term.sh");
        var log = Path.Combine(tmp.Path, "term.log");
        File.WriteAllText(term, $"#!/bin/sh\npwd >> {log}\n[ \"$1\" = -e ] && shift && \"$@\" </dev/null >> {log}\n");
        File.SetUnixFileMode(term, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var script = Path.Combine(tmp.Path, "hi.sh");
        File.WriteAllText(script, "echo hi-from-script\n");
        var saved = Environment.GetEnvironmentVariable("TERMINAL");
        Environment.SetEnvironmentVariable("TERMINAL", term);
        try
        {
            Assert.True(Shell.OpenTerminal(tmp.Path));
            Assert.True(await Kit.Until(() => File.Exists(log) && File.ReadAllText(log).Contains(tmp.Path)));
            Assert.True(Shell.RunInTerminal(script));
            Assert.True(await Kit.Until(() => File.ReadAllText(log).Contains("hi-from-script")));
        }
        finally { Environment.SetEnvironmentVariable("TERMINAL", saved); }
    }

    [Fact]
    public async Task HardwareMetricsAndVolumeMonitorReportThisMachine()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Linux /proc and /sys");
        var sections = await HardwareInfo.Current.CollectAsync();
        // /proc/cpuinfo pads its keys before the colon ("model name\t: …").
        var cpu = sections.Single(s => s.Title == "CPU").Lines;
        var model = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
        if (model != null) Assert.Equal("  " + model.Split(':', 2)[1].Trim(), cpu[0]);
        Assert.Equal(File.ReadAllText("/proc/cpuinfo").Contains("cpu MHz"), cpu.Any(l => l.StartsWith("  主频: ")));

        var metrics = ResourceMetrics.Current;
        await metrics.SampleAsync();
        await Task.Delay(300);
        var snap = await metrics.SampleAsync();
        Assert.NotNull(snap.CpuPercent);
        Assert.InRange(snap.MemoryPercent!.Value, 0.1, 100);

        // A folder-backed (bind) mount appearing and going away; needs root in CI.
        using var tmp = new TempDir();
        var src = Directory.CreateDirectory(Path.Combine(tmp.Path, "src")).FullName;
        var at = Directory.CreateDirectory(Path.Combine(tmp.Path, "mnt")).FullName;
        var added = new TaskCompletionSource();
        var removed = new TaskCompletionSource();
        var monitor = VolumeChangeMonitor.Current;
        monitor.Changed += (_, e) =>
        {
            if (e.Added.Contains(at)) added.TrySetResult();
            if (e.Removed.Contains(at)) removed.TrySetResult();
        };
        monitor.Start();
        await Task.Delay(500);
        var mount = Process.Start("mount", ["--bind", src, at])!;
        mount.WaitForExit();
        Assert.SkipWhen(mount.ExitCode != 0, "bind mounts need root");
        try { await added.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { Process.Start("umount", [at])!.WaitForExit(); }
        await removed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task NetworkNeighborhoodListsTheSharesOfASambaServer()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "smbclient");
        Kit.NeedsTool("smbclient");
        Assert.SkipWhen(!File.Exists("/usr/sbin/smbd"), "samba is not installed (.ci/run installs it)");
        using var tmp = new TempDir();
        var d = tmp.Path;
        foreach (var sub in new[] { "share", "lock", "state", "cache", "private", "pid", "rpc" }) Directory.CreateDirectory(Path.Combine(d, sub));
        // Guests are served as "nobody", who must reach the share.
        File.SetUnixFileMode(d, (UnixFileMode)0b111_101_101);
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        File.WriteAllText(Path.Combine(d, "smb.conf"), $"""
            [global]
            workgroup = LETEST
            interfaces = 127.0.0.1
            bind interfaces only = yes
            smb ports = {port}
            disable netbios = yes
            map to guest = Bad User
            lock directory = {d}/lock
            state directory = {d}/state
            cache directory = {d}/cache
            private dir = {d}/private
            pid directory = {d}/pid
            ncalrpc dir = {d}/rpc
            log file = {d}/log.%m
            load printers = no
            printcap name = /dev/null
            disable spoolss = yes
            [public]
            path = {d}/share
            comment = LE test share
            guest ok = yes
            read only = yes
            [hidden$]
            path = {d}/share
            """);
        using var smbd = Process.Start("/usr/sbin/smbd", ["-F", "--no-process-group", "-s", Path.Combine(d, "smb.conf")])!;
        try
        {
            Assert.True(await Kit.Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }));
            var shares = await NetworkNeighborhood.Current.ListSharesAsync("127.0.0.1:" + port, CancellationToken.None);
            var share = Assert.Single(shares);
            Assert.Equal(("public", "public", "LE test share", "127.0.0.1:" + port), (share.Name, share.Share, share.Detail, share.Server));
            File.WriteAllText(Path.Combine(d, "share", "readme.txt"), "hello smb");
            await ConnectThroughGvfs(share);

            // Nothing listens on the port any more: the error names the failure.
            smbd.Kill(entireProcessTree: true);
            smbd.WaitForExit();
            await Assert.ThrowsAsync<IOException>(() => NetworkNeighborhood.Current.ListSharesAsync("127.0.0.1:" + port, CancellationToken.None));
        }
        finally
        {
            if (!smbd.HasExited) smbd.Kill(entireProcessTree: true);
            // samba-dcerpcd detaches from smbd; it is ended by the id in its pid file.
            var pidFile = Path.Combine(d, "pid", "samba-dcerpcd.pid");
            if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid))
                try { Process.GetProcessById(pid).Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Connecting mounts the share through gvfs (started on demand on a private bus) and gives the
    /// folder through which it is browsed.
    /// </summary>
    private static async Task ConnectThroughGvfs(NetworkPlace share)
    {
        Assert.SkipWhen(!File.Exists("/dev/fuse"), "this machine has no /dev/fuse, through which gvfs shows the mounted share");
        using var runtime = new TempDir();
        File.SetUnixFileMode(runtime.Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var saved = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime.Path);
        try
        {
            using var bus = new PrivateBus();
            var path = await NetworkNeighborhood.Current.ConnectShareAsync(share.Server, share.Share!, CancellationToken.None);
            try { Assert.Equal("hello smb", File.ReadAllText(Path.Combine(path, "readme.txt"))); }
            finally { Kit.Run("fusermount", null, "-u", Path.Combine(runtime.Path, "gvfs")); }
            await Assert.ThrowsAsync<IOException>(() => NetworkNeighborhood.Current.ConnectShareAsync(share.Server, "nosuch", CancellationToken.None));
        }
        finally { Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", saved); }
    }
}
