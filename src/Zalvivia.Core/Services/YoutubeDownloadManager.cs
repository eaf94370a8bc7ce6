/*
 * Holds the video download list and runs each item through its own YoutubeDownloadService, at
 * most two at a time; the rest wait Queued. Remove cancels a running or waiting item, which lets
 * the service delete its partial files, and then drops it from the list.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Zalvivia.Core.Models;

namespace Zalvivia.Core.Services;

public sealed class YoutubeDownloadManager
{
    private readonly SemaphoreSlim _slots = new(2, 2);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _tokens = new();

    public ObservableCollection<YoutubeDownloadItem> Downloads { get; } = new();

    /// <summary>Fires when a video finishes successfully.</summary>
    public event Action<YoutubeDownloadItem>? DownloadCompleted;

    public YoutubeDownloadItem AddDownload(string url, string destinationFolder, YoutubeQuality quality, string? title,
        bool downloadSubtitles, string? subtitleLangs, bool saveThumbnail)
    {
        return Start(new YoutubeDownloadItem
        {
            Url = url,
            DestinationFolder = destinationFolder,
            Quality = quality,
            Title = string.IsNullOrWhiteSpace(title) ? "YouTube Video" : title,
            DownloadSubtitles = downloadSubtitles,
            SubtitleLangs = subtitleLangs,
            SaveThumbnail = saveThumbnail
        });
    }

    /// <summary>
    /// A choice from the browser's format list: a yt-dlp selector, or a subtitle language for a
    /// subtitle-only download.
    /// </summary>
    public YoutubeDownloadItem AddCustomDownload(string url, string destinationFolder, string? title, string? formatSelector,
        string? subtitleLang, bool subtitleAuto, string label)
    {
        Logger.Info("YoutubeDownload", $"Tarayıcıdan seçilen format: {label}");
        return Start(new YoutubeDownloadItem
        {
            Url = url,
            DestinationFolder = destinationFolder,
            Title = string.IsNullOrWhiteSpace(title) ? "YouTube Video" : title,
            CustomFormatSelector = formatSelector,
            SubtitleLangCode = subtitleLang,
            SubtitleIsAutomatic = subtitleAuto
        });
    }

    public void Remove(YoutubeDownloadItem item)
    {
        if (_tokens.TryGetValue(item.Id, out var cts))
            cts.Cancel();
        Downloads.Remove(item);
    }

    private YoutubeDownloadItem Start(YoutubeDownloadItem item)
    {
        item.Status = DownloadStatus.Queued;
        var cts = new CancellationTokenSource();
        _tokens[item.Id] = cts;
        Downloads.Add(item);
        _ = RunAsync(item, cts);
        return item;
    }

    private async Task RunAsync(YoutubeDownloadItem item, CancellationTokenSource cts)
    {
        try
        {
            await _slots.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            item.Status = DownloadStatus.Cancelled;
            _tokens.TryRemove(item.Id, out _);
            cts.Dispose();
            return;
        }

        try
        {
            await new YoutubeDownloadService(item, _ => { }).StartAsync(cts.Token);
            if (item.Status == DownloadStatus.Completed)
                DownloadCompleted?.Invoke(item);
        }
        finally
        {
            _slots.Release();
            _tokens.TryRemove(item.Id, out _);
            cts.Dispose();
        }
    }
}
