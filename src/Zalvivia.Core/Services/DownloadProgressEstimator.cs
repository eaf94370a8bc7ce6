/*
 * Smooths download speed with an exponential moving average weighted by elapsed time and turns it
 * into a remaining-time estimate. Callers feed AddSample the unique bytes gained per interval,
 * read SmoothedBytesPerSecond, and pass it to CalculateEta. Reset starts over.
 */
namespace Zalvivia.Core.Services;

/// <summary>
/// Produces stable displayed speed and ETA values from unique bytes. It discards illogical multi-segment
/// progress regressions and smooths short bursts/stalls so UI text does not flip between huge jumps and zero.
/// </summary>
public sealed class DownloadProgressEstimator
{
    /// <summary>
    /// Larger values smooth more: a 1 s sample moves the average by about 15%.
    /// </summary>
    private const double TimeConstantSeconds = 6.0;

    private double _smoothedBytesPerSecond;
    private double _observedSeconds;

    public double SmoothedBytesPerSecond => double.IsFinite(_smoothedBytesPerSecond) && _smoothedBytesPerSecond > 0
        ? _smoothedBytesPerSecond
        : 0;
    /// <summary>
    /// Estimates are shown only after 3 s of samples and at least 1 B/s.
    /// </summary>
    public bool IsReady => _observedSeconds >= 3 && SmoothedBytesPerSecond >= 1;

    public double AddSample(long uniqueByteDelta, double elapsedSeconds)
    {
        // Negative deltas, such as segment progress going backwards, are dropped without advancing
        // the observed time.
        if (uniqueByteDelta < 0 || !double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
            return SmoothedBytesPerSecond;
        double instantaneous = uniqueByteDelta / elapsedSeconds;
        if (!double.IsFinite(instantaneous) || instantaneous < 0)
            instantaneous = 0;
        // Time-based weight, so uneven sample intervals count in proportion to their length: dt =
        // 1 s gives alpha ≈ 0.154, dt = 6 s gives ≈ 0.632.
        double alpha = 1.0 - Math.Exp(-elapsedSeconds / TimeConstantSeconds);
        // The first sample seeds the average directly instead of being pulled toward 0.
        _smoothedBytesPerSecond = _observedSeconds <= 0
            ? instantaneous
            : alpha * instantaneous + (1.0 - alpha) * _smoothedBytesPerSecond;
        _observedSeconds += elapsedSeconds;
        return SmoothedBytesPerSecond;
    }

    public void Reset()
    {
        _smoothedBytesPerSecond = 0;
        _observedSeconds = 0;
    }

    public static TimeSpan? CalculateEta(long totalBytes, long uniqueDownloadedBytes, double smoothedBytesPerSecond)
    {
        if (totalBytes <= 0 || uniqueDownloadedBytes < 0 || !double.IsFinite(smoothedBytesPerSecond) || smoothedBytesPerSecond < 1)
            return null;
        // Downloaded bytes past the total count as finished: total 100 MB, done 40 MB at 2 MB/s
        // gives 30 s.
        double remainingBytes = Math.Max(0, totalBytes - Math.Min(totalBytes, uniqueDownloadedBytes));
        double seconds = remainingBytes / smoothedBytesPerSecond;
        return double.IsFinite(seconds) && seconds <= TimeSpan.MaxValue.TotalSeconds
            ? TimeSpan.FromSeconds(seconds)
            : null;
    }
}
