using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs.Providers;

/// <summary>The local disk as a provider (Scheme "file"); paths are ordinary local paths.</summary>
public sealed class LocalFileProvider : IFileSystemProvider
{
    public string Scheme => "file";

    public FsCaps Caps => FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete | FsCaps.Mkdir |
        FsCaps.Rename | FsCaps.Move | FsCaps.ServerCopy | FsCaps.RangeRead | FsCaps.Properties;

    public Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress = null, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<VfsEntry>>(() =>
        {
            var list = new List<VfsEntry>();
            foreach (var fi in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                ct.ThrowIfCancellationRequested();
                bool dir = fi is DirectoryInfo;
                list.Add(new VfsEntry(fi.Name, fi.FullName, dir, dir ? 0 : ((FileInfo)fi).Length, fi.LastWriteTime, fi.LinkTarget != null));
                progress?.Report(list.Count);
            }
            return list;
        }, ct);

    public Task<VfsStat?> StatAsync(string path, CancellationToken ct = default)
    {
        if (Directory.Exists(path)) return Task.FromResult<VfsStat?>(new VfsStat(true, 0, Directory.GetLastWriteTime(path)));
        var fi = new FileInfo(path);
        return Task.FromResult(fi.Exists ? new VfsStat(false, fi.Length, fi.LastWriteTime) : null);
    }

    public Task<Stream> OpenReadAsync(string path, CancellationToken ct = default) =>
        Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true));

    public Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct = default) =>
        Task.FromResult<Stream>(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true));

    public Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default) => Task.Run(() =>
    {
        if (Directory.Exists(src)) CopyDir(src, dst, ct); else File.Copy(src, dst, true);
        p?.Report(new TransferProg(1, 1));
    }, ct);

    private static void CopyDir(string src, string dst, CancellationToken ct)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src)) { ct.ThrowIfCancellationRequested(); File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); }
        foreach (var d in Directory.EnumerateDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), ct);
    }

    public Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct = default) => Task.Run(() =>
    {
        if (Directory.Exists(src)) Directory.Move(src, dst); else File.Move(src, dst, true);
        p?.Report(new TransferProg(1, 1));
    }, ct);

    public Task DeleteAsync(string path, bool recursive, CancellationToken ct = default) => Task.Run(() =>
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive); else File.Delete(path);
    }, ct);

    public Task MkdirAsync(string path, CancellationToken ct = default)
    {
        Directory.CreateDirectory(path);
        return Task.CompletedTask;
    }

    public Task RenameAsync(string path, string newName, CancellationToken ct = default) =>
        MoveAsync(path, Path.Combine(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)) ?? "", newName), null, ct);

    public Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);

    public void Dispose() { }
}
