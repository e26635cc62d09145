namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// SMB network places off Windows through Samba's command-line tools: servers announced over
/// mDNS (avahi-browse) or the NetBIOS browse list (smbtree), shares through smbclient -L, and
/// connecting through gio/gvfs, whose mount is then browsed as a local folder. A server may be
/// given as host:port.
/// </summary>
internal sealed class SmbClientNetworkNeighborhood : INetworkNeighborhood
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public async Task<IReadOnlyList<NetworkPlace>> DiscoverServersAsync(CancellationToken ct)
    {
        var found = new Dictionary<string, NetworkPlace>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Parsable resolved records: =;iface;proto;name;type;domain;host;address;port;txt
            var r = await NetworkProcess.RunAsync("avahi-browse", ["-t", "-r", "-p", "-k", "_smb._tcp"], Timeout, ct).ConfigureAwait(false);
            foreach (var line in r.Output.Split('\n'))
            {
                var f = line.Split(';');
                if (f.Length > 7 && f[0] == "=")
                    found.TryAdd(f[6], new NetworkPlace(f[3].Replace("\\032", " "), f[6], null, f[7]));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        try
        {
            // smbtree -S prints one "\\SERVER<tab>comment" line per server of the browse list.
            var r = await NetworkProcess.RunAsync("smbtree", ["-N", "-S"], Timeout, ct).ConfigureAwait(false);
            foreach (var line in r.Output.Split('\n'))
            {
                var t = line.Trim();
                if (!t.StartsWith(@"\\")) continue;
                var parts = t[2..].Split(['\t', ' '], 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) found.TryAdd(parts[0], new NetworkPlace(parts[0], parts[0], null, parts.Length > 1 ? parts[1].Trim() : null));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return found.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<NetworkPlace>> ListSharesAsync(string server, CancellationToken ct)
    {
        var (host, port) = SplitPort(server);
        var args = new List<string> { "-g", "-N", "-L", "//" + host };
        if (port != null) { args.Add("-p"); args.Add(port); }
        ProcessResult r;
        try { r = await NetworkProcess.RunAsync("smbclient", args, Timeout, ct).ConfigureAwait(false); }
        catch (System.ComponentModel.Win32Exception) { throw new IOException("需要 smbclient（Samba 客户端）才能列出共享。"); }
        // -g prints "Disk|name|comment" lines; hidden ($) shares and printers are left out.
        var shares = r.Output.Split('\n')
            .Select(l => l.Trim().Split('|'))
            .Where(f => f.Length >= 2 && f[0] == "Disk" && !f[1].EndsWith('$'))
            .Select(f => new NetworkPlace(f[1], server, f[1], f.Length > 2 && f[2].Length > 0 ? f[2] : null))
            .ToList();
        if (shares.Count == 0 && r.ExitCode != 0)
            throw new IOException(NetworkProcess.FirstUsefulLine(r.Error, r.Output, "无法列出 " + server + " 的共享。"));
        return shares;
    }

    public async Task<string> ConnectShareAsync(string server, string share, CancellationToken ct)
    {
        var (host, port) = SplitPort(server);
        var uri = "smb://" + server + "/" + Uri.EscapeDataString(share);
        // -a: a guest share needs no questions; gio has no terminal here to ask for a password.
        var r = await NetworkProcess.RunAsync("gio", ["mount", "-a", uri], TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        // gvfs exposes the mount under $XDG_RUNTIME_DIR/gvfs (or ~/.gvfs with older setups) as a
        // folder named like "smb-share:port=1445,server=nas,share=public" (keys in any order).
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        foreach (var root in new[] { runtime != null ? Path.Combine(runtime, "gvfs") : null, Path.Combine(Shell.UserHomeDirectory, ".gvfs") })
        {
            if (root == null || !Directory.Exists(root)) continue;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(dir);
                if (!name.StartsWith("smb-share:")) continue;
                var keys = name[10..].Split(',').Select(kv => kv.Split('=', 2)).Where(kv => kv.Length == 2)
                    .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]), StringComparer.OrdinalIgnoreCase);
                if (keys.GetValueOrDefault("server", "").Equals(host, StringComparison.OrdinalIgnoreCase)
                    && keys.GetValueOrDefault("share", "").Equals(share, StringComparison.OrdinalIgnoreCase)
                    && keys.GetValueOrDefault("port") == port)
                    return dir;
            }
        }
        // GLib warnings about volume monitors come before gio's own message.
        var error = string.Join("\n", r.Error.Split('\n').Where(l => !l.Contains("-WARNING **")));
        throw new IOException(NetworkProcess.FirstUsefulLine(error, r.Output, "无法连接 " + uri + "（需要 gvfs 的 SMB 支持）。"));
    }

    private static (string Host, string? Port) SplitPort(string server)
    {
        int i = server.LastIndexOf(':');
        return i > 0 && server.IndexOf(':') == i && int.TryParse(server.AsSpan(i + 1), out _)
            ? (server[..i], server[(i + 1)..]) : (server, null);
    }
}
