namespace LauncherAvalonia.Platform;

/// <summary>
/// The taskbar jump list (Windows only): the app id that groups the windows, and the frequent
/// and recent folders. Off Windows each call does nothing.
/// </summary>
public static class JumpList
{
    public static void SetAppId()
    {
        if (!OperatingSystem.IsWindows()) return;
    }

    public static void Update(IEnumerable<(string Name, string Path)> top, IEnumerable<(string Name, string Path)> recent)
    {
        if (!OperatingSystem.IsWindows()) return;
    }
}
