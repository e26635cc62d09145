/*
 * Defines data for file transfers: a conflict between a source and a destination, the action
 * chosen for it, and a result object. The result collects completed sources, destination paths,
 * counts and a cancel flag, and only this assembly can set its counters.
 */
using System;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using LauncherAvalonia.Tools;

namespace LauncherAvalonia.Vfs;

public record TransferConflict(
    string Source,
    string Destination,
    bool SourceIsDirectory,
    bool DestinationIsDirectory,
    bool SamePath);

public record TransferConflictChoice(
    TransferConflictAction Action,
    bool ApplyToAll = false);

public sealed class TransferResult
{
    public List<string> CompletedSources { get; } = [];
    public List<string> DestinationPaths { get; } = [];
    public int CopiedCount { get; internal set; }
    public int SkippedCount { get; internal set; }
    public bool Cancelled { get; internal set; }
}
