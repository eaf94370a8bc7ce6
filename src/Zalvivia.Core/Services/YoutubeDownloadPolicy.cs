/*
 * Rules YoutubeDownloadService follows around a yt-dlp run: the output name reserved in the
 * destination folder, the per-item working folder, which failures are worth a fresh run with
 * another player client and how long to wait first, and the wording of a final error.
 */
using System.Text.RegularExpressions;

namespace Zalvivia.Core.Services;

public static class YoutubeDownloadPolicy
{
    /// <summary>Runs in all, the first included.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Expired stream addresses, dropped connections and server errors; private, removed or
    /// sign-in-only videos do not match and end at once.
    /// </summary>
    private static readonly Regex TransientFailure = new(
        @"HTTP Error (?:403|5\d\d)|timed out|connection reset|Connection aborted|IncompleteRead|Got error|Unable to download (?:video data|webpage)|fragment \d+ not found|Temporary failure",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A file-safe stem from the title, numbered " (1)", " (2)"… while any file already starts
    /// with it, so a new run never writes over an earlier download. Returns the full path without
    /// an extension.
    /// </summary>
    public static string ReserveOutputStem(string destinationFolder, string? title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var cleaned = new string((title ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        if (cleaned.Length > 150) cleaned = cleaned[..150].TrimEnd();
        if (cleaned.Length == 0) cleaned = "YouTube Video";

        var stem = cleaned;
        for (var n = 1; Directory.Exists(destinationFolder)
                        && Directory.EnumerateFiles(destinationFolder, stem + ".*").Any(); n++)
            stem = $"{cleaned} ({n})";
        return Path.Combine(destinationFolder, stem);
    }

    /// <summary>
    /// …\Zalvivia Download Manager\Temp\YouTube\{id}\work, the only tree the service's cleanup
    /// deletes from.
    /// </summary>
    public static string GetWorkingFolder(string itemId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zalvivia Download Manager", "Temp", "YouTube", itemId, "work");

    /// <summary>attempt counts the run that just failed, from 1.</summary>
    public static bool ShouldRefreshAndRetry(int attempt, string stderr) =>
        attempt < MaxAttempts && TransientFailure.IsMatch(stderr ?? "");

    /// <summary>2 s, then 4 s, …, plus the jitter, at most 30 s.</summary>
    public static TimeSpan RetryDelay(int retryIndex, int jitterMilliseconds) =>
        TimeSpan.FromMilliseconds(Math.Min(30_000, 2000 * Math.Pow(2, Math.Max(0, retryIndex)) + Math.Max(0, jitterMilliseconds)));

    /// <summary>The first run keeps yt-dlp's own client choice; each retry forces another.</summary>
    public static string? PlayerClientForAttempt(int attempt) => attempt switch
    {
        <= 0 => null,
        1 => "tv",
        _ => "mweb"
    };

    public static string StrategyForAttempt(int attempt) =>
        PlayerClientForAttempt(attempt) is { } client ? "player_client=" + client : "varsayılan istemci";

    /// <summary>Known yt-dlp errors get a message saying what to do; anything else is kept.</summary>
    public static string ActionableFinalError(string error)
    {
        if (error.Contains("Sign in to confirm", StringComparison.OrdinalIgnoreCase))
            return "YouTube bu indirme için oturum doğrulaması istiyor. Bir süre sonra yeniden deneyin. (" + error + ")";
        if (error.Contains("Private video", StringComparison.OrdinalIgnoreCase))
            return "Bu video özel; yalnızca sahibinin izin verdiği hesaplar açabilir.";
        if (error.Contains("Video unavailable", StringComparison.OrdinalIgnoreCase))
            return "Video kullanılamıyor (kaldırılmış ya da bölgenizde engelli olabilir).";
        if (error.Contains("HTTP Error 429", StringComparison.OrdinalIgnoreCase))
            return "YouTube çok fazla istek nedeniyle geçici olarak sınırladı (HTTP 429). Biraz bekleyip yeniden deneyin.";
        if (error.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) && error.Contains("not found", StringComparison.OrdinalIgnoreCase))
            return "FFmpeg bulunamadı; Zalvivia Doctor'dan video araçlarını onarın.";
        return error;
    }

    /// <summary>Titles can carry links and tokens, so they pass the log redaction first.</summary>
    public static string RedactSensitive(string? value) => Logger.SanitizeMessage(value);
}
