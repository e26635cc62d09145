/*
 * Exposes an SFTP server as a virtual file system provider: backend paths are mapped under a
 * configured remote root, and listed entries get "cloud:<account>:<path>" virtual names. Most
 * operations first get one shared SftpClient through GetClientAsync, which connects under a
 * semaphore and reconnects when the client has dropped, then run the blocking SSH.NET call on the
 * thread pool. BuildClient picks authentication in order: an inline private key, then a password,
 * then identity files found through ~/.ssh/config or the default key names. Host keys are checked
 * against ~/.ssh/known_hosts, so unknown hosts are appended and trusted while a different key of
 * the same type is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace LauncherAvalonia.Vfs;

public sealed class SftpProvider : IFileSystemProvider, IDisposable
{
    private readonly string _accountId;
    private readonly string _host;
    private readonly int    _port;
    private readonly string _username;
    private readonly string _password;
    private readonly string _privateKey;
    private readonly string _passphrase;
    private readonly string _root;

    /// <summary>
    /// Replaced only inside GetClientAsync under _connLock; every caller between reconnects shares
    /// this one instance.
    /// </summary>
    private SftpClient? _client;
    private readonly SemaphoreSlim _connLock = new(1, 1);

    public string Scheme => "sftp";
    public FsCaps Caps => FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete
                        | FsCaps.Mkdir | FsCaps.Rename | FsCaps.Move | FsCaps.RangeRead
                        | FsCaps.Properties;

    public SftpProvider(string accountId, string host, int port,
        string username, string password, string privateKey, string passphrase, string? rootPath)
    {
        _accountId  = accountId;
        _host       = host;
        // A port of zero or below falls back to the standard SSH port 22.
        _port       = port > 0 ? port : 22;
        _username   = username;
        _password   = password;
        _privateKey = privateKey;
        _passphrase = passphrase;
        // Trailing slashes are removed, so "/home/u/" becomes "/home/u"; null, "" and "/" all end
        // up as "/".
        _root       = (rootPath ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(_root)) _root = "/";
    }

    private async Task<SftpClient> GetClientAsync(CancellationToken ct)
    {
        // Only one caller can test or rebuild the connection at a time; later callers wait here
        // and then reuse the client the first one connected.
        await _connLock.WaitAsync(ct);
        try
        {
            if (_client?.IsConnected == true) return _client;
            // A client that is no longer connected is disposed before a fresh one replaces it.
            _client?.Dispose();
            _client = BuildClient();
            // Attached before Connect so the known_hosts check runs during the handshake; a false
            // result makes Connect fail.
            _client.HostKeyReceived += (_, e) => e.CanTrust = IsKnownHostKey(_host, _port, e.HostKeyName, e.HostKey);
            // Connect blocks, so it runs on the thread pool; the token can only keep it from
            // starting.
            await Task.Run(() => _client.Connect(), ct);
            return _client;
        }
        finally { _connLock.Release(); }
    }

    private SftpClient BuildClient()
    {
        if (!string.IsNullOrWhiteSpace(_privateKey))
        {
            // The key text is read as UTF-8 bytes, and the stream is only needed while
            // PrivateKeyFile parses it.
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(_privateKey));
            var keyFile = string.IsNullOrEmpty(_passphrase)
                ? new PrivateKeyFile(ms)
                : new PrivateKeyFile(ms, _passphrase);
            return new SftpClient(_host, _port, _username, keyFile);
        }
        if (!string.IsNullOrEmpty(_password))
            return new SftpClient(_host, _port, _username, _password);

        // No credentials — fall back to SSH default identity files ("system SSH keys"),
        // i.e. ~/.ssh/config IdentityFile entries and the standard ~/.ssh/id_* keys.
        var keys = LoadIdentityKeys(_host, _passphrase);
        // With no usable identity file the client is built with an empty password.
        return keys.Count > 0
            ? new SftpClient(_host, _port, _username, keys.ToArray())
            : new SftpClient(_host, _port, _username, "");
    }

    /// <summary>
    /// Loads identity keys from ~/.ssh/config (IdentityFile for the matching Host) or, when none
    /// are configured, the default ~/.ssh/id_ed25519, id_ecdsa, id_rsa, id_dsa files. Unreadable/encrypted keys
    /// without a usable passphrase are skipped rather than failing the client build.
    /// </summary>
    private static List<PrivateKeyFile> LoadIdentityKeys(string host, string passphrase)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var sshDir = Path.Combine(home, ".ssh");
        var files = new List<PrivateKeyFile>();
        // Without a ~/.ssh directory no keys are returned, and BuildClient takes the
        // empty-password path.
        if (!Directory.Exists(sshDir)) return files;

        var candidates = new List<string>();
        candidates.AddRange(ParseConfigIdentityFiles(Path.Combine(sshDir, "config"), host, home));
        // The default key names are tried only when the config named no IdentityFile for this
        // host, in the order ed25519, ecdsa, rsa, dsa.
        if (candidates.Count == 0)
        {
            foreach (var name in new[] { "id_ed25519", "id_ecdsa", "id_rsa", "id_dsa" })
            {
                var p = Path.Combine(sshDir, name);
                if (File.Exists(p)) candidates.Add(p);
            }
        }

        // A path listed twice, compared without case, is loaded once; config paths that do not
        // exist are skipped just below.
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path)) continue;
            try
            {
                // The single stored passphrase is tried for every key, and any key that fails to
                // load is dropped by the empty catch.
                files.Add(string.IsNullOrEmpty(passphrase)
                    ? new PrivateKeyFile(path)
                    : new PrivateKeyFile(path, passphrase));
            }
            catch { }
        }
        return files;
    }

    /// <summary>
    /// Minimal ~/.ssh/config parser: collects IdentityFile directives inside "Host" blocks
    /// whose patterns match the host.
    /// </summary>
    private static List<string> ParseConfigIdentityFiles(string configPath, string host, string home)
    {
        var result = new List<string>();
        if (!File.Exists(configPath)) return result;
        bool inBlock = false;
        // inBlock carries over from the last Host line; lines with other keywords leave it
        // unchanged.
        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The keyword ends at the first space, tab or '=', so "IdentityFile=~/.ssh/k" gives
            // keyword "IdentityFile" and rest "~/.ssh/k".
            var spaceIdx = line.IndexOfAny(new[] { ' ', '\t', '=' });
            // Lines with no separator, or starting with one, are skipped.
            if (spaceIdx <= 0) continue;
            var keyword = line[..spaceIdx].Trim();
            var rest = line[(spaceIdx + 1)..].Trim();
            if (keyword.Equals("Host", StringComparison.OrdinalIgnoreCase))
                inBlock = rest.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                              .Any(pat => MatchHostPattern(pat, host));
            else if (inBlock && keyword.Equals("IdentityFile", StringComparison.OrdinalIgnoreCase))
                result.Add(ExpandHome(rest.Trim('"'), home));
        }
        return result;
    }

    private static bool MatchHostPattern(string pattern, string host)
    {
        if (pattern == "*") return true;
        // The pattern is escaped and then its * and ? are turned back into wildcards:
        // "*.example.com" becomes "^.*\.example\.com$", which matches "a.Example.com" since case
        // is ignored.
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(host, regex,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private static string ExpandHome(string path, string home)
    {
        if (path == "~") return home;
        // "~/keys/id" becomes the home folder combined with "keys/id"; any other path, including a
        // relative one, comes back unchanged.
        if (path.StartsWith("~/") || path.StartsWith("~\\")) return Path.Combine(home, path[2..]);
        return path;
    }

    /// <summary>
    /// Checks the server's key against ~/.ssh/known_hosts the way OpenSSH's "accept-new" does: a
    /// listed key is trusted, another key of the same type for this host is refused, and a host
    /// with no key of that type yet is added to the file and trusted.
    /// </summary>
    private static bool IsKnownHostKey(string host, int port, string keyType, byte[] key)
    {
        // known_hosts names the host in lower case, bare on port 22 and as "[host]:2222" on any
        // other port.
        var name = port == 22 ? host.ToLowerInvariant() : $"[{host.ToLowerInvariant()}]:{port}";
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
        // A missing file counts as empty, so no entry matches and the key is appended below.
        var text = File.Exists(file) ? File.ReadAllText(file) : "";
        var blob = Convert.ToBase64String(key);
        bool otherKey = false;
        foreach (var line in text.Split('\n'))
        {
            // "hosts keytype base64 [comment]"; marker lines (@cert-authority, @revoked) are not read.
            var f = line.Trim().Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Only well-formed lines with exactly the same key type and a matching host field are
            // compared.
            if (f.Length < 3 || f[0].StartsWith('#') || f[0].StartsWith('@') || f[1] != keyType || !KnownHostsEntryMatches(f[0], name)) continue;
            if (f[2] == blob) return true;
            otherKey = true;
        }
        // The host already has a different key of this type, so it is refused.
        if (otherKey) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A newline is added first when the file lacks a trailing one, so the entry, such as
            // "[h]:2222 ssh-ed25519 AAAA...", starts its own line.
            File.AppendAllText(file, (text.Length > 0 && !text.EndsWith('\n') ? "\n" : "") + $"{name} {keyType} {blob}\n");
        }
        catch { /* like ssh, a known_hosts that cannot be written does not stop the connection */ }
        return true;
    }

    /// <summary>A known_hosts host field: comma-separated patterns, or "|1|salt|hash" (HMAC-SHA1 of the name).</summary>
    private static bool KnownHostsEntryMatches(string hosts, string name)
    {
        var hashed = hosts.Split('|');
        // "|1|salt|hash" splits on '|' into "", "1", salt and hash, which are four parts; the
        // base64 salt keys the HMAC over the name.
        if (hosts.StartsWith("|1|") && hashed.Length == 4)
        {
            try
            {
                using var hmac = new System.Security.Cryptography.HMACSHA1(Convert.FromBase64String(hashed[2]));
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(name))) == hashed[3];
            }
            catch (FormatException) { return false; }
        }
        // Plain host fields are comma-separated patterns, each matched with the same wildcard
        // rules as ssh config.
        return hosts.Split(',').Any(pat => MatchHostPattern(pat, name));
    }

    private string ToRemote(string backendPath)
    {
        // With root "/srv", "/a/b" maps to "/srv/a/b", and "/" or "" maps to "/srv"; with root "/"
        // the trim leaves "", so "/a" stays "/a".
        var rel = backendPath.TrimStart('/');
        return string.IsNullOrEmpty(rel) ? _root : _root.TrimEnd('/') + "/" + rel;
    }

    private string FromRemote(string remote)
    {
        // Undoes ToRemote by removing the root prefix: with root "/srv", "/srv/a/b" becomes
        // "/a/b"; with root "/" nothing is removed.
        var root = _root.TrimEnd('/');
        if (remote.StartsWith(root, StringComparison.Ordinal))
            remote = remote[root.Length..];
        if (!remote.StartsWith('/')) remote = "/" + remote;
        return remote;
    }

    /// <summary>
    /// With account "acc", "/a/b" becomes "cloud:acc:/a/b".
    /// </summary>
    private string MakeVirtual(string backendPath) => "cloud:" + _accountId + ":" + backendPath;

    public async Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var client = await GetClientAsync(ct);
        var remote = ToRemote(path);
        return await Task.Run<IReadOnlyList<VfsEntry>>(() =>
        {
            // The full listing comes back at once; cancellation is then checked per entry, and
            // progress reports a running count.
            var items = client.ListDirectory(remote);
            var results = new List<VfsEntry>();
            int count = 0;
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                if (item.Name is "." or "..") continue;
                var filePath = FromRemote(item.FullName);
                results.Add(new VfsEntry(item.Name, MakeVirtual(filePath),
                    item.IsDirectory, item.Length, item.LastWriteTime, item.IsSymbolicLink));
                progress?.Report(++count);
            }
            return results;
        }, ct);
    }

    public async Task<VfsStat?> StatAsync(string path, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        var remote = ToRemote(path);
        try
        {
            // Any failure here, such as a missing path, gives null; connection errors from
            // GetClientAsync above are not caught.
            var attrs = await Task.Run(() => client.GetAttributes(remote), ct);
            return new VfsStat(attrs.IsDirectory, attrs.Size, attrs.LastWriteTime);
        }
        catch { return null; }
    }

    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        var remote = ToRemote(path);
        return await Task.Run<Stream>(() => client.OpenRead(remote), ct);
    }

    public async Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        var remote = ToRemote(path);
        return await Task.Run<Stream>(() => client.Open(remote, FileMode.Create, FileAccess.Write), ct);
    }

    public async Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct)
    {
        // Copying streams through this client: the source size from StatAsync sets the progress
        // total, or -1 when the stat fails, and data moves in 64 KiB chunks.
        var rs = await OpenReadAsync(src, ct);
        await using (rs)
        {
            var srcStat = await StatAsync(src, ct);
            var ws = await OpenWriteAsync(dst, srcStat?.Size, ct);
            await using (ws)
            {
                var buf = new byte[65536];
                long done = 0;
                long total = srcStat?.Size ?? -1L;
                int n;
                while ((n = await rs.ReadAsync(buf, ct)) > 0)
                {
                    await ws.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    p?.Report(new TransferProg(done, total));
                }
            }
        }
    }

    public async Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        var fromR = ToRemote(src);
        var toR = ToRemote(dst);
        // The rename happens on the server, so progress gets one report of 1 of 1 once it is done.
        await Task.Run(() => client.RenameFile(fromR, toR), ct);
        p?.Report(new TransferProg(1, 1));
    }

    public async Task DeleteAsync(string path, bool recursive, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        var remote = ToRemote(path);
        if (recursive)
        {
            await Task.Run(() => DeleteRecursive(client, remote), ct);
        }
        else
        {
            // This attributes call runs on the caller's thread, unlike the delete that follows.
            var attrs = client.GetAttributes(remote);
            if (attrs.IsDirectory)
                await Task.Run(() => client.DeleteDirectory(remote), ct);
            else
                await Task.Run(() => client.DeleteFile(remote), ct);
        }
    }

    /// <summary>
    /// Depth first: a directory's files and subdirectories are removed before the directory itself.
    /// </summary>
    private static void DeleteRecursive(SftpClient c, string remote)
    {
        foreach (var item in c.ListDirectory(remote))
        {
            if (item.Name is "." or "..") continue;
            if (item.IsDirectory) DeleteRecursive(c, item.FullName);
            else c.DeleteFile(item.FullName);
        }
        c.DeleteDirectory(remote);
    }

    public async Task MkdirAsync(string path, CancellationToken ct)
    {
        var client = await GetClientAsync(ct);
        await Task.Run(() => client.CreateDirectory(ToRemote(path)), ct);
    }

    public async Task RenameAsync(string path, string newName, CancellationToken ct)
    {
        // The new name stays in the same parent: "/a/b.txt" renamed to "c.txt" gives "/a/c.txt";
        // GetDirectoryName may return backslashes, which are turned back into '/'.
        var parent = Path.GetDirectoryName(path.TrimEnd('/'))?.Replace('\\', '/') ?? "/";
        var dest = parent.TrimEnd('/') + "/" + newName;
        await MoveAsync(path, dest, null, ct);
    }

    public Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct)
        => Task.FromResult<byte[]?>(null);

    public void Dispose()
    {
        // Releases the current client, if any, and the connection semaphore.
        _client?.Dispose();
        _connLock.Dispose();
    }
}
