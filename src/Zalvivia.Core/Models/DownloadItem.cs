/*
 * One file download as the queue keeps it and saves it to queue.json. The segment list holds the
 * byte ranges of a segmented transfer with the bytes each has on disk, so a paused or restarted
 * download continues where it stopped; ResumeValidator is the ETag or Last-Modified value those
 * bytes came with. Derived texts are not saved.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Zalvivia.Core.Models;

public sealed class DownloadItem : NotifyingModel
{
    private DownloadStatus _status;
    private string? _errorMessage;
    private long _totalBytes;
    private long _downloadedBytes;
    private double _speedBytesPerSecond;
    private bool _isEtaReady;
    private bool _isExpanded;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string DestinationFolder { get; set; } = "";
    public string FileName { get; set; } = "";
    [JsonIgnore] public string FullPath => Path.Combine(DestinationFolder, FileName);
    public int SegmentCount { get; set; } = 8;
    public string? Referrer { get; set; }
    public string? CookieHeader { get; set; }
    public string? ExpectedHash { get; set; }
    public DateTime? ScheduledStartTime { get; set; }
    public int RetryAttempt { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public bool LastErrorRetryable { get; set; } = true;
    public int SuggestedRetryDelaySeconds { get; set; }
    public string? ResumeValidator { get; set; }
    public ObservableCollection<DownloadSegment> Segments { get; init; } = new();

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

    /// <summary>0 while the server has not told the size.</summary>
    public long TotalBytes
    {
        get => _totalBytes;
        set => Set(ref _totalBytes, value, nameof(TotalBytes), nameof(ProgressPercent));
    }

    public long DownloadedBytes
    {
        get => _downloadedBytes;
        set => Set(ref _downloadedBytes, value, nameof(DownloadedBytes), nameof(ProgressPercent));
    }

    public double SpeedBytesPerSecond
    {
        get => _speedBytesPerSecond;
        set => Set(ref _speedBytesPerSecond, value, nameof(SpeedBytesPerSecond), nameof(SpeedText));
    }

    [JsonIgnore]
    public bool IsEtaReady
    {
        get => _isEtaReady;
        set => Set(ref _isEtaReady, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    [JsonIgnore] public string SpeedText => FormatBytes(SpeedBytesPerSecond) + "/sn";
    [JsonIgnore] public double ProgressPercent => TotalBytes > 0 ? Math.Min(100, DownloadedBytes * 100.0 / TotalBytes) : 0;
    [JsonIgnore] public string StatusText => DownloadStatusText.For(Status, ErrorMessage);

    /// <summary>1536 gives "1.5 KB"; units step by 1024 up to TB.</summary>
    public static string FormatBytes(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var value = Math.Max(0, bytes);
        var i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return i == 0 ? $"{value:0} {units[0]}" : $"{value:0.#} {units[i]}";
    }
}

/// <summary>One byte range of a download; End is -1 while the total size is unknown.</summary>
public sealed class DownloadSegment : NotifyingModel
{
    private long _downloadedBytes;
    private string _infoText = "Bekliyor";

    public int Index { get; set; }
    public long Start { get; set; }
    public long End { get; set; } = -1;

    public long DownloadedBytes
    {
        get => _downloadedBytes;
        set => Set(ref _downloadedBytes, value, nameof(DownloadedBytes), nameof(DownloadedText), nameof(Percent));
    }

    public string InfoText
    {
        get => _infoText;
        set => Set(ref _infoText, value);
    }

    [JsonIgnore] public int DisplayIndex => Index + 1;
    [JsonIgnore] public long TotalBytes => End >= Start ? End - Start + 1 : 0;
    [JsonIgnore] public double Percent => TotalBytes > 0 ? Math.Min(100, DownloadedBytes * 100.0 / TotalBytes) : 0;
    [JsonIgnore] public string DownloadedText => TotalBytes > 0
        ? DownloadItem.FormatBytes(DownloadedBytes) + " / " + DownloadItem.FormatBytes(TotalBytes)
        : DownloadItem.FormatBytes(DownloadedBytes);
}
