/*
 * Builds zip, 7z or tar.gz archives from a list of files and folders. Collect flattens the sources
 * into ordered entries with '/'-separated names, and CreateCore sums their file sizes. CreateCore
 * then opens a SharpCompress writer over a uniquely named temporary file beside the destination,
 * writes each entry and moves the finished file onto the destination. Progress comes from the
 * entry loop and from the writer's byte callback, which share CreateCore's local counters.
 * NormalizeDestination and ExtensionFor make the destination's extension match the chosen format.
 */
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace LauncherAvalonia;

public readonly record struct ArchiveCreationProgress(
    bool Preparing,
    string CurrentItem,
    int CompletedEntries,
    int TotalEntries,
    long CompletedBytes,
    long TotalBytes)
{
    /// <summary>
    /// Gives -1 while preparing. Otherwise the byte ratio is used, so 300 of 1200 bytes gives 0.25.
    /// With no bytes, as when every entry is a folder or an empty file, the entry ratio is used,
    /// and with no entries it gives 1.
    /// </summary>
    public double Fraction => Preparing
        ? -1
        : TotalBytes > 0
            ? Math.Clamp((double)CompletedBytes / TotalBytes, 0, 1)
            : TotalEntries <= 0
                ? 1
                : Math.Clamp((double)CompletedEntries / TotalEntries, 0, 1);
}

public readonly record struct ArchiveCreationResult(string DestinationPath, int EntryCount, long SourceBytes);

/// <summary>What ArchiveCreateDialog returns: where to write, the container and the compression preset.</summary>
public sealed record ArchiveCreationOptions(string Destination, ArchiveFormat Format, ArchiveCompressionLevel Level);

/// <summary>Builds zip, 7z and tar.gz archives from files and folders with SharpCompress writers.</summary>
public static class ArchiveCreation
{
    // Longest first, so "a.tar.gz" loses ".tar.gz" and not only ".gz".
    private static readonly string[] KnownExtensions = [".tar.gz", ".tgz", ".tar", ".zip", ".7z"];

    /// <summary>
    /// Any format not matched here, including the zip member, gets ".zip".
    /// </summary>
    public static string ExtensionFor(ArchiveFormat format) => format switch
    {
        ArchiveFormat.SevenZip => ".7z",
        ArchiveFormat.TarGz => ".tar.gz",
        _ => ".zip"
    };

    /// <summary>
    /// Trims the path and gives it the format's extension in place of any archive extension it
    /// has; a blank path stays blank, a path that ends in a separator has no file name and throws.
    /// </summary>
    public static string NormalizeDestination(string destination, ArchiveFormat format)
    {
        var path = (destination ?? "").Trim();
        if (path.Length == 0) return "";
        if (path.EndsWith('/') || path.EndsWith(Path.DirectorySeparatorChar))
            throw new IOException(Localization.T("archive.destinationNoName", "压缩文件保存位置缺少文件名。"));
        var name = Path.GetFileName(path);
        foreach (var ext in KnownExtensions)
        {
            // The length check keeps a name that is only an extension. For example, ".7z" keeps
            // its text and becomes ".7z.zip", while "backup.TAR.GZ" with SevenZip becomes
            // "backup.7z".
            if (name.Length > ext.Length && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                path = path[..^ext.Length];
                break;
            }
        }
        return path + ExtensionFor(format);
    }

    /// <summary>
    /// Writes the sources (files, and folders with everything under them, links left out) into
    /// a temporary file beside the destination and moves it into place only when complete, so a
    /// failed or cancelled run leaves no partial archive.
    /// </summary>
    public static Task<ArchiveCreationResult> CreateAsync(
        IReadOnlyList<string> sources,
        ArchiveCreationOptions options,
        IProgress<ArchiveCreationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);
        if (sources.Count == 0) throw new ArgumentException("没有要压缩的文件", nameof(sources));
        if (string.IsNullOrWhiteSpace(options.Destination)) throw new ArgumentException("压缩文件路径为空", nameof(options));
        // The checks run before Task.Run, so bad arguments throw to the caller directly instead of
        // faulting the returned task.
        return Task.Run(() => CreateCore(sources, options, progress, cancellationToken), cancellationToken);
    }

    private static ArchiveCreationResult CreateCore(
        IReadOnlyList<string> sources,
        ArchiveCreationOptions options,
        IProgress<ArchiveCreationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Collection can take a while on large trees, so the first report marks the run as
        // preparing and makes Fraction -1.
        progress?.Report(new ArchiveCreationProgress(true, "", 0, 0, 0, 0));
        var items = Collect(sources, cancellationToken);
        // Folders count as zero bytes, so totalBytes covers file contents only.
        var totalBytes = items.Sum(x => x.Info is FileInfo f ? f.Length : 0);
        var destination = Path.GetFullPath(options.Destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The random suffix keeps concurrent runs to the same destination apart, and
        // FileMode.CreateNew below throws rather than reuse an existing file.
        var temporaryPath = destination + ".lightexplorer-part-" + Guid.NewGuid().ToString("N");
        int done = 0;
        long doneBytes = 0, entryBytes = 0;
        string current = "";
        // Min stops the reported bytes from passing the total, since the writer's per-entry counts
        // need not match the lengths seen during collection.
        void Report() => progress?.Report(new ArchiveCreationProgress(
            false, current, done, items.Count, Math.Min(doneBytes + entryBytes, totalBytes), totalBytes));
        // The writer reports bytes within the current entry; a cancel is also noticed there, so a
        // large file does not have to finish first.
        var writerProgress = new WriterProgress(r =>
        {
            // Throwing here aborts the writer in the middle of an entry. The exception reaches the
            // finally block, which deletes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            entryBytes = r.BytesTransferred;
            Report();
        });
        try
        {
            // LeaveStreamOpen lets the writer finalize without closing the stream, and the writer
            // is disposed before the stream. Both are closed before the move, so the archive's
            // trailing data is already on disk.
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var writer = OpenWriter(output, options, writerProgress))
            {
                foreach (var (name, info) in items)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    current = name;
                    // Resetting before the entry drops the previous entry's writer bytes, which
                    // doneBytes now holds.
                    entryBytes = 0;
                    Report();
                    if (info is FileInfo file)
                    {
                        using var input = file.OpenRead();
                        writer.Write(name, input, file.LastWriteTime);
                        doneBytes += file.Length;
                    }
                    else
                    {
                        writer.WriteDirectory(name, info.LastWriteTime);
                    }
                    entryBytes = 0;
                    done++;
                    Report();
                }
            }
            // A cancel that comes while the writer is being finalized still stops the run before
            // the destination is replaced.
            cancellationToken.ThrowIfCancellationRequested();
            // An existing file at the destination is replaced.
            File.Move(temporaryPath, destination, overwrite: true);
            return new ArchiveCreationResult(destination, items.Count, totalBytes);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists, so only a failed or
                // cancelled run deletes anything here.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch
            {
                // 清理半成品只是尽力而为；原始错误才是用户需要知道的失败原因。
            }
        }
    }

    /// <summary>Entry names use '/' and start at each source's own name; a folder's links are not followed.</summary>
    private static List<(string Name, FileSystemInfo Info)> Collect(IReadOnlyList<string> sources, CancellationToken cancellationToken)
    {
        var items = new List<(string, FileSystemInfo)>();
        // Reparse points are skipped, so links are neither listed nor entered. With
        // IgnoreInaccessible false, an unreadable folder throws instead of being silently left
        // out.
        var walk = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false
        };
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Trimming the trailing separator makes "docs/" give the name "docs" instead of an
            // empty file name.
            var full = Path.GetFullPath(source).TrimEnd('/', Path.DirectorySeparatorChar);
            var top = Path.GetFileName(full);
            if (File.Exists(full))
            {
                items.Add((top, new FileInfo(full)));
                continue;
            }
            // A source that is neither a file nor a folder stops the whole run.
            if (!Directory.Exists(full)) throw new FileNotFoundException("找不到要压缩的项目：" + source, source);
            var dir = new DirectoryInfo(full);
            items.Add((top, dir));
            // The ordinal sort gives a stable order, and a folder comes before its contents
            // because its path is a prefix of theirs.
            foreach (var info in dir.EnumerateFileSystemInfos("*", walk).OrderBy(x => x.FullName, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For source /home/u/docs, the file /home/u/docs/x/y.txt becomes the entry
                // "docs/x/y.txt".
                items.Add((top + "/" + Path.GetRelativePath(full, info.FullName).Replace(Path.DirectorySeparatorChar, '/'), info));
            }
        }
        return items;
    }

    private static IWriter OpenWriter(Stream output, ArchiveCreationOptions options, IProgress<ProgressReport> progress)
    {
        // Deflate levels for zip and gzip; LZMA2 dictionary and fast-byte sizes for 7z.
        var level = options.Level switch
        {
            ArchiveCompressionLevel.Fast => 1,
            ArchiveCompressionLevel.Maximum => 9,
            _ => 6
        };
        // For 7z, Fast uses a 1 MiB dictionary with 32 fast bytes, the default uses 4 MiB with 32,
        // and Maximum uses 16 MiB with 64. The deflate level above is not used for 7z.
        return options.Format switch
        {
            ArchiveFormat.SevenZip => new SharpCompress.Writers.SevenZip.SevenZipWriter(output, new SharpCompress.Writers.SevenZip.SevenZipWriterOptions
            {
                CompressionType = CompressionType.LZMA2,
                LzmaProperties = options.Level switch
                {
                    ArchiveCompressionLevel.Fast => new SharpCompress.Compressors.LZMA.LzmaEncoderProperties(false, 1 << 20, 32),
                    ArchiveCompressionLevel.Maximum => new SharpCompress.Compressors.LZMA.LzmaEncoderProperties(false, 1 << 24, 64),
                    _ => new SharpCompress.Compressors.LZMA.LzmaEncoderProperties(false, 1 << 22, 32)
                },
                Progress = progress,
                LeaveStreamOpen = true
            }),
            ArchiveFormat.TarGz => new SharpCompress.Writers.Tar.TarWriter(output, new SharpCompress.Writers.Tar.TarWriterOptions(CompressionType.GZip, true)
            {
                CompressionLevel = level,
                Progress = progress,
                LeaveStreamOpen = true
            }),
            _ => new SharpCompress.Writers.Zip.ZipWriter(output, new SharpCompress.Writers.Zip.ZipWriterOptions(CompressionType.Deflate, level)
            {
                Progress = progress,
                LeaveStreamOpen = true
            })
        };
    }

    /// <summary>
    /// Calls the delegate synchronously on the writing thread, unlike Progress&lt;T&gt;, so the
    /// cancellation thrown inside it stops the write in progress.
    /// </summary>
    private sealed class WriterProgress(Action<ProgressReport> report) : IProgress<ProgressReport>
    {
        public void Report(ProgressReport value) => report(value);
    }
}
