using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LauncherAvalonia.Vfs;

namespace LauncherAvalonia.Cli;

/// <summary>
/// The `le` command line: `le more [PATH]` pages a local file, a cloud:&lt;account&gt;:&lt;path&gt; file
/// (account id or name) or standard input. Errors are thrown for the caller to print.
/// </summary>
public static class FileCommand
{
    private const string Usage = "usage: le more [PATH]";

    /// <summary>0 done, 2 usage error.</summary>
    public static async Task<int> RunAsync(string[] args, Stream stdin, Stream stdout, TextWriter stderr,
        CancellationToken ct, ICommandTerminal? terminal)
    {
        if (args.Length is 1 or 2 && args[0] == "more")
        {
            Stream input = args.Length == 1 ? stdin : await OpenAsync(args[1], ct);
            await using (input) await MoreAsync(input, stdout, terminal, ct);
            return 0;
        }
        await stderr.WriteLineAsync(Usage);
        return 2;
    }

    private static async Task<Stream> OpenAsync(string path, CancellationToken ct)
    {
        if (!MountRegistry.IsCloud(path)) return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        CloudManager.Init();
        MountRegistry.ParseCloud(path, out var acc, out var backendPath);
        // The account may be named by its display name as well as by its id.
        if (!MountRegistry.TryGet(acc, out _) && CloudManager.Accounts.FirstOrDefault(a => a.DisplayName == acc) is { } named)
            path = MountRegistry.MakeCloudPath(named.Id, backendPath);
        var (provider, sub) = MountRegistry.Resolve(path);
        if (provider == null) throw new VfsException("网盘未配置或不可用：" + acc);
        var st = await provider.StatAsync(sub, ct) ?? throw new VfsException("找不到：" + path);
        if (st.IsDir) throw new VfsException("是文件夹：" + path);
        return await provider.OpenReadAsync(sub, ct);
    }

    /// <summary>Writes PageHeight lines, then waits for a key on the terminal; q ends. Without a
    /// terminal everything is written at once.</summary>
    private static async Task MoreAsync(Stream input, Stream stdout, ICommandTerminal? terminal, CancellationToken ct)
    {
        using var reader = new StreamReader(input, Encoding.UTF8);
        await using var writer = new StreamWriter(stdout, new UTF8Encoding(false), 8192, leaveOpen: true);
        int shown = 0;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (terminal != null && shown == terminal.PageHeight)
            {
                await writer.WriteAsync("--More--");
                await writer.FlushAsync(ct);
                char key = await terminal.ReadKeyAsync(ct);
                await writer.WriteAsync("\r        \r");
                if (key is 'q' or 'Q') break;
                shown = 0;
            }
            await writer.WriteLineAsync(line);
            shown++;
        }
        await writer.FlushAsync(ct);
    }
}
