/*
 * Wraps the wsl.exe command line. It detects WSL by the file's presence in the Windows system
 * directory, lists distributions by parsing the output of "wsl -l -v", checks whether one is
 * running, starts one and formats its UNC share path. The query and start methods report failure
 * as an empty list or false rather than throwing. IsDistributionRunningAsync reruns the full
 * listing on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace LauncherAvalonia.Platform.Windows;

public static class WslManager
{
    public static bool IsWslInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // 检查 wsl.exe 是否存在
            return File.Exists(Path.Combine(System.Environment.SystemDirectory, "wsl.exe"));
        }
        catch
        {
            return false;
        }
    }

    public sealed class WslDistribution
    {
        public string Name { get; init; } = "";
        public string State { get; init; } = "";
        public int Version { get; init; }
        public bool IsDefault { get; init; }
    }

    public static async Task<List<WslDistribution>> GetDistributionsAsync()
    {
        var list = new List<WslDistribution>();
        if (!IsWslInstalled()) return list;

        try
        {
            // wsl.exe writes its listing as UTF-16, which is why standard output is decoded as
            // Unicode.
            var psi = new ProcessStartInfo("wsl.exe", "-l -v")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.Unicode
            };

            using var process = Process.Start(psi);
            if (process == null) return list;

            // Both streams are read concurrently before waiting, so a full pipe cannot keep the
            // child from exiting.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync();

            string output = await outputTask;
            string error = await errorTask;

            // Any error text or a non-zero exit code yields an empty list.
            if (!string.IsNullOrWhiteSpace(error) || process.ExitCode != 0)
            {
                return list;
            }

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 1) return list;

            // 表头: NAME      STATE           VERSION
            var headers = lines[0];
            if (!headers.Contains("NAME") || !headers.Contains("STATE")) return list;

            // 忽略首行表头
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Example: "* Ubuntu Running 2" splits into four parts, giving default
                // distribution Ubuntu, state Running and version 2. "Debian Stopped 2" gives three
                // parts with IsDefault false. An unparsable version becomes 0, and Trim also
                // strips the carriage return left by splitting on newline.
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    bool isDefault = parts[0] == "*";
                    string name = isDefault ? parts[1] : parts[0];
                    string state = isDefault ? parts[2] : parts[1];
                    int version = int.TryParse(isDefault ? parts[3] : parts[2], out var v) ? v : 0;

                    list.Add(new WslDistribution
                    {
                        Name = name,
                        State = state,
                        Version = version,
                        IsDefault = isDefault
                    });
                }
            }
        }
        catch (Exception)
        {
            // 忽略解析错误
        }

        return list;
    }

    public static async Task<bool> IsDistributionRunningAsync(string distroName)
    {
        var distros = await GetDistributionsAsync();
        foreach (var d in distros)
        {
            if (d.Name.Equals(distroName, StringComparison.OrdinalIgnoreCase))
            {
                // The state is compared case-insensitively with "Running"; an unknown name gives
                // false.
                return d.State.Equals("Running", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    /// <summary>
    /// Launches wsl -d without waiting for it to exit. True means the process started, not that the
    /// distribution reached Running, and disposing the Process object does not stop the child.
    /// </summary>
    public static async Task<bool> StartDistributionAsync(string distroName)
    {
        if (!IsWslInstalled()) return false;

        try
        {
            // 执行 wsl -d <DistroName> 可以挂载并唤醒 VHDX
            var psi = new ProcessStartInfo("wsl.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-d");
            // ArgumentList passes the name as a single argument; a null name becomes an empty
            // string.
            psi.ArgumentList.Add(distroName ?? "");

            using var process = Process.Start(psi);
            if (process == null) return false;

            await Task.Delay(500); // 稍微等一下启动
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only formats the path: for example, Ubuntu gives \\wsl$\Ubuntu. It does not check that the
    /// distribution exists.
    /// </summary>
    public static string GetUncPath(string distroName)
    {
        // 标准 WSL2 UNC 路径为 \\wsl$\<Distro>
        return $@"\\wsl$\{distroName}";
    }
}
