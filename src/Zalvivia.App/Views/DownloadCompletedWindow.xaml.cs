/*
 * Shows the result of a finished download: the address, the saved path, the file size when the
 * file can be read, and an optional integrity panel built from a status and two hash strings. Each
 * of the four buttons ends in CloseCompletionWindow, which saves the don't-show-again choice
 * before closing. The open actions are skipped when the path is blank or the file no longer
 * exists.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Zalvivia.Core.Models;

namespace Zalvivia.App.Views;

public partial class DownloadCompletedWindow : Window
{
    private readonly string _fullPath;

    public DownloadCompletedWindow(string displayName, string url, string fullPath, IntegrityStatus integrityStatus = IntegrityStatus.NotChecked, string? expectedHash = null, string? computedHash = null)
    {
        InitializeComponent();
        _fullPath = fullPath;
        UrlBox.Text = url;
        PathBox.Text = string.IsNullOrWhiteSpace(fullPath) ? "(bilinmiyor)" : fullPath;

        // Any error while reading the size is swallowed, and the summary then falls back to
        // displayName.
        long? size = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
            {
                size = new FileInfo(fullPath).Length;
            }
        }
        catch { }

        SummaryText.Text = size.HasValue
            ? $"{FormatBytes(size.Value)} indirildi"
            : displayName;

        // OnOpen and OnOpenWith repeat this file check, because the file can disappear between
        // showing the window and a click.
        bool fileExists = !string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath);
        OpenButton.IsEnabled = fileExists;
        OpenWithButton.IsEnabled = fileExists;

        SetupIntegrityPanel(integrityStatus, expectedHash, computedHash);
    }

    /// <summary>
    /// FindResource throws when a key cannot be found, so SuccessBrush, DangerBrush and
    /// TextSecondaryBrush must be reachable from this window. The Calculating case leaves the panel
    /// background unset, and NotChecked or any other value hides the panel. A null hash prints as
    /// empty text.
    /// </summary>
    private void SetupIntegrityPanel(IntegrityStatus status, string? expectedHash, string? computedHash)
    {
        switch (status)
        {
            case IntegrityStatus.Verified:
                IntegrityPanel.Visibility = Visibility.Visible;
                IntegrityPanel.Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF7, 0xEE));
                IntegrityTitleText.Text = "✔ Bütünlük doğrulandı";
                IntegrityTitleText.Foreground = (Brush)FindResource("SuccessBrush");
                IntegrityDetailText.Text = "Hesaplanan özet, beklenenle eşleşti — dosya bozulmadan indi.\n" + computedHash;
                break;
            case IntegrityStatus.Mismatch:
                IntegrityPanel.Visibility = Visibility.Visible;
                IntegrityPanel.Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xEA, 0xEA));
                IntegrityTitleText.Text = "✖ Bütünlük uyuşmuyor!";
                IntegrityTitleText.Foreground = (Brush)FindResource("DangerBrush");
                IntegrityDetailText.Text =
                    $"Dosya bozuk ya da eksik inmiş olabilir — yeniden indirmenizi öneririz.\n" +
                    $"Beklenen: {expectedHash}\nHesaplanan: {computedHash}";
                break;
            case IntegrityStatus.Calculating:
                IntegrityPanel.Visibility = Visibility.Visible;
                IntegrityTitleText.Text = "⏳ Bütünlük doğrulanıyor…";
                IntegrityTitleText.Foreground = (Brush)FindResource("TextSecondaryBrush");
                IntegrityDetailText.Text = "Dosyanın özeti hesaplanıyor, bu pencereyi kapatmadan bekleyebilirsiniz.";
                break;
            default:
                IntegrityPanel.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, so larger sizes stay in TB.
    /// For example, 1536 gives 1.5 at index 1 and prints "1.5 KB (1,536 Bayt)", with separators
    /// taken from the current culture. 500 stays at index 0 and prints "500 Bayt".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = { "Bayt", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < suffixes.Length - 1) { value /= 1024; i++; }
        return i == 0 ? $"{bytes:N0} {suffixes[0]}" : $"{value:0.##} {suffixes[i]} ({bytes:N0} Bayt)";
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_fullPath) && File.Exists(_fullPath))
            {
                // UseShellExecute hands the path to the shell, which opens it with the program
                // registered for its type. Any failure is swallowed, and the window still closes.
                Process.Start(new ProcessStartInfo(_fullPath) { UseShellExecute = true });
            }
        }
        catch { }
        finally
        {
            CloseCompletionWindow();
        }
    }

    private void OnOpenWith(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_fullPath) && File.Exists(_fullPath))
            {
                // Windows "Open With" shell dialog
                Process.Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL \"{_fullPath}\"") { UseShellExecute = true });
            }
        }
        catch { }
        finally
        {
            CloseCompletionWindow();
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // There is no catch here, so an exception from OpenFileLocation still closes the
            // window through finally and then propagates.
            if (!string.IsNullOrWhiteSpace(_fullPath))
            {
                Services.NotificationService.OpenFileLocation(_fullPath);
            }
        }
        finally
        {
            CloseCompletionWindow();
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseCompletionWindow();

    /// <summary>
    /// The preference is written only when the window closes through one of its buttons and the box
    /// is checked. Unchecking the box never turns the dialog back on here.
    /// </summary>
    private void CloseCompletionWindow()
    {
        if (DontShowAgainBox.IsChecked == true)
        {
            Services.AppSettings.Current.ShowCompletionDialog = false;
            Services.AppSettings.Save();
        }
        Close();
    }
}
