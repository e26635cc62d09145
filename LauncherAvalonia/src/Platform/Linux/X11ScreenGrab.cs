/*
 * Reads the pointer position and copies a rectangle of the default root window straight through
 * libX11, with each call opening its own display connection and closing it in a finally block.
 * Grab fetches a ZPixmap image and reads its layout from the native XImage struct at fixed
 * offsets. It then repacks every pixel into opaque BGRA using the channel masks and encodes the
 * result as PNG through an Avalonia WriteableBitmap. Failures, thrown exceptions and non-Linux
 * hosts all end in false or an empty array rather than an exception.
 */
using System;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Minimal X11 screen-grab helper built on libX11.
/// </summary>
internal static class X11ScreenGrab
{
    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string? display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable,
        int x, int y, uint width, uint height, ulong planeMask, int format);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern bool XQueryPointer(IntPtr display, IntPtr w, out IntPtr root, out IntPtr child,
        out int rootX, out int rootY, out int winX, out int winY, out uint mask);

    /// <summary>
    /// Reports the pointer position in root-window coordinates; x and y are zeroed first so they
    /// hold a defined value on every false return.
    /// </summary>
    public static bool TryGetCursorPos(out int x, out int y)
    {
        x = y = 0;
        if (!OperatingSystem.IsLinux()) return false;
        IntPtr dpy = IntPtr.Zero;
        try
        {
            dpy = XOpenDisplay(null);
            if (dpy == IntPtr.Zero) return false;
            var root = XDefaultRootWindow(dpy);
            // XQueryPointer returns false when the pointer sits on a different screen from this
            // root, so such a position is reported as failure; the child window, window-relative
            // coordinates and button mask are discarded.
            if (!XQueryPointer(dpy, root, out _, out _, out int rootX, out int rootY, out _, out _, out _)) return false;
            x = rootX;
            y = rootY;
            return true;
        }
        catch { return false; }
        finally { if (dpy != IntPtr.Zero) { try { XCloseDisplay(dpy); } catch { } } }
    }

    /// <summary>
    /// Xlib format value asking XGetImage for packed pixels rather than separate bit planes.
    /// </summary>
    private const int ZPixmap = 2;

    // XImage field offsets on x86_64 (LP64):
    //   0  int width
    //   4  int height
    //   8  int xoffset
    //  12  int format
    //  16  char *data
    //  24  int byte_order
    //  28  int bitmap_unit
    //  32  int bitmap_bit_order
    //  36  int bitmap_pad
    //  40  int depth
    //  44  int bytes_per_line
    //  48  int bits_per_pixel
    //  56  unsigned long red_mask
    //  64  unsigned long green_mask
    //  72  unsigned long blue_mask
    const int OFF_BYTES_PER_LINE = 44;
    /// <summary>
    /// These offsets pick out only the fields Grab reads and match only the 64-bit layout listed
    /// above, where data is an 8-byte pointer and the masks are 8-byte longs.
    /// </summary>
    const int OFF_BITS_PER_PIXEL = 48;
    const int OFF_DATA = 16;
    const int OFF_RED_MASK = 56;
    const int OFF_GREEN_MASK = 64;
    const int OFF_BLUE_MASK = 72;

    /// <summary>
    /// Returns PNG bytes for the w by h area at (x, y), or an empty array when either size is not
    /// positive, no display or image is obtained, or the depth is neither 24 nor 32 bits.
    /// </summary>
    public static byte[] Grab(int x, int y, int w, int h)
    {
        if (!OperatingSystem.IsLinux()) return Array.Empty<byte>();
        if (w <= 0 || h <= 0) return Array.Empty<byte>();

        IntPtr dpy = IntPtr.Zero;
        IntPtr img = IntPtr.Zero;
        try
        {
            dpy = XOpenDisplay(null);
            if (dpy == IntPtr.Zero) return Array.Empty<byte>();
            var root = XDefaultRootWindow(dpy);
            // A plane mask of all ones requests every bit plane, so the full pixel value comes
            // back.
            img = XGetImage(dpy, root, x, y, (uint)w, (uint)h, ulong.MaxValue, ZPixmap);
            if (img == IntPtr.Zero) return Array.Empty<byte>();

            int bytesPerLine = System.Runtime.InteropServices.Marshal.ReadInt32(img, OFF_BYTES_PER_LINE);
            int bitsPerPixel = System.Runtime.InteropServices.Marshal.ReadInt32(img, OFF_BITS_PER_PIXEL);
            var dataPtr = System.Runtime.InteropServices.Marshal.ReadIntPtr(img, OFF_DATA);
            ulong rMask = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(img, OFF_RED_MASK);
            ulong gMask = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(img, OFF_GREEN_MASK);
            ulong bMask = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(img, OFF_BLUE_MASK);

            // The unpacking loop reads only 3 or 4 bytes per pixel, so other depths are refused
            // here.
            if (dataPtr == IntPtr.Zero || bytesPerLine <= 0 || (bitsPerPixel != 32 && bitsPerPixel != 24)) return Array.Empty<byte>();

            // Default masks if the server returned 0.
            if (rMask == 0 || gMask == 0 || bMask == 0) { rMask = 0xFF0000; gMask = 0xFF00; bMask = 0xFF; }

            // Each shift moves a channel down to bit 0: red mask 0xFF0000 gives 16, so pixel
            // 0x336699 yields red 0x33, green 0x66 and blue 0x99.
            int rShift = TrailingZeros(rMask);
            int gShift = TrailingZeros(gMask);
            int bShift = TrailingZeros(bMask);
            int bypp = bitsPerPixel / 8;

            // bytes_per_line can exceed w * bypp because of row padding, so whole padded rows are
            // copied and each source row starts at row * bytesPerLine.
            long total = (long)bytesPerLine * h;
            var raw = new byte[total];
            System.Runtime.InteropServices.Marshal.Copy(dataPtr, raw, 0, (int)Math.Min(total, int.MaxValue));

            // Convert to BGRA (Avalonia's Bgra8888).
            var bgra = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
            {
                int srcOff = row * bytesPerLine;
                int dstOff = row * w * 4;
                for (int px = 0; px < w; px++)
                {
                    // Bytes are assembled low byte first; with 24-bit pixels the top byte stays
                    // zero.
                    uint pixel = bypp == 4
                        ? (uint)(raw[srcOff] | (raw[srcOff + 1] << 8) | (raw[srcOff + 2] << 16) | (raw[srcOff + 3] << 24))
                        : (uint)(raw[srcOff] | (raw[srcOff + 1] << 8) | (raw[srcOff + 2] << 16));
                    bgra[dstOff + 0] = (byte)((pixel & bMask) >> bShift); // B
                    bgra[dstOff + 1] = (byte)((pixel & gMask) >> gShift); // G
                    bgra[dstOff + 2] = (byte)((pixel & rMask) >> rShift); // R
                    bgra[dstOff + 3] = 255; // Alpha
                    srcOff += bypp;
                    dstOff += 4;
                }
            }

            // Encode as PNG via Avalonia WriteableBitmap
            using var wb = new Avalonia.Media.Imaging.WriteableBitmap(
                new Avalonia.PixelSize(w, h),
                new Avalonia.Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
            // The locked framebuffer's RowBytes may differ from w * 4, so the rows are copied one
            // at a time to their own stride.
            using (var fb = wb.Lock())
            {
                for (int row = 0; row < h; row++)
                    System.Runtime.InteropServices.Marshal.Copy(bgra, row * w * 4, fb.Address + row * fb.RowBytes, w * 4);
            }
            using var ms = new System.IO.MemoryStream();
            wb.Save(ms);
            return ms.ToArray();
        }
        catch { return Array.Empty<byte>(); }
        finally
        {
            if (img != IntPtr.Zero)
            {
                try
                {
                    // Free the pixel buffer explicitly — XDestroyImage isn't
                    // exported by libX11.so.6, so XFree is the reliable path.
                    var pixels = System.Runtime.InteropServices.Marshal.ReadIntPtr(img, OFF_DATA);
                    // The data pointer is read from the struct before img itself is freed, since
                    // the struct cannot be read afterwards.
                    if (pixels != IntPtr.Zero) XFree(pixels);
                }
                catch { }
                try { XFree(img); } catch { }
            }
            if (dpy != IntPtr.Zero) { try { XCloseDisplay(dpy); } catch { } }
        }
    }

    /// <summary>
    /// Counts zero bits below the lowest set bit, for example 8 for 0xFF00; zero returns 0 so the
    /// loop cannot run forever.
    /// </summary>
    private static int TrailingZeros(ulong v)
    {
        if (v == 0) return 0;
        int n = 0;
        while ((v & 1) == 0) { v >>= 1; n++; }
        return n;
    }
}
