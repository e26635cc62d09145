using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Vfs;

/// <summary>What a provider can do; callers check a flag before offering the operation.</summary>
[Flags]
public enum FsCaps
{
    None = 0,
    List = 1,
    Read = 2,
    Write = 4,
    Delete = 8,
    Mkdir = 16,
    Rename = 32,
    Move = 64,
    ServerCopy = 128,
    RangeRead = 256,
    Properties = 512,
}

/// <summary>One listed item. FullPath is the path the program navigates to: a local path, or
/// cloud:&lt;accountId&gt;:&lt;backendPath&gt; for a cloud account.</summary>
public record VfsEntry(string Name, string FullPath, bool IsDir, long Size, DateTime Modified, bool IsLink = false, string? ETag = null);

public record VfsStat(bool IsDir, long Size, DateTime Modified, string? ETag = null);

/// <summary>Bytes done of Total; Total is -1 when it is not known.</summary>
public record TransferProg(long Done, long Total);

/// <summary>A file system the program browses: the local disk or one cloud account. Paths are the
/// provider's own (backend) paths, as MountRegistry.Resolve hands them out.</summary>
public interface IFileSystemProvider : IDisposable
{
    string Scheme { get; }
    FsCaps Caps { get; }
    Task<IReadOnlyList<VfsEntry>> ListAsync(string path, IProgress<int>? progress, CancellationToken ct);
    /// <summary>Null when nothing is at the path.</summary>
    Task<VfsStat?> StatAsync(string path, CancellationToken ct);
    Task<Stream> OpenReadAsync(string path, CancellationToken ct);
    /// <summary>Creates or replaces the file; the data is in place once the stream is disposed.</summary>
    Task<Stream> OpenWriteAsync(string path, long? length, CancellationToken ct);
    Task CopyAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct);
    Task MoveAsync(string src, string dst, IProgress<TransferProg>? p, CancellationToken ct);
    Task DeleteAsync(string path, bool recursive, CancellationToken ct);
    Task MkdirAsync(string path, CancellationToken ct);
    Task RenameAsync(string path, string newName, CancellationToken ct);
    Task<byte[]?> GetThumbnailAsync(string path, int size, CancellationToken ct);
}

/// <summary>A provider whose server can search by name itself, instead of a walk of the tree.</summary>
public interface IServerSearch
{
    Task<bool> SupportsSearchAsync(CancellationToken ct);
    Task<IReadOnlyList<VfsEntry>> ServerSearchAsync(string dir, string keyword, CancellationToken ct);
}

/// <summary>A file operation refused for a reason the user can act on; the message is shown as is.</summary>
public class VfsException : Exception
{
    public VfsException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The window that carries out local file operations for VfsOps with the user in the
/// loop: it is asked when a transfer meets an existing item.</summary>
public interface INativeFileOps
{
    Task<TransferConflictChoice> ResolveConflictAsync(TransferConflict conflict);
}
