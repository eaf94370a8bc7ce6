/*
 * An HTTP failure whose status is always 429. It wraps an inner exception, and callers can tell it
 * apart from range or validator failures.
 */
using System.Net;

namespace Zalvivia.Core.Services;

/// <summary>HTTP 429 persisted beyond the retry budget — distinct from range/validator failures.</summary>
internal sealed class RateLimitRetryBudgetExceededException : HttpRequestException
{
    public RateLimitRetryBudgetExceededException(string message, Exception inner)
        : base(message, inner, HttpStatusCode.TooManyRequests)
    {
    }
}
