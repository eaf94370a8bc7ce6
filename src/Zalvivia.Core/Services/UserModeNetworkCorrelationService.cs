/*
 * Matches a browser download intent to the browser's TCP connections and reports one result per
 * intent. The source is polled at once and then at growing gaps for about five seconds, stopping
 * early on a confident match. A connection matches when it is established and belongs to the
 * intent's browser process (or its verified process tree); a recorded process start time that
 * differs means the id was reused and rules the row out. The result is only reported: the
 * extension stays the authority on what is downloaded.
 */
namespace Zalvivia.Core.Services;

public sealed class UserModeNetworkCorrelationService : IAsyncDisposable
{
    /// <summary>MIB_TCP_STATE_ESTAB.</summary>
    private const int EstablishedState = 5;
    private const double ConfidentMatch = 0.9;

    private static readonly TimeSpan[] PollDelays =
    {
        TimeSpan.Zero, TimeSpan.FromMilliseconds(150), TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(1200), TimeSpan.FromMilliseconds(2400)
    };

    private readonly ITcpMetadataSource _source;
    private readonly Action<NetworkCorrelationResult> _onResult;
    private readonly CancellationTokenSource _shutdown = new();

    public UserModeNetworkCorrelationService(ITcpMetadataSource source, Action<NetworkCorrelationResult> onResult)
    {
        _source = source;
        _onResult = onResult;
    }

    public async Task ObserveIntentAsync(BrowserDownloadIntent intent)
    {
        NetworkCorrelationResult? best = null;
        try
        {
            foreach (var delay in PollDelays)
            {
                await Task.Delay(delay, _shutdown.Token);
                var result = Correlate(intent, await _source.ObserveAsync(_shutdown.Token));
                if (best is null || result.Confidence > best.Confidence) best = result;
                if (best.Confidence >= ConfidentMatch) break;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.Warn(nameof(UserModeNetworkCorrelationService), "TCP tablosu okunamadı: " + ex.Message);
            best ??= new NetworkCorrelationResult(intent.CorrelationId, 0, "source_error", false, null);
        }
        _onResult(best!);
    }

    /// <summary>
    /// A process match scores 0.5, a matching start time 0.2, a web port 0.2 and an accepted
    /// extension 0.1; only a confident, user-initiated match from an accepted extension would be
    /// intercepted.
    /// </summary>
    internal static NetworkCorrelationResult Correlate(BrowserDownloadIntent intent, IReadOnlyList<TcpMetadataObservation> rows)
    {
        if (intent.BrowserProcessId is null && intent.VerifiedProcessTreeIds is not { Count: > 0 })
            return new NetworkCorrelationResult(intent.CorrelationId, 0, "no_process_identity", false, null);

        NetworkCorrelationResult? best = null;
        foreach (var row in rows)
        {
            if (row.State != EstablishedState) continue;
            var isBrowser = row.ProcessId == intent.BrowserProcessId;
            if (!isBrowser && intent.VerifiedProcessTreeIds?.Contains(row.ProcessId) != true) continue;
            var startKnown = isBrowser && intent.BrowserProcessStartTimeUtcTicks is not null && row.ProcessStartTimeUtcTicks is not null;
            if (startKnown && intent.BrowserProcessStartTimeUtcTicks != row.ProcessStartTimeUtcTicks) continue;

            var webPort = row.RemotePort is 443 or 80;
            var confidence = 0.5 + (startKnown ? 0.2 : 0) + (webPort ? 0.2 : 0) + (intent.ExtensionAccepted ? 0.1 : 0);
            var reason = (isBrowser ? "pid_match" : "process_tree_match") + (startKnown ? "+start_time" : "") + (webPort ? "+web_port" : "");
            if (best is null || confidence > best.Confidence)
                best = new NetworkCorrelationResult(intent.CorrelationId, confidence, reason,
                    confidence >= ConfidentMatch && intent.ExtensionAccepted && intent.UserInitiated, row);
        }
        return best ?? new NetworkCorrelationResult(intent.CorrelationId, 0, "no_matching_connection", false, null);
    }

    public ValueTask DisposeAsync()
    {
        _shutdown.Cancel();
        _shutdown.Dispose();
        return ValueTask.CompletedTask;
    }
}
