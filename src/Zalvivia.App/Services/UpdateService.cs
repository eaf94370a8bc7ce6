/*
 * Checks a remote JSON manifest for a newer version, asks the user through a dialog, and hands
 * installation to a separate updater executable that is copied into the per-user updater folder
 * before launch. CheckAndOfferUpdateAsync first tries an incremental manifest for the new version.
 * Only an HTTP failure while fetching that manifest falls back to the full installer, which must
 * pass length, SHA-256 and executable-header checks before it is renamed into place. The updater
 * writes a JSON result file, which ShowPreviousUpdateResultIfNeeded reads and deletes on the next
 * start. A static semaphore keeps update checks from overlapping.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Zalvivia.App.Views;
using Zalvivia.Core.Services;

namespace Zalvivia.App.Services;

public static class UpdateService
{
    private const string ManifestUrl = "https://updates.example/update.json";
    /// <summary>
    /// One client is shared by every check, so its default headers carry over between calls; the
    /// 25-second timeout applies to requests made through it.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };

    /// <summary>
    /// Initial and maximum count of one: at most one check runs at a time, and
    /// CheckAndOfferUpdateAsync turns a second caller away instead of queuing it.
    /// </summary>
    private static readonly SemaphoreSlim CheckGate = new(1, 1);

    /// <summary>
    /// Shape of the main manifest. Url must pass the scheme and host check, and Sha256 must
    /// normalize to 64 hex digits before anything is downloaded.
    /// </summary>
    private sealed class UpdateManifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string? Notes { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Report written by the updater helper to UpdaterResultPath; CompletedUtc is deserialized but
    /// not read here.
    /// </summary>
    private sealed class UpdaterResult
    {
        public bool Success { get; set; }
        public string TargetVersion { get; set; } = "";
        public string? Error { get; set; }
        public string? InstallerLog { get; set; }
        public DateTime CompletedUtc { get; set; }
    }

    /// <summary>
    /// Per-user roaming AppData folder holding downloaded installers, updater copies, logs,
    /// incremental manifests, staging folders and the result file.
    /// </summary>
    private static string UpdaterDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalvivia", "Updater");

    private static string UpdaterResultPath =>
        Path.Combine(UpdaterDirectory, "last-result.json");

    public static void ShowPreviousUpdateResultIfNeeded(Window owner, string currentVersion)
    {
        try
        {
            if (!File.Exists(UpdaterResultPath)) return;
            var raw = File.ReadAllText(UpdaterResultPath);
            var result = JsonSerializer.Deserialize<UpdaterResult>(raw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Deleted as soon as it parses and before any check, so a report is shown only once. A
            // file that fails to parse throws first, is not deleted, and is read again on the next
            // start.
            TryDelete(UpdaterResultPath);
            if (result is null) return;

            // Installed 2.0.4 with target 2.0.4 only logs. A successful report whose target is
            // newer than the installed version, or whose version text does not parse, matches
            // neither branch and ends with no message.
            if (result.Success &&
                Version.TryParse(currentVersion, out var current) &&
                Version.TryParse(result.TargetVersion, out var target) &&
                current >= target)
            {
                Logger.Info("AppUpdate", $"Harici updater başarısı doğrulandı. Kurulu={currentVersion}, hedef={result.TargetVersion}");
                return;
            }

            if (!result.Success)
            {
                // The installer log is appended after a blank line only when it has visible text;
                // a null Error falls back to a generic message.
                var details = string.IsNullOrWhiteSpace(result.InstallerLog)
                    ? ""
                    : "\n\nKurulum günlüğü:\n" + result.InstallerLog;
                MessageBox.Show(owner, (result.Error ?? "Güncelleme tamamlanamadı.") + details,
                    "Zalvivia Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Any failure reading, parsing or showing the report is only logged, so it cannot stop
            // the caller.
            Logger.Warn("AppUpdate", "Önceki updater sonucu okunamadı: " + ex.Message);
        }
    }

    public static async Task<bool> CheckAndOfferUpdateAsync(
        Window owner,
        string currentVersion,
        CancellationToken token = default,
        bool showManualStatus = false)
    {
        // A zero timeout returns at once when another check holds the gate. This return sits
        // before the try, so the finally never releases a gate this call did not acquire.
        if (!await CheckGate.WaitAsync(0, token))
        {
            if (showManualStatus)
                MessageBox.Show(owner, "Güncelleme kontrolü zaten devam ediyor.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        UpdateProgressWindow? progressWindow = null;
        try
        {
            // Cleared first because the client is shared; otherwise each call would add another
            // product token.
            Http.DefaultRequestHeaders.UserAgent.Clear();
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("Zalvivia/" + currentVersion);

            // The timestamp query changes every second, so URL-keyed caches are unlikely to serve
            // an older manifest.
            var manifestRaw = await Http.GetStringAsync(
                $"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                token);

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestRaw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A null manifest, an unparsable server version and an unparsable installed version
            // are all treated as unreadable; the message appears only for manual checks.
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest) ||
                !Version.TryParse(currentVersion, out var current))
            {
                if (showManualStatus)
                    MessageBox.Show(owner, "Güncelleme bilgisi okunamadı.", "Zalvivia Güncellemesi",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Equal versions count as current. Version compares component by component, so 2.0.10
            // is newer than 2.0.9.
            if (latest <= current)
            {
                if (showManualStatus)
                    MessageBox.Show(owner, $"Zalvivia güncel.\n\nKurulu sürüm: {current}\nSunucudaki sürüm: {latest}",
                        "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The installer URL must be absolute, HTTPS and on the manifest's host (compared
            // ignoring case). Unlike the earlier checks, this error shows even for automatic
            // checks.
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var installerUri) ||
                installerUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(installerUri.Host, "updates.example", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(owner, "Güncelleme adresi güvenlik kontrolünden geçmedi.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Spaces are removed and letters uppercased, so "ab 12…" becomes "AB12…". The result
            // must be exactly 64 hex digits, the hex length of a SHA-256 hash. This is checked
            // even when the incremental path will be used.
            var expectedSha = (manifest.Sha256 ?? "").Replace(" ", "").Trim().ToUpperInvariant();
            if (expectedSha.Length != 64 || expectedSha.Any(c => !Uri.IsHexDigit(c)))
            {
                MessageBox.Show(owner, "Güncelleme doğrulama bilgisi geçersiz.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var notes = string.IsNullOrWhiteSpace(manifest.Notes)
                ? "Bu sürüm için ayrıntılı not paylaşılmadı."
                : manifest.Notes!.Trim();

            var confirm = new UpdateAvailableWindow(currentVersion, latest.ToString(), notes)
            {
                Owner = owner
            };
            // ShowDialog returning false or null ends the check without downloading anything.
            if (confirm.ShowDialog() != true) return false;

            Directory.CreateDirectory(UpdaterDirectory);
            // Names carry the version so different targets do not collide. Bytes land in the
            // .download file and are renamed only after every check passes.
            var installerFile = Path.Combine(UpdaterDirectory, $"ZalviviaSetup-{latest}.exe");
            var partialFile = installerFile + ".download";
            var updaterLog = Path.Combine(UpdaterDirectory, $"install-{latest}.log");
            var updaterSource = Path.Combine(AppContext.BaseDirectory, "Zalvivia.Updater.exe");
            // The helper runs from this copy, so the running updater is not the file inside the
            // install folder it updates.
            var updaterCopy = Path.Combine(UpdaterDirectory, $"Zalvivia.Updater-{latest}.exe");
            if (!File.Exists(updaterSource))
            {
                MessageBox.Show(owner, "Zalvivia güncelleme yardımcısı bulunamadı. En güncel ZalviviaSetup.exe ile kurulumu onar.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var incrementalManifest = Path.Combine(UpdaterDirectory, $"update-manifest-{latest}.json");
            
            // Only HttpRequestException, such as a non-success status for the incremental
            // manifest, falls back to the full installer. File-copy and process-start errors go to
            // the outer handlers and end the check.
            try
            {
                var manifestUrl = new Uri($"https://updates.example/updates/{latest}/update-manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                var manifestContent = await Http.GetStringAsync(manifestUrl, token);
                // Written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(incrementalManifest, manifestContent, new UTF8Encoding(false), token);

                CopyUpdater(updaterSource, updaterCopy);
                // The old log and result are cleared before launch, so a result read on the next
                // start belongs to this run.
                TryDelete(updaterLog);
                TryDelete(UpdaterResultPath);

                // MainModule can be null; then Zalvivia.exe in the base directory is assumed. Its
                // folder becomes the install root.
                var exe = Process.GetCurrentProcess().MainModule?.FileName
                          ?? Path.Combine(AppContext.BaseDirectory, "Zalvivia.exe");
                var processDir = Path.GetDirectoryName(exe);

                // Each target version gets its own staging and transaction folders under the
                // updater folder. Every path goes through Quote, so paths containing spaces stay
                // single arguments.
                var args =  $"--parent {Environment.ProcessId} " +
                            $"--manifest {Quote(incrementalManifest)} " +
                            $"--install-root {Quote(processDir)} " +
                            $"--staging-root {Quote(Path.Combine(UpdaterDirectory, $"staging-{latest}"))} " +
                            $"--transaction-root {Quote(Path.Combine(UpdaterDirectory, $"transaction-{latest}"))} " +
                            $"--target {Quote(exe)} --from-version {Quote(currentVersion)} " +
                            $"--version {Quote(latest.ToString())} --log {Quote(updaterLog)} " +
                            $"--result {Quote(UpdaterResultPath)}";
                var updaterStartInfo = new ProcessStartInfo
                {
                    FileName = updaterCopy,
                    Arguments = args,
                    UseShellExecute = true,
                    WorkingDirectory = UpdaterDirectory
                };
                var updaterProcess = Process.Start(updaterStartInfo);
                if (updaterProcess is null)
                    throw new InvalidOperationException("Incremental updater başlatılamadı.");

                Logger.Info("AppUpdate", $"Incremental updater devraldı. PID={updaterProcess.Id}, hedef={latest}, manifest={manifestUrl.GetLeftPart(UriPartial.Path)}");
                // True means the helper has been started; this method does not close the app
                // itself.
                return true;
            }
            catch (HttpRequestException ex)
            {
                Logger.Warn("AppUpdate", $"fallback_reason=IncrementalManifestUnavailable detail={ex.GetType().Name}; legacy full installer kullanılacak.");
                // The downloaded manifest file is removed so no stale copy stays behind after
                // falling back.
                TryDelete(incrementalManifest);
            }

            progressWindow = new UpdateProgressWindow(latest.ToString())
            {
                Owner = owner
            };
            // Only the full-installer path shows a progress window; the incremental path hands off
            // without one.
            progressWindow.SetIndeterminate("Güncelleme hazırlanıyor", "İndirme başlatılıyor...");
            progressWindow.Show();
            progressWindow.Activate();

            // Clears any partial file left by an earlier attempt.
            TryDelete(partialFile);

            long downloaded = 0;
            long total = 0;
            var lastProgress = DateTime.MinValue;

            // Reading only the headers first lets the body stream to disk in 128 KiB chunks
            // instead of being buffered in memory.
            using (var response = await Http.GetAsync(
                       installerUri,
                       HttpCompletionOption.ResponseHeadersRead,
                       token))
            {
                response.EnsureSuccessStatusCode();

                // A missing Content-Length gives 0, meaning unknown. Progress is then shown
                // without a total, and the length check below is skipped.
                total = response.Content.Headers.ContentLength ?? 0;

                await using (var input = await response.Content.ReadAsStreamAsync(token))
                await using (var output = new FileStream(
                                 partialFile, FileMode.Create, FileAccess.Write, FileShare.None,
                                 bufferSize: 128 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                        if (read == 0) break;

                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        downloaded += read;

                        // The window updates at most once every 120 ms. Because lastProgress
                        // starts at MinValue, the first chunk always reports.
                        if ((DateTime.UtcNow - lastProgress).TotalMilliseconds >= 120)
                        {
                            progressWindow.SetProgress(
                                "Yeni sürüm indiriliyor",
                                "Zalvivia güvenli şekilde indiriliyor...",
                                downloaded,
                                total > 0 ? total : null);
                            lastProgress = DateTime.UtcNow;
                        }
                    }
                }
            }

            // If the header promised 50,000,000 bytes but the stream ended at 49,000,000, the file
            // is discarded.
            if (total > 0 && downloaded != total)
            {
                TryDelete(partialFile);
                progressWindow.Close();
                MessageBox.Show(owner, $"Güncelleme dosyası eksik indi.\n\nBeklenen: {total:N0} bayt\nİndirilen: {downloaded:N0} bayt",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // The hash is computed over the finished file on disk, not during the download.
            progressWindow.SetCompleted("Dosya doğrulanıyor", "SHA-256 güvenlik doğrulaması yapılıyor...");
            string actual;
            await using (var verifyStream = new FileStream(
                             partialFile, FileMode.Open, FileAccess.Read,
                             FileShare.Read, bufferSize: 128 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var hash = await SHA256.HashDataAsync(verifyStream, token);
                // Convert.ToHexString yields uppercase hex, matching the normalized expected
                // value; the comparison also ignores case.
                actual = Convert.ToHexString(hash);
            }

            if (!string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(partialFile);
                progressWindow.Close();
                MessageBox.Show(owner, "Güncelleme dosyasının SHA-256 doğrulaması başarısız oldu.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // The header check runs only after the hash has matched.
            if (!LooksLikeWindowsExecutable(partialFile))
            {
                TryDelete(partialFile);
                progressWindow.Close();
                MessageBox.Show(owner, "İndirilen güncelleme geçerli bir Windows kurulum dosyası değil.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // The move overwrites any installer already saved for the same version.
            File.Move(partialFile, installerFile, true);
            TryDelete(updaterLog);
            TryDelete(UpdaterResultPath);
            // The updater is copied again here, because the fallback path starts when the
            // incremental branch failed before its own copy.
            CopyUpdater(updaterSource, updaterCopy);

            var currentExe = Process.GetCurrentProcess().MainModule?.FileName
                             ?? Path.Combine(AppContext.BaseDirectory, "Zalvivia.exe");
            // The full-installer handoff passes --setup instead of the manifest and the install,
            // staging and transaction folders.
            var updaterArgs =
                $"--parent {Environment.ProcessId} " +
                $"--setup {Quote(installerFile)} " +
                $"--target {Quote(currentExe)} " +
                $"--version {Quote(latest.ToString())} " +
                $"--log {Quote(updaterLog)} " +
                $"--result {Quote(UpdaterResultPath)}";

            progressWindow.SetCompleted("Kuruluma geçiliyor", "Zalvivia kapanacak. Ayrı güncelleme yardımcısı kurulumu tamamlayıp Zalvivia’yı yeniden açacak...");
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterCopy,
                Arguments = updaterArgs,
                UseShellExecute = true,
                WorkingDirectory = UpdaterDirectory
            };
            var process = Process.Start(startInfo);
            if (process is null)
            {
                progressWindow.Close();
                MessageBox.Show(owner, "Zalvivia güncelleme yardımcısı başlatılamadı.",
                    "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            Logger.Info("AppUpdate", $"Harici updater devraldı. PID={process.Id}, hedef={latest}");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including an HttpClient timeout (which surfaces as
            // TaskCanceledException), closes the window and ends silently.
            try { progressWindow?.Close(); } catch { }
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown to the user with the exception message, even
            // for automatic checks.
            Logger.Warn("AppUpdate", "Güncelleme başarısız: " + ex.Message);
            try { progressWindow?.Close(); } catch { }
            MessageBox.Show(owner, "Güncelleme işlemi tamamlanamadı.\n\n" + ex.Message,
                "Zalvivia Güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Reached only on paths that acquired the gate, so the count returns to one.
            CheckGate.Release();
        }
    }


    /// <summary>
    /// A file counts as an installer only if it is at least 1 MiB (1,048,576 bytes) and starts with
    /// the "MZ" DOS/PE signature. Any I/O error counts as not executable.
    /// </summary>
    private static bool LooksLikeWindowsExecutable(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < 1024 * 1024) return false;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The && short-circuits, so the second byte is read only when the first is 'M'.
            return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the helper under its versioned name, with the files beside it that the
    /// framework-dependent helper needs to start and to load the update engine.
    /// </summary>
    private static void CopyUpdater(string source, string copy)
    {
        File.Copy(source, copy, true);
        foreach (var name in new[] { "Zalvivia.Updater.dll", "Zalvivia.Updater.runtimeconfig.json", "Zalvivia.Updater.deps.json", "Zalvivia.UpdateEngine.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(UpdaterDirectory, name), true);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes, so a"b becomes
    /// "a\"b"; backslashes are left unchanged.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Best effort: a missing file and any delete error are both ignored, so callers can pass paths
    /// that may not exist or may be locked.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
