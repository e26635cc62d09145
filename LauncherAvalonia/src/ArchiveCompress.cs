/*
 * Declares the option sets for archive compression: a three-step compression level, from Fast to
 * Maximum, and three archive formats: Zip, SevenZip and TarGz.
 */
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

namespace LauncherAvalonia;

public enum ArchiveCompressionLevel
{
    /// <summary>
    /// Fast has value 0, so it is the default for an unset level.
    /// </summary>
    Fast,
    Normal,
    Maximum
}

public enum ArchiveFormat
{
    Zip,
    SevenZip,
    TarGz
}
