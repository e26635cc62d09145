using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace LauncherAvalonia.Platform;

/// <summary>
/// The taskbar jump list (Windows only): the app id that groups the windows, and the frequent
/// and recent folders. Off Windows each call does nothing.
/// </summary>
public static class JumpList
{
    private const string AppId = "LightExplorer";
    private static readonly object Gate = new();

    public static void SetAppId()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { SetCurrentProcessExplicitAppUserModelID(AppId); } catch { }
    }

    /// <summary>Builds the list on its own STA thread and returns at once; each entry reopens its folder here.</summary>
    public static void Update(IEnumerable<(string Name, string Path)> top, IEnumerable<(string Name, string Path)> recent)
    {
        if (!OperatingSystem.IsWindows()) return;
        var a = top.ToList();
        var b = recent.ToList();
        var t = new Thread(() =>
        {
            lock (Gate)
            {
                try { Build(a, b); }
                catch (Exception ex) { Program.LogCrash("JumpList.Update", ex); }
            }
        }) { IsBackground = true, Name = "JumpList" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>The program and the arguments that open one folder in it (run through dotnet, the dll comes first).</summary>
    internal static (string Exe, string Args) Command(string processPath, string? entryDll, string folder)
    {
        // A trailing backslash would escape the closing quote: a drive root keeps it doubled.
        var p = folder.TrimEnd('\\');
        string arg = "\"" + (p.EndsWith(':') ? p + "\\\\" : p) + "\"";
        var host = processPath.Split('\\', '/')[^1];
        bool viaHost = host.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase) || host == "dotnet";
        return viaHost && !string.IsNullOrEmpty(entryDll) ? (processPath, "\"" + entryDll + "\" " + arg) : (processPath, arg);
    }

    [SupportedOSPlatform("windows")]
    private static void Build(List<(string Name, string Path)> top, List<(string Name, string Path)> recent)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        var dll = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        var list = (ICustomDestinationList)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_DestinationList)!)!;
        list.SetAppID(AppId);
        var iidArray = typeof(IObjectArray).GUID;
        list.BeginList(out _, ref iidArray, out var removedObj);
        // Entries the user removed from the list must not come back (AppendCategory refuses them).
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (removedObj is IObjectArray removedArr)
        {
            removedArr.GetCount(out uint n);
            var iidLink = typeof(IShellLinkW).GUID;
            for (uint i = 0; i < n; i++)
            {
                removedArr.GetAt(i, ref iidLink, out var o);
                var sb = new StringBuilder(1024);
                if (o is IShellLinkW l && l.GetArguments(sb, sb.Capacity) == 0) removed.Add(sb.ToString());
            }
        }
        Append(list, "常用文件夹", top, exe, dll, removed);
        Append(list, "最近访问", recent, exe, dll, removed);
        list.CommitList();
    }

    [SupportedOSPlatform("windows")]
    private static void Append(ICustomDestinationList list, string category, List<(string Name, string Path)> items,
        string exe, string? dll, HashSet<string> removed)
    {
        var coll = (IObjectCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_EnumerableObjectCollection)!)!;
        int added = 0;
        foreach (var (name, path) in items)
        {
            var (file, args) = Command(exe, dll, path);
            if (removed.Contains(args)) continue;
            var link = (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellLink)!)!;
            link.SetPath(file);
            link.SetArguments(args);
            link.SetIconLocation(Path.Combine(Environment.SystemDirectory, "shell32.dll"), 3);
            link.SetDescription(path);
            var store = (IPropertyStore)link;
            var key = PKEY_Title;
            var value = new PROPVARIANT { vt = 31 /*VT_LPWSTR*/, p = Marshal.StringToCoTaskMemUni(string.IsNullOrEmpty(name) ? path : name) };
            try { store.SetValue(ref key, ref value); store.Commit(); }
            finally { Marshal.FreeCoTaskMem(value.p); }
            coll.AddObject(link);
            added++;
        }
        if (added > 0) list.AppendCategory(category, (IObjectArray)coll);
    }

    private static readonly Guid CLSID_DestinationList = new("77f10cf0-3db5-4966-b520-b7c54fd35ed6"),
        CLSID_EnumerableObjectCollection = new("2d3468c1-36a7-43b6-ac24-d3f02fd9607a"),
        CLSID_ShellLink = new("00021401-0000-0000-C000-000000000046");
    private static readonly PROPERTYKEY PKEY_Title = new() { fmtid = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), pid = 2 };

    [StructLayout(LayoutKind.Sequential)]
    private struct PROPERTYKEY { public Guid fmtid; public uint pid; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROPVARIANT { public ushort vt, r1, r2, r3; public IntPtr p, p2; }

    [ComImport, Guid("6332debf-87b5-4670-90c0-5e57b408a49e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICustomDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void BeginList(out uint minSlots, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, IObjectArray items);
        void AppendKnownCategory(int category);
        void AddUserTasks(IObjectArray tasks);
        void CommitList();
        void GetRemovedDestinations(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void AbortList();
    }

    [ComImport, Guid("92ca9dcd-5622-4bba-a805-5e9f541bd8c9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object obj);
    }

    [ComImport, Guid("5632b1a4-e38a-400a-928a-d4cd63230295"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectCollection
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object obj);
        void AddObject([MarshalAs(UnmanagedType.Interface)] object obj);
        void AddFromArray(IObjectArray source);
        void RemoveObjectAt(uint index);
        void Clear();
    }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        [PreserveSig] int GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, uint flags);
        [PreserveSig] int GetIDList(out IntPtr pidl);
        [PreserveSig] int SetIDList(IntPtr pidl);
        [PreserveSig] int GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        [PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        [PreserveSig] int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        [PreserveSig] int GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        [PreserveSig] int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        [PreserveSig] int GetHotkey(out short hotkey);
        [PreserveSig] int SetHotkey(short hotkey);
        [PreserveSig] int GetShowCmd(out int cmd);
        [PreserveSig] int SetShowCmd(int cmd);
        [PreserveSig] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
        [PreserveSig] int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        [PreserveSig] int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        [PreserveSig] int Resolve(IntPtr hwnd, uint flags);
        [PreserveSig] int SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PROPERTYKEY key);
        void GetValue(ref PROPERTYKEY key, out PROPVARIANT value);
        void SetValue(ref PROPERTYKEY key, ref PROPVARIANT value);
        void Commit();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
