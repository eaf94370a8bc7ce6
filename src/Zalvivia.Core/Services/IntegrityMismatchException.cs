/*
 * An IOException for a failed hash or checksum check. Its flag tells callers whether a new attempt
 * is worthwhile.
 */
namespace Zalvivia.Core.Services;

/// <summary>Artifact hash/checksum verification failed after full download.</summary>
internal sealed class IntegrityMismatchException : IOException
{
    public bool Retryable { get; }

    public IntegrityMismatchException(bool retryable, string message)
        : base(message)
    {
        Retryable = retryable;
    }
}
