/*
 * Lists six resource metric kinds and a provider contract whose SampleAsync returns a
 * ResourceSnapshot, with the cancellation token optional.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Platform;

public enum ResourceMetricKind
{
    Cpu,
    Memory,
    Temperature,
    Network,
    Gpu,
    Io
}

public interface IResourceMetricsProvider
{
    Task<ResourceSnapshot> SampleAsync(CancellationToken cancellationToken = default);
}
