using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Windows;

/// <summary>
/// Drags local files out to Explorer, the desktop and other programs with the shell's own data
/// object (the same formats Explorer offers) and its drag loop, drag image included.
/// Call it on the UI thread (an STA); it returns when the drop is done.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsShellDragSource
{
    public enum DragResult { None, Copy, Move, Link, Cancelled, Failed }

    public static DragResult DoDragDrop(nint hwnd, List<string> paths, out string error)
    {
        error = "";
        var pidls = new List<IntPtr>();
        IntPtr parent = IntPtr.Zero, data = IntPtr.Zero;
        int ole = OleInitialize(IntPtr.Zero);
        try
        {
            foreach (var p in paths)
            {
                int hr = SHParseDisplayName(p, IntPtr.Zero, out var pidl, 0, out _);
                if (hr != 0 || pidl == IntPtr.Zero) { error = $"无法识别 {p}（0x{hr:X8}）"; return DragResult.Failed; }
                pidls.Add(pidl);
            }
            if (pidls.Count == 0) { error = "没有可拖出的文件"; return DragResult.Failed; }

            // Items of one folder are given relative to it, as Explorer does; otherwise as absolute
            // ids under the desktop.
            var dirs = paths.Select(p => Path.GetDirectoryName(p.TrimEnd('\\', '/'))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            IntPtr[] items = pidls.ToArray();
            if (dirs.Count == 1 && dirs[0] != null && SHParseDisplayName(dirs[0]!, IntPtr.Zero, out parent, 0, out _) == 0)
                items = pidls.Select(ILFindLastID).ToArray();
            else parent = IntPtr.Zero;

            var iid = IID_IDataObject;
            int created = SHCreateDataObject(parent, (uint)items.Length, items, IntPtr.Zero, ref iid, out data);
            if (created != 0 || data == IntPtr.Zero) { error = $"SHCreateDataObject 0x{created:X8}"; return DragResult.Failed; }

            int res = SHDoDragDrop(hwnd, data, IntPtr.Zero, DROPEFFECT_COPY | DROPEFFECT_MOVE | DROPEFFECT_LINK, out uint effect);
            if (res == DRAGDROP_S_CANCEL) return DragResult.Cancelled;
            if (res != DRAGDROP_S_DROP && res != 0) { error = $"SHDoDragDrop 0x{res:X8}"; return DragResult.Failed; }
            return effect switch
            {
                DROPEFFECT_MOVE => DragResult.Move,
                DROPEFFECT_LINK => DragResult.Link,
                DROPEFFECT_COPY => DragResult.Copy,
                _ => DragResult.None
            };
        }
        catch (Exception ex) { error = ex.Message; return DragResult.Failed; }
        finally
        {
            if (data != IntPtr.Zero) Marshal.Release(data);
            if (parent != IntPtr.Zero) CoTaskMemFree(parent);
            foreach (var p in pidls) CoTaskMemFree(p);
            if (ole >= 0) OleUninitialize();
        }
    }

    private const uint DROPEFFECT_COPY = 1, DROPEFFECT_MOVE = 2, DROPEFFECT_LINK = 4;
    private const int DRAGDROP_S_DROP = 0x00040100, DRAGDROP_S_CANCEL = 0x00040101;
    private static readonly Guid IID_IDataObject = new("0000010e-0000-0000-C000-000000000046");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, IntPtr bindCtx, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);
    [DllImport("shell32.dll")] private static extern IntPtr ILFindLastID(IntPtr pidl);
    [DllImport("shell32.dll")]
    private static extern int SHCreateDataObject(IntPtr pidlFolder, uint cidl, IntPtr[] apidl, IntPtr pdtInner, ref Guid riid, out IntPtr ppv);
    [DllImport("shell32.dll")] private static extern int SHDoDragDrop(IntPtr hwnd, IntPtr data, IntPtr dropSource, uint okEffects, out uint effect);
    [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] private static extern void OleUninitialize();
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(IntPtr p);
}
