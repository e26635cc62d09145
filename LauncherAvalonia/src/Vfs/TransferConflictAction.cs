/*
 * Enumerates four responses to a transfer conflict: overwrite, keep both, skip, or cancel.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using Renci.SshNet;
using SharpCompress.Archives;
using SharpCompress.Archives.GZip;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Writers;

namespace LauncherAvalonia.Vfs;

public enum TransferConflictAction
{
    /// <summary>
    /// Overwrite is the first member, so it is the enum's default value 0 when none is set.
    /// </summary>
    Overwrite,
    KeepBoth,
    Skip,
    Cancel
}
