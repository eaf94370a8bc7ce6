/*
 * Tests the YouTube download manager, the service's yt-dlp arguments and the download policy. The
 * process tests put fake yt-dlp, ffmpeg and ffprobe shell scripts first on PATH, start a download
 * through YoutubeDownloadManager, and poll the item's Status. Several scripts append their
 * arguments to "$0.calls" beside themselves, so a test can read which runs happened and in what
 * order. The other tests call BuildArguments, ParseFormatOptionId and YoutubeDownloadPolicy
 * directly, with no processes involved.
 */
using Zalvivia.Core.Models;
using Zalvivia.Core.Services;

namespace Zalvivia.Tests;

public class YoutubeTests
{
    /// <summary>
    /// Puts throwaway tool scripts first on PATH while the body runs, each beside an empty .exe of
    /// its name, which is what the locator looks for on PATH.
    /// </summary>
    private static async Task WithTools(Func<string, Task> body, params (string Name, string Script)[] scripts)
    {
        // The tools are shell scripts, so on Windows these tests return early and pass without
        // running.
        if (OperatingSystem.IsWindows()) return;
        var tools = TestEnvironment.NewFolder();
        foreach (var (name, script) in scripts)
        {
            var file = Path.Combine(tools, name);
            // Carriage returns are stripped so scripts written with CRLF line endings still run
            // under sh.
            File.WriteAllText(file, "#!/bin/sh\n" + script.Replace("\r", ""));
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(file + ".exe", "");
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder makes these scripts win over any installed tools, and the finally
        // block restores the original PATH.
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        try { await body(tools); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>An ffprobe that describes a 10 s video in the given codec with AAC audio.</summary>
    private static (string, string) Probe(string codec) => ("ffprobe", $$"""
        case "$*" in
        *json*) echo '{"format":{"duration":"10"},"streams":[{"codec_type":"video","codec_name":"{{codec}}","pix_fmt":"yuv420p"},{"codec_type":"audio","codec_name":"aac"}]}' ;;
        *) printf 'video,1280,720\naudio\n' ;;
        esac
        """);

    [Fact]
    public Task VideoDownload_RetriesATransientFailureWithAnotherClient_ThenReportsTheFinalError() => WithTools(async tools =>
    {
        var manager = new YoutubeDownloadManager();
        var completed = false;
        manager.DownloadCompleted += _ => completed = true;
        var folder = TestEnvironment.NewFolder();

        // The title "My: clip" is expected to become the stem "My_ clip", with the colon replaced.
        var item = manager.AddDownload("https://www.youtube.com/watch?v=abc", folder, YoutubeQuality.P720, "My: clip", false, null, false);
        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Error, 30);

        // The final message reflects the second run's private-video error, not the first run's
        // 403.
        Assert.Equal("Bu video özel; yalnızca sahibinin izin verdiği hesaplar açabilir.", item.ErrorMessage);
        Assert.False(completed);
        Assert.Equal(Path.Combine(folder, "My_ clip"), item.OutputStem);
        var calls = File.ReadAllLines(Path.Combine(tools, "yt-dlp.calls"));
        // The first run uses the default client. The retry switches to the tv player client and
        // keeps the URL as the last argument.
        Assert.Equal(2, calls.Length);
        Assert.DoesNotContain("player_client", calls[0]);
        Assert.Contains("youtube:player_client=tv", calls[1]);
        Assert.EndsWith("https://www.youtube.com/watch?v=abc", calls[1]);
    },
    // A yt-dlp that logs its arguments, fails once with a transient error and then as a private video.
    ("yt-dlp", """
        printf '%s\n' "$*" >> "$0.calls"
        if [ "$(wc -l < "$0.calls")" -eq 1 ]; then echo 'ERROR: HTTP Error 403: Forbidden' >&2
        else echo 'ERROR: [youtube] abc: Private video' >&2; fi
        exit 1
        """));

    [Fact]
    public Task VideoDownload_Completes_AndFetchesSubtitlesForThatVideoOnly() => WithTools(async tools =>
    {
        var manager = new YoutubeDownloadManager();
        YoutubeDownloadItem? completed = null;
        manager.DownloadCompleted += done => completed = done;
        var folder = TestEnvironment.NewFolder();

        var item = manager.AddDownload("https://www.youtube.com/watch?v=abc&list=PL1", folder, YoutubeQuality.P720, "clip", true, "en", false);
        // In this run ffmpeg always fails, yet an h264 source is expected to complete.
        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Completed, 30);

        Assert.Same(item, completed);
        Assert.Equal(Path.Combine(folder, "clip.mp4"), item.FullPath);
        Assert.Equal("Video ve mevcut altyazılar başarıyla indirildi.", item.InfoMessage);
        // The second recorded run fetches subtitles only. --no-playlist keeps the list=PL1
        // parameter from pulling in the whole playlist.
        var subtitleRun = File.ReadAllLines(Path.Combine(tools, "yt-dlp.calls"))[1].Split(' ');
        Assert.Contains("--skip-download", subtitleRun);
        Assert.Contains("--no-playlist", subtitleRun);
    }, ("yt-dlp", "printf '%s\n' \"$*\" >> \"$0.calls\"\nprintf video > clip.mp4\n"), ("ffmpeg", "exit 1\n"), Probe("h264"));

    [Fact]
    public Task VideoDownload_CanceledDuringConversion_StopsFfmpeg() => WithTools(async tools =>
    {
        var manager = new YoutubeDownloadManager();
        var pidFile = Path.Combine(tools, "ffmpeg.pid");
        var item = manager.AddDownload("https://www.youtube.com/watch?v=abc", TestEnvironment.NewFolder(), YoutubeQuality.P720, "clip", false, null, false);
        // The wait for the trailing newline makes sure the pid file is fully written. With a vp9
        // source, ffmpeg must be started for this wait to end.
        await TestEnvironment.WaitUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith('\n'), 30);

        manager.Remove(item);

        await TestEnvironment.WaitUntil(() => item.Status == DownloadStatus.Cancelled);
        // ffmpeg exec's sleep under the same PID, so the /proc entry disappearing shows the
        // process was actually stopped.
        await TestEnvironment.WaitUntil(() => !Directory.Exists("/proc/" + File.ReadAllText(pidFile).Trim()), 5);
    }, ("yt-dlp", "printf video > clip.mp4\n"), ("ffmpeg", "echo $$ > \"$0.pid\"\nexec sleep 30\n"), Probe("vp9"));

    private static List<string> ArgumentsFor(YoutubeDownloadItem item, int attempt = 0)
    {
        item.Url = "https://youtu.be/x";
        item.DestinationFolder = "/downloads";
        // attempt selects the retry strategy, and the progress callback is ignored.
        return new YoutubeDownloadService(item, _ => { }).BuildArguments(attempt);
    }

    private static string After(List<string> args, string flag) => args[args.IndexOf(flag) + 1];

    [Fact]
    public void Arguments_FollowTheChosenMode()
    {
        var video = ArgumentsFor(new YoutubeDownloadItem { Quality = YoutubeQuality.P1080, OutputStem = "/downloads/Clip" });
        Assert.Equal(YoutubeDownloadService.FormatStringFor(YoutubeQuality.P1080), After(video, "-f"));
        Assert.Equal("mp4", After(video, "--merge-output-format"));
        // The output template is relative: the stem's folder part is dropped, leaving
        // "Clip.%(ext)s".
        Assert.Equal("Clip.%(ext)s", After(video, "-o"));
        Assert.Equal("https://youtu.be/x", video[^1]);
        // Attempt 0 uses the default client, so no extractor arguments are passed.
        Assert.DoesNotContain("--extractor-args", video);

        var mp3 = ArgumentsFor(new YoutubeDownloadItem { Quality = YoutubeQuality.AudioOnlyMp3 }, 2);
        Assert.Equal("mp3", After(mp3, "--audio-format"));
        Assert.DoesNotContain("--merge-output-format", mp3);
        // The third attempt (index 2) switches to the mweb player client.
        Assert.Equal("youtube:player_client=mweb", After(mp3, "--extractor-args"));

        var subtitle = ArgumentsFor(new YoutubeDownloadItem { SubtitleLangCode = "en", SubtitleIsAutomatic = true, CustomFormatSelector = "18" });
        Assert.Contains("--skip-download", subtitle);
        Assert.Contains("--write-auto-subs", subtitle);
        // A subtitle-only run passes no format selector, even when a custom one is set.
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
        // Spaces around the parts are tolerated.
        Assert.NotNull(YoutubeDownloadService.ParseFormatOptionId(" quality : 720 ").FormatArg);
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId("quality:99"));
        Assert.Equal(("bestaudio/best", null, false), YoutubeDownloadService.ParseFormatOptionId("audio:mp3"));
        Assert.Equal((null, "en", true), YoutubeDownloadService.ParseFormatOptionId("sub:en:auto"));
        Assert.Equal((null, "en", false), YoutubeDownloadService.ParseFormatOptionId("sub:en:manual"));
        // A subtitle id needs a third part, auto or manual. Without it the whole id yields
        // nothing.
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId("sub:en"));
        Assert.Equal((null, null, false), YoutubeDownloadService.ParseFormatOptionId(null));
    }

    [Fact]
    public void Policy_NumbersStemsLimitsRetriesAndExplainsErrors()
    {
        var folder = TestEnvironment.NewFolder();
        // A title made only of dots and spaces falls back to a default stem.
        Assert.Equal(Path.Combine(folder, "YouTube Video"), YoutubeDownloadPolicy.ReserveOutputStem(folder, " ... "));
        File.WriteAllText(Path.Combine(folder, "a_b.mp4"), "");
        // "a/b" is cleaned to "a_b", and because a_b.mp4 already exists the stem is numbered
        // "(1)".
        Assert.Equal(Path.Combine(folder, "a_b (1)"), YoutubeDownloadPolicy.ReserveOutputStem(folder, "a/b"));

        Assert.True(YoutubeDownloadPolicy.ShouldRefreshAndRetry(2, "ERROR: connection reset by peer"));
        // Even a transient error is not retried at attempt 3.
        Assert.False(YoutubeDownloadPolicy.ShouldRefreshAndRetry(3, "HTTP Error 503"));
        Assert.False(YoutubeDownloadPolicy.ShouldRefreshAndRetry(1, "ERROR: Private video"));
        // For example, attempt 1 with 500 ms gives 4.5 s, and attempt 10 with 0 gives 30 s.
        Assert.Equal(TimeSpan.FromMilliseconds(4500), YoutubeDownloadPolicy.RetryDelay(1, 500));
        Assert.Equal(TimeSpan.FromSeconds(30), YoutubeDownloadPolicy.RetryDelay(10, 0));
        Assert.Equal("varsayılan istemci", YoutubeDownloadPolicy.StrategyForAttempt(0));
        Assert.StartsWith("YouTube çok fazla istek", YoutubeDownloadPolicy.ActionableFinalError("ERROR: HTTP Error 429"));
        // Errors with no known explanation are passed through unchanged.
        Assert.Equal("something else", YoutubeDownloadPolicy.ActionableFinalError("something else"));
    }
}
