using System.Diagnostics;
using System.Runtime.Versioning;

namespace LauncherAvalonia.Platform.Mac;

[SupportedOSPlatform("macos")]
internal static class MacFileOps
{
    /// <summary>
    /// Builds one Finder AppleScript that moves or duplicates every source in a single command.
    /// Returns true only when osascript exits with 0.
    /// </summary>
    public static async Task<bool> CopyMoveAsync(List<string> srcs, string targetDir, bool move)
    {
        if (srcs is null || srcs.Count == 0) return false;
        if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return false;

        var sb = new System.Text.StringBuilder();
        sb.Append("tell application \"Finder\" to ")
          .Append(move ? "move" : "duplicate")
          .Append(" {");
        int n = 0;
        foreach (var s in srcs)
        {
            if (string.IsNullOrEmpty(s)) continue;
            if (n > 0) sb.Append(", ");
            sb.Append("POSIX file \"")
              .Append(EscapeApple(s))
              .Append('"');
            n++;
        }
        // A trailing slash is trimmed before the alias coercion, e.g. "/tmp/out/" becomes
        // "/tmp/out".
        sb.Append("} to (POSIX file \"")
          .Append(EscapeApple(targetDir.TrimEnd('/')))
          .Append("\" as alias)");

        // Checked after building because empty sources are skipped in the loop. With none left,
        // nothing is run.
        if (n == 0) return false;

        try
        {
            var si = new ProcessStartInfo("osascript")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            si.ArgumentList.Add("-e");
            si.ArgumentList.Add(sb.ToString());
            using var p = Process.Start(si);
            if (p is null) return false;
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            await Task.WhenAll(outTask, errTask);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes are not doubled, e.g. a"b becomes
    /// a\"b.
    /// </summary>
    private static string EscapeApple(string s)
        => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
