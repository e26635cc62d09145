using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// Any rclone remote (OneDrive, Google Drive, Dropbox, …, as set up with `rclone config`): on
/// first use it starts `rclone serve webdav` on 127.0.0.1 and speaks WebDAV to it; Dispose stops
/// the rclone process.
/// </summary>
public sealed class RcloneProvider : IFileSystemProvider
{
    private readonly string _accountId;
    private readonly string _remote;
    private readonly string? _exe;
    private readonly int _port;
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private Process? _proc;
    private WebDavProvider? _dav;

    public string Scheme => "rclone";

    public FsCaps Caps => FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete | FsCaps.Mkdir |
        FsCaps.Rename | FsCaps.Move | FsCaps.ServerCopy | FsCaps.Properties;

    /// <summary>port 0 picks a free loopback port.</summary>
    public RcloneProvider(string accountId, string remote, string? exe, int port = 0)
    {
        _accountId = accountId;
        // A bare remote name "onedrive" means the remote's root, "onedrive:".
        _remote = remote.Contains(':') ? remote : remote + ":";
        _exe = exe;
        _port = port;
    }

    /// <summary>The rclone executable: the configured path, then releases/ beside the program, then PATH.</summary>
    public static string? TryFindExe(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured) ? configured : null;
        string name = OperatingSystem.IsWindows() ? "rclone.exe" : "rclone";
        string rel = Path.Combine(AppContext.BaseDirectory, "releases", name);
        if (File.Exists(rel)) return rel;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string p = Path.Combine(dir, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    private async Task<WebDavProvider> DavAsync(CancellationToken ct)
    {
        await _startLock.WaitAsync(ct);
        try
        {
            if (_dav != null && _proc is { HasExited: false }) return _dav;
            Stop();
            string exe = TryFindExe(_exe) ?? throw new VfsException("没找到 rclone 可执行文件");
            int port = _port > 0 ? _port : FreePort();
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "serve", "webdav", _remote, "--addr", "127.0.0.1:" + port }) psi.ArgumentList.Add(a);
            _proc = Process.Start(psi) ?? throw new VfsException("rclone 启动失败");
            var err = _proc.StandardError.ReadToEndAsync(CancellationToken.None);
            _ = _proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
            // Waits until the server accepts connections, or rclone exits (a bad remote name, say).
            for (var until = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100, ct))
            {
                if (_proc.HasExited)
                    throw new VfsException("rclone 已退出：" + (await err).Trim());
                try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, port, ct); break; }
                catch (SocketException) when (DateTime.UtcNow < until) { }
            }
            return _dav = new WebDavProvider(_accountId, $"http://127.0.0.1:{port}/", "", null, null);
        }
        finally { _startLock.Release(); }
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress = null, CancellationToken ct = default) =>
        await (await DavAsync(ct)).ListAsync(path, progress, ct);
    public async Task<VfsStat?> StatAsync(string path, CancellationToken ct = default) => await (await DavAsync(ct)).StatAsync(path, ct);
    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct = default) => await (await DavAsync(ct)).OpenReadAsync(path, ct);
    public async Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct = default) => await (await DavAsync(ct)).OpenWriteAsync(path, length, ct);
    public async Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default) => await (await DavAsync(ct)).CopyAsync(src, dst, p, ct);
    public async Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default) => await (await DavAsync(ct)).MoveAsync(src, dst, p, ct);
    public async Task DeleteAsync(string path, bool recursive, CancellationToken ct = default) => await (await DavAsync(ct)).DeleteAsync(path, recursive, ct);
    public async Task MkdirAsync(string path, CancellationToken ct = default) => await (await DavAsync(ct)).MkdirAsync(path, ct);
    public async Task RenameAsync(string path, string newName, CancellationToken ct = default) => await (await DavAsync(ct)).RenameAsync(path, newName, ct);
    public Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);

    private void Stop()
    {
        _dav?.Dispose();
        _dav = null;
        try { if (_proc is { HasExited: false }) { _proc.Kill(true); _proc.WaitForExit(3000); } } catch (InvalidOperationException) { }
        _proc?.Dispose();
        _proc = null;
    }

    public void Dispose() => Stop();
}
