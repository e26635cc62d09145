/*
 * Disposable monitor that exposes a Start method and a Changed event carrying volume topology
 * change arguments.
 */
using System;

namespace LauncherAvalonia.Platform;

public interface IVolumeChangeMonitor : IDisposable
{
    event EventHandler<VolumeTopologyChangedEventArgs> Changed;

    void Start();
}
