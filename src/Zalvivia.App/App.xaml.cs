/*
 * Starts the session log, applies the saved theme and opens the main window, then shows the
 * previous updater's result and runs the once-a-day yt-dlp and app update checks.
 */
using System.Windows;
using Zalvivia.App.Services;
using Zalvivia.App.Views;
using Zalvivia.Core.Services;

namespace Zalvivia.App;

public partial class App : Application
{
    internal const string Version = "2.0.4";

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        Logger.Init(Version);
        ThemeManager.Apply(AppSettings.Current.DarkMode);
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        UpdateService.ShowPreviousUpdateResultIfNeeded(main, Version);

        var settings = AppSettings.Current;
        if (settings.LastYtDlpAutoUpdateUtc is not { } ytDlpChecked || DateTime.UtcNow - ytDlpChecked > TimeSpan.FromDays(1))
        {
            var (ok, message) = await YoutubeDownloadService.TryUpdateAsync();
            Logger.Info("Tools", $"yt-dlp otomatik güncelleme: {(ok ? "tamam" : "başarısız")} — {message}");
            settings.LastYtDlpAutoUpdateUtc = DateTime.UtcNow;
            AppSettings.Save();
        }
        if (settings.LastAppUpdateCheckUtc is not { } appChecked || DateTime.UtcNow - appChecked > TimeSpan.FromDays(1))
        {
            var handedOver = await UpdateService.CheckAndOfferUpdateAsync(main, Version);
            settings.LastAppUpdateCheckUtc = DateTime.UtcNow;
            AppSettings.Save();
            if (handedOver) Shutdown();
        }
    }
}
