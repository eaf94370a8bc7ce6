/*
 * Produces lowercase hex checksums both from a file and from HTTP response headers, so the two can
 * be compared as plain strings. Server values come from the sha-256 entry of a Digest header,
 * decoded from Base64, or otherwise from Content-MD5. Other checksum strings go through
 * NormalizeHex, and DetectAlgorithm picks the hash type from the hex length.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zalvivia.Core.Services;

/// <summary>
/// İndirilen dosyanın sağlama toplamını hesaplar ve sunucunun header'larında beyan ettiği checksum'u çıkarır.
/// </summary>
public static class IntegrityVerifier
{
    /// <summary>
    /// "MD5:hex", "SHA256=hex" veya "hex" biçimlerini güvenle ayrıştırır; hex dışı değerleri reddeder.
    /// </summary>
    public static string? NormalizeHex(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Keeps only the text after the first ':' or '='. "SHA256=ABcd" gives "abcd", while "MD5:"
        // leaves an empty candidate that the pattern rejects.
        var separator = raw.IndexOfAny(new[] { ':', '=' });
        var candidate = separator < 0 ? raw : raw[(separator + 1)..];
        candidate = candidate.Trim();
        if (!Regex.IsMatch(candidate, @"^[0-9a-fA-F]+$")) return null;
        return candidate.ToLowerInvariant();
    }

    /// <summary>Hex uzunluğundan hash algoritmasını tespit et (MD5=32, SHA1=40, SHA256=64). Desteklenmiyorsa null.</summary>
    public static string? DetectAlgorithm(string hexHash)
    {
        var n = NormalizeHex(hexHash);
        if (n is null) return null;
        // The lengths are hex digits of 16-, 20- and 32-byte digests. Any other length, e.g. 128
        // for SHA-512, returns null.
        return n.Length switch { 32 => "MD5", 40 => "SHA1", 64 => "SHA256", _ => null };
    }

    /// <summary>Dosyanın hash'ini verilen algoritmayla (MD5, SHA1, aksi halde SHA256) 1MB tamponla hesapla.</summary>
    public static async Task<string> ComputeFileHashAsync(string path, string algorithm, CancellationToken token)
    {
        using HashAlgorithm hasher = algorithm switch
        {
            "MD5" => MD5.Create(),
            "SHA1" => SHA1.Create(),
            _ => SHA256.Create()
        };

        // The switch above is case-sensitive, so "sha1" or any unknown name is hashed with SHA256.
        // The file is opened for async reads with a 1 MiB buffer and shared for reading only.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await hasher.ComputeHashAsync(stream, token);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// HTTP yanıtındaki sunucu beyanlı checksum'u çıkarır. Standart Digest ve Content-MD5 normalize edilir.
    /// </summary>
    public static string? TryExtractServerHash(HttpResponseMessage resp)
    {
        // Response headers are checked first, and content headers only if those lack a Digest.
        if (resp.Headers.TryGetValues("Digest", out var digests) ||
            (resp.Content?.Headers?.TryGetValues("Digest", out digests) ?? false))
        {
            foreach (var digest in digests)
            {
                // A Digest value may list several algorithm=Base64 pairs. Only sha-256 is used,
                // and the first one that decodes wins; a 44-character Base64 value gives 64 hex
                // digits.
                foreach (var pair in digest.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    if (eq < 0) continue;
                    var algo = pair[..eq].Trim();
                    var val = pair[(eq + 1)..].Trim();
                    if (algo.Equals("sha-256", StringComparison.OrdinalIgnoreCase))
                    {
                        var hex = TryBase64ToHex(val);
                        if (hex is not null) return hex;
                    }
                }
            }
        }

        // HttpClient already exposes Content-MD5 as raw bytes, so it only needs hex encoding. It
        // is used only when no usable sha-256 digest was found.
        var md5 = resp.Content?.Headers?.ContentMD5;
        if (md5 is { Length: > 0 })
            return Convert.ToHexString(md5).ToLowerInvariant();
        return null;
    }

    private static string? TryBase64ToHex(string base64)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
        catch { return null; }
    }
}
