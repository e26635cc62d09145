/*
 * Snapshot of migration copy progress: file and byte counts, current path.
 */
using System.Text.Json;

namespace LauncherAvalonia;

public sealed record DataMigrationProgress(
    long FilesCopied,
    long FilesTotal,
    long BytesCopied,
    long BytesTotal,
    string CurrentPath);
