/*
 * Shared test plumbing: a private profile folder for the queue, logs and host memory, a local
 * HTTP server that serves byte ranges, and a polling wait. Tests run one at a time because the
 * queue file, proxy settings and host memory are process-wide.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvivia.Tests;

internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zalvivia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // On Linux ApplicationData and LocalApplicationData follow these variables, once the
        // folders exist.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(50);
        }
    }
}

/// <summary>An HttpListener on a free loopback port; each request goes to the given handler.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public int RequestCount;

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref RequestCount);
                _ = Task.Run(async () =>
                {
                    try { await handle(context); } catch { }
                    finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    /// <summary>Serves data whole (200) or, when asked and allowed, one byte range (206).</summary>
    public static async Task ServeAsync(HttpListenerContext context, byte[] data, bool ranges = true)
    {
        var response = context.Response;
        long start = 0, end = data.Length - 1;
        var range = context.Request.Headers["Range"];
        if (ranges && range is not null && range.StartsWith("bytes="))
        {
            var parts = range["bytes=".Length..].Split('-');
            start = long.Parse(parts[0]);
            if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{data.Length}");
        }
        response.ContentLength64 = end - start + 1;
        await response.OutputStream.WriteAsync(data.AsMemory((int)start, (int)(end - start + 1)));
    }

    public void Dispose() => _listener.Close();
}
