/*
 * Implements file associations on Linux by asking the xdg-mime tool for a file's MIME type and its
 * default handler, then resolving handler IDs to .desktop entries found in a fixed list of
 * application directories. GetOpenWith combines three sources: the default app, the entries listed
 * in each directory's mimeinfo.cache, and any .desktop file whose MimeType line names the type. It
 * removes duplicates by executable path. GetCommonApps checks fixed binary names against standard
 * bin directories and PATH once, then caches the result. Launch tries gio, then gtk-launch, then
 * starts the parsed Exec command directly with the target path appended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace LauncherAvalonia.Platform;

[SupportedOSPlatform("linux")]
internal sealed class LinuxFileAssociations : IFileAssociations
{
    /// <summary>
    /// Runs two xdg-mime queries in sequence: first the file's MIME type, then the desktop ID
    /// registered as that type's default. An empty answer at either step, or any exception, yields
    /// null. The app is built without skipHidden, so a default entry is kept even when it is
    /// NoDisplay or Hidden, or when its Exec binary cannot be found.
    /// </summary>
    public AppAssoc? GetDefault(string path)
    {
        try
        {
            string mime = Run("xdg-mime", "query", "filetype", path)?.Trim();
            if (string.IsNullOrEmpty(mime)) return null;
            string desktop = Run("xdg-mime", "query", "default", mime)?.Trim();
            if (string.IsNullOrEmpty(desktop)) return null;
            return AppFromDesktop(desktop);
        }
        catch { return null; }
    }

    // 使用 mimeinfo.cache + 全部 .desktop 扫描（查询默认优先），
    // 解决 thunar 等管理器未把应用设为默认时「打开方式」菜单为空的问题。
    public IReadOnlyList<AppAssoc> GetOpenWith(string path)
    {
        var list = new List<AppAssoc>();
        // The default app goes first so it stays at the top; later apps with the same ExePath are
        // dropped by Add.
        Add(GetDefault(path), list);
        string mime = null;
        // The MIME type is queried again here because GetDefault does not return it; if the query
        // fails, only the default (if any) is returned.
        try { mime = Run("xdg-mime", "query", "filetype", path)?.Trim(); } catch { }
        if (string.IsNullOrEmpty(mime)) return list;

        // 1) 各应用目录下的 mimeinfo.cache
        foreach (var d in DesktopDirs())
        {
            var mic = Path.Combine(d, "mimeinfo.cache");
            if (!File.Exists(mic)) continue;
            foreach (var line in SafeReadLines(mic))
            {
                // Cache lines look like type=id1;id2; and matching with the trailing '=' keeps
                // text/plain from matching a longer type such as text/plainx.
                if (!line.StartsWith(mime + "=", StringComparison.Ordinal)) continue;
                // Substring skips the type and the '='. The split options drop empty and padded
                // IDs, and each ID is resolved against the directories in priority order.
                foreach (var id in line.Substring(mime.Length + 1)
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    Add(ResolveDesktopApp(id), list);
            }
        }

        // 2) 全部 .desktop 中 MimeType 包含该类型的应用
        foreach (var d in DesktopDirs())
        {
            if (!Directory.Exists(d)) continue;
            foreach (var f in SafeEnumerateDesktops(d))
            {
                // The scan stops once 16 apps are collected. The cache step above has no cap, so
                // if the list already holds 16 or more, no file is scanned.
                if (list.Count >= 16) break;
                if (!DesktopMatchesMime(f, mime)) continue;
                // skipHidden drops NoDisplay/Hidden entries and entries whose Exec executable
                // cannot be found.
                var a = AppFromDesktopFile(f, skipHidden: true);
                if (a is not null) Add(a, list);
            }
            if (list.Count >= 16) break;
        }
        return list;
    }

    /// <summary>
    /// Keeps the first app for each ExePath (ordinal string comparison) and ignores null apps and
    /// apps with an empty ExePath.
    /// </summary>
    private static void Add(AppAssoc? app, List<AppAssoc> list)
    {
        if (app is null || string.IsNullOrEmpty(app.ExePath)) return;
        if (list.All(x => x.ExePath != app.ExePath)) list.Add(app);
    }

    /// <summary>
    /// Accepts IDs with or without the .desktop suffix. It returns the parsed entry from the first
    /// directory that contains the file; if that entry is rejected as hidden, null is returned and
    /// later directories are not tried.
    /// </summary>
    private static AppAssoc? ResolveDesktopApp(string desktopId)
    {
        var name = desktopId.EndsWith(".desktop", StringComparison.OrdinalIgnoreCase)
            ? desktopId : desktopId + ".desktop";
        foreach (var d in DesktopDirs())
        {
            var full = Path.Combine(d, name);
            if (File.Exists(full)) return AppFromDesktopFile(full, skipHidden: true);
        }
        return null;
    }

    /// <summary>
    /// Only the first MimeType= line is examined. A match anywhere in its semicolon list returns
    /// true, otherwise the method returns false without reading further; a file with no MimeType
    /// line also returns false. The comparison ignores case, unlike the ordinal prefix match used
    /// for mimeinfo.cache.
    /// </summary>
    private static bool DesktopMatchesMime(string file, string mime)
    {
        foreach (var line in SafeReadLines(file))
        {
            if (!line.StartsWith("MimeType=", StringComparison.Ordinal)) continue;
            foreach (var p in line.Substring(9)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (string.Equals(p, mime, StringComparison.OrdinalIgnoreCase)) return true;
            return false; // 已到 MimeType 行但无匹配
        }
        return false;
    }

    /// <summary>
    /// Reads the whole file up front so an I/O failure ends the sequence empty rather than throwing
    /// during enumeration. The read is split out because C# forbids yield return inside a try that
    /// has a catch.
    /// </summary>
    private static IEnumerable<string> SafeReadLines(string file)
    {
        string[] lines;
        try { lines = File.ReadAllLines(file); } catch { yield break; }
        foreach (var l in lines) yield return l;
    }

    /// <summary>
    /// Same pattern as SafeReadLines: an unreadable or vanished directory yields nothing.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDesktops(string dir)
    {
        string[] files;
        try { files = Directory.GetFiles(dir, "*.desktop"); } catch { yield break; }
        foreach (var f in files) yield return f;
    }

    /// <summary>
    /// Lazy runs DetectCommon at most once per process, even with concurrent callers, and every
    /// instance shares the result. Programs installed later are not picked up.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AppAssoc>> _common =
        new(DetectCommon);

    public IReadOnlyList<AppAssoc> GetCommonApps() => _common.Value;

    private static IReadOnlyList<AppAssoc> DetectCommon()
    {
        // Ordered label/binary pairs; this order becomes the display order of the detected apps.
        var candidates = new[]
        {
            ("文本编辑器", "gnome-text-editor"),
            ("Mousepad", "mousepad"), ("gedit", "gedit"),
            ("Kate", "kate"), ("KWrite", "kwrite"),
            ("Xed", "xed"), ("Pluma", "pluma"), ("Leafpad", "leafpad"),
            ("Geany", "geany"), ("VS Code", "code"), ("VSCodium", "codium"),
            ("Sublime Text", "subl"), ("gVim", "gvim"), ("Emacs", "emacs"),
            ("图像查看器", "eog"), ("Ristretto", "ristretto"), ("gThumb", "gthumb"),
            ("Gwenview", "gwenview"), ("Shotwell", "shotwell"), ("nomacs", "nomacs"),
            ("feh", "feh"), ("GIMP", "gimp"),
            ("文档查看器", "evince"), ("Atril", "atril"), ("Okular", "okular"),
            ("Xpdf", "xpdf"),
            ("VLC", "vlc"), ("mpv", "mpv"), ("视频播放器", "totem"),
            ("Parole", "parole"),
            ("Google Chrome", "google-chrome"), ("Firefox", "firefox"),
            ("Chromium", "chromium"), ("Chromium", "chromium-browser"),
            ("归档管理器", "file-roller"), ("Xarchiver", "xarchiver"), ("Ark", "ark"),
            ("LibreOffice", "libreoffice"),
        };
        var list = new List<AppAssoc>();
        var seen = new HashSet<string>();
        foreach (var (label, bin) in candidates)
        {
            var p = Which(bin);
            // Resolved paths are compared as plain strings, so only an identical path is skipped.
            // The path serves as both ExePath and the command template.
            if (p is null || !seen.Add(p)) continue;
            list.Add(new AppAssoc(label, p, p));
        }
        return list;
    }

    /// <summary>
    /// Returns the first existing file named bin, searching the fixed directories and then PATH.
    /// Only existence is checked, not execute permission; null means no match.
    /// </summary>
    private static string Which(string bin)
    {
        foreach (var dir in BinDirs())
        {
            var p = Path.Combine(dir, bin);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Fixed system directories come first, then PATH entries in order, with empty and repeated
    /// entries skipped. So a copy in /usr/bin wins over a copy in a directory listed earlier in
    /// PATH.
    /// </summary>
    private static IEnumerable<string> BinDirs()
    {
        var seen = new HashSet<string>();
        foreach (var fixed_ in new[] { "/usr/bin", "/usr/local/bin", "/bin", "/snap/bin" })
            if (seen.Add(fixed_)) yield return fixed_;
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
            foreach (var d in path.Split(':'))
                if (!string.IsNullOrEmpty(d) && seen.Add(d)) yield return d;
    }

    public bool Launch(AppAssoc app, string path)
    {
        // .desktop 应用：优先用系统标准方式启动（尊重 Exec 模板）
        if (!string.IsNullOrEmpty(app.DesktopFile) && File.Exists(app.DesktopFile))
        {
            // The launchers use the entry's own Exec template. Success means only that the
            // launcher process started.
            if (TryStart("gio", new[] { "launch", app.DesktopFile, path })) return true;
            // gtk-launch takes the desktop ID, which is the file name without .desktop:
            // /usr/share/applications/foo.desktop becomes foo.
            var desktopId = Path.GetFileNameWithoutExtension(app.DesktopFile);
            if (TryStart("gtk-launch", new[] { desktopId, path })) return true;
        }
        // Fallback path: field codes are stripped from the template and the target path becomes
        // the last argument. For example, Exec "editor --new %F" starts editor with arguments
        // --new and the path.
        ParseExec(app.CommandTemplate, out var exeCmd, out var fixedArgs);
        // An empty template falls back to ExePath. Bare names are resolved through Which, and a
        // name Which cannot find is passed unchanged to Process.Start.
        if (string.IsNullOrEmpty(exeCmd)) exeCmd = app.ExePath;
        string exe = exeCmd.Contains('/') ? exeCmd : (Which(exeCmd) ?? exeCmd);
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in fixedArgs) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(path);
        // Only this fallback path logs a failure; failed gio and gtk-launch attempts are silent.
        try { return Process.Start(psi) is not null; }
        catch (Exception ex) { Program.LogCrash("FileAssoc.Launch", ex); return false; }
    }

    /// <summary>
    /// Yields application directories in fixed priority order, system directories before per-user
    /// ones, with empty and repeated paths removed. Callers that take the first match therefore
    /// prefer system entries. The directories need not exist.
    /// </summary>
    private static IEnumerable<string> DesktopDirs()
    {
        var seen = new HashSet<string>();
        foreach (var d in CandidateDirs())
            if (!string.IsNullOrEmpty(d) && seen.Add(d)) yield return d;

        static IEnumerable<string> CandidateDirs()
        {
            yield return "/usr/share/applications";
            yield return "/usr/local/share/applications";
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                yield return Path.Combine(home, ".local/share/applications");
                yield return Path.Combine(home, ".local/share/flatpak/exports/share/applications");
            }
            yield return "/var/lib/flatpak/exports/share/applications";
            // Each child of /opt/apps contributes its entries/applications subdirectory whether or
            // not that subdirectory exists; callers check existence.
            if (Directory.Exists("/opt/apps"))
            {
                string[] apps;
                try { apps = Directory.GetDirectories("/opt/apps"); }
                catch { apps = Array.Empty<string>(); }
                foreach (var a in apps)
                    yield return Path.Combine(a, "entries/applications");
            }
        }
    }

    private static AppAssoc? AppFromDesktop(string desktopName)
    {
        foreach (var dir in DesktopDirs())
        {
            var full = Path.Combine(dir, desktopName);
            if (File.Exists(full)) return AppFromDesktopFile(full);
        }
        return null;
    }

    /// <summary>
    /// Reads lines until a group header other than [Desktop Entry] appears, so keys from later
    /// groups are ignored. The first Name= and Exec= lines win; localized keys such as Name[fr]= do
    /// not start with "Name=" and are skipped.
    /// </summary>
    private static AppAssoc? AppFromDesktopFile(string file, bool skipHidden = false)
    {
        try
        {
            string name = null, exec = null;
            bool noDisplay = false;
            foreach (var line in File.ReadLines(file))
            {
                if (line.StartsWith("[") && !line.StartsWith("[Desktop Entry]")) break;
                if (name == null && line.StartsWith("Name=")) name = line.Substring(5).Trim();
                else if (exec == null && line.StartsWith("Exec=")) exec = line.Substring(5).Trim();
                else if (line.StartsWith("NoDisplay=") && line.Substring(10).Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) noDisplay = true;
                else if (line.StartsWith("Hidden=") && line.Substring(7).Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) noDisplay = true;
            }
            // Entries without Exec are always dropped; NoDisplay or Hidden entries are dropped
            // only when skipHidden is set.
            if (string.IsNullOrEmpty(exec) || (skipHidden && noDisplay)) return null;
            // 只保留 Exec 可执行的应用（排除 sublime_text/libreoffice 等缺依赖的残留）
            ParseExec(exec, out var exe, out _);
            if (skipHidden)
            {
                if (!ExecExists(exe))
                    return null;
            }
            // ExePath is the first token of Exec and the raw Exec is kept as the template. The
            // display name falls back to the file name without its extension.
            return new AppAssoc(name ?? Path.GetFileNameWithoutExtension(file), exe, exec, file);
        }
        catch { return null; }
    }

    // 检查 .desktop 主程序是否真实可执行（绝对路径 或 在 PATH 中可解析）
    private static bool ExecExists(string exe)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        if (exe.Contains('/')) return File.Exists(exe);
        return Which(exe) != null; // exe 已去引号
    }

    /// <summary>
    /// Removes every %-letter field code and turns %% into %. It then splits on spaces outside
    /// double quotes and drops the quote characters. For example, "/opt/My App/run" --x %u gives
    /// exe /opt/My App/run and args [--x]. Backslash escapes and tabs are not treated specially.
    /// </summary>
    private static void ParseExec(string exec, out string exe, out List<string> args)
    {
        var cleaned = Regex.Replace(exec, "%[a-zA-Z]", "").Replace("%%", "%").Trim();
        args = new List<string>();
        exe = "";
        // 手写引号分词（规范 POSIX 风格：“引号包裹一个整词”），
        // 保留内部空格，修复带空格 Exec
        int i = 0;
        var sb = new System.Text.StringBuilder();
        bool q = false;
        var parts = new List<string>();
        for (; i < cleaned.Length; i++)
        {
            var ch = cleaned[i];
            // Quotes only toggle quoting and are never kept, so a"b c"d becomes the single token
            // "ab cd".
            if (ch == '"') { q = !q; continue; }
            if (ch == ' ' && !q)
            {
                if (sb.Length > 0) { parts.Add(sb.ToString()); sb.Clear(); }
            }
            else sb.Append(ch);
        }
        if (sb.Length > 0) parts.Add(sb.ToString());
        // An empty or all-space Exec leaves exe as "" and args empty.
        if (parts.Count == 0) return;
        exe = parts[0];
        for (int k = 1; k < parts.Count; k++) args.Add(parts[k]);
    }

    /// <summary>
    /// Returns true as soon as a process starts, without waiting for it. A launcher that fails
    /// after starting still counts as success; a missing program or a start error gives false.
    /// </summary>
    private static bool TryStart(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi) is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads all of stdout before the bounded wait so the child cannot block on a full pipe. The
    /// 2-second wait only limits the time between the child closing stdout and exiting. Returns
    /// null when the tool cannot be started.
    /// </summary>
    private static string Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return null;
            var s = p.StandardOutput.ReadToEnd();
            p.WaitForExit(2000);
            return s;
        }
        catch { return null; }
    }
}
