/*
 * Describes one virtual clipboard entry by its relative path, kind, size and UTC modification
 * time, with a factory that opens its content for reading.
 */
using System;
using System.IO;
using Avalonia.Controls;
using LauncherAvalonia.Vfs;
using LauncherAvalonia.Tools;

namespace LauncherAvalonia;
using static Localization;
public sealed record VirtualClipboardItem(
    string RelativePath,
    bool IsDirectory,
    long Size,
    DateTime ModifiedUtc,
    Func<Stream> OpenRead);
