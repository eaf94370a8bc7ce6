/*
 * Holds the download list, starts Queued items whenever a run slot is free, and saves the list as
 * JSON under the user's application-data folder. AddDownload, Resume and a periodic schedule check
 * mark items Queued and call TryStartNext. Each run ends in RunDownloadAsync's finally block,
 * which frees its slot, may arm an automatic retry, and calls TryStartNext again, so the queue
 * drains one item per finished run. Every Status change of a tracked item rewrites the queue file,
 * and the constructor reloads that file, pausing anything that was in flight. _downloadsGate
 * guards Downloads across timer, task and caller threads.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Zalvivia.Core.Models;

namespace Zalvivia.Core.Services;

/// <summary>
/// Manages a queue of downloads, running them with a limited number of
/// concurrent downloads using <see cref="SegmentedDownloader"/>.
/// </summary>
public class DownloadManager : IDisposable
{
    // Lives in %APPDATA% (not a project folder), so the same path is used whether
    // Zalvivia runs packaged or from source.
    private static readonly string QueueFilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalvivia", "queue.json");

    // Serializes concurrent SaveQueue calls so tmp→queue→bak rename swaps cannot interleave.
    private readonly object _queueSaveGate = new();

    public ObservableCollection<DownloadItem> Downloads { get; } = new();

    /// <summary>
    /// Maximum number of downloads actively running at once.
    /// </summary>
    public int MaxConcurrentDownloads { get; set; } = 3;

    /// <summary>Shared overall-download-speed limiter (0 = unlimited).</summary>
    public BandwidthThrottle Throttle { get; } = new();

    /// <summary>Fires when a download finishes successfully.</summary>
    public event Action<DownloadItem>? DownloadCompleted;

    /// <summary>
    /// Counts free run slots: TryStartNext takes one with a non-blocking Wait(0), and
    /// RunDownloadAsync's finally block releases it once per run.
    /// </summary>
    private readonly SemaphoreSlim _slotSemaphore;
    /// <summary>
    /// Keyed by item Id and holding entries only while a run is in progress, so Pause reaches only
    /// running downloads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SegmentedDownloader> _activeDownloaders = new();
    /// <summary>
    /// Holds the token source of each running item so Cancel can stop it; the owning run removes
    /// and disposes it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _activeTokens = new();
    private readonly System.Threading.Timer _scheduleTimer;
    /// <summary>
    /// Guards every enumeration and mutation of Downloads, which the timer thread, download tasks
    /// and callers all touch.
    /// </summary>
    private readonly object _downloadsGate = new();

    public DownloadManager()
    {
        // Property initializers run before the constructor body, so the slot count is
        // MaxConcurrentDownloads' value at construction, 3 by default.
        _slotSemaphore = new SemaphoreSlim(MaxConcurrentDownloads, MaxConcurrentDownloads);
        // The queue is restored before the timer exists, so no scheduled check can run against a
        // half-loaded list.
        RestoreQueue();
        // First check 5 s after start, then every 20 s, so a due scheduled item is queued at most
        // about 20 s late.
        _scheduleTimer = new System.Threading.Timer(_ => CheckScheduledDownloads(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
    }

    private void CheckScheduledDownloads()
    {
        List<DownloadItem> scheduled;
        lock (_downloadsGate)
        {
            // Matching items are copied out under the lock; their Status changes, each of which
            // triggers a queue save, happen after the lock is released.
            scheduled = Downloads.Where(d => d.Status == DownloadStatus.Scheduled && 
                                           d.ScheduledStartTime.HasValue && 
                                           d.ScheduledStartTime.Value <= DateTime.Now).ToList();
        }
            foreach (var item in scheduled)
            {
                Logger.Info("Download", $"Zamanlanmış indirme vakti geldi, kuyruğa alınıyor: \"{item.FileName}\"");
                item.Status = DownloadStatus.Queued;
            }
            // One call starts at most one item, so there is one call per newly queued item; those
            // that find no free slot follow as running downloads finish.
            foreach (var _ in scheduled)
                TryStartNext();
    }

    /// <summary>
    /// Creates a new download and adds it to the queue (or starts it
    /// immediately if a slot is free).
    /// <paramref name="cookieHeader"/> — optional cookie header passed along with the download requests.
    /// </summary>
    public DownloadItem AddDownload(
        string url,
        string destinationFolder,
        string? fileName = null,
        int segmentCount = 8,
        string? referrer = null,
        string? cookieHeader = null,
        string? expectedHash = null,
        DateTime? scheduledStartTime = null)
    {
        // A blank name falls back to the URL's last segment, and either way it is stripped to a
        // bare, valid file name.
        fileName = SanitizeFileName(string.IsNullOrWhiteSpace(fileName) ? GuessFileName(url) : fileName);
        var targetPath = Path.Combine(destinationFolder, fileName);

        DownloadItem? existing;
        lock (_downloadsGate)
        {
            // Duplicate check on the full target path, ignoring case; a matching unfinished item
            // is returned as is and the new arguments are discarded.
            existing = Downloads.FirstOrDefault(d =>
                string.Equals(d.FullPath, targetPath, StringComparison.OrdinalIgnoreCase) &&
                d.Status is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.Paused or DownloadStatus.Scheduled or DownloadStatus.Verifying);
        }
        if (existing != null)
        {
            return existing;
        }

        // A time that is null, now or in the past queues the item immediately instead of
        // scheduling it.
        bool isScheduled = scheduledStartTime.HasValue && scheduledStartTime.Value > DateTime.Now;

        if (string.IsNullOrWhiteSpace(referrer) && Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl))
        {
            referrer = $"{parsedUrl.Scheme}://{parsedUrl.Host}/";
        }

        var item = new DownloadItem
        {
            Url = url,
            DestinationFolder = destinationFolder,
            FileName = fileName,
            SegmentCount = segmentCount,
            Referrer = referrer,
            CookieHeader = cookieHeader,
            ExpectedHash = IntegrityVerifier.NormalizeHex(expectedHash),
            ScheduledStartTime = isScheduled ? scheduledStartTime : null,
            Status = isScheduled ? DownloadStatus.Scheduled : DownloadStatus.Queued
        };

        Logger.Info("Download", isScheduled
            ? $"Zamanlandı ({scheduledStartTime:dd.MM.yyyy HH:mm}): \"{fileName}\" ← {Logger.SanitizeUrl(url)}"
            : $"Kuyruğa eklendi: \"{fileName}\" ← {Logger.SanitizeUrl(url)}");
        // Tracking is attached before the item joins the list, so its later Status changes are
        // already saved.
        TrackForPersistence(item);
        lock (_downloadsGate)
            Downloads.Add(item);
        // Adding an item fires no Status change, so the new entry is saved explicitly here.
        SaveQueue();

        if (!isScheduled)
        {
            TryStartNext();
        }

        return item;
    }

    public void Pause(DownloadItem item)
    {
        if (_activeDownloaders.TryGetValue(item.Id, out var downloader))
        {
            downloader.Pause();
        }
    }

    public void Resume(DownloadItem item)
    {
        // A manual resume clears schedule and retry state, so the item gets a fresh set of three
        // automatic retries.
        if (item.Status is DownloadStatus.Paused or DownloadStatus.Error or DownloadStatus.Queued or DownloadStatus.Scheduled)
        {
            item.ScheduledStartTime = null;
            item.RetryAttempt = 0;
            item.NextRetryAt = null;
            item.LastErrorRetryable = true;
            item.SuggestedRetryDelaySeconds = 0;
            item.Status = DownloadStatus.Queued;
            TryStartNext();
        }
    }

    public void Cancel(DownloadItem item)
    {
        var wasActive = _activeTokens.TryGetValue(item.Id, out var cts);
        if (wasActive)
        {
            // Only signals the running task; that task's finally block removes it from the active
            // maps and frees its slot.
            cts!.Cancel();
        }

        // Read before Status is overwritten, because a completed file on disk must not be treated
        // as leftovers.
        var wasCompleted = item.Status == DownloadStatus.Completed;
        item.Status = DownloadStatus.Cancelled;
        Logger.Info("Download", $"İptal edildi: \"{item.FileName}\" (aktifti: {wasActive}, tamamlanmıştı: {wasCompleted})");

        // Not active and not completed — remove leftover files ourselves.
        if (!wasActive && !wasCompleted)
        {
            SegmentedDownloader.DeleteLeftoverFiles(item);
        }
    }

    /// <summary>Removes the item from the queue (does not delete the file on disk).</summary>
    public void Remove(DownloadItem item)
    {
        // Cancelling first stops a running download before the item leaves the list.
        Cancel(item);
        lock (_downloadsGate)
            Downloads.Remove(item);
        SaveQueue();
    }

    // ── Internals ─────────────────────────────────────────

    private void TryStartNext()
    {
        DownloadItem? next;
        lock (_downloadsGate)
        {
            // The pick, the slot and the item's token source are taken under one lock, so two
            // callers never start the same still-Queued item.
            next = Downloads.FirstOrDefault(d => d.Status == DownloadStatus.Queued && !_activeTokens.ContainsKey(d.Id));
            if (next == null)
                return;

            // Non-blocking: with every slot taken the item stays Queued and is picked up when a
            // running download finishes.
            if (!_slotSemaphore.Wait(0))
                return;
            _activeTokens[next.Id] = new CancellationTokenSource();
        }

        // Fire-and-forget; the semaphore is released in RunDownloadAsync's
        // finally block once the download completes/errors/cancels.
        _ = RunDownloadAsync(next);
    }

    /// <summary>
    /// Runs one item to its end; success or error is read from item.Status after StartAsync
    /// returns, not from an exception.
    /// </summary>
    private async Task RunDownloadAsync(DownloadItem item)
    {
        var cts = _activeTokens[item.Id];

        // The progress callback passed here does nothing; the shared Throttle caps this download
        // together with all others.
        var downloader = new SegmentedDownloader(item, _ => { }, Throttle);
        _activeDownloaders[item.Id] = downloader;

        try
        {
            await downloader.StartAsync(cts.Token);
            if (item.Status == DownloadStatus.Completed)
            {
                // Resets the file's creation and write times to the moment the download finished.
                StampCompletionTime(item.FullPath);
                Logger.Info("Download", $"Tamamlandı: \"{item.FileName}\" ({item.TotalBytes:N0} bayt)");
                item.RetryAttempt = 0;
                item.LastErrorRetryable = true;
                item.SuggestedRetryDelaySeconds = 0;
                DownloadCompleted?.Invoke(item);
            }
            else if (item.Status == DownloadStatus.Error)
            {
                Logger.Error("Download", $"Hata: \"{item.FileName}\" ← {Logger.SanitizeUrl(item.Url)} — {item.ErrorMessage}");
            }
        }
        finally
        {
            // Active entries are removed and the slot released before retry handling, so the
            // TryStartNext call below can use the freed slot.
            _activeDownloaders.TryRemove(item.Id, out _);
            if (_activeTokens.TryRemove(item.Id, out var removed))
                removed.Dispose();
            _slotSemaphore.Release();

            // Only errors marked retryable are retried, three times at most: attempts 1 to 3, each
            // with a longer delay.
            if (item.Status == DownloadStatus.Error && item.LastErrorRetryable && item.RetryAttempt < 3)
            {
                item.RetryAttempt++;
                var retryDelay = ComputeRetryDelay(item.RetryAttempt, item.SuggestedRetryDelaySeconds);
                DateTime retryAt = DateTime.Now + retryDelay;
                // NextRetryAt is saved so a restart can resume the wait, and it doubles as the
                // check that the pending retry is still current.
                item.NextRetryAt = retryAt;
                SaveQueue();
                Logger.Warn("Download", $"\"{item.FileName}\": geçici hata için {item.RetryAttempt}/3. otomatik yeniden deneme {retryDelay.TotalSeconds:0} saniye sonra yapılacak.");
                _ = ScheduleAutoRetryAsync(item, retryDelay, retryAt);
            }
            else if (item.Status == DownloadStatus.Error && !item.LastErrorRetryable)
            {
                Logger.Info("Download", $"\"{item.FileName}\": hata kalıcı görünüyor; gereksiz otomatik retry yapılmayacak.");
            }

            TryStartNext();
        }
    }

    /// <summary>
    /// Failures here are only logged, so a file that was just completed is never reported as
    /// failed.
    /// </summary>
    private static void StampCompletionTime(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var when = DateTime.Now;
            File.SetCreationTime(path, when);
            File.SetLastWriteTime(path, when);
        }
        catch (Exception ex)
        {
            Logger.Warn("Download", $"Tamamlanma tarihi yazılamadı: {ex.Message}");
        }
    }


    /// <summary>
    /// Exponential backoff with up to 2 s of random jitter, never below a server-suggested delay,
    /// clamped to 2–300 s. Attempt 1 gives 4–6 s, attempt 2 gives 8.8–10.8 s, attempt 3 gives
    /// 19.36–21.36 s; a suggestion of 60 s raises any of them to 60 s.
    /// </summary>
    private static TimeSpan ComputeRetryDelay(int attempt, int suggestedSeconds)
    {
        double exponential = 4 * Math.Pow(2.2, Math.Max(0, attempt - 1));
        double jitter = Random.Shared.NextDouble() * 2.0;
        return TimeSpan.FromSeconds(Math.Clamp(Math.Max(exponential + jitter, suggestedSeconds), 2, 300));
    }

    private async Task ScheduleAutoRetryAsync(DownloadItem item, TimeSpan delay, DateTime expectedRetryAt)
    {
        try { await Task.Delay(delay); } catch (TaskCanceledException) { return; }
        // The retry is abandoned if the item left Error or its NextRetryAt changed, for example
        // after a manual Resume cleared it, so a stale timer never requeues.
        if (item.Status != DownloadStatus.Error || item.NextRetryAt != expectedRetryAt)
        {
            return;
        }
        Logger.Info("Download", $"\"{item.FileName}\": otomatik yeniden deneme başlıyor ({item.RetryAttempt}/3).");
        item.NextRetryAt = null;
        item.SuggestedRetryDelaySeconds = 0;
        item.Status = DownloadStatus.Queued;
        TryStartNext();
    }


    /// <summary>
    /// Subscribes once per item; every Status change rewrites the whole queue file.
    /// </summary>
    private void TrackForPersistence(DownloadItem item)
    {
        item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DownloadItem.Status))
                SaveQueue();
        };
    }

    /// <summary>
    /// Writes a snapshot of Downloads to a temporary file flushed to disk, then swaps it into
    /// place, keeping the previous file as .bak. Any failure is swallowed and the temporary file
    /// deleted, so an unsaved queue never throws to callers.
    /// </summary>
    private void SaveQueue()
    {
        // Snapshot + atomic write under a single lock: concurrent saves
        // must not interleave Move/Replace.
        lock (_queueSaveGate)
        {
            var path = QueueFilePath;
            var tmp = path + ".tmp";
            var bak = path + ".bak";
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                List<DownloadItem> snapshot;
                lock (_downloadsGate)
                    snapshot = Downloads.ToList();
                var json = JsonSerializer.SerializeToUtf8Bytes(snapshot);
                // WriteThrough plus Flush(true) puts the bytes on disk before the rename, so a
                // crash leaves either the old file or the full new one.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    fs.Write(json, 0, json.Length);
                    fs.Flush(flushToDisk: true);
                }
                if (File.Exists(path))
                {
                    try
                    {
                        if (File.Exists(bak)) File.Delete(bak);
                        // File.Replace swaps the files and keeps the old queue as the backup in
                        // one call.
                        File.Replace(tmp, path, bak, ignoreMetadataErrors: true);
                    }
                    catch (IOException)
                    {
                        // Fall back to copying destination→bak, then moving staging into place.
                        File.Copy(path, bak, overwrite: true);
                        File.Move(tmp, path, overwrite: true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        File.Copy(path, bak, overwrite: true);
                        File.Move(tmp, path, overwrite: true);
                    }
                }
                else
                {
                    File.Move(tmp, path, overwrite: true);
                }
            }
            catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
    }

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, so the caller can try the backup
    /// instead.
    /// </summary>
    internal static List<DownloadItem>? ReadQueueSnapshot(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<List<DownloadItem>>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>
    /// Rebuilds Downloads at startup without taking _downloadsGate, because it runs inside the
    /// constructor before the timer starts. Pending retries are re-armed only after the loop so
    /// they see the full list.
    /// </summary>
    private void RestoreQueue()
    {
        // Retries are scheduled only after Downloads is fully populated.
        var pendingRetries = new List<(DownloadItem Item, TimeSpan Delay, DateTime Expected)>();
        try
        {
            // The .bak copy is used when the main file is missing or cannot be parsed.
            var items = ReadQueueSnapshot(QueueFilePath) ?? ReadQueueSnapshot(QueueFilePath + ".bak");
            if (items is null)
            {
                return;
            }
            bool repairedCompletedItems = false;
            foreach (var item in items)
            {
                if (item.Status == DownloadStatus.Completed)
                {
                    // A completed item's byte count is set to its total so it shows as full; a
                    // total of 0 means unknown and is left alone.
                    if (item.TotalBytes > 0 && item.DownloadedBytes != item.TotalBytes)
                    {
                        item.DownloadedBytes = item.TotalBytes;
                        repairedCompletedItems = true;
                    }
                    item.SpeedBytesPerSecond = 0;
                    item.NextRetryAt = null;
                    item.RetryAttempt = 0;
                }
                if (item.Status is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.Verifying)
                {
                    item.NextRetryAt = null;
                    // Anything in flight when the app last stopped comes back Paused, so nothing
                    // starts on launch without the user.
                    item.Status = DownloadStatus.Paused;
                }
                else if (item.Status == DownloadStatus.Error && item.LastErrorRetryable && item.RetryAttempt is > 0 and <= 3)
                {
                    if (item.NextRetryAt is not null)
                    {
                        var delay = item.NextRetryAt.Value - DateTime.Now;
                        // An overdue retry is put 1 s from now instead of firing during startup,
                        // and the new time is stored so the stale-retry check matches.
                        if (delay < TimeSpan.FromSeconds(1)) { delay = TimeSpan.FromSeconds(1); item.NextRetryAt = DateTime.Now + delay; }
                        pendingRetries.Add((item, delay, item.NextRetryAt.Value));
                    }
                }
                // Items are tracked before they are added, so later Status changes are saved; the
                // repair fix below fires no Status change and needs its own save.
                TrackForPersistence(item);
                Downloads.Add(item);
            }
            if (repairedCompletedItems)
                SaveQueue();
        }
        catch { /* A corrupted queue file should not block launching. */ }
        finally
        {
            // A temporary file left by an interrupted save is removed.
            try { if (File.Exists(QueueFilePath + ".tmp")) File.Delete(QueueFilePath + ".tmp"); }
            catch { }
        }

        foreach (var r in pendingRetries)
            _ = ScheduleAutoRetryAsync(r.Item, r.Delay, r.Expected);
    }

    public void Dispose()
    {
        // Only the timer is disposed; running downloads and their token sources are not touched.
        _scheduleTimer.Dispose();
    }

    /// <summary>Extracts a reasonable file name from the URL (last path segment).</summary>
    public static string GuessFileName(string url)
    {
        try
        {
            var uri = new Uri(url);
            var name = Path.GetFileName(uri.LocalPath);
            return string.IsNullOrWhiteSpace(name) ? "indirilen_dosya" : Uri.UnescapeDataString(name);
        }
        catch
        {
            return "indirilen_dosya";
        }
    }

    /// <summary>
    /// Replaces characters the file system rejects (unsafe for Windows/paths).
    /// Also strips directory components if a full path slipped in.
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "indirilen_dosya";

        // Both slash kinds are treated as separators, so "../evil\\..name.txt" is cut to
        // "..name.txt" and the leading-dot trim below turns it into "name.txt".
        var name = fileName.Replace('/', '\\');
        var lastSep = name.LastIndexOf('\\');
        if (lastSep >= 0)
            name = name[(lastSep + 1)..];

        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '_');

        name = name.Trim().TrimStart('.');

        return string.IsNullOrWhiteSpace(name) ? "indirilen_dosya" : name;
    }
}
