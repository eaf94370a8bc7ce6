/*
 * Shows update progress in three modes that callers switch between: SetIndeterminate for stages
 * with no byte count, SetProgress for downloads, and SetCompleted to pin the bar at 100%.
 * SetProgress keeps a running speed estimate in the clock and last-sample fields, which persist
 * across calls, and derives the remaining-time text from it. The static helpers format sizes and
 * durations.
 */
using System.Diagnostics;
using System.Windows;

namespace Zalvivia.App.Views;

public partial class UpdateProgressWindow : System.Windows.Window
{
    /// <summary>
    /// Starts when the window is created; its ticks time the gaps between SetProgress samples.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastBytes;
    private long _lastTicks;
    private double _speedBytesPerSecond;

    public UpdateProgressWindow(string newVersion)
    {
        InitializeComponent();
        TitleText.Text = "Zalvivia güncelleniyor";
        DetailText.Text = $"Yeni sürüm hazırlanıyor: {newVersion}";
        StageText.Text = "Hazırlanıyor";
        MetaText.Text = "Güncelleme güvenli şekilde başlatılıyor…";
        ProgressText.Text = "—";
        ProgressBar.IsIndeterminate = true;
    }

    public void SetIndeterminate(string title, string detail)
    {
        TitleText.Text = title;
        DetailText.Text = detail;
        StageText.Text = StageFrom(title);
        MetaText.Text = "İşlem devam ediyor…";
        ProgressText.Text = "—";
        SpeedText.Text = "Hız: —";
        EtaText.Text = "Kalan süre: —";
        ProgressBar.IsIndeterminate = true;
    }

    public void SetProgress(string title, string detail, long downloaded, long? totalBytes)
    {
        TitleText.Text = title;
        DetailText.Text = detail;
        StageText.Text = "İndiriliyor";
        // With no usable total the bar animates and only the downloaded amount is shown. The
        // percent is clamped, so 150 of 100 bytes reads %100.
        ProgressBar.IsIndeterminate = totalBytes is null or <= 0;
        if (totalBytes is long total && total > 0)
        {
            var percent = Math.Clamp((downloaded * 100.0) / total, 0, 100);
            ProgressBar.Value = percent;
            ProgressText.Text = $"%{percent:0}";
            MetaText.Text = $"{FormatSize(downloaded)} / {FormatSize(total)} indirildi";
        }
        else
        {
            ProgressText.Text = "İndiriliyor";
            MetaText.Text = $"{FormatSize(downloaded)} indirildi";
        }

        var now = _clock.ElapsedTicks;
        // A zero tick count marks the first call, which only records a baseline; no speed exists
        // until a later sample.
        if (_lastTicks == 0)
        {
            _lastTicks = now;
            _lastBytes = downloaded;
        }
        else
        {
            var seconds = (double)(now - _lastTicks) / Stopwatch.Frequency;
            // Samples closer than 0.35 s are skipped. The speed is a moving average that weights
            // the new rate at 28%: an old 1,000,000 B/s and a new 2,000,000 give 1,280,000. A byte
            // count that goes down counts as zero.
            if (seconds >= 0.35)
            {
                var instant = Math.Max(0, downloaded - _lastBytes) / seconds;
                _speedBytesPerSecond = _speedBytesPerSecond <= 0
                    ? instant
                    : _speedBytesPerSecond * 0.72 + instant * 0.28;
                _lastTicks = now;
                _lastBytes = downloaded;
            }
        }

        // Speed and ETA read "hesaplanıyor" until the average exceeds 1 KB/s. ETA is remaining
        // bytes divided by speed, so 10 MB left at 1 MB/s gives 10 s.
        if (_speedBytesPerSecond > 1024)
        {
            SpeedText.Text = $"Hız: {FormatSize((long)_speedBytesPerSecond)}/sn";
            if (totalBytes.HasValue && totalBytes.Value > downloaded)
            {
                EtaText.Text = $"Kalan süre: {FormatDuration((totalBytes.Value - downloaded) / _speedBytesPerSecond)}";
            }
            else
            {
                // With no usable total the remaining time is unknown, not zero.
                EtaText.Text = totalBytes is null or <= 0 ? "Kalan süre: —" : "Kalan süre: 0 sn";
            }
        }
        else
        {
            SpeedText.Text = "Hız: hesaplanıyor…";
            EtaText.Text = "Kalan süre: hesaplanıyor…";
        }
    }

    public void SetCompleted(string title, string detail)
    {
        TitleText.Text = title;
        DetailText.Text = detail;
        StageText.Text = StageFrom(title);
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 100;
        ProgressText.Text = "%100";
        MetaText.Text = "Son adımlar tamamlanıyor…";
        SpeedText.Text = string.Empty;
        EtaText.Text = string.Empty;
    }

    /// <summary>
    /// Checked in this order and the first substring match wins, so a title containing both
    /// "doğrula" and "kur" maps to Doğrulanıyor.
    /// </summary>
    private static string StageFrom(string text)
    {
        if (text.Contains("doğrula", StringComparison.OrdinalIgnoreCase)) return "Doğrulanıyor";
        if (text.Contains("kur", StringComparison.OrdinalIgnoreCase)) return "Kuruluyor";
        if (text.Contains("indir", StringComparison.OrdinalIgnoreCase)) return "İndiriliyor";
        return "Hazırlanıyor";
    }

    /// <summary>
    /// Examples: 42.3 gives "43 sn", 125 gives "2 dk 5 sn" and 3725 gives "1 sa 2 dk"; NaN,
    /// infinite or negative input gives a dash.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "—";
        if (seconds < 60) return $"{Math.Ceiling(seconds):0} sn";
        var t = TimeSpan.FromSeconds(seconds);
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} sa {t.Minutes} dk";
        return $"{t.Minutes} dk {t.Seconds} sn";
    }

    /// <summary>
    /// Divides by 1024 up to GB and prints one decimal in invariant culture. 1536 gives "1.5 KB",
    /// negatives give "0.0 B", and anything past GB stays in GB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] u = ["B", "KB", "MB", "GB"];
        double v = Math.Max(0, bytes);
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} {1}", v, u[i]);
    }
}
