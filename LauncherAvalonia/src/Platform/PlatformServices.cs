using System.Diagnostics;
using System.Runtime.InteropServices;
using LauncherAvalonia.Platform.Linux;
using LauncherAvalonia.Platform.Mac;
using LauncherAvalonia.Platform.Windows;

namespace LauncherAvalonia.Platform;

// ---------------- Open with ----------------

/// <summary>An application that can open a file: its name, program, command line and, on Linux, its .desktop file.</summary>
public sealed record AppAssoc(string DisplayName, string ExePath, string CommandTemplate, string? DesktopFile = null)
{
    // The text and code editors of the two DetectCommon lists; OpenWithPolicy offers these for text-like files.
    private static readonly HashSet<string> Editors = new(StringComparer.OrdinalIgnoreCase)
    {
        "notepad", "notepad++", "code", "codium", "sublime_text", "subl", "gnome-text-editor", "gedit",
        "mousepad", "kate", "kwrite", "xed", "pluma", "leafpad", "geany", "gvim", "emacs"
    };

    public bool IsEditor => Editors.Contains(Path.GetFileNameWithoutExtension(ExePath ?? ""));
}

public interface IFileAssociations
{
    AppAssoc? GetDefault(string path);
    IReadOnlyList<AppAssoc> GetOpenWith(string path);
    IReadOnlyList<AppAssoc> GetCommonApps();
    bool Launch(AppAssoc app, string path);
}

public static class FileAssociations
{
    private static readonly Lazy<IFileAssociations> _current = new(() =>
        OperatingSystem.IsWindows() ? new WindowsFileAssociations()
        : OperatingSystem.IsLinux() ? new LinuxFileAssociations()
        : new NoFileAssociations());

    public static IFileAssociations Current => _current.Value;

    /// <summary>No registry of applications here: menus fall back to "choose another program".</summary>
    private sealed class NoFileAssociations : IFileAssociations
    {
        public AppAssoc? GetDefault(string path) => null;
        public IReadOnlyList<AppAssoc> GetOpenWith(string path) => [];
        public IReadOnlyList<AppAssoc> GetCommonApps() => [];
        public bool Launch(AppAssoc app, string path) => Shell.OpenWith(app.ExePath, path);
    }
}

// ---------------- Network neighbourhood ----------------

/// <summary>A server (Share null) or one of its shares.</summary>
public sealed record NetworkPlace(string Name, string Server, string? Share, string? Comment)
{
    public string? Detail => string.IsNullOrWhiteSpace(Comment) ? null : Comment;
}

public sealed record ProcessResult(int ExitCode, string Output, string Error);

public static class NetworkNeighborhood
{
    private static readonly Lazy<INetworkNeighborhood> _current = new(() =>
        OperatingSystem.IsWindows() ? new WindowsNetworkNeighborhood() : new SmbClientNetworkNeighborhood());

    public static INetworkNeighborhood Current => _current.Value;
}

// ---------------- System functions and places ----------------

public sealed record SystemFunction(string Id, string Name, string Description, string Category, int Glyph,
    string[] Keywords, Func<bool> Launch)
{
    public string? IconPath { get; init; }
}

public interface ISystemPlaces
{
    bool Supported { get; }
    void OpenComputerManagement();
    void OpenDeviceManager();
    void OpenDiskManagement();
    void OpenTaskManager();
    void OpenSystemProperties();
    void OpenSystemAbout();
    void MapNetworkDrive();
    void DisconnectNetworkDrive();
    bool ShowProperties(IntPtr hwnd, string path);
    bool EjectDrive(string root);
    bool FormatDrive(IntPtr hwnd, string root);
    bool CleanupDrive(string root);
    string? ResolveUnc(string driveRoot);
}

public static class SystemPlaces
{
    private static readonly Lazy<ISystemPlaces> _current = new(() =>
        OperatingSystem.IsWindows() ? new WindowsSystemPlaces() : new MountSystemPlaces());

    public static ISystemPlaces Current => _current.Value;

    /// <summary>
    /// Off Windows there are no shell tools to open; only the remote source of a network mount
    /// (e.g. //nas/share or host:/export) is answered, from the mount table.
    /// </summary>
    private sealed class MountSystemPlaces : ISystemPlaces
    {
        public bool Supported => false;
        public void OpenComputerManagement() { }
        public void OpenDeviceManager() { }
        public void OpenDiskManagement() { }
        public void OpenTaskManager() { }
        public void OpenSystemProperties() { }
        public void OpenSystemAbout() { }
        public void MapNetworkDrive() { }
        public void DisconnectNetworkDrive() { }
        public bool ShowProperties(IntPtr hwnd, string path) => false;
        public bool EjectDrive(string root) => false;
        public bool FormatDrive(IntPtr hwnd, string root) => false;
        public bool CleanupDrive(string root) => false;

        public string? ResolveUnc(string driveRoot)
        {
            try
            {
                if (!File.Exists("/proc/self/mounts")) return null;
                var root = driveRoot.Length > 1 ? driveRoot.TrimEnd('/') : driveRoot;
                foreach (var line in File.ReadLines("/proc/self/mounts"))
                {
                    var f = line.Split(' ');
                    if (f.Length < 2 || f[1].Replace("\\040", " ") != root) continue;
                    var src = f[0].Replace("\\040", " ");
                    return src.StartsWith("//") || src.Contains(":/") ? src : null;
                }
            }
            catch { }
            return null;
        }
    }
}

// ---------------- Hardware ----------------

public sealed record HardwareSection(string Title, IReadOnlyList<string> Lines);

public interface IHardwareInfo
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<HardwareSection>> CollectAsync();
}

public static class HardwareInfo
{
    private static readonly Lazy<IHardwareInfo> _current = new(() =>
        OperatingSystem.IsLinux() ? new LinuxHardwareInfo()
        : OperatingSystem.IsMacOS() ? new MacHardwareInfo()
        : new NoHardwareInfo());

    public static IHardwareInfo Current => _current.Value;

    private sealed class NoHardwareInfo : IHardwareInfo
    {
        public bool IsAvailable => false;
        public Task<IReadOnlyList<HardwareSection>> CollectAsync() => Task.FromResult<IReadOnlyList<HardwareSection>>([]);
    }
}

// ---------------- Shell integration ----------------

/// <summary>The Windows shell context menu of a row (filled by the Windows shell code).</summary>
public interface INativeContextMenu
{
}

/// <summary>
/// The extra verbs that installed programs add to the Windows shell menu of files and folders,
/// read in the background so the row menu opens without registry reads. Off Windows it stays empty.
/// </summary>
public sealed class ShellExtensions
{
    public static ShellExtensions Current { get; } = new();

    private volatile IReadOnlyList<(string Key, string Label, string Command)> _fileVerbs = [], _folderVerbs = [];

    public IReadOnlyList<(string Key, string Label, string Command)> Verbs(bool isDir) => isDir ? _folderVerbs : _fileVerbs;

    public void RefreshCache()
    {
        if (!OperatingSystem.IsWindows()) return;
        _fileVerbs = ReadVerbs(@"*\shell");
        _folderVerbs = ReadVerbs(@"Directory\shell");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<(string, string, string)> ReadVerbs(string keyPath)
    {
        var list = new List<(string, string, string)>();
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(keyPath);
        if (key == null) return list;
        foreach (var name in key.GetSubKeyNames())
        {
            using var verb = key.OpenSubKey(name);
            var cmd = verb?.OpenSubKey("command")?.GetValue(null) as string;
            if (string.IsNullOrWhiteSpace(cmd)) continue;
            var label = (verb!.GetValue("MUIVerb") ?? verb.GetValue(null)) as string;
            // Labels such as "@shell32.dll,-1" are resource references; the key name is shown instead.
            list.Add((name, string.IsNullOrWhiteSpace(label) || label.StartsWith('@') ? name : label.Replace("&", ""), cmd));
        }
        return list;
    }
}

/// <summary>Brings a window to the foreground where the OS refuses a plain Activate (Windows foreground lock).</summary>
public static class ForegroundHelper
{
    public static void Bring(IntPtr hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return;
        try
        {
            var fg = GetForegroundWindow();
            uint fgThread = GetWindowThreadProcessId(fg, out _);
            uint me = GetCurrentThreadId();
            // Sharing the input state with the foreground thread lets SetForegroundWindow succeed.
            bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
            try
            {
                if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // SW_RESTORE
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally { if (attached) AttachThreadInput(me, fgThread, false); }
        }
        catch { }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
}

/// <summary>Starts the program with the user's session (the AutoStart setting).</summary>
public static class AutoStartup
{
    private const string Name = "LightExplorer";

    public static void Apply(bool enabled)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            if (OperatingSystem.IsWindows())
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (enabled) run.SetValue(Name, "\"" + exe + "\"");
                else run.DeleteValue(Name, false);
                return;
            }
            string file, text;
            if (OperatingSystem.IsMacOS())
            {
                file = Path.Combine(Shell.UserHomeDirectory, "Library", "LaunchAgents", "com.lightexplorer.autostart.plist");
                text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>"
                     + "<key>Label</key><string>com.lightexplorer.autostart</string>"
                     + "<key>ProgramArguments</key><array><string>" + System.Security.SecurityElement.Escape(exe) + "</string></array>"
                     + "<key>RunAtLoad</key><true/></dict></plist>\n";
            }
            else
            {
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Shell.UserHomeDirectory, ".config");
                file = Path.Combine(config, "autostart", Name + ".desktop");
                text = "[Desktop Entry]\nType=Application\nName=" + Name + "\nExec=\"" + exe + "\"\nX-GNOME-Autostart-enabled=true\n";
            }
            if (!enabled) { if (File.Exists(file)) File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            if (!File.Exists(file) || File.ReadAllText(file) != text) File.WriteAllText(file, text);
        }
        catch (Exception ex) { Program.LogCrash("AutoStartup.Apply", ex); }
    }
}
