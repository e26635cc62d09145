using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LauncherAvalonia;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;
using LightExplorer.Tests.Vfs;

namespace LightExplorer.Tests.Notes;

/// <summary>NotesStore is process-wide: these tests run alone, after the parallel ones.</summary>
[CollectionDefinition(nameof(NotesTests), DisableParallelization = true)]
public class NotesStoreCollection;

/// <summary>
/// The notes window's jobs through NotesWindow as the sidebar opens it, and the rules of the store,
/// the import and the image library. Each test starts from an empty notes.json; "restart" drops the
/// loaded store so the next access reads the file again.
/// </summary>
[Collection(nameof(NotesTests))]
public class NotesTests : IDisposable
{
    static readonly FieldInfo Loaded = typeof(NotesStore).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!;
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
    readonly TempDir _tmp = new();

    public NotesTests()
    {
        Restart(delete: true);
    }

    public void Dispose() => _tmp.Dispose();

    static string NotesFile => Path.Combine(DataDirectoryService.Root, "notes.json");

    static void Restart(bool delete = false)
    {
        if (delete && File.Exists(NotesFile)) File.Delete(NotesFile);
        Loaded.SetValue(null, null);
    }

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    static NoteRec Live(string title) => NotesStore.Data.Notes.Single(n => n.Title == title && n.DeletedAtUtc == null);

    string Write(string name, byte[] bytes) { var p = Path.Combine(_tmp.Path, name); File.WriteAllBytes(p, bytes); return p; }

    [AvaloniaFact]
    public void NotesAreCreatedCategorisedSearchedDeletedAndSurviveARestart()
    {
        var w = new NotesWindow();
        w.Show();
        var keep = w.NewNote();
        Field<TextBox>(w, "_title").Text = "Groceries";
        Field<TextBox>(w, "_body").Text = "milk and eggs";
        Field<ComboBox>(w, "_category").SelectedItem = "生活";
        w.NewNote();
        Field<TextBox>(w, "_title").Text = "Trip";
        w.DeleteCurrent();
        Field<TextBox>(w, "_search").Text = "EGGS";
        Assert.Equal(new[] { keep }, Field<System.Collections.ObjectModel.ObservableCollection<NoteRec>>(w, "_items"));
        w.Close();

        Restart();
        var back = Live("Groceries");
        Assert.Equal(("milk and eggs", "生活"), (back.Body, back.Category));
        Assert.NotNull(NotesStore.Data.Notes.Single(n => n.Title == "Trip").DeletedAtUtc);
    }

    [AvaloniaFact]
    public void CamelCaseFileFromTheMigrationLoadsAndGetsAnImageLibrary()
    {
        // The shape Migration.ImportNotes writes: camelCase, no image members.
        Directory.CreateDirectory(DataDirectoryService.Root);
        File.WriteAllText(NotesFile, """{"notes":[{"id":"n1","title":"Old","body":"text","category":"","createdAtUtc":"2020-01-01T00:00:00Z","updatedAtUtc":"2020-01-02T00:00:00Z","deletedAtUtc":null}],"categories":["A"]}""");
        Restart();
        Assert.Equal(("text", "plain"), (Live("Old").Body, Live("Old").BodyFormat));
        Assert.Equal(new[] { "A" }, NotesStore.Data.Categories);
        Assert.False(string.IsNullOrWhiteSpace(NotesStore.Data.ImageOwner));
        NotesStore.SaveOrThrow();
    }

    [AvaloniaFact]
    public async Task ImportDetectsTheEncodingRefusesAnOversizeFileAndExportMatches()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var w = new NotesWindow();
        var gb = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        await w.ImportAsync([
            Write("u8.txt", Encoding.UTF8.GetBytes("纯 UTF-8")),
            Write("bom.md", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("# 带 BOM")]),
            Write("gb.txt", gb.GetBytes("国标编码：你好")),
            Write("big.txt", new byte[NoteFiles.MaxImportBytes + 1]),
        ]);
        Assert.Equal(("纯 UTF-8", "plain"), (Live("u8").Body, Live("u8").BodyFormat));
        Assert.Equal(("# 带 BOM", "markdown"), (Live("bom").Body, Live("bom").BodyFormat));
        Assert.Equal("国标编码：你好", Live("gb").Body);
        Assert.DoesNotContain(NotesStore.Data.Notes, n => n.Title == "big");
        Assert.Contains("big.txt", Field<TextBlock>(w, "_status").Text);

        var target = Path.Combine(_tmp.Path, "out.txt");
        await w.ExportAsync(target);   // the last imported note is open
        Assert.Equal(Encoding.UTF8.GetBytes("国标编码：你好"), File.ReadAllBytes(target));
    }

    [AvaloniaFact]
    public async Task ImportRefusesWrongTypesBinaryContentAndStopsAtTheLimit()
    {
        async Task<Exception?> Read(string name, byte[] bytes) => await Record.ExceptionAsync(() => NoteFiles.ReadAsync(name, new MemoryStream(bytes), ""));
        Assert.IsType<InvalidDataException>(await Read("a.doc", [65]));
        Assert.IsType<InvalidDataException>(await Read("a.txt", [65, 0, 66]));
        Assert.Null(await Read("a.txt", Enumerable.Repeat((byte)'a', NoteFiles.MaxImportBytes).ToArray()));
        // UTF-16 with its BOM; bytes that are no UTF-8 fall to GB18030.
        Assert.Equal("hi", NoteFiles.Decode([0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0]));
        Assert.Equal("中", NoteFiles.Decode([0xD6, 0xD0]));
    }

    [AvaloniaFact]
    public async Task ImageIsInsertedExportedWithTheNoteAndImportedBack()
    {
        var w = new NotesWindow();
        var note = w.NewNote();
        Field<TextBox>(w, "_title").Text = "pic";
        await w.InsertImageAsync(Write("dot.png", Png));
        var image = NotesStore.Data.Images.Single(i => i.NoteIds.Contains(note.Id));
        Assert.Equal("markdown", note.BodyFormat);
        Assert.Contains(image.Url, note.Body);
        Assert.Equal(Png, await NoteImages.ReadAsync(image));

        var md = Path.Combine(_tmp.Path, "pic.md");
        await w.ExportAsync(md);
        Assert.DoesNotContain(image.Url, File.ReadAllText(md));
        await w.ImportAsync([md]);
        var again = NotesStore.Data.Notes.Last();
        Assert.Contains(image.Url, again.Body);
        Assert.Equal(new[] { note.Id, again.Id }, image.NoteIds);
    }

    [AvaloniaFact]
    public async Task ImageFolderOnSftpHoldsTheImageAndCleanupRemovesItAfterItsGracePeriod()
    {
        var ssh = Servers.Sftp;
        var remote = Servers.NewFolder();
        MountRegistry.Register("notes-sftp", new SftpProvider("notes-sftp", "127.0.0.1", ssh.Port, ssh.User, null!, ssh.Key, null!, remote));
        var w = new NotesWindow();
        w.SetImageDirectory(MountRegistry.MakeCloudPath("notes-sftp", "/imgs"));
        var note = w.NewNote();
        await w.InsertImageAsync(Write("dot.png", Png));
        var file = Directory.GetFiles(remote, "*.png", SearchOption.AllDirectories).Single();
        Assert.StartsWith(Path.Combine(remote, "imgs", "library-" + NotesStore.Data.ImageOwner), file);

        w.DeleteCurrent();
        var image = NotesStore.Data.Images.Single(i => i.Path.EndsWith(Path.GetFileName(file)));
        var since = image.UnreferencedSinceUtc!.Value;
        Assert.Equal(0, await NoteImages.CollectAsync(since + NoteImages.Retention - TimeSpan.FromMinutes(1)));
        Assert.True(File.Exists(file));
        Assert.Equal(1, await NoteImages.CollectAsync(since + NoteImages.Retention));
        Assert.False(File.Exists(file));
        Assert.True(image.Deleted);
        Assert.Empty(Directory.GetFiles(Path.Combine(DataDirectoryService.Root, "note-image-cleanup")));
    }

    [AvaloniaFact]
    public async Task ReconcileCountsBodiesAndHistoryOfLiveMarkdownNotesOnly()
    {
        var image = await NoteImages.PutAsync(Png, Path.Combine(_tmp.Path, "lib"));
        var link = $"![x]({image.Url})";
        var plain = new NoteRec { Body = link };
        var gone = new NoteRec { Body = link, BodyFormat = "markdown", DeletedAtUtc = DateTime.UtcNow };
        var history = new NoteRec { BodyFormat = "markdown", History = [new NoteVersion { Body = link, BodyFormat = "markdown" }] };
        NotesStore.Data.Notes.AddRange([plain, gone, history]);
        var t0 = DateTime.UtcNow;
        NoteImages.Reconcile(NotesStore.Data, t0);
        Assert.Empty(image.NoteIds);
        Assert.Equal(new[] { history.Id }, image.HistoryNoteIds);
        Assert.Null(image.UnreferencedSinceUtc);
        Assert.Equal(image.Url, history.Images!.Single().Url);

        // Unreferenced: the grace period starts once and keeps its start on later passes.
        history.History.Clear();
        NoteImages.Reconcile(NotesStore.Data, t0);
        NoteImages.Reconcile(NotesStore.Data, t0.AddDays(3));
        Assert.Equal(t0, image.UnreferencedSinceUtc);

        // A note must not point at an image already cleaned up.
        image.Deleted = true;
        history.Body = link;
        Assert.Throws<IOException>(() => NotesStore.SaveOrThrow());
        history.Body = "";
        image.Deleted = false;
    }

    [AvaloniaFact]
    public async Task CleanupWaitsForASyncKeepsForeignImagesAndStopsOnACorruptTable()
    {
        var image = await NoteImages.PutAsync(Png, Path.Combine(_tmp.Path, "lib2"));
        var late = image.UnreferencedSinceUtc!.Value + NoteImages.Retention;
        NotesStore.Data.ImageSyncUsed = true;
        Assert.Equal(0, await NoteImages.CollectAsync(late));
        Assert.False(image.Deleted);
        image.Owner = "another-library";
        Assert.Equal(0, await NoteImages.CollectAsync(late, cloudSynchronized: true));
        image.Owner = NotesStore.Data.ImageOwner;
        Assert.Equal(1, await NoteImages.CollectAsync(late, cloudSynchronized: true));
        Assert.True(image.Deleted);

        image.Hash = "not-a-hash";
        Assert.Throws<InvalidDataException>(() => NotesStore.SaveOrThrow());
        NotesStore.Data.Images = null!;
        Assert.Throws<InvalidDataException>(() => NotesStore.SaveOrThrow());
    }

    [AvaloniaFact]
    public void PinnedNoteStaysOnTopSavesAsTypedAndComesBackAfterARestart()
    {
        var w = new NotesWindow();
        var note = w.NewNote();
        Field<TextBox>(w, "_title").Text = "sticky";
        w.TogglePin();
        var open = (Dictionary<string, PinnedNoteWindow>)typeof(PinnedNoteWindow).GetField("OpenedNotes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var pinned = open[note.Id];
        Assert.True(pinned.Topmost && pinned.IsVisible);
        pinned.GetVisualDescendants().OfType<TextBox>().Single().Text = "typed on the desktop";
        Assert.Contains("typed on the desktop", File.ReadAllText(NotesFile));

        var stamp = note.UpdatedAtUtc;
        pinned.Close();
        Restart();
        NotesWindow.RestoreAtStartup();
        var back = Live("sticky");
        Assert.True(back.IsPinned);
        Assert.True(open[back.Id].IsVisible);
        // Reopening is no edit.
        Assert.Equal(stamp, back.UpdatedAtUtc);
        PinnedNoteWindow.CloseFor(back.Id);
    }
}
