/*
 * Gathers a hardware report on the thread pool from /proc, /sys and /etc/os-release plus the
 * output of lspci and lsblk, building one titled section of indented lines per topic. Each section
 * runs through Build, so an exception or an empty result gives a placeholder line in that section
 * without stopping the others. The file and process helpers swallow their own errors and return
 * null or a marker instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace LauncherAvalonia.Platform.Linux;

public sealed class LinuxHardwareInfo : IHardwareInfo
{
    public bool IsAvailable => true;

    public Task<IReadOnlyList<HardwareSection>> CollectAsync() => Task.Run(Collect);

    private static IReadOnlyList<HardwareSection> Collect() => new List<HardwareSection>
    {
        Build("操作系统 / 机器", l =>
        {
            l.Add("  " + ReadOs());
            l.Add($"  架构: {RuntimeInformation.OSArchitecture}");
            l.Add("  机器名: " + Environment.MachineName);
            l.Add("  用户名: " + Environment.UserName);
        }),
        Build("CPU", l =>
        {
            // Falls back to the Hardware field when cpuinfo has no model name line, then to a
            // placeholder.
            var model = ReadFirst("/proc/cpuinfo", "model name") ?? ReadFirst("/proc/cpuinfo", "Hardware") ?? "(未知处理器)";
            l.Add("  " + model);
            l.Add($"  逻辑处理器: {Environment.ProcessorCount}");
            var mhz = ReadFirst("/proc/cpuinfo", "cpu MHz");
            if (mhz != null) l.Add("  主频: " + mhz + " MHz");
        }),
        Build("内存", l =>
        {
            var total = ReadFirst("/proc/meminfo", "MemTotal");
            var avail = ReadFirst("/proc/meminfo", "MemAvailable");
            l.Add("  总内存: " + KbToGb(total));
            if (avail != null) l.Add("  可用内存: " + KbToGb(avail));
        }),
        Build("显卡", l =>
        {
            // Keeps only lspci lines for VGA, 3D or display devices; when lspci is missing or
            // fails, Run gives null, the list stays empty and the install hint is added.
            var lines = (Run("lspci", "-mm -nn") ?? "")
                .Split('\n')
                .Where(v => v.Contains("VGA", System.StringComparison.OrdinalIgnoreCase)
                         || v.Contains("3D controller", System.StringComparison.OrdinalIgnoreCase)
                         || v.Contains("Display", System.StringComparison.OrdinalIgnoreCase));
            foreach (var v in lines) l.Add("  " + v.Trim());
            if (l.Count == 0) l.Add("  (未取到显卡信息；请安装 pciutils)");
        }),
        Build("磁盘", l =>
        {
            // With -d only whole disks are listed and -n drops the header, so every non-blank line
            // is one device.
            var lines = (Run("lsblk", "-dn -o NAME,SIZE,TYPE,MODEL,TRAN") ?? "")
                .Split('\n')
                .Where(v => !string.IsNullOrWhiteSpace(v));
            foreach (var v in lines) l.Add("  " + v.Trim());
            if (l.Count == 0) l.Add("  (未取到磁盘信息)");
        }),
        Build("主板 / BIOS", l =>
        {
            // ReadSys returns the unknown marker for each unreadable file, so both halves missing
            // gives "marker marker", which Clean collapses to a single marker.
            var board = ReadSys("/sys/devices/virtual/dmi/id/board_vendor") + " " + ReadSys("/sys/devices/virtual/dmi/id/board_name");
            var bios = ReadSys("/sys/devices/virtual/dmi/id/bios_vendor") + " " + ReadSys("/sys/devices/virtual/dmi/id/bios_version");
            l.Add("  主板: " + Clean(board));
            l.Add("  BIOS: " + Clean(bios));
        }),
    };

    private static HardwareSection Build(string t, System.Action<List<string>> f)
    {
        var lines = new List<string>();
        // An exception inside one section becomes a failure line in that section only.
        try { f(lines); } catch (System.Exception ex) { lines.Add("  读取失败: " + ex.Message); }
        if (lines.Count == 0) lines.Add("  (无数据)");
        return new HardwareSection(t, lines);
    }

    private static string ReadOs()
    {
        if (!File.Exists("/etc/os-release")) return "Linux";
        var l = File.ReadLines("/etc/os-release").FirstOrDefault(x => x.StartsWith("PRETTY_NAME="));
        // Splits PRETTY_NAME="Example Linux" at the first '=' only and strips the quotes, giving
        // Example Linux; a missing key falls back to Linux.
        return (l?.Split('=', 2).ElementAtOrDefault(1)?.Trim('"')) ?? "Linux";
    }

    private static string? ReadFirst(string p, string key)
    {
        try
        {
            // After the key, only blanks may come before ':', so "model name\t: X" matches but a
            // longer key with the same prefix does not; the value is everything after the first
            // colon, trimmed.
            var l = File.ReadLines(p).FirstOrDefault(v => v.StartsWith(key) && v[key.Length..].TrimStart().StartsWith(':'));
            return l?.Split(':', 2).ElementAtOrDefault(1)?.Trim();
        }
        catch { return null; }
    }

    private static string ReadSys(string p)
    {
        try { return File.ReadAllText(p).Trim(); } catch { return "(未知)"; }
    }

    private static string Clean(string x) => string.IsNullOrWhiteSpace(x.Replace("(未知)", "")) ? "(未知)" : x;

    private static string KbToGb(string? x)
    {
        if (x == null) return "(未知)";
        // Keeps only digits, so "16318792 kB" parses as 16318792 KiB and prints 16318792 / 1048576
        // ≈ "15.6 GB".
        if (!long.TryParse(new string(x.Where(char.IsDigit).ToArray()), out var kb)) return "(未知)";
        return $"{kb / 1024.0 / 1024.0:0.0} GB";
    }

    private static string? Run(string e, string a)
    {
        try
        {
            var psi = new ProcessStartInfo(e, a) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return null;
            var o = p.StandardOutput.ReadToEnd();
            // If the process is still running after 5 s, reading ExitCode throws and the catch
            // returns null, as does any non-zero exit.
            p.WaitForExit(5000);
            return p.ExitCode == 0 ? o : null;
        }
        catch { return null; }
    }
}
