/*
 * Keeps which resource metrics the compact monitor shows, plus whether it is expanded, in a JSON
 * file under the data directory. Metrics are stored as names and filtered back to known enum
 * values on every read. Normalize removes duplicates and unknown names and guarantees at least
 * Cpu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LauncherAvalonia.Platform;
using ResourceMetricKind = LauncherAvalonia.Platform.ResourceMetricKind;

namespace LauncherAvalonia.Tools;

internal sealed class ResourceMonitorPreferences
{
    public List<string> CompactMetrics { get; set; } = [
        nameof(Platform.ResourceMetricKind.Cpu),
        nameof(Platform.ResourceMetricKind.Memory),
        nameof(Platform.ResourceMetricKind.Temperature)
    ];

    public bool Expanded { get; set; }

    private static string FilePath => Path.Combine(DataDirectoryService.Root, "resource-monitor.json");

    /// <summary>
    /// A missing, unreadable or malformed file falls back to the defaults instead of throwing.
    /// </summary>
    public static ResourceMonitorPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<ResourceMonitorPreferences>(File.ReadAllText(FilePath)) is { } value)
            {
                // An explicit null in the JSON becomes an empty list, which Normalize then turns
                // into just Cpu.
                value.CompactMetrics ??= [];
                value.Normalize();
                return value;
            }
        }
        catch
        {
        }

        return new ResourceMonitorPreferences();
    }

    public IEnumerable<ResourceMetricKind> Metrics()
    {
        foreach (var raw in CompactMetrics ?? [])
        {
            // Parsing ignores case and also accepts numeric text, so the AllKinds check drops
            // numbers that name no defined kind.
            if (Enum.TryParse<ResourceMetricKind>(raw, true, out var kind) && AllKinds().Contains(kind))
                yield return kind;
        }
    }

    public bool Contains(ResourceMetricKind kind) => Metrics().Contains(kind);

    public void SetMetrics(IEnumerable<ResourceMetricKind> metrics)
    {
        var distinct = metrics.Distinct().ToList();
        if (distinct.Count == 0)
            distinct.Add(ResourceMetricKind.Cpu);
        CompactMetrics = distinct.Select(x => x.ToString()).ToList();
        Normalize();
    }

    public void Normalize()
    {
        // Order is kept and the first occurrence wins, for example "memory", "Bogus", "Memory"
        // normalizes to just "Memory".
        var distinct = Metrics().Distinct().ToList();
        if (distinct.Count == 0)
            distinct.Add(ResourceMetricKind.Cpu);
        CompactMetrics = distinct.Select(x => x.ToString()).ToList();
    }

    public void SaveAsync()
    {
        // The list is copied so the background serialization does not read CompactMetrics while
        // the caller keeps changing it.
        var copy = new ResourceMonitorPreferences
        {
            CompactMetrics = [.. CompactMetrics],
            Expanded = Expanded
        };
        // The write runs on the thread pool and is not awaited, and failures are swallowed, so
        // callers get no signal if saving fails.
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(DataDirectoryService.Root);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        });
    }

    private static IEnumerable<ResourceMetricKind> AllKinds() => Enum.GetValues<ResourceMetricKind>();
}
