using System;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// 识别 Linux 会话与可用显示：Wayland / X11。
/// 热键、托盘等无法可移植到 Wayland 的能力会据此选择后端或降级。
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LinuxSession
{
    /// <summary>当前会话是否为 Wayland。</summary>
    public static bool IsWayland =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))
        || string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);

    /// <summary>是否可用 X11（$DISPLAY 存在）。</summary>
    public static bool HasX11 =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>
    /// 全局热键后端是否优先用 X11：在 X11 会话中强制 X11；在 Wayland 会话则不用 X11。
    /// </summary>
    public static bool PreferX11()
    {
        // An explicit x11 session type wins even when WAYLAND_DISPLAY is also set.
        if (string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "x11", StringComparison.OrdinalIgnoreCase))
            return true;
        // Otherwise X11 is used only with no Wayland signs and a DISPLAY set.
        return !IsWayland && HasX11;
    }
}
