using System.Text;
using LauncherAvalonia.Vfs;
using Renci.SshNet.Common;

namespace LightExplorer.Tests.Vfs;

public class ProviderTests
{
    static readonly CancellationToken Ct = CancellationToken.None;

    static async Task<string> Read(IFileSystemProvider p, string path)
    {
        await using var s = await p.OpenReadAsync(path, Ct);
        return await new StreamReader(s).ReadToEndAsync();
    }

    internal static async Task Write(IFileSystemProvider p, string path, string text)
    {
        await using var w = await p.OpenWriteAsync(path, Encoding.UTF8.GetByteCount(text), Ct);
        await w.WriteAsync(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Each operation that the provider's Caps offer, on a name that needs escaping.</summary>
    static async Task Exercise(IFileSystemProvider p, string id)
    {
        Assert.True(p.Caps.HasFlag(FsCaps.List | FsCaps.Read | FsCaps.Write | FsCaps.Delete | FsCaps.Mkdir | FsCaps.Rename | FsCaps.Move));
        await p.MkdirAsync("/d", Ct);
        await Write(p, "/d/文 件.txt", "hello");
        var st = await p.StatAsync("/d/文 件.txt", Ct);
        Assert.Equal((false, 5L), (st!.IsDir, st.Size));
        Assert.True((await p.StatAsync("/d", Ct))!.IsDir);
        Assert.Null(await p.StatAsync("/nope", Ct));
        var list = await p.ListAsync("/d", null, Ct);
        Assert.Equal(("文 件.txt", "cloud:" + id + ":/d/文 件.txt", false), (list.Single().Name, list.Single().FullPath, list.Single().IsDir));
        Assert.Equal("hello", await Read(p, "/d/文 件.txt"));
        await p.CopyAsync("/d/文 件.txt", "/d/b.txt", null, Ct);
        await p.RenameAsync("/d/b.txt", "c.txt", Ct);
        await p.MoveAsync("/d/c.txt", "/e.txt", null, Ct);
        Assert.Equal("hello", await Read(p, "/e.txt"));
        Assert.Null(await p.StatAsync("/d/c.txt", Ct));
        await p.DeleteAsync("/d", true, Ct);
        Assert.Equal(["e.txt"], (await p.ListAsync("/", null, Ct)).Select(e => e.Name));
        await p.DeleteAsync("/e.txt", false, Ct);
        Assert.Empty(await p.ListAsync("/", null, Ct));
    }

    [Fact]
    public async Task S3AgainstMoto()
    {
        var (endpoint, bucket) = Servers.NewBucket();
        using var p = new S3Provider("s3", bucket, "", "k", "s", endpoint, null);
        await Exercise(p, "s3");
    }

    [Fact]
    public async Task SftpAgainstSshd()
    {
        var ssh = Servers.Sftp;
        using var p = new SftpProvider("sf", "127.0.0.1", ssh.Port, ssh.User, null, ssh.Key, null, Servers.NewFolder());
        await Exercise(p, "sf");
    }

    [Fact]
    public async Task WebDavAgainstRcloneServe()
    {
        var (url, root) = Servers.WebDav;
        Directory.CreateDirectory(Path.Combine(root, "sub dir"));
        using var p = new WebDavProvider("dav", url, "u", "pw", "/sub dir/");
        await Exercise(p, "dav");
    }

    [Fact]
    public async Task RcloneRemoteThroughItsOwnServer()
    {
        string conf = Path.Combine(Servers.NewFolder(), "rclone.conf");
        File.WriteAllText(conf, $"[t]\ntype = alias\nremote = {Servers.NewFolder()}\n");
        Environment.SetEnvironmentVariable("RCLONE_CONFIG", conf);
        Assert.NotNull(RcloneProvider.TryFindExe(null));
        var p = new RcloneProvider("rc", "t", null);
        await Exercise(p, "rc");
        p.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => new RcloneProvider("rc", "missing-remote", null).ListAsync("/"));
    }

    [Fact]
    public async Task WrongCredentialsAreRefused()
    {
        var ssh = Servers.Sftp;
        using var sftp = new SftpProvider("sf", "127.0.0.1", ssh.Port, ssh.User, null, ssh.OtherKey, null, "/");
        await Assert.ThrowsAsync<SshAuthenticationException>(() => sftp.ListAsync("/"));
        // A server whose key is not the one known_hosts holds for that name is refused before the login.
        byte[] otherKey = [0, 0, 0, 11, .. Encoding.ASCII.GetBytes("ssh-ed25519"), 0, 0, 0, 32, .. new byte[32]];
        File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".ssh", "known_hosts"),
            $"[localhost]:{ssh.Port} ssh-ed25519 {Convert.ToBase64String(otherKey)}\n");
        using var impostor = new SftpProvider("sf", "localhost", ssh.Port, ssh.User, null, ssh.Key, null, "/");
        await Assert.ThrowsAsync<SshConnectionException>(() => impostor.ListAsync("/"));
        using var dav = new WebDavProvider("dav", Servers.WebDav.Url, "u", "wrong", null);
        var ex = await Assert.ThrowsAsync<VfsException>(() => dav.ListAsync("/"));
        Assert.Contains("401", ex.Message);
    }
}
