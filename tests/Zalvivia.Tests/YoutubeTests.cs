using Zalvivia.Core.Models;
using Zalvivia.Core.Services;

namespace Zalvivia.Tests;

public class YoutubeTests
{
    [Fact]
    public async Task VideoDownload_RetriesATransientFailureWithAnotherClient_ThenReportsTheFinalError()
    {
        // A throwaway yt-dlp on PATH that logs its arguments, fails once with a transient error
        // and then as a private video.
        var tools = TestEnvironment.NewFolder();
        var script = Path.Combine(tools, "yt-dlp");
        File.WriteAllText(script, """
            #!/bin/sh
            printf '%s\n' "$*" >> "$0.calls"
            if [ "$(wc -l < "$0.calls")" -eq 1 ]; then echo 'ERROR: HTTP Error 403: Forbidden' >&2
            else echo 'ERROR: [youtube] abc: Private video' >&2; fi
            exit 1
            """.Replace("\r", ""));
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        try
        {
            var manager = new YoutubeDownloadManager();
            var completed = false;
            manager.DownloadCompleted += _ => completed = true;
            var folder = TestEnvironment.NewFolder();

            var item = manager.AddDownload("https://www.youtube.com/watch?v=abc", folder, YoutubeQuality.P720, "My: clip", false, null, false);
            await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Error, 30);

            Assert.Equal("Bu video özel; yalnızca sahibinin izin verdiği hesaplar açabilir.", item.ErrorMessage);
            Assert.False(completed);
            Assert.Equal(Path.Combine(folder, "My_ clip"), item.OutputStem);
            var calls = File.ReadAllLines(script + ".calls");
            Assert.Equal(2, calls.Length);
            Assert.DoesNotContain("player_client", calls[0]);
            Assert.Contains("youtube:player_client=tv", calls[1]);
            Assert.EndsWith("https://www.youtube.com/watch?v=abc", calls[1]);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    private static List<string> ArgumentsFor(YoutubeDownloadItem item, int attempt = 0)
    {
        item.Url = "https://youtu.be/x";
        item.DestinationFolder = "/downloads";
        return new YoutubeDownloadService(item, _ => { }).BuildArguments(attempt);
    }

    private static string After(List<string> args, string flag) => args[args.IndexOf(flag) + 1];

    [Fact]
    public void Arguments_FollowTheChosenMode()
    {
        var video = ArgumentsFor(new YoutubeDownloadItem { Quality = YoutubeQuality.P1080, OutputStem = "/downloads/Clip" });
        Assert.Equal(YoutubeDownloadService.FormatStringFor(YoutubeQuality.P1080), After(video, "-f"));
        Assert.Equal("mp4", After(video, "--merge-output-format"));
        Assert.Equal("Clip.%(ext)s", After(video, "-o"));
        Assert.Equal("https://youtu.be/x", video[^1]);
        Assert.DoesNotContain("--extractor-args", video);

        var mp3 = ArgumentsFor(new YoutubeDownloadItem { Quality = YoutubeQuality.AudioOnlyMp3 }, 2);
        Assert.Equal("mp3", After(mp3, "--audio-format"));
        Assert.DoesNotContain("--merge-output-format", mp3);
        Assert.Equal("youtube:player_client=mweb", After(mp3, "--extractor-args"));

        var subtitle = ArgumentsFor(new YoutubeDownloadItem { SubtitleLangCode = "en", SubtitleIsAutomatic = true, CustomFormatSelector = "18" });
        Assert.Contains("--skip-download", subtitle);
        Assert.Contains("--write-auto-subs", subtitle);
        Assert.DoesNotContain("-f", subtitle);

        var settings = ProxySettings.Current;
        (settings.Enabled, settings.Address, settings.Port) = (true, "proxy.local", 3128);
        try { Assert.Equal("http://proxy.local:3128/", After(ArgumentsFor(new YoutubeDownloadItem()), "--proxy")); }
        finally { settings.Enabled = false; }
    }

    [Fact]
    public void FormatOptionIds_MapToSelectorsOrSubtitles()
    {
        Assert.Equal((YoutubeDownloadService.FormatStringFor(YoutubeQuality.Best), null, false), YoutubeDownloadService.ParseFormatOptionId("quality:best"));
        Assert.NotNull(YoutubeDownloadService.ParseFormatOptionId(" quality : 720 ").FormatArg);
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId("quality:99"));
        Assert.Equal(("bestaudio/best", null, false), YoutubeDownloadService.ParseFormatOptionId("audio:mp3"));
        Assert.Equal((null, "en", true), YoutubeDownloadService.ParseFormatOptionId("sub:en:auto"));
        Assert.Equal((null, "en", false), YoutubeDownloadService.ParseFormatOptionId("sub:en:manual"));
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId("sub:en"));
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId(null));
    }

    [Fact]
    public void Policy_NumbersStemsLimitsRetriesAndExplainsErrors()
    {
        var folder = TestEnvironment.NewFolder();
        Assert.Equal(Path.Combine(folder, "YouTube Video"), YoutubeDownloadPolicy.ReserveOutputStem(folder, " ... "));
        File.WriteAllText(Path.Combine(folder, "a_b.mp4"), "");
        Assert.Equal(Path.Combine(folder, "a_b (1)"), YoutubeDownloadPolicy.ReserveOutputStem(folder, "a/b"));

        Assert.True(YoutubeDownloadPolicy.ShouldRefreshAndRetry(2, "ERROR: connection reset by peer"));
        Assert.False(YoutubeDownloadPolicy.ShouldRefreshAndRetry(3, "HTTP Error 503"));
        Assert.False(YoutubeDownloadPolicy.ShouldRefreshAndRetry(1, "ERROR: Private video"));
        Assert.Equal(TimeSpan.FromMilliseconds(4500), YoutubeDownloadPolicy.RetryDelay(1, 500));
        Assert.Equal(TimeSpan.FromSeconds(30), YoutubeDownloadPolicy.RetryDelay(10, 0));
        Assert.Equal("varsayılan istemci", YoutubeDownloadPolicy.StrategyForAttempt(0));
        Assert.StartsWith("YouTube çok fazla istek", YoutubeDownloadPolicy.ActionableFinalError("ERROR: HTTP Error 429"));
        Assert.Equal("something else", YoutubeDownloadPolicy.ActionableFinalError("something else"));
    }
}
