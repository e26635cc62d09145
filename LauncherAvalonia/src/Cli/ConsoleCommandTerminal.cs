using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Cli;

/// <summary>
/// The user's terminal, apart from standard input: keys are read from the controlling terminal
/// (/dev/tty), so `cat x | le more` still pages. On Windows the console's own key reader is used.
/// </summary>
public sealed class ConsoleCommandTerminal : ICommandTerminal, IDisposable
{
    private readonly FileStream? _tty;
    private readonly string? _saved;

    private ConsoleCommandTerminal(FileStream? tty, string? saved) { _tty = tty; _saved = saved; }

    /// <summary>Null when there is no terminal to page on: output is redirected, or no terminal can be opened.</summary>
    public static ConsoleCommandTerminal? Open()
    {
        if (Console.IsOutputRedirected) return null;
        if (OperatingSystem.IsWindows()) return Console.IsInputRedirected ? null : new ConsoleCommandTerminal(null, null);
        try
        {
            var tty = new FileStream("/dev/tty", FileMode.Open, FileAccess.Read);
            // Keys arrive one at a time, unechoed; the old settings come back on Dispose.
            string saved = Stty("-g").Trim();
            Stty("-icanon -echo min 1");
            return new ConsoleCommandTerminal(tty, saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    private static string Stty(string args)
    {
        var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("stty " + args + " < /dev/tty");
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException("stty failed");
        return output;
    }

    public int PageHeight
    {
        get
        {
            try { return Math.Max(1, Console.WindowHeight - 1); }
            catch (IOException) { return 23; }
        }
    }

    public async ValueTask<char> ReadKeyAsync(CancellationToken cancellationToken)
    {
        if (_tty == null) return await Task.Run(() => Console.ReadKey(true).KeyChar).WaitAsync(cancellationToken);
        // One read takes a whole key, escape sequences included, so an arrow key counts once.
        var buf = new byte[16];
        int n = await _tty.ReadAsync(buf, CancellationToken.None).AsTask().WaitAsync(cancellationToken);
        return n > 0 ? (char)buf[0] : 'q';
    }

    public void Dispose()
    {
        if (_saved != null) try { Stty(_saved); } catch (IOException) { }
        _tty?.Dispose();
    }
}
