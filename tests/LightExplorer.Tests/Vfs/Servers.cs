using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon.Runtime;
using Amazon.S3;

namespace LightExplorer.Tests.Vfs;

/// <summary>
/// Loopback servers for the provider tests, each started once on 127.0.0.1 and stopped when the
/// test run ends: moto_server (S3), a throw-away sshd (SFTP, key login), rclone serve webdav.
/// A server that does not come up fails the test that needs it.
/// </summary>
static class Servers
{
    static readonly List<Process> Started = new();
    static readonly string Dir = Directory.CreateTempSubdirectory("le-servers-").FullName;

    static Servers() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        foreach (var p in Started) try { p.Kill(true); } catch { }
    };

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static int Start(string exe, Func<int, string[]> args)
    {
        int port = FreePort();
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args(port)) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        lock (Started) Started.Add(p);
        var err = p.StandardError.ReadToEndAsync();
        _ = p.StandardOutput.ReadToEndAsync();
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            if (p.HasExited) throw new InvalidOperationException($"{exe} exited: {err.Result}");
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return port; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} failed: {o}");
        return o;
    }

    static readonly Lazy<string> _s3 = new(() => "http://127.0.0.1:" + Start("moto_server", p => ["-H", "127.0.0.1", "-p", p.ToString()]));

    /// <summary>A fresh bucket on moto (any keys are accepted): its endpoint and name.</summary>
    public static (string Endpoint, string Bucket) NewBucket()
    {
        string endpoint = _s3.Value, bucket = "b" + Guid.NewGuid().ToString("N")[..12];
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("k", "s"), new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true });
        s3.PutBucketAsync(bucket).GetAwaiter().GetResult();
        return (endpoint, bucket);
    }

    public record Ssh(int Port, string User, string Key, string OtherKey);

    static readonly Lazy<Ssh> _ssh = new(() =>
    {
        string d = Path.Combine(Dir, "ssh");
        Directory.CreateDirectory(d);
        foreach (var k in new[] { "host", "user", "other" })
            Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(d, k));
        File.Copy(Path.Combine(d, "user.pub"), Path.Combine(d, "authorized_keys"));
        File.WriteAllText(Path.Combine(d, "sshd_config"),
            $"HostKey {d}/host\nAuthorizedKeysFile {d}/authorized_keys\nPasswordAuthentication no\nKbdInteractiveAuthentication no\n" +
            $"PermitRootLogin prohibit-password\nStrictModes no\nUsePAM no\nPidFile {d}/sshd.pid\nSubsystem sftp internal-sftp\n");
        // sshd run as root wants its privilege separation folder.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        int port = Start("/usr/sbin/sshd", p => ["-D", "-e", "-f", Path.Combine(d, "sshd_config"), "-o", "ListenAddress=127.0.0.1", "-p", p.ToString()]);
        return new Ssh(port, Environment.UserName, File.ReadAllText(Path.Combine(d, "user")), File.ReadAllText(Path.Combine(d, "other")));
    });

    public static Ssh Sftp => _ssh.Value;

    /// <summary>A fresh folder on this machine, for SFTP and rclone to serve.</summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("le-remote-").FullName;

    static readonly Lazy<(string Url, string Root)> _dav = new(() =>
    {
        string root = NewFolder();
        // No directory cache: tests also write into the served folder directly.
        int port = Start("rclone", p => ["serve", "webdav", root, "--addr", "127.0.0.1:" + p, "--user", "u", "--pass", "pw", "--dir-cache-time", "0s"]);
        return ($"http://127.0.0.1:{port}/", root);
    });

    /// <summary>rclone serve webdav over a local folder, user "u", password "pw".</summary>
    public static (string Url, string Root) WebDav => _dav.Value;
}
