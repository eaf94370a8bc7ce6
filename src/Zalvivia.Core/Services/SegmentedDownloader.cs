/*
 * Downloads one DownloadItem over HTTP into a ".zalvivia.part" file beside its target and renames
 * it into place once every byte is there and any declared checksum matches. A one-byte range probe
 * learns the size, whether ranges are honoured, a resume validator and a server checksum. With
 * ranges the file is split into segments, as many as HostPerformanceMemory allows for the host,
 * fetched in parallel and written at their own offsets; without them one stream runs from the
 * start. Segment progress lives in the item, so a later run with the same size and validator
 * continues. Every read passes the shared BandwidthThrottle. Pause keeps the part file, a cancel
 * of the caller's token deletes it, and a failure leaves Error with a retryable flag and any
 * server-suggested delay for DownloadManager's automatic retries.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;
using Zalvivia.Core.Models;

namespace Zalvivia.Core.Services;

public sealed class SegmentedDownloader
{
    private const string PartSuffix = ".zalvivia.part";
    /// <summary>Segments are never planned smaller than this, so small files use fewer.</summary>
    private const long MinSegmentBytes = 256 * 1024;
    /// <summary>429 answers one segment may wait out before the download fails.</summary>
    private const int RateLimitRetryBudget = 3;

    /// <summary>
    /// One client for all downloads; the proxy is read from ProxySettings on every request and
    /// bodies are kept as sent, so ranges stay byte-exact.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        Proxy = new DynamicProxy(),
        UseProxy = true,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        MaxConnectionsPerServer = HostPerformanceMemory.MaxParallelism,
        ConnectTimeout = TimeSpan.FromSeconds(20)
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private readonly DownloadItem _item;
    private readonly Action<DownloadItem> _onProgress;
    private readonly BandwidthThrottle _throttle;
    private readonly CancellationTokenSource _pauseCts = new();
    private readonly object _progressGate = new();
    private volatile bool _rateLimited;

    public SegmentedDownloader(DownloadItem item, Action<DownloadItem> onProgress, BandwidthThrottle throttle)
    {
        _item = item;
        _onProgress = onProgress;
        _throttle = throttle;
    }

    private sealed record Probe(long Total, bool SupportsRanges, string? Validator, string? ServerHash);

    public static string PartPath(DownloadItem item) => item.FullPath + PartSuffix;

    /// <summary>Stops the running transfer and leaves the item Paused with its progress kept.</summary>
    public void Pause() => _pauseCts.Cancel();

    /// <summary>Deletes the part file and forgets the segment progress that described it.</summary>
    public static void DeleteLeftoverFiles(DownloadItem item)
    {
        try
        {
            var part = PartPath(item);
            if (File.Exists(part)) File.Delete(part);
        }
        catch (Exception ex)
        {
            Logger.Warn("Download", $"Yarım dosya silinemedi: \"{item.FileName}\" — {ex.Message}");
        }
        item.Segments.Clear();
        item.DownloadedBytes = 0;
        item.ResumeValidator = null;
    }

    /// <summary>
    /// Runs the download to Completed, Paused, Cancelled or Error; it does not throw.
    /// </summary>
    public async Task StartAsync(CancellationToken token)
    {
        using var run = CancellationTokenSource.CreateLinkedTokenSource(token, _pauseCts.Token);
        using var progressStop = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
        Task progressLoop = Task.CompletedTask;
        try
        {
            _item.ErrorMessage = null;
            _item.Status = DownloadStatus.Connecting;
            _onProgress(_item);
            Directory.CreateDirectory(_item.DestinationFolder);

            var probe = await ProbeAsync(run.Token);
            PlanSegments(probe);
            EnsureDiskSpace();

            var part = PartPath(_item);
            using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                if (!probe.SupportsRanges) fs.SetLength(0);
                else if (fs.Length != _item.TotalBytes) fs.SetLength(_item.TotalBytes);
            }

            _item.Status = DownloadStatus.Downloading;
            progressLoop = ReportProgressAsync(progressStop.Token);
            using (var handle = File.OpenHandle(part, FileMode.Open, FileAccess.Write, FileShare.Read, FileOptions.Asynchronous))
            {
                var pending = _item.Segments.Where(s => s.TotalBytes == 0 || s.DownloadedBytes < s.TotalBytes).ToList();
                await Task.WhenAll(pending.Select(s => RunSegmentAsync(s, handle, probe, run.Token)));
            }
            progressStop.Cancel();
            await progressLoop;

            if (_item.TotalBytes <= 0) _item.TotalBytes = _item.DownloadedBytes;
            await VerifyAsync(part, probe.ServerHash, run.Token);

            File.Move(part, _item.FullPath, overwrite: true);
            HostPerformanceMemory.Shared.RecordCompleted(_item.Url, _item.Segments.Count, _rateLimited);
            _item.Status = DownloadStatus.Completed;
        }
        catch (Exception) when (_pauseCts.IsCancellationRequested && !token.IsCancellationRequested)
        {
            _item.Status = DownloadStatus.Paused;
            Logger.Info("Download", $"Duraklatıldı: \"{_item.FileName}\" ({_item.DownloadedBytes:N0} bayt korundu)");
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            DeleteLeftoverFiles(_item);
            _item.Status = DownloadStatus.Cancelled;
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            progressStop.Cancel();
            try { await progressLoop; } catch { }
            _item.SpeedBytesPerSecond = 0;
            _item.IsEtaReady = false;
            _onProgress(_item);
        }
    }

    /// <summary>
    /// Asks for the first byte only. A 206 gives the total from Content-Range and proves ranges
    /// work; a 200 means the server ignores ranges. Content-MD5 of a 206 covers the one byte, so
    /// only a Digest counts then.
    /// </summary>
    private async Task<Probe> ProbeAsync(CancellationToken token)
    {
        using var request = CreateRequest();
        request.Headers.Range = new RangeHeaderValue(0, 0);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw HttpError(response);

        var partial = response.StatusCode == HttpStatusCode.PartialContent;
        var total = partial
            ? response.Content.Headers.ContentRange?.Length ?? 0
            : response.Content.Headers.ContentLength ?? 0;
        var etag = response.Headers.ETag;
        var validator = etag is { IsWeak: false } ? etag.ToString() : response.Content.Headers.LastModified?.ToString("R");
        var serverHash = !partial || response.Content.Headers.ContentMD5 is null
            ? IntegrityVerifier.TryExtractServerHash(response)
            : null;
        return new Probe(total, partial && total > 0, validator, serverHash);
    }

    /// <summary>
    /// Keeps the saved segments when the part file is there and the server still reports the same
    /// size and validator; otherwise starts over with a fresh split.
    /// </summary>
    private void PlanSegments(Probe probe)
    {
        var resumable = probe.SupportsRanges
                        && _item.Segments.Count > 0
                        && probe.Total == _item.TotalBytes
                        && probe.Validator == _item.ResumeValidator
                        && File.Exists(PartPath(_item));
        if (!resumable)
        {
            DeleteLeftoverFiles(_item);
            _item.TotalBytes = probe.Total;
            _item.ResumeValidator = probe.Validator;
            var count = probe.SupportsRanges
                ? (int)Math.Clamp(probe.Total / MinSegmentBytes, 1, HostPerformanceMemory.Shared.RecommendParallelism(_item.Url, _item.SegmentCount))
                : 1;
            var size = probe.Total / count;
            for (var i = 0; i < count; i++)
            {
                _item.Segments.Add(new DownloadSegment
                {
                    Index = i,
                    Start = i * size,
                    End = probe.Total <= 0 ? -1 : i == count - 1 ? probe.Total - 1 : (i + 1) * size - 1
                });
            }
        }
        else
        {
            Logger.Info("Download", $"Kaldığı yerden devam: \"{_item.FileName}\" ({_item.Segments.Sum(s => s.DownloadedBytes):N0} bayt hazır)");
        }
        _item.DownloadedBytes = _item.Segments.Sum(s => s.DownloadedBytes);
    }

    /// <summary>
    /// Compares the space still to be allocated with the free space of the target drive. A drive
    /// that cannot be queried is not checked.
    /// </summary>
    private void EnsureDiskSpace()
    {
        if (_item.TotalBytes <= 0) return;
        long free;
        try
        {
            free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_item.DestinationFolder))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return;
        }
        var part = PartPath(_item);
        var needed = _item.TotalBytes - (File.Exists(part) ? new FileInfo(part).Length : 0);
        if (needed > free)
            throw new InsufficientDiskSpaceException(
                $"Diskte yeterli boş alan yok: {DownloadItem.FormatBytes(needed)} gerekiyor, {DownloadItem.FormatBytes(free)} boş.");
    }

    private async Task RunSegmentAsync(DownloadSegment segment, SafeFileHandle handle, Probe probe, CancellationToken token)
    {
        for (var rateLimitHits = 0; ; rateLimitHits++)
        {
            segment.InfoText = "Bağlanıyor…";
            var offset = segment.Start + segment.DownloadedBytes;
            using var request = CreateRequest();
            if (probe.SupportsRanges)
            {
                request.Headers.Range = new RangeHeaderValue(offset, segment.End);
                if (probe.Validator is { } validator)
                    request.Headers.IfRange = validator.StartsWith('"')
                        ? new RangeConditionHeaderValue(validator)
                        : new RangeConditionHeaderValue(DateTimeOffset.Parse(validator, System.Globalization.CultureInfo.InvariantCulture));
            }

            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _rateLimited = true;
                var error = HttpError(response);
                // Fewer parallel requests are remembered for the host before waiting.
                HostPerformanceMemory.Shared.RecordRateLimited(_item.Url, Math.Max(1, _item.Segments.Count / 2));
                if (rateLimitHits >= RateLimitRetryBudget)
                    throw new RateLimitRetryBudgetExceededException("Sunucu istek sınırı (HTTP 429) sürdü; indirme daha sonra yeniden denenecek.", error);
                segment.InfoText = "Sunucu sınırı — bekleniyor";
                await Task.Delay(error.RetryAfter ?? TimeSpan.FromSeconds(2 << rateLimitHits), token);
                continue;
            }
            if (!response.IsSuccessStatusCode) throw HttpError(response);
            if (probe.SupportsRanges && response.StatusCode != HttpStatusCode.PartialContent)
                throw new RangeResponseNotHonoredException("Sunucu kaldığı yerden devam isteğini reddetti ve dosyayı baştan gönderdi.");

            segment.InfoText = "Veri alınıyor";
            await using var body = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[64 * 1024];
            while (segment.TotalBytes == 0 || segment.DownloadedBytes < segment.TotalBytes)
            {
                var read = await body.ReadAsync(buffer, token);
                if (read == 0) break;
                if (segment.TotalBytes > 0) read = (int)Math.Min(read, segment.TotalBytes - segment.DownloadedBytes);
                await _throttle.ThrottleAsync(read, token);
                await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), offset, token);
                offset += read;
                segment.DownloadedBytes += read;
                lock (_progressGate) _item.DownloadedBytes += read;
            }
            if (segment.TotalBytes > 0 && segment.DownloadedBytes < segment.TotalBytes)
                throw new IOException($"Bağlantı {segment.DisplayIndex}. parça bitmeden kapandı.");
            segment.InfoText = "Tamamlandı";
            return;
        }
    }

    /// <summary>
    /// The user's expected hash wins over the server's. A mismatch with the server's value may be
    /// a damaged transfer and is retried; a mismatch with the user's is not.
    /// </summary>
    private async Task VerifyAsync(string part, string? serverHash, CancellationToken token)
    {
        var expected = _item.ExpectedHash ?? serverHash;
        if (expected is null) return;
        var algorithm = IntegrityVerifier.DetectAlgorithm(expected);
        if (algorithm is null)
        {
            Logger.Warn("Download", $"Desteklenmeyen özet uzunluğu; bütünlük doğrulaması atlandı: \"{_item.FileName}\"");
            return;
        }
        _item.Status = DownloadStatus.Verifying;
        var actual = await IntegrityVerifier.ComputeFileHashAsync(part, algorithm, token);
        if (!string.Equals(actual, IntegrityVerifier.NormalizeHex(expected), StringComparison.Ordinal))
            throw new IntegrityMismatchException(_item.ExpectedHash is null,
                $"{algorithm} doğrulaması başarısız: beklenen {IntegrityVerifier.NormalizeHex(expected)}, hesaplanan {actual}.");
        Logger.Info("Download", $"{algorithm} doğrulandı: \"{_item.FileName}\"");
    }

    /// <summary>
    /// Sets the error fields before Status, so listeners of the Status change see them. A damaged
    /// or replaced file is deleted so the retry starts from the first byte.
    /// </summary>
    private void Fail(Exception ex)
    {
        (_item.LastErrorRetryable, _item.SuggestedRetryDelaySeconds) = Classify(ex);
        if (ex is RangeResponseNotHonoredException or IntegrityMismatchException)
            DeleteLeftoverFiles(_item);
        _item.ErrorMessage = ex.Message;
        _item.Status = DownloadStatus.Error;
    }

    /// <summary>
    /// Timeouts, dropped connections, 408, 429 and 5xx are worth retrying; other HTTP errors, a
    /// full disk and a wrong expected hash are not.
    /// </summary>
    internal static (bool Retryable, int SuggestedDelaySeconds) Classify(Exception ex) => ex switch
    {
        IntegrityMismatchException mismatch => (mismatch.Retryable, 0),
        InsufficientDiskSpaceException => (false, 0),
        RateLimitRetryBudgetExceededException limit => (true, DelaySeconds((limit.InnerException as DownloadHttpException)?.RetryAfter)),
        DownloadHttpException http => ((int?)http.StatusCode is 408 or 429 or >= 500, DelaySeconds(http.RetryAfter)),
        HttpRequestException or IOException or TimeoutException => (true, 0),
        _ => (false, 0)
    };

    private static int DelaySeconds(TimeSpan? delay) => delay is { } d ? (int)Math.Ceiling(Math.Clamp(d.TotalSeconds, 0, 300)) : 0;

    private HttpRequestMessage CreateRequest()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _item.Url);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (compatible; Zalvivia/2.0.4)");
        if (Uri.TryCreate(_item.Referrer, UriKind.Absolute, out var referrer))
            request.Headers.Referrer = referrer;
        if (!string.IsNullOrWhiteSpace(_item.CookieHeader))
            request.Headers.TryAddWithoutValidation("Cookie", _item.CookieHeader);
        return request;
    }

    private static DownloadHttpException HttpError(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter is { } header
            ? header.Delta ?? (header.Date - DateTimeOffset.UtcNow)
            : null;
        return new DownloadHttpException(response.StatusCode, response.ReasonPhrase ?? "", retryAfter);
    }

    /// <summary>Once a second: the smoothed speed and whether the ETA can be shown.</summary>
    private async Task ReportProgressAsync(CancellationToken token)
    {
        var estimator = new DownloadProgressEstimator();
        var clock = Stopwatch.StartNew();
        var lastBytes = _item.DownloadedBytes;
        var lastSeconds = 0.0;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                var seconds = clock.Elapsed.TotalSeconds;
                var bytes = _item.DownloadedBytes;
                _item.SpeedBytesPerSecond = estimator.AddSample(bytes - lastBytes, seconds - lastSeconds);
                _item.IsEtaReady = estimator.IsReady;
                lastBytes = bytes;
                lastSeconds = seconds;
                _onProgress(_item);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
