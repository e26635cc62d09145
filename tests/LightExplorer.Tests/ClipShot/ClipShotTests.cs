using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LauncherAvalonia;
using LauncherAvalonia.Knowledge;
using LauncherAvalonia.Platform;
using LauncherAvalonia.Tools;
using Microsoft.Data.Sqlite;

namespace LightExplorer.Tests.ClipShot;

// ClipboardStore is one static database, so its tests stay in one class.
public class ClipboardStoreTests
{
    static ClipItem One(string search) => Assert.Single(ClipboardStore.Query(ClipRange.Month, null, search, 0, 10));

    [Fact]
    public void RecordsKindsFiltersPagesPinsDeletesAndClearsUnpinned()
    {
        byte[] png = [0x89, .. "PNG job"u8];
        Assert.True(ClipboardStore.Add(new ClipCapture { Kind = "text", Text = "job text 甲" }));
        Assert.True(ClipboardStore.Add(new ClipCapture { Kind = "image", ImagePng = png }));
        Assert.True(ClipboardStore.Add(new ClipCapture { Kind = "files", Files = ["/job/a", "/job/b c"], Text = "/job/a\n/job/b c" }));
        Assert.False(ClipboardStore.Add(new ClipCapture { Kind = "text", Text = "  " }));
        // The same text again is one row, not two.
        Assert.True(ClipboardStore.Add(new ClipCapture { Kind = "text", Text = "job text 甲" }));
        Assert.True(File.Exists(Path.Combine(DataDirectoryService.Root, "clipboard.db")));

        Assert.Equal("text", One("job text").Kind);
        Assert.Equal(["/job/a", "/job/b c"], One("/job/").Files);
        var img = Assert.Single(ClipboardStore.Query(ClipRange.Today, "image", null, 0, 50), i => ClipboardStore.GetImage(i.Id)?.SequenceEqual(png) == true);
        Assert.Null(ClipboardStore.GetImage(One("job text").Id));

        for (int i = 0; i < 5; i++) ClipboardStore.Add(new ClipCapture { Kind = "text", Text = "page " + i });
        Assert.Equal(5, ClipboardStore.Count(ClipRange.Today, "text", "page "));
        var second = ClipboardStore.Query(ClipRange.Today, "text", "page ", 2, 2);
        Assert.Equal(["page 2", "page 1"], second.Select(i => i.Text));

        // A pinned row sorts first and survives clearing.
        var old = ClipboardStore.Query(ClipRange.Today, "text", "page ", 4, 1)[0];
        ClipboardStore.TogglePin(old.Id);
        Assert.Equal(old.Id, ClipboardStore.Query(ClipRange.Today, "text", "page ", 0, 1)[0].Id);
        ClipboardStore.Delete(One("/job/").Id);
        Assert.Empty(ClipboardStore.Query(ClipRange.Month, null, "/job/", 0, 10));
        ClipboardStore.ClearUnpinned();
        Assert.Equal([old.Id], ClipboardStore.Query(ClipRange.Month, null, null, 0, 50).Select(i => i.Id));
        ClipboardStore.TogglePin(old.Id);
        ClipboardStore.ClearUnpinned();
    }

    [Fact]
    public void RangesCountBackFromNowPinnedRowsShowAlwaysAndOldUnpinnedRowsArePruned()
    {
        foreach (var t in new[] { "age 2h", "age 3d", "age 20d", "age 40d", "age 40d pinned" })
            ClipboardStore.Add(new ClipCapture { Kind = "text", Text = t });
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(DataDirectoryService.Root, "clipboard.db")))
        {
            db.Open();
            foreach (var (text, age, pin) in new[] { ("age 2h", TimeSpan.FromHours(2), 0), ("age 3d", TimeSpan.FromDays(3), 0),
                         ("age 20d", TimeSpan.FromDays(20), 0), ("age 40d", TimeSpan.FromDays(40), 0), ("age 40d pinned", TimeSpan.FromDays(40), 1) })
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "UPDATE clips SET ticks=$t, pinned=$p WHERE text=$x";
                cmd.Parameters.AddWithValue("$t", (DateTime.Now - age).Ticks);
                cmd.Parameters.AddWithValue("$p", pin);
                cmd.Parameters.AddWithValue("$x", text);
                cmd.ExecuteNonQuery();
            }
        }
        string[] In(ClipRange r) => ClipboardStore.Query(r, null, "age ", 0, 50).Select(i => i.Text).Order().ToArray();
        Assert.Equal(["age 2h", "age 40d pinned"], In(ClipRange.Today));
        Assert.Equal(["age 2h", "age 3d", "age 40d pinned"], In(ClipRange.Week));
        Assert.Equal(["age 20d", "age 2h", "age 3d", "age 40d pinned"], In(ClipRange.Month));

        // The next new copy prunes what is unpinned and older than a month.
        ClipboardStore.Add(new ClipCapture { Kind = "text", Text = "age trigger" });
        Assert.Equal(5, ClipboardStore.Count(ClipRange.Month, null, "age "));
        Assert.Equal(["age 20d", "age 2h", "age 3d", "age 40d pinned", "age trigger"],
            ClipboardStore.Query(ClipRange.Month, null, "age ", 0, 50).Select(i => i.Text).Order());
        foreach (var i in ClipboardStore.Query(ClipRange.Month, null, "age ", 0, 50)) ClipboardStore.Delete(i.Id);
    }
}

public class KnowledgeStoreTests
{
    [Fact]
    public void SavesSearchesFiltersPinsAndSoftDeletes()
    {
        // The screenshot's blob is written before anything else opens the store.
        File.WriteAllBytes(Path.Combine(KnowledgeStore.BlobsDir, "kb-job.png"), [1]);
        var shot = KnowledgeStore.Save(new KnowledgeItem { Kind = "capture", Title = "📷 截图 kbjob", Body = "kb-job.png", BodyFormat = "image-ref", Pinned = true });
        var clip = KnowledgeStore.Save(new KnowledgeItem { Kind = "clip", Body = "kbjob quarterly report draft" });
        var note = KnowledgeStore.Save(new KnowledgeItem { Kind = "note", Title = "kbjob meeting", Body = "annotation tools" });
        Assert.StartsWith(DataDirectoryService.KnowledgeDirectory, KnowledgeStore.BlobsDir);

        Assert.Equal([clip], KnowledgeStore.Search("quarter kbjob").Select(i => i.Id));   // prefix terms, all must match
        Assert.Equal([shot, clip, note], KnowledgeStore.Search("kbjob").Select(i => i.Id).Take(3).Order());
        Assert.Equal(shot, KnowledgeStore.Search("kbjob")[0].Id);                         // pinned first
        Assert.Equal([note], KnowledgeStore.Recent(200, "note").Where(i => i.Title == "kbjob meeting").Select(i => i.Id));

        KnowledgeStore.Pin(note);
        Assert.True(KnowledgeStore.Recent(200, "note").Single(i => i.Id == note).Pinned);
        KnowledgeStore.SoftDelete(clip);
        Assert.DoesNotContain(clip, KnowledgeStore.Search("kbjob").Select(i => i.Id));
        Assert.DoesNotContain(clip, KnowledgeStore.Recent(200).Select(i => i.Id));
    }

    [Fact]
    public void BadFtsSyntaxFallsBackToLikeAndTheSameHashWithinADayIsOneRow()
    {
        var id = KnowledgeStore.Save(new KnowledgeItem { Kind = "clip", Body = "kbrule url http://x" });
        // A colon passes the input through as FTS syntax, where "kbrule url http" is no column.
        Assert.Equal([id], KnowledgeStore.Search("kbrule url http:").Select(i => i.Id));
        var h = KnowledgeStore.Sha256Hex("kbrule dedup");
        var first = KnowledgeStore.Save(new KnowledgeItem { Kind = "clip", Body = "kbrule dedup" }, h);
        Assert.Equal(first, KnowledgeStore.Save(new KnowledgeItem { Kind = "clip", Body = "kbrule dedup changed" }, h));
        Assert.Single(KnowledgeStore.Search("kbrule dedup"));
    }
}

public class ScreenshotOverlayTests
{
    static Bitmap Screen(int w, int h)
    {
        var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        using (var fb = wb.Lock())
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    System.Runtime.InteropServices.Marshal.WriteInt32(fb.Address + y * fb.RowBytes + x * 4, x < w / 2 ? unchecked((int)0xFFFF0000) : unchecked((int)0xFF0000FF));
        return wb;
    }

    static void Drag(Window w, Point a, Point b)
    {
        w.MouseDown(a, MouseButton.Left);
        w.MouseMove(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), RawInputModifiers.LeftMouseButton);
        w.MouseMove(b, RawInputModifiers.LeftMouseButton);
        w.MouseUp(b, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void DraggingSelectsARegionThatAnnotatesUndoesAndExportsAtScreenPixels()
    {
        // A 2x screen: 400x200 pixels shown on a 200x100 overlay.
        var view = new OverlayView(Screen(400, 200), 2, null, 0, 0, []);
        var win = new Window { Width = 200, Height = 100, Content = view };
        win.Show();
        int committed = 0;
        view.SelectionCommitted += () => committed++;

        Drag(win, new Point(20, 10), new Point(120, 60));
        Assert.Equal(OverlayView.Phase.Operate, view.CurrentPhase);
        Assert.Equal(new Rect(20, 10, 100, 50), view.SelectionDip);
        Assert.Equal(1, committed);

        view.NudgeMove(-100, 0);   // kept inside the view
        Assert.Equal(new Rect(0, 10, 100, 50), view.SelectionDip);
        view.NudgeMove(50, 0);

        view.CurrentTool = OverlayView.Tool.Rect;
        Drag(win, new Point(60, 20), new Point(90, 40));
        var png = view.ExportSelection();
        using var bmp = new Bitmap(new MemoryStream(png));
        Assert.Equal(new PixelSize(200, 100), bmp.PixelSize);
        // The selection spans the screen's left (red) and right (blue) halves; the rectangle is drawn over both.
        var (px, w, _) = ScreenshotOverlay.PixelsOf(bmp);
        Assert.Equal(0xFF0000, px[5 * w + 5]);
        Assert.Equal(0x0000FF, px[90 * w + 195]);
        Assert.Equal(0xE81123, px[40 * w + 20]);

        // Undo takes the annotation first, then the selection.
        view.UndoOrBack();
        Assert.Equal(OverlayView.Phase.Operate, view.CurrentPhase);
        view.UndoOrBack();
        Assert.Equal(OverlayView.Phase.Pick, view.CurrentPhase);
        Assert.Empty(view.ExportSelection());

        // A click without a drag takes the window under it: with none known, the whole screen.
        win.MouseDown(new Point(50, 50), MouseButton.Left);
        win.MouseUp(new Point(50, 50), MouseButton.Left);
        Assert.Equal(new Rect(0, 0, 200, 100), view.SelectionDip);
        win.Close();
    }
}
