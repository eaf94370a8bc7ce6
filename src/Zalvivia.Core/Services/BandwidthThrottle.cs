/*
 * Limits the combined speed of every caller with one token bucket: each read adds its byte count
 * to ThrottleAsync, which waits until the bucket has that many bytes, or is full for a read larger
 * than the bucket. The bucket refills at LimitBytesPerSecond and holds at most one second of it.
 * A limit of 0 or less passes everything through.
 */
using System.Diagnostics;

namespace Zalvivia.Core.Services;

/// <summary>
/// Shared overall-download-speed limiter. A single instance (owned by
/// DownloadManager) is passed to every SegmentedDownloader, so the cap is
/// shared across all concurrent downloads+segments rather than per-file.
/// Uses a token bucket: <see cref="LimitBytesPerSecond"/> = 0 means unlimited.
/// </summary>
public sealed class BandwidthThrottle
{
    private readonly object _lock = new();
    private long _lastRefillTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Starts empty; the first refill credits the time since construction, capped at one second's
    /// worth.
    /// </summary>
    private double _availableBytes;

    /// <summary>0 = sınırsız. Can be changed at any time from settings.</summary>
    public long LimitBytesPerSecond { get; set; }

    public async Task ThrottleAsync(int bytesJustRead, CancellationToken token)
    {
        if (bytesJustRead <= 0)
            return;

        while (true)
        {
            TimeSpan wait;
            lock (_lock)
            {
                // The limit is read on every loop pass, so a change takes effect within one wait.
                long limit = LimitBytesPerSecond;
                if (limit <= 0)
                    return; // unlimited

                Refill(limit);

                // A read larger than the bucket passes once the bucket is full and leaves it in debt,
                // so the reads after it wait that debt off.
                if (_availableBytes >= Math.Min(bytesJustRead, limit))
                {
                    _availableBytes -= bytesJustRead;
                    return;
                }

                double shortfall = bytesJustRead - _availableBytes;
                // Waits for the missing bytes, but 0.25 s at most, then rechecks. At 1,000,000 B/s
                // with an empty bucket, 65,536 bytes wait about 0.066 s.
                wait = TimeSpan.FromSeconds(Math.Min(shortfall / limit, 0.25));
            }

            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token);
        }
    }

    private void Refill(long limit)
    {
        long now = Stopwatch.GetTimestamp();
        double elapsedSeconds = (double)(now - _lastRefillTimestamp) / Stopwatch.Frequency;
        _lastRefillTimestamp = now;
        // Credits elapsed time times the limit; capping at one second's worth keeps idle time from
        // building up a large burst.
        _availableBytes = Math.Min(limit, _availableBytes + elapsedSeconds * limit);
    }
}
