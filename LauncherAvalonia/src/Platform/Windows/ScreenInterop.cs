using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>Screen capture and image copy for the screenshot tool (GDI and the Win32 clipboard).</summary>
[SupportedOSPlatform("windows")]
public static class ScreenInterop
{
    /// <summary>
    /// Grabs a rectangle of the virtual desktop in physical pixels. Gives the PNG, the pixels as ints
    /// (R in bits 16-23, G in 8-15, B in 0-7, row-major) for the colour picker, and the size; an empty
    /// PNG when the grab failed.
    /// </summary>
    public static (byte[] Png, int[]? Pixels, int Width, int Height) CaptureScreenEx(int x, int y, int w, int h)
    {
        if (w <= 0 || h <= 0) return (Array.Empty<byte>(), null, 0, 0);
        IntPtr screen = GetDC(IntPtr.Zero), mem = IntPtr.Zero, dib = IntPtr.Zero, old = IntPtr.Zero;
        try
        {
            mem = CreateCompatibleDC(screen);
            var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            dib = CreateDIBSection(screen, ref bi, 0, out var bits, IntPtr.Zero, 0);
            if (mem == IntPtr.Zero || dib == IntPtr.Zero) return (Array.Empty<byte>(), null, 0, 0);
            old = SelectObject(mem, dib);
            // CAPTUREBLT takes layered (translucent) windows into the picture too.
            if (!BitBlt(mem, 0, 0, w, h, screen, x, y, SRCCOPY | CAPTUREBLT)) return (Array.Empty<byte>(), null, 0, 0);
            GdiFlush();
            var px = new int[w * h];
            Marshal.Copy(bits, px, 0, px.Length);
            // The screen has no alpha: every pixel is opaque.
            for (int i = 0; i < px.Length; i++) px[i] |= unchecked((int)0xFF000000);
            using var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using (var fb = wb.Lock())
                for (int row = 0; row < h; row++)
                    Marshal.Copy(px, row * w, fb.Address + row * fb.RowBytes, w);
            using var ms = new MemoryStream();
            wb.Save(ms);
            return (ms.ToArray(), px, w, h);
        }
        catch (Exception ex)
        {
            Program.LogCrash("ScreenInterop.CaptureScreenEx", ex);
            return (Array.Empty<byte>(), null, 0, 0);
        }
        finally
        {
            if (old != IntPtr.Zero) SelectObject(mem, old);
            if (dib != IntPtr.Zero) DeleteObject(dib);
            if (mem != IntPtr.Zero) DeleteDC(mem);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>Puts a PNG on the clipboard as "PNG" (keeps transparency) and as CF_DIB (for every other program).</summary>
    public static bool SetClipboardImage(byte[] png, nint hwnd)
    {
        if (png == null || png.Length == 0) return false;
        byte[] dib;
        try { dib = ToDib(png); }
        catch (Exception ex) { Program.LogCrash("ScreenInterop.SetClipboardImage", ex); return false; }
        // Another program may hold the clipboard for a moment.
        for (int attempt = 0; !OpenClipboard(hwnd); attempt++)
        {
            if (attempt >= 10) return false;
            Thread.Sleep(30);
        }
        try
        {
            EmptyClipboard();
            bool ok = Put(CF_DIB, dib);
            uint pngFormat = RegisterClipboardFormat("PNG");
            if (pngFormat != 0) Put(pngFormat, png);
            return ok;
        }
        finally { CloseClipboard(); }
    }

    /// <summary>A bottom-up 32-bit BITMAPINFOHEADER + pixels, as CF_DIB wants.</summary>
    private static byte[] ToDib(byte[] png)
    {
        using var src = new Bitmap(new MemoryStream(png));
        int w = src.PixelSize.Width, h = src.PixelSize.Height, stride = w * 4;
        var px = new byte[stride * h];
        var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
        try { src.CopyPixels(new PixelRect(src.PixelSize), pin.AddrOfPinnedObject(), px.Length, stride); }
        finally { pin.Free(); }
        bool rgba = src.Format == PixelFormat.Rgba8888, premul = src.AlphaFormat == AlphaFormat.Premul;
        for (int i = 0; i < px.Length; i += 4)
        {
            if (rgba) (px[i], px[i + 2]) = (px[i + 2], px[i]);
            byte a = px[i + 3];
            // CF_DIB readers expect straight alpha.
            if (premul && a is > 0 and < 255)
                for (int c = 0; c < 3; c++) px[i + c] = (byte)Math.Min(255, px[i + c] * 255 / a);
        }
        var dib = new byte[40 + px.Length];
        BitConverter.TryWriteBytes(dib.AsSpan(0), 40);
        BitConverter.TryWriteBytes(dib.AsSpan(4), w);
        BitConverter.TryWriteBytes(dib.AsSpan(8), h);
        BitConverter.TryWriteBytes(dib.AsSpan(12), (short)1);
        BitConverter.TryWriteBytes(dib.AsSpan(14), (short)32);
        BitConverter.TryWriteBytes(dib.AsSpan(20), px.Length);
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(px, (h - 1 - row) * stride, dib, 40 + row * stride, stride);
        return dib;
    }

    private static bool Put(uint format, byte[] data)
    {
        var mem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
        if (mem == IntPtr.Zero) return false;
        var p = GlobalLock(mem);
        if (p == IntPtr.Zero) { GlobalFree(mem); return false; }
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(mem);
        // The clipboard owns the memory once SetClipboardData succeeds.
        if (SetClipboardData(format, mem) != IntPtr.Zero) return true;
        GlobalFree(mem);
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
    }

    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000, CF_DIB = 8, GMEM_MOVEABLE = 0x2;

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr mem);
}

/// <summary>A visible top-level window and its visible child controls, in physical screen pixels.</summary>
public sealed record WindowNode(PixelRect Rect, IReadOnlyList<PixelRect> Children);

/// <summary>The windows the screenshot tool snaps to, front to back (EnumWindows gives Z order).</summary>
[SupportedOSPlatform("windows")]
public static class WindowEnum
{
    public static IEnumerable<WindowNode> TopLevelTree()
    {
        var tops = new List<IntPtr>();
        EnumWindows((h, _) => { tops.Add(h); return true; }, IntPtr.Zero);
        var result = new List<WindowNode>();
        foreach (var h in tops)
        {
            if (!IsWindowVisible(h) || IsIconic(h) || Cloaked(h)) continue;
            // The DWM frame is the visible edge; GetWindowRect would include the invisible resize border.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0 && !GetWindowRect(h, out r))
                continue;
            var rect = ToPixelRect(r);
            if (rect.Width <= 1 || rect.Height <= 1) continue;
            var kids = new List<PixelRect>();
            EnumChildWindows(h, (c, _) =>
            {
                if (IsWindowVisible(c) && GetWindowRect(c, out var cr))
                {
                    var k = ToPixelRect(cr).Intersect(rect);
                    if (k.Width > 1 && k.Height > 1) kids.Add(k);
                }
                return true;
            }, IntPtr.Zero);
            result.Add(new WindowNode(rect, kids));
        }
        return result;
    }

    private static PixelRect ToPixelRect(RECT r) => new(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));

    private static bool Cloaked(IntPtr h) => DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int v, 4) == 0 && v != 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
}
