/*
 * A source of TCP connection rows for matching browser download intents to connections.
 */
namespace Zalvivia.Core.Services;

public interface ITcpMetadataSource
{
    ValueTask<IReadOnlyList<TcpMetadataObservation>> ObserveAsync(CancellationToken cancellationToken);
}
