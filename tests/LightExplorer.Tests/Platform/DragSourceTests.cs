using System.Diagnostics;
using LauncherAvalonia.Platform.Linux;

namespace LightExplorer.Tests.Platform;

[Collection("display")]
public class DragSourceTests
{
    // A GTK window that accepts file drops, as a file manager does, and prints the URIs it receives.
    private const string Target = """
        import gi
        gi.require_version('Gtk', '3.0')
        from gi.repository import Gtk, Gdk, GLib
        w = Gtk.Window(); w.set_default_size(300, 300); w.move(0, 0)
        w.drag_dest_set(Gtk.DestDefaults.ALL, [Gtk.TargetEntry.new('text/uri-list', 0, 0)], Gdk.DragAction.COPY)
        def got(widget, ctx, x, y, data, info, t):
            print(' '.join(data.get_uris()), flush=True); GLib.timeout_add(300, Gtk.main_quit)
        w.connect('drag-data-received', got)
        w.connect('map-event', lambda *a: print('ready', flush=True))
        w.show_all(); Gtk.main()
        """;

    [Fact]
    public async Task DragStartsMovesAndDropsFilesOnAnXdndTarget()
    {
        Kit.NeedsX();
        Kit.NeedsTool("xdotool");
        Assert.SkipWhen(Kit.Run("/usr/bin/python3", null, "-c", "import gi; print('ok')").Trim() != "ok", "python3-gi is not installed (.ci/run installs it)");
        using var py = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-c", Target]) { RedirectStandardOutput = true })!;
        try
        {
            Assert.Equal("ready", await py.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            var src = new X11DragSource(["/tmp/a b.txt", "/srv/中.png"], cut: false);
            Assert.True(src.Start(20, 20));
            // The target is found under the real pointer, which xdotool moves over the window.
            for (int x = 40; x <= 120; x += 20)
            {
                Kit.Run("xdotool", null, "mousemove", x.ToString(), "80");
                Assert.True(src.Move(new Avalonia.PixelPoint(x, 80)));
                await Task.Delay(100);
            }
            Assert.True(src.Finish());
            Assert.True(src.SawTarget && src.Delivered && src.DropTarget is > 0);
            Assert.Equal("file:///tmp/a%20b.txt file:///srv/%E4%B8%AD.png", await py.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));

            // Dropping where no window accepts ends the drag without delivering.
            Kit.Run("xdotool", null, "mousemove", "900", "700");
            var nowhere = new X11DragSource(["/tmp/x"], cut: false);
            Assert.True(nowhere.Start(900, 700));
            nowhere.Move(new Avalonia.PixelPoint(900, 700));
            Assert.False(nowhere.Finish());
            Assert.False(nowhere.SawTarget);
        }
        finally { if (!py.HasExited) py.Kill(); }
    }
}
