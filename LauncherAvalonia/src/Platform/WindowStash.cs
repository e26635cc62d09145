using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LauncherAvalonia.Platform;

public enum WinVisualState { Visible, Hidden, OffScreen }

/// <summary>
/// One stashed window. Class, Exe and CmdLine identify it again after the program restarts
/// (a new window handle); Launch and WorkDir reopen it once it is closed.
/// </summary>
public sealed class StashEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Launch { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public DateTime When { get; set; } = DateTime.Now;
    public long Hwnd { get; set; }
    public bool Alive { get; set; }
    public bool Hidden { get; set; }
    public string Class { get; set; } = "";
    public string Exe { get; set; } = "";
    public string CmdLine { get; set; } = "";
}

/// <summary>
/// The window stash (Windows): the stash hotkey hides the foreground window and keeps it in a list,
/// from which StashWindow restores, brings forward, re-hides or reopens it. Kept in
/// %APPDATA%/LightExplorer/stash.json, so windows stashed before a restart of this program can still
/// be restored. Off Windows the list stays empty and every call does nothing.
/// </summary>
public static class WindowStash
{
    /// <summary>May be raised on a pool thread.</summary>
    public static event Action? Changed;

    private static readonly object Gate = new();
    private static List<StashEntry>? _items;

    internal static string FilePath = DataDirectoryService.Combine("stash.json");

    public static IReadOnlyList<StashEntry> Items
    {
        get { lock (Gate) return Load().ToList(); }
    }

    /// <summary>Stashes the foreground window (the stash hotkey).</summary>
    public static StashEntry? StashForeground() =>
        OperatingSystem.IsWindows() ? StashHandle((long)GetForegroundWindow()) : null;

    /// <summary>Hides the window and records it; null when it can't be stashed (our own, the desktop, gone).</summary>
    public static StashEntry? StashHandle(long hwnd)
    {
        if (!OperatingSystem.IsWindows() || !Stashable(hwnd)) return null;
        var info = Describe((IntPtr)hwnd);
        StashEntry e;
        lock (Gate)
        {
            e = Load().FirstOrDefault(x => x.Alive && x.Hwnd == hwnd) ?? new StashEntry();
            if (!_items!.Contains(e))
            {
                e.Title = info.Title;
                e.Launch = string.IsNullOrEmpty(info.CmdLine) ? Quote(info.Exe) : info.CmdLine;
                _items.Insert(0, e);
            }
            e.Hwnd = hwnd; e.Class = info.Class; e.Exe = info.Exe; e.CmdLine = info.CmdLine;
            e.When = DateTime.Now; e.Alive = true; e.Hidden = true;
            ShowWindow((IntPtr)hwnd, SW_HIDE);
            Save();
        }
        Changed?.Invoke();
        return e;
    }

    public static void Restore(string id)
    {
        var e = Find(id);
        if (e == null || !OperatingSystem.IsWindows()) return;
        if (!IsWindow((IntPtr)e.Hwnd)) { RefreshLiveness(); return; }
        ForceShow(e.Hwnd);
        Mark(e, hidden: false);
    }

    public static void Restash(StashEntry e)
    {
        if (!OperatingSystem.IsWindows() || !IsWindow((IntPtr)e.Hwnd)) return;
        ShowWindow((IntPtr)e.Hwnd, SW_HIDE);
        e.When = DateTime.Now;
        Mark(e, hidden: true);
    }

    public static void BringToFront(StashEntry e)
    {
        if (!OperatingSystem.IsWindows() || !IsWindow((IntPtr)e.Hwnd)) return;
        ForegroundHelper.Bring((IntPtr)e.Hwnd);
    }

    /// <summary>Runs the saved command, one line at a time; the new window is recognised by the next liveness check.</summary>
    public static void Relaunch(StashEntry e)
    {
        foreach (var raw in (e.Launch ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var psi = PlanLaunch(line, e.WorkDir, e.Exe);
            if (psi == null) continue;
            try { Process.Start(psi)?.Dispose(); } catch (Exception ex) { Program.LogCrash("WindowStash.Relaunch", ex); }
        }
        // Give the program a moment to open its window before looking for it.
        _ = Task.Delay(3000).ContinueWith(_ => RefreshLiveness());
    }

    /// <summary>The double-click: reopen a closed one, restore a stashed one, else bring it forward.</summary>
    public static void Activate(StashEntry e)
    {
        if (!e.Alive) Relaunch(e);
        else if (e.Hidden) Restore(e.Id);
        else BringToFront(e);
    }

    public static void Remove(string id)
    {
        lock (Gate) { if (Load().RemoveAll(x => x.Id == id) == 0) return; Save(); }
        Changed?.Invoke();
    }

    public static void Update(StashEntry e)
    {
        lock (Gate)
        {
            var list = Load();
            int i = list.FindIndex(x => x.Id == e.Id);
            if (i < 0) return;
            list[i] = e;
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Re-reads which stashed windows still exist, and finds the ones that came back under a new handle.</summary>
    public static void RefreshLiveness()
    {
        if (!OperatingSystem.IsWindows()) return;
        bool changed;
        lock (Gate)
        {
            var list = Load();
            if (list.Count == 0) return;
            var classes = new HashSet<string>(list.Select(x => x.Class), StringComparer.Ordinal);
            var windows = new List<WinInfo>();
            foreach (var h in TopLevel())
            {
                var cls = ClassOf(h);
                if (!classes.Contains(cls) && !list.Any(x => x.Hwnd == (long)h)) continue;
                windows.Add(Describe(h) with { Visible = IsWindowVisible(h) });
            }
            changed = ApplyLiveness(list, windows);
            if (changed) Save();
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Captioned, unowned top-level windows of other programs that aren't stashed, hidden ones included.</summary>
    public static IEnumerable<UnstashedWindow> EnumMainWindows()
    {
        if (!OperatingSystem.IsWindows()) return [];
        HashSet<long> stashed;
        lock (Gate) stashed = Load().Where(x => x.Alive).Select(x => x.Hwnd).ToHashSet();
        var result = new List<UnstashedWindow>();
        foreach (var h in TopLevel())
        {
            if (stashed.Contains((long)h) || !IsMainWindow(h)) continue;
            var d = Describe(h);
            if (d.Pid == Environment.ProcessId || string.IsNullOrWhiteSpace(d.Title)) continue;
            result.Add(new UnstashedWindow((long)h, d.Pid, d.Title, Path.GetFileNameWithoutExtension(d.Exe), d.Exe,
                VisualState((long)h), IsTopmost((long)h)));
        }
        return result;
    }

    public static WinVisualState VisualState(long hwnd)
    {
        if (!OperatingSystem.IsWindows()) return WinVisualState.Visible;
        var h = (IntPtr)hwnd;
        if (!IsWindowVisible(h)) return WinVisualState.Hidden;
        // A minimised window parks at -32000 but is not lost.
        if (IsIconic(h) || !GetWindowRect(h, out var r)) return WinVisualState.Visible;
        return MonitorFromRect(ref r, MONITOR_DEFAULTTONULL) == IntPtr.Zero ? WinVisualState.OffScreen : WinVisualState.Visible;
    }

    public static bool IsTopmost(long hwnd) =>
        OperatingSystem.IsWindows() && (GetWindowLongPtr((IntPtr)hwnd, GWL_EXSTYLE).ToInt64() & WS_EX_TOPMOST) != 0;

    public static void SetTopmost(long hwnd, bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        SetWindowPos((IntPtr)hwnd, on ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Shows, restores and activates the window; one outside every screen is moved onto the nearest one.</summary>
    public static void ForceShow(long hwnd)
    {
        if (!OperatingSystem.IsWindows()) return;
        var h = (IntPtr)hwnd;
        ShowWindow(h, IsIconic(h) ? SW_RESTORE : SW_SHOW);
        if (GetWindowRect(h, out var r) && MonitorFromRect(ref r, MONITOR_DEFAULTTONULL) == IntPtr.Zero)
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(MonitorFromRect(ref r, MONITOR_DEFAULTTONEAREST), ref mi))
            {
                var (x, y) = PlaceInside(r, mi.rcWork);
                SetWindowPos(h, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER);
            }
        }
        ForegroundHelper.Bring(h);
    }

    public static void HideOnly(long hwnd)
    {
        if (OperatingSystem.IsWindows()) ShowWindow((IntPtr)hwnd, SW_HIDE);
    }

    // ---- rules (plain logic) ----

    internal sealed record WinInfo(long Hwnd, uint Pid, string Title, string Class, string Exe, string CmdLine, bool Visible);

    /// <summary>
    /// An entry whose handle still belongs to the same program stays; else a window of the same class
    /// and program that no other entry holds is taken over (the same command line first); else the
    /// entry is closed. Returns whether anything changed.
    /// </summary>
    internal static bool ApplyLiveness(List<StashEntry> items, IReadOnlyList<WinInfo> windows)
    {
        bool changed = false;
        var taken = new HashSet<long>();
        var same = StringComparer.OrdinalIgnoreCase;
        foreach (var e in items)
        {
            var w = windows.FirstOrDefault(x => x.Hwnd == e.Hwnd && e.Hwnd != 0 && same.Equals(x.Exe, e.Exe));
            if (w != null) taken.Add(w.Hwnd);
        }
        foreach (var e in items)
        {
            var w = windows.FirstOrDefault(x => x.Hwnd == e.Hwnd && e.Hwnd != 0 && same.Equals(x.Exe, e.Exe));
            if (w == null)
            {
                var cands = windows.Where(x => !taken.Contains(x.Hwnd) && x.Class == e.Class && same.Equals(x.Exe, e.Exe)).ToList();
                w = cands.FirstOrDefault(x => x.CmdLine == e.CmdLine) ?? cands.FirstOrDefault();
                if (w != null) taken.Add(w.Hwnd);
            }
            bool alive = w != null, hidden = w != null ? !w.Visible : e.Hidden;
            long hwnd = w?.Hwnd ?? 0;
            if (e.Alive == alive && e.Hidden == hidden && e.Hwnd == hwnd) continue;
            e.Alive = alive; e.Hidden = hidden; e.Hwnd = hwnd;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// One line of a reopen command: a line with &amp;&amp; or | goes through cmd; an existing path
    /// (program, shortcut, folder) is opened by the shell; else the first token is the program.
    /// Without a work folder the program's own folder is used.
    /// </summary>
    internal static ProcessStartInfo? PlanLaunch(string line, string? workDir, string? exe)
    {
        var expanded = Environment.ExpandEnvironmentVariables(line);
        ProcessStartInfo psi;
        if (expanded.Contains("&&") || expanded.Contains('|'))
            psi = new ProcessStartInfo("cmd.exe", "/c " + expanded) { UseShellExecute = false, CreateNoWindow = true };
        else if (File.Exists(expanded.Trim('"')) || Directory.Exists(expanded.Trim('"')))
            psi = new ProcessStartInfo(expanded.Trim('"')) { UseShellExecute = true };
        else
        {
            Shell.ParseFirstToken(expanded, out var first, out var rest);
            if (first.Length == 0) return null;
            psi = new ProcessStartInfo(first, rest) { UseShellExecute = true };
        }
        var dir = !string.IsNullOrWhiteSpace(workDir) ? workDir
            : Path.GetDirectoryName(psi.FileName is "cmd.exe" || !Path.IsPathRooted(psi.FileName) ? exe ?? "" : psi.FileName);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
        return psi;
    }

    /// <summary>Where a window outside every screen goes: its size kept, inside the work area.</summary>
    internal static (int X, int Y) PlaceInside(RECT r, RECT work)
    {
        int w = Math.Min(r.Right - r.Left, work.Right - work.Left), h = Math.Min(r.Bottom - r.Top, work.Bottom - work.Top);
        return (Math.Clamp(r.Left, work.Left, work.Right - w), Math.Clamp(r.Top, work.Top, work.Bottom - h));
    }

    private static string Quote(string s) => string.IsNullOrEmpty(s) ? "" : "\"" + s + "\"";

    // ---- storage ----

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static List<StashEntry> Load()
    {
        if (_items != null) return _items;
        try
        {
            _items = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<StashEntry>>(File.ReadAllText(FilePath)) : null;
        }
        catch (Exception ex) { Program.LogCrash("WindowStash.Load", ex); }
        return _items ??= [];
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, Json));
        }
        catch (Exception ex) { Program.LogCrash("WindowStash.Save", ex); }
    }

    private static StashEntry? Find(string id) { lock (Gate) return Load().FirstOrDefault(x => x.Id == id); }

    private static void Mark(StashEntry e, bool hidden)
    {
        lock (Gate) { e.Hidden = hidden; e.Alive = true; Save(); }
        Changed?.Invoke();
    }

    // ---- Win32 ----

    private static bool Stashable(long hwnd)
    {
        var h = (IntPtr)hwnd;
        if (h == IntPtr.Zero || !IsWindow(h) || h == GetShellWindow() || h == GetDesktopWindow()) return false;
        GetWindowThreadProcessId(h, out var pid);
        if (pid == Environment.ProcessId) return false;
        var cls = ClassOf(h);
        // The desktop and the taskbar.
        return cls is not ("Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd");
    }

    private static bool IsMainWindow(IntPtr h)
    {
        long style = GetWindowLongPtr(h, GWL_STYLE).ToInt64(), ex = GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64();
        if ((style & WS_CAPTION) != WS_CAPTION || (ex & WS_EX_TOOLWINDOW) != 0) return false;
        if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return false;
        // Suspended store apps leave cloaked windows behind; they aren't anything to find.
        return !(DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0);
    }

    private static List<IntPtr> TopLevel()
    {
        var list = new List<IntPtr>();
        EnumWindows((h, _) => { list.Add(h); return true; }, IntPtr.Zero);
        return list;
    }

    private static string ClassOf(IntPtr h)
    {
        var sb = new StringBuilder(256);
        return GetClassName(h, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    private static WinInfo Describe(IntPtr h)
    {
        int len = GetWindowTextLength(h);
        var title = new StringBuilder(Math.Max(len + 1, 2));
        GetWindowText(h, title, title.Capacity);
        GetWindowThreadProcessId(h, out var pid);
        string exe = "", cmd = "";
        var proc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (proc != IntPtr.Zero)
        {
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                if (QueryFullProcessImageName(proc, 0, sb, ref size)) exe = sb.ToString();
                cmd = CommandLineOf(proc);
            }
            finally { CloseHandle(proc); }
        }
        return new WinInfo((long)h, pid, title.ToString(), ClassOf(h), exe, cmd, true);
    }

    /// <summary>ProcessCommandLineInformation (Windows 8.1+): a UNICODE_STRING followed by its text.</summary>
    private static string CommandLineOf(IntPtr proc)
    {
        int size = 4096;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                int status = NtQueryInformationProcess(proc, 60, buf, size, out int needed);
                if (status == 0)
                {
                    int bytes = Marshal.ReadInt16(buf) & 0xFFFF;
                    var text = Marshal.ReadIntPtr(buf, IntPtr.Size);
                    return bytes > 0 && text != IntPtr.Zero ? Marshal.PtrToStringUni(text, bytes / 2) : "";
                }
                if (needed <= size) return "";
                size = needed;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return "";
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    private const int SW_HIDE = 0, SW_SHOW = 5, SW_RESTORE = 9, GWL_STYLE = -16, GWL_EXSTYLE = -20, GW_OWNER = 4, DWMWA_CLOAKED = 14;
    private const long WS_CAPTION = 0x00C00000, WS_EX_TOOLWINDOW = 0x80, WS_EX_TOPMOST = 0x8;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    private const uint MONITOR_DEFAULTTONULL = 0, MONITOR_DEFAULTTONEAREST = 2, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private static readonly IntPtr HWND_TOPMOST = new(-1), HWND_NOTOPMOST = new(-2);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr h, int index);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromRect(ref RECT r, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr proc, int flags, StringBuilder sb, ref int size);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(IntPtr proc, int cls, IntPtr buf, int len, out int needed);
}
