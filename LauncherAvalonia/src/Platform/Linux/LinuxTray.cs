/*
 * Asks the session bus daemon through NameHasOwner whether any connection owns the
 * StatusNotifierWatcher name, and turns that asynchronous D-Bus call into a blocking yes or no.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace LauncherAvalonia.Platform.Linux;

/// <summary>
/// 探测桌面系统托盘（StatusNotifierWatcher，SNI/AppIndicator）是否可用。
///
/// Tray.SetIcons 不报错，但 GNOME 等默认无 SNI 宿主时图标永远看不见 ——
/// 用户以为「开启了却没效果」。探测结果用于在无托盘宿主时把「关闭到托盘」
/// 自动降级为「关闭窗口退出」，避免隐藏到看不见的托盘后无法唤回。
/// KDE / XFCE 自带托盘，探测通过；GNOME 需装 AppIndicator 扩展才可能通过。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class LinuxTray
{
    /// <summary>会话总线是否存在 org.kde.StatusNotifierWatcher 服务。超时/出错时偏向乐观（true）。</summary>
    public static bool HasStatusNotifierHost()
    {
        try
        {
            var t = ProbeAsync();
            // Waits at most 2.5 s and a timeout counts as true; a faulted task throws from Wait or
            // Result into the catch, which also returns true.
            return !t.Wait(2500) || t.Result;
        }
        catch
        {
            return true; // 探测失败不擅自禁用托盘
        }
    }

    private static async Task<bool> ProbeAsync()
    {
        // Uses the library's shared session connection instead of opening a new one.
        var conn = DBusConnection.Session;
        await conn.ConnectAsync();
        var msg = BuildNameHasOwnerMsg(conn);
        return await conn.CallMethodAsync(msg,
            static (Message m, object? _) => m.GetBodyReader().ReadBool(),
            null);
    }

    private static MessageBuffer BuildNameHasOwnerMsg(DBusConnection conn)
    {
        var writer = conn.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: "org.freedesktop.DBus",
            path: "/org/freedesktop/DBus",
            @interface: "org.freedesktop.DBus",
            member: "NameHasOwner",
            signature: "s",
            flags: MessageFlags.None);
        // The single string argument matches the "s" signature in the header.
        writer.WriteString("org.kde.StatusNotifierWatcher");
        return writer.CreateMessage();
    }
}
