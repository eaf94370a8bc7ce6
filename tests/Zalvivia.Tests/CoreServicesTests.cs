using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Zalvivia.Core.Services;

namespace Zalvivia.Tests;

public class CoreServicesTests
{
    [Fact]
    public async Task Throttle_HoldsTheRateNearItsLimit()
    {
        var throttle = new BandwidthThrottle { LimitBytesPerSecond = 100_000 };
        var clock = Stopwatch.StartNew();

        for (var i = 0; i < 20; i++) await throttle.ThrottleAsync(10_000, default);

        Assert.InRange(clock.Elapsed.TotalSeconds, 1.7, 4);
        throttle.LimitBytesPerSecond = 0;
        clock.Restart();
        await throttle.ThrottleAsync(10_000_000, default);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));

        // A read larger than one second's worth still passes once the bucket is full.
        throttle.LimitBytesPerSecond = 1_000;
        using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await throttle.ThrottleAsync(4_096, stall.Token);
    }

    [Fact]
    public void ProxyUri_FollowsTheSettings()
    {
        var settings = new ProxySettings { Address = " proxy.local ", Port = 1080, Type = "SOCKS5", Username = "a@b", Password = "p:w" };
        Assert.Null(settings.BuildProxyUri());

        settings.Enabled = true;
        Assert.Equal("socks5://proxy.local:1080/", settings.BuildProxyUri()!.ToString());
        Assert.Equal("socks5://a%40b:p%3Aw@proxy.local:1080/", settings.BuildProxyUriWithCredentials()!.AbsoluteUri);
        settings.Type = "https";
        settings.Username = "";
        Assert.Equal("http://proxy.local:1080/", settings.BuildProxyUriWithCredentials()!.ToString());
        settings.Address = "bad host";
        Assert.Null(settings.BuildProxyUri());
    }

    [Fact]
    public async Task Integrity_ParsesHashesAndHashesFiles()
    {
        Assert.Equal("abcd", IntegrityVerifier.NormalizeHex("SHA256=ABcd"));
        Assert.Null(IntegrityVerifier.NormalizeHex("MD5:"));
        Assert.Null(IntegrityVerifier.NormalizeHex("xyz"));
        Assert.Equal("MD5", IntegrityVerifier.DetectAlgorithm(new string('a', 32)));
        Assert.Equal("SHA1", IntegrityVerifier.DetectAlgorithm(new string('a', 40)));
        Assert.Null(IntegrityVerifier.DetectAlgorithm(new string('a', 128)));

        var path = Path.Combine(TestEnvironment.NewFolder(), "f.txt");
        await File.WriteAllTextAsync(path, "abc");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            await IntegrityVerifier.ComputeFileHashAsync(path, "SHA256", default));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", await IntegrityVerifier.ComputeFileHashAsync(path, "MD5", default));
    }

    [Fact]
    public void ServerHash_PrefersSha256DigestOverContentMd5()
    {
        var sha = SHA256.HashData(Encoding.ASCII.GetBytes("abc"));
        var response = new HttpResponseMessage { Content = new ByteArrayContent([]) };
        response.Content.Headers.ContentMD5 = MD5.HashData(Encoding.ASCII.GetBytes("abc"));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", IntegrityVerifier.TryExtractServerHash(response));

        response.Headers.TryAddWithoutValidation("Digest", "md5=xyz, sha-256=" + Convert.ToBase64String(sha));
        Assert.Equal(Convert.ToHexString(sha).ToLowerInvariant(), IntegrityVerifier.TryExtractServerHash(response));
    }

    [Fact]
    public void Categories_FollowTheLastExtension()
    {
        Assert.Equal(Path.Combine("Videolar", "MKV"), FileCategorizer.GetCategory("Movie.MKV"));
        Assert.Equal(Path.Combine("Arşivler", "Sıkıştırılmış"), FileCategorizer.GetCategory("backup.tar.gz"));
        Assert.Equal("Torrentler", FileCategorizer.GetCategory("x.torrent"));
        Assert.Equal("Diğer", FileCategorizer.GetCategory("README"));
        Assert.Equal("Diğer", FileCategorizer.GetCategory("file.unknown"));
    }

    [Fact]
    public void Logger_WritesRedactedLines()
    {
        Logger.Init("test");
        Logger.Info("Test", "GET https://cdn.host/path/video.mp4?token=s3cret api_key=\"k1\"\nAuthorization: Bearer abc.def");

        var text = File.ReadAllText(Directory.GetFiles(Logger.LogFolderPath, "zalvivia-*.log").Single());
        Assert.Contains("https://cdn.host/…/video.mp4", text);
        Assert.Contains("Authorization: [redacted]", text);
        Assert.Contains("api_key=[redacted]", text);
        Assert.DoesNotContain("s3cret", text);
        Assert.DoesNotContain("abc.def", text);
        Assert.Equal("[invalid-url]", Logger.SanitizeUrl("not a url"));
    }

    [Fact]
    public void LegacyLogs_AreRedactedOnceAndOnlyInTheOwnedFolder()
    {
        var owned = TestEnvironment.NewFolder();
        var log = Path.Combine(owned, "zalvivia-2020-01-01.log");
        File.WriteAllText(log, "token=abc");

        Assert.False(Logger.MigrateLegacyLogs(owned, TestEnvironment.NewFolder()));
        Assert.Equal("token=abc", File.ReadAllText(log));
        Assert.True(Logger.MigrateLegacyLogs(owned, owned));
        Assert.Equal("token=[redacted]", File.ReadAllText(log));
        File.WriteAllText(log, "token=abc");
        Assert.True(Logger.MigrateLegacyLogs(owned, owned));
        Assert.Equal("token=abc", File.ReadAllText(log));
    }

    [Fact]
    public void Estimator_SmoothsSpeedAndGivesEtaAfterThreeSeconds()
    {
        var estimator = new DownloadProgressEstimator();
        Assert.Equal(1000, estimator.AddSample(1000, 1));
        estimator.AddSample(-5, 1);
        estimator.AddSample(1000, 1);
        Assert.False(estimator.IsReady);
        estimator.AddSample(4000, 1);
        Assert.True(estimator.IsReady);
        Assert.InRange(estimator.SmoothedBytesPerSecond, 1000, 4000);

        Assert.Equal(TimeSpan.FromSeconds(30), DownloadProgressEstimator.CalculateEta(100, 40, 2));
        Assert.Equal(TimeSpan.Zero, DownloadProgressEstimator.CalculateEta(100, 150, 2));
        Assert.Null(DownloadProgressEstimator.CalculateEta(100, 40, 0.5));
    }

    [Fact]
    public void ActivationGate_LetsOneWindowThroughPerBurst()
    {
        var gate = new ForegroundActivationGate(1500);
        Assert.False(gate.ShouldActivate(" ", 0));
        Assert.True(gate.ShouldActivate("a", 10_000));
        Assert.False(gate.ShouldActivate("a", 20_000));
        Assert.False(gate.ShouldActivate("b", 11_000));
        Assert.False(gate.ShouldActivate("b", 20_000));
        Assert.True(gate.ShouldActivate("c", 11_500));
    }

    [Fact]
    public void HostMemory_LowersOnRateLimit_PromotesByOneStep_AndExpires()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "host.json");
        var now = DateTimeOffset.UtcNow;
        var memory = new HostPerformanceMemory(path, () => now);
        const string url = "https://User@CDN.Example.com/a?b";

        Assert.Equal(32, memory.RecommendParallelism(url, 50));
        memory.RecordCompleted(url, 8, false);
        Assert.Equal(8, memory.RecommendParallelism(url, 8));
        memory.RecordRateLimited(url, 4);
        memory.RecordRateLimited("https://cdn.example.com/other", 6);
        Assert.Equal(4, memory.RecommendParallelism(url, 16));
        Assert.Equal(2, memory.RecommendParallelism(url, 2));
        memory.RecordCompleted(url, 10, true);
        memory.RecordCompleted(url, 3, false);
        Assert.Equal(4, memory.RecommendParallelism(url, 16));
        memory.RecordCompleted(url, 10, false);

        var reloaded = new HostPerformanceMemory(path, () => now);
        Assert.Equal(5, reloaded.RecommendParallelism("http://cdn.example.com/", 16));
        now += TimeSpan.FromDays(15);
        Assert.Equal(16, reloaded.RecommendParallelism(url, 16));
        Assert.Equal(1, HostPerformanceMemory.CreateDisabled().RecommendParallelism(url, 0));
    }

    private sealed class FixedRows(params TcpMetadataObservation[] rows) : ITcpMetadataSource
    {
        public int Calls;
        public ValueTask<IReadOnlyList<TcpMetadataObservation>> ObserveAsync(CancellationToken cancellationToken)
        {
            Calls++;
            return ValueTask.FromResult<IReadOnlyList<TcpMetadataObservation>>(rows);
        }
    }

    private static TcpMetadataObservation Row(int pid, ushort port, long? start = null, int state = 5) =>
        new(pid, IPAddress.Parse("203.0.113.7"), port, "TCP4", DateTimeOffset.UtcNow, start, state);

    private static BrowserDownloadIntent Intent(int? pid, bool accepted = true, long? start = null, IReadOnlySet<int>? tree = null) =>
        new(Guid.NewGuid(), DateTimeOffset.UtcNow, pid, "host", "f.zip", accepted, true, start, null, tree);

    [Fact]
    public async Task Correlation_ReportsAConfidentBrowserConnectionOnce()
    {
        var source = new FixedRows(Row(42, 443, 7));
        var results = new List<NetworkCorrelationResult>();
        await using var service = new UserModeNetworkCorrelationService(source, results.Add);

        await service.ObserveIntentAsync(Intent(42, start: 7));

        var result = Assert.Single(results);
        Assert.Equal(1.0, result.Confidence, 3);
        Assert.Equal("pid_match+start_time+web_port", result.Reason);
        Assert.True(result.WouldIntercept);
        Assert.Equal(1, source.Calls);
    }

    [Fact]
    public void Correlate_ExcludesReusedPidsClosedRowsAndUnknownProcesses()
    {
        Assert.Equal("no_process_identity", UserModeNetworkCorrelationService.Correlate(Intent(null), [Row(42, 443)]).Reason);
        Assert.Equal("no_matching_connection", UserModeNetworkCorrelationService.Correlate(Intent(42, start: 7), [Row(42, 443, 8), Row(42, 443, 7, state: 2)]).Reason);

        var tree = UserModeNetworkCorrelationService.Correlate(Intent(1, accepted: false, tree: new HashSet<int> { 42 }), [Row(42, 8080)]);
        Assert.Equal("process_tree_match", tree.Reason);
        Assert.Equal(0.5, tree.Confidence, 3);
        Assert.False(tree.WouldIntercept);
    }

    [Fact]
    public async Task TcpRows_DecodeFromTheTableLayout()
    {
        var v4 = new byte[24];
        v4[0] = 5;
        new byte[] { 203, 0, 113, 7 }.CopyTo(v4, 12);
        v4[16] = 0x01; v4[17] = 0xBB;
        BitConverter.GetBytes(Environment.ProcessId).CopyTo(v4, 20);
        var row = UserModeTcpMetadataSource.ParseV4(v4, DateTimeOffset.UtcNow)!;
        Assert.Equal((Environment.ProcessId, "203.0.113.7", (ushort)443, 5), (row.ProcessId, row.RemoteAddress.ToString(), row.RemotePort, row.State));
        Assert.NotNull(row.ProcessStartTimeUtcTicks);
        Assert.Null(UserModeTcpMetadataSource.ParseV4(new byte[24], DateTimeOffset.UtcNow));
        Assert.Null(UserModeTcpMetadataSource.ParseV6(new byte[55], DateTimeOffset.UtcNow));

        var v6 = new byte[56];
        IPAddress.Parse("2001:db8::1").GetAddressBytes().CopyTo(v6, 24);
        v6[44] = 0x00; v6[45] = 0x50;
        v6[48] = 5;
        BitConverter.GetBytes(Environment.ProcessId).CopyTo(v6, 52);
        var row6 = UserModeTcpMetadataSource.ParseV6(v6, DateTimeOffset.UtcNow)!;
        Assert.Equal(("2001:db8::1", (ushort)80, "TCP6"), (row6.RemoteAddress.ToString(), row6.RemotePort, row6.Protocol));

        if (!OperatingSystem.IsWindows())
            Assert.Empty(await new UserModeTcpMetadataSource().ObserveAsync(default));
    }
}
