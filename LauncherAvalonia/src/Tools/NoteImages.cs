/*
 * Keeps a content-addressed image library for notes, along with a table of NoteImage rows in
 * NotesStore.Data. PutAsync checks and hashes the bytes, stores them under a two-level hash path
 * in a per-library folder on a local or cloud provider, and records a row. ReadAsync reads a file
 * back and verifies it against the hash. Reconcile recomputes which active notes and note
 * histories mention each image URL and stamps when an image became unreferenced; CollectAsync
 * deletes owned images once they have stayed unreferenced for the retention period. Transfers
 * serialises uploads and collection, and SyncRoot guards changes to the shared table.
 */
using System.Net;
using System.Security.Cryptography;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia.Tools;

/// <summary>
/// One row of the image table. Url is the text searched for in note bodies, Path is the storage
/// location, and only rows whose Owner matches the library's ImageOwner can be collected.
/// </summary>
public sealed class NoteImage
{
    public string Url { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Path { get; set; } = "";
    public string Mime { get; set; } = "";
    public string Owner { get; set; } = "";
    public List<string> NoteIds { get; set; } = [];
    public List<string> HistoryNoteIds { get; set; } = [];
    /// <summary>
    /// Counts distinct note ids across current bodies and history, so a note that uses the image in
    /// both counts once. For example, NoteIds [a,b] and HistoryNoteIds [b,c] give 3.
    /// </summary>
    public int ReferenceCount => NoteIds.Union(HistoryNoteIds).Count();
    public DateTime? UnreferencedSinceUtc { get; set; }
    public bool Deleted { get; set; }
    /// <summary>
    /// Deleting is runtime state and is not serialized. CollectAsync sets it while removing a file,
    /// and Reconcile refuses any reference to such a row.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Deleting { get; set; }
    /// <summary>
    /// Copies only the identity fields, without reference lists or state. note.Images holds these
    /// copies.
    /// </summary>
    public NoteImage Descriptor() => new() { Url = Url, Hash = Hash, Path = Path, Mime = Mime, Owner = Owner };
}

public static class NoteImages
{
    public const int MaxBytes = 20 * 1024 * 1024;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(15);
    public static readonly object SyncRoot = new();
    /// <summary>
    /// A single-slot semaphore, so only one PutAsync or CollectAsync runs at a time and an upload
    /// cannot interleave with a deletion.
    /// </summary>
    static readonly SemaphoreSlim Transfers = new(1);
    public static string DefaultDirectory => Path.Combine(DataDirectoryService.Root, "note-images");

    /// <summary>
    /// First adds any descriptor carried by a note but missing from data.Images, matched by Url, so
    /// images known only through notes are tracked. It then recomputes references for every row.
    /// </summary>
    public static void Reconcile(NotesData data, DateTime now)
    {
        if (data.Images == null || string.IsNullOrWhiteSpace(data.ImageOwner))
            throw new InvalidDataException("图片引用表或图片库标识损坏，已停止保存和清理。");
        foreach (var descriptor in data.Notes.SelectMany(n => n.Images ?? []).ToArray())
            if (!data.Images.Any(i => i.Url == descriptor.Url)) data.Images.Add(descriptor.Descriptor());
        foreach (var image in data.Images)
        {
            Validate(image);
            // Notes with DeletedAtUtc set are ignored, so images used only by deleted notes become
            // unreferenced.
            var active = data.Notes.Where(n => n.DeletedAtUtc == null).ToArray();
            var notes = active.Where(n => References(n.Body, n.BodyFormat, image.Url)).Select(n => n.Id).Distinct().ToList();
            var history = active.Where(n => n.History.Any(h => References(h.Body, h.BodyFormat, image.Url))).Select(n => n.Id).Distinct().ToList();
            // A row that is deleted or being deleted but referenced again stops the save, because
            // its file may already be gone.
            if ((image.Deleting || image.Deleted) && notes.Union(history).Any()) throw new IOException("笔记引用的图片已清理或正在清理，请重新插入图片：" + image.Hash);
            image.NoteIds = notes; image.HistoryNoteIds = history;
            // An existing timestamp is kept, so the retention clock isn't restarted on each
            // reconcile. For example, an image unreferenced since day 1 and still unreferenced on
            // day 10 keeps day 1. Any reference clears the timestamp.
            image.UnreferencedSinceUtc = image.ReferenceCount > 0 ? null : image.UnreferencedSinceUtc ?? now;
        }
        // Each note's Images list is rebuilt from the table, including images that only its
        // history uses.
        foreach (var note in data.Notes)
            note.Images = data.Images.Where(i => i.NoteIds.Contains(note.Id) || i.HistoryNoteIds.Contains(note.Id)).Select(i => i.Descriptor()).ToList();
    }
    /// <summary>
    /// Only markdown bodies can reference images. The HTML-decoded body is also searched, so a URL
    /// written with entities such as &amp;amp; still matches.
    /// </summary>
    static bool References(string body, string format, string url) => format == "markdown" && url.Length > 0 && (body.Contains(url, StringComparison.Ordinal) || WebUtility.HtmlDecode(body).Contains(url, StringComparison.Ordinal));
    static void Validate(NoteImage image)
    {
        // A SHA-256 hex string has exactly 64 characters.
        if (image.Hash.Length != 64 || image.Hash.Any(c => !char.IsAsciiHexDigit(c)))
            throw new InvalidDataException("图片引用表的哈希不正确。");
        var ext = image.Mime switch { "image/png" => "png", "image/jpeg" => "jpg", "image/gif" => "gif", "image/webp" => "webp", _ => throw new InvalidDataException("图片引用表的格式不正确。") };
        // For hash 'ab12…' and PNG, the expected tail is '/ab/12/ab12….png'. Both Path and the
        // unescaped Url must end with it, after backslashes are normalised.
        var suffix = $"/{image.Hash[..2]}/{image.Hash[2..4]}/{image.Hash}.{ext}";
        if (!image.Path.Replace('\\', '/').EndsWith(suffix, StringComparison.Ordinal) || !Uri.UnescapeDataString(image.Url).Replace('\\', '/').EndsWith(suffix, StringComparison.Ordinal))
            throw new InvalidDataException("图片引用表的路径不符合两级哈希目录约定，已停止清理。");
    }
    /// <summary>
    /// Reads in 64 KiB chunks and throws once the total would pass MaxBytes, so an oversized stream
    /// is rejected without being buffered whole.
    /// </summary>
    public static async Task<byte[]> ReadBoundedAsync(Stream stream, CancellationToken ct)
    {
        using var result = new MemoryStream();
        var buffer = new byte[64 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            if (result.Length + read > MaxBytes) throw new InvalidDataException("图片不能超过 20 MiB。");
            await result.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        return result.ToArray();
    }
    /// <summary>
    /// The format comes from the leading bytes, not from a file name: the PNG signature, the JPEG
    /// start marker, GIF87a/GIF89a, or RIFF with WEBP at offset 8.
    /// </summary>
    public static (string ext, string mime) Identify(byte[] bytes)
    {
        if (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return ("png", "image/png");
        if (bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff) return ("jpg", "image/jpeg");
        if (bytes.Length >= 6 && System.Text.Encoding.ASCII.GetString(bytes, 0, 6) is "GIF87a" or "GIF89a") return ("gif", "image/gif");
        if (bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP") return ("webp", "image/webp");
        throw new InvalidDataException("请选择 PNG、JPEG、GIF 或 WebP 图片，文件内容与图片格式不符。");
    }
    public static async Task<NoteImage> PutAsync(byte[] bytes, string? directory, CancellationToken ct = default)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("图片不能超过 20 MiB。");
        var (ext, mime) = Identify(bytes);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var relative = $"{hash[..2]}/{hash[2..4]}/{hash}.{ext}";
        var root = string.IsNullOrWhiteSpace(directory) ? DefaultDirectory : directory;
        // 图片存到该库专属子目录 library-<ImageOwner>/,而不是根目录扁平一起放;
        // 读取/清理直接以 image.Path 为准(带该段)。
        var libraryFolder = "library-" + NotesStore.Data.ImageOwner;
        root = MountRegistry.IsCloud(root)
            ? root.TrimEnd('/') + "/" + libraryFolder
            : Path.Combine(root, libraryFolder);
        // Cloud roots are joined with '/' as strings. Local roots are made absolute and use the OS
        // separator.
        var filePath = MountRegistry.IsCloud(root) ? root.TrimEnd('/') + "/" + relative : Path.Combine(Path.GetFullPath(root), relative.Replace('/', Path.DirectorySeparatorChar));
        // Cloud URLs escape the account id and each path segment. Local URLs are file URIs with
        // parentheses and brackets also percent-encoded, so the URL holds none of markdown's link
        // delimiters.
        var url = MountRegistry.ParseCloud(filePath, out var accountId, out var tail)
            ? $"cloud://{Uri.EscapeDataString(accountId)}" + string.Join('/', tail.Split('/').Select(Uri.EscapeDataString))
            : new Uri(filePath).AbsoluteUri.Replace("(", "%28").Replace(")", "%29").Replace("[", "%5B").Replace("]", "%5D");
        await Transfers.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (provider, backend) = Resolve(filePath);
            var image = new NoteImage { Hash = hash, Path = filePath, Url = url, Mime = mime, Owner = NotesStore.Data.ImageOwner, UnreferencedSinceUtc = DateTime.UtcNow };
            // An existing file at the hash path is reused only if its bytes match exactly;
            // otherwise nothing is written.
            if (await provider.StatAsync(backend, ct).ConfigureAwait(false) is not null)
            {
                image.Owner = ""; // 复制的第三方图片不受本地库回收。
                if (!(await ReadAsync(image, ct).ConfigureAwait(false)).SequenceEqual(bytes)) throw new IOException("图片库中同名文件内容不一致，已停止写入。");
            }
            else
            {
                await EnsureDirectoryAsync(provider, backend, ct).ConfigureAwait(false);
                // The upload goes to a unique temporary name and is moved into place only if the
                // target still doesn't exist, so an existing file is never overwritten.
                var temporary = backend + ".upload-" + Guid.NewGuid().ToString("N");
                await using (var output = await provider.OpenWriteAsync(temporary, bytes.LongLength, ct).ConfigureAwait(false))
                    await output.WriteAsync(bytes, ct).ConfigureAwait(false);
                if (await provider.StatAsync(backend, ct).ConfigureAwait(false) is not null) throw new IOException("图片目标在上传期间已被创建，请重试；未覆盖已有文件。");
                await provider.MoveAsync(temporary, backend, null, ct).ConfigureAwait(false);
                // Reading back checks the stored bytes against the hash and the format.
                await ReadAsync(image, ct).ConfigureAwait(false);
            }
            // Runs on the notes thread under SyncRoot. A row with the same Url is revived (Deleted
            // cleared, clock restarted) and returned instead of adding a duplicate, and then the
            // store is saved.
            await OnNotesThreadAsync(() => { var existing = NotesStore.Data.Images.FirstOrDefault(i => i.Url == url); if (existing is not null) { existing.Deleted = false; existing.UnreferencedSinceUtc = DateTime.UtcNow; image = existing; } else NotesStore.Data.Images.Add(image); NotesStore.SaveOrThrow(); });
            return image;
        }
        finally { Transfers.Release(); }
    }
    /// <summary>
    /// Runs the action under SyncRoot on the Avalonia UI thread when an application exists, and
    /// otherwise inline on the caller's thread.
    /// </summary>
    static async Task OnNotesThreadAsync(Action action)
    {
        if (Avalonia.Application.Current != null)
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { lock (SyncRoot) action(); });
        else lock (SyncRoot) action();
    }
    static (IFileSystemProvider provider, string path) Resolve(string path)
    {
        var (provider, resolvedPath) = MountRegistry.Resolve(path);
        return (provider ?? throw new IOException("图片所属网盘尚未配置或不可用：" + path), resolvedPath);
    }
    /// <summary>
    /// Creates missing parents from the top down: it recurses on the parent before making each
    /// directory. It stops at an empty path or '/', and throws if a parent is a file.
    /// </summary>
    static async Task EnsureDirectoryAsync(IFileSystemProvider provider, string path, CancellationToken ct)
    {
        var parent = provider.Scheme == "file" ? Path.GetDirectoryName(path) : path[..path.LastIndexOf('/')];
        if (string.IsNullOrEmpty(parent) || parent == "/") return;
        var stat = await provider.StatAsync(parent, ct).ConfigureAwait(false);
        if (stat is not null) { if (!stat.IsDir) throw new IOException("图片目录被同名文件占用：" + parent); return; }
        await EnsureDirectoryAsync(provider, parent, ct).ConfigureAwait(false);
        await provider.MkdirAsync(parent, ct).ConfigureAwait(false);
    }
    public static async Task<byte[]> ReadAsync(NoteImage image, CancellationToken ct = default)
    {
        Validate(image);
        var (provider, path) = Resolve(image.Path);
        await using var stream = await provider.OpenReadAsync(path, ct).ConfigureAwait(false);
        var bytes = await ReadBoundedAsync(stream, ct).ConfigureAwait(false);
        // The comparison ignores case because ToHexString returns uppercase while PutAsync stores
        // lowercase.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), image.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("图片校验失败：" + image.Hash);
        // The result is discarded; the call only throws if the bytes are not a supported image.
        Identify(bytes);
        return bytes;
    }
    /// <summary>
    /// Returns how many images were marked deleted. Candidates are picked after a save under
    /// SyncRoot. Each one is rechecked under the lock before it is marked Deleting, because
    /// references may have changed during earlier awaits.
    /// </summary>
    public static async Task<int> CollectAsync(DateTime now, bool cloudSynchronized = false, CancellationToken ct = default)
    {
        await Transfers.WaitAsync(ct);
        try
        {
            NoteImage[] candidates;
            lock (SyncRoot) { NotesStore.SaveOrThrow(); candidates = NotesStore.Data.Images.Where(i => !i.Deleted && i.Owner == NotesStore.Data.ImageOwner && i.ReferenceCount == 0 && i.UnreferencedSinceUtc is { } since && now - since >= Retention).ToArray(); }
            int removed = 0;
            foreach (var image in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // 未参与云同步时立即回收;参与云同步时还必须让所选网盘先完成一次成功协调。
                if (NotesStore.Data.ImageSyncUsed && !cloudSynchronized) continue;
                lock (SyncRoot) { if (image.ReferenceCount != 0 || !(image.UnreferencedSinceUtc is { } since) || now - since < Retention) continue; image.Deleting = true; }
                try
                {
                    var (provider, path) = Resolve(image.Path);
                    // Before deletion, the bytes are copied to a local backup named by hash and
                    // verified. The backup is removed only after the row is marked Deleted and
                    // saved.
                    var backupDirectory = Path.Combine(DataDirectoryService.Root, "note-image-cleanup");
                    var backup = Path.Combine(backupDirectory, image.Hash + ".bak");
                    // If the file is already gone, the row is still marked Deleted and counted.
                    if (await provider.StatAsync(path, ct) is not null)
                    {
                        var bytes = await ReadAsync(image, ct);
                        Directory.CreateDirectory(backupDirectory);
                        if (!File.Exists(backup)) await File.WriteAllBytesAsync(backup, bytes, ct);
                        if (!SHA256.HashData(await File.ReadAllBytesAsync(backup, ct)).SequenceEqual(SHA256.HashData(bytes))) throw new IOException("图片清理备份校验失败。");
                        await provider.DeleteAsync(path, false, ct);
                        // Deletion is confirmed with a fresh stat rather than by trusting
                        // DeleteAsync.
                        if (await provider.StatAsync(path, ct) is not null) throw new IOException("图片删除后仍然存在。");
                    }
                    lock (SyncRoot)
                    {
                        image.Deleted = true;
                        NotesStore.SaveOrThrow();
                    }
                    if (File.Exists(backup)) File.Delete(backup);
                    removed++;
                }
                finally { lock (SyncRoot) image.Deleting = false; }
            }
            return removed;
        }
        finally { Transfers.Release(); }
    }
    public static async Task ExportMarkdownAsync(string file, string markdown, CancellationToken ct)
    {
        var images = NotesStore.Data.Images.Where(i => markdown.Contains(i.Url, StringComparison.Ordinal)).Select(i => i.Descriptor()).ToArray();
        var folder = Path.GetFileNameWithoutExtension(file) + ".images";
        foreach (var image in images)
        {
            var bytes = await Task.Run(() => ReadAsync(image, ct), ct);
            var fileName = Path.GetFileName(image.Path);
            var relative = $"{image.Hash[..2]}/{image.Hash[2..4]}/{fileName}";
            var destination = Path.Combine(Path.GetDirectoryName(file)!, folder, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // An existing export file is accepted only if it is identical. CreateNew makes the
            // write fail rather than overwrite a file that appears in the meantime.
            if (File.Exists(destination))
            {
                if (!(await File.ReadAllBytesAsync(destination, ct)).SequenceEqual(bytes))
                    throw new IOException("导出图片目录中存在内容不同的同名文件，未覆盖：" + destination);
            }
            else await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                await output.WriteAsync(bytes, ct);
            markdown = markdown.Replace(image.Url, "./" + Uri.EscapeDataString(folder) + "/" + relative, StringComparison.Ordinal);
        }
        await NoteFiles.WriteExportAsync(file, markdown);
    }
    public static async Task ImportExportedImagesAsync(NoteRec note, string file, CancellationToken ct)
    {
        if (note.BodyFormat != "markdown") return;
        // Matches only the relative form that ExportMarkdownAsync writes: a './…images/' folder,
        // then the two-level hash path and a supported extension.
        var matches = System.Text.RegularExpressions.Regex.Matches(note.Body, @"\./[^\s<>\)\(]+\.images/[a-f0-9]{2}/[a-f0-9]{2}/[a-f0-9]{64}\.(?:png|jpg|gif|webp)");
        var root = Path.GetFullPath(Path.GetDirectoryName(file)!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var url in matches.Select(m => m.Value).Distinct())
        {
            var source = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url)));
            // Rejects paths that resolve outside the document's directory, for example through
            // '..' segments. The comparison is case-insensitive on Windows.
            if (!source.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new IOException("导入图片路径超出文档目录。");
            await using var input = File.OpenRead(source);
            var bytes = await ReadBoundedAsync(input, ct); var directory = NotesStore.Data.ImageDirectory;
            // Each file goes through PutAsync, so it is checked and stored in the library, and the
            // relative path in the body is then replaced by the library URL.
            var image = await Task.Run(() => PutAsync(bytes, directory, ct), ct);
            note.Body = note.Body.Replace(url, image.Url, StringComparison.Ordinal);
        }
    }
}
