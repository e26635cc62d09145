using System.Diagnostics;
using System.Text.Json;
using LauncherAvalonia;
using LauncherAvalonia.Backend;
using LauncherAvalonia.Tools;

namespace LightExplorer.Tests.Backend;

/// <summary>Sync against the LeSync stand-in (stubs/lesync), started once for the run (signing in through the
/// window: MainWindowTests). One class, so the tests that sign in (BackendConfig.Current is process-wide) run one after another.</summary>
public class BackendTests
{
    static readonly Lazy<string> _url = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "lesync", "lesync_stub.py"))) dir = dir.Parent!;
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(dir.FullName, "stubs", "lesync", "lesync_stub.py"), "--port", "0", "--user", "alice:secret", "--dav-root", DavRoot })
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(); } catch { } };
        return p.StandardOutput.ReadLine()!.Replace("listening on ", "");
    });
    internal static string Url => _url.Value;
    /// <summary>The stand-in's folder of the users' own storage (its /dav/ route): DavRoot/USER.</summary>
    internal static readonly string DavRoot = Directory.CreateTempSubdirectory("le-dav-").FullName;

    static async Task SignIn()
    {
        var r = await LesyncClient.LoginAsync(Url, "alice", "secret");
        Assert.True(r.Ok, r.Error);
        var c = BackendConfig.Current;
        c.ServerUrl = Url; c.Username = r.Username; c.Token = r.Token; c.TokenExp = r.Exp;
    }

    /// <summary>Stands for a note on the second device: the JSON names of NoteRec that the rules need.</summary>
    sealed class Item : ISyncItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        public DateTime? DeletedAtUtc { get; set; }
        public bool IsDeleted => DeletedAtUtc.HasValue;
    }

    static Task<SyncReport> Sync(List<Item> items, LocalSyncStore device, string col) => SyncEngine.SyncAsync(
        new RemoteSyncStore(), device, col, items,
        i => JsonSerializer.Serialize(i), j => JsonSerializer.Deserialize<Item>(j)!,
        (a, b) => a.Title == b.Title, old => new Item { Title = old.Title + " (copy)" },
        i => i.DeletedAtUtc = DateTime.UtcNow);

    [Fact]
    public async Task NotesSyncThroughTheServiceToASecondDataFolderAndBack()
    {
        await SignIn();
        AppBackend.Init(new RemoteSyncStore());
        var note = new NoteRec { Title = "from A", Body = "body" };
        NotesStore.Data.Notes.Clear();   // notes other tests left in this data folder
        NotesStore.Data.Notes.Add(note);
        Assert.Equal(new SyncReport(1, 0, 0), await NotesStore.SyncAsync());

        using var b = new TempDir();
        var bNotes = new List<Item>();
        Assert.Equal(new SyncReport(0, 1, 0), await Sync(bNotes, new LocalSyncStore(b.Path), NotesStore.Collection));
        Assert.Equal("from A", bNotes.Single().Title);

        bNotes[0].Title = "edited on B";
        Assert.Equal(new SyncReport(1, 0, 0), await Sync(bNotes, new LocalSyncStore(b.Path), NotesStore.Collection));
        Assert.Equal(new SyncReport(0, 1, 0), await NotesStore.SyncAsync());
        Assert.Equal("edited on B", NotesStore.Data.Notes.Single(n => n.Id == note.Id).Title);
        Assert.Equal(new SyncReport(0, 0, 0), await NotesStore.SyncAsync());
    }

    [Fact]
    public async Task WhenBothSidesEditTheServiceVersionKeepsTheIdAndTheOtherBecomesACopy()
    {
        await SignIn();
        string col = "t" + Guid.NewGuid().ToString("N");
        using var da = new TempDir(); using var db = new TempDir();
        LocalSyncStore a = new(da.Path), b = new(db.Path);
        var x = new Item { Title = "x" };
        List<Item> la = [x], lb = [];
        await Sync(la, a, col); await Sync(lb, b, col);

        la[0].Title = "A's"; lb[0].Title = "B's";
        await Sync(la, a, col);
        Assert.Equal(new SyncReport(1, 0, 1), await Sync(lb, b, col));
        Assert.Equal(["A's", "B's (copy)"], lb.Select(i => i.Title));
        Assert.Equal(x.Id, lb[0].Id);

        Assert.Equal(new SyncReport(0, 1, 0), await Sync(la, a, col));
        Assert.Equal(["A's", "B's (copy)"], la.Select(i => i.Title));
    }

    [Fact]
    public async Task ADeleteReachesTheOtherSideButAnEditThereWinsOverIt()
    {
        await SignIn();
        string col = "t" + Guid.NewGuid().ToString("N");
        using var da = new TempDir(); using var db = new TempDir();
        LocalSyncStore a = new(da.Path), b = new(db.Path);
        Item gone = new() { Title = "gone" }, kept = new() { Title = "kept" };
        List<Item> la = [gone, kept], lb = [];
        await Sync(la, a, col); await Sync(lb, b, col);
        Item OnB(Item i) => lb.Single(x => x.Id == i.Id);
        Item OnA(Item i) => la.Single(x => x.Id == i.Id);

        // A deletes both; B leaves the first alone and edits the second.
        foreach (var i in la) i.DeletedAtUtc = DateTime.UtcNow;
        OnB(kept).Title = "kept, edited on B";
        Assert.Equal(new SyncReport(2, 0, 0), await Sync(la, a, col));
        Assert.Equal(new SyncReport(1, 1, 0), await Sync(lb, b, col));
        Assert.True(OnB(gone).IsDeleted);
        Assert.False(OnB(kept).IsDeleted);

        Assert.Equal(new SyncReport(0, 1, 0), await Sync(la, a, col));
        Assert.True(OnA(gone).IsDeleted);
        Assert.Equal("kept, edited on B", OnA(kept).Title);
        Assert.False(OnA(kept).IsDeleted);
    }
}
