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
        Kit.NeedsPythonDbus();
        using var bus = new PrivateBus(Daemon);
        Assert.Equal("ready", await bus.ReadLine());

        var r = await NotificationCenter.NotifyAsync("提醒", "该开会了", sound: "none");
        Assert.True(r.Delivered);
        Assert.Null(r.ActionId);
        Assert.Equal("LightExplorer|提醒|该开会了", await bus.ReadLine());
    }
}
