/*
 * Runs the external yt-dlp downloader for one YoutubeDownloadItem, and offers static helpers that
 * run it for a version check, a self-update, a title lookup, playlist expansion and a format list.
 * StartAsync builds the arguments, starts the process and feeds each output line to HandleLine,
 * which writes progress into the shared item and reports it through the callback. A non-zero exit
 * ends with a subtitle note, a delayed retry with a higher attempt number, or an error. A clean
 * exit locates the file, converts normal video to H.264/AAC MP4 when needed, verifies it with
 * ffprobe and may fetch subtitles; tracked paths let a cancel remove partial files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Zalvivia.Core;
using Zalvivia.Core.Models;

namespace Zalvivia.Core.Services;

/// <summary>
/// yt-dlp üzerinden YouTube video ve ses önbelleği indirmeyi yöneten servis.
/// </summary>
public class YoutubeDownloadService
{
    /// <summary>
    /// The one item this instance drives; every method writes status, progress and messages
    /// straight into it and hands the same object to the callback, so the callback always sees
    /// live, mutable state rather than a snapshot.
    /// </summary>
    private readonly YoutubeDownloadItem _item;
    /// <summary>
    /// Called after each state change, including from the output reader callbacks through
    /// HandleLine, so it can run on threads other than the caller's.
    /// </summary>
    private readonly Action<YoutubeDownloadItem> _onProgress;
    private Process? _process;
    /// <summary>
    /// Number of retries made so far by StartAsync, 0 on the first run. BuildArguments uses it to
    /// pick the player client, and the retry policy receives it as attempt + 1.
    /// </summary>
    private int _processAttempt;
    /// <summary>
    /// Time the current yt-dlp process was started; ResolveFinalFileFromDisk ignores files written
    /// more than 3 seconds before it, so leftovers from earlier runs are not taken as this run's
    /// result.
    /// </summary>
    private DateTime _attemptStartedUtc;
    /// <summary>
    /// Shared by FormatStringFor, ParseFormatOptionId and IsNormalVideoDownload; the last compares
    /// a custom selector to it by exact string, so only this exact text makes a custom selection
    /// count as an MP3 download.
    /// </summary>
    private const string AudioOnlySelector = "bestaudio/best";

    /// <summary>
    /// Absolute paths seen in the downloader output, used as a case-insensitive set whose byte
    /// values are ignored. HandleLine can run from both stream callbacks at once, which this
    /// concurrent dictionary tolerates; CleanupPartialFiles reads it after a cancel.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenDestinationPaths =
        new(StringComparer.OrdinalIgnoreCase);

    public YoutubeDownloadService(YoutubeDownloadItem item, Action<YoutubeDownloadItem> onProgress)
    {
        _item = item;
        _onProgress = onProgress;
    }

    /// <summary>
    /// Tries the tool repair only when yt-dlp is missing, then judges availability by actually
    /// running it with --version; the repair result itself is not used. A failed start, a non-zero
    /// exit or any exception yields (false, null, guidance).
    /// </summary>
    public static async Task<(bool IsAvailable, string? Version, string Guidance)> CheckAvailabilityAsync()
    {
        // Kurulum sırasında video araçları internet yokken indirilemediyse, hazır değilse şimdi
        // bir kez toparlamayı dene (uygulama yolunda olduğumuz için burada ağ erişimi var).
        if (!ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.YtDlpPath))
        {
            try
            {
                // The repair gets its own 5-minute timeout and no caller token, so this check
                // cannot be canceled from outside while the repair runs.
                using var repairCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                await ExternalToolLocator.TryRepairBundledToolsAsync(repairCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Araç toparlama zaman aşımına uğradı; null sonucu aşağıdaki normal rehberlik
                // mesajına düştüğü için ayrı bir davranışa gerek yok.
            }
        }

        // The guidance text is chosen before the probe and returned in every outcome, including
        // success; which text is used depends only on whether the tools ship with the application.
        var guidance = ExternalToolLocator.IsFullyBundled
            ? "yt-dlp bulundu ama çalıştırılamadı — kurulumu onarmak için Zalvivia'yı yeniden kurmayı deneyin."
            : "yt-dlp bulunamadı. Bu normalde kurulum sırasında otomatik iner; muhtemelen kurulum sırasında internet yoktu. " +
              "Çözüm için ya Zalvivia'yı internet varken yeniden kurun, ya da elle: 'winget install yt-dlp' ve 'winget install ffmpeg' çalıştırıp uygulamayı yeniden başlatın.";

        try
        {
            // --ignore-config keeps any yt-dlp configuration file from adding options, so stdout
            // holds just the version string.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = ExternalToolLocator.YtDlpPath,
                Arguments = "--ignore-config --version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (proc == null)
                return (false, null, guidance);

            // The trimmed output becomes the version, but it is returned only when the exit code
            // is 0.
            var version = (await proc.StandardOutput.ReadToEndAsync()).Trim();
            await proc.WaitForExitAsync();

            return proc.ExitCode == 0
                ? (true, version, guidance)
                : (false, null, guidance);
        }
        catch
        {
            return (false, null, guidance);
        }
    }

    /// <summary>
    /// yt-dlp'yi kendi nightly kanalına günceller. YouTube sık sık değiştiği için eski bir
    /// sürüm zamanla video çözümlemeyi bozar; bu, paket yöneticisine bakmadan düzeltmenin
    /// resmi yolu.
    /// </summary>
    public static async Task<(bool Success, string Message)> TryUpdateAsync(CancellationToken token = default)
    {
        // Runs the updater with --update-to nightly and turns its text into a user message; the
        // exit code alone decides failure, and the wording of the output only picks which success
        // message is shown.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ExternalToolLocator.YtDlpPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("--ignore-config");
            psi.ArgumentList.Add("--update-to");
            psi.ArgumentList.Add("nightly");

            using var proc = Process.Start(psi);
            if (proc == null)
                return (false, "yt-dlp süreci başlatılamadı.");

            var stdout = await proc.StandardOutput.ReadToEndAsync(token);
            var stderr = await proc.StandardError.ReadToEndAsync(token);
            await proc.WaitForExitAsync(token);

            // Both streams are merged so whatever the updater printed on either one is considered;
            // on failure the merged text is shown, or a fixed message when it is empty.
            var output = (stdout + "\n" + stderr).Trim();

            if (proc.ExitCode != 0)
                return (false, string.IsNullOrWhiteSpace(output) ? "Güncelleme başarısız oldu (bilinmeyen hata)." : output);

            // Checked in order: 'up to date' first, then 'Updated' or 'Upgraded'; any other
            // zero-exit output is returned as it is, or a generic completion text when empty.
            if (output.Contains("up to date", StringComparison.OrdinalIgnoreCase))
                return (true, "yt-dlp zaten en güncel sürümde.");
            if (output.Contains("Updated", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("Upgraded", StringComparison.OrdinalIgnoreCase))
                return (true, "yt-dlp başarıyla güncellendi!\n\n" + output);

            return (true, output.Length > 0 ? output : "Güncelleme tamamlandı.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception from Process.Start means the executable could not be launched,
            // typically because the file is absent, so a reinstall hint is returned instead of the
            // raw exception text.
            return (false, "yt-dlp bulunamadı (kurulum eksik kalmış olabilir — Zalvivia'yı internet varken yeniden kurmayı deneyin).");
        }
        catch (Exception ex)
        {
            return (false, "Güncelleme sırasında hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Video adresinin başlığını indirme yapmadan okur. Hata veya boş çıktıda istisna
    /// fırlatmadan null döner.
    /// </summary>
    public static async Task<string?> TryGetTitleAsync(string url, CancellationToken token)
    {
        // Asks yt-dlp to print only the title without downloading, with the same Deno PATH and
        // proxy setup as a real download; the exit code is not checked, only whether any non-blank
        // line came out.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ExternalToolLocator.YtDlpPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            ExposeDenoToYtDlp(psi);
            psi.ArgumentList.Add("--ignore-config");
            psi.ArgumentList.Add("--no-warnings");
            psi.ArgumentList.Add("--skip-download");
            psi.ArgumentList.Add("--print");
            psi.ArgumentList.Add("title");
            AddProxyArgs(psi.ArgumentList);
            psi.ArgumentList.Add(url);

            using var proc = Process.Start(psi);
            if (proc == null)
                return null;

            var output = await proc.StandardOutput.ReadToEndAsync(token);
            await proc.WaitForExitAsync(token);

            // Stdout is split on '\n' only, so Trim also strips a trailing '\r' from Windows line
            // endings; e.g. "My video\r\n" yields "My video". Only the first line is used.
            var title = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();
            return string.IsNullOrWhiteSpace(title) ? null : title;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Liste adresindeki videoları indirmeden (--flat-playlist) adres/başlık çiftleri olarak döndürür.
    /// Hata veya boş sonuçta null döner.
    /// </summary>
    public static async Task<List<(string Url, string? Title)>?> TryExpandPlaylistAsync(string url, CancellationToken token)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ExternalToolLocator.YtDlpPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            ExposeDenoToYtDlp(psi);
            psi.ArgumentList.Add("--ignore-config");
            // -j with --flat-playlist prints one JSON object per playlist entry, one per line,
            // without extracting each video, so the whole list comes from a single call.
            psi.ArgumentList.Add("-j");
            psi.ArgumentList.Add("--flat-playlist");
            psi.ArgumentList.Add("--no-warnings");
            AddProxyArgs(psi.ArgumentList);
            psi.ArgumentList.Add(url);

            using var proc = Process.Start(psi);
            if (proc == null)
                return null;

            var stdout = await proc.StandardOutput.ReadToEndAsync(token);
            await proc.WaitForExitAsync(token);

            if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout))
                return null;

            var entries = new List<(string Url, string? Title)>();
            // Each line is parsed on its own; a malformed line is skipped by the inner catch
            // instead of discarding the entries already collected.
            foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    var entryUrl = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                    // When an entry has no usable url, a watch URL is built from its id; entries
                    // with neither are dropped by the check below.
                    if (string.IsNullOrWhiteSpace(entryUrl) && root.TryGetProperty("id", out var idEl))
                    {
                        var videoId = idEl.GetString();
                        if (!string.IsNullOrWhiteSpace(videoId))
                            entryUrl = "https://www.youtube.com/watch?v=" + videoId;
                    }

                    if (string.IsNullOrWhiteSpace(entryUrl))
                        continue;

                    var entryTitle = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
                    entries.Add((entryUrl, entryTitle));
                }
                catch (System.Text.Json.JsonException)
                {
                    // Geçersiz JSON satırı atlanır.
                }
            }

            // An empty result is reported as null, the same as a failure, so callers need only one
            // check.
            return entries.Count > 0 ? entries : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Seçili kalite için yt-dlp format seçici dizgesini döndürür; video profilleri
    /// H.264/AAC akışlarını tercih eder.
    /// </summary>
    internal static string FormatStringFor(YoutubeQuality quality) => quality switch
    {
        YoutubeQuality.Best =>
            "bestvideo+bestaudio/best",
        YoutubeQuality.P2160 =>
            "bestvideo[height=2160][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height=2160]+bestaudio/bestvideo[height<=2160]+bestaudio/best[height<=2160]/best",
        YoutubeQuality.P1440 =>
            "bestvideo[height=1440][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height=1440]+bestaudio/bestvideo[height<=1440]+bestaudio/best[height<=1440]/best",
        YoutubeQuality.P1080 =>
            "bestvideo[height<=1080][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height<=1080]+bestaudio/best[height<=1080]/best",
        YoutubeQuality.P720 =>
            "bestvideo[height<=720][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height<=720]+bestaudio/best[height<=720]/best",
        YoutubeQuality.P480 =>
            "bestvideo[height<=480][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height<=480]+bestaudio/best[height<=480]/best",
        YoutubeQuality.P360 =>
            "bestvideo[height<=360][vcodec^=avc1]+bestaudio[acodec^=mp4a]/bestvideo[height<=360]+bestaudio/best[height<=360]/best",
        YoutubeQuality.AudioOnlyMp3 => AudioOnlySelector,
        _ => "bestvideo+bestaudio/best"
    };

    /// <summary>
    /// Runs one download attempt and, on a temporary failure, awaits itself again with
    /// _processAttempt increased, so one call can cover several yt-dlp processes. The item's final
    /// Status is set before the last progress callback in finally, so callers should await it to
    /// the end.
    /// </summary>
    public async Task StartAsync(CancellationToken externalToken)
    {
        var stderrBuffer = new System.Text.StringBuilder();

        // Missing tools get one repair try bounded by 5 minutes and linked to the caller's token;
        // only a cancel by the caller stops here, while a timeout just continues and lets the
        // later steps succeed or fail on their own.
        if (!ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.YtDlpPath)
            || !ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfmpegPath)
            || !ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfprobePath))
        {
            try
            {
                using var repairCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
                repairCts.CancelAfter(TimeSpan.FromMinutes(5));
                await ExternalToolLocator.EnsureVideoToolchainAsync(repairCts.Token);
            }
            catch (OperationCanceledException) when (externalToken.IsCancellationRequested)
            {
                // A cancel during the repair marks the item Canceled before any folder or file has
                // been created.
                _item.Status = DownloadStatus.Cancelled;
                _item.ErrorMessage = null;
                _item.InfoMessage = null;
                _onProgress(_item);
                return;
            }
            catch (OperationCanceledException)
            {
                // Toparlama sadece 5 dakikayla sınırlı; bu noktada kullanıcı iptal etmedi,
                // bu yüzden sessizce normal başlatma akışına düşülüyor, hata göstermiyoruz.
                Logger.Warn("Tools", "Video toolchain self-heal 5 dakikalık sınırı aştı; normal başlatma denenecek.");
            }
        }

        // The destination folder must exist before yt-dlp runs in it and before a stem is reserved
        // inside it.
        Directory.CreateDirectory(_item.DestinationFolder);
        // ??= keeps the stem and working folder from the first attempt, so a retry writes to the
        // same names and --continue can resume the partial files instead of starting over.
        _item.OutputStem ??= YoutubeDownloadPolicy.ReserveOutputStem(_item.DestinationFolder, _item.Title);
        _item.WorkingFolder ??= YoutubeDownloadPolicy.GetWorkingFolder(_item.Id);
        Directory.CreateDirectory(_item.WorkingFolder);
        _item.Status = DownloadStatus.Connecting;
        _item.ErrorMessage = null;
        _item.InfoMessage = null;
        _onProgress(_item);

        // The arguments depend on the current attempt number, which changes the player client on
        // retries.
        var args = BuildArguments(_processAttempt);
        var psi = new ProcessStartInfo
        {
            FileName = ExternalToolLocator.YtDlpPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _item.DestinationFolder
        };
        ExposeDenoToYtDlp(psi);

        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        try
        {
            // Both streams go through HandleLine, and stderr is also kept whole so the error and
            // retry checks after exit can read it.
            _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) HandleLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) { stderrBuffer.AppendLine(e.Data); HandleLine(e.Data); } };

            // Recorded just before Start so files this process writes are newer than it, apart
            // from the 3-second margin ResolveFinalFileFromDisk allows.
            _attemptStartedUtc = DateTime.UtcNow;
            if (!_process.Start()) throw new InvalidOperationException("yt-dlp süreci başlatılamadı.");
            // Asynchronous line reading can only begin after Start; from then on the handlers
            // above receive each line as it is written.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            _item.Status = DownloadStatus.Downloading;
            _onProgress(_item);

            // The registration kills the process tree on cancel so the awaited exit happens
            // promptly. The parameterless WaitForExit afterwards also waits until redirected
            // output has been fully delivered to the handlers, so a last line such as the final
            // path is not lost.
            using (externalToken.Register(TryKill))
            {
                await _process.WaitForExitAsync(externalToken);
                _process.WaitForExit();
            }
            // If the token fired, the exit came from the kill; throwing here routes the run to the
            // cancel cleanup instead of the exit-code checks.
            externalToken.ThrowIfCancellationRequested();

            if (_process.ExitCode != 0)
            {
                var rawStderr = stderrBuffer.ToString();
                // Only for subtitle-only requests: a rate limit or missing-language message is
                // treated as a finished item with an info note rather than an error or a retry.
                if (_item.SubtitleLangCode != null && IsSoftSubtitleFailure(rawStderr, out var softSubInfo))
                {
                    _item.ProgressPercent = 100;
                    _item.Status = DownloadStatus.Completed;
                    _item.ErrorMessage = null;
                    _item.InfoMessage = softSubInfo;
                    Logger.Warn("YoutubeDownload", $"Altyazı isteği bilgiyle tamamlandı: {softSubInfo}");
                }
                else if (YoutubeDownloadPolicy.ShouldRefreshAndRetry(_processAttempt + 1, rawStderr))
                {
                    // The counter is raised before the recursive call, so the next BuildArguments
                    // and policy check see the new attempt. The message shows attempt + 1 of a
                    // fixed 3, e.g. the first retry shows 2/3.
                    var retryNumber = ++_processAttempt;
                    // The wait comes from the policy, given the previous retry index and a random
                    // value from 0 to 750 inclusive.
                    var delay = YoutubeDownloadPolicy.RetryDelay(retryNumber - 1, Random.Shared.Next(0, 751));
                    _item.Status = DownloadStatus.Connecting;
                    var strategy = YoutubeDownloadPolicy.StrategyForAttempt(retryNumber);
                    _item.InfoMessage = $"Akış adresi yenileniyor… ({retryNumber + 1}/3, {strategy})";
                    _item.ErrorMessage = null;
                    _onProgress(_item);

                    Logger.Warn(
                        "YoutubeDownload",
                        $"Geçici hata; metadata/imzalı URL yenilenecek ve güvenli kısmi dosyadan devam edilecek. " +
                        $"Deneme={retryNumber + 1}/3, strateji={strategy}, bekleme={delay.TotalSeconds:F1}s");

                    // The wait honors the token; a cancel during it throws into the cancel path
                    // below.
                    await Task.Delay(delay, externalToken);
                    // The nested call sets the final state and reports it; after it returns, this
                    // call's finally reports the same item once more.
                    await StartAsync(externalToken);
                    return;
                }
                else
                {
                    // Final failure: the ERROR lines of stderr go through the policy to form the
                    // user message, and the title is redacted before logging.
                    _item.Status = DownloadStatus.Error;
                    _item.ErrorMessage = YoutubeDownloadPolicy.ActionableFinalError(ExtractMeaningfulError(rawStderr));
                    Logger.Error("YoutubeDownload", $"yt-dlp çıkış kodu {_process.ExitCode}: \"{YoutubeDownloadPolicy.RedactSensitive(_item.Title)}\" — {_item.ErrorMessage}");
                }
            }
            else
            {
                // Order matters: the file must be located before conversion, conversion may rename
                // it, and verification checks whatever the item points to afterwards. A
                // verification exception lands in the generic catch below and marks the item as
                // Error instead of Completed.
                ResolveFinalFileFromDisk();
                if (IsNormalVideoDownload())
                    await EnsureEditorCompatibleMp4Async(externalToken);
                await VerifyFinalMediaAsync(externalToken);
                // The extra subtitle run happens only for downloads that are not subtitle-only,
                // since a subtitle-only request was already served by the main run.
                if (_item.DownloadSubtitles && _item.SubtitleLangCode == null)
                    await DownloadOptionalSubtitlesAsync(externalToken);
                _item.ProgressPercent = 100;
                _item.Status = DownloadStatus.Completed;
                // VerifyFinalMediaAsync already removed the folder; calling again is harmless
                // because a missing folder is skipped.
                CleanupWorkingFolder(deleteContents: true);
                Logger.Info("YoutubeDownload", $"Tamamlandı: \"{_item.ResolvedFileName ?? _item.Title}\"");
            }
        }
        catch (OperationCanceledException)
        {
            // Kill and a short wait let the process release its files before the partial-file
            // cleanup tries to delete them.
            TryKill();
            try { _process?.WaitForExit(3000); } catch { }
            _item.Status = DownloadStatus.Cancelled;
            // yt-dlp, durdurma anında yarım kalan parça/ara dosyaları silmeden çıkabiliyor —
            // "İptal" sonrası geride bunlar kalmasın diye izlenen hedef yollarındaki artıklar temizlenir.
            CleanupPartialFiles();
            CleanupWorkingFolder(deleteContents: true);
            Logger.Info("YoutubeDownload", $"İptal edildi: \"{_item.Title}\" — yarım kalan dosyalar ve çalışma klasörü temizlendi.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _item.Status = DownloadStatus.Error;
            _item.ErrorMessage = "yt-dlp başlatılamadı. Zalvivia kurulumunu yeniden çalıştırın veya tools\\yt-dlp.exe dosyasını kontrol edin.";
            Logger.Error("YoutubeDownload", ex, "yt-dlp process'i başlatılamadı.");
        }
        catch (Exception ex)
        {
            _item.Status = DownloadStatus.Error;
            _item.ErrorMessage = ex.Message;
            Logger.Error("YoutubeDownload", ex, $"İndirme hatası: \"{YoutubeDownloadPolicy.RedactSensitive(_item.Title)}\"");
        }
        finally
        {
            // Runs on every exit path, so the callback always receives the final status, even
            // after an exception.
            _onProgress(_item);
        }
    }

    /// <summary>
    /// Only kills the process; unless the token given to StartAsync is also canceled, the killed
    /// run reaches the exit-code checks like any other failed exit.
    /// </summary>
    public void Cancel() => TryKill();

    /// <summary>
    /// after_move bildirimi gelmediğinde nihai medya dosyasını, çıktı kökü adıyla başlayan ve bu
    /// deneme sırasında yazılmış dosyalar arasından bulur.
    /// </summary>
    private void ResolveFinalFileFromDisk()
    {
        // A known path whose file exists wins; otherwise the folder and name of the reserved stem
        // are used to search the destination.
        var current = _item.FullPath;
        if (current is not null && File.Exists(current))
            return;
        if (string.IsNullOrWhiteSpace(_item.OutputStem))
            return;

        var directory = Path.GetDirectoryName(_item.OutputStem);
        var stemName = Path.GetFileName(_item.OutputStem);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return;

        // Normal video must end up as .mp4; other modes accept the audio and subtitle extensions
        // the downloader may produce.
        var mediaExtensions = IsNormalVideoDownload()
            ? new[] { ".mp4" }
            : new[] { ".mp3", ".m4a", ".opus", ".vtt", ".srt" };

        // Picks files named stem* with an accepted extension, non-empty and written no earlier
        // than 3 seconds before this attempt; the newest wins, then the larger. E.g. with stem
        // 'Clip', a 'Clip.mp4' written now beats an older 'Clip (1).mp4', and 'Clip.mp4.part' is
        // excluded by its extension.
        var candidate = Directory.EnumerateFiles(directory, stemName + "*", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .Where(file => mediaExtensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)
                           && file.Length > 0
                           && file.LastWriteTimeUtc >= _attemptStartedUtc.AddSeconds(-3))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Length)
            .FirstOrDefault();

        if (candidate is null)
            return;

        // The name is stored and its absolute path tracked, so later steps and a cancel cleanup
        // refer to this file.
        _item.ResolvedFileName = candidate.Name;
        TrackDestination(candidate.FullName);
        Logger.Info("YoutubeDownload", "after_move bildirimi gecikti; nihai dosya güvenli hedef kökünden çözüldü.");
    }

    /// <summary>
    /// Kills the whole tree, so child processes started by yt-dlp, such as FFmpeg during merging,
    /// stop too; errors such as an already exited process are ignored.
    /// </summary>
    private void TryKill()
    {
        try
        {
            if (_process != null && !_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch { }
    }

    /// <summary>
    /// Ayarlanmış proxy varsa yt-dlp'nin <c>--proxy</c> seçeneğini argüman listesine ayrı
    /// öğeler olarak ekler.
    /// </summary>
    private static void AddProxyArgs(ICollection<string> argumentList)
    {
        // The URI, which may carry credentials, is added as its own argument item, so no quoting
        // is needed even with spaces or special characters.
        Uri? current = ProxySettings.Current.BuildProxyUriWithCredentials();
        if (current != null)
        {
            argumentList.Add("--proxy");
            argumentList.Add(current.ToString());
        }
    }

    /// <summary>
    /// Argüman dizesi için proxy seçeneğini tırnak içinde döndürür; proxy yoksa boş dize.
    /// </summary>
    private static string ProxyArgString()
    {
        Uri? current = ProxySettings.Current.BuildProxyUriWithCredentials();
        return current != null
            ? $"--proxy \"{current}\" "
            : "";
    }

    /// <summary>
    /// Only the file-name part of the stem is used because --paths home: sets the folder; e.g. a
    /// stem ending in 'My clip' gives 'My clip.%(ext)s'. Without a stem the name 'YouTube Video' is
    /// used.
    /// </summary>
    private string BuildOutputTemplate() =>
        Path.GetFileName(_item.OutputStem ?? Path.Combine(_item.DestinationFolder, "YouTube Video")) + ".%(ext)s";

    /// <summary>
    /// Builds the yt-dlp argument list for the main run. The URL is always last, and the mode
    /// branches are exclusive: a subtitle language takes precedence over a custom selector, then
    /// the MP3 preset, then the quality preset.
    /// </summary>
    internal List<string> BuildArguments(int extractionAttempt = 0)
    {
        // --continue, --part and --no-overwrites let a retry resume .part files rather than
        // replace them, and --paths temp: keeps intermediate files in the per-item working folder.
        // The --print and --progress-template outputs carry the __ZALVIVIA_FINAL__, __ZALVIVIA_FORMAT__
        // and __ZALVIVIA_PROGRESS__ prefixes that HandleLine's regexes match exactly, so changing one
        // side requires changing the other.
        var args = new List<string>
        {
            "--ignore-config",
            "--newline", "--progress", "--progress-delta", "0.25",
            "--no-mtime", "--no-warnings", "--windows-filenames",
            "--continue", "--part", "--no-overwrites",
            "--socket-timeout", "30", "--file-access-retries", "3",
            "--no-playlist",
            "--retries", "8", "--fragment-retries", "12",
            "--retry-sleep", "http:exp=1:20",
            "--retry-sleep", "fragment:exp=1:20",
            "--retry-sleep", "file_access:linear=1:5",
            "--paths", "home:" + _item.DestinationFolder,
            "--paths", "temp:" + _item.WorkingFolder,
            "-o", BuildOutputTemplate(),
            "--print", "after_move:__ZALVIVIA_FINAL__%(filepath)s",
            "--concurrent-fragments", RecommendedConcurrentFragments(YoutubeSettings.Current.ConcurrentFragments).ToString(),
            "--progress-template", "download:__ZALVIVIA_PROGRESS__%(info.vcodec)s|%(info.acodec)s|%(progress._percent_str)s|%(progress._speed_str)s|%(progress._eta_str)s",
            "--print", "before_dl:__ZALVIVIA_FORMAT__%(height)s|%(vcodec)s|%(acodec)s|%(format_id)s"
        };

        // A null client from the policy leaves yt-dlp's default in place; otherwise the attempt
        // forces a specific YouTube player client.
        var playerClient = YoutubeDownloadPolicy.PlayerClientForAttempt(extractionAttempt);
        if (playerClient != null)
        {
            args.Add("--extractor-args");
            args.Add("youtube:player_client=" + playerClient);
        }

        // The plugin folder next to the executable is passed only when it exists.
        var pluginDir = Path.Combine(AppContext.BaseDirectory, "tools", "yt-dlp-plugins");
        if (Directory.Exists(pluginDir))
        {
            args.Add("--plugin-dirs");
            args.Add(pluginDir);
        }

        AddProxyArgs(args);

        // Points yt-dlp at the bundled FFmpeg when there is one; otherwise yt-dlp looks for FFmpeg
        // by itself.
        var ffmpegPath = ExternalToolLocator.BundledFfmpegDirectory;
        if (ffmpegPath != null) { args.Add("--ffmpeg-location"); args.Add(ffmpegPath); }

        // Merged and remuxed output is forced to MP4, which VerifyFinalMediaAsync later requires
        // for normal video.
        if (IsNormalVideoDownload())
        {
            args.Add("--merge-output-format");
            args.Add("mp4");
            args.Add("--remux-video");
            args.Add("mp4");
        }

        var subtitleLang = _item.SubtitleLangCode;
        if (!string.IsNullOrEmpty(subtitleLang))
        {
            // Subtitle-only mode skips the media download and fetches just the chosen language,
            // automatic or uploaded, converted to SRT; no -f selector is passed.
            args.Add("--skip-download");
            args.Add(_item.SubtitleIsAutomatic ? "--write-auto-subs" : "--write-subs");
            args.Add("--sub-langs");
            args.Add(subtitleLang);
            args.Add("--convert-subs");
            args.Add("srt");
        }
        else if (!string.IsNullOrEmpty(_item.CustomFormatSelector))
        {
            var selector = _item.CustomFormatSelector;
            // Only the exact AudioOnlySelector text turns a custom selector into an MP3
            // extraction; any other selector is downloaded and treated as video.
            var isAudioOnly = selector == AudioOnlySelector;
            args.Add("-f");
            args.Add(selector);
            if (isAudioOnly)
            {
                args.Add("--extract-audio");
                args.Add("--audio-format");
                args.Add("mp3");
            }
            AppendThumbnailFlags(args, isAudioOnly);
        }
        else if (_item.Quality == YoutubeQuality.AudioOnlyMp3)
        {
            args.Add("-f");
            args.Add(FormatStringFor(_item.Quality));
            args.Add("--extract-audio");
            args.Add("--audio-format");
            args.Add("mp3");
            AppendThumbnailFlags(args, true);
        }
        else
        {
            args.Add("-f");
            args.Add(FormatStringFor(_item.Quality));
            AppendThumbnailFlags(args, false);
        }

        args.Add(_item.Url);
        return args;
    }

    /// <summary>
    /// Clamps the configured fragment count to 2..8: 1 becomes 2, 16 becomes 8, and 4 stays 4.
    /// </summary>
    internal static int RecommendedConcurrentFragments(int configured) => Math.Clamp(configured, 2, 8);

    /// <summary>
    /// Passes the bundled Deno path only when one ships with the app; with null the overload leaves
    /// PATH untouched.
    /// </summary>
    internal static void ExposeDenoToYtDlp(ProcessStartInfo psi) =>
        ExposeDenoToYtDlp(psi, ExternalToolLocator.HasBundledDeno ? ExternalToolLocator.DenoPath : null);

    /// <summary>
    /// Paketlenmiş Deno'nun klasörünü, henüz yoksa yt-dlp sürecinin PATH değişkeninin başına ekler.
    /// </summary>
    internal static void ExposeDenoToYtDlp(ProcessStartInfo psi, string? denoPath)
    {
        // Failures only log a warning; yt-dlp then runs with the inherited environment.
        try
        {
            // Only an absolute path is used; a blank or relative value returns without changing
            // anything.
            if (string.IsNullOrWhiteSpace(denoPath) || !Path.IsPathRooted(denoPath))
                return;

            var denoDirectory = Path.GetDirectoryName(denoPath);
            if (string.IsNullOrEmpty(denoDirectory))
                return;

            // psi.Environment starts as a copy of this process's environment, so PATH here is the
            // inherited value and edits affect only the child process.
            var currentPath = psi.Environment.TryGetValue("PATH", out var existing)
                ? existing ?? string.Empty
                : string.Empty;
            // Entries are compared after trimming spaces and trailing slashes, ignoring case; e.g.
            // for 'C:\tools\deno\deno.exe' an existing entry 'c:\Tools\Deno\' counts as present
            // and nothing is added.
            var normalizedDenoDir = denoDirectory.TrimEnd('\\', '/');

            if (currentPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Any(entry => string.Equals(entry.Trim().TrimEnd('\\', '/'), normalizedDenoDir, StringComparison.OrdinalIgnoreCase)))
                return;

            // Prepending makes the bundled Deno win over any other copy found later on PATH.
            psi.Environment["PATH"] = string.IsNullOrEmpty(currentPath)
                ? denoDirectory
                : denoDirectory + Path.PathSeparator + currentPath;
        }
        catch (Exception ex)
        {
            Logger.Warn("YouTube", "Deno PATH'e eklenemedi; yt-dlp mevcut ortamla çalışacak: " + ex.Message);
        }
    }

    /// <summary>
    /// Only thumbnail flags are added here, and only when SaveThumbnail is on; subtitle flags are
    /// set in BuildArguments and DownloadOptionalSubtitlesAsync.
    /// </summary>
    private void AppendThumbnailFlags(List<string> args, bool isAudioOnly)
    {
        if (!_item.SaveThumbnail)
            return;

        // For MP3 the thumbnail is embedded into the audio file instead of being saved beside it.
        if (isAudioOnly)
        {
            args.Add("--embed-thumbnail");
            return;
        }

        // Video downloads write the thumbnail as a separate file converted to JPG.
        args.Add("--write-thumbnail");
        args.Add("--convert-thumbnails");
        args.Add("jpg");
    }

    /// <summary>
    /// Classifies subtitle-only failures that end as Completed with a note. The checks are plain
    /// substring tests over all of stderr, rate limit first; e.g. text containing 'HTTP Error 429'
    /// gets the 429 note even if a 'no subtitles' line is also present.
    /// </summary>
    private static bool IsSoftSubtitleFailure(string text, out string info)
    {
        if (text.Contains("HTTP Error 429", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
        {
            info = "Altyazı YouTube tarafından geçici olarak sınırlandı (HTTP 429). Daha sonra tekrar deneyebilirsiniz.";
            return true;
        }

        if (text.Contains("no subtitles", StringComparison.OrdinalIgnoreCase)
            || text.Contains("There are no subtitles", StringComparison.OrdinalIgnoreCase)
            || text.Contains("does not have subtitles", StringComparison.OrdinalIgnoreCase)
            || text.Contains("requested languages", StringComparison.OrdinalIgnoreCase))
        {
            info = "Bu videoda seçilen dilde altyazı bulunamadı.";
            return true;
        }

        info = string.Empty;
        return false;
    }

    /// <summary>
    /// A download is normal video unless it is subtitle-only, the MP3 preset, or the exact
    /// audio-only custom selector; this decides MP4 merging, conversion, the extensions searched on
    /// disk and the stream checks.
    /// </summary>
    private bool IsNormalVideoDownload() =>
        _item.SubtitleLangCode == null
        && _item.Quality != YoutubeQuality.AudioOnlyMp3
        && _item.CustomFormatSelector != AudioOnlySelector;

    /// <summary>
    /// "Completed" yalnızca var olan, boş olmayan ve ffprobe ile okunabildiği doğrulanan nihai
    /// dosyada verilir; video indirmelerinde MP4 uzantısı, görüntü ve ses akışı da aranır.
    /// Doğrulama başarısızsa istisna fırlatılır.
    /// </summary>
    private async Task VerifyFinalMediaAsync(CancellationToken token)
    {
        // Checks run from cheapest to costliest: existence and size, then extension, then ffprobe.
        // Any failure throws, which StartAsync turns into an Error status.
        var finalPath = _item.FullPath;
        if (string.IsNullOrWhiteSpace(finalPath) || !File.Exists(finalPath) || new FileInfo(finalPath).Length <= 0)
            throw new InvalidDataException("İndirme aracı başarı kodu verdi ancak nihai medya dosyası yok veya boş.");

        // Only normal video must be .mp4; audio and subtitle files pass with any extension.
        if (IsNormalVideoDownload()
            && !string.Equals(Path.GetExtension(finalPath), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Zalvivia video çıktısını MP4 olarak üretemedi; MKV/WebM sessiz fallback uygulanmadı. Geçici kaynaklar yeniden deneme için AppData altında korundu.");

        if (!ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfprobePath))
            throw new InvalidOperationException("Nihai medya doğrulanamadı: ffprobe bulunamadı. Zalvivia kurulumunu onarın.");

        var psi = new ProcessStartInfo
        {
            FileName = ExternalToolLocator.FfprobePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -of csv=p=0 prints one line per stream without section names, e.g. 'video,1920,1080' and
        // a line starting with 'audio', which the checks below search as plain text.
        foreach (var arg in new[] { "-v", "error", "-show_entries", "stream=codec_type,width,height", "-of", "csv=p=0", finalPath })
            psi.ArgumentList.Add(arg);

        using var probe = Process.Start(psi) ?? throw new InvalidOperationException("ffprobe başlatılamadı.");
        var stdout = await probe.StandardOutput.ReadToEndAsync(token);
        var stderr = await probe.StandardError.ReadToEndAsync(token);
        await probe.WaitForExitAsync(token);

        // A non-zero ffprobe exit fails every mode; the missing-video check applies only to normal
        // video.
        if (probe.ExitCode != 0 || (!stdout.Contains("video", StringComparison.OrdinalIgnoreCase) && IsNormalVideoDownload()))
            throw new InvalidDataException("Nihai medya okunabilir değil: " + ExtractMeaningfulError(stderr));

        if (IsNormalVideoDownload() && !stdout.Contains("audio", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Video tamamlandı ancak ses akışı eksik; Completed işaretlenmedi.");

        if (IsNormalVideoDownload())
        {
            // Takes the last number after 'video' on each line as the height, e.g.
            // 'video,1920,1080' gives 1080 and 'video,3840,2160' gives 2160, then keeps the
            // largest; with no match the height is 0 and the generic message is used.
            var maxHeight = Regex.Matches(stdout, @"video(?:,\d+)?,(?<height>\d+)", RegexOptions.IgnoreCase)
                .Select(match => int.TryParse(match.Groups["height"].Value, out var h) ? h : 0)
                .DefaultIfEmpty(0)
                .Max();

            _item.InfoMessage = maxHeight >= 4320
                ? $"Doğrulandı: gerçek 8K ({maxHeight}p), video + ses hazır."
                : maxHeight >= 2160
                    ? $"Doğrulandı: gerçek 4K ({maxHeight}p), video + ses hazır."
                    : maxHeight > 0
                        ? $"Doğrulandı: {maxHeight}p, video + ses hazır."
                        : "Video + ses ffprobe ile doğrulandı.";
        }

        // The working folder is removed only once the output has passed every check.
        CleanupWorkingFolder(deleteContents: true);
    }

    /// <summary>
    /// Makes a normal video H.264 in yuv420p with AAC or no audio inside an .mp4 file. It probes
    /// the file, returns early when it already fits, and otherwise tries encoders in turn until one
    /// writes a non-empty temp file, which then replaces the source. Missing tools or failed
    /// conversions only leave an info message and keep the original; only cancellation is rethrown.
    /// </summary>
    private async Task EnsureEditorCompatibleMp4Async(CancellationToken token)
    {
        var currentPath = _item.FullPath;
        if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
        {
            Logger.Warn("YoutubeDownload", "Uyumluluk kontrolü atlandı: nihai video dosyası bulunamadı.");
            return;
        }

        // If either FFmpeg tool is missing, one repair try is made with a 5-minute cap linked to
        // the caller's token.
        if (!ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfmpegPath)
            || !ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfprobePath))
        {
            _item.InfoMessage = "Video indirildi; FFmpeg araçları hazırlanıyor...";
            _onProgress(_item);
            var repaired = false;
            try
            {
                using var repairCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                repairCts.CancelAfter(TimeSpan.FromMinutes(5));
                repaired = await ExternalToolLocator.TryRepairBundledToolsAsync(repairCts.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                Logger.Warn("Tools", "FFmpeg self-heal 5 dakikalık sınırı aştı; indirilen video korunacak.");
            }

            // Conversion is abandoned only when the repair reported failure and a tool is still
            // missing; the downloaded file stays as it is.
            if (!repaired
                && (!ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfmpegPath)
                    || !ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfprobePath)))
            {
                _item.InfoMessage = "Video indirildi ancak H.264 / AAC MP4 dönüşümü yapılamadı: ffmpeg/ffprobe bulunamadı. Zalvivia araçları arka planda onaramadı.";
                Logger.Warn("YoutubeDownload", _item.InfoMessage);
                return;
            }
        }

        // When probing fails, compatible stays false and the duration 0, which leads to a
        // transcode without percentage progress.
        var compatible = false;
        double durationSeconds = 0;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ExternalToolLocator.FfprobePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-v");
            psi.ArgumentList.Add("error");
            psi.ArgumentList.Add("-show_entries");
            // Stream type, codec and pixel format plus the container duration are requested as
            // JSON.
            psi.ArgumentList.Add("stream=codec_type,codec_name,pix_fmt:format=duration");
            psi.ArgumentList.Add("-of");
            psi.ArgumentList.Add("json");
            psi.ArgumentList.Add(currentPath);

            using var probe = Process.Start(psi);
            if (probe != null)
            {
                var json = await probe.StandardOutput.ReadToEndAsync(token);
                var probeErr = await probe.StandardError.ReadToEndAsync(token);
                await probe.WaitForExitAsync(token);

                if (probe.ExitCode == 0)
                {
                    // ffprobe gives the duration as a string, parsed with invariant culture so '.'
                    // works as the decimal separator under any locale; e.g. "212.345" becomes
                    // 212.345 seconds.
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("format", out var fmt) && fmt.TryGetProperty("duration", out var durEl))
                        if (double.TryParse(durEl.GetString(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d))
                            durationSeconds = d;

                    // A missing streams array throws here; the catch below then leaves compatible
                    // false so a transcode is attempted.
                    var streams = root.GetProperty("streams").EnumerateArray().ToList();
                    var video = streams.FirstOrDefault(x => x.TryGetProperty("codec_type", out var t) && t.GetString() == "video");
                    var audio = streams.FirstOrDefault(x => x.TryGetProperty("codec_type", out var t) && t.GetString() == "audio");
                    // FirstOrDefault on JsonElement returns a default element whose ValueKind is
                    // Undefined when no stream of that type exists, which is tested before reading
                    // properties.
                    var videoCodec = video.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null
                        : video.TryGetProperty("codec_name", out var vc) ? vc.GetString() : null;
                    var pixelFormat = video.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null
                        : video.TryGetProperty("pix_fmt", out var pf) ? pf.GetString() : null;
                    var audioCodec = audio.ValueKind == System.Text.Json.JsonValueKind.Undefined ? null
                        : audio.TryGetProperty("codec_name", out var ac) ? ac.GetString() : null;

                    // A file without any audio stream still counts as compatible, and yuvj420p is
                    // accepted alongside yuv420p.
                    compatible = string.Equals(videoCodec, "h264", StringComparison.OrdinalIgnoreCase)
                        && (string.Equals(pixelFormat, "yuv420p", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(pixelFormat, "yuvj420p", StringComparison.OrdinalIgnoreCase))
                        && (audioCodec == null || string.Equals(audioCodec, "aac", StringComparison.OrdinalIgnoreCase))
                        && string.Equals(Path.GetExtension(currentPath), ".mp4", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    Logger.Warn("YoutubeDownload", $"ffprobe başarısız: {ExtractMeaningfulError(probeErr)}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("YoutubeDownload", $"ffprobe kontrolü yapılamadı; güvenli transcode denenecek: {ex.Message}");
        }

        if (compatible)
        {
            _item.InfoMessage = "Video H.264 / AAC MP4 olarak hazır.";
            Logger.Info("YoutubeDownload", "Video zaten H.264/AAC yuv420p MP4; yeniden kodlama gerekmiyor.");
            return;
        }

        // Dönüştürme sırasında indirmeden kalan yüzde/hız/ETA değerleri sıfırlanır.
        _item.ProgressPercent = 0;
        _item.SpeedText = string.Empty;
        _item.EtaText = string.Empty;
        _item.InfoMessage = "H.264 / AAC MP4 dönüştürülüyor...";
        _onProgress(_item);

        // Output stays in the source folder; the target keeps the source base name with .mp4, and
        // the fixed temp suffix keeps the temporary file from colliding with the source.
        var originalDirectory = Path.GetDirectoryName(currentPath)!;
        var originalBaseName = Path.GetFileNameWithoutExtension(currentPath);
        var requestedTarget = Path.Combine(originalDirectory, originalBaseName + ".mp4");
        var tempPath = Path.Combine(originalDirectory, originalBaseName + ".zalvivia_ae_tmp.mp4");

        try
        {
            // Any leftover temp file is removed first, and again before each encoder, so an
            // earlier failed attempt's output cannot be mistaken for success.
            if (File.Exists(tempPath)) File.Delete(tempPath);

            // Donanım kodlayıcıları sırayla denenir; hiçbiri çalışmazsa CPU (libx264) kullanılır.
            var candidates = new[]
            {
                ("NVIDIA NVENC", new[] { "-c:v", "h264_nvenc", "-preset", "p5", "-tune", "hq", "-rc", "vbr", "-cq", "19", "-b:v", "0" }),
                ("Intel Quick Sync", new[] { "-c:v", "h264_qsv", "-preset", "medium", "-global_quality", "20" }),
                ("AMD AMF", new[] { "-c:v", "h264_amf", "-quality", "balanced", "-rc", "cqp", "-qp_i", "20", "-qp_p", "20", "-qp_b", "22" }),
                ("CPU (libx264)", new[] { "-c:v", "libx264", "-preset", "fast", "-crf", "18" })
            };

            string? encoderUsed = null;
            var lastStderr = string.Empty;

            // Candidates are tried in the listed order, hardware encoders first and libx264 on the
            // CPU last; one that fails to start or exits badly simply moves the loop on.
            foreach (var candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

                _item.ProgressPercent = 0;
                _item.EtaText = string.Empty;
                _item.InfoMessage = "H.264 / AAC MP4 dönüştürülüyor — " + candidate.Item1 + "...";
                _onProgress(_item);

                var encodePsi = new ProcessStartInfo
                {
                    FileName = ExternalToolLocator.FfmpegPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // -y allows overwriting the temp file, -progress pipe:1 with -nostats sends
                // key=value progress to stdout, and the maps take the first video stream plus
                // every audio stream if any, keeping the source metadata.
                foreach (var arg in new[] { "-y", "-i", currentPath, "-progress", "pipe:1", "-nostats",
                                               "-map", "0:v:0", "-map", "0:a?", "-map_metadata", "0" })
                    encodePsi.ArgumentList.Add(arg);
                foreach (var enc in candidate.Item2)
                    encodePsi.ArgumentList.Add(enc);
                // Settings shared by all encoders: yuv420p, AAC at 192k, and +faststart, which
                // places the MP4 index at the start of the file.
                foreach (var arg in new[] { "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", tempPath })
                    encodePsi.ArgumentList.Add(arg);

                using var encoder = Process.Start(encodePsi);
                if (encoder == null)
                {
                    lastStderr = "FFmpeg başlatılamadı.";
                    Logger.Warn("YoutubeDownload", candidate.Item1 + " başlatılamadı; sonraki encoder denenecek.");
                    continue;
                }
                // A cancel kills FFmpeg and waits briefly for it, so it stops writing and lets go of
                // the temp file before the cancel path deletes it.
                using var killOnCancel = token.Register(() => { try { encoder.Kill(entireProcessTree: true); encoder.WaitForExit(3000); } catch { } });

                // Stderr is read in parallel while stdout is consumed line by line, so neither
                // pipe can fill up and stall FFmpeg. The stdout read ends only when FFmpeg closes
                // it; a cancel that ended it early could drop the kill above before it ran.
                var stderrTask = encoder.StandardError.ReadToEndAsync(token);

                while (true)
                {
                    var encoderLine = await encoder.StandardOutput.ReadLineAsync();
                    if (encoderLine == null) break;
                    // Without a known duration the lines are still drained, but no percentage is
                    // computed.
                    if (durationSeconds <= 0) continue;

                    // E.g. a duration of 200 s and 'out_time=00:01:40.000000' give 50% and 100 s
                    // left, shown as '01:40'; the percentage is capped at 99.9 until the swap
                    // finishes.
                    if (encoderLine.StartsWith("out_time=", StringComparison.Ordinal)
                        && TimeSpan.TryParse(encoderLine["out_time=".Length..], System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
                    {
                        _item.ProgressPercent = Math.Clamp(timeSpan.TotalSeconds / durationSeconds * 100, 0, 99.9);
                        var remaining = Math.Max(0, durationSeconds - timeSpan.TotalSeconds);
                        // Hours appear only from 3600 s remaining; e.g. 4000 s gives '01:06:40'.
                        _item.EtaText = TimeSpan.FromSeconds(remaining).ToString(remaining >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss");
                        _onProgress(_item);
                    }
                }

                await encoder.WaitForExitAsync(token);
                lastStderr = await stderrTask;

                // Success needs exit code 0 and a non-empty temp file; otherwise the next encoder
                // is tried, and the last stderr is kept for the final message.
                if (encoder.ExitCode == 0 && File.Exists(tempPath) && new FileInfo(tempPath).Length > 0)
                {
                    encoderUsed = candidate.Item1;
                    Logger.Info("YoutubeDownload", "Adobe uyumlu H.264 dönüşümü tamamlandı: encoder=" + encoderUsed);
                    break;
                }

                Logger.Warn("YoutubeDownload", candidate.Item1 + " kullanılamadı; sonraki encoder denenecek. " + ExtractMeaningfulError(lastStderr));
            }

            // All encoders failing is not an error for the item: the original download remains and
            // only the info message reports the failure.
            if (encoderUsed == null || !File.Exists(tempPath))
            {
                _item.InfoMessage = "Video indirildi ancak H.264 / AAC MP4 dönüşümü tüm encoder seçeneklerinde başarısız oldu: " + ExtractMeaningfulError(lastStderr);
                Logger.Warn("YoutubeDownload", _item.InfoMessage);
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { }
                return;
            }

            _item.InfoMessage = $"H.264 / AAC MP4 hazır — {encoderUsed}.";
            _onProgress(_item);

            // Kaynak ile hedef aynı yoldaysa dosya File.Replace ile yerinde değiştirilir; değilse
            // çakışmayan bir ada taşınıp eski kaynak silinir.
            var finalTarget = requestedTarget;
            if (string.Equals(currentPath, requestedTarget, StringComparison.OrdinalIgnoreCase))
            {
                // The backup name is cleared first; File.Replace then moves the converted file
                // onto the source path, and the backup of the old source is deleted afterwards.
                var backupPath = currentPath + ".zalvivia_backup";
                try { if (File.Exists(backupPath)) File.Delete(backupPath); }
                catch { }

                File.Replace(tempPath, currentPath, backupPath, ignoreMetadataErrors: true);

                try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }
                finalTarget = currentPath;
            }
            else
            {
                // For a source with another extension, a free name is found by numbering; e.g.
                // converting 'clip.webm' when 'clip.mp4' exists gives 'clip_AE1.mp4', or
                // 'clip_AE2.mp4' if that is taken too.
                if (File.Exists(finalTarget))
                {
                    var suffix = 1;
                    do
                    {
                        finalTarget = Path.Combine(originalDirectory, $"{originalBaseName}_AE{suffix}.mp4");
                        suffix++;
                    } while (File.Exists(finalTarget));
                }

                File.Move(tempPath, finalTarget);
                // The source is deleted only after the move succeeded; a failed delete keeps both
                // files and is only logged.
                try { if (File.Exists(currentPath)) File.Delete(currentPath); }
                catch (Exception ex)
                {
                    Logger.Warn("YoutubeDownload", "Dönüşüm tamamlandı fakat eski kaynak dosya silinemedi (yeni dosya korunuyor): " + ex.Message);
                }
            }

            // The item is pointed at the converted file so verification and the completion log use
            // it.
            _item.ResolvedFileName = Path.GetFileName(finalTarget);
            _item.ProgressPercent = 100;
            _item.EtaText = "00:00";
            _item.InfoMessage = "Video H.264 / AAC MP4 olarak hazırlandı.";
            Logger.Info("YoutubeDownload", "AE uyumlu dönüştürme tamamlandı: " + finalTarget);
        }
        catch (OperationCanceledException)
        {
            // On cancel the temp file is removed and the exception rethrown so StartAsync runs its
            // cancel path.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure keeps the original download and records the reason as info, not as
            // an error.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            _item.InfoMessage = "Video indirildi; H.264 / AAC MP4 dönüşümü tamamlanamadı: " + ex.Message;
            Logger.Warn("YoutubeDownload", _item.InfoMessage);
        }
    }

    /// <summary>
    /// A second yt-dlp run after a successful download that fetches uploaded and automatic
    /// subtitles; its outcome only changes InfoMessage, so the video stays Completed whatever
    /// happens here, except on cancellation.
    /// </summary>
    private async Task DownloadOptionalSubtitlesAsync(CancellationToken token)
    {
        // Defaults to 'tr,en' when no languages are set. --restrict-filenames and the title
        // template cut at 150 characters name the files independently of the video's stem, and
        // --sleep-subtitles 1 pauses between subtitle requests.
        var args = new List<string>
        {
            "--ignore-config",
            "--no-warnings", "--skip-download", "--no-playlist", "--write-subs", "--write-auto-subs",
            "--sub-langs", string.IsNullOrWhiteSpace(_item.SubtitleLangs) ? "tr,en" : _item.SubtitleLangs,
            "--convert-subs", "srt", "--sleep-subtitles", "1",
            "--restrict-filenames", "-o", "%(title).150s.%(ext)s"
        };
        AddProxyArgs(args);
        var ffmpegPath = ExternalToolLocator.BundledFfmpegDirectory;
        if (ffmpegPath != null) { args.Add("--ffmpeg-location"); args.Add(ffmpegPath); }
        args.Add(_item.Url);

        // No --paths is passed, so the relative output template plus this working directory is
        // what puts the subtitles in the destination folder.
        var psi = new ProcessStartInfo
        {
            FileName = ExternalToolLocator.YtDlpPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _item.DestinationFolder
        };
        ExposeDenoToYtDlp(psi);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        try
        {
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                _item.InfoMessage = "Video indirildi; altyazı işlemi başlatılamadı.";
                return;
            }
            // A cancel kills the subtitle run, so it does not outlive the canceled item.
            using var killOnCancel = token.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            // Both streams are read concurrently while waiting, so a full pipe cannot block the
            // process.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(token);
            var stderrTask = proc.StandardError.ReadToEndAsync(token);
            // The wait ends when the process exits, so a cancel cannot drop the kill before it
            // runs; the cancel is then rethrown here.
            await proc.WaitForExitAsync();
            token.ThrowIfCancellationRequested();
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            var output = (stdout + "\n" + stderr).Trim();

            // Success requires exit 0 and none of the 'no subtitles' phrases in the combined
            // output.
            if (proc.ExitCode == 0
                && !output.Contains("no subtitles", StringComparison.OrdinalIgnoreCase)
                && !output.Contains("There are no subtitles", StringComparison.OrdinalIgnoreCase)
                && !output.Contains("does not have subtitles", StringComparison.OrdinalIgnoreCase))
            {
                _item.InfoMessage = "Video ve mevcut altyazılar başarıyla indirildi.";
            }
            else
            {
                // Failure notes are chosen in order: rate limit, missing language, then the ERROR
                // lines or a generic text.
                if (output.Contains("HTTP Error 429", StringComparison.OrdinalIgnoreCase)
                    || output.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
                {
                    _item.InfoMessage = "Video indirildi. Altyazı YouTube tarafından geçici olarak sınırlandı (HTTP 429); video etkilenmedi.";
                }
                else if (output.Contains("no subtitles", StringComparison.OrdinalIgnoreCase)
                         || output.Contains("There are no subtitles", StringComparison.OrdinalIgnoreCase)
                         || output.Contains("does not have subtitles", StringComparison.OrdinalIgnoreCase)
                         || output.Contains("requested languages", StringComparison.OrdinalIgnoreCase))
                {
                    _item.InfoMessage = "Video indirildi. Seçilen dilde altyazı bulunamadı; video normal şekilde kaydedildi.";
                }
                else
                {
                    var meaningful = ExtractMeaningfulError(output);
                    _item.InfoMessage = string.IsNullOrWhiteSpace(meaningful)
                        ? "Video indirildi; altyazı alınamadı. Video dosyası etkilenmedi."
                        : "Video indirildi; altyazı alınamadı: " + meaningful;
                }

                Logger.Warn("YoutubeDownload", "Altyazı indirilemedi (video başarılı): " + _item.InfoMessage);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so StartAsync treats it as a cancel rather than a subtitle
            // note.
            throw;
        }
        catch (Exception ex)
        {
            _item.InfoMessage = "Video indirildi; altyazı alınamadı: " + ex.Message;
            Logger.Warn("YoutubeDownload", _item.InfoMessage);
        }
        finally
        {
            // Reports the updated note in every case.
            _onProgress(_item);
        }
    }

    // Belirli bir yükseklik için H.264/AAC öncelikli, giderek gevşeyen bir format seçici üretir.
    private static string QualitySelectorFor(int height) =>
        $"bestvideo[height={height}][vcodec^=avc1]+bestaudio[acodec^=mp4a]/" +
        $"bestvideo[height={height}]+bestaudio/" +
        $"bestvideo[height<={height}]+bestaudio/best[height<={height}]/best";

    /// <summary>
    /// Videoyu indirmeden yt-dlp <c>-j</c> çıktısından kalite, MP3 ve altyazı seçeneklerini listeler.
    /// Yardımcı ses/altyazı manifestleri reddedilir; hata durumunda null döner.
    /// </summary>
    public static async Task<YoutubeFormatsResult?> ListFormatsAsync(string url, CancellationToken token)
    {
        // URLs that look like audio or subtitle manifests are rejected before any process starts.
        if (IsLikelyAuxiliaryManifestUrl(url))
        {
            Logger.Info("YoutubeDownloadService", "Yardımcı audio/subtitle manifesti video adayı olarak reddedildi: " + url);
            return null;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ExternalToolLocator.YtDlpPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            ExposeDenoToYtDlp(psi);
            psi.ArgumentList.Add("--ignore-config");
            psi.ArgumentList.Add("-j");
            psi.ArgumentList.Add("--no-warnings");
            psi.ArgumentList.Add("--no-playlist");
            AddProxyArgs(psi.ArgumentList);
            psi.ArgumentList.Add(url);

            using var proc = Process.Start(psi);
            if (proc == null)
                return null;

            var output = await proc.StandardOutput.ReadToEndAsync(token);
            var stderr = await proc.StandardError.ReadToEndAsync(token);
            await proc.WaitForExitAsync(token);

            // A non-zero exit or empty output logs stderr and returns null.
            if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                Logger.Warn("YoutubeDownloadService", $"yt-dlp format listeleme başarısız (çıkış kodu {proc.ExitCode}) ← {url}\n{stderr.Trim()}");
                return null;
            }

            // With --no-playlist, -j prints a single JSON object, taken from the first non-empty
            // line.
            var jsonLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (jsonLine == null)
                return null;

            using var doc = System.Text.Json.JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;
            // The title falls back to the URL when it is missing or null.
            var title = root.TryGetProperty("title", out var titleEl)
                ? titleEl.GetString() ?? url
                : url;

            var video = new List<YoutubeFormatOption>();
            // The reversed comparer keeps unique heights sorted from highest to lowest.
            var heights = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));

            if (root.TryGetProperty("formats", out var formatsEl) && formatsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var fmt in formatsEl.EnumerateArray())
                {
                    // Formats with no video codec or 'none' are audio-only and add no height;
                    // non-numeric heights are skipped.
                    var vcodec = fmt.TryGetProperty("vcodec", out var v) ? v.GetString() : null;
                    if (string.IsNullOrEmpty(vcodec) || vcodec == "none")
                        continue;
                    if (fmt.TryGetProperty("height", out var heightEl) && heightEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        heights.Add(heightEl.GetInt32());
                }
            }

            // The list always starts with the automatic-best option and has the MP3 entry after
            // the heights, whatever formats were found.
            video.Add(new YoutubeFormatOption
            {
                Id = "quality:best",
                Kind = "video",
                Label = "Video dosyası, otomatik en yüksek kalite"
            });
            foreach (var h in heights)
            {
                // Badges by threshold: 4320 and up 8K, 2160 4K, 1440 QHD, 720 HD, else none; e.g.
                // heights 2160, 1080, 1080, 360 yield '2160p 4K', '1080p HD' and '360p'.
                var qualityBadge = h >= 4320 ? " 8K" : h >= 2160 ? " 4K" : h >= 1440 ? " QHD" : h >= 720 ? " HD" : "";
                video.Add(new YoutubeFormatOption
                {
                    Id = $"quality:{h}",
                    Kind = "video",
                    Label = $"Video dosyası, kalite {h}p{qualityBadge}"
                });
            }

            video.Add(new YoutubeFormatOption
            {
                Id = "audio:mp3",
                Kind = "audio",
                Label = "MP3 dosyası (sadece ses)"
            });

            var originalLanguage = root.TryGetProperty("language", out var langEl) ? langEl.GetString() : null;
            // Every uploaded subtitle language becomes a manual option, in the order the JSON
            // lists them.
            if (root.TryGetProperty("subtitles", out var subsEl) && subsEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var lang in subsEl.EnumerateObject())
                {
                    video.Add(new YoutubeFormatOption
                    {
                        Id = $"sub:{lang.Name}:manual",
                        Kind = "subtitle",
                        Label = $"TTML dosyası, {lang.Name.ToUpperInvariant()} subtitles"
                    });
                }
            }

            // Automatic captions are offered only for the video's original language, and only when
            // that key exists in automatic_captions.
            if (!string.IsNullOrEmpty(originalLanguage)
                && root.TryGetProperty("automatic_captions", out var asrEl)
                && asrEl.ValueKind == System.Text.Json.JsonValueKind.Object
                && asrEl.TryGetProperty(originalLanguage, out _))
            {
                video.Add(new YoutubeFormatOption
                {
                    Id = $"sub:{originalLanguage}:auto",
                    Kind = "subtitle",
                    Label = $"TTML dosyası, {originalLanguage.ToUpperInvariant()} subtitles (ASR)"
                });
            }

            // The ids use the same forms that ParseFormatOptionId reads back.
            return new YoutubeFormatsResult { Title = title, Items = video };
        }
        catch (Exception ex)
        {
            Logger.Warn("YoutubeDownloadService", $"Format listeleme beklenmedik hata ← {url}\n{ex}");
            return null;
        }
    }

    /// <summary>
    /// Matches whole tokens in the lowercased path and query, delimited before by '/', '_', '-' or
    /// '.', and after by those, '?', '=', '&amp;' or the end. E.g. '/hls/audio_128/index.m3u8'
    /// matches, while '/context/' does not because 'text' follows a letter. Non-absolute URLs are
    /// never rejected.
    /// </summary>
    private static bool IsLikelyAuxiliaryManifestUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
            return false;

        var pathAndQuery = (parsed.AbsolutePath + "?" + parsed.Query).ToLowerInvariant();
        return System.Text.RegularExpressions.Regex.IsMatch(
            pathAndQuery,
            @"(?:^|[/_\-.])(sublist[_-]?aud\d*|audio|aud\d*|subtitle|subtitles|caption|captions|text|vtt)(?:[/_\-.?=&]|$)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Format seçenek kimliğini ('quality:best', 'quality:&lt;yükseklik&gt;', 'audio:mp3',
    /// 'sub:&lt;dil&gt;:manual|auto') yt-dlp format seçicisine ya da altyazı diline çevirir.
    /// Tanınmayan kimlikte tüm alanlar boş döner.
    /// </summary>
    public static (string? FormatArg, string? SubLang, bool SubAuto) ParseFormatOptionId(string? id)
    {
        // Examples: 'quality:best' gives the Best selector, 'quality:1080' a 1080 selector,
        // 'quality:99' or 'quality:abc' all nulls, 'audio:mp3' the audio-only selector,
        // 'sub:en:auto' gives (null, 'en', true), and 'sub:en' all nulls because the third part is
        // required.
        if (string.IsNullOrWhiteSpace(id))
            return (null, null, false);

        // Empty segments are dropped and each part trimmed, so ' quality : 720 ' is read like
        // 'quality:720'.
        var parts = id.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2 && parts[0] == "quality")
        {
            if (parts[1] == "best")
                return (FormatStringFor(YoutubeQuality.Best), null, false);
            // Heights outside 144..8640 are rejected; the selector asks for that exact height
            // first, then any lower one.
            if (int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var height) && height is >= 144 and <= 8640)
                return (QualitySelectorFor(height), null, false);
            return (null, null, false);
        }

        if (parts.Length >= 2 && parts[0] == "audio" && parts[1] == "mp3")
            return (AudioOnlySelector, null, false);

        // Language codes longer than 32 characters are rejected; any third part other than 'auto'
        // means uploaded subtitles.
        if (parts.Length >= 3 && parts[0] == "sub" && parts[1].Length <= 32)
            return (null, parts[1], parts[2] == "auto");

        return (null, null, false);
    }

    /// <summary>
    /// İndirme aracının bildirdiği dosya adını mutlak yola çevirip, iptal sonrası artık
    /// temizliği için takip listesine ekler.
    /// </summary>
    private void TrackDestination(string fileName)
    {
        // Relative names are resolved against the destination folder; repeated paths are ignored
        // by TryAdd.
        if (string.IsNullOrWhiteSpace(fileName)) return;
        var fullPath = Path.IsPathRooted(fileName)
            ? fileName
            : Path.Combine(_item.DestinationFolder, fileName);
        _seenDestinationPaths.TryAdd(fullPath, 0);
    }

    /// <summary>
    /// Öğenin geçici çalışma klasörünü yalnızca uygulamanın YouTube temp kökü altındaysa siler;
    /// boş kalan üst klasörleri de kaldırır.
    /// </summary>
    private void CleanupWorkingFolder(bool deleteContents)
    {
        // Deletion is limited to folders under the fixed YouTube temp root in the local
        // application data folder; anything else is only logged.
        if (string.IsNullOrWhiteSpace(_item.WorkingFolder)) return;
        try
        {
            var folder = Path.GetFullPath(_item.WorkingFolder);
            var allowedRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zalvivia Download Manager", "Temp", "YouTube"));
            // The root gets a trailing separator so a sibling folder such as '...\YouTubeOld'
            // cannot pass the prefix test.
            var rootPrefix = allowedRoot.EndsWith(Path.DirectorySeparatorChar)
                ? allowedRoot
                : allowedRoot + Path.DirectorySeparatorChar;
            if (!folder.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn("YoutubeDownload", $"Çalışma klasörü güvenli temp kökü dışında; silme atlandı: {folder}");
                return;
            }

            if (Directory.Exists(folder))
            {
                // With deleteContents the whole tree is removed; otherwise the folder goes only if
                // it is already empty.
                if (deleteContents)
                    Directory.Delete(folder, recursive: true);
                else if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }

            // The parent and then the grandparent are each removed only when empty, so per-item
            // folders do not pile up.
            if (Path.GetDirectoryName(folder) is { } itemDir && Directory.Exists(itemDir)
                && !Directory.EnumerateFileSystemEntries(itemDir).Any())
            {
                Directory.Delete(itemDir);
            }

            if (Path.GetDirectoryName(Path.GetDirectoryName(folder)) is { } appDir && Directory.Exists(appDir)
                && !Directory.EnumerateFileSystemEntries(appDir).Any())
                Directory.Delete(appDir);
        }
        catch (Exception ex)
        {
            // Cleanup problems never fail the download; they are only logged.
            Logger.Warn("YoutubeDownload", $"Çalışma klasörü temizlenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes leftovers next to each tracked path after a cancel; when nothing was tracked,
    /// nothing is touched, not even the item's main file.
    /// </summary>
    private void CleanupPartialFiles()
    {
        if (_seenDestinationPaths.Count == 0)
            return;

        // Suffixes appended to each tracked path; the one containing '*' is used as a search
        // pattern for fragment files.
        var extensions = new[] { ".part", ".ytdl", ".part-Frag*.part", ".temp.mp4", ".temp.webm" };

        foreach (var destinationPath in _seenDestinationPaths.Keys)
        {
            foreach (var ext in extensions)
            {
                try
                {
                    if (ext.Contains('*'))
                    {
                        // E.g. for a tracked 'D:\Videos\clip.mp4' the pattern
                        // 'clip.mp4.part-Frag*.part' removes every fragment file of that stream.
                        var dir = Path.GetDirectoryName(destinationPath);
                        var baseName = Path.GetFileName(destinationPath);
                        var pattern = baseName + ext;
                        if (dir == null || !Directory.Exists(dir)) continue;
                        foreach (var file in Directory.EnumerateFiles(dir, pattern))
                        {
                            File.Delete(file);
                        }
                    }
                    else
                    {
                        // The other suffixes form one exact name, e.g. 'clip.mp4.part'.
                        var path = destinationPath + ext;
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged and the loop continues with the
                    // rest.
                    Logger.Warn("YoutubeDownload", $"Kalıntı dosya silinemedi ({destinationPath}{ext}): {ex.Message}");
                }
            }
        }

        // İndirme %100'e ulaşmadan iptal edildiyse yarım kalan nihai dosya da silinir.
        var currentPath = _item.FullPath;
        // A progress of 100 protects a finished file, for instance one reported as already
        // downloaded, which sets 100.
        if (currentPath is not null && File.Exists(currentPath) && _item.ProgressPercent < 100)
        {
            try { File.Delete(currentPath); }
            catch (Exception ex)
            {
                Logger.Warn("YoutubeDownload", "Yarım kalan nihai dosya silinemedi (" + currentPath + "): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Parses one line from either stream. Only the structured progress line returns early; any
    /// other line is tested against all remaining patterns, so one line can update several fields.
    /// </summary>
    private void HandleLine(string line)
    {
        var selectedFormatMatch = SelectedFormatRegex.Match(line);
        if (selectedFormatMatch.Success)
        {
            var height = selectedFormatMatch.Groups["height"].Value;
            // A numeric height is labeled 8K from 4320, 4K from 2160, else plain; 'NA' falls back
            // to the best-quality text.
            var dimensionsText = int.TryParse(height, out var selectedHeight)
                ? (selectedHeight >= 4320 ? $"8K {selectedHeight}p" : selectedHeight >= 2160 ? $"4K {selectedHeight}p" : $"{selectedHeight}p")
                : "en yüksek kalite";
            _item.InfoMessage = $"Seçildi: {dimensionsText}; video akışı indirilmeye hazırlanıyor…";
            _onProgress(_item);
        }

        var structuredProgressMatch = StructuredProgressRegex.Match(line);
        if (structuredProgressMatch.Success)
        {
            var videoCodec = structuredProgressMatch.Groups["vcodec"].Value;
            var audioCodec = structuredProgressMatch.Groups["acodec"].Value;
            // The 'none' codec tells which stream is running: no video means audio, no audio means
            // video, and both present means a single combined stream.
            _item.InfoMessage = videoCodec.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? "Ses indiriliyor…"
                : audioCodec.Equals("none", StringComparison.OrdinalIgnoreCase)
                    ? "Video indiriliyor…"
                    : "Medya indiriliyor…";
            if (double.TryParse(structuredProgressMatch.Groups["pct"].Value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var structuredPct))
            {
                var audioOnlyStep = videoCodec.Equals("none", StringComparison.OrdinalIgnoreCase);
                // The video or combined stream fills 0–85% and an audio-only stream 85–95%; e.g.
                // 'avc1|none| 42.0%|…' gives 35.7 and 'none|mp4a| 50.0%|…' gives 90. Merging later
                // lifts it to at least 97.
                _item.ProgressPercent = audioOnlyStep ? 85 + structuredPct * 0.10 : structuredPct * 0.85;
            }
            _item.SpeedText = structuredProgressMatch.Groups["speed"].Value.Trim();
            _item.EtaText = structuredProgressMatch.Groups["eta"].Value.Trim();
            _onProgress(_item);
            // Returns so the plain '[download] NN%' parsing below cannot overwrite the scaled
            // value.
            return;
        }

        var finalPathMatch = FinalPathRegex.Match(line);
        if (finalPathMatch.Success)
        {
            // The after_move print gives the final absolute path, which is tracked as it is.
            var finalPath = finalPathMatch.Groups["path"].Value.Trim();
            _item.ResolvedFileName = Path.GetFileName(finalPath);
            TrackDestination(finalPath);
        }

        // Retry-like lines change only the message; the download itself continues.
        if (RetryRegex.IsMatch(line))
        {
            _item.InfoMessage = "Yeniden bağlanıyor…";
            _onProgress(_item);
        }

        var destMatch = DestinationRegex.Match(line);
        if (destMatch.Success)
        {
            var file = destMatch.Groups["path"].Value.Trim();
            _item.ResolvedFileName = Path.GetFileName(file);
            // Only the file name is tracked, which TrackDestination resolves against the
            // destination folder.
            TrackDestination(_item.ResolvedFileName!);
        }

        var mergerMatch = MergerRegex.Match(line);
        if (mergerMatch.Success)
        {
            _item.InfoMessage = "Video ve ses kayıpsız birleştiriliyor…";
            // Math.Max keeps progress from moving backwards when it was already higher.
            _item.ProgressPercent = Math.Max(_item.ProgressPercent, 97);
            _item.ResolvedFileName = Path.GetFileName(mergerMatch.Groups["path"].Value.Trim());
            TrackDestination(_item.ResolvedFileName!);
        }

        var alreadyMatch = AlreadyDownloadedRegex.Match(line);
        if (alreadyMatch.Success)
        {
            _item.ResolvedFileName = Path.GetFileName(alreadyMatch.Groups["path"].Value.Trim());
            // An already downloaded file counts as finished, which also keeps CleanupPartialFiles
            // from deleting it after a cancel.
            _item.ProgressPercent = 100;
        }

        var pctMatch = PercentRegex.Match(line);
        if (pctMatch.Success)
        {
            // Plain '[download] NN%' lines set the raw percentage without scaling; speed and ETA
            // are read from the same line when present.
            if (double.TryParse(pctMatch.Groups["pct"].Value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var pct))
            {
                _item.ProgressPercent = pct;
            }

            var speedMatch = SpeedRegex.Match(line);
            if (speedMatch.Success) _item.SpeedText = speedMatch.Groups["speed"].Value;

            var etaMatch = EtaRegex.Match(line);
            if (etaMatch.Success) _item.EtaText = etaMatch.Groups["eta"].Value;

            _onProgress(_item);
        }
    }

    private static string ExtractMeaningfulError(string stderr)
    {
        // E.g. 'WARNING: a\nERROR: b\nERROR: c' gives 'ERROR: b | ERROR: c'; with no ERROR lines
        // the whole trimmed text is returned, and blank input gives a generic message.
        var errorLines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (errorLines.Count > 0) return string.Join(" | ", errorLines);
        return !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Bilinmeyen bir hata oluştu (yt-dlp).";
    }

    /// <summary>
    /// Matches lines such as '[download]  45.3% of 10.00MiB'; the value may have decimals.
    /// </summary>
    private static readonly Regex PercentRegex = new(@"\[download\]\s+(?<pct>\d{1,3}(?:\.\d+)?)%",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures text such as '2.50MiB/s' or 'Unknown speed' after 'at'.
    /// </summary>
    private static readonly Regex SpeedRegex = new(@"at\s+(?<speed>[\d.]+\s?\w+/s|Unknown speed)",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures colon-separated times such as '00:12', or the word 'Unknown'.
    /// </summary>
    private static readonly Regex EtaRegex = new(@"ETA\s+(?<eta>[\d:]+|Unknown)",
        RegexOptions.Compiled);

    /// <summary>
    /// Everything after 'Destination:' up to the end of the line is the path.
    /// </summary>
    private static readonly Regex DestinationRegex = new(@"^\[download\]\s+Destination:\s+(?<path>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The path is taken from inside the quotes of the merger line.
    /// </summary>
    private static readonly Regex MergerRegex = new(@"^\[Merger\]\s+Merging formats into\s+""(?<path>.+)""$",
        RegexOptions.Compiled);

    /// <summary>
    /// The path is everything between '[download]' and the closing phrase.
    /// </summary>
    private static readonly Regex AlreadyDownloadedRegex = new(@"^\[download\]\s+(?<path>.+)\s+has already been downloaded$",
        RegexOptions.Compiled);

    // after_move aşamasında "__ZALVIVIA_FINAL__<mutlak yol>" olarak yazdırılan nihai dosya yolu.
    private static readonly Regex FinalPathRegex = new(@"^__ZALVIVIA_FINAL__(?<path>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive and unanchored, so it fires anywhere in a line, including on HTTP 403, 429
    /// and 5xx errors.
    /// </summary>
    private static readonly Regex RetryRegex = new(@"Retrying|Got error|HTTP Error (?:403|429|5\d\d)|timed out|connection reset",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Fields follow the --progress-template order in BuildArguments: video codec, audio codec,
    /// percent, speed, ETA; leading spaces before each value are allowed.
    /// </summary>
    private static readonly Regex StructuredProgressRegex = new(
        @"^__ZALVIVIA_PROGRESS__(?<vcodec>[^|]*)\|(?<acodec>[^|]*)\|\s*(?<pct>[\d.]+)%\|\s*(?<speed>[^|]*)\|\s*(?<eta>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches the before_dl print: height as digits or NA, video codec, audio codec and format id;
    /// only the height is used.
    /// </summary>
    private static readonly Regex SelectedFormatRegex = new(
        @"^__ZALVIVIA_FORMAT__(?<height>\d+|NA)\|(?<vcodec>[^|]*)\|(?<acodec>[^|]*)\|(?<format>.*)$",
        RegexOptions.Compiled);
}
