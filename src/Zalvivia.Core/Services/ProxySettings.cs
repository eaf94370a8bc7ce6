/*
 * Holds proxy settings in a mutable shared instance and turns them into a proxy Uri, either plain
 * or with percent-encoded user credentials. Both builders return null when the proxy is disabled,
 * when the address is blank, or when the composed string is not a valid Uri.
 */
using System;

namespace Zalvivia.Core.Services;

/// <summary>
/// HTTP trafiği için proxy ayarları. Paylaşılan örnek: <see cref="Current"/>.
/// </summary>
public sealed class ProxySettings
{
    /// <summary>Paylaşılan tek örnek.</summary>
    public static readonly ProxySettings Current = new();

    public bool Enabled { get; set; }
    public string Address { get; set; } = "";
    public int Port { get; set; } = 8080;
    public string Type { get; set; } = "http"; // "http" veya "socks5"
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>Proxy URL'si — kimlik bilgisiz.</summary>
    public Uri? BuildProxyUri()
    {
        if (!Enabled || string.IsNullOrWhiteSpace(Address)) return null;
        // Any Type other than "socks5", compared case-insensitively, falls back to http. "SOCKS5"
        // gives socks5 and "https" gives http.
        var scheme = Type.Equals("socks5", StringComparison.OrdinalIgnoreCase) ? "socks5" : "http";
        try
        {
            return new Uri($"{scheme}://{Address.Trim()}:{Port}");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Kullanıcı:şifre embed'li Proxy URL'si. Yalnızca Username boş değilse authority'e
    /// "user:pass@" eklenir; boşsa düz proxy URL'si döner.
    /// </summary>
    public Uri? BuildProxyUriWithCredentials()
    {
        if (!Enabled || string.IsNullOrWhiteSpace(Address)) return null;
        var scheme = Type.Equals("socks5", StringComparison.OrdinalIgnoreCase) ? "socks5" : "http";
        try
        {
            // Only Username decides whether credentials are added, so an empty Password yields
            // "user:@". Escaping keeps ':' or '@' from breaking the authority: "a@b" and "p:w"
            // become "a%40b:p%3Aw@".
            var auth = string.IsNullOrEmpty(Username)
                ? ""
                : Uri.EscapeDataString(Username) + ":" + Uri.EscapeDataString(Password) + "@";
            return new Uri($"{scheme}://{auth}{Address.Trim()}:{Port}");
        }
        catch
        {
            return null;
        }
    }
}
