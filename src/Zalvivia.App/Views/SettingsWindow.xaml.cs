/*
 * Lets the user edit the shared settings object. The constructor copies AppSettings.Current into
 * the form controls and starts a background yt-dlp version lookup. OnSave validates the inputs,
 * writes them back to AppSettings.Current and persists them, then pushes the speed limit into the
 * shared throttle and calls MainWindow to sync proxy settings. Cancel closes with DialogResult
 * false and leaves AppSettings.Current untouched. The yt-dlp and app-update buttons run async
 * handlers that disable their own button while working and report the outcome in a status line
 * coloured with resource brushes.
 */
using Zalvivia.App.Services;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Zalvivia.App.Views;

public partial class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Throttle handed in by the opener; OnSave writes the new limit into it right after saving the
    /// settings.
    /// </summary>
    private readonly Zalvivia.Core.Services.BandwidthThrottle _throttle;

    public SettingsWindow(Zalvivia.Core.Services.BandwidthThrottle throttle)
    {
        InitializeComponent();
        _throttle = throttle;

        // Mevcut ayarları forma doldur
        AutoStartCheckBox.IsChecked = Zalvivia.App.Services.AutoStartService.IsEnabled();
        ShowCompletionDialogCheckBox.IsChecked = AppSettings.Current.ShowCompletionDialog;
        ClipboardMonitorCheckBox.IsChecked = AppSettings.Current.ClipboardMonitorEnabled;
        AllowedExtensionIdsBox.Text = AppSettings.Current.AllowedExtensionIds ?? "";
        OrganizeByCategoryCheckBox.IsChecked = AppSettings.Current.OrganizeByCategory;
        // The box shows the resolved folder, so an empty setting or the plain profile Downloads
        // folder appears as Zalvivia's own subfolder, and saving writes that resolved path back.
        DefaultFolderBox.Text = AppSettings.Current.ResolvedDefaultDownloadFolder;
        DefaultSegmentBox.Text = AppSettings.Current.DefaultSegmentCount.ToString();
        SpeedLimitBox.Text = AppSettings.Current.MaxDownloadSpeedKBps.ToString();
        ProxyEnabledCheckBox.IsChecked = AppSettings.Current.ProxyEnabled;
        ProxyAddressBox.Text = AppSettings.Current.ProxyAddress;
        ProxyPortBox.Text = AppSettings.Current.ProxyPort.ToString();
        // Any stored type other than socks5 (case-insensitive) selects the HTTP item at index 0.
        ProxyTypeCombo.SelectedIndex = AppSettings.Current.ProxyType.Equals("socks5", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        ProxyUsernameBox.Text = AppSettings.Current.ProxyUsername;
        ProxyPasswordBox.Password = AppSettings.Current.ProxyPassword;
        VersionText.Text = "Sürüm 2.0.4";

        // Not awaited, so the constructor returns at once and the version text fills in when the
        // lookup completes.
        _ = LoadYtDlpVersionAsync();
    }

    private async Task LoadYtDlpVersionAsync()
    {
        var (available, version, _) = await Zalvivia.Core.Services.YoutubeDownloadService.CheckAvailabilityAsync();
        if (available)
        {
            // The suffix depends on ExternalToolLocator.IsFullyBundled: bundled with Zalvivia versus
            // found on the system PATH.
            YtDlpVersionText.Text = Zalvivia.Core.Services.ExternalToolLocator.IsFullyBundled
                ? $"Kurulu sürüm: {version} (Zalvivia ile birlikte kuruldu)"
                : $"Kurulu sürüm: {version} (sistem PATH'inden)";
        }
        else
        {
            YtDlpVersionText.Text = "yt-dlp bulunamadı — YouTube indirme özelliği çalışmayacaktır. Bu normalde kurulum sırasında otomatik iner; internet yoktu olabilir. Zalvivia'yı internet varken yeniden kurmayı deneyin.";
        }
    }

    private async void OnUpdateYtDlp(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until TryUpdateAsync returns, so another click cannot start a
        // second update meanwhile.
        UpdateYtDlpButton.IsEnabled = false;
        YtDlpUpdateStatusText.Text = "Güncelleniyor, bu birkaç saniye sürebilir...";
        YtDlpUpdateStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");

        var (ok, message) = await Zalvivia.Core.Services.YoutubeDownloadService.TryUpdateAsync();

        YtDlpUpdateStatusText.Text = message;
        YtDlpUpdateStatusText.Foreground = (Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
        UpdateYtDlpButton.IsEnabled = true;

        // After a successful update the version line is reloaded so it shows the newly installed
        // version.
        if (ok) await LoadYtDlpVersionAsync();
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Varsayılan indirme klasörünü seçin",
            InitialDirectory = DefaultFolderBox.Text
        };
        if (dialog.ShowDialog() == true)
        {
            DefaultFolderBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure shows a warning and returns, leaving the window
    /// open with nothing saved. For example, segments "40" fails the 1–32 check before the speed
    /// limit is parsed.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Girdi doğrulaması — geçersiz sayı diyalog kapatmayı engeller ve uyarı gösterir
        if (!int.TryParse(DefaultSegmentBox.Text, out int segments) || segments < 1 || segments > 32)
        {
            MessageBox.Show(this, "Segment sayısı 1 ile 32 arasında bir tam sayı olmalı.", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(SpeedLimitBox.Text, out int speedLimit) || speedLimit < 0)
        {
            MessageBox.Show(this, "Hız sınırı 0 (sınırsız) veya pozitif bir tam sayı (KB/sn) olmalı.", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(DefaultFolderBox.Text))
        {
            MessageBox.Show(this, "Lütfen bir varsayılan indirme klasörü seçin.", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var proxyEnabled = ProxyEnabledCheckBox.IsChecked == true;
        if (proxyEnabled && string.IsNullOrWhiteSpace(ProxyAddressBox.Text))
        {
            MessageBox.Show(this, "Proxy açıkken bir adres girmelisiniz (ör. 127.0.0.1).", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The port is checked even when the proxy is off, so an out-of-range port blocks saving
        // either way.
        if (!int.TryParse(ProxyPortBox.Text, out int proxyPort) || proxyPort < 1 || proxyPort > 65535)
        {
            MessageBox.Show(this, "Proxy portu 1 ile 65535 arasında bir tam sayı olmalı.", "Geçersiz Değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var autoStart = AutoStartCheckBox.IsChecked == true;
        // Start-with-Windows is applied before the other settings and only when the checkbox
        // differs from the current state; it is not stored in AppSettings.
        if (autoStart != Zalvivia.App.Services.AutoStartService.IsEnabled())
        {
            Zalvivia.App.Services.AutoStartService.SetEnabled(autoStart);
        }

        AppSettings.Current.ShowCompletionDialog = ShowCompletionDialogCheckBox.IsChecked == true;
        AppSettings.Current.ClipboardMonitorEnabled = ClipboardMonitorCheckBox.IsChecked == true;
        AppSettings.Current.AllowedExtensionIds = string.Join(",", AllowedExtensionIdsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(id => id.Replace("chrome-extension://", "", StringComparison.OrdinalIgnoreCase)));
        AppSettings.Current.OrganizeByCategory = OrganizeByCategoryCheckBox.IsChecked == true;
        AppSettings.Current.DefaultDownloadFolder = DefaultFolderBox.Text.Trim();
        AppSettings.Current.DefaultSegmentCount = segments;
        AppSettings.Current.MaxDownloadSpeedKBps = speedLimit;
        AppSettings.Current.ProxyEnabled = proxyEnabled;
        AppSettings.Current.ProxyAddress = ProxyAddressBox.Text.Trim();
        AppSettings.Current.ProxyPort = proxyPort;
        // Stores the selected item's Tag (http or socks5); with no selection it falls back to
        // http.
        AppSettings.Current.ProxyType = (ProxyTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "http";
        AppSettings.Current.ProxyUsername = ProxyUsernameBox.Text.Trim();
        AppSettings.Current.ProxyPassword = ProxyPasswordBox.Password;
        // Save writes the whole of AppSettings.Current, so every field assigned above is persisted
        // together.
        AppSettings.Save();

        // KB/s becomes bytes/s as a long so large limits don't overflow int: 500 becomes 512000,
        // and 0 stays 0.
        _throttle.LimitBytesPerSecond = speedLimit * 1024L;
        // Called after the proxy fields are assigned and saved, so anything it reads from
        // AppSettings.Current already holds the new values.
        MainWindow.SyncProxySettings();

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void OnCheckAppUpdate(object sender, RoutedEventArgs e)
    {
        CheckAppUpdateButton.IsEnabled = false;
        AppUpdateStatusText.Text = "Güncellemeler kontrol ediliyor...";
        AppUpdateStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");

        try
        {
            // A true result makes this handler shut the application down; the check time is
            // recorded only when the call returns without throwing.
            var updated = await UpdateService.CheckAndOfferUpdateAsync(this, App.Version, default, true);
            AppSettings.Current.LastAppUpdateCheckUtc = DateTime.UtcNow;
            AppSettings.Save();
            if (updated)
            {
                AppUpdateStatusText.Text = "Güncelleme doğrulandı; kurulum başlatılıyor...";
                AppUpdateStatusText.Foreground = (Brush)FindResource("SuccessBrush");
                Application.Current.Shutdown();
                return;
            }
            AppUpdateStatusText.Text = "Kontrol tamamlandı.";
        }
        catch (Exception ex)
        {
            AppUpdateStatusText.Text = $"Kontrol başarısız: {ex.Message}";
            AppUpdateStatusText.Foreground = (Brush)FindResource("DangerBrush");
        }
        finally
        {
            // Re-enables the button unless dispatcher shutdown has begun, as it may have after the
            // Shutdown call above; with no current Application the button is re-enabled.
            if (Application.Current?.Dispatcher.HasShutdownStarted != true)
            {
                CheckAppUpdateButton.IsEnabled = true;
            }
        }
    }
}
