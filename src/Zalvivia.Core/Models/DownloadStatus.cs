/*
 * The states a file or video download passes through, and the Turkish text shown for each.
 */
namespace Zalvivia.Core.Models;

public enum DownloadStatus
{
    Queued,
    Scheduled,
    Connecting,
    Downloading,
    Merging,
    Paused,
    Verifying,
    Completed,
    Error,
    Cancelled
}

public enum IntegrityStatus
{
    NotChecked,
    Calculating,
    Verified,
    Mismatch
}

public static class DownloadStatusText
{
    public static string For(DownloadStatus status, string? errorMessage) => status switch
    {
        DownloadStatus.Queued => "Sırada",
        DownloadStatus.Scheduled => "Zamanlandı",
        DownloadStatus.Connecting => "Bağlanıyor",
        DownloadStatus.Downloading => "İndiriliyor",
        DownloadStatus.Merging => "Birleştiriliyor",
        DownloadStatus.Paused => "Duraklatıldı",
        DownloadStatus.Verifying => "Doğrulanıyor",
        DownloadStatus.Completed => "Tamamlandı",
        DownloadStatus.Error => string.IsNullOrWhiteSpace(errorMessage) ? "Hata" : "Hata: " + errorMessage,
        _ => "İptal edildi"
    };
}
