/*
 * Contract for browsing the network: discover servers, list the shares of a named server, and
 * connect a server's share, which yields a string; every call takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Platform;

public interface INetworkNeighborhood
{
    Task<IReadOnlyList<NetworkPlace>> DiscoverServersAsync(CancellationToken ct);

    Task<IReadOnlyList<NetworkPlace>> ListSharesAsync(string server, CancellationToken ct);

    Task<string> ConnectShareAsync(string server, string share, CancellationToken ct);
}
