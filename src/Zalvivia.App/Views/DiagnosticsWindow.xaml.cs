/*
 * Runs a series of status checks in order, paints each result line green or red, and then writes a
 * score summary. The browser integration state comes from the constructor, and ExternalToolLocator
 * probes the three video tools. The download folder is tested by writing a file, and the update
 * server by an HTTP GET. RunChecksAsync runs when the window loads, on Rescan and after a repair
 * attempt, and each run overwrites every status line.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Zalvivia.App.Services;
using Zalvivia.Core.Services;

namespace Zalvivia.App.Views;

public partial class DiagnosticsWindow : Window
{
    private readonly string _version;
    private readonly bool _browserRunning;
    private readonly int _browserPort;

    /// <summary>
    /// The browser values are taken as given and are not probed again on a rescan.
    /// </summary>
    public DiagnosticsWindow(string version, bool browserRunning, int browserPort)
    {
        InitializeComponent();
        _version = version;
        _browserRunning = browserRunning;
        _browserPort = browserPort;
        VersionText.Text = $"Zalvivia {_version} • Sistem tanılama merkezi";
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RunChecksAsync();
    }

    /// <summary>
    /// Each access builds a new brush, so every assignment gets its own instance.
    /// </summary>
    private static Brush OkBrush => new SolidColorBrush(Color.FromRgb(74, 222, 128));
    private static Brush BadBrush => new SolidColorBrush(Color.FromRgb(248, 113, 113));
    private static Brush InfoBrush => new SolidColorBrush(Color.FromRgb(125, 211, 252));

    private async Task RunChecksAsync()
    {
        int ok = 0;
        // ok starts at zero and gains at most one per check below.
        int total = 4;

        // Browser integration server
        if (_browserRunning)
        {
            BrowserStatusText.Text = $"✓ Aktif • localhost:{_browserPort}";
            BrowserStatusText.Foreground = OkBrush;
            ok++;
        }
        else
        {
            BrowserStatusText.Text = "✖ Yerel tarayıcı entegrasyon sunucusu çalışmıyor.";
            BrowserStatusText.Foreground = BadBrush;
        }

        // External tools
        bool yt = ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.YtDlpPath);
        bool ff = ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfmpegPath);
        bool fp = ExternalToolLocator.IsExecutableAvailable(ExternalToolLocator.FfprobePath);

        YtDlpStatusText.Text = yt ? "✓ yt-dlp hazır" : "✖ yt-dlp bulunamadı";
        FfmpegStatusText.Text = ff ? "✓ ffmpeg hazır" : "✖ ffmpeg bulunamadı";
        FfprobeStatusText.Text = fp ? "✓ ffprobe hazır" : "✖ ffprobe bulunamadı";

        YtDlpStatusText.Foreground = yt ? OkBrush : BadBrush;
        FfmpegStatusText.Foreground = ff ? OkBrush : BadBrush;
        FfprobeStatusText.Foreground = fp ? OkBrush : BadBrush;

        // The three tools share one point: each line shows its own result, but ok rises only when
        // all three are found.
        if (yt && ff && fp) ok++;

        // Download folder writable
        string folder = AppSettings.Current.ResolvedDefaultDownloadFolder;
        try
        {
            Directory.CreateDirectory(folder);
            // The N format turns a fresh GUID into a 32-digit hex name, so the probe does not
            // clash with an existing file. Creating the folder, writing the file and deleting it
            // must all succeed, and a failure at any step lands in the catch with its message.
            string probe = Path.Combine(folder, $".zalvivia-write-test-{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probe, "Zalvivia");
            File.Delete(probe);
            FolderStatusText.Text = $"✓ Yazma izni var • {folder}";
            FolderStatusText.Foreground = OkBrush;
            ok++;
        }
        catch (Exception ex)
        {
            FolderStatusText.Text = $"✖ Klasöre yazılamıyor • {folder}\n{ex.Message}";
            FolderStatusText.Foreground = BadBrush;
        }

        // Update server reachability (best-effort)
        try
        {
            // If no response arrives within eight seconds, the request throws and the catch below
            // reports the server as unreachable.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var resp = await http.GetAsync("https://updates.example/update.json");
            // A server that answers with a status such as 404 still counts as a failure, and that
            // code is shown.
            if (resp.IsSuccessStatusCode)
            {
                UpdateStatusText.Text = $"✓ updates.example erişilebilir • HTTP {(int)resp.StatusCode}";
                UpdateStatusText.Foreground = OkBrush;
                ok++;
            }
            else
            {
                UpdateStatusText.Text = $"✖ Güncelleme sunucusu HTTP {(int)resp.StatusCode} döndürdü.";
                UpdateStatusText.Foreground = BadBrush;
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = $"✖ Güncelleme sunucusuna ulaşılamadı.\n{ex.Message}";
            UpdateStatusText.Foreground = BadBrush;
        }

        // For example, if only the folder write fails, ok ends at 3 and the summary reads 3/4 in
        // the info colour.
        SummaryText.Text = ok == total
            ? "✓ Zalvivia Doctor: Tüm temel kontroller temiz. Sistem hazır."
            : $"Zalvivia Doctor: {ok}/{total} ana kontrol başarılı. Kırmızı satırları düzeltmek faydalı olur.";
        SummaryText.Foreground = ok == total ? OkBrush : InfoBrush;
    }

    private async void OnRepairTools(object sender, RoutedEventArgs e)
    {
        SummaryText.Text = "Video araçları onarılıyor...";
        SummaryText.Foreground = InfoBrush;
        try
        {
            // The token passed to the repair call is cancelled after five minutes.
            using var runCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            bool ok = await ExternalToolLocator.TryRepairBundledToolsAsync(runCts.Token);
            SummaryText.Text = ok
                ? "✓ Video araçları onarıldı."
                : "Video araçları otomatik onarılamadı. Setup ile yeniden kurulum gerekebilir.";
            SummaryText.Foreground = ok ? OkBrush : BadBrush;
            // The re-scan writes its own summary, which replaces the repair message once the
            // checks finish.
            await RunChecksAsync();
        }
        catch (Exception ex)
        {
            SummaryText.Text = "Onarım başarısız: " + ex.Message;
            SummaryText.Foreground = BadBrush;
        }
    }

    private async void OnRescan(object sender, RoutedEventArgs e)
    {
        await RunChecksAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
