using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LauncherAvalonia.Vfs;

/// <summary>
/// A WebDAV account over HttpClient: plain WebDAV, 坚果云 (…/dav/), Nextcloud
/// (…/remote.php/dav/files/&lt;user&gt;/) and ownCloud (…/remote.php/webdav/) are all a base URL
/// plus an optional sub folder (rootPath). Backend paths are "/"-rooted under that folder.
/// </summary>
public sealed class WebDavProvider : IFileSystemProvider
{
    private static readonly XNamespace D = "DAV:";
    private readonly string _accountId;
    private readonly Uri _base;
    private readonly HttpClient _http;

    public string Scheme => "webdav";

    public FsCaps Caps => FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete | FsCaps.Mkdir |
        FsCaps.Rename | FsCaps.Move | FsCaps.ServerCopy | FsCaps.RangeRead | FsCaps.Properties;

    public WebDavProvider(string accountId, string url, string user, string? password, string? rootPath)
    {
        _accountId = accountId;
        string root = string.Join('/', (rootPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        var u = new Uri(url.Trim().TrimEnd('/') + "/");
        _base = root.Length == 0 ? u : new Uri(u, root + "/");
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
    }

    private Uri UriOf(string path, bool dir = false)
    {
        string rel = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        if (dir && rel.Length > 0) rel += "/";
        return new Uri(_base, rel);
    }

    private string MakeVirtual(string backendPath) => "cloud:" + _accountId + ":" + backendPath;

    private async Task<HttpResponseMessage> SendAsync(string method, string path, CancellationToken ct,
        Action<HttpRequestMessage>? setup = null, bool dir = false, bool allowNotFound = false,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), UriOf(path, dir));
        setup?.Invoke(req);
        var resp = await _http.SendAsync(req, completion, ct);
        if (resp.IsSuccessStatusCode || (allowNotFound && resp.StatusCode == HttpStatusCode.NotFound)) return resp;
        resp.Dispose();
        throw resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new VfsException($"WebDAV 拒绝访问（{(int)resp.StatusCode}）：请检查账号和密码"),
            HttpStatusCode.NotFound => new VfsException("WebDAV 找不到：" + path),
            _ => new VfsException($"WebDAV {method} {path} 失败：{(int)resp.StatusCode} {resp.ReasonPhrase}"),
        };
    }

    private async Task<List<(string Path, VfsStat Stat)>> PropfindAsync(string path, string depth, CancellationToken ct)
    {
        var list = new List<(string, VfsStat)>();
        using var resp = await SendAsync("PROPFIND", path, ct, r =>
        {
            r.Headers.Add("Depth", depth);
            r.Content = new StringContent("<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/><d:getetag/></d:prop></d:propfind>",
                Encoding.UTF8, "application/xml");
        }, dir: depth == "1", allowNotFound: depth == "0");
        if (resp.StatusCode == HttpStatusCode.NotFound) return list;
        var doc = XDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        string basePath = Uri.UnescapeDataString(_base.AbsolutePath);
        foreach (var r in doc.Descendants(D + "response"))
        {
            string href = (string?)r.Element(D + "href") ?? "";
            // A href may be a full URL or an absolute path; either way it is made relative to the account's base.
            string abs = Uri.UnescapeDataString(Uri.TryCreate(href, UriKind.Absolute, out var hu) && hu.Scheme.StartsWith("http") ? hu.AbsolutePath : href);
            string rel = abs.StartsWith(basePath, StringComparison.Ordinal) ? abs[basePath.Length..] : abs;
            var prop = r.Descendants(D + "prop").FirstOrDefault();
            bool isDir = prop?.Element(D + "resourcetype")?.Element(D + "collection") != null;
            long.TryParse((string?)prop?.Element(D + "getcontentlength"), out long size);
            DateTime mod = DateTimeOffset.TryParse((string?)prop?.Element(D + "getlastmodified"), out var dto) ? dto.LocalDateTime : DateTime.MinValue;
            string? etag = ((string?)prop?.Element(D + "getetag"))?.Trim('"');
            list.Add(("/" + rel.Trim('/'), new VfsStat(isDir, isDir ? 0 : size, mod, etag)));
        }
        return list;
    }

    public async Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        string self = "/" + path.Trim('/');
        var result = new List<VfsEntry>();
        foreach (var (p, st) in await PropfindAsync(path, "1", ct))
        {
            if (p == self) continue;   // the listed folder itself
            result.Add(new VfsEntry(p[(p.LastIndexOf('/') + 1)..], MakeVirtual(p), st.IsDir, st.Size, st.Modified, false, st.ETag));
            progress?.Report(result.Count);
        }
        return result;
    }

    public async Task<VfsStat?> StatAsync(string path, CancellationToken ct = default) =>
        (await PropfindAsync(path, "0", ct)).Select(x => x.Stat).FirstOrDefault();

    public async Task<Stream> OpenReadAsync(string path, CancellationToken ct = default)
    {
        var resp = await SendAsync("GET", path, ct, completion: HttpCompletionOption.ResponseHeadersRead);
        return await resp.Content.ReadAsStreamAsync(ct);
    }

    public Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct = default) =>
        Task.FromResult<Stream>(new PutStream(this, path));

    private string Destination(string dst) => UriOf(dst).AbsoluteUri;

    public async Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default)
    {
        using var _ = await SendAsync("COPY", src, ct, r => { r.Headers.Add("Destination", Destination(dst)); r.Headers.Add("Overwrite", "T"); });
        p?.Report(new TransferProg(1, 1));
    }

    public async Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default)
    {
        using var _ = await SendAsync("MOVE", src, ct, r => { r.Headers.Add("Destination", Destination(dst)); r.Headers.Add("Overwrite", "T"); });
        p?.Report(new TransferProg(1, 1));
    }

    // A WebDAV DELETE always takes a collection's members with it.
    public async Task DeleteAsync(string path, bool recursive, CancellationToken ct = default)
    {
        using var _ = await SendAsync("DELETE", path, ct);
    }

    public async Task MkdirAsync(string path, CancellationToken ct = default)
    {
        using var _ = await SendAsync("MKCOL", path, ct, dir: true);
    }

    public Task RenameAsync(string path, string newName, CancellationToken ct = default)
    {
        string parent = path.TrimEnd('/');
        parent = parent[..Math.Max(0, parent.LastIndexOf('/'))];
        return MoveAsync(path, parent + "/" + newName, null, ct);
    }

    public Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);

    public void Dispose() => _http.Dispose();

    /// <summary>Collects the written bytes in a temporary file and PUTs them when disposed.</summary>
    private sealed class PutStream : FileStream
    {
        private readonly WebDavProvider _owner;
        private readonly string _path;
        private bool _sent;

        public PutStream(WebDavProvider owner, string path)
            : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous)
        { _owner = owner; _path = path; }

        public override async ValueTask DisposeAsync()
        {
            try
            {
                if (_sent) return;
                _sent = true;
                Position = 0;
                using var _ = await _owner.SendAsync("PUT", _path, CancellationToken.None, r => r.Content = new StreamContent(new NonClosing(this)));
            }
            finally { await base.DisposeAsync(); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_sent) DisposeAsync().AsTask().GetAwaiter().GetResult();
            else base.Dispose(disposing);
        }
    }

    /// <summary>Lets StreamContent read the temporary file without closing it.</summary>
    private sealed class NonClosing(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => inner.ReadAsync(buffer, ct);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
