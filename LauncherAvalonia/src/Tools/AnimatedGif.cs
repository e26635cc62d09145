/*
 * Reads the whole input stream into memory in 81,920-byte chunks, then builds a GifStreamSource
 * from that copy, so the caller's stream is not read again. Cancellation is checked before each
 * chunk and after parsing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Labs.Gif;

namespace LauncherAvalonia.Tools;

/// <summary>动图解码。</summary>
static class AnimatedGif
{
    public static GifStreamSource ReadSource(Stream input, CancellationToken cancellationToken = default)
    {
        // 先缓存进临时内存流，使后续读取都在本地完成，不再访问原始流
        var buffer = new MemoryStream();
        try
        {
            var bytes = new byte[81920];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = input.Read(bytes, 0, bytes.Length);
                if (read == 0) break;
                buffer.Write(bytes, 0, read);
            }
            cancellationToken.ThrowIfCancellationRequested();
            buffer.Position = 0;
            var source = GifStreamSource.FromStream(buffer);
            // If cancelled during parsing, the new source is disposed. The rethrow then reaches
            // the catch block, which also disposes the buffer.
            if (cancellationToken.IsCancellationRequested)
            {
                source.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }
            return source;
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }
}
