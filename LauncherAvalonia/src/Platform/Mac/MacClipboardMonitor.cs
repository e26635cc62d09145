using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia.Media.Imaging;

namespace LauncherAvalonia.Platform.Mac;

/// <summary>
/// Polls the general pasteboard's changeCount every 700 ms on a background thread. On each change
/// it reads the content and raises Captured.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacClipboardMonitor : IClipboardMonitor
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";

    [DllImport(Objc)] private static extern nint objc_getClass(string name);
    [DllImport(Objc)] private static extern nint sel_registerName(string name);
    /// <summary>
    /// Each objc_msgSend overload must match the argument and return types of the selector it is
    /// used with.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint msg(nint recv, nint sel);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint msg(nint recv, nint sel, nint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint msg(nint recv, nint sel, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern long msg_long(nint recv, nint sel);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern bool msg_bool(nint recv, nint sel, nint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern bool msg_bool(nint recv, nint sel, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern ulong msg_ulong(nint recv, nint sel);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint msg_dataWithBytes(nint recv, nint sel, nint bytes, nint length);

    private static readonly nint clsNSPasteboard = objc_getClass("NSPasteboard");
    private static readonly nint clsNSString = objc_getClass("NSString");
    private static readonly nint clsNSURL = objc_getClass("NSURL");
    private static readonly nint clsNSData = objc_getClass("NSData");
    private static readonly nint clsNSArray = objc_getClass("NSArray");

    private static readonly nint selGeneralPasteboard = sel_registerName("generalPasteboard");
    private static readonly nint selChangeCount = sel_registerName("changeCount");
    private static readonly nint selTypes = sel_registerName("types");
    private static readonly nint selClearContents = sel_registerName("clearContents");
    private static readonly nint selStringForType = sel_registerName("stringForType:");
    private static readonly nint selSetStringForType = sel_registerName("setString:forType:");
    private static readonly nint selDataForType = sel_registerName("dataForType:");
    private static readonly nint selSetDataForType = sel_registerName("setData:forType:");
    private static readonly nint selWriteObjects = sel_registerName("writeObjects:");
    private static readonly nint selStringWithUTF8 = sel_registerName("stringWithUTF8String:");
    private static readonly nint selUTF8String = sel_registerName("UTF8String");
    private static readonly nint selFileURLWithPath = sel_registerName("fileURLWithPath:");
    private static readonly nint selPath = sel_registerName("path");
    private static readonly nint selContainsObject = sel_registerName("containsObject:");
    private static readonly nint selCount = sel_registerName("count");
    private static readonly nint selObjectAtIndex = sel_registerName("objectAtIndex:");
    private static readonly nint selDataWithBytes = sel_registerName("dataWithBytes:length:");
    private static readonly nint selBytes = sel_registerName("bytes");
    private static readonly nint selLength = sel_registerName("length");
    private static readonly nint selArrayWithObject = sel_registerName("arrayWithObject:");
    private static readonly nint selPropertyListForType = sel_registerName("propertyListForType:");

    private static readonly nint tFileUrl = NSStr("public.file-url");
    private static readonly nint tFilenames = NSStr("NSFilenamesPboardType");
    private static readonly nint tPng = NSStr("public.png");
    private static readonly nint tTiff = NSStr("public.tiff");
    private static readonly nint tString = NSStr("public.utf8-plain-text");

    public bool Supported => clsNSPasteboard != nint.Zero;

    public event Action<ClipCapture>? Captured;

    private Thread? _thread;
    private volatile bool _run;
    /// <summary>
    /// long.MinValue means unknown. ChangeCount also returns it when there is no general
    /// pasteboard.
    /// </summary>
    private long _lastChange = long.MinValue;

    public void Start()
    {
        if (_thread is not null || !Supported) return;
        _run = true;
        // Taking the baseline at Start keeps content already on the pasteboard from being
        // reported.
        try { _lastChange = ChangeCount(); } catch { _lastChange = long.MinValue; }
        _thread = new Thread(Loop) { IsBackground = true, Name = "ClipboardWatcherMac" };
        _thread.Start();
    }

    public void Stop() { _run = false; }

    private void Loop()
    {
        while (_run)
        {
            try
            {
                var cc = ChangeCount();
                if (cc != _lastChange)
                {
                    _lastChange = cc;
                    var cap = ReadNow();
                    // Captured is raised on the watcher thread, not the UI thread.
                    if (cap is not null) Captured?.Invoke(cap);
                }
            }
            catch { }
            // Exceptions are swallowed above so that one bad read never ends the loop.
            Thread.Sleep(700);
        }
        // Start refuses while _thread is set. A Start made after Stop, before the loop has noticed
        // it (up to 700 ms), does nothing.
        _thread = null;
    }

    private long ChangeCount()
    {
        var pb = msg(clsNSPasteboard, selGeneralPasteboard);
        if (pb == nint.Zero) return long.MinValue;
        return msg_long(pb, selChangeCount);
    }

    /// <summary>
    /// Returns the first non-empty kind in the order files, image, text. For files, Text also holds
    /// the paths joined with newlines.
    /// </summary>
    public ClipCapture? ReadNow()
    {
        if (!Supported) return null;
        var pb = msg(clsNSPasteboard, selGeneralPasteboard);
        if (pb == nint.Zero) return null;

        // 1) failid
        var files = ReadFiles(pb);
        if (files.Count > 0)
        {
            var arr = files.ToArray();
            return new ClipCapture
            {
                Kind = "files",
                Files = arr,
                Text = string.Join("\n", arr)
            };
        }

        // 2) pilt
        var img = ReadImagePng(pb);
        if (img is { Length: > 0 })
            return new ClipCapture { Kind = "image", ImagePng = img };

        // 3) tekst
        var txt = ReadText(pb);
        if (!string.IsNullOrEmpty(txt))
            return new ClipCapture { Kind = "text", Text = txt };

        return null;
    }

    public bool HasContent()
    {
        if (!Supported) return false;
        try
        {
            var pb = msg(clsNSPasteboard, selGeneralPasteboard);
            if (pb == nint.Zero) return false;
            var types = msg(pb, selTypes);
            if (types == nint.Zero) return false;
            return ArrayContains(types, tFileUrl) || ArrayContains(types, tFilenames) ||
                   ArrayContains(types, tPng) || ArrayContains(types, tTiff) ||
                   ArrayContains(types, tString);
        }
        catch { return false; }
    }

    /// <summary>
    /// The filename list is read first, and only paths that exist on disk are kept. The file URL
    /// type is tried only when that list yields nothing, and it gives at most one path.
    /// </summary>
    private List<string> ReadFiles(nint pb)
    {
        var list = new List<string>();

        // 1) failinimede loend
        try
        {
            var plist = msg(pb, selPropertyListForType, tFilenames);
            if (plist != nint.Zero)
            {
                var n = msg_long(plist, selCount);
                for (long i = 0; i < n; i++)
                {
                    var s = NSStringToManaged(msg(plist, selObjectAtIndex, (nint)i));
                    if (string.IsNullOrEmpty(s)) continue;
                    if (File.Exists(s) || Directory.Exists(s)) list.Add(s);
                }
            }
        }
        catch { }

        if (list.Count > 0) return list;

        // 2) üksik fail URL
        try
        {
            var u = NSStringToManaged(msg(pb, selStringForType, tFileUrl));
            if (!string.IsNullOrEmpty(u))
            {
                try
                {
                    var path = new Uri(u).LocalPath;
                    if (File.Exists(path) || Directory.Exists(path)) list.Add(path);
                }
                catch { }
            }
        }
        catch { }

        return list;
    }

    /// <summary>
    /// PNG is taken as is and TIFF is converted. A failed conversion returns null, so ReadNow moves
    /// on to text.
    /// </summary>
    private byte[]? ReadImagePng(nint pb)
    {
        var png = DataForType(pb, tPng);
        if (png is { Length: > 0 }) return png;

        var tiff = DataForType(pb, tTiff);
        if (tiff is { Length: > 0 }) return TiffToPng(tiff);

        return null;
    }

    private string? ReadText(nint pb)
    {
        try
        {
            var s = NSStringToManaged(msg(pb, selStringForType, tString));
            if (!string.IsNullOrEmpty(s)) return s;
        }
        catch { }
        try
        {
            // pbpaste is asked only when the native string is null or empty.
            var txt = RunText("pbpaste", Array.Empty<string>());
            if (!string.IsNullOrEmpty(txt)) return txt;
        }
        catch { }
        return null;
    }

    // ---------------------------------------------------------------
    // Set
    // ---------------------------------------------------------------
    public void SetText(string text)
    {
        if (text is null) text = "";
        // Without NSPasteboard the text is handed to pbcopy on stdin. The same happens when the
        // native write fails or throws.
        if (!Supported) { FeedStdin("pbcopy", Array.Empty<string>(), Encoding.UTF8.GetBytes(text)); return; }
        try
        {
            var pb = msg(clsNSPasteboard, selGeneralPasteboard);
            if (pb == nint.Zero) throw new InvalidOperationException("generalPasteboard nil");
            // clearContents must come before each write. It also changes changeCount, so a running
            // watcher reports the app's own writes as captures.
            msg_long(pb, selClearContents);
            var ns = NSStr(text);
            var ok = msg_bool(pb, selSetStringForType, ns, tString);
            if (!ok) FeedStdin("pbcopy", Array.Empty<string>(), Encoding.UTF8.GetBytes(text));
        }
        catch { FeedStdin("pbcopy", Array.Empty<string>(), Encoding.UTF8.GetBytes(text)); }
    }

    public void SetFiles(string[] paths)
    {
        if (paths is null || paths.Length == 0) return;
        if (!Supported) return;
        try
        {
            var pb = msg(clsNSPasteboard, selGeneralPasteboard);
            if (pb == nint.Zero) return;
            msg_long(pb, selClearContents);

            var arr = NewMutableArray();
            if (arr == nint.Zero) return;
            foreach (var p in paths)
            {
                var nsStr = NSStr(p);
                var url = msg(clsNSURL, selFileURLWithPath, nsStr);
                if (url != nint.Zero)
                    msg(arr, sel_registerName("addObject:"), url);
            }
            // The write result is ignored; a failure leaves the pasteboard cleared.
            msg_bool(pb, selWriteObjects, arr);
        }
        catch { }
    }

    public void SetImage(byte[] png)
    {
        if (png is null || png.Length == 0 || !Supported) return;
        try
        {
            var pb = msg(clsNSPasteboard, selGeneralPasteboard);
            if (pb == nint.Zero) return;
            msg_long(pb, selClearContents);
            var data = NSDataFromBytes(png);
            if (data == nint.Zero) return;
            msg_bool(pb, selSetDataForType, data, tPng);
        }
        catch { }
    }

    // ---------------------------------------------------------------
    // Abitood
    // ---------------------------------------------------------------
    private static nint NSStr(string s)
    {
        // alloc-wire bytes for NSString
        var bytes = Encoding.UTF8.GetBytes(s + "\0");
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return msg(clsNSString, selStringWithUTF8, ptr);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static string? NSStringToManaged(nint nsString)
    {
        if (nsString == nint.Zero) return null;
        var cstr = msg(nsString, selUTF8String);
        if (cstr == nint.Zero) return null;
        return Marshal.PtrToStringUTF8(cstr);
    }

    private static bool ArrayContains(nint nsArray, nint nsString)
    {
        if (nsArray == nint.Zero || nsString == nint.Zero) return false;
        return msg_bool(nsArray, selContainsObject, nsString);
    }

    private byte[]? DataForType(nint pb, nint type)
    {
        try
        {
            var d = msg(pb, selDataForType, type);
            if (d == nint.Zero) return null;
            var len = msg_long(d, selLength);
            // Empty data is treated the same as a missing type.
            if (len <= 0) return null;
            var ptr = msg(d, selBytes);
            if (ptr == nint.Zero) return null;
            var buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, (int)len);
            return buf;
        }
        catch { return null; }
    }

    private static nint NSDataFromBytes(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
            // dataWithBytes:length: copies the bytes, so the unmanaged buffer can be freed right
            // after.
            return msg_dataWithBytes(clsNSData, selDataWithBytes, ptr, data.Length);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static nint NewMutableArray()
    {
        var cls = objc_getClass("NSMutableArray");
        if (cls == nint.Zero) return nint.Zero;
        return msg(cls, sel_registerName("array"));
    }

    private static byte[]? TiffToPng(byte[] tiff)
    {
        if (tiff is null || tiff.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(tiff);
            using var bmp = new Bitmap(ms);
            using var o = new MemoryStream();
            // Avalonia's Bitmap.Save writes PNG, so the TIFF is re-encoded here.
            bmp.Save(o);
            return o.ToArray();
        }
        catch { return null; }
    }

    private static string? RunText(string exe, string[] args)
    {
        try
        {
            var si = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var a in args) si.ArgumentList.Add(a);
            using var p = Process.Start(si);
            if (p is null) return null;
            using var ms = new MemoryStream();
            // Stdout is drained before waiting so a full pipe cannot block pbpaste. If it has not
            // exited after 2500 ms, ExitCode throws and null is returned.
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit(2500);
            if (p.ExitCode != 0) return null;
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch { return null; }
    }

    private static void FeedStdin(string exe, string[] args, byte[] data)
    {
        try
        {
            var si = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            foreach (var a in args) si.ArgumentList.Add(a);
            using var p = Process.Start(si);
            if (p is null) return;
            // Closing stdin gives pbcopy end of input, which it needs before it writes and exits.
            using (var s = p.StandardInput.BaseStream)
            {
                s.Write(data, 0, data.Length);
            }
            p.WaitForExit(2500);
        }
        catch { }
    }
}
