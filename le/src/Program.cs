/*
 * Runs a command-line file command with UTF-8 console streams and Ctrl+C cancellation, then
 * disposes any mounted cloud-account providers before exiting; failures in either stage are
 * written to standard error and give exit code 1.
 */
using System.Text;
using LauncherAvalonia.Cli;
using LauncherAvalonia.Vfs;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        using CancellationTokenSource cancel = new();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive, so the command sees the token and the
            // cleanup below still runs.
            e.Cancel = true;
            cancel.Cancel();
        };
        int code;
        try
        {
            // A terminal is opened only when the first argument is "more"; otherwise null is
            // passed.
            using var terminal = args.FirstOrDefault() == "more" ? ConsoleCommandTerminal.Open() : null;
            code = await FileCommand.RunAsync(args, Console.OpenStandardInput(), Console.OpenStandardOutput(), Console.Error, cancel.Token, terminal);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("le: " + ex.Message);
            code = 1;
        }
        try
        {
            // A timeout after three seconds throws and is reported like a disposal error.
            await Task.Run(ReleaseMountedProviders).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("le: 释放网盘连接失败：" + ex.Message);
            // A nonzero exit code from the command is kept.
            if (code == 0) code = 1;
        }
        return code;
    }

    static void ReleaseMountedProviders()
    {
        foreach (CloudAccount account in CloudManager.Accounts)
        {
            if (MountRegistry.TryGet(account.Id, out IFileSystemProvider? provider) && provider is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
