using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using LauncherAvalonia;
using LauncherAvalonia.Vfs;

namespace LightExplorer.Tests.Vfs;

public class AccountTests
{
    [Fact]
    public void SavedAccountsPersistRegisterAndGo()
    {
        var a = new CloudAccount { Kind = CloudKind.WebDav, DisplayName = "dav", Config = { ["url"] = "http://127.0.0.1:9/" } };
        CloudManager.Save(a, new() { ["password"] = "pw" });
        Assert.True(CloudManager.IsReady(a.Id));
        MountRegistry.TryGet(a.Id, out var first);
        Assert.Equal("http://127.0.0.1:9/", CloudAccounts.Load().Single(x => x.Id == a.Id).Get("url"));
        Assert.Equal("pw", CredentialStore.Get(a.Id)["password"]);
        string creds = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "LightExplorer", "cloud-credentials.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(creds));

        // Saving again replaces the provider; the old one is disposed with its connections.
        CloudManager.Save(a, null);
        MountRegistry.TryGet(a.Id, out var second);
        Assert.NotSame(first, second);
        Assert.Throws<ObjectDisposedException>(() => first!.ListAsync("/", null, default).GetAwaiter().GetResult());

        // Every rclone kind the account dialog offers is registered.
        var mega = new CloudAccount { Kind = CloudKind.Mega, DisplayName = "m", Config = { ["remoteName"] = "mega" } };
        CloudManager.Save(mega, new());
        Assert.True(CloudManager.IsReady(mega.Id));

        CloudManager.Delete(a.Id);
        Assert.False(CloudManager.IsReady(a.Id));
        Assert.Empty(CredentialStore.Get(a.Id));
        Assert.DoesNotContain(CloudAccounts.Load(), x => x.Id == a.Id);
    }

    [AvaloniaFact]
    public void AnEditThatFailsToSaveLeavesTheAccountAsItWas()
    {
        var a = new CloudAccount { Kind = CloudKind.WebDav, DisplayName = "dav", Config = { ["url"] = "http://127.0.0.1:9/" } };
        var dlg = new CloudAccountDialog(a);
        dlg.Show();
        dlg.GetLogicalDescendants().OfType<TextBox>().First(t => t.Text == "dav").Text = "renamed";
        dlg.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 2;   // S3, with no bucket
        dlg.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "保存")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Null(dlg.ResultAccount);
        dlg.Close();
        Assert.Equal(("dav", CloudKind.WebDav), (a.DisplayName, a.Kind));
    }

    [Fact]
    public void CloudPathsParseAndResolve()
    {
        Assert.True(MountRegistry.ParseCloud("cloud:acc:/a/b", out var id, out var p));
        Assert.Equal(("acc", "/a/b"), (id, p));
        Assert.True(MountRegistry.ParseCloud("cloud:acc", out id, out p));
        Assert.Equal(("acc", "/"), (id, p));
        Assert.False(MountRegistry.ParseCloud("/home/x", out _, out _));
        Assert.Equal("file", MountRegistry.Resolve("/home/x").provider!.Scheme);
        Assert.Null(MountRegistry.Resolve("cloud:unknown:/x").provider);
    }

    [Fact]
    public void CacheKeepsFreshFilesAndFullListings()
    {
        var a = new CloudAccount { CacheLevel = CacheLevel.Full };
        Assert.Equal(CacheLevel.Full, a.EffectiveCacheLevel);
        a.CacheEnabled = false;
        Assert.Equal(CacheLevel.None, a.EffectiveCacheLevel);

        string f = CloudCache.FileCachePath("c1", "/d/x.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, "x");
        var remote = new VfsStat(false, 1, DateTime.Now, "etag1");
        CloudCache.Commit("c1", "/d/x.txt", remote, 1 << 20);
        Assert.Equal(f, CloudCache.TryGetValid("c1", "/d/x.txt", remote));
        Assert.Equal(CloudCache.CacheFreshness.Stale, CloudCache.CheckFresh("c1", "/d/x.txt", remote with { ETag = "etag2" }));

        CloudCache.PutListing("c1", "/d", [new VfsEntry("x.txt", "cloud:c1:/d/x.txt", false, 1, DateTime.Now)]);
        Assert.True(CloudCache.TryGetListing("c1", "/d", out var items) && items.Count == 1);
        CloudCache.InvalidateListing("c1");
        Assert.False(CloudCache.TryGetListing("c1", "/d", out _));
    }
}
