using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>
/// The Windows clipboard: WM_CLIPBOARDUPDATE on a message-only window for the history, and direct
/// reads and writes of files (CF_HDROP), images (PNG / CF_DIB) and text (CF_UNICODETEXT).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsClipboardMonitor : IClipboardMonitor
{
    private const uint WM_CLIPBOARDUPDATE = 0x031D, CF_UNICODETEXT = 13, CF_HDROP = 15, CF_DIB = 8, GMEM_MOVEABLE = 0x2;

    private readonly object _gate = new();
    private MessageWindowThread? _window;
    private uint _lastSeq;

    public bool Supported => true;
    public event Action<ClipCapture>? Captured;

    /// <summary>Changes every time anything writes the clipboard.</summary>
    public static uint SequenceNumber() => GetClipboardSequenceNumber();

    /// <summary>Whether the program that put files on the clipboard cut them ("Preferred DropEffect" has DROPEFFECT_MOVE).</summary>
    public static bool PreferredDropIsMove()
    {
        uint f = RegisterClipboardFormat("Preferred DropEffect");
        if (f == 0 || !IsClipboardFormatAvailable(f) || !Open()) return false;
        try
        {
            var b = Read(f);
            return b != null && b.Length >= 4 && (BitConverter.ToUInt32(b, 0) & 2) != 0;
        }
        finally { CloseClipboard(); }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_window != null) return;
            _lastSeq = SequenceNumber();
            _window = new MessageWindowThread("ClipboardMonitor", OnMessage);
            _window.Invoke(() => AddClipboardFormatListener(_window.Hwnd));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_window == null) return;
            var w = _window;
            w.Invoke(() => RemoveClipboardFormatListener(w.Hwnd));
            w.Dispose();
            _window = null;
        }
    }

    private bool OnMessage(uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg != WM_CLIPBOARDUPDATE) return false;
        // One write can raise several updates; the sequence number tells a new content apart.
        uint seq = SequenceNumber();
        if (seq == _lastSeq) return true;
        _lastSeq = seq;
        // The program that wrote may still hold the clipboard for a moment.
        Thread.Sleep(50);
        var cap = ReadNow();
        if (cap != null) Captured?.Invoke(cap);
        return true;
    }

    /// <summary>Files first, then an image, then text; null when none of those is there.</summary>
    public ClipCapture? ReadNow()
    {
        if (!Open()) return null;
        try
        {
            if (IsClipboardFormatAvailable(CF_HDROP) && ReadFiles() is { Length: > 0 } files)
                return new ClipCapture { Kind = "files", Files = files, Text = string.Join("\n", files) };
            uint pngFormat = RegisterClipboardFormat("PNG");
            if (pngFormat != 0 && IsClipboardFormatAvailable(pngFormat) && Read(pngFormat) is { Length: > 0 } png)
                return new ClipCapture { Kind = "image", ImagePng = png };
            if (IsClipboardFormatAvailable(CF_DIB) && Read(CF_DIB) is { } dib && DibToPng(dib) is { } fromDib)
                return new ClipCapture { Kind = "image", ImagePng = fromDib };
            if (IsClipboardFormatAvailable(CF_UNICODETEXT) && Read(CF_UNICODETEXT) is { } text)
            {
                var s = Encoding.Unicode.GetString(text);
                int nul = s.IndexOf('\0');
                if (nul >= 0) s = s[..nul];
                if (s.Length > 0) return new ClipCapture { Kind = "text", Text = s };
            }
            return null;
        }
        catch (Exception ex) { Program.LogCrash("WindowsClipboardMonitor.ReadNow", ex); return null; }
        finally { CloseClipboard(); }
    }

    public bool HasContent()
    {
        uint png = RegisterClipboardFormat("PNG");
        return IsClipboardFormatAvailable(CF_HDROP) || IsClipboardFormatAvailable(CF_DIB) || IsClipboardFormatAvailable(CF_UNICODETEXT)
            || png != 0 && IsClipboardFormatAvailable(png);
    }

    public void SetText(string text) => Write((CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0")));

    public void SetFiles(string[] paths)
    {
        var dropEffect = RegisterClipboardFormat("Preferred DropEffect");
        Write((CF_HDROP, DropFiles(paths)), (dropEffect, BitConverter.GetBytes(1u /*DROPEFFECT_COPY*/)));
    }

    public void SetImage(byte[] png) => ScreenInterop.SetClipboardImage(png, IntPtr.Zero);

    /// <summary>DROPFILES (20 bytes, wide names) followed by the paths, each NUL-ended, and a final NUL.</summary>
    internal static byte[] DropFiles(string[] paths)
    {
        var names = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var b = new byte[20 + names.Length];
        BitConverter.TryWriteBytes(b.AsSpan(0), 20);
        BitConverter.TryWriteBytes(b.AsSpan(16), 1);
        names.CopyTo(b, 20);
        return b;
    }

    /// <summary>
    /// A CF_DIB (BITMAPINFOHEADER, optional colour masks, 24- or 32-bit rows, bottom-up unless the
    /// height is negative) as top-down BGRA; null for the palette and compressed kinds.
    /// </summary>
    internal static byte[]? DibToBgra(byte[] dib, out int width, out int height)
    {
        width = height = 0;
        if (dib.Length < 40) return null;
        int headerSize = BitConverter.ToInt32(dib, 0), w = BitConverter.ToInt32(dib, 4), h = BitConverter.ToInt32(dib, 8);
        int bpp = BitConverter.ToUInt16(dib, 14), compression = BitConverter.ToInt32(dib, 16);
        if (w <= 0 || h == 0 || bpp is not (24 or 32) || compression is not (0 or 3)) return null;
        // BI_BITFIELDS with the short header puts three masks after it.
        int offset = headerSize + (compression == 3 && headerSize == 40 ? 12 : 0);
        bool bottomUp = h > 0;
        h = Math.Abs(h);
        int stride = (w * bpp / 8 + 3) & ~3;
        if (dib.Length < offset + stride * h) return null;
        var px = new byte[w * h * 4];
        bool anyAlpha = false;
        for (int y = 0; y < h; y++)
        {
            int src = offset + (bottomUp ? h - 1 - y : y) * stride;
            for (int x = 0; x < w; x++)
            {
                int s = src + x * bpp / 8, d = (y * w + x) * 4;
                px[d] = dib[s]; px[d + 1] = dib[s + 1]; px[d + 2] = dib[s + 2];
                px[d + 3] = bpp == 32 ? dib[s + 3] : (byte)255;
                anyAlpha |= px[d + 3] != 0;
            }
        }
        // Most 32-bit DIBs leave the alpha byte at zero: they are opaque.
        if (!anyAlpha) for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        width = w; height = h;
        return px;
    }

    private static byte[]? DibToPng(byte[] dib)
    {
        var px = DibToBgra(dib, out int w, out int h);
        if (px == null) return null;
        using var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using (var fb = wb.Lock())
            for (int y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, fb.Address + y * fb.RowBytes, w * 4);
        using var ms = new MemoryStream();
        wb.Save(ms);
        return ms.ToArray();
    }

    private static string[] ReadFiles()
    {
        var h = GetClipboardData(CF_HDROP);
        if (h == IntPtr.Zero) return [];
        uint n = DragQueryFile(h, 0xFFFFFFFF, null, 0);
        var list = new string[n];
        for (uint i = 0; i < n; i++)
        {
            var sb = new StringBuilder((int)DragQueryFile(h, i, null, 0) + 1);
            DragQueryFile(h, i, sb, (uint)sb.Capacity);
            list[i] = sb.ToString();
        }
        return list;
    }

    private static byte[]? Read(uint format)
    {
        var h = GetClipboardData(format);
        if (h == IntPtr.Zero) return null;
        var p = GlobalLock(h);
        if (p == IntPtr.Zero) return null;
        try
        {
            var b = new byte[(int)GlobalSize(h)];
            Marshal.Copy(p, b, 0, b.Length);
            return b;
        }
        finally { GlobalUnlock(h); }
    }

    private static void Write(params (uint Format, byte[] Data)[] items)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            foreach (var (format, data) in items)
            {
                if (format == 0) continue;
                var mem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
                var p = GlobalLock(mem);
                if (p == IntPtr.Zero) { GlobalFree(mem); continue; }
                Marshal.Copy(data, 0, p, data.Length);
                GlobalUnlock(mem);
                if (SetClipboardData(format, mem) == IntPtr.Zero) GlobalFree(mem);
            }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another program may hold the clipboard for a moment.</summary>
    private static bool Open()
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder? file, uint size);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr mem);
}
