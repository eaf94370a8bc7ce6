/*
 * The local HTTP server the browser extension talks to, on the first free port from 19420 up,
 * bound to the loopback address only. An extension is known by its chrome-extension:// Origin:
 * GET /ping answers anyone, POST /handshake reports whether the id is approved and asks the user
 * about a new one, and only approved ids may POST /download, /youtube/formats and
 * /youtube/download. Requests are handed to the callbacks given by the main window.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Zalvivia.Core.Services;

namespace Zalvivia.App.Services;

public sealed class BrowserIntegrationService : IDisposable
{
    internal const int FirstPort = 19420;
    private const int PortCount = 10;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Action<BrowserDownloadRequest> _onDownload;
    private readonly Action<YoutubeFormatDownloadRequest> _onYoutubeDownload;
    private readonly Action<string> _onPendingApproval;
    private readonly HashSet<string> _askedIds = new(StringComparer.OrdinalIgnoreCase);
    private HttpListener? _listener;

    public BrowserIntegrationService(Action<BrowserDownloadRequest> onDownload,
        Action<YoutubeFormatDownloadRequest> onYoutubeDownload, Action<string> onPendingApproval)
    {
        _onDownload = onDownload;
        _onYoutubeDownload = onYoutubeDownload;
        _onPendingApproval = onPendingApproval;
    }

    public bool IsRunning => _listener?.IsListening == true;
    public int ActivePort { get; private set; }
    public string? LastErrorDetail { get; private set; }
    public IReadOnlyList<int> AttemptedPorts { get; private set; } = Array.Empty<int>();

    public void Start()
    {
        if (IsRunning) return;
        var attempted = new List<int>();
        for (var port = FirstPort; port < FirstPort + PortCount; port++)
        {
            attempted.Add(port);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
            {
                LastErrorDetail = $"{port}: {ex.Message}";
                listener.Close();
                continue;
            }
            _listener = listener;
            ActivePort = port;
            Logger.Info("BrowserIntegration", $"Yerel sunucu {port} numaralı portta dinliyor.");
            _ = AcceptLoopAsync(listener);
            break;
        }
        AttemptedPorts = attempted;
    }

    public static void ApproveExtensionId(string extensionId)
    {
        var ids = AllowedIds();
        if (!ids.Add(extensionId)) return;
        AppSettings.Current.AllowedExtensionIds = string.Join(",", ids);
        AppSettings.Save();
    }

    private static HashSet<string> AllowedIds() => new(
        (AppSettings.Current.AllowedExtensionIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            _ = HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var origin = request.Headers["Origin"] ?? "";
        var extensionId = origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
            ? origin["chrome-extension://".Length..].TrimEnd('/')
            : null;
        var approved = extensionId is not null && AllowedIds().Contains(extensionId);
        if (approved) context.Response.Headers["Access-Control-Allow-Origin"] = origin;
        try
        {
            var path = request.Url?.AbsolutePath.TrimEnd('/').ToLowerInvariant() ?? "";
            if (request.HttpMethod == "OPTIONS")
            {
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST";
                context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                await WriteAsync(context, 204, null);
            }
            else if (path == "/ping")
                await WriteAsync(context, 200, new PingResponse());
            else if (path == "/handshake")
            {
                if (!approved && extensionId is not null)
                {
                    bool ask;
                    lock (_askedIds) ask = _askedIds.Add(extensionId);
                    if (ask) _onPendingApproval(extensionId);
                }
                await WriteAsync(context, 200, new HandshakeResponse { Approved = approved, Pending = !approved && extensionId is not null });
            }
            else if (!approved || request.HttpMethod != "POST")
                await WriteAsync(context, 403, new ErrorResponse("Bu tarayıcı uzantısı onaylanmadı."));
            else if (path == "/download")
            {
                var body = await ReadAsync<BrowserDownloadRequest>(request);
                if (!Uri.TryCreate(body?.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    await WriteAsync(context, 400, new ErrorResponse("Geçersiz adres."));
                else
                {
                    _onDownload(body!);
                    await WriteAsync(context, 200, new AckResponse());
                }
            }
            else if (path == "/youtube/formats")
            {
                var body = await ReadAsync<YoutubeUrlRequest>(request);
                var formats = string.IsNullOrWhiteSpace(body?.Url) ? null : await YoutubeDownloadService.ListFormatsAsync(body.Url, CancellationToken.None);
                if (formats is null) await WriteAsync(context, 422, new ErrorResponse("Video biçimleri alınamadı."));
                else await WriteAsync(context, 200, formats);
            }
            else if (path == "/youtube/download")
            {
                var body = await ReadAsync<YoutubeFormatDownloadRequest>(request);
                if (string.IsNullOrWhiteSpace(body?.Url) || string.IsNullOrWhiteSpace(body.OptionId))
                    await WriteAsync(context, 400, new ErrorResponse("Eksik video isteği."));
                else
                {
                    _onYoutubeDownload(body);
                    await WriteAsync(context, 200, new AckResponse());
                }
            }
            else
                await WriteAsync(context, 404, new ErrorResponse("Bilinmeyen uç nokta."));
        }
        catch (Exception ex)
        {
            Logger.Warn("BrowserIntegration", "İstek işlenemedi: " + ex.Message);
            try { await WriteAsync(context, 400, new ErrorResponse("İstek okunamadı.")); } catch { }
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpListenerRequest request) =>
        await JsonSerializer.DeserializeAsync<T>(request.InputStream, Json);

    private static async Task WriteAsync(HttpListenerContext context, int status, object? body)
    {
        context.Response.StatusCode = status;
        if (body is not null)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, body, body.GetType(), Json);
        }
        context.Response.Close();
    }

    /// <summary>"name (PID n)" of the process listening on the port, from netstat; null if none.</summary>
    public static string? TryFindProcessHoldingPort(int port)
    {
        try
        {
            using var netstat = Process.Start(new ProcessStartInfo("netstat", "-ano -p TCP")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (netstat is null) return null;
            var output = netstat.StandardOutput.ReadToEnd();
            netstat.WaitForExit();
            foreach (var line in output.Split('\n'))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 5 && parts[1].EndsWith(":" + port) && parts[3] == "LISTENING" && int.TryParse(parts[4], out var pid))
                {
                    try { return $"{Process.GetProcessById(pid).ProcessName} (PID {pid})"; }
                    catch { return $"PID {pid}"; }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Restarts the winnat service elevated; false if UAC was refused or it failed.</summary>
    public static bool TryRepairWinNat()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c net stop winnat && net start winnat")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null) return false;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn("BrowserIntegration", "winnat onarımı başarısız: " + ex.Message);
            return false;
        }
    }

    public void Dispose()
    {
        _listener?.Close();
        _listener = null;
    }
}
