using System.Diagnostics;
using System.Text.RegularExpressions;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia;

/// <summary>
/// Starting programs the way each OS does it: the default application (ShellExecute, open,
/// xdg-open), the user's terminal, elevated runs and shortcuts.
/// </summary>
public static class Shell
{
    public static string UserHomeDirectory
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(home) ? Environment.GetEnvironmentVariable("HOME") ?? "/" : home;
        }
    }

    /// <summary>wt.exe when Windows Terminal is installed; null elsewhere.</summary>
    public static string? WindowsTerminalExecutable
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return null;
            var wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "wt.exe");
            return File.Exists(wt) ? wt : null;
        }
    }

    // Linux terminals and the flag after which each takes the command to run.
    private static readonly (string Exe, string ExecFlag)[] LinuxTerminals =
    [
        ("x-terminal-emulator", "-e"), ("gnome-terminal", "--"), ("konsole", "-e"), ("xfce4-terminal", "-x"),
        ("mate-terminal", "-x"), ("lxterminal", "-e"), ("tilix", "-e"), ("alacritty", "-e"), ("kitty", ""), ("xterm", "-e")
    ];

    internal static string? Which(string exe)
    {
        if (exe.Contains('/') || exe.Contains('\\')) return File.Exists(exe) ? exe : null;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir.Trim('"'), exe);
            if (File.Exists(p)) return p;
            if (OperatingSystem.IsWindows() && File.Exists(p + ".exe")) return p + ".exe";
        }
        return null;
    }

    /// <summary>Starts the process; failures are logged and reported as false.</summary>
    public static bool Start(ProcessStartInfo psi)
    {
        try
        {
            using var p = Process.Start(psi);
            return p != null || psi.UseShellExecute;
        }
        catch (Exception ex)
        {
            Program.LogCrash("Shell.Start:" + psi.FileName, ex);
            return false;
        }
    }

    private static bool Launch(string exe, IEnumerable<string> args, string? workDir = null)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = workDir ?? UserHomeDirectory };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try { using var p = Process.Start(psi); return p != null; }
        catch { return false; }
    }

    /// <summary>
    /// Opens a file with its default application, or with a text editor when useEditor is set.
    /// onNoOpener runs (on a worker thread) when no application takes the file.
    /// </summary>
    public static bool Open(string path, bool useEditor = false, Action? onNoOpener = null)
    {
        if (OperatingSystem.IsWindows())
        {
            var psi = new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? UserHomeDirectory };
            if (useEditor) psi.Verb = "edit";
            try { using var p = Process.Start(psi); return true; }
            catch (System.ComponentModel.Win32Exception) when (useEditor)
            {
                // No "edit" verb for this type: Notepad is always there.
                if (Launch("notepad.exe", [path])) return true;
            }
            catch (System.ComponentModel.Win32Exception) { }
            onNoOpener?.Invoke();
            return false;
        }
        if (useEditor)
        {
            var editor = FileAssociations.Current.GetCommonApps().FirstOrDefault(a => a.IsEditor);
            if (editor != null && FileAssociations.Current.Launch(editor, path)) return true;
        }
        string[] cmd = OperatingSystem.IsMacOS() ? ["open", .. useEditor ? new[] { "-t" } : [], path]
            : Which("xdg-open") != null ? ["xdg-open", path] : ["gio", "open", path];
        return WatchOpener(cmd, onNoOpener);
    }

    /// <summary>xdg-open and open report "no application" only by their exit code, so it is awaited in the background.</summary>
    private static bool WatchOpener(string[] cmd, Action? onNoOpener)
    {
        Process? p;
        try
        {
            var psi = new ProcessStartInfo(cmd[0]) { UseShellExecute = false, WorkingDirectory = UserHomeDirectory };
            foreach (var a in cmd.Skip(1)) psi.ArgumentList.Add(a);
            p = Process.Start(psi);
        }
        catch { p = null; }
        if (p == null) { onNoOpener?.Invoke(); return false; }
        _ = Task.Run(async () =>
        {
            using (p)
            {
                await p.WaitForExitAsync();
                if (p.ExitCode != 0) onNoOpener?.Invoke();
            }
        });
        return true;
    }

    /// <summary>Opens the file with the given program.</summary>
    public static bool OpenWith(string program, string path)
    {
        if (OperatingSystem.IsMacOS() && program.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return Launch("open", ["-a", program, path]);
        if (OperatingSystem.IsWindows())
            return Start(new ProcessStartInfo(program, "\"" + path + "\"") { UseShellExecute = true });
        return Launch(program, [path], Path.GetDirectoryName(path));
    }

    /// <summary>The user's terminal, started in the folder.</summary>
    public static bool OpenTerminal(string dir)
    {
        if (OperatingSystem.IsWindows())
        {
            var wt = WindowsTerminalExecutable;
            return wt != null ? Launch(wt, ["-d", dir], dir) : Start(new ProcessStartInfo("cmd.exe") { UseShellExecute = true, WorkingDirectory = dir });
        }
        if (OperatingSystem.IsMacOS()) return Launch("open", ["-a", "Terminal", dir]);
        var term = FindTerminal();
        return term != null && Launch(term.Value.Exe, [], dir);
    }

    private static (string Exe, string ExecFlag)? FindTerminal()
    {
        var user = Environment.GetEnvironmentVariable("TERMINAL");
        if (!string.IsNullOrEmpty(user) && Which(user) != null) return (user, "-e");
        foreach (var t in LinuxTerminals)
            if (Which(t.Exe) != null) return t;
        return null;
    }

    /// <summary>Runs a script or program in a new terminal window that stays open afterwards.</summary>
    public static bool RunInTerminal(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? UserHomeDirectory;
        if (OperatingSystem.IsWindows())
            return Launch("cmd.exe", ["/K", path], dir);
        // Not executable: run it with bash; then wait for a key so the output can be read.
        const string script = "if [ -x \"$1\" ]; then \"$1\"; else bash \"$1\"; fi; echo; read -n1 -rsp '按任意键关闭…'";
        if (OperatingSystem.IsMacOS())
        {
            var line = "cd " + Quote(dir) + " && bash -c " + Quote(script) + " bash " + Quote(path);
            return Launch("osascript", ["-e", "tell application \"Terminal\" to do script \"" + line.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""]);
        }
        var term = FindTerminal();
        if (term == null) return false;
        var args = new List<string>();
        if (term.Value.ExecFlag.Length > 0) args.Add(term.Value.ExecFlag);
        args.AddRange(["/bin/bash", "-c", script, "bash", path]);
        return Launch(term.Value.Exe, args, dir);
    }

    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    public static bool IsUnixExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            return File.Exists(path) &&
                   (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// A .lnk through WScript.Shell on Windows; elsewhere a symbolic link at the given path, which
    /// ShortcutInfo follows the same way.
    /// </summary>
    public static bool CreateShortcut(string target, string linkPath)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) return false;
                dynamic shell = Activator.CreateInstance(type)!;
                dynamic lnk = shell.CreateShortcut(linkPath);
                lnk.TargetPath = target;
                lnk.WorkingDirectory = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
                lnk.Save();
                return File.Exists(linkPath);
            }
            if (File.Exists(linkPath) || Directory.Exists(linkPath)) return false;
            File.CreateSymbolicLink(linkPath, target);
            return true;
        }
        catch (Exception ex)
        {
            Program.LogCrash("Shell.CreateShortcut", ex);
            return false;
        }
    }

    public static bool CreateDesktopShortcut(string target)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop)) desktop = Path.Combine(UserHomeDirectory, "Desktop");
        try { Directory.CreateDirectory(desktop); } catch { return false; }
        var name = Path.GetFileName(target.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(name)) name = target.TrimEnd(':', '\\', '/');
        var link = Path.Combine(desktop, OperatingSystem.IsWindows() ? name + ".lnk" : name);
        for (int i = 2; File.Exists(link) || Directory.Exists(link); i++)
            link = Path.Combine(desktop, name + " (" + i + ")" + (OperatingSystem.IsWindows() ? ".lnk" : ""));
        return CreateShortcut(target, link);
    }

    /// <summary>Splits a command line into its program (quotes removed) and the rest.</summary>
    public static void ParseFirstToken(string command, out string first, out string rest)
    {
        var s = (command ?? "").TrimStart();
        int end;
        if (s.StartsWith('"'))
        {
            end = s.IndexOf('"', 1);
            if (end < 0) { first = s[1..]; rest = ""; return; }
            first = s[1..end];
            rest = s[(end + 1)..].Trim();
            return;
        }
        end = s.IndexOfAny([' ', '\t']);
        first = end < 0 ? s : s[..end];
        rest = end < 0 ? "" : s[end..].Trim();
    }

    private static readonly Regex UnixVar = new(@"\$\{(\w+)\}|\$(\w+)", RegexOptions.Compiled);

    /// <summary>%VAR% everywhere; a leading ~ and $VAR / ${VAR} off Windows. Unknown variables stay as written.</summary>
    public static string ExpandVars(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var s = Environment.ExpandEnvironmentVariables(text);
        if (OperatingSystem.IsWindows()) return s;
        if (s == "~" || s.StartsWith("~/")) s = UserHomeDirectory + s[1..];
        return UnixVar.Replace(s, m => Environment.GetEnvironmentVariable(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) ?? m.Value);
    }

    /// <summary>Runs a command line elevated: UAC on Windows, pkexec on Linux, the administrator prompt on macOS.</summary>
    public static bool RunWithAdmin(string command)
    {
        ParseFirstToken(command, out var exe, out var rest);
        if (exe.Length == 0) return false;
        if (OperatingSystem.IsWindows())
            return Start(new ProcessStartInfo(exe, rest) { UseShellExecute = true, Verb = "runas" });
        if (OperatingSystem.IsMacOS())
            return Launch("osascript", ["-e", "do shell script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" with administrator privileges"]);
        return Launch("pkexec", ["/bin/sh", "-c", command]);
    }

    /// <summary>
    /// Runs what was typed in a run box: a program with its arguments, or a document, folder or
    /// URL that opens in its default application.
    /// </summary>
    public static bool Execute(string command, string? workDir)
    {
        command = (command ?? "").Trim();
        if (command.Length == 0) return false;
        ParseFirstToken(command, out var first, out var rest);
        first = ExpandVars(first);
        if (OperatingSystem.IsWindows())
            return Start(new ProcessStartInfo(first, ExpandVars(rest)) { UseShellExecute = true, WorkingDirectory = workDir ?? UserHomeDirectory });
        bool isUrl = Regex.IsMatch(first, @"^[a-zA-Z][a-zA-Z0-9+.-]*://");
        var whole = ExpandVars(command.Trim('"'));
        if (isUrl || Directory.Exists(whole) || (File.Exists(whole) && !IsUnixExecutable(whole)))
            return Open(isUrl ? first : whole);
        // The shell would print "not found" where nobody sees it, so an unknown program is reported
        // (shell syntax in the first word, such as VAR=x or a subshell, is left to the shell).
        using (var chk = Process.Start(new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "command -v \"$1\" >/dev/null", "sh", first } }))
            if (chk != null && (chk.WaitForExit(3000) ? chk.ExitCode : 0) != 0 && first.IndexOfAny(['=', '(', '{', '$', '`', ';', '|', '&', '<', '>']) < 0) return false;
        // A command line goes through the shell, so pipes, quotes and variables work as typed.
        return Launch("/bin/sh", ["-c", command], workDir);
    }

    /// <summary>Shows the folder in the OS file manager; null means the computer's root.</summary>
    public static bool OpenFolderInOs(string? path)
    {
        if (OperatingSystem.IsWindows())
            return Launch("explorer.exe", [path ?? "shell:MyComputerFolder"]);
        if (OperatingSystem.IsMacOS()) return Launch("open", [path ?? "/"]);
        return Which("xdg-open") != null ? Launch("xdg-open", [path ?? "/"]) : Launch("gio", ["open", path ?? "/"]);
    }
}
