/*
 * Decides whether a window may be brought to the front for an id. Blank ids always fail, and a new
 * id also fails when fewer than the configured milliseconds have passed since the last granted
 * activation. nowTick must use that millisecond scale.
 */
namespace Zalvivia.Core.Services;

/// <summary>
/// Aynı id için pencere yalnız bir kez öne taşınır. Kısa pencerede ikinci kez tam
/// pencereyi öne taşımayız.
/// </summary>
public sealed class ForegroundActivationGate
{
    private readonly long _burstSuppressionMilliseconds;
    private readonly HashSet<string> _seenIds = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private long _lastActivationTick = long.MinValue;

    public ForegroundActivationGate(long burstSuppressionMilliseconds = 1500)
    {
        _burstSuppressionMilliseconds = Math.Max(0, burstSuppressionMilliseconds);
    }

    public bool ShouldActivate(string id, long nowTick)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;

        lock (_gate)
        {
            // The id is consumed before the time test, so an id refused during a burst stays
            // refused. With a 1500 ms window and a grant at 10000, a new id at 11000 is rejected
            // and never activates later.
            if (!_seenIds.Add(id)) return false;

            var shouldActivate = _lastActivationTick == long.MinValue ||
                                 nowTick - _lastActivationTick >= _burstSuppressionMilliseconds;
            if (shouldActivate) _lastActivationTick = nowTick;
            return shouldActivate;
        }
    }
}
