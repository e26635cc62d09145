using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Mac;

[SupportedOSPlatform("macos")]
internal static class MacCursor
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";

    [DllImport(Objc)] private static extern nint objc_getClass(string name);
    [DllImport(Objc)] private static extern nint sel_registerName(string name);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint msg(nint recv, nint sel);

    /// <summary>
    /// Makes the shared arrow cursor the current cursor. A missing class or cursor, or any
    /// exception, leaves the cursor unchanged.
    /// </summary>
    public static void ResetToArrow()
    {
        try
        {
            var cls = objc_getClass("NSCursor");
            if (cls == nint.Zero) return;
            var arrow = msg(cls, sel_registerName("arrowCursor"));
            if (arrow == nint.Zero) return;
            msg(arrow, sel_registerName("set"));
        }
        catch { }
    }
}
