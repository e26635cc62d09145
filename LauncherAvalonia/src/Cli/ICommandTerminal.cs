/*
 * Terminal abstraction that exposes a page height and reads one key asynchronously, with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LauncherAvalonia.Cli;

public interface ICommandTerminal
{
    int PageHeight { get; }

    ValueTask<char> ReadKeyAsync(CancellationToken cancellationToken);
}
