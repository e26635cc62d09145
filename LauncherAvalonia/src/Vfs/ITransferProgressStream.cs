/*
 * Declares an internal interface through which a stream exposes an upload progress callback that
 * takes a long value.
 */
using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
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
using SharpCompress.Readers;
using SharpCompress.Writers;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Vfs;

internal interface ITransferProgressStream
{
    /// <summary>
    /// The setter lets a caller attach or replace the callback on a stream instance that already
    /// exists.
    /// </summary>
    Action<long> UploadProgress { get; set; }
}
