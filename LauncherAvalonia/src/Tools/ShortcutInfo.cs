namespace LauncherAvalonia.Tools;

/// <summary>Where a shortcut points: a Windows .lnk (through WScript.Shell) or a symbolic link.</summary>
public static class ShortcutInfo
{
    /// <summary>True when the path is a shortcut or link whose target is an existing folder.</summary>
    public static bool TryResolveDirectoryTarget(string path, out string target)
    {
        target = "";
        try
        {
            string? t = null;
            if (OperatingSystem.IsWindows() && path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type != null)
                {
                    dynamic shell = Activator.CreateInstance(type)!;
                    t = (string)shell.CreateShortcut(path).TargetPath;
                }
            }
            else
            {
                var info = new FileInfo(path);
                if (info.LinkTarget != null) t = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
            }
            if (string.IsNullOrEmpty(t) || !Directory.Exists(t)) return false;
            target = t;
            return true;
        }
        catch { return false; }
    }
}
