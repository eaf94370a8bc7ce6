using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvivia.Core.Models;
using Zalvivia.Core.Services;

namespace Zalvivia.Tests;

public class DownloadTests
{
    private static readonly byte[] Data = RandomNumberGenerator.GetBytes(1024 * 1024);
    private static string QueuePath => Path.Combine(TestEnvironment.Root, "config", "Zalvivia", "queue.json");

    private static DownloadManager NewManager()
    {
        foreach (var file in new[] { QueuePath, QueuePath + ".bak" })
            if (File.Exists(file)) File.Delete(file);
        return new DownloadManager();
    }

    private static TaskCompletionSource<DownloadItem> CompletionOf(DownloadManager manager)
    {
        var completed = new TaskCompletionSource<DownloadItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.DownloadCompleted += item => completed.TrySetResult(item);
        return completed;
    }

    [Fact]
    public async Task AddDownload_FetchesSegmentsInParallel_VerifiesHash_AndRaisesCompleted()
    {
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Data));
        using var manager = NewManager();
        var completed = CompletionOf(manager);

        var item = manager.AddDownload(server.BaseUrl + "files/data%20set.bin", TestEnvironment.NewFolder(), segmentCount: 4,
            expectedHash: "sha256:" + Convert.ToHexString(SHA256.HashData(Data)));

        Assert.Same(item, await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("data set.bin", item.FileName);
        Assert.Equal(4, item.Segments.Count);
        Assert.Equal(Data, File.ReadAllBytes(item.FullPath));
        Assert.False(File.Exists(SegmentedDownloader.PartPath(item)));
    }

    [Fact]
    public async Task PauseAndResume_ContinueFromTheKeptBytes()
    {
        var ranges = new ConcurrentQueue<string>();
        using var server = new LocalServer(c =>
        {
            ranges.Enqueue(c.Request.Headers["Range"] ?? "");
            return LocalServer.ServeAsync(c, Data);
        });
        using var manager = NewManager();
        var completed = CompletionOf(manager);
        manager.Throttle.LimitBytesPerSecond = 200_000;
        var url = server.BaseUrl + "big.bin";
        var folder = TestEnvironment.NewFolder();

        var item = manager.AddDownload(url, folder, segmentCount: 2);
        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Downloading && item.DownloadedBytes > 0);
        Assert.Same(item, manager.AddDownload(url, folder));
        manager.Pause(item);
        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Paused);

        Assert.InRange(item.DownloadedBytes, 1, Data.Length - 1);
        Assert.True(File.Exists(SegmentedDownloader.PartPath(item)));
        manager.Throttle.LimitBytesPerSecond = 0;
        manager.Resume(item);

        await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(Data, File.ReadAllBytes(item.FullPath));
        Assert.Contains(ranges, r => r is not ("bytes=0-0" or "bytes=0-524287" or "bytes=524288-1048575"));
    }

    [Fact]
    public async Task ConcurrentResumes_StartTheItemOnce()
    {
        var release = new TaskCompletionSource();
        using var server = new LocalServer(async c => { await release.Task; await LocalServer.ServeAsync(c, Data); });
        using var manager = NewManager();
        var completed = CompletionOf(manager);
        var item = manager.AddDownload(server.BaseUrl + "once.bin", TestEnvironment.NewFolder(), segmentCount: 1,
            scheduledStartTime: DateTime.Now.AddDays(1));

        using var together = new Barrier(4);
        var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() => { together.SignalAndWait(); manager.Resume(item); })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        await Task.Delay(500);

        Assert.Equal(1, server.RequestCount);
        release.SetResult();
        Assert.Same(item, await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task CancelAndRemove_DeleteThePartFileAndTheItem()
    {
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Data));
        using var manager = NewManager();
        manager.Throttle.LimitBytesPerSecond = 100_000;

        var item = manager.AddDownload(server.BaseUrl + "big.bin", TestEnvironment.NewFolder());
        await TestEnvironment.WaitUntil(() => item.DownloadedBytes > 0);
        manager.Remove(item);

        Assert.Equal(DownloadStatus.Cancelled, item.Status);
        Assert.DoesNotContain(item, manager.Downloads);
        await TestEnvironment.WaitUntil(() => !File.Exists(SegmentedDownloader.PartPath(item)));
        Assert.False(File.Exists(item.FullPath));
    }

    [Fact]
    public async Task WrongExpectedHash_FailsWithoutRetryAndDropsThePart()
    {
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Data));
        using var manager = NewManager();

        var item = manager.AddDownload(server.BaseUrl + "big.bin", TestEnvironment.NewFolder(), expectedHash: new string('0', 64));
        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Error);

        Assert.False(item.LastErrorRetryable);
        Assert.Equal(0, item.RetryAttempt);
        Assert.False(File.Exists(SegmentedDownloader.PartPath(item)));
        Assert.False(File.Exists(item.FullPath));
    }

    [Fact]
    public async Task ScheduledDownload_WaitsForItsTime()
    {
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Data));
        using var manager = NewManager();
        var completed = CompletionOf(manager);

        var item = manager.AddDownload(server.BaseUrl + "later.bin", TestEnvironment.NewFolder(), scheduledStartTime: DateTime.Now.AddSeconds(1));
        Assert.Equal(DownloadStatus.Scheduled, item.Status);
        Assert.Equal(0, server.RequestCount);

        Assert.Same(item, await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void Queue_IsRestoredFromTheBackup_WithInterruptedItemsPaused()
    {
        var folder = TestEnvironment.NewFolder();
        using (var first = NewManager())
            first.AddDownload("https://downloads.example/later.bin", folder, scheduledStartTime: DateTime.Now.AddDays(1));
        var saved = DownloadManager.ReadQueueSnapshot(QueuePath)!;
        saved.Add(new DownloadItem { Url = "https://downloads.example/a.bin", DestinationFolder = folder, FileName = "a.bin", Status = DownloadStatus.Downloading });
        saved.Add(new DownloadItem { Url = "https://downloads.example/b.bin", DestinationFolder = folder, FileName = "b.bin", Status = DownloadStatus.Completed, TotalBytes = 10, DownloadedBytes = 4 });
        File.WriteAllText(QueuePath + ".bak", JsonSerializer.Serialize(saved));
        File.WriteAllText(QueuePath, "{ broken");

        using var second = new DownloadManager();

        Assert.Equal(new[] { DownloadStatus.Scheduled, DownloadStatus.Paused, DownloadStatus.Completed },
            second.Downloads.Select(d => d.Status));
        Assert.Equal("later.bin", second.Downloads[0].FileName);
        Assert.Equal(10, second.Downloads[2].DownloadedBytes);
    }

    [Fact]
    public void FileNames_AreTakenFromTheUrlAndStrippedOfPaths()
    {
        Assert.Equal("my file.zip", DownloadManager.GuessFileName("https://host/dir/my%20file.zip?x=1"));
        Assert.Equal("indirilen_dosya", DownloadManager.GuessFileName("https://host/"));
        Assert.Equal("name.txt", DownloadManager.SanitizeFileName("../evil\\..name.txt"));
        Assert.Equal("a_b", DownloadManager.SanitizeFileName("a\0b"));
        Assert.Equal("indirilen_dosya", DownloadManager.SanitizeFileName(" .. "));
    }

    private static DownloadItem ItemFor(string url) => new()
    {
        Url = url, DestinationFolder = TestEnvironment.NewFolder(), FileName = "file.bin", SegmentCount = 4
    };

    [Fact]
    public async Task ServerWithoutRanges_IsFetchedInOneSegment()
    {
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Data, ranges: false));
        var item = ItemFor(server.BaseUrl + "file.bin");

        await new SegmentedDownloader(item, _ => { }, new BandwidthThrottle()).StartAsync(default);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Single(item.Segments);
        Assert.Equal(Data, File.ReadAllBytes(item.FullPath));
    }

    [Fact]
    public async Task ServerDigestMismatch_IsARetryableError()
    {
        var wrong = Convert.ToBase64String(SHA256.HashData(new byte[] { 1 }));
        using var server = new LocalServer(c =>
        {
            c.Response.AddHeader("Digest", "sha-256=" + wrong);
            return LocalServer.ServeAsync(c, Data);
        });
        var item = ItemFor(server.BaseUrl + "file.bin");

        await new SegmentedDownloader(item, _ => { }, new BandwidthThrottle()).StartAsync(default);

        Assert.Equal(DownloadStatus.Error, item.Status);
        Assert.True(item.LastErrorRetryable);
        Assert.False(File.Exists(SegmentedDownloader.PartPath(item)));
    }

    [Fact]
    public async Task RateLimitedSegments_ExhaustTheBudget_AndLowerTheHostParallelism()
    {
        var previous = HostPerformanceMemory.Shared;
        HostPerformanceMemory.Shared = new HostPerformanceMemory(Path.Combine(TestEnvironment.NewFolder(), "host.json"), () => DateTimeOffset.UtcNow);
        try
        {
            using var server = new LocalServer(c =>
            {
                if (c.Request.Headers["Range"] == "bytes=0-0") return LocalServer.ServeAsync(c, Data);
                c.Response.StatusCode = 429;
                c.Response.AddHeader("Retry-After", "0");
                return Task.CompletedTask;
            });
            var item = ItemFor(server.BaseUrl + "file.bin");

            await new SegmentedDownloader(item, _ => { }, new BandwidthThrottle()).StartAsync(default);

            Assert.Equal(DownloadStatus.Error, item.Status);
            Assert.True(item.LastErrorRetryable);
            Assert.Contains("429", item.ErrorMessage);
            Assert.Equal(2, HostPerformanceMemory.Shared.RecommendParallelism(item.Url, 8));
        }
        finally { HostPerformanceMemory.Shared = previous; }
    }

    [Fact]
    public void Classify_RetriesOnlyTransientFailures()
    {
        Assert.Equal((true, 30), SegmentedDownloader.Classify(new DownloadHttpException(HttpStatusCode.ServiceUnavailable, "", TimeSpan.FromSeconds(30))));
        Assert.Equal((true, 0), SegmentedDownloader.Classify(new DownloadHttpException(HttpStatusCode.RequestTimeout, "", null)));
        Assert.Equal((false, 0), SegmentedDownloader.Classify(new DownloadHttpException(HttpStatusCode.NotFound, "", null)));
        Assert.Equal((true, 5), SegmentedDownloader.Classify(new RateLimitRetryBudgetExceededException("",
            new DownloadHttpException(HttpStatusCode.TooManyRequests, "", TimeSpan.FromSeconds(4.2)))));
        Assert.Equal((false, 0), SegmentedDownloader.Classify(new InsufficientDiskSpaceException("")));
        Assert.Equal((false, 0), SegmentedDownloader.Classify(new IntegrityMismatchException(false, "")));
        Assert.Equal((true, 0), SegmentedDownloader.Classify(new IOException()));
        Assert.Equal((false, 0), SegmentedDownloader.Classify(new InvalidOperationException()));
    }

    [Fact]
    public async Task EnabledProxy_CarriesTheDownload()
    {
        var body = Encoding.ASCII.GetBytes("via proxy");
        var requestLines = new ConcurrentQueue<string>();
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await proxy.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII, false, 1, leaveOpen: true);
                requestLines.Enqueue(await reader.ReadLineAsync() ?? "");
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });
        var settings = ProxySettings.Current;
        (settings.Enabled, settings.Address, settings.Port) = (true, "127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port);
        try
        {
            var item = ItemFor("http://files.zalvivia.invalid/readme.txt");

            await new SegmentedDownloader(item, _ => { }, new BandwidthThrottle()).StartAsync(default);

            Assert.Equal(DownloadStatus.Completed, item.Status);
            Assert.Equal(body, File.ReadAllBytes(item.FullPath));
            Assert.All(requestLines, line => Assert.StartsWith("GET http://files.zalvivia.invalid/readme.txt", line));
        }
        finally
        {
            settings.Enabled = false;
            proxy.Stop();
        }
    }
}
