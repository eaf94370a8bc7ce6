/*
 * One video download driven by YoutubeDownloadService, with the quality presets it offers and
 * the format list it reads from the downloader. FullPath is known once the output file is named.
 */
namespace Zalvivia.Core.Models;

public enum YoutubeQuality
{
    Best,
    P2160,
    P1440,
    P1080,
    P720,
    P480,
    P360,
    AudioOnlyMp3
}

public sealed class YoutubeDownloadItem : NotifyingModel
{
    private DownloadStatus _status;
    private string? _errorMessage;
    private string? _infoMessage;
    private double _progressPercent;
    private string _speedText = string.Empty;
    private string _etaText = string.Empty;
    private string? _resolvedFileName;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string DestinationFolder { get; set; } = "";
    public YoutubeQuality Quality { get; set; }
    public string? OutputStem { get; set; }
    public string? WorkingFolder { get; set; }
    public string? CustomFormatSelector { get; set; }
    public string? SubtitleLangCode { get; set; }
    public bool SubtitleIsAutomatic { get; set; }
    public bool DownloadSubtitles { get; set; }
    public string? SubtitleLangs { get; set; }
    public bool SaveThumbnail { get; set; }

    public DownloadStatus Status
    {
        get => _status;
        set => Set(ref _status, value, nameof(Status), nameof(StatusText));
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => Set(ref _errorMessage, value, nameof(ErrorMessage), nameof(StatusText));
    }

    public string? InfoMessage
    {
        get => _infoMessage;
        set => Set(ref _infoMessage, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        set => Set(ref _progressPercent, value);
    }

    public string SpeedText
    {
        get => _speedText;
        set => Set(ref _speedText, value);
    }

    public string EtaText
    {
        get => _etaText;
        set => Set(ref _etaText, value);
    }

    public string? ResolvedFileName
    {
        get => _resolvedFileName;
        set => Set(ref _resolvedFileName, value, nameof(ResolvedFileName), nameof(FullPath));
    }

    public string? FullPath => ResolvedFileName is null ? null : Path.Combine(DestinationFolder, ResolvedFileName);
    public string StatusText => DownloadStatusText.For(Status, ErrorMessage);

    public static string QualityLabel(YoutubeQuality quality) => quality switch
    {
        YoutubeQuality.P2160 => "2160p 4K",
        YoutubeQuality.P1440 => "1440p QHD",
        YoutubeQuality.P1080 => "1080p",
        YoutubeQuality.P720 => "720p",
        YoutubeQuality.P480 => "480p",
        YoutubeQuality.P360 => "360p",
        YoutubeQuality.AudioOnlyMp3 => "MP3 (sadece ses)",
        _ => "En yüksek kalite"
    };
}

public sealed class YoutubeFormatOption
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class YoutubeFormatsResult
{
    public string Title { get; set; } = "";
    public List<YoutubeFormatOption> Items { get; set; } = new();
}
