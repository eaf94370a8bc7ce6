/*
 * An IOException for a resumed download where the server sent the whole body instead of the
 * requested range.
 */
namespace Zalvivia.Core.Services;

/// <summary>Retryable protocol failure: server ignored Range/If-Range and streamed full body.</summary>
internal sealed class RangeResponseNotHonoredException : IOException
{
    public RangeResponseNotHonoredException(string message)
        : base(message)
    {
    }
}
