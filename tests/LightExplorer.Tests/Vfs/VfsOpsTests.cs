using LauncherAvalonia.Vfs;

namespace LightExplorer.Tests.Vfs;

public class VfsOpsTests
{
    static string Cloud(string id, string path) => MountRegistry.MakeCloudPath(id, path);

    static async Task<string> Text(string programPath)
    {
        var (p, sub) = MountRegistry.Resolve(programPath);
        await using var s = await p!.OpenReadAsync(sub, CancellationToken.None);
        return await new StreamReader(s).ReadToEndAsync();
    }

    static string S3Account()
    {
        var (endpoint, bucket) = Servers.NewBucket();
        string id = "s3" + bucket;
        MountRegistry.Register(id, new S3Provider(id, bucket, "", "k", "s", endpoint, null));
        return id;
    }

    [Fact]
    public async Task CopyAndMoveBetweenLocalAndCloudWithEachConflictChoice()
    {
        using var tmp = new TempDir();
        string id = S3Account();
        string a = Path.Combine(tmp.Path, "a.txt");
        File.WriteAllText(a, "new");
        await ProviderTests.Write(MountRegistry.Resolve(Cloud(id, "/")).provider!, "/a.txt", "old");
        var asked = new List<TransferConflict>();
        Func<TransferConflict, Task<TransferConflictChoice>> choose(TransferConflictAction act, bool all = false) =>
            c => { asked.Add(c); return Task.FromResult(new TransferConflictChoice(act, all)); };

        var r = await VfsOps.TransferAsync([a], Cloud(id, "/"), false, choose(TransferConflictAction.Skip));
        Assert.Equal((0, 1, "old"), (r.CopiedCount, r.SkippedCount, await Text(Cloud(id, "/a.txt"))));
        Assert.Equal(Cloud(id, "/a.txt"), asked.Single().Destination);
        r = await VfsOps.TransferAsync([a], Cloud(id, "/"), false, choose(TransferConflictAction.Cancel));
        Assert.True(r.Cancelled);
        r = await VfsOps.TransferAsync([a], Cloud(id, "/"), false, choose(TransferConflictAction.KeepBoth));
        Assert.Equal([Cloud(id, "/a (2).txt")], r.DestinationPaths);
        r = await VfsOps.TransferAsync([a], Cloud(id, "/"), false, choose(TransferConflictAction.Overwrite));
        Assert.Equal("new", await Text(Cloud(id, "/a.txt")));
        var job = CloudSyncManager.Jobs.First(j => j.AccountId == id);
        Assert.Equal((SyncDirection.Upload, SyncState.Done, "/a.txt"), (job.Direction, job.State, job.BackendPath));

        // Two conflicts, one question when the answer applies to all; the move empties the source.
        string back = Directory.CreateDirectory(Path.Combine(tmp.Path, "back")).FullName;
        File.WriteAllText(Path.Combine(back, "a.txt"), "x");
        File.WriteAllText(Path.Combine(back, "a (2).txt"), "x");
        asked.Clear();
        r = await VfsOps.TransferAsync([Cloud(id, "/a.txt"), Cloud(id, "/a (2).txt")], back, true, choose(TransferConflictAction.Overwrite, true));
        Assert.Equal((2, 1), (r.CopiedCount, asked.Count));
        Assert.Equal("new", File.ReadAllText(Path.Combine(back, "a.txt")));
        Assert.Empty(await MountRegistry.Resolve(Cloud(id, "/")).provider!.ListAsync("/", null, CancellationToken.None));
        Assert.Equal(SyncDirection.Download, CloudSyncManager.Jobs.First(j => j.AccountId == id).Direction);

        // A folder goes up whole; without a resolver both items are kept.
        await VfsOps.TransferAsync([back], Cloud(id, "/"), false);
        await VfsOps.TransferAsync([back], Cloud(id, "/"), false);
        Assert.Equal("new", await Text(Cloud(id, "/back (2)/a.txt")));
    }

    /// <summary>Reports at once, on the copying thread (Progress&lt;T&gt; posts them later).</summary>
    sealed class Now(Action a) : IProgress<TransferProg> { public void Report(TransferProg value) => a(); }

    [Fact]
    public async Task FailedTransferIsAFailedJobThatRetries()
    {
        using var tmp = new TempDir();
        string id = S3Account();
        string big = Path.Combine(tmp.Path, "big.bin");
        File.WriteAllBytes(big, new byte[300_000]);
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            VfsOps.TransferAsync([big], Cloud(id, "/"), false, null, new Now(cts.Cancel), cts.Token));
        var job = CloudSyncManager.Jobs.First(j => j.AccountId == id);
        Assert.Equal(SyncState.Failed, job.State);
        Assert.Equal(CloudSyncManager.PathState.Failed, CloudSyncManager.StateForPath(Cloud(id, "/big.bin")));
        await CloudSyncManager.RetryJob(job);
        Assert.Equal((SyncState.Done, 300_000L), (job.State, (await MountRegistry.Resolve(Cloud(id, "/big.bin")).provider!.StatAsync("/big.bin", default))!.Size));
    }

    [Fact]
    public async Task DeleteToTrashOrForGoodAndNameRules()
    {
        using var tmp = new TempDir();
        string f = Path.Combine(tmp.Path, "t.txt"), g = Path.Combine(tmp.Path, "g.txt");
        File.WriteAllText(f, "1");
        File.WriteAllText(g, "2");
        await VfsOps.DeleteAsync([f], useTrash: true);
        string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash");
        Assert.False(File.Exists(f));
        Assert.Equal("1", File.ReadAllText(Path.Combine(trash, "files", "t.txt")));
        Assert.Contains("Path=" + f, File.ReadAllText(Path.Combine(trash, "info", "t.txt.trashinfo")));
        await VfsOps.DeleteAsync([g], useTrash: false);
        Assert.False(File.Exists(g) || File.Exists(Path.Combine(trash, "files", "g.txt")));
        await Assert.ThrowsAsync<VfsException>(() => VfsOps.DeleteAsync([g], false));

        string id = S3Account();
        await VfsOps.MkdirAsync(Cloud(id, "/"), "d");
        await VfsOps.CreateFileAsync(Cloud(id, "/d"), "n.txt");
        await Assert.ThrowsAsync<VfsException>(() => VfsOps.CreateFileAsync(Cloud(id, "/d"), "n.txt"));
        await Assert.ThrowsAsync<VfsException>(() => VfsOps.RenameAsync(Cloud(id, "/d/n.txt"), "a/b"));
        Assert.Equal(Cloud(id, "/d/m.txt"), await VfsOps.RenameAsync(Cloud(id, "/d/n.txt"), "m.txt"));
        Assert.Equal(Cloud(id, "/e"), await VfsOps.RenameAsync(Cloud(id, "/d"), "e"));
        Assert.Equal(["m.txt"], (await MountRegistry.Resolve(Cloud(id, "/")).provider!.ListAsync("/e", null, default)).Select(x => x.Name));
        await VfsOps.DeleteAsync([Cloud(id, "/e")], false);
        Assert.Empty(await MountRegistry.Resolve(Cloud(id, "/")).provider!.ListAsync("/", null, default));
    }

    [Fact]
    public async Task SearchFindsByNameInACloudTree()
    {
        var ssh = Servers.Sftp;
        string root = Servers.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "x", "y"));
        File.WriteAllText(Path.Combine(root, "x", "y", "Report-2024.txt"), "");
        File.WriteAllText(Path.Combine(root, "x", "other.txt"), "");
        MountRegistry.Register("search", new SftpProvider("search", "127.0.0.1", ssh.Port, ssh.User, null, ssh.Key, null, root));
        var hits = new List<VfsEntry>();
        await VfsSearch.SearchAsync(MountRegistry.AccountRoot("search"), "report", true, hits.Add, 10);
        Assert.Equal([Cloud("search", "/x/y/Report-2024.txt")], hits.Select(h => h.FullPath));
    }
}
