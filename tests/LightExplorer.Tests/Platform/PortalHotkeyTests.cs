using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class PortalHotkeyTests
{
    // A GlobalShortcuts portal on a private session bus: answers CreateSession through a Request
    // Response, prints each bound shortcut and then activates it.
    private const string Portal = """
        import dbus, dbus.service, dbus.mainloop.glib
        from gi.repository import GLib
        dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
        I = 'org.freedesktop.portal.GlobalShortcuts'
        bus = dbus.SessionBus(); name = dbus.service.BusName('org.freedesktop.portal.Desktop', bus)
        class Req(dbus.service.Object):
            @dbus.service.signal('org.freedesktop.portal.Request', signature='ua{sv}')
            def Response(self, code, results): pass
        class P(dbus.service.Object):
            @dbus.service.method(I, in_signature='a{sv}', out_signature='o')
            def CreateSession(self, opts):
                path = '/org/freedesktop/portal/desktop/request/t/' + opts['handle_token']
                r = Req(bus, path)
                GLib.timeout_add(100, lambda: r.Response(0, {'session_handle': dbus.ObjectPath('/org/freedesktop/portal/desktop/session/t/s')}) and False)
                return dbus.ObjectPath(path)
            @dbus.service.method(I, in_signature='oa(sa{sv})sa{sv}', out_signature='o')
            def BindShortcuts(self, session, shortcuts, parent, opts):
                for sid, props in shortcuts:
                    print(sid + '|' + props['description'] + '|' + props.get('preferred_trigger', ''), flush=True)
                    GLib.timeout_add(100, lambda s=sid: self.Activated(session, s, dbus.UInt64(0), {}) and False)
                return dbus.ObjectPath('/org/freedesktop/portal/desktop/request/t/b')
            @dbus.service.signal(I, signature='osta{sv}')
            def Activated(self, session, sid, ts, opts): pass
        P(bus, '/org/freedesktop/portal/desktop'); print('ready', flush=True); GLib.MainLoop().run()
        """;

    [Fact]
    public async Task PortalBindsAndFiresShortcutsAndLeavesTheSharedBusToTheTrayProbe()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "D-Bus portal");
        Kit.NeedsPythonDbus();
        using var bus = new PrivateBus(Portal);
        // The shared session connection and its address are fixed at their first use (another
        // test's window may have made it): this test's probe must reach its own bus.
        const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        typeof(Tmds.DBus.Protocol.DBusAddress).GetField("_sessionAddress", Hidden)?.SetValue(null, null);
        typeof(Tmds.DBus.Protocol.DBusConnection).GetField("s_sessionConnection", Hidden)?.SetValue(null, null);
        var hotkeys = new PortalGlobalHotkeys();
        try
        {
            Assert.Equal("ready", await bus.ReadLine());
            // No StatusNotifierWatcher on this bus: a working probe answers false.
            Assert.False(LinuxTray.HasStatusNotifierHost());

            var fired = new TaskCompletionSource();
            hotkeys.SetBindings([new HotkeyBinding(HotkeyParser.Parse("Ctrl+Alt+E"), () => fired.TrySetResult(), ":open", "打开")]);
            hotkeys.Install();
            Assert.Equal("open|打开|CTRL+ALT+e", await bus.ReadLine());
            await fired.Task.WaitAsync(TimeSpan.FromSeconds(10));

            hotkeys.Uninstall();
            Assert.False(LinuxTray.HasStatusNotifierHost());
        }
        finally { hotkeys.Uninstall(); }
    }
}
