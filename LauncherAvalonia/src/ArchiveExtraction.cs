/*
 * Extracts or integrity-tests archive files through SharpCompress, choosing by file name between
 * the random-access archive API and the forward-only reader API. Every entry is checked before it
 * is written: encrypted entries, link entries and paths that would land outside the destination
 * root are rejected. The archive path checks all entries before writing anything, while the reader
 * path checks each entry as it arrives, so earlier files may already exist when a later entry
 * fails. Each file is streamed into a uniquely named temporary sibling that replaces the target
 * only after a complete copy. Progress comes from declared sizes or entry counts on the archive
 * path, and from the position in the source file on the reader path.
 */
using System.IO;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace LauncherAvalonia;

internal static class ArchiveExtraction
{
    /// <summary>
    /// 128 KiB, used both for FileStream buffering and for the copy and drain loops.
    /// </summary>
    private const int BufferSize = 131072;

    /// <summary>
    /// Fraction runs from 0 to 1; when Indeterminate is true no fraction is known and Fraction is
    /// sent as 0.
    /// </summary>
    internal readonly record struct Progress(
        string ArchiveName,
        string CurrentEntry,
        double Fraction,
        bool Indeterminate);

    /// <summary>
    /// Arguments are validated before Task.Run, so bad input throws to the caller directly instead
    /// of faulting the task. Passing the token to Task.Run cancels the task without running it if
    /// cancellation was already requested.
    /// </summary>
    internal static Task ExtractAsync(
        string archivePath,
        string destination,
        IProgress<Progress>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new ArgumentException("压缩文件路径为空", nameof(archivePath));
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new ArgumentException("解压目录为空", nameof(destination));
        }

        return Task.Run(() => ExtractCore(archivePath, destination, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Writes nothing: each file entry is decoded and discarded, so decoding errors, incomplete
    /// archives and encrypted entries surface as exceptions on the calling thread.
    /// </summary>
    internal static void Test(string archivePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new ArgumentException("压缩文件路径为空", nameof(archivePath));
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (UsesReaderApi(archivePath))
        {
            TestWithReader(archivePath, cancellationToken);
            return;
        }

        using var archive = ArchiveFactory.OpenArchive(archivePath, null);
        // Entries are materialized once so the checks and the read loop walk the same list.
        var entries = archive.Entries.ToArray();
        EnsureComplete(archive, archivePath);
        EnsureEntriesCanBeRead(entries, archivePath);
        // Solid and 7z archives are read in one forward pass through a reader instead of opening
        // each entry's stream separately.
        if (archive.IsSolid || archive.Type == ArchiveType.SevenZip)
        {
            using var reader = archive.ExtractAllEntries();
            TestReaderEntries(reader, archivePath, cancellationToken);
            return;
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!entry.IsDirectory)
            {
                using var input = entry.OpenEntryStream();
                CopyToNull(input, cancellationToken);
            }
        }
    }

    private static void ExtractCore(
        string archivePath,
        string destination,
        IProgress<Progress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (UsesReaderApi(archivePath))
        {
            ExtractWithReader(archivePath, destination, progress, cancellationToken);
            return;
        }

        ExtractWithArchive(archivePath, destination, progress, cancellationToken);
    }

    /// <summary>
    /// Compressed tarballs and single-stream formats take the reader path. For example
    /// "data.tar.gz" matches the first test and "DATA.TGZ" matches after lower-casing; ".zip",
    /// ".7z", ".tar" and a bare ".gz" fall through to the archive API.
    /// </summary>
    private static bool UsesReaderApi(string archivePath)
    {
        var fileName = Path.GetFileName(archivePath);
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.zst", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.lz", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.z", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tar.lzma", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Path.GetExtension(fileName).ToLowerInvariant() is ".tgz" or ".bz2" or ".zst" or ".lzw" or ".arj"
            or ".arc" or ".ace" or ".xz" or ".lz" or ".lzma" or ".z";
    }

    private static void ExtractWithArchive(
        string archivePath,
        string destination,
        IProgress<Progress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        var root = FullDirectoryPath(destination);
        var archiveName = Path.GetFileName(archivePath);
        using var archive = ArchiveFactory.OpenArchive(archivePath, null);
        var entries = archive.Entries.ToArray();
        EnsureComplete(archive, archivePath);
        EnsureEntriesCanBeRead(entries, archivePath);
        // Validates every target before any file is written, so an unsafe entry aborts before the
        // destination gets content (only the destination directory itself has been created).
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GetEntryTarget(entry, root, archivePath);
        }

        // Declared sizes are summed with SaturatingAdd, so negative sizes are ignored and a huge
        // total clamps instead of wrapping.
        var totalBytes = entries
            .Where(entry => !entry.IsDirectory)
            .Aggregate(0L, (total, entry) => SaturatingAdd(total, entry.Size));
        var totalEntries = entries.Length;
        var state = new ExtractProgressState();
        ReportMeasuredProgress(progress, archiveName, "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);

        if (archive.IsSolid || archive.Type == ArchiveType.SevenZip)
        {
            using var reader = archive.ExtractAllEntries();
            ExtractReaderEntries(reader, root, archivePath, archiveName, progress, totalBytes, totalEntries, state, cancellationToken);
            ReportProgress(progress, new Progress(archiveName, "", 1, false));
            return;
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = GetEntryTarget(entry, root, archivePath);
            // An empty target is a root-directory entry; it is counted for entry-based progress
            // but nothing is created.
            if (target.Length == 0)
            {
                state.CompletedEntries++;
                ReportMeasuredProgress(progress, archiveName, "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                continue;
            }

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                state.CompletedEntries++;
                ReportMeasuredProgress(progress, archiveName, target, state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                continue;
            }

            using var input = entry.OpenEntryStream();
            CopyEntryToFile(
                input,
                target,
                cancellationToken,
                read =>
                {
                    // Called after each buffer written, so byte progress advances within large
                    // files, not only between entries.
                    state.CompletedBytes = SaturatingAdd(state.CompletedBytes, read);
                    ReportMeasuredProgress(progress, archiveName, entry.Key ?? "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                });
            state.CompletedEntries++;
            ReportMeasuredProgress(progress, archiveName, entry.Key ?? "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
        }

        // Sends a final 1 because the measured fraction can stay below 1 when declared sizes
        // differ from the bytes actually read.
        ReportProgress(progress, new Progress(archiveName, "", 1, false));
    }

    /// <summary>
    /// No totals are known up front here, so progress is the fraction of the compressed source file
    /// consumed. LeaveStreamOpen keeps the reader from disposing the FileStream, which this method
    /// owns and queries for Position.
    /// </summary>
    private static void ExtractWithReader(
        string archivePath,
        string destination,
        IProgress<Progress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        var root = FullDirectoryPath(destination);
        var archiveName = Path.GetFileName(archivePath);
        using var source = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        using var reader = ReaderFactory.OpenReader(source, new ReaderOptions { LeaveStreamOpen = true });
        // Indeterminate from the start when the source reports no usable length.
        ReportProgress(progress, new Progress(archiveName, "", 0, !source.CanSeek || source.Length <= 0));
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            var target = GetEntryTarget(entry, root, archivePath);
            // Root-directory entries are skipped without a progress report.
            if (target.Length == 0)
            {
                continue;
            }

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                ReportReaderProgress(progress, archiveName, entry.Key ?? "", source);
                continue;
            }

            using var input = reader.OpenEntryStream();
            CopyEntryToFile(input, target, cancellationToken, _ => ReportReaderProgress(progress, archiveName, entry.Key ?? "", source));
            ReportReaderProgress(progress, archiveName, entry.Key ?? "", source);
        }

        ReportProgress(progress, new Progress(archiveName, "", 1, false));
    }

    /// <summary>
    /// Mirrors the per-entry loop of ExtractWithArchive for solid and 7z archives; the caller's
    /// shared state object lets counts carry on from the initial report, and targets were already
    /// validated by the caller.
    /// </summary>
    private static void ExtractReaderEntries(
        IReader reader,
        string root,
        string archivePath,
        string archiveName,
        IProgress<Progress>? progress,
        long totalBytes,
        int totalEntries,
        ExtractProgressState state,
        CancellationToken cancellationToken)
    {
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            var target = GetEntryTarget(entry, root, archivePath);
            if (target.Length == 0)
            {
                state.CompletedEntries++;
                ReportMeasuredProgress(progress, archiveName, "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                continue;
            }

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                state.CompletedEntries++;
                ReportMeasuredProgress(progress, archiveName, entry.Key ?? "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                continue;
            }

            using var input = reader.OpenEntryStream();
            CopyEntryToFile(
                input,
                target,
                cancellationToken,
                read =>
                {
                    state.CompletedBytes = SaturatingAdd(state.CompletedBytes, read);
                    ReportMeasuredProgress(progress, archiveName, entry.Key ?? "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
                });
            state.CompletedEntries++;
            ReportMeasuredProgress(progress, archiveName, entry.Key ?? "", state.CompletedBytes, totalBytes, state.CompletedEntries, totalEntries);
        }
    }

    /// <summary>
    /// Creates the parent directory, copies into target plus a GUID suffix, then moves over the
    /// target with overwrite. An existing target is untouched unless the whole copy succeeds, and
    /// the finally block removes the temporary file after a failure or cancellation.
    /// </summary>
    private static void CopyEntryToFile(
        Stream input,
        string target,
        CancellationToken cancellationToken,
        Action<int>? onBytesRead)
    {
        var directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = target + ".lightexplorer-part-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.SequentialScan))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each chunk, so cancellation stops a large file mid-copy.
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    onBytesRead?.Invoke(read);
                }

                // Flushes to the operating system only; no forced write to the physical disk.
                output.Flush(flushToDisk: false);
            }

            // Checked again so a cancelled run never replaces the target even after a full copy.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, target, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // 清理半成品只是尽力而为；原始错误才是用户需要知道的失败原因。
            }
        }
    }

    private static void TestWithReader(string archivePath, CancellationToken cancellationToken)
    {
        using var source = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        using var reader = ReaderFactory.OpenReader(source, new ReaderOptions { LeaveStreamOpen = true });
        TestReaderEntries(reader, archivePath, cancellationToken);
    }

    /// <summary>
    /// Checks encryption per entry because the reader exposes entries only one at a time.
    /// </summary>
    private static void TestReaderEntries(IReader reader, string archivePath, CancellationToken cancellationToken)
    {
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            EnsureEntryCanBeRead(entry, archivePath);
            if (!entry.IsDirectory)
            {
                using var input = reader.OpenEntryStream();
                CopyToNull(input, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Only the reading matters: any exception raised while decoding propagates, and the data is
    /// discarded.
    /// </summary>
    private static void CopyToNull(Stream input, CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        while (input.Read(buffer, 0, buffer.Length) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Reports IsComplete false as an InvalidDataException with a localized message naming only the
    /// archive file.
    /// </summary>
    private static void EnsureComplete(IArchive archive, string archivePath)
    {
        if (!archive.IsComplete)
        {
            throw new InvalidDataException(Localization.T(
                "archive.incomplete",
                "压缩包不完整，可能缺少分卷或文件已损坏：{0}",
                Path.GetFileName(archivePath)));
        }
    }

    private static void EnsureEntriesCanBeRead(IEnumerable<IArchiveEntry> entries, string archivePath)
    {
        foreach (var entry in entries)
        {
            EnsureEntryCanBeRead(entry, archivePath);
        }
    }

    private static void EnsureEntryCanBeRead(IEntry entry, string archivePath)
    {
        if (entry.IsEncrypted)
        {
            throw new InvalidDataException(Localization.T(
                "archive.encrypted",
                "压缩包已加密，暂不支持输入密码：{0}",
                Path.GetFileName(archivePath)));
        }
    }

    /// <summary>
    /// Order matters: encryption and link checks run before any path work. Returns "" for a
    /// directory entry whose normalized name is empty, which callers treat as "skip". A nameless
    /// file entry, as from a single-stream compressor, is named after the archive instead.
    /// </summary>
    private static string GetEntryTarget(IEntry entry, string root, string archivePath)
    {
        EnsureEntryCanBeRead(entry, archivePath);
        if (!string.IsNullOrWhiteSpace(entry.LinkTarget))
        {
            throw new InvalidDataException(Localization.T(
                "archive.unsafeLink",
                "压缩包包含链接条目，不能安全解压：{0}",
                entry.Key ?? ""));
        }

        var entryName = NormalizeEntryName(entry.Key);
        if (entryName.Length == 0)
        {
            if (entry.IsDirectory)
            {
                return "";
            }

            entryName = DefaultSingleFileName(archivePath);
        }

        return SafeTarget(root, entryName);
    }

    /// <summary>
    /// Drops only the last extension: "log.txt.xz" gives "log.txt" and "data.tar.gz" gives
    /// "data.tar"; a blank result becomes "extracted".
    /// </summary>
    private static string DefaultSingleFileName(string archivePath)
    {
        var name = Path.GetFileNameWithoutExtension(Path.GetFileName(archivePath));
        return string.IsNullOrWhiteSpace(name) ? "extracted" : name;
    }

    /// <summary>
    /// Fraction is source position over source length, capped at 0.99 so only the final report
    /// reaches 1; for example 50 MB read of a 200 MB file gives 0.25. Any exception while querying
    /// the stream falls back to an indeterminate report.
    /// </summary>
    private static void ReportReaderProgress(
        IProgress<Progress>? progress,
        string archiveName,
        string entry,
        FileStream source)
    {
        try
        {
            if (source.CanSeek && source.Length > 0)
            {
                var fraction = Math.Clamp((double)source.Position / source.Length, 0, 0.99);
                ReportProgress(progress, new Progress(archiveName, entry, fraction, false));
                return;
            }
        }
        catch
        {
            // 进度查询不影响解压结果；无法读取长度时降级为不确定进度。
        }

        ReportProgress(progress, new Progress(archiveName, entry, 0, Indeterminate: true));
    }

    /// <summary>
    /// Prefers bytes, then entry counts, then reports 1 for an archive with neither. For example,
    /// with all sizes zero and 3 of 4 entries done the fraction is 0.75.
    /// </summary>
    private static void ReportMeasuredProgress(
        IProgress<Progress>? progress,
        string archiveName,
        string entry,
        long completedBytes,
        long totalBytes,
        int completedEntries,
        int totalEntries)
    {
        if (totalBytes > 0)
        {
            var fraction = Math.Clamp((double)completedBytes / totalBytes, 0, 1);
            ReportProgress(progress, new Progress(archiveName, entry, fraction, false));
            return;
        }

        if (totalEntries > 0)
        {
            var fraction = Math.Clamp((double)completedEntries / totalEntries, 0, 1);
            ReportProgress(progress, new Progress(archiveName, entry, fraction, false));
            return;
        }

        ReportProgress(progress, new Progress(archiveName, entry, 1, Indeterminate: false));
    }

    private static void ReportProgress(IProgress<Progress>? progress, Progress value)
    {
        progress?.Report(value);
    }

    /// <summary>
    /// Non-positive additions are ignored, which absorbs unknown sizes such as -1; the sum clamps
    /// at long.MaxValue, so MaxValue - 10 plus 20 gives MaxValue.
    /// </summary>
    private static long SaturatingAdd(long value, long add)
    {
        if (add <= 0)
        {
            return value;
        }

        return value <= long.MaxValue - add ? value + add : long.MaxValue;
    }

    /// <summary>
    /// A class rather than a struct so the copy callbacks and ExtractReaderEntries update the same
    /// counters the caller reads.
    /// </summary>
    private sealed class ExtractProgressState
    {
        public long CompletedBytes;
        public int CompletedEntries;
    }

    /// <summary>
    /// Converts backslashes to slashes and strips any number of leading "./": "././a\b" becomes
    /// "a/b", and "./" alone becomes "", the root-entry case.
    /// </summary>
    private static string NormalizeEntryName(string? name)
    {
        var normalized = (name ?? string.Empty).Replace('\\', '/');
        while (normalized.StartsWith("./", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        return normalized;
    }

    /// <summary>
    /// The trailing separator makes the StartsWith check in SafeTarget a true directory-prefix
    /// test, so with root "/out" a target in "/out2" is not accepted.
    /// </summary>
    private static string FullDirectoryPath(string directory)
    {
        var fullPath = Path.GetFullPath(directory);
        return fullPath.EndsWith(Path.DirectorySeparatorChar)
            ? fullPath
            : fullPath + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Rejects empty, NUL-containing, slash-rooted and drive-letter names, any "." or ".." segment,
    /// and on Windows any colon inside a segment. As a last check the resolved full path must still
    /// start with the root. For example "a/../../x" fails the segment check; "a//b" is accepted as
    /// "a" then "b".
    /// </summary>
    private static string SafeTarget(string root, string relative)
    {
        if (relative.Length == 0 ||
            relative.Contains('\0') ||
            relative.StartsWith("/", StringComparison.Ordinal) ||
            Regex.IsMatch(relative, @"^[A-Za-z]:[\\/]"))
        {
            throw new InvalidDataException(Localization.T(
                "archive.unsafeEntry",
                "压缩包包含不安全的路径：{0}",
                relative));
        }

        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part is "." or ".."))
        {
            throw new InvalidDataException(Localization.T(
                "archive.unsafeEntry",
                "压缩包包含不安全的路径：{0}",
                relative));
        }

        if (OperatingSystem.IsWindows() && parts.Any(part => part.Contains(':')))
        {
            throw new InvalidDataException(Localization.T(
                "archive.unsafeEntry",
                "压缩包包含不安全的路径：{0}",
                relative));
        }

        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException(Localization.T(
                "archive.unsafeEntry",
                "压缩包包含不安全的路径：{0}",
                relative));
        }

        return target;
    }
}
