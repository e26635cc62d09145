using System.Diagnostics;
using LauncherAvalonia.Platform.Notify;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class NotifyTests
{
    // A notification daemon on a private session bus that prints what it is asked to show.
    private const string Daemon = """
        import dbus, dbus.service, dbus.mainloop.glib
        from gi.repository import GLib
        dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
        class N(dbus.service.Object):
            @dbus.service.method('org.freedesktop.Notifications', in_signature='susssasa{sv}i', out_signature='u')
            def Notify(self, app, rid, icon, summary, body, actions, hints, timeout):
                print(app + '|' + summary + '|' + body, flush=True); return 1
            @dbus.service.method('org.freedesktop.Notifications', out_signature='as')
            def GetCapabilities(self): return ['body']
            @dbus.service.method('org.freedesktop.Notifications', out_signature='ssss')
            def GetServerInformation(self): return ('mock', 'le', '1', '1.2')
        bus = dbus.SessionBus(); name = dbus.service.BusName('org.freedesktop.Notifications', bus)
        N(bus, '/org/freedesktop/Notifications'); print('ready', flush=True); GLib.MainLoop().run()
        """;

    [Fact]
    public async Task BannerWithoutActionsGoesToTheDesktopNotificationDaemon()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "notify-send");
        Kit.NeedsTool("notify-send");
        Kit.NeedsTool("dbus-daemon");
        Assert.SkipWhen(Kit.Run("/usr/bin/python3", null, "-c", "import dbus, gi; print('ok')").Trim() != "ok", "python3-dbus / python3-gi missing");
        using var bus = Process.Start(new ProcessStartInfo("dbus-daemon", ["--session", "--nofork", "--print-address=1"]) { RedirectStandardOutput = true })!;
        var saved = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        Process? daemon = null;
        try
        {
            var address = (await bus.StandardOutput.ReadLineAsync())!.Trim();
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
            daemon = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-c", Daemon]) { RedirectStandardOutput = true })!;
            Assert.Equal("ready", await daemon.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));

            Assert.True(new SystemNotifier().Caps.HasFlag(NotifierCaps.Title));
            var r = await NotificationCenter.NotifyAsync("提醒", "该开会了", sound: "none");
            Assert.True(r.Delivered);
            Assert.Null(r.ActionId);
            Assert.Equal("LightExplorer|提醒|该开会了", await daemon.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", saved);
            if (daemon is { HasExited: false }) daemon.Kill();
            daemon?.Dispose();
            bus.Kill();
        }
    }
}
