/*
 * Moves note text between notes and plain files: WriteExportAsync writes an export through a
 * temporary file that is swapped into place and then read back, and ReadAsync turns a .txt or .md
 * stream into a NoteRec. ReadAsync caps the stream at MaxImportBytes and passes the bytes to
 * Decode. Decode picks a text encoding from a byte order mark, or tries strict UTF-8 and falls
 * back to code page 54936.
 */
namespace LauncherAvalonia.Tools;

public static class NoteFiles
{
    /// <summary>
    /// Import cap of 4 MiB (4 × 1024 × 1024 = 4,194,304 bytes). ReadAsync rejects a file as soon as
    /// the buffered total would go past it.
    /// </summary>
    public const int MaxImportBytes = 4 * 1024 * 1024;
    public static async Task WriteExportAsync(string path, string value)
    {
        // Each name gets a fresh GUID suffix, so concurrent exports to the same path don't
        // collide. Both files sit beside the target file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = path + "." + Guid.NewGuid().ToString("N") + ".bak";
        try
        {
            // UTF-8 is written without a byte order mark. The read-back below compares decoded
            // text, not raw bytes.
            await File.WriteAllTextAsync(temporary, value, new System.Text.UTF8Encoding(false));
            // An existing file is replaced, and its old content is moved to the backup name. A new
            // path is simply renamed into place.
            if (File.Exists(path)) File.Replace(temporary, path, backup);
            else File.Move(temporary, path);
            // If the text read back differs, the backup is kept and its path goes into the error,
            // so the previous content can still be recovered.
            if (await File.ReadAllTextAsync(path) != value) throw new IOException($"导出校验失败；原文件备份保留在：{backup}");
            if (File.Exists(backup)) File.Delete(backup);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static async Task<NoteRec> ReadAsync(string name, Stream stream, string category, CancellationToken ct = default)
    {
        // Only the extension decides whether a file is accepted and which body format it gets. The
        // check is case-insensitive, so .MD also counts as markdown.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext != ".txt" && ext != ".md") throw new InvalidDataException($"只支持导入 .txt 和 .md 文件：{name}");
        using var bytes = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The limit is checked before each write, so the buffer never grows past
            // MaxImportBytes. For example, with 4,190,000 bytes held, a full 16,384-byte chunk
            // makes 4,206,384 and fails.
            if (bytes.Length + n > MaxImportBytes) throw new InvalidDataException($"文件超过 4 MB，无法导入：{name}");
            bytes.Write(buffer, 0, n);
        }
        var body = Decode(bytes.ToArray());
        // A NUL character after decoding is treated as binary content.
        if (body.Contains('\0')) throw new InvalidDataException($"文件包含二进制内容，无法作为文本导入：{name}");
        return new NoteRec { Title = Path.GetFileNameWithoutExtension(name), Body = body, BodyFormat = ext == ".md" ? "markdown" : "plain", Category = category };
    }
    public static string Decode(byte[] bytes)
    {
        // Marks are tested longest first. The UTF-32 little-endian mark starts with the same two
        // bytes as the UTF-16 little-endian mark, so the 4-byte check must come before the 2-byte
        // one.
        if (bytes.Length >= 4 && bytes[0] == 0xff && bytes[1] == 0xfe && bytes[2] == 0 && bytes[3] == 0)
            return new System.Text.UTF32Encoding(false, true, true).GetString(bytes, 4, bytes.Length - 4);
        if (bytes.Length >= 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0xfe && bytes[3] == 0xff)
            return new System.Text.UTF32Encoding(true, true, true).GetString(bytes, 4, bytes.Length - 4);
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe)
            return new System.Text.UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff)
            return new System.Text.UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
            return new System.Text.UTF8Encoding(false, true).GetString(bytes, 3, bytes.Length - 3);
        // With no mark, strict UTF-8 is tried first. Invalid sequences throw and trigger the
        // fallback, which needs the code-pages provider registered before code page 54936 can be
        // fetched.
        try { return new System.Text.UTF8Encoding(false, true).GetString(bytes); }
        catch (System.Text.DecoderFallbackException)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return System.Text.Encoding.GetEncoding(54936, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback).GetString(bytes);
        }
    }
}
