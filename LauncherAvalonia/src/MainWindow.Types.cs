using Avalonia.Controls;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia;

/// <summary>
/// One item of a listing. A class rather than a record: rows and selections compare entries by
/// reference, so two entries for the same path stay distinct.
/// </summary>
public sealed class Entry(string Name, string FullPath, bool IsDir, long Size, DateTime Modified, string Glyph, bool IsDrive, string Info, bool IsLink)
{
    public string Name { get; } = Name;
    public string FullPath { get; } = FullPath;
    public bool IsDir { get; } = IsDir;
    public long Size { get; } = Size;
    public DateTime Modified { get; } = Modified;
    public string Glyph { get; } = Glyph;
    public bool IsDrive { get; } = IsDrive;
    public string Info { get; } = Info;
    public bool IsLink { get; } = IsLink;
}

public enum ViewMode { Detail, Large, Medium, Small, List, Content }

public enum SortKey { Name, Size, Type, Modified }

/// <summary>Drive groups of the This PC page.</summary>
public enum DCat { Fixed, Removable, CDRom, Network, Other }

public enum DropMode { Copy, Move, Link }

public enum ExecChoice { Run, RunInTerminal, OpenAsText, Cancel }

public enum ScriptChoice { Edit, Terminal, Cancel }

public enum ConflictChoice { Overwrite, OverwriteAll, Skip, SkipAll, Cancel }

/// <summary>Categories of the quick search panel (its chips).</summary>
public enum SCat { All, Tabs, Folders, Files, Web }

/// <summary>One quick search result; tab hits carry "tab:N" as their path.</summary>
public sealed class Hit
{
    public SCat Cat { get; init; }
    public string Glyph { get; init; } = "";
    public string Title { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Path { get; init; } = "";
    public bool IsDir { get; init; }
    public Action Act { get; init; } = () => { };
}

/// <summary>A tab's location and its own back and forward history.</summary>
public sealed class TabState
{
    public string Cur { get; set; } = "";
    public List<string> Back { get; set; } = new();
    public List<string> Fwd { get; set; } = new();
}

/// <summary>A row of the recent files table on the Quick Access page.</summary>
public sealed record RecentItem(string Name, string Dir, string When, string Path);

/// <summary>Glyph code points shared by the listings.</summary>
static class Glyphs
{
    public const string Folder = "\uE8B7";
}

public enum NavKind { Local, Cloud }

public enum NavAction { Navigate, StayCloudRoot }

/// <summary>What a click on a sidebar node does.</summary>
static class Nav
{
    /// <summary>
    /// An account's root only expands in place (its tree holds the folders); anything deeper is
    /// navigated to.
    /// </summary>
    public static NavAction ActionFor(string path, NavKind kind, string computer)
    {
        if (kind == NavKind.Cloud && MountRegistry.ParseCloud(path, out _, out var sub) && sub.Trim('/').Length == 0)
            return NavAction.StayCloudRoot;
        return NavAction.Navigate;
    }
}

/// <summary>One segment of the address bar: what it shows and where it leads.</summary>
public sealed record NavCrumb(string Label, string Path)
{
    /// <summary>
    /// The chain of crumbs from the root to <paramref name="path"/>: the given root (This PC or
    /// the cloud root) first, then each folder on the way.
    /// </summary>
    public static List<NavCrumb> Expand(string path, NavCrumb? root = null)
    {
        var list = new List<NavCrumb>();
        if (root != null) list.Add(root);
        if (MountRegistry.ParseCloud(path, out var id, out var sub))
        {
            list.Add(new NavCrumb(CloudManager.Find(id)?.DisplayName ?? id, MountRegistry.AccountRoot(id)));
            var acc = "";
            foreach (var seg in sub.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                acc += "/" + seg;
                list.Add(new NavCrumb(seg, MountRegistry.MakeCloudPath(id, acc)));
            }
            return list;
        }
        var parts = new List<NavCrumb>();
        for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
            parts.Add(new NavCrumb(d.Parent == null ? d.FullName.TrimEnd('\\', '/') is { Length: > 0 } r ? r : d.FullName : d.Name, d.FullName));
        parts.Reverse();
        list.AddRange(parts);
        return list;
    }
}

/// <summary>A reusable row of the address suggestions popup.</summary>
sealed class AddrRow
{
    public Border Row { get; init; } = null!;
    public TextBlock Text { get; init; } = null!;
    public TextBlock Sub { get; init; } = null!;
    public string Path { get; set; } = "";
}

/// <summary>A cloud file opened in an outside program, waiting to be written back after edits.</summary>
sealed class PendingWriteBack
{
    public string LocalPath { get; init; } = "";
    public string CloudPath { get; init; } = "";
    public DateTime LastWriteUtc { get; set; }
}

/// <summary>SHELLEXECUTEINFO for ShellExecuteEx (the properties verb), Unicode.</summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
struct SHELLEXECUTEINFO
{
    public int cbSize;
    public uint fMask;
    public IntPtr hwnd;
    public string? lpVerb;
    public string? lpFile;
    public string? lpParameters;
    public string? lpDirectory;
    public int nShow;
    public IntPtr hInstApp;
    public IntPtr lpIDList;
    public string? lpClass;
    public IntPtr hkeyClass;
    public uint dwHotKey;
    public IntPtr hIcon;
    public IntPtr hProcess;
}

/// <summary>SHFILEOPSTRUCT for SHFileOperation: pFrom and pTo are double-NUL-terminated lists.</summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
struct SHFILEOPSTRUCT
{
    public IntPtr hwnd;
    public uint wFunc;
    public string pFrom;
    public string pTo;
    public ushort fFlags;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
    public bool fAnyOperationsAborted;
    public IntPtr hNameMappings;
    public string? lpszProgressTitle;
}

/// <summary>What AddHotkey reads and adds to: the hotkey settings and the bindings being built.</summary>
public struct HotkeyRegistration
{
    public HotkeySettings h;
    public List<Platform.HotkeyBinding> list;
}

/// <summary>A busy dialog and whether it is still open, for CloseBusy.</summary>
public struct BusyScope
{
    public bool busyOpen;
    public Tools.LoadingDialog busy;
}

/// <summary>The (label, emoji, path) places that AddPlace collects.</summary>
public struct PlaceList
{
    public List<(string, string, string)> res;
}
