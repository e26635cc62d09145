/*
 * Shows a desktop notification by launching notify-send with app name, icon, title and body as
 * separate arguments, so no quoting is needed.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// Linux 桌面通知：调用 notify-send（libnotify），各桌面（GNOME/KDE/.）均可用。
/// 本机无 notify-send（如无头机）时返回 false。
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LinuxNotify
{
    public static bool Send(string title, string body)
    {
        var psi = new ProcessStartInfo("notify-send")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add("--app-name=LightExplorer");
        psi.ArgumentList.Add("--icon=system-file-manager");
        psi.ArgumentList.Add(title);
        psi.ArgumentList.Add(body);
        try
        {
            using var p = Process.Start(psi);
            // This only confirms that the process started; it does not wait for notify-send to
            // exit or check its result.
            return p is not null; // 缺少 notify-send 时 Process.Start 返回 null 或抛异常
        }
        catch
        {
            return false;
        }
    }
}
