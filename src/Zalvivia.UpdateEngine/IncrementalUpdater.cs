/*
 * Downloads the planned files into a staging folder, then swaps them into the install folder under
 * a journal so a failure can be undone. DownloadAsync verifies each file under a ".partial" name
 * and only then renames it to the staging path ApplyAsync reads, so downloading must finish first.
 * ApplyAsync backs up and journals each path before changing it, re-verifies the result and marks
 * the journal committed. RecoverAsync rolls back a journal an interrupted run left uncommitted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvivia.UpdateEngine;

public sealed record UpdateProgress(string State, int Percent, int Files, long Bytes);
/// <summary>
/// Success carries RolledBack false and no Error; a failure in ApplyAsync carries RolledBack true
/// and the exception message.
/// </summary>
public sealed record ApplyResult(bool Success, bool RolledBack, string? Error);
public sealed class IncrementalUpdater
{
    private readonly HttpClient http;
    private readonly IAuthenticodeVerifier? authenticode;
    public IncrementalUpdater(HttpClient http, IAuthenticodeVerifier? authenticodeVerifier = null)
    { this.http = http; authenticode = authenticodeVerifier; }
    /// <summary>
    /// Tries per file, not retries: with 3, a file is fetched up to three times with 100 ms and 200
    /// ms pauses between.
    /// </summary>
    public int MaximumAttempts { get; init; } = 3;

    public async Task DownloadAsync(UpdateManifest manifest, UpdatePlan plan, string stagingRoot, IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        SafePath.EnsureOwnedDirectory(stagingRoot);
        long received = 0;
        for (var index = 0; index < plan.Downloads.Count; index++)
        {
            var item = plan.Downloads[index];
            // The ".partial" suffix keeps an incomplete or unverified download off the name
            // ApplyAsync reads.
            var staged = SafePath.Resolve(stagingRoot, item.RelativePath + ".partial");
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            // A per-file URL wins; otherwise the slash-converted relative path is resolved against
            // PayloadBaseUrl, which by Uri rules replaces the base's last segment unless it ends
            // in a slash.
            var url = item.File.Url ??
                      new Uri(new Uri(manifest.PayloadBaseUrl ?? throw new InvalidDataException("Missing payload base URL.")), item.RelativePath.Replace('\\', '/')).ToString();
            Exception? last = null;
            for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
            {
                try
                {
                    // A leftover from an earlier try must go because FileMode.CreateNew throws
                    // IOException when the file exists.
                    if (File.Exists(staged)) File.Delete(staged);
                    using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                    // Only 200 is accepted; any other code, including 206, becomes an
                    // HttpRequestException and so is retried.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new HttpRequestException($"Payload unavailable ({(int)response.StatusCode}).");
                    var currentReceived = 0L;
                    await using (var input = await response.Content.ReadAsStreamAsync(token))
                    await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        1 << 17, FileOptions.Asynchronous | FileOptions.WriteThrough))
                    {
                        var buffer = new byte[1 << 17];
                        var lastReport = Environment.TickCount64;
                        while (true)
                        {
                            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                            if (read == 0) break;
                            await output.WriteAsync(buffer.AsMemory(0, read), token);
                            currentReceived += read;
                            var now = Environment.TickCount64;
                            if (now - lastReport >= 120)
                            {
                                // Example: DownloadBytes 1000, 400 from earlier files and 300 of
                                // this one give 700 bytes and 70%; Math.Min caps bytes at the plan
                                // total.
                                var bytes = Math.Min(plan.DownloadBytes, received + currentReceived);
                                var percent = plan.DownloadBytes <= 0 ? 100 : (int)Math.Clamp(100 * bytes / plan.DownloadBytes, 0, 100);
                                progress?.Report(new UpdateProgress("download", percent, index, bytes));
                                lastReport = now;
                            }
                        }
                        await output.FlushAsync(token);
                        // Disk commits are posted synchronously with FILE_FLAG_WRITE_THROUGH.
                        output.Flush(true);
                    }
                    // A declared length must equal what reached disk; with no header only the
                    // manifest size check below applies.
                    if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength != new FileInfo(staged).Length)
                        throw new InvalidDataException("HTTP Content-Length mismatch.");
                    var actualHash = await Hashing.Sha256Async(staged, token);
                    var downloadedSize = new FileInfo(staged).Length;
                    // Size and hash must both match the manifest entry; a mismatch throws
                    // InvalidDataException, which is retried like a network error.
                    if (downloadedSize != item.File.Size ||
                        !actualHash.Equals(item.File.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Payload verification failed: " + item.RelativePath);
                    last = null;
                    break;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException && attempt < MaximumAttempts)
                {
                    last = ex;
                    if (File.Exists(staged)) File.Delete(staged);
                    // The pause is 100 ms times the try number, and the wait itself honors
                    // cancellation.
                    await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt), token);
                }
                catch
                {
                    // The partial file is removed before rethrowing so staging keeps no
                    // half-written payload.
                    if (File.Exists(staged)) File.Delete(staged);
                    throw;
                }
            }
            if (last is not null)
            {
                if (File.Exists(staged)) File.Delete(staged);
                throw last;
            }
            var actualSize = new FileInfo(staged).Length;
            // Roles match case-insensitively; binaries are checked while still under the partial
            // name, so a failing file never gets its final name.
            if (item.File.Role.Equals("binary", StringComparison.OrdinalIgnoreCase) ||
                item.File.Role.Equals("critical-binary", StringComparison.OrdinalIgnoreCase))
                await CriticalFileVerifier.VerifyAsync(staged, item.File, authenticode, token);
            var final = staged[..^".partial".Length];
            File.Move(staged, final, true);
            received += actualSize;
            // After each file the report counts it as done, so Files is index + 1.
            progress?.Report(new UpdateProgress("download", plan.DownloadBytes <= 0 ? 100 : (int)Math.Clamp(100 * received / plan.DownloadBytes, 0, 100), index + 1, received));
        }
    }

    /// <summary>
    /// HadOriginal tells rollback whether a backup exists to restore or the path was new and only
    /// needs deleting.
    /// </summary>
    public sealed record JournalEntry(string Path, bool HadOriginal, PlanAction Action);
    public sealed record JournalDocument(bool Committed, List<JournalEntry> Entries);
    /// <summary>
    /// When failBefore returns true for an item, an IOException is thrown before that item is
    /// touched; it and every other exception end in rollback and a failed ApplyResult, not a throw.
    /// </summary>
    public static async Task<ApplyResult> ApplyAsync(UpdatePlan plan, string installRoot, string stagingRoot,
        string transactionRoot, Func<PlanItem, bool>? failBefore = null, IAuthenticodeVerifier? authenticodeVerifier = null,
        CancellationToken token = default)
    {
        var backup = Path.Combine(transactionRoot, "backup");
        var journalPath = Path.Combine(transactionRoot, "journal.json");
        SafePath.EnsureOwnedDirectory(transactionRoot); SafePath.EnsureOwnedDirectory(backup);
        var journal = new List<JournalEntry>();
        try
        {
            // None and DeferredSelfUpdate items are neither backed up nor journaled here.
            foreach (var item in plan.Items.Where(x => x.Action != PlanAction.None && x.Action != PlanAction.DeferredSelfUpdate))
            {
                token.ThrowIfCancellationRequested();
                if (failBefore?.Invoke(item) == true) throw new IOException("Injected apply failure.");
                var target = SafePath.Resolve(installRoot, item.RelativePath);
                var saved = SafePath.Resolve(backup, item.RelativePath);
                var hadOriginal = File.Exists(target);
                if (hadOriginal)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    // The copy is reopened and flushed to disk so the backup is durable before the
                    // journal records it.
                    File.Copy(target, saved, true);
                    await using var copied = new FileStream(saved, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1 << 12, FileOptions.WriteThrough);
                    copied.Flush(true);
                }
                // Journaling after the backup and before the change means each changed path is
                // listed with its original saved; a crash before the move just restores the
                // untouched original.
                journal.Add(new JournalEntry(item.RelativePath, hadOriginal, item.Action));
                await WriteJournalAsync(journalPath, journal, false, token);
                // Add and Replace move the staged file in; Remove deletes only when the file is
                // there; any other action changes nothing but the backup.
                if (item.Action is PlanAction.Add or PlanAction.Replace)
                {
                    var source = SafePath.Resolve(stagingRoot, item.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await MoveWithBoundedRetryAsync(source, target, token);
                }
                else if (item.Action == PlanAction.Remove && File.Exists(target))
                    await DeleteWithBoundedRetryAsync(target, token);
            }

            // Each added or replaced file is rehashed at its FullPath after all moves and binaries
            // are verified again in place; any failure rolls back everything.
            foreach (var item in plan.Items.Where(x => x.Action is PlanAction.Add or PlanAction.Replace))
            {
                if (!File.Exists(item.FullPath) || !string.Equals(await Hashing.Sha256Async(item.FullPath, token), item.File.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Post-apply verification failed.");
                if (item.File.Role.Equals("binary", StringComparison.OrdinalIgnoreCase) ||
                    item.File.Role.Equals("critical-binary", StringComparison.OrdinalIgnoreCase))
                    await CriticalFileVerifier.VerifyAsync(item.FullPath, item.File, authenticodeVerifier, token);
            }
            // Committed is written before the backup is deleted, so a crash after this leaves a
            // journal RecoverAsync ignores. A backup that cannot be fully deleted stays behind and
            // does not undo the committed update.
            await WriteJournalAsync(journalPath, journal, true, token);
            try { Directory.Delete(backup, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return new ApplyResult(true, false, null);
        }
        catch (Exception ex)
        {
            // Once rolled back, the journal is deleted, so a later RecoverAsync on this folder
            // does not undo it again and delete the restored files.
            await RollbackAsync(journal, installRoot, backup);
            File.Delete(journalPath);
            return new ApplyResult(false, true, ex.Message);
        }
    }

    /// <summary>
    /// Returns false with no journal, a null document or a committed one; otherwise undoes the
    /// entries, deletes the journal so it is not replayed, and returns true. Malformed JSON throws
    /// JsonException.
    /// </summary>
    public static async Task<bool> RecoverAsync(string installRoot, string transactionRoot)
    {
        var journalPath = Path.Combine(transactionRoot, "journal.json");
        if (!File.Exists(journalPath)) return false;
        var document = JsonSerializer.Deserialize<JournalDocument>(await File.ReadAllTextAsync(journalPath));
        if (document is null || document.Committed) return false;
        await RollbackAsync(document.Entries, installRoot, Path.Combine(transactionRoot, "backup"));
        File.Delete(journalPath);
        return true;
    }

    private static async Task RollbackAsync(IEnumerable<JournalEntry> entries, string root, string backup)
    {
        // Entries are undone newest first: each target is deleted, then its backup moved back only
        // when one existed, so a new path stays deleted.
        foreach (var item in entries.Reverse())
        {
            var target = SafePath.Resolve(root, item.Path);
            var saved = SafePath.Resolve(backup, item.Path);
            if (File.Exists(target)) File.Delete(target);
            if (item.HadOriginal && File.Exists(saved))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(saved, target, true);
            }
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Up to six tries; an IOException waits 200, 400, 600, 800, then 1000 ms, and the sixth
    /// failure or a non-IO exception propagates.
    /// </summary>
    private static async Task MoveWithBoundedRetryAsync(string source, string target, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(source, target, true); return; }
            catch (IOException) when (attempt < 6) { await Task.Delay(200 * attempt, token); }
        }
    }

    /// <summary>
    /// Same six-try IOException backoff as the move above.
    /// </summary>
    private static async Task DeleteWithBoundedRetryAsync(string path, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { File.Delete(path); return; }
            catch (IOException) when (attempt < 6) { await Task.Delay(200 * attempt, token); }
        }
    }

    private static async Task WriteJournalAsync(string path, List<JournalEntry> entries, bool committed, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The document goes to a ".new" file, is flushed to disk, then moved over the journal, so
        // a reader finds either the previous or the new complete document.
        var temp = path + ".new";
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 12,
            FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, new JournalDocument(committed, entries), cancellationToken: token);
            await stream.FlushAsync(token);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
