/*
 * Remembers, per HTTP(S) host, a parallel connection count last known to avoid rate limiting, and
 * caps later requests at that count. A rate-limit event stores or lowers the count, and a clean
 * completion at or above it raises the count by one. Records expire after 14 days, and the oldest
 * are dropped when more than 256 exist. All access goes through one lock. The dictionary is loaded
 * lazily from a JSON file and rewritten in full after every change. A null store path keeps memory
 * in-process only, and a disabled instance ignores every call.
 */
using System.Text.Json;

namespace Zalvivia.Core.Services;

/// <summary>
/// Sunucunun kendi hız sınırlarından öğrenilmiş, değer taşımayan güvenli kapasite önerileri.
/// Ne URL/path/header/cookie/query/auth/indirme adı/saldırı/retry sayacı/transport tiplerini ne de medya içeriğini saklar.
/// Sadece istenen normalize host, bu host için onaylanmış güvenli paralellik sayısı ve güncelleme zamanı tutulur.
/// İletişim kurallarına göre credential/CAPTCHA/WAF bypass veya sınıra baskı üreten otomasyon yer almaz.
/// </summary>
public sealed class HostPerformanceMemory
{
    /// <summary>
    /// Every stored and returned value is kept within 1..32.
    /// </summary>
    public const int MinParallelism = 1;
    public const int MaxParallelism = 32;
    /// <summary>
    /// Measured with the injected clock. Older records are removed or replaced when next touched.
    /// </summary>
    internal static readonly TimeSpan EntryLifetime = TimeSpan.FromDays(14);
    /// <summary>
    /// Cap on stored hosts. Entries with the oldest UpdatedUtc are evicted first.
    /// </summary>
    internal const int MaxEntries = 256;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string? _storePath;
    /// <summary>
    /// Time source used both for expiry checks and for new timestamps.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly bool _enabled;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first EnsureLoaded call, and only touched while _gate is held.
    /// </summary>
    private Dictionary<string, HostRecord>? _records;

    /// <summary>Uygulama genelinde paylaşılan hafıza deposu.</summary>
    internal static HostPerformanceMemory Shared { get; set; } =
        new(DefaultStorePath(), () => DateTimeOffset.UtcNow);

    internal HostPerformanceMemory(string? storePath, Func<DateTimeOffset> clock, bool enabled = true)
    {
        _storePath = storePath;
        _clock = clock;
        _enabled = enabled;
    }

    /// <summary>Testlerin gerçek kullanıcı dosyasına dokunmamasını sağlayan no-op üretici.</summary>
    internal static HostPerformanceMemory CreateDisabled() => new(null, () => DateTimeOffset.UtcNow, false);

    /// <summary>
    /// Returns null when LocalAppData can't be resolved, which turns persistence off instead of
    /// failing construction.
    /// </summary>
    private static string? DefaultStorePath()
    {
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) return null;
            return Path.Combine(local, "Zalvivia Download Manager", "host-memory.json");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Seçilen paralellik biliniyorsa ve sınırlıysa en fazla geçmiş güvenli sayıya kadar indir. Öneri en fazla
    /// istekten büyük olamaz; böylece bu sınıfın tek amacı ileride takılmayı önlemek için avantajlı akışa
    /// kendiliğinden yüksek seçim yaptırmamaktır.
    /// </summary>
    public int RecommendParallelism(string? url, int requested)
    {
        // For example, requested 0 becomes 1 and 50 becomes 32. Without a host key, or when
        // disabled, that clamped value is returned unchanged.
        var normalizedRequested = Math.Clamp(requested, MinParallelism, MaxParallelism);
        if (!_enabled || !TryGetHostKey(url, out var host)) return normalizedRequested;

        lock (_gate)
        {
            var records = EnsureLoaded();
            if (!records.TryGetValue(host, out var record)) return normalizedRequested;
            // Expired records are dropped and the file is rewritten at once.
            if (IsExpired(record))
            {
                records.Remove(host);
                Persist(records);
                return normalizedRequested;
            }

            // Can only lower the request: a stored 4 with requested 16 gives 4, and a stored 4
            // with requested 2 gives 2.
            return Math.Min(normalizedRequested, Math.Clamp(record.SafeParallelism, MinParallelism, MaxParallelism));
        }
    }

    /// <summary>Hız sınırı nedeniyle düşürülen paralelliği kaydeder; geçerli kayıttan yüksek bir değer saklanmaz.</summary>
    public void RecordRateLimited(string? url, int reducedTo)
    {
        if (!_enabled || !TryGetHostKey(url, out var host)) return;
        var normalizedReduced = Math.Clamp(reducedTo, MinParallelism, MaxParallelism);

        lock (_gate)
        {
            var records = EnsureLoaded();
            // A live record can only go down. An existing 4 with reducedTo 6 keeps 4 but refreshes
            // its timestamp, while an expired record is simply replaced with 6.
            if (records.TryGetValue(host, out var existing) && !IsExpired(existing))
                normalizedReduced = Math.Min(normalizedReduced, existing.SafeParallelism);

            records[host] = new HostRecord
            {
                SafeParallelism = normalizedReduced,
                UpdatedUtc = _clock()
            };
            // Trimming before saving means a new host beyond 256 entries pushes out the oldest
            // one.
            TrimToCapacity(records);
            Persist(records);
        }
    }

    /// <summary>
    /// Sınır olayı olmadan başarıyla biten, kaydedilmiş güvenli seviye ve üstünde denenmiş işi bir basamak öne taşı.
    /// Bu sadece en son onaylanmış kapasite seviyesinin üstüne çıkar; hiç denenmemiş bir seviye hafızaya çıkarılmaz.
    /// </summary>
    public void RecordCompleted(string? url, int parallelismUsed, bool wasRateLimited)
    {
        // A rate-limited run never promotes. Hosts without a record are never added here either,
        // so only hosts that were once rate limited are tracked.
        if (!_enabled || wasRateLimited || !TryGetHostKey(url, out var host)) return;

        lock (_gate)
        {
            var records = EnsureLoaded();
            if (!records.TryGetValue(host, out var record)) return;
            if (IsExpired(record))
            {
                records.Remove(host);
                Persist(records);
                return;
            }

            // A run below the remembered level says nothing about that level, so it leaves the
            // record untouched.
            if (parallelismUsed < record.SafeParallelism) return;

            // Promotion is a single step however high parallelismUsed was: a record of 4 with 10
            // used becomes 5.
            var promoted = record.SafeParallelism + 1;
            // From 31, promotion reaches the cap of 32, so the record is deleted and later
            // requests pass through unchanged.
            if (promoted >= MaxParallelism)
            {
                // En yüksek sınıra ulaşınca hafıza anlamsız olur; sonraki transferde varsayılan akış devam sürer.
                records.Remove(host);
            }
            else
            {
                records[host] = new HostRecord
                {
                    SafeParallelism = promoted,
                    UpdatedUtc = _clock()
                };
            }
            Persist(records);
        }
    }

    /// <summary>Güvenli ve normalize host anahtarı. IDN Unicode ve Punycode aynı host sayılır; userinfo/path/query host anahtarına giremez.</summary>
    internal static bool TryGetHostKey(string? url, out string host)
    {
        host = string.Empty;
        // Invalid or relative URLs and schemes other than http and https produce no key.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

        var normalized = uri.IdnHost;
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        host = normalized.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Only strictly more than 14 days counts as expired, so a record exactly 14 days old is still
    /// used.
    /// </summary>
    private bool IsExpired(HostRecord record) => _clock() - record.UpdatedUtc > EntryLifetime;

    private static void TrimToCapacity(Dictionary<string, HostRecord> records)
    {
        if (records.Count <= MaxEntries) return;
        // Sorted oldest first and copied to a list, because removing from a dictionary while
        // enumerating it throws.
        foreach (var victim in records.OrderBy(kv => kv.Value.UpdatedUtc).Take(records.Count - MaxEntries).ToList())
            records.Remove(victim.Key);
    }

    private Dictionary<string, HostRecord> EnsureLoaded()
    {
        // The empty dictionary is cached before reading. A missing or unreadable file is therefore
        // not read again, and the next Persist replaces it with the in-memory set.
        if (_records != null) return _records;
        _records = new Dictionary<string, HostRecord>(StringComparer.OrdinalIgnoreCase);

        if (_storePath is null) return _records;
        try
        {
            if (!File.Exists(_storePath)) return _records;

            var json = File.ReadAllText(_storePath);
            var data = JsonSerializer.Deserialize<HostMemoryFile>(json, JsonOptions);
            if (data?.Hosts is null) return _records;

            foreach (var (host, record) in data.Hosts)
            {
                if (string.IsNullOrWhiteSpace(host) || record is null) continue;
                // Out-of-range values are discarded, not clamped. A record missing SafeParallelism
                // deserializes as 0 and is dropped.
                if (record.SafeParallelism < MinParallelism || record.SafeParallelism > MaxParallelism) continue;
                // Keys are lowercased to match those from TryGetHostKey. When two file keys differ
                // only by case, the later one wins.
                _records[host.ToLowerInvariant()] = record;
            }
            TrimToCapacity(_records);
        }
        catch (Exception ex)
        {
            // Bozuk/uyumsuz hafıza dosyası indirmeyi asla etkilemez; boş hafızayla normal yola düşüyoruz.
            Logger.Warn("HostMemory", "Sunucu hafızası okunamadı; boş hafızayla devam ediliyor: " + ex.Message);
            // Clears entries that were partly loaded, so a corrupt file leads to an empty memory
            // rather than a mixed one.
            _records.Clear();
        }

        return _records;
    }

    private void Persist(Dictionary<string, HostRecord> records)
    {
        if (_storePath is null) return;

        // Writes to a temp file and then moves it over the target, so the store file is never left
        // half-written.
        var tempPath = _storePath + ".tmp";
        try
        {
            var dir = Path.GetDirectoryName(_storePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var file = new HostMemoryFile { Version = 1, Hosts = records };
            var json = JsonSerializer.Serialize(file, JsonOptions);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _storePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logger.Warn("HostMemory", "Sunucu hafızası kaydedilemedi (indirme etkilenmez): " + ex.Message);
            // Failure is only logged. The in-memory records stay current, and the leftover temp
            // file is removed on a best-effort basis.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>JSON'a yalnız güvenli, temiz kapasite sınıfı ve zaman damgası yazar; URL/path/query/auth/cookie/header/adı/retry sayacı/byte throughput/transport tipleri yazmaz.</summary>
    internal sealed class HostRecord
    {
        /// <summary>
        /// No naming policy is set, so property names become the JSON keys. Renaming them makes
        /// older files load with default values.
        /// </summary>
        public int SafeParallelism { get; set; }
        public DateTimeOffset UpdatedUtc { get; set; }
    }

    private sealed class HostMemoryFile
    {
        public int Version { get; set; }
        public Dictionary<string, HostRecord>? Hosts { get; set; }
    }
}
