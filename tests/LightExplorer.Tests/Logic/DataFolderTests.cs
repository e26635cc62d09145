using System.Reflection;
using LauncherAvalonia;
using LauncherAvalonia.Services;
using LauncherAvalonia.Knowledge;
using LauncherAvalonia.Tools;
using LauncherAvalonia.Vfs;
using Microsoft.Data.Sqlite;

namespace LightExplorer.Tests.Logic;

/// <summary>The data folder is process-wide, so these tests run alone, each in a fresh home.</summary>
[CollectionDefinition("DataFolder", DisableParallelization = true)]
public class DataFolderCollection;

[Collection("DataFolder")]
public class DataFolderTests
{
    /// <summary>A fresh HOME and XDG folders; DataDirectoryService reads them again as at a program start.</summary>
    sealed class FreshHome : IDisposable
    {
        static readonly string[] Vars = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
        readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        public readonly TempDir Dir = new();

        public FreshHome()
        {
            Environment.SetEnvironmentVariable("HOME", Dir.Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir.Path, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir.Path, ".local", "share"));
            Restart();
        }

        public void Dispose()
        {
            foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
            Restart();
            Dir.Dispose();
        }
    }

    /// <summary>What a new process does: forget the cached state, read the pointer file, confirm the root.</summary>
    static void Restart()
    {
        typeof(DataDirectoryService).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        DataDirectoryService.ReleaseMigrationLockAfterRestartFailure();
        foreach (var store in new[] { typeof(NotesStore), typeof(RunStore) })
            store.GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        DataDirectoryService.Initialize();
        DataDirectoryService.ConfirmCurrentRootReady();
    }

    [Fact]
    public async Task FirstStartAsksThenAMovedFolderKeepsTheStoresDataAndTheOldOneGoesAfterTheRestart()
    {
        using var home = new FreshHome();
        Assert.True(DataDirectoryService.NeedsInitialSelection);
        DataDirectoryService.CompleteInitialSelection();
        Restart();
        Assert.False(DataDirectoryService.NeedsInitialSelection);

        string old = DataDirectoryService.Root;
        new AppSettings { LastPath = "/moved" }.Save();
        CloudAccounts.Save([new CloudAccount { Id = "acc1", Kind = CloudKind.WebDav, DisplayName = "dav" }]);
        AiConfig.Save();
        string target = Path.Combine(home.Dir.Path, "elsewhere", "data");
        var result = await DataDirectoryService.MigrateAsync(target);

        Assert.True(result.Success, result.Message);
        Assert.Equal(target, DataDirectoryService.Root);
        // The old folder stays until a start has confirmed the new one (its ready marker).
        string marker = Path.Combine(target, ".storage-ready");
        File.Move(marker, marker + ".away");
        Restart();
        Assert.True(Directory.Exists(old));
        File.Move(marker + ".away", marker);
        Restart();
        Assert.False(Directory.Exists(old));

        Assert.Equal("/moved", AppSettings.Load().LastPath);
        Assert.Equal("dav", Assert.Single(CloudAccounts.Load()).DisplayName);
        Assert.StartsWith(target, AiConfig.FilePath);
        Assert.True(File.Exists(AiConfig.FilePath));
        // KnowledgeStore opens its database once a process; the folder it would open now is here.
        Assert.StartsWith(target, DataDirectoryService.KnowledgeDirectory);
        Assert.StartsWith(target, CloudCache.DefaultRootDir);

        // A folder typed with a trailing separator is staged beside it, not inside it.
        string next = Path.Combine(home.Dir.Path, "next");
        result = await DataDirectoryService.MigrateAsync(next + Path.DirectorySeparatorChar);
        Assert.True(result.Success, result.Message);
        Assert.Equal(next, DataDirectoryService.Root);
    }

    [Fact]
    public async Task AMoveThatFailsMidCopyLeavesTheOldFolderInUseAndNothingBehind()
    {
        using var home = new FreshHome();
        string old = DataDirectoryService.Root;
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "a.json"), "a");
        File.WriteAllText(Path.Combine(old, "b.json"), "b");
        string parent = Path.Combine(home.Dir.Path, "new");
        string target = Path.Combine(parent, "data");
        // Each file is reported after it was copied and verified; the next one then vanishes.
        var result = await DataDirectoryService.MigrateAsync(target, new ArchiveCreationTests.SyncProgress<DataMigrationProgress>(p =>
        {
            foreach (var f in Directory.GetFiles(old)) if (!f.EndsWith(p.CurrentPath)) File.Delete(f);
        }));

        Assert.False(result.Success);
        Assert.Contains("原数据目录未改变", result.Message);
        Assert.Equal(old, DataDirectoryService.Root);
        Assert.Empty(Directory.GetFileSystemEntries(parent));
        Restart();
        Assert.Equal(old, DataDirectoryService.Root);
        Assert.False(DataDirectoryService.IsMigrating);
    }

    [Fact]
    public void AnOlderLauncherProfileIsImportedOnceAtTheFirstStart()
    {
        using var home = new FreshHome();
        string oldDir = Path.Combine(home.Dir.Path, ".local", "share", "DesktopLauncher");
        Directory.CreateDirectory(Path.Combine(oldDir, "knowledge"));
        string oldDb = Path.Combine(oldDir, "knowledge", "knowledge.db");
        typeof(KnowledgeStore).GetMethod("EnsureSchema", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, ["Data Source=" + oldDb + ";Pooling=False"]);
        using (var db = new SqliteConnection("Data Source=" + oldDb + ";Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "INSERT INTO knowledge_items(uid, kind, title, body, captured_at, updated_at) VALUES ('u1', 'bookmark', '旧条目', 'b', 1, 1)";
            cmd.ExecuteNonQuery();
        }
        string config = Path.Combine(oldDir, "launcher-config.json");
        File.WriteAllText(config, """
            {"FileFavorites":[{"Name":"旧收藏","Path":"/srv"}],
             "Notes":[{"Id":"n1","Title":"旧笔记","Body":"正文"}],
             "SavedCommands":[{"Command":"echo one"},{"Command":"ECHO ONE"},{"Command":"ls"}]}
            """);
        Restart();
        Assert.False(DataDirectoryService.NeedsInitialSelection);

        Migration.RunOnce();
        Restart();
        Assert.Equal("旧收藏", AppSettings.Load().FavoriteNames["/srv"]);
        Assert.Equal("旧笔记", Assert.Single(NotesStore.Data.Notes).Title);
        Assert.Equal(["echo one", "ls"], RunStore.Top(5).Select(e => e.Cmd).Order());
        // Read from the data folder's own database: KnowledgeStore keeps the one it opened first.
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(DataDirectoryService.KnowledgeDirectory, "knowledge.db") + ";Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM knowledge_items WHERE title = $t";
            cmd.Parameters.AddWithValue("$t", "旧条目");
            Assert.Equal(1L, (long)cmd.ExecuteScalar()!);
        }

        // A second start imports nothing again, even when the old profile changed.
        string notes = Path.Combine(DataDirectoryService.Root, "notes.json");
        File.Delete(notes);
        File.WriteAllText(config, """{"Notes":[{"Title":"later"}]}""");
        Migration.RunOnce();
        Assert.False(File.Exists(notes));
    }
}
