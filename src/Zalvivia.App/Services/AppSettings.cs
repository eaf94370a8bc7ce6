/*
 * Holds the app's persisted settings as one shared instance. Current loads settings.json from the
 * roaming AppData folder on first access, and later calls return that same object, so edits stay
 * in memory until Save serializes Current back. Loading falls back to a fresh default instance
 * when the file is absent, unreadable or holds JSON null. Saving writes a temporary file that then
 * replaces settings.json, and both paths swallow I/O and parse errors.
 */
using System.IO;
using System.Text.Json;

namespace Zalvivia.App.Services;

/// <summary>
/// Uygulama genelinde kullanılan ayar sınıfı. Ayarlar %AppData%\Zalvivia\settings.json dosyasında
/// saklanır.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Lock object so that concurrent Save calls in this process write the file one at a time.
    /// </summary>
    private static readonly object SaveGate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Zalvivia",
        "settings.json");

    public string? DefaultDownloadFolder { get; set; }
    public bool DarkMode { get; set; }
    /// <summary>
    /// The initializers also act as defaults for properties missing from the JSON, because the
    /// deserializer creates the object with the parameterless constructor and only sets the
    /// properties present.
    /// </summary>
    public bool ShowCompletionDialog { get; set; } = true;
    public string? AllowedExtensionIds { get; set; }
    public bool OrganizeByCategory { get; set; } = true;
    public int DefaultSegmentCount { get; set; } = 8;
    public int MaxDownloadSpeedKBps { get; set; } = 0;
    public bool ClipboardMonitorEnabled { get; set; } = true;
    public bool NativeNetworkIntegrationEnabled { get; set; }
    public bool UserModeNetworkCorrelationEnabled { get; set; }

    /// <summary>Yerel ağ entegrasyonu kapalıyken, ayar ya da uygulama klasöründeki işaret dosyası ile açılır.</summary>
    public static bool IsUserModeNetworkCorrelationEffective =>
        !Current.NativeNetworkIntegrationEnabled
        && (Current.UserModeNetworkCorrelationEnabled
            || File.Exists(Path.Combine(AppContext.BaseDirectory, "INTERNAL-FREE-NETWORK-CORRELATION.enabled")));

    public bool ProxyEnabled { get; set; }
    public string ProxyAddress { get; set; } = "";
    public int ProxyPort { get; set; } = 8080;
    public string ProxyType { get; set; } = "http";
    public string ProxyUsername { get; set; } = "";
    public string ProxyPassword { get; set; } = "";
    public bool HasShownTrayHint { get; set; }
    public DateTime? LastYtDlpAutoUpdateUtc { get; set; }
    public DateTime? LastAppUpdateCheckUtc { get; set; }

    /// <summary>Zalvivia indirmeleri için varsayılan indirme kökü.</summary>
    public static string ZalviviaDownloadsRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "ZALVIVIA İLE İNDİRİLENLER");

    /// <summary>Kayıtlı indirme klasörü boşsa ya da kullanıcının genel Downloads klasörüyse
    /// Zalvivia'ya ait alt klasör kullanılır.</summary>
    public string ResolvedDefaultDownloadFolder
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DefaultDownloadFolder))
                return ZalviviaDownloadsRoot;

            try
            {
                // Both paths are made absolute, stripped of trailing separators and compared
                // case-insensitively, so "…\Downloads\" matches the profile Downloads folder and
                // maps to ZalviviaDownloadsRoot. A path that GetFullPath rejects also falls back to
                // it.
                var configured = Path.GetFullPath(DefaultDownloadFolder.Trim())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var publicRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(configured, publicRoot, StringComparison.OrdinalIgnoreCase))
                    return ZalviviaDownloadsRoot;
            }
            catch
            {
                return ZalviviaDownloadsRoot;
            }

            // Any other folder comes back as stored and untrimmed, not in the normalized form
            // compared above.
            return DefaultDownloadFolder;
        }
    }

    private static AppSettings? _current;
    public static AppSettings Current => _current ??= Load();

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // Malformed JSON throws into the catch; a JSON null literal yields null and falls
                // through to defaults.
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null)
                {
                    return loaded;
                }
            }
        }
        catch { /* ayar okunamıyorsa varsayılanlarla devam et */ }

        return new AppSettings();
    }

    /// <summary>Ayarları önce geçici dosyaya yazar, ardından settings.json'un yerine taşır.</summary>
    public static void Save()
    {
        lock (SaveGate)
        {
            try
            {
                var folder = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // Always serializes Current rather than a separate instance, so Save persists
                // whatever the shared object holds at this moment.
                var json = JsonSerializer.Serialize(Current);
                var tempPath = FilePath + ".tmp";
                // Writing the temp file first means settings.json is only ever replaced by a fully
                // written file; the move overwrites when the target exists.
                File.WriteAllText(tempPath, json);
                if (File.Exists(FilePath))
                    File.Move(tempPath, FilePath, overwrite: true);
                else
                    File.Move(tempPath, FilePath);
            }
            catch
            {
                // On failure the leftover temp file is removed and the error is dropped, so
                // callers are not told that the save failed.
                try
                {
                    if (File.Exists(FilePath + ".tmp")) File.Delete(FilePath + ".tmp");
                }
                catch { }
            }
        }
    }
}
