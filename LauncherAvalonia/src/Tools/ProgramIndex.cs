/*
 * Keeps an in-memory list of shortcuts and executables found in the Windows Start menu, desktop
 * and Quick Launch folders, and answers name searches against it. EnsureStarted runs one
 * background scan at once and then another every five minutes. Each scan builds a new sorted array
 * and swaps it into _items, so Search reads a complete list. On other platforms the list stays
 * empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Tools;

/// <summary>桌面启动栏使用的"自动扫描 + 搜索"程序索引。</summary>
public static class ProgramIndex
{
    public sealed record Prog(string Name, string Path, string Ext);

    /// <summary>
    /// Scan replaces this array as a whole and never changes it in place; volatile lets readers on
    /// other threads see the new array.
    /// </summary>
    private static volatile Prog[] _items = Array.Empty<Prog>();
    private static bool _started;
    private static Timer? _timer;

    public static void EnsureStarted()
    {
        // Once the first call has started scanning, later calls do nothing.
        if (_started) return;
        _started = true;
        Task.Run(Scan);
        // 之后每 5 分钟刷新一次
        _timer = new Timer(static _ => Task.Run(Scan), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>按名称前缀优先、包含其次匹配，最多 max 条。</summary>
    public static IReadOnlyList<Prog> Search(string keyword, int max)
    {
        // Read once, so a scan that finishes during the search cannot mix two lists.
        var items = _items;
        keyword = (keyword ?? "").Trim();
        if (keyword.Length == 0 || items.Length == 0) return Array.Empty<Prog>();
        var result = new List<Prog>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in items)
        {
            // Prefix matches come first, then a second pass adds names that only contain the
            // keyword, and seen stops a name from appearing twice. For "no", "Notepad" ranks
            // before "Snote". The limit is checked after adding, so a max of zero still returns
            // one item.
            if (p.Name.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) && seen.Add(p.Name))
            {
                result.Add(p);
                if (result.Count >= max) return result;
            }
        }
        foreach (var p in items)
        {
            if (p.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) && seen.Add(p.Name))
            {
                result.Add(p);
                if (result.Count >= max) return result;
            }
        }
        return result;
    }

    private static void Scan()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Any exception leaves the previous _items in place.
        try
        {
            var roots = new[]
            {
                Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.CommonPrograms,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.CommonDesktopDirectory
            }.Select(Environment.GetFolderPath)
             .Where(p => !string.IsNullOrEmpty(p))
             .ToList();
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch"));

            // Keyed case-insensitively by the name without its extension. The first file found
            // wins, so a Start menu entry beats a desktop entry with the same name.
            var map = new Dictionary<string, Prog>(StringComparer.OrdinalIgnoreCase);
            // Unreadable folders are skipped rather than ending the walk, and files with the
            // System attribute are left out.
            var enumOptions = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.System
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var file in Directory.EnumerateFiles(root, "*", enumOptions))
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is not (".lnk" or ".exe" or ".url")) continue;
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!map.ContainsKey(name)) map[name] = new Prog(name, file, ext); // 先出现的优先
                }
            }
            _items = map.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch { }
    }
}
