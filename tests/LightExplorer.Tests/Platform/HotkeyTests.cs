using LauncherAvalonia.Platform;
using LauncherAvalonia.Platform.Linux;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class HotkeyTests
{
    [Fact]
    public void ParserReadsModifiersInAnyOrderAndRejectsBadText()
    {
        Assert.Equal(new HotkeyCombo(0x45, 1), HotkeyParser.Parse("Win+E"));
        Assert.Equal(new HotkeyCombo(0x74, 2 | 4 | 8), HotkeyParser.Parse(" shift + ALT+ctrl+f5 "));
        Assert.Equal(new HotkeyCombo(0x21, 2), HotkeyParser.Parse("Ctrl+PgUp"));
        Assert.Equal(new HotkeyCombo(0x31, 1), HotkeyParser.Parse("Super+1"));
        foreach (var bad in new[] { "", "Ctrl+Alt", "Ctrl+E+F", "Ctrl++E", "Hyper+E", "F25", "Ctrl+Ä" })
            Assert.True(HotkeyParser.Parse(bad).IsEmpty, bad);
        // What Format writes, Parse reads back.
        var combo = new HotkeyCombo(0x2E, 2 | 8);
        Assert.Equal("Ctrl+Shift+Delete", combo.ToString());
        Assert.Equal(combo, HotkeyParser.Parse(combo.ToString()));
    }

    [Fact]
    public void PortalTriggerUsesXdgModifierNamesAndKeysyms()
    {
        Assert.Equal("LOGO+e", HotkeyParser.ToPortalTrigger(HotkeyParser.Parse("Win+E")));
        Assert.Equal("SHIFT+Page_Down", HotkeyParser.ToPortalTrigger(HotkeyParser.Parse("Shift+PageDown")));
        Assert.Equal("F12", HotkeyParser.ToPortalTrigger(HotkeyParser.Parse("F12")));
        Assert.Null(HotkeyParser.ToPortalTrigger(default));
    }

    [Fact]
    public void LinuxSelectorPicksX11PortalOrNothingBySession()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Linux selector");
        var saved = new[] { "DISPLAY", "WAYLAND_DISPLAY", "XDG_SESSION_TYPE" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        try
        {
            void Set(string? display, string? wayland, string? type)
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
                Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", wayland);
                Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", type);
            }
            Set(":5", null, null);
            Assert.IsType<X11GlobalHotkeys>(GlobalHotkeys.Create());
            // XWayland sets DISPLAY too, but a Wayland session grabs nothing through X11.
            Set(":5", "wayland-0", "wayland");
            Assert.IsType<PortalGlobalHotkeys>(GlobalHotkeys.Create());
            Set(":5", "wayland-0", "x11");
            Assert.IsType<X11GlobalHotkeys>(GlobalHotkeys.Create());
            Set(null, null, null);
            Assert.False(GlobalHotkeys.Create().IsAvailable);
        }
        finally
        {
            foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        }
    }

    [Fact]
    public async Task X11HotkeyFiresOnKeyPressAndReportsAClash()
    {
        Kit.NeedsX();
        Kit.NeedsTool("xdotool");
        var hotkeys = GlobalHotkeys.Current;
        Assert.IsType<X11GlobalHotkeys>(hotkeys);
        var fired = new TaskCompletionSource();
        // Not Ctrl+Alt+F-keys: the X keymap turns those into console switches.
        hotkeys.SetBindings([new HotkeyBinding(HotkeyParser.Parse("Win+Shift+F5"), () => fired.TrySetResult(), "fm", "文件管理器")]);
        hotkeys.Install();
        var other = new X11GlobalHotkeys();
        try
        {
            // The grab is made on the hotkey thread; press until it has taken effect.
            for (int i = 0; i < 10 && !fired.Task.IsCompleted; i++)
            {
                await Task.Delay(500);
                Kit.Run("xdotool", null, "key", "super+shift+F5");
            }
            await fired.Task.WaitAsync(TimeSpan.FromSeconds(2));

            // A second client asking for the same keys is refused by the X server.
            var clash = new TaskCompletionSource<IReadOnlyList<string>>();
            other.OnConflict = c => clash.TrySetResult(c);
            other.SetBindings([new HotkeyBinding(HotkeyParser.Parse("Win+Shift+F5"), () => { }, "x", "另一个")]);
            other.Install();
            Assert.Equal(["另一个"], await clash.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            other.Uninstall();
            hotkeys.Uninstall();
        }
    }
}
