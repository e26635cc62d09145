/*
 * Implements file associations on Windows from the registry for the file's extension: the per-user
 * UserChoice ProgId, the class default ProgId, OpenWithProgids and the user's OpenWithList. Each
 * of these is resolved to an executable through a shell\open\command value. Results are
 * de-duplicated by executable path. GetCommonApps checks a few fixed install paths and the App
 * Paths registry keys once, then caches at most 30 entries. Launch passes the executable and the
 * quoted path to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LauncherAvalonia.Platform;

[SupportedOSPlatform("windows")]
internal sealed class WindowsFileAssociations : IFileAssociations
{
    /// <summary>
    /// The per-user UserChoice ProgId wins when it resolves to an app; otherwise the default value
    /// of the extension's HKCR class is used. A path with no extension, or any registry error,
    /// gives null.
    /// </summary>
    public AppAssoc? GetDefault(string path)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return null;
        try
        {
            using var uc = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice");
            var progid = uc?.GetValue("ProgId") as string;
            if (progid is not null)
            {
                var a = AppFromProgId(progid);
                if (a is not null) return a;
            }
            using var cls = Registry.ClassesRoot.OpenSubKey(ext);
            var defProgId = cls?.GetValue(null) as string;
            if (!string.IsNullOrEmpty(defProgId)) return AppFromProgId(defProgId);
        }
        catch { }
        return null;
    }

    public IReadOnlyList<AppAssoc> GetOpenWith(string path)
    {
        var ext = Path.GetExtension(path);
        // Keys are executable paths compared ignoring case, so C:\App\x.exe and c:\app\X.EXE count
        // as one app.
        var result = new Dictionary<string, AppAssoc>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(ext)) return Array.Empty<AppAssoc>();
        try
        {
            // The default is added first, so its entry wins over any later duplicate path.
            Add(GetDefault(path), result);
            // OpenWithProgids stores ProgIds as value names; each is resolved the same way as the
            // default.
            using var owp = Registry.ClassesRoot.OpenSubKey(ext + @"\OpenWithProgids");
            foreach (var name in owp?.GetValueNames() ?? Array.Empty<string>())
                Add(AppFromProgId(name), result);
            using var fe = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\OpenWithList");
            foreach (var name in fe?.GetValueNames() ?? Array.Empty<string>())
            {
                // MRUList holds ordering data rather than an app. The other values hold executable
                // names, which are resolved through HKCR\Applications.
                if (name == "MRUList") continue;
                var exe = fe!.GetValue(name) as string;
                if (exe is not null) Add(AppFromAppsKey(exe), result);
            }
        }
        catch { }
        // An exception part-way through keeps whatever was collected before it.
        return result.Values.ToList();
    }

    private static void Add(AppAssoc? app, Dictionary<string, AppAssoc> result)
    {
        // First entry per path wins; null apps are ignored.
        if (app is not null && !result.ContainsKey(app.ExePath))
            result[app.ExePath] = app;
    }

    public bool Launch(AppAssoc app, string path)
    {
        try
        {
            // The path is wrapped in double quotes so spaces stay inside one argument. Any start
            // without an exception counts as success, even when Process.Start returns no process
            // object.
            Process.Start(new ProcessStartInfo(app.ExePath, "\"" + path + "\"")
            { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lazy runs DetectCommon at most once per process, and every instance shares the list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AppAssoc>> _common =
        new(DetectCommon);

    public IReadOnlyList<AppAssoc> GetCommonApps() => _common.Value;

    private static IReadOnlyList<AppAssoc> DetectCommon()
    {
        var list = new List<AppAssoc>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Skips null, missing and already-seen paths (ignoring case), so a program found by
        // several lookups appears once, under the first label.
        void Add(string name, string? exe)
        {
            if (exe is null || !File.Exists(exe) || !seen.Add(exe)) return;
            list.Add(new AppAssoc(name, exe, exe));
        }

        // Fixed candidates come first, in this order. Each tries its known install locations, then
        // the App Paths key for its executable name.
        Add("记事本", FirstExisting(@"%SystemRoot%\System32\notepad.exe"));
        Add("Notepad++", FirstExisting(
            @"%ProgramFiles%\Notepad++\notepad++.exe",
            @"%ProgramFiles(x86)%\Notepad++\notepad++.exe")
            ?? FromAppPaths("notepad++.exe"));
        Add("VS Code", FirstExisting(
            @"%LocalAppData%\Programs\Microsoft VS Code\Code.exe",
            @"%ProgramFiles%\Microsoft VS Code\Code.exe",
            @"%ProgramFiles(x86)%\Microsoft VS Code\Code.exe")
            ?? FromAppPaths("Code.exe"));
        Add("Sublime Text", FirstExisting(
            @"%ProgramFiles%\Sublime Text\sublime_text.exe",
            @"%ProgramFiles%\Sublime Text 3\sublime_text.exe")
            ?? FromAppPaths("sublime_text.exe"));
        Add("写字板", FirstExisting(
            @"%ProgramFiles%\Windows NT\Accessories\wordpad.exe"));

        // Apps found through App Paths after the fixed entries are sorted by display name, while
        // the fixed entries keep their order at the top.
        int before = list.Count;
        ScanAppPaths(Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", list, seen);
        ScanAppPaths(Registry.LocalMachine,
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths", list, seen);
        ScanAppPaths(Registry.CurrentUser,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", list, seen);
        if (list.Count > before)
        {
            var rest = list.GetRange(before, list.Count - before);
            rest.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            list.RemoveRange(before, list.Count - before);
            list.AddRange(rest);
        }

        // Truncation happens after sorting; at most five fixed entries exist, so they always
        // survive and only the alphabetical tail is cut.
        if (list.Count > 30) list.RemoveRange(30, list.Count - 30);
        return list;
    }

    /// <summary>
    /// Prefers the version-info file description, then the product name, then the file name without
    /// extension when both are blank or reading fails.
    /// </summary>
    private static string FriendlyName(string exe)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(exe);
            var name = v.FileDescription;
            if (string.IsNullOrWhiteSpace(name)) name = v.ProductName;
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        }
        catch { }
        return Path.GetFileNameWithoutExtension(exe);
    }

    /// <summary>
    /// Treats each subkey's default value as an executable path, strips surrounding quotes and
    /// expands environment variables. Only existing .exe files not yet in seen are added. A subkey
    /// that throws is skipped and the scan continues.
    /// </summary>
    private static void ScanAppPaths(RegistryKey root, string sub,
                                     List<AppAssoc> list, HashSet<string> seen)
    {
        try
        {
            using var key = root.OpenSubKey(sub);
            if (key is null) return;
            foreach (var subName in key.GetSubKeyNames())
            {
                try
                {
                    using var k = key.OpenSubKey(subName);
                    var v = k?.GetValue(null) as string;
                    if (v is null || string.IsNullOrWhiteSpace(v)) continue;
                    var exe = Environment.ExpandEnvironmentVariables(v.Trim().Trim('"'));
                    if (!File.Exists(exe) || seen.Contains(exe)) continue;
                    if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new AppAssoc(FriendlyName(exe), exe, exe));
                    seen.Add(exe);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the first candidate that exists after expanding %VAR% references, or null.
    /// </summary>
    private static string? FirstExisting(params string[] candidates)
    {
        foreach (var c in candidates)
        {
            var p = Environment.ExpandEnvironmentVariables(c);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Checks the per-user App Paths key before the machine-wide one; the first existing expanded
    /// path wins.
    /// </summary>
    private static string? FromAppPaths(string exe)
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                var v = k?.GetValue(null) as string;
                if (v is not null)
                {
                    v = Environment.ExpandEnvironmentVariables(v.Trim().Trim('"'));
                    if (File.Exists(v)) return v;
                }
            }
            catch { }
        }
        return null;
    }

    // ProgID → command → AppAssoc
    private static AppAssoc? AppFromProgId(string progid)
    {
        if (string.IsNullOrEmpty(progid)) return null;
        // Only the open verb is read. Its first token becomes ExePath and the full command is kept
        // as the template.
        using var oc = Registry.ClassesRoot.OpenSubKey(progid + @"\shell\open\command");
        var cmd = oc?.GetValue(null) as string;
        if (cmd is null || string.IsNullOrWhiteSpace(cmd)) return null;
        var exe = ExtractExe(cmd);
        if (exe is null) return null;
        using var p = Registry.ClassesRoot.OpenSubKey(progid);
        // The display name prefers FriendlyAppName, then the ProgId's default value, then the
        // executable file name, before CleanName handles blank or @-prefixed values.
        var display = p?.GetValue("FriendlyAppName") as string
                      ?? p?.GetValue(null) as string
                      ?? Path.GetFileNameWithoutExtension(exe);
        return new AppAssoc(CleanName(display, exe), exe, cmd);
    }

    // Applications\foo.exe\shell\open\command（OpenWithList 项）
    private static AppAssoc? AppFromAppsKey(string exeName)
    {
        // Apps found this way always use the executable's file name as the display name.
        using var k = Registry.ClassesRoot.OpenSubKey(
            @"Applications\" + exeName + @"\shell\open\command");
        var cmd = k?.GetValue(null) as string;
        if (cmd is null || string.IsNullOrWhiteSpace(cmd)) return null;
        var exe = ExtractExe(cmd);
        if (exe is null) return null;
        return new AppAssoc(Path.GetFileNameWithoutExtension(exe), exe, cmd);
    }

    private static string CleanName(string name, string exe)
    {
        // 过滤间接字符串 @{...}；退回 exe 文件名
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("@"))
            return Path.GetFileNameWithoutExtension(exe);
        return name;
    }

    // "C:\...\app.exe" "%1" → C:\...\app.exe（含环境变量）
    private static string? ExtractExe(string cmd)
    {
        cmd = cmd.Trim();
        string exe;
        // A quoted command yields the text between its first pair of quotes; an unquoted one
        // yields everything up to the first space.
        if (cmd.StartsWith("\""))
        {
            int end = cmd.IndexOf('"', 1);
            // An opening quote with no closing quote rejects the command.
            if (end < 0) return null;
            exe = cmd.Substring(1, end - 1);
        }
        else
        {
            int sp = cmd.IndexOf(' ');
            exe = sp < 0 ? cmd : cmd.Substring(0, sp);
        }
        exe = Environment.ExpandEnvironmentVariables(exe);
        // A file that does not exist is still accepted when it ends in .exe, so a bare name such
        // as app.exe passes through unchanged. Anything else that does not exist gives null.
        if (!File.Exists(exe))
        {
            // 允许无路径的名字（应用 PATH 中查找）
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            return exe;
        }
        return exe;
    }
}
