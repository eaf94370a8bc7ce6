/*
 * Supplies an IWebProxy that recomputes every answer from ProxySettings.Current on each call, so
 * proxy changes take effect without rebuilding the HTTP handler.
 */
using System.Net;
using System.Net.Http;

namespace Zalvivia.Core.Services;

/// <summary>
/// Proxy for HttpClientHandler that re-reads the current proxy settings on each request.
/// </summary>
internal sealed class DynamicProxy : IWebProxy
{
    public ICredentials? Credentials
    {
        get
        {
            var settings = ProxySettings.Current;
            return string.IsNullOrEmpty(settings.Username)
                ? null
                : new NetworkCredential(settings.Username, settings.Password);
        }
        // Assigned credentials are discarded, because the getter always derives them from the
        // current settings.
        set
        {
        }
    }

    public Uri? GetProxy(Uri destination) => ProxySettings.Current.BuildProxyUri();

    /// <summary>
    /// A null proxy URI means no proxy is configured, so every host is then bypassed.
    /// </summary>
    public bool IsBypassed(Uri host) => ProxySettings.Current.BuildProxyUri() is null;
}
