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
    /// Fraction is -1 while preparing, which signals an indeterminate state. Otherwise bytes take
    /// priority; with no bytes and no entries it reports 1, so an empty archive counts as done.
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
