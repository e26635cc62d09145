using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia;

/// <summary>
/// The icons the OS shows for a file type, a folder or one file: the shell's icons on Windows,
/// the freedesktop icon theme on Linux. Null where the OS gives none; callers then fall back to
/// the file-type images and glyphs. Icons are cached and shared, so callers must not dispose them.
/// </summary>
public static class ShellIcons
{
    private const int Small = 16, Large = 32, ExtraLarge = 48;
    private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap? ForFile(string ext, bool large) => ForType(false, ext, large ? Large : Small);

    public static Bitmap? ForFolder(bool large) => ForType(true, "", large ? Large : Small);

    public static Bitmap? ForExtraLarge(bool isDir, string ext) => ForType(isDir, ext, ExtraLarge);

    public static Bitmap? ForPath(string path, bool large) => ForOne(path, large ? Large : Small);

    public static Bitmap? ForPathExtraLarge(string path) => ForOne(path, ExtraLarge);

    private static Bitmap? ForType(bool isDir, string ext, int size) =>
        Cache.GetOrAdd((isDir ? "<dir>" : ext ?? "") + "|" + size, _ =>
            OperatingSystem.IsWindows() ? WindowsIcon(isDir ? "folder" : "x" + ext, isDir, true, size)
            : OperatingSystem.IsLinux() ? IconTheme.ForType(isDir, ext ?? "", size)
            : null);

    /// <summary>A file's own icon: a shortcut's or program's on Windows, a launcher's (.desktop) on Linux.</summary>
    private static Bitmap? ForOne(string path, int size)
    {
        if (OperatingSystem.IsWindows())
            return Cache.GetOrAdd(path + "|" + size, _ => WindowsIcon(path, Directory.Exists(path), false, size));
        if (OperatingSystem.IsLinux() && path.EndsWith(".desktop", StringComparison.OrdinalIgnoreCase))
            return Cache.GetOrAdd(path + "|" + size, _ => DesktopEntry.LoadIconBitmap(path, size));
        return ForType(Directory.Exists(path), Path.GetExtension(path), size);
    }

    // ---- Windows: SHGetFileInfo gives a 16 or 32 px icon; 48 is left to the callers' fallback. ----

    private static Bitmap? WindowsIcon(string path, bool isDir, bool byType, int size)
    {
        if (size > Large) return null;
        var info = new SHFILEINFO();
        uint flags = 0x100 /*SHGFI_ICON*/ | (size <= Small ? 1u /*SMALLICON*/ : 0u) | (byType ? 0x10u /*USEFILEATTRIBUTES*/ : 0u);
        if (SHGetFileInfo(path, isDir ? 0x10u : 0x80u, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            return null;
        try { return IconToBitmap(info.hIcon); }
        finally { DestroyIcon(info.hIcon); }
    }

    private static Bitmap? IconToBitmap(IntPtr hIcon)
    {
        if (!GetIconInfo(hIcon, out var ii)) return null;
        try
        {
            if (GetObject(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return null;
            int w = bm.bmWidth, h = bm.bmHeight;
            var bih = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var px = new byte[w * h * 4];
            var dc = GetDC(IntPtr.Zero);
            try { if (GetDIBits(dc, ii.hbmColor, 0, (uint)h, px, ref bih, 0) == 0) return null; }
            finally { ReleaseDC(IntPtr.Zero, dc); }
            // Icons without an alpha channel come with all-zero alpha: show them opaque.
            if (px.Where((_, i) => i % 4 == 3).All(a => a == 0))
                for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = wb.Lock()) Marshal.Copy(px, 0, fb.Address, px.Length);
            return wb;
        }
        finally
        {
            if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
            if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr hIcon);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr h, int size, out BITMAP bm);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bih, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
}
