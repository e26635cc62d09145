using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;
using ComIDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>
/// Pastes "virtual" files from the Windows clipboard: files that exist only inside the program that
/// copied them (cloud drives, mail attachments, archives, phones), offered as FileGroupDescriptorW
/// plus one FileContents stream per item instead of paths.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsVirtualFilePaste
{
    public enum ConflictAction { Overwrite, KeepBoth, Skip }

    /// <summary>Done/Total count top-level items; Total 0 = not known yet; Fraction &lt; 0 = indeterminate.</summary>
    public readonly record struct PasteProgress(int Done, int Total, double Fraction);

    internal sealed record FileDesc(string Name, bool IsDir, long? Size, DateTime? Written);

    public static bool HasVirtualFiles()
    {
        uint f = RegisterClipboardFormat(DescriptorFormat);
        return f != 0 && IsClipboardFormatAvailable(f);
    }

    /// <summary>The distinct top-level names on the clipboard (a folder's name once, not each file in it).</summary>
    public static string[] PeekNames() => OnSta(() =>
    {
        if (OleGetClipboard(out var data) != 0 || data == null) return Array.Empty<string>();
        try { return TopNames(ReadDescriptors(data)); }
        finally { Marshal.ReleaseComObject(data); }
    });

    /// <summary>
    /// Writes every item into destDir, following the choice made for each conflicting top-level name
    /// (no entry = write as is). With includeConflictSkips the skipped names count in Total.
    /// Gives the top-level items written, their total and the first error.
    /// </summary>
    public static (int Done, int Total, string? Error) PasteFromDataObject(string destDir, bool includeConflictSkips,
        Dictionary<string, ConflictAction> conflicts, IProgress<PasteProgress>? progress, CancellationToken ct) => OnSta(() =>
    {
        progress?.Report(new PasteProgress(0, 0, -1));
        if (OleGetClipboard(out var data) != 0 || data == null) return (0, 0, "无法读取剪贴板");
        try
        {
            var items = ReadDescriptors(data);
            var tops = TopNames(items);
            int total = tops.Count(t => includeConflictSkips || Action(conflicts, t) != ConflictAction.Skip);
            progress?.Report(new PasteProgress(1, 0, -1));
            var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? error = null;
            for (int i = 0; i < items.Count; i++)
            {
                var top = TopOf(items[i].Name);
                var target = TargetFor(items[i].Name, items[i].IsDir, destDir, conflicts, renamed);
                if (target == null) continue;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    if (items[i].IsDir) Directory.CreateDirectory(target);
                    else WriteContents(data, i, items[i], target, ct);
                    written.Add(top);
                }
                catch (OperationCanceledException)
                {
                    // The name being written when the paste was cancelled is not finished.
                    failed.Add(top);
                    break;
                }
                catch (Exception ex)
                {
                    failed.Add(top);
                    error ??= items[i].Name + "：" + ex.Message;
                }
                progress?.Report(new PasteProgress(written.Count(t => !failed.Contains(t)), total, (i + 1.0) / items.Count));
            }
            int done = written.Count(t => !failed.Contains(t));
            return (done, total, error);
        }
        catch (COMException ex) { return (0, 0, "剪贴板源拒绝提供数据：" + ex.Message); }
        finally { Marshal.ReleaseComObject(data); }
    });

    // ---- rules (plain logic) ----

    private static ConflictAction Action(Dictionary<string, ConflictAction> conflicts, string top) =>
        conflicts.TryGetValue(top, out var a) ? a : ConflictAction.Overwrite;

    internal static string TopOf(string name) => name.Split('\\', '/')[0];

    internal static string[] TopNames(List<FileDesc> items) =>
        items.Select(x => TopOf(x.Name)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// The file a clipboard item goes to, or null when its top-level name is skipped. Keep-both gives
    /// the top-level name the first free "name (2).ext" once, and everything under it follows.
    /// Parent references in names are dropped, so nothing lands outside destDir.
    /// </summary>
    internal static string? TargetFor(string name, bool isDir, string destDir,
        Dictionary<string, ConflictAction> conflicts, Dictionary<string, string> renamed)
    {
        var parts = name.Split('\\', '/').Where(p => p.Length > 0 && p != "." && p != "..").ToArray();
        if (parts.Length == 0) return null;
        var top = parts[0];
        switch (Action(conflicts, top))
        {
            case ConflictAction.Skip: return null;
            case ConflictAction.KeepBoth:
                if (!renamed.TryGetValue(top, out var fresh))
                    renamed[top] = fresh = FreeName(destDir, top, isDir || parts.Length > 1);
                parts[0] = fresh;
                break;
        }
        return Path.Combine([destDir, .. parts]);
    }

    /// <summary>"a.txt" → "a (2).txt", "a (3).txt"…; a folder keeps dots in its name.</summary>
    internal static string FreeName(string destDir, string name, bool isDir)
    {
        string stem = isDir ? name : Path.GetFileNameWithoutExtension(name), ext = isDir ? "" : Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            var candidate = $"{stem} ({i}){ext}";
            var p = Path.Combine(destDir, candidate);
            if (!File.Exists(p) && !Directory.Exists(p)) return candidate;
        }
    }

    /// <summary>FILEGROUPDESCRIPTORW: a count, then FILEDESCRIPTORW records of 592 bytes each.</summary>
    internal static List<FileDesc> ParseDescriptors(byte[] b)
    {
        var list = new List<FileDesc>();
        if (b.Length < 4) return list;
        int count = BitConverter.ToInt32(b, 0);
        for (int i = 0; i < count && 4 + (i + 1) * 592 <= b.Length; i++)
        {
            int o = 4 + i * 592;
            uint flags = BitConverter.ToUInt32(b, o), attrs = BitConverter.ToUInt32(b, o + 36);
            var name = Encoding.Unicode.GetString(b, o + 72, 520);
            int nul = name.IndexOf('\0');
            if (nul >= 0) name = name[..nul];
            bool isDir = (flags & FD_ATTRIBUTES) != 0 && (attrs & FILE_ATTRIBUTE_DIRECTORY) != 0;
            long? size = (flags & FD_FILESIZE) != 0 ? ((long)BitConverter.ToUInt32(b, o + 64) << 32) | BitConverter.ToUInt32(b, o + 68) : null;
            DateTime? written = (flags & FD_WRITESTIME) != 0 ? FromFileTime(BitConverter.ToInt64(b, o + 56)) : null;
            list.Add(new FileDesc(name, isDir, size, written));
        }
        return list;
    }

    private static DateTime? FromFileTime(long ft)
    {
        try { return ft > 0 ? DateTime.FromFileTime(ft) : null; } catch { return null; }
    }

    // ---- OLE ----

    private const string DescriptorFormat = "FileGroupDescriptorW", ContentsFormat = "FileContents";
    private const uint FD_ATTRIBUTES = 0x4, FD_WRITESTIME = 0x20, FD_FILESIZE = 0x40, FILE_ATTRIBUTE_DIRECTORY = 0x10;

    private static List<FileDesc> ReadDescriptors(ComIDataObject data)
    {
        var fmt = Format(DescriptorFormat, -1, TYMED.TYMED_HGLOBAL);
        data.GetData(ref fmt, out var medium);
        try { return ParseDescriptors(GlobalBytes(medium.unionmember, -1)); }
        finally { ReleaseStgMedium(ref medium); }
    }

    private static void WriteContents(ComIDataObject data, int index, FileDesc item, string target, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var fmt = Format(ContentsFormat, index, TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL);
        data.GetData(ref fmt, out var medium);
        bool complete = false;
        try
        {
            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                if (medium.tymed == TYMED.TYMED_HGLOBAL)
                    file.Write(GlobalBytes(medium.unionmember, item.Size ?? -1));
                else if (medium.tymed == TYMED.TYMED_ISTREAM)
                {
                    var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                    try { CopyStream(stream, file, ct); }
                    finally { Marshal.ReleaseComObject(stream); }
                }
                else throw new IOException("剪贴板源给出了不支持的数据格式");
            }
            if (item.Written is DateTime w) File.SetLastWriteTime(target, w);
            complete = true;
        }
        finally
        {
            ReleaseStgMedium(ref medium);
            if (!complete) try { File.Delete(target); } catch { }
        }
    }

    private static unsafe void CopyStream(IStream src, FileStream dst, CancellationToken ct)
    {
        var buf = new byte[1 << 20];
        int read;
        do
        {
            ct.ThrowIfCancellationRequested();
            read = 0;
            src.Read(buf, buf.Length, (IntPtr)(&read));
            dst.Write(buf, 0, read);
        } while (read > 0);
    }

    private static byte[] GlobalBytes(IntPtr hglobal, long size)
    {
        long avail = (long)GlobalSize(hglobal);
        int n = (int)(size >= 0 ? Math.Min(size, avail) : avail);
        var p = GlobalLock(hglobal);
        if (p == IntPtr.Zero) return Array.Empty<byte>();
        try { var b = new byte[n]; Marshal.Copy(p, b, 0, n); return b; }
        finally { GlobalUnlock(hglobal); }
    }

    private static FORMATETC Format(string name, int index, TYMED tymed) => new()
    {
        cfFormat = unchecked((short)RegisterClipboardFormat(name)), dwAspect = DVASPECT.DVASPECT_CONTENT,
        lindex = index, ptd = IntPtr.Zero, tymed = tymed
    };

    /// <summary>The OLE clipboard wants a single-threaded apartment; the callers run on pool threads.</summary>
    private static T OnSta<T>(Func<T> work)
    {
        T result = default!;
        Exception? error = null;
        var t = new Thread(() =>
        {
            OleInitialize(IntPtr.Zero);
            try { result = work(); }
            catch (Exception ex) { error = ex; }
            finally { OleUninitialize(); }
        }) { IsBackground = true, Name = "VirtualFilePaste" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (error != null) throw new IOException(error.Message, error);
        return result;
    }

    [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] private static extern void OleUninitialize();
    [DllImport("ole32.dll")] private static extern int OleGetClipboard(out ComIDataObject data);
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr mem);
}
