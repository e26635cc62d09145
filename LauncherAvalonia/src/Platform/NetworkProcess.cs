/*
 * Runs an external program to completion under a timeout and a cancellation token, returning its
 * exit code, standard output and standard error as a ProcessResult. It can also pick one message
 * line out of that captured text. On timeout or cancellation, RunAsync kills the process tree and
 * lets both stream readers finish before it throws.
 */
using System.Diagnostics;

namespace LauncherAvalonia.Platform;

internal static class NetworkProcess
{
    internal static async Task<ProcessResult> RunAsync(
        string executable,
        IEnumerable<string> args,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each element as its own argument, so values containing spaces need
        // no manual quoting.
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)
                            ?? throw new IOException("无法启动 " + executable);
        // Both pipes are read while the wait is in progress, so a child that fills one pipe's
        // buffer is not left blocked waiting for a reader.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        try
        {
            // WaitAsync throws TimeoutException when the timeout elapses first, and
            // OperationCanceledException when ct is cancelled.
            await process.WaitForExitAsync(ct).WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch { }
            // Waiting for exit and for the readers after the kill closes the pipes before the
            // error is raised; failures here are ignored so the original exception is the one that
            // surfaces.
            try { await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { }
            try { await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false); }
            catch { }
            throw new TimeoutException(Path.GetFileName(executable) + " 执行超时（" +
                                       timeout.TotalSeconds.ToString("0") + " 秒）。");
        }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch { }
            try { await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { }
            try { await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false); }
            catch { }
            throw;
        }
        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        return new ProcessResult(process.ExitCode, output, error);
    }

    internal static string? FirstUsefulLine(string error, string output, string? fallback)
    {
        // Standard error is searched first. For example, an empty error and an output of "\n
        // done\r\n" yield "done". The fallback is used only when no line has any text.
        return (error + "\n" + output).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? fallback;
    }
}
