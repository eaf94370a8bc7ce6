/*
 * Wraps a non-success HTTP status in an exception that can also carry a server-suggested delay
 * before retrying.
 */
using System.Net;

namespace Zalvivia.Core.Services;

/// <summary>HTTP exception carrying response metadata for rate-limit retry decisions.</summary>
internal sealed class DownloadHttpException : HttpRequestException
{
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// The message is built as "HTTP {code} {reason}", for example "HTTP 503 Service Unavailable"
    /// for status 503.
    /// </summary>
    public DownloadHttpException(HttpStatusCode statusCode, string reason, TimeSpan? retryAfter)
        : base($"HTTP {(int)statusCode} {reason}", null, statusCode)
    {
        RetryAfter = retryAfter;
    }
}
