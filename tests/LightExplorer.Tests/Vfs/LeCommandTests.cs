using System.Diagnostics;
using System.Text;
using LauncherAvalonia.Cli;
using LauncherAvalonia.Vfs;

namespace LightExplorer.Tests.Vfs;

public class LeCommandTests
{
    /// <summary>A terminal whose key presses are given in advance.</summary>
    sealed class Keys(int height, string keys) : ICommandTerminal
    {
        int _next;
        public int PageHeight => height;
        public ValueTask<char> ReadKeyAsync(CancellationToken cancellationToken) => ValueTask.FromResult(keys[_next++]);
    }

    static async Task<(int Code, string Out, string Err)> Le(ICommandTerminal? terminal, string stdin, params string[] args)
    {
        var output = new MemoryStream();
        var err = new StringWriter();
        int code = await FileCommand.RunAsync(args, new MemoryStream(Encoding.UTF8.GetBytes(stdin)), output, err, CancellationToken.None, terminal);
        return (code, Encoding.UTF8.GetString(output.ToArray()), err.ToString());
    }

    static string Lines(int n) => string.Concat(Enumerable.Range(1, n).Select(i => $"line {i}\n"));

    [Fact]
    public async Task MorePagesAFileAndStandardInput()
    {
        using var tmp = new TempDir();
        string f = Path.Combine(tmp.Path, "a.txt");
        File.WriteAllText(f, Lines(10));
        // Three lines a page: a space shows the next page, q ends.
        var (code, output, _) = await Le(new Keys(3, " q"), "", "more", f);
        Assert.Equal(0, code);
        Assert.Contains("line 6\n--More--", output);
        Assert.DoesNotContain("line 7", output);
        Assert.Equal(2, output.Split("--More--").Length - 1);

        (code, output, _) = await Le(new Keys(4, "  "), Lines(9), "more");
        Assert.Equal((0, 2), (code, output.Split("--More--").Length - 1));
        Assert.EndsWith("line 9\n", output);
    }

    [Fact]
    public async Task MoreReadsFilesInS3AndSftpAccounts()
    {
        var (endpoint, bucket) = Servers.NewBucket();
        var s3 = new CloudAccount { Kind = CloudKind.S3, DisplayName = "moto", Config = { ["bucket"] = bucket, ["endpoint"] = endpoint } };
        CloudManager.Save(s3, new() { ["accessKey"] = "k", ["secretKey"] = "s" });
        var ssh = Servers.Sftp;
        var sftp = new CloudAccount { Kind = CloudKind.Sftp, DisplayName = "box",
            Config = { ["host"] = "127.0.0.1", ["port"] = ssh.Port.ToString(), ["username"] = ssh.User, ["rootPath"] = Servers.NewFolder() } };
        CloudManager.Save(sftp, new() { ["privateKey"] = ssh.Key });
        foreach (var a in new[] { s3, sftp })
        {
            MountRegistry.TryGet(a.Id, out var p);
            await ProviderTests.Write(p!, "/n.txt", Lines(3));
            Assert.Equal((0, Lines(3), ""), await Le(null, "", "more", MountRegistry.MakeCloudPath(a.Id, "/n.txt")));
        }
        // An account may be named by its display name.
        Assert.Equal(Lines(3), (await Le(null, "", "more", "cloud:box:/n.txt")).Out);
        await Assert.ThrowsAsync<VfsException>(() => Le(null, "", "more", "cloud:box:/missing.txt"));
    }

    [Fact]
    public void ProgramGivesUsageAndErrorCodes()
    {
        (int, string) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "le.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, err.Trim());
        }
        Assert.Equal((2, "usage: le more [PATH]"), Run());
        Assert.Equal(2, Run("cat").Item1);
        var (code, err) = Run("more", "/nonexistent/x.txt");
        Assert.Equal(1, code);
        Assert.StartsWith("le: ", err);
    }
}
