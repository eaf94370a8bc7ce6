/*
 * Owns the tray icon. Double-clicking it or using its context menu raises OpenRequested,
 * SettingsRequested or ExitRequested, and it shows balloon notifications for captured, completed
 * and failed downloads and for the still-running hint. The path from the latest completion balloon
 * is kept for the balloon-click handler, and the capture and failure balloons clear it. Only the
 * hint goes through ShowBalloon and its own dismiss timer; the other balloons call the shell
 * directly and stop that timer, so it cannot hide them.
 */
using System;
using System.IO;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Drawing;
using WinIcon = System.Drawing.Icon;

namespace Zalvivia.App.Services;

public sealed class NotificationService : IDisposable
{
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Holds the path that a balloon click opens; null means clicking does nothing.
    /// </summary>
    private string? _pendingPathToOpen;
    private DispatcherTimer? _balloonDismissTimer;

    public event Action? OpenRequested;
    public event Action? ExitRequested;
    public event Action? SettingsRequested;

    public NotificationService()
    {
        // Uses the icon associated with the running executable, and falls back to the generic
        // application icon when none is found.
        _trayIcon = new NotifyIcon
        {
            Icon = WinIcon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!)
                   ?? SystemIcons.Application,
            Visible = true,
            Text = "Zalvivia Download Manager"
        };

        _trayIcon.BalloonTipClicked += (_, _) =>
        {
            if (_pendingPathToOpen != null)
            {
                OpenFileLocation(_pendingPathToOpen);
            }
        };

        _trayIcon.DoubleClick += (_, _) => OpenRequested?.Invoke();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Zalvivia Download Manager'ı Aç", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add("Ayarlar", null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış", null, (_, _) => ExitRequested?.Invoke());
        _trayIcon.ContextMenuStrip = menu;
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon, int milliseconds)
    {
        _trayIcon.BalloonTipTitle = title;
        _trayIcon.BalloonTipText = text;
        _trayIcon.BalloonTipIcon = icon;
        _trayIcon.ShowBalloonTip(milliseconds);

        // Explicitly collapse the balloon at its own deadline instead of
        // trusting the shell.
        _balloonDismissTimer?.Stop();
        // A new timer is made on each call; the previous one was stopped above, so only the latest
        // deadline can fire.
        _balloonDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        _balloonDismissTimer.Tick += (_, _) =>
        {
            _balloonDismissTimer.Stop();
            // Hiding and re-showing the icon removes any balloon still on screen while keeping the
            // icon in the tray.
            _trayIcon.Visible = false;
            _trayIcon.Visible = true;
        };
        _balloonDismissTimer.Start();
    }

    public void ShowStillRunningHint()
    {
        ShowBalloon(
            "Zalvivia arka planda çalışmaya devam ediyor",
            "Pencereyi kapattınız ama Zalvivia tepside açık kaldı — tarayıcıdan gelen indirmeleri yakalamaya devam eder. Tamamen kapatmak için bu simgeye sağ tıklayıp \"Çıkış\"ı seçin.",
            ToolTipIcon.Info,
            3000);
    }

    public void ShowDownloadCompleted(string displayName, string? fullPath)
    {
        // Storing fullPath makes a click on this balloon open its folder. With null, the text
        // omits the click hint and clicking does nothing.
        _pendingPathToOpen = fullPath;
        _balloonDismissTimer?.Stop();
        _trayIcon.BalloonTipTitle = "İndirme Tamamlandı ✔";
        _trayIcon.BalloonTipText = fullPath == null
            ? $"\"{displayName}\" indirmesi tamamlandı."
            : $"\"{displayName}\" indirmesi tamamlandı. Klasörü açmak için tıklayın.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        _trayIcon.ShowBalloonTip(6000);
    }

    public void ShowDownloadCaptured(string displayName)
    {
        // Cleared so that clicking the capture balloon does not open an earlier completed file.
        _pendingPathToOpen = null;
        _balloonDismissTimer?.Stop();
        _trayIcon.BalloonTipTitle = "Zalvivia — Yeni İndirme Yakalandı";
        _trayIcon.BalloonTipText = $"\"{displayName}\" listeye eklendi. Başlatmak için Zalvivia'yı açıp \"Yakalanan Linkler\"e bakın.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        _trayIcon.ShowBalloonTip(4000);
    }

    public void ShowDownloadFailed(string displayName, string? errorMessage)
    {
        // Cleared so that clicking the failure balloon does not open an earlier completed file.
        _pendingPathToOpen = null;
        _balloonDismissTimer?.Stop();
        _trayIcon.BalloonTipTitle = "İndirme Başarısız ✖";
        _trayIcon.BalloonTipText = string.IsNullOrWhiteSpace(errorMessage)
            ? $"\"{displayName}\" indirilemedi."
            : $"\"{displayName}\" indirilemedi: {errorMessage}";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Error;
        _trayIcon.ShowBalloonTip(7000);
    }

    /// <summary>
    /// Opens Explorer with the file selected when it still exists, and otherwise opens its parent
    /// folder if that exists. For example, a deleted D:\x\a.zip opens D:\x. Nothing happens when
    /// neither the file nor the folder exists.
    /// </summary>
    public static void OpenFileLocation(string fullPath)
    {
        try
        {
            if (File.Exists(fullPath))
            {
                // The quotes keep a path with spaces as a single argument to /select.
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{fullPath}\"");
                return;
            }

            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                System.Diagnostics.Process.Start("explorer.exe", $"\"{directory}\"");
            }
        }
        catch
        {
            // Explorer launch is best-effort.
        }
    }

    public void Dispose()
    {
        _balloonDismissTimer?.Stop();
        // The icon is hidden before disposal so it is taken out of the tray.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }
}
