/*
 * Writes timestamped diagnostic lines to a local file per calendar day, passing each message
 * through a redaction step that shortens URLs and blanks header and token values. Init is meant to
 * start a session: it creates the folder, rewrites existing zalvivia-*.log files once through the same
 * redaction, deletes stale files and appends a session header. Info, Warn and both Error overloads
 * go through Write, which redacts and formats the text. WriteRaw then appends it under one lock.
 * Errors while creating the folder or touching files are caught and ignored.
 */
using System;
using System.IO;
using System.Text;

namespace Zalvivia.Core.Services;

/// <summary>
/// Uygulama-içi teşhis günlüğü. %AppData%\Zalvivia\logs\zalvivia-YYYY-AA-GG.log dosyasına
/// YALNIZCA Logger aracılığıyla yazılan satırlar düşer. Uygulama bu günlüklere
/// dışarıya veri GÖNDERMEZ — yalnızca kendi yerele yazar.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Serializes appends within this process so lines written by concurrent threads do not
    /// interleave in the file.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Zalvivia", "logs");
    /// <summary>
    /// CleanupOldLogs deletes log files whose last write time is older than this many days.
    /// </summary>
    private const int RetentionDays = 14;

    /// <summary>Varlığı, eski günlüklerin mahremiyet dönüşümünün bu sürümde tamamlandığını gösterir.</summary>
    private const string PrivacyFormatMarker = ".privacy-v2";

    // Geçerli günün log dosyası; gece yarısı sınırında otomatik olarak değişir.
    private static string CurrentLogFile =>
        Path.Combine(LogDirectory, $"zalvivia-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Günlük klasörünün tam yolu — GUI'den "günlüğü aç" için.</summary>
    public static string LogFolderPath => LogDirectory;

    /// <summary>
    /// Oturum başlangıcı. Eski günlükleri mahremiyet biçimine dönüştürür,
    /// 14 günden eski dosyaları siler ve oturum başlığını yazar.
    /// </summary>
    public static void Init(string appVersion)
    {
        // Stays false if CreateDirectory or migration throws, so the warning below is still
        // logged.
        var migrated = false;
        try
        {
            Directory.CreateDirectory(LogDirectory);
            migrated = MigrateLegacyLogs(LogDirectory);
            CleanupOldLogs();
        }
        catch { /* günlük klasörü açılamazsa sessizce geç */ }

        var header = new StringBuilder();
        header.AppendLine();
        header.AppendLine(new string('=', 70));
        header.AppendLine($"Zalvivia oturumu başladı — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        header.AppendLine($"Sürüm: {appVersion}");
        header.AppendLine($"İşletim Sistemi: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
        header.AppendLine($".NET: {Environment.Version}");
        header.AppendLine($"Makine: {Environment.MachineName} | Kullanıcı: {Environment.UserName}");
        header.AppendLine(new string('=', 70));
        // The header goes through WriteRaw rather than Write, so it is not redacted and the
        // machine and user names are written as they are.
        WriteRaw(header.ToString());

        if (!migrated)
        {
            // Logged after the header so the failure line appears inside the new session block.
            Warn("LogPrivacyMigration", "legacy_cleanup=failed action=continue scope=zalvivia-logs-only");
        }
    }

    public static void Info(string category, string message) => Write(LogLevel.Info, category, message);
    public static void Warn(string category, string message) => Write(LogLevel.Warn, category, message);
    public static void Error(string category, string message) => Write(LogLevel.Error, category, message);

    /// <summary>
    /// A match runs until whitespace, a quote or an angle bracket. Trailing punctuation is split
    /// off later in SanitizeMessage.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UrlPattern = new(
        @"https?://[^\s\""'<>]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The inline m flag makes the pattern work per line, so everything after "Authorization:" up
    /// to the line break is replaced. Exceeding the 100 ms timeout throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HeaderSecretPattern = new(
        @"(?im)(?<key>authorization|proxy-authorization|cookie|set-cookie)\s*:\s*[^\r\n]+",
        System.Text.RegularExpressions.RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Optional quotes around the key and value are consumed, so "token": "abc" becomes
    /// token:[redacted]. In token=abc&amp;x=1 the value stops at '&amp;', giving
    /// token=[redacted]&amp;x=1.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SecretPattern = new(
        @"(?ix)[""']?(?<key>jwt|sig|signature|token|access_token|refresh_token|id_token|api[_-]?key)[""']?\s*(?<sep>[:=])\s*[""']?(?<value>[^\s,;""'}&]+)[""']?",
        System.Text.RegularExpressions.RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    public static string SanitizeUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return "[invalid-url]";
        try
        {
            var path = Uri.UnescapeDataString(uri.AbsolutePath);
            // Unescaping can turn %3F or %23 into '?' or '#', so the path is cut again at those
            // characters.
            var cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) path = path[..cut];
            var name = Path.GetFileName(path);
            // Replaces control characters, such as an unescaped %0A, so the name cannot split a
            // log line.
            name = System.Text.RegularExpressions.Regex.Replace(name, @"[\x00-\x1f\x7f]", "_");
            var authority = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : $":{uri.Port}");
            return string.IsNullOrWhiteSpace(name) ? authority + "/" : authority + "/…/" + name;
        }
        catch { return uri.Scheme + "://" + uri.Host + "/"; }
    }

    public static void Error(string category, Exception ex, string? context = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(context)) sb.AppendLine(context);
        var current = ex;
        for (int depth = 0; current != null; depth++)
        {
            // Each inner exception is indented two more spaces. Depth 1 gives "  → iç istisna: "
            // before the type name.
            var pad = depth == 0 ? "" : new string(' ', depth * 2) + "→ iç istisna: ";
            sb.AppendLine($"{pad}{current.GetType().Name}: {current.Message}");
            current = current.InnerException;
        }
        // Only the outermost exception's stack trace is appended.
        sb.Append(ex.StackTrace);
        Write(LogLevel.Error, category, sb.ToString());
    }

    private static void Write(LogLevel level, string category, string message)
    {
        // Only the message is redacted. The category is written exactly as passed.
        message = SanitizeMessage(message);
        // The tags are padded to the same width so the category column lines up.
        var tag = level switch
        {
            LogLevel.Info => "BİLGİ ",
            LogLevel.Warn => "UYARI ",
            LogLevel.Error => "HATA  ",
            _ => "?     "
        };
        WriteRaw($"[{DateTime.Now:HH:mm:ss.fff}] [{tag}] [{category}] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Günlüğe yazılan metinden URL ayrıntılarını, yetki başlıklarını ve token
    /// değerlerini ayıklar. Yalnızca günlüğe yazma yolunu etkiler.
    /// </summary>
    public static string SanitizeMessage(string? message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        var redacted = UrlPattern.Replace(message, match =>
        {
            var value = match.Value;
            var trimmed = value.TrimEnd('.', ',', ';', ')');
            var suffix = value[trimmed.Length..];
            return SanitizeUrl(trimmed) + suffix;
        });
        // Runs after URL shortening. The header key keeps the casing it had in the text.
        redacted = HeaderSecretPattern.Replace(redacted, m => m.Groups["key"].Value + ": [redacted]");
        redacted = SecretPattern.Replace(redacted,
            m => m.Groups["key"].Value + m.Groups["sep"].Value + "[redacted]");
        return redacted;
    }

    /// <summary>
    /// Passing LogDirectory as the owned folder means any other directory returns false.
    /// </summary>
    public static bool MigrateLegacyLogs(string directory) => MigrateLegacyLogs(directory, LogDirectory);

    internal static bool MigrateLegacyLogs(string directory, string expectedOwnedDirectory)
    {
        try
        {
            var ownedFull = Path.GetFullPath(expectedOwnedDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            // Both paths are made absolute and stripped of a trailing separator, then compared
            // case-insensitively. A mismatch returns false before any file is touched.
            if (!string.Equals(ownedFull, full, StringComparison.OrdinalIgnoreCase)) return false;

            var info = new DirectoryInfo(full);
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;

            var marker = Path.Combine(full, PrivacyFormatMarker);
            // The marker makes the rewrite happen once per folder. Later calls return true without
            // reading any logs.
            if (File.Exists(marker)) return true;

            foreach (var file in Directory.EnumerateFiles(full, "zalvivia-*.log", SearchOption.TopDirectoryOnly))
            {
                if (new FileInfo(file).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var original = File.ReadAllText(file, Encoding.UTF8);
                var sanitized = SanitizeMessage(original);
                // A file is rewritten only when redaction changed its text.
                if (!string.Equals(original, sanitized, StringComparison.Ordinal))
                    File.WriteAllText(file, sanitized, Encoding.UTF8);
            }

            // The marker is written only after every file succeeded. If any file throws, no marker
            // is written and the next Init tries again.
            File.WriteAllText(marker, "privacy-log-format=v2" + Environment.NewLine, Encoding.ASCII);
            return true;
        }
        catch { return false; }
    }

    private static void WriteRaw(string text)
    {
        try
        {
            lock (FileLock)
            {
                // Creates the folder again on each write in case it was removed after Init.
                Directory.CreateDirectory(LogDirectory);
                // The file name is computed on each call, so lines written after midnight go to
                // the next day's file.
                File.AppendAllText(CurrentLogFile, text, Encoding.UTF8);
            }
        }
        catch { /* günlüğe yazılamazsa sessizce geç */ }
    }

    private static void CleanupOldLogs()
    {
        try
        {
            // Age is judged by last write time, not by the date in the file name.
            var threshold = DateTime.Now.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(LogDirectory, "zalvivia-*.log"))
            {
                if (File.GetLastWriteTime(file) < threshold)
                    File.Delete(file);
            }
        }
        catch { /* eski dosyalar silinemezse sessizce geç */ }
    }
}
