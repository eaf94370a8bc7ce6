/*
 * Runs the main window of the download manager and connects the file and video download managers,
 * the clipboard monitor, the local browser-integration server and the tray notifications to two
 * filtered grids and a status bar. Links come in through the add dialogs, drag and drop, the
 * clipboard or browser requests, and each path resolves a destination folder, settles any
 * file-name conflict and hands the result to Manager or YoutubeManager. Browser requests are
 * deduplicated and queued so that only one add dialog is open at a time, and bursts of them are
 * collected silently into the captured-links list instead. A one-second timer recomputes counts,
 * speed, queue and disk text, while status changes on items drive failure notices and the optional
 * post-download action. Closing hides the window to the tray unless an exit was requested; an exit
 * disposes the services.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Zalvivia.Core.Models;
using Zalvivia.Core.Services;
using Zalvivia.App.Services;


namespace Zalvivia.App.Views;

/// <summary>Zalvivia Download Manager ana pencere</summary>
public partial class MainWindow : Window
{
    /// <summary>UI-only status refresh (1s): counts, speed, queue, disk.</summary>
    private DispatcherTimer? _shellTimer;
    /// <summary>
    /// Counts timer ticks so that free disk space is recomputed only on ticks 0, 10, 20 and so on;
    /// the ticks in between reuse the cached _diskText.
    /// </summary>
    private int _shellTick;
    public DownloadManager Manager { get; } = new();
    public YoutubeDownloadManager YoutubeManager { get; } = new();
    private readonly NotificationService _notifications = new();
    private readonly ClipboardMonitorService _clipboardMonitor = new();
    /// <summary>
    /// Ordered list of links gathered from the clipboard, multi-link drops and silent browser
    /// captures. Each path checks Contains before adding, so a link appears at most once. The list
    /// feeds CapturedLinksWindow and the count on CapturedLinksButton.
    /// </summary>
    private readonly List<string> _capturedLinks = new();
    private readonly MiniDownloadWindow _miniDownloadWindow;
    /// <summary>
    /// Set only by the tray Exit command, just before Shutdown. OnClosing reads it to choose
    /// between hiding to the tray and a full teardown.
    /// </summary>
    private bool _isExiting;
    private readonly BrowserIntegrationService _browserIntegration;
    /// <summary>
    /// Stays null unless AppSettings.IsUserModeNetworkCorrelationEffective is true, so every use
    /// checks for null first.
    /// </summary>
    private readonly UserModeNetworkCorrelationService? _userModeNetworkCorrelation;
    /// <summary>
    /// Set from PostActionComboBox. CheckAllDownloadsFinished resets it to None once it fires, so a
    /// chosen action runs at most once per selection.
    /// </summary>
    private PostDownloadAction _postDownloadAction = PostDownloadAction.None;
    private readonly ListCollectionView _fileDownloadsView;
    private readonly ListCollectionView _youtubeDownloadsView;
    /// <summary>
    /// Set only when the user ticks the remember option in FileConflictWindow, and kept for the
    /// lifetime of this window. While it is null, every conflict opens the dialog.
    /// </summary>
    private FileConflictChoice? _rememberedFileConflictChoice;
    /// <summary>
    /// Guard for ProcessNextBrowserDownload that keeps only one browser add dialog open at a time.
    /// Requests that arrive meanwhile wait in _browserDownloadQueue.
    /// </summary>
    private bool _browserDownloadDialogOpen;
    private readonly Queue<BrowserDownloadRequest> _browserDownloadQueue = new();
    /// <summary>
    /// Arrival times of recent browser captures, oldest at the front. HandleBrowserDownload drops
    /// entries older than BrowserCaptureBurstWindow before it counts them.
    /// </summary>
    private readonly Queue<DateTime> _browserCaptureBurstTimes = new();
    /// <summary>
    /// Last time each normalized browser URL was seen, compared case-insensitively. It drives the
    /// deduplication, and entries older than 30 seconds are pruned on every accepted capture.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentBrowserCaptureKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Referer and cookie header for each silently captured URL. When the link is later accepted
    /// from the captured-links list, they are passed to the download. The key comparer is the
    /// default one, which is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, (string? referer, string? cookieHeader)> _capturedLinkMeta = new();
    /// <summary>
    /// Worked example with these values: the same URL arriving again within 4 s is ignored. A fifth
    /// capture that arrives while four others remain within the last 2 s switches to bulk mode for
    /// 8 s, and in that time every capture goes silently into the captured-links list.
    /// </summary>
    private static readonly TimeSpan BrowserCaptureDedupWindow = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan BrowserCaptureBurstWindow = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan BrowserCaptureBulkModeDuration = TimeSpan.FromSeconds(8);
    private const int BrowserCaptureBurstThreshold = 5;
    /// <summary>
    /// DateTime.MinValue means bulk mode is off, because every UtcNow is later than it.
    /// </summary>
    private DateTime _browserBulkCaptureUntilUtc = DateTime.MinValue;
    /// <summary>
    /// A single lock object shared by the Segments collections of every download item through
    /// RegisterSegmentSync.
    /// </summary>
    private readonly object _segmentsSyncLock = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;

        // Created before the event subscriptions below, because the DownloadCompleted and
        // CollectionChanged handlers call into it.
        _miniDownloadWindow = new MiniDownloadWindow(Manager, YoutubeManager);

        // These are the default views of the same collections the grids bind to, so a Filter set
        // here decides which rows the grids show. WPF builds a ListCollectionView as the default
        // view for an IList source such as ObservableCollection, which is why the cast works.
        _fileDownloadsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Downloads);
        _fileDownloadsView.Filter = FilterFileDownload;
        _youtubeDownloadsView = (ListCollectionView)CollectionViewSource.GetDefaultView(YoutubeDownloads);
        _youtubeDownloadsView.Filter = FilterYoutubeDownload;

        UpdateThemeToggleIcon();

        // The three callbacks handle file requests, video-format requests and approval of a new
        // extension. Each handler moves its UI work onto the Dispatcher itself.
        _browserIntegration = new BrowserIntegrationService(HandleBrowserDownload, HandleYoutubeFormatDownload, HandleExtensionPendingApproval);
        _browserIntegration.Start();

        if (AppSettings.IsUserModeNetworkCorrelationEffective)
        {
            // Correlation results are only logged through LogNetworkCorrelation; nothing here acts
            // on them.
            _userModeNetworkCorrelation = new UserModeNetworkCorrelationService(
                new UserModeTcpMetadataSource(),
                evt => LogNetworkCorrelation(evt));
            Logger.Info("NetworkCorrelation", "user-mode source enabled; adaptive intent-window polling; native WFP disabled");
        }

        _clipboardMonitor.LinkCaptured += OnLinkCaptured;
        _clipboardMonitor.Start();

        // When the local server did not start, the warning includes the process found holding the
        // port, the service's last error detail and the range of ports it tried.
        if (!_browserIntegration.IsRunning)
        {
            var portHolder = BrowserIntegrationService.TryFindProcessHoldingPort(BrowserIntegrationService.FirstPort);
            var holderNote = portHolder != null
                ? $"\n\n19420 numaralı portu şu an TUTAN süreç: {portHolder}"
                : "\n\nDenenen portların hiçbirini tutan bir süreç tespit edilemedi — bu, portların Windows tarafından \"dinamik port\" olarak dışlanmış olabileceğini gösterir (Hyper-V/WSL2/Docker Desktop kaynaklı, Zalvivia ile ilgisi yoktur).";
            var attemptDetail = string.IsNullOrEmpty(_browserIntegration.LastErrorDetail) ? "" : "\n\nTeknik detay: " + _browserIntegration.LastErrorDetail;
            var attemptedPorts = _browserIntegration.AttemptedPorts;
            // For a list of three attempted ports, the text shows the count 3 and the first and
            // last entries as the range. An empty list falls back to a generic phrase.
            var portRange = attemptedPorts.Count > 0
                ? $"denenen {attemptedPorts.Count} porttan ({attemptedPorts[0]}-{attemptedPorts[attemptedPorts.Count - 1]} aralığında)"
                : "denenen portlardan";
            MessageBox.Show(this,
                "Zalvivia Download Manager'ın tarayıcı uzantısı için kullandığı yerel sunucu, " + portRange + " hiçbirinde başlatılamadı." +
                holderNote +
                attemptDetail +
                "\n\nEğer yukarıda bir Zalvivia.exe/dotnet.exe süreci görünüyorsa Görev Yöneticisi'nden sonlandırıp uygulamayı yeniden başlatın.",
                "Zalvivia Download Manager — Tarayıcı Entegrasyonu Başlatılamadı",
                MessageBoxButton.OK, MessageBoxImage.Warning);

            // The repair offer appears only when no process holding the port was found. A Yes
            // answer runs TryRepairWinNat; if that succeeds, Start is retried and the user is told
            // either the new ActivePort or that the server still fails.
            if (portHolder == null && MessageBox.Show(this,
                    "Bu, Windows'un bilinen bir davranışından kaynaklanıyor olabilir: Hyper-V/WSL2/Docker Desktop kullanıldıkça \"winnat\" servisi giderek daha fazla portu \"dinamik\" olarak dışlar; bu birikim yalnızca bilgisayar yeniden başlatılana ya da winnat servisi yeniden başlatılana kadar sürer." +
                    "\n\nZalvivia Download Manager, winnat servisini şimdi otomatik olarak yeniden başlatmayı deneyebilir. Yönetici izni gerekir, bir UAC penceresi açılacak. Denensin mi?",
                    "Zalvivia Download Manager — Otomatik Onarım Denensin mi?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (BrowserIntegrationService.TryRepairWinNat())
                {
                    // A second Start attempt after the repair. IsRunning is then read again to
                    // pick the message.
                    _browserIntegration.Start();
                    if (_browserIntegration.IsRunning)
                    {
                        MessageBox.Show(this,
                            $"Onarıldı! Zalvivia Download Manager artık {_browserIntegration.ActivePort} numaralı portta " +
                            "çalışıyor. Tarayıcı uzantısını kullanmaya devam edebilirsiniz.",
                            "Zalvivia Download Manager — Onarım Başarılı",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(this,
                            "winnat yeniden başlatıldı ama sorun devam ediyor. Bilgisayarı yeniden başlatmak port dışlamalarını kesin olarak sıfırlar — bu, sorunu %100 çözer.",
                            "Zalvivia Download Manager — Onarım Yetersiz",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(this,
                        "Onarım gerçekleştirilemedi (UAC penceresinde izin verilmedi ya da bir hata oluştu). Bilgisayarı yeniden başlatmak genelde sorunu kesin olarak çözer.",
                        "Zalvivia Download Manager — Onarım Başarısız",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        // Converts the KB/s setting to bytes per second, so 512 becomes 524,288. The long factor
        // makes the multiplication long, so large settings cannot overflow int arithmetic.
        Manager.Throttle.LimitBytesPerSecond = AppSettings.Current.MaxDownloadSpeedKBps * 1024L;
        // Pushes the stored proxy and fragment settings into the shared settings objects before
        // any download is added from this window.
        SyncProxySettings();
        // Tray callbacks are run through Dispatcher.Invoke because they touch window state.
        _notifications.OpenRequested += () => Dispatcher.Invoke(RestoreFromTray);
        _notifications.ExitRequested += () => Dispatcher.Invoke(() =>
        {
            // The flag must be set before Shutdown, so that OnClosing disposes everything instead
            // of cancelling the close and hiding the window.
            _isExiting = true;
            System.Windows.Application.Current.Shutdown();
        });
        _notifications.SettingsRequested += () => Dispatcher.Invoke(OpenSettings);
        // A finished download also gets the completion window or toast that ShowCompletionDialog picks.
        Manager.DownloadCompleted += item => Dispatcher.Invoke(() =>
        {
            _miniDownloadWindow.ShowCompletedFor(item);
            ShowCompletionUi(item.FileName, item.Url, item.FullPath);
        });
        // Both completion views accept a video whose output file was never named.
        YoutubeManager.DownloadCompleted += item => Dispatcher.Invoke(() =>
        {
            _miniDownloadWindow.ShowCompletedFor(item);
            ShowCompletionUi(item.Title, item.Url, item.FullPath!);
        });

        // Hooks every newly added item: a status watcher, segment synchronization and the mini
        // window. NewItems is null for removals and resets, which return early. BeginInvoke shows
        // the mini window after the current collection change has finished.
        Manager.Downloads.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (DownloadItem item in e.NewItems)
            {
                item.PropertyChanged += OnDownloadItemPropertyChanged;
                RegisterSegmentSync(item);
                Dispatcher.BeginInvoke(() => _miniDownloadWindow.ShowFor(item));
            }
        };
        // Items already in the collection before the subscription above get the same status and
        // segment hooks, but no mini window.
        foreach (var item in Manager.Downloads)
        {
            item.PropertyChanged += OnDownloadItemPropertyChanged;
            RegisterSegmentSync(item);
        }

        // Video items have no Segments collection, so they get only the status watcher and the
        // mini window.
        YoutubeManager.Downloads.CollectionChanged += (_, e) =>
        {
            if (e.NewItems == null) return;
            foreach (YoutubeDownloadItem item in e.NewItems)
            {
                item.PropertyChanged += OnYoutubeItemPropertyChanged;
                Dispatcher.BeginInvoke(() => _miniDownloadWindow.ShowFor(item));
            }
        };
    }

    /// <summary>
    /// Reacts only to Status changes. Error raises a failure toast, and any terminal status
    /// rechecks the post-download action. Dispatcher.Invoke runs both steps on the UI thread
    /// whichever thread raised the event.
    /// </summary>
    private void OnDownloadItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DownloadItem.Status)) return;
        if (sender is not DownloadItem item) return;
        if (item.Status == DownloadStatus.Error)
            Dispatcher.Invoke(() => _notifications.ShowDownloadFailed(item.FileName, item.ErrorMessage));
        if (IsTerminalStatus(item.Status))
            Dispatcher.Invoke(CheckAllDownloadsFinished);
    }

    private void OnYoutubeItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(YoutubeDownloadItem.Status)) return;
        if (sender is not YoutubeDownloadItem item) return;
        if (item.Status == DownloadStatus.Error)
            Dispatcher.Invoke(() => _notifications.ShowDownloadFailed(item.Title, item.ErrorMessage));
        if (IsTerminalStatus(item.Status))
            Dispatcher.Invoke(CheckAllDownloadsFinished);
    }

    /// <summary>
    /// Completed, Error and Cancelled are the only statuses counted as final.
    /// </summary>
    private static bool IsTerminalStatus(DownloadStatus status) =>
        status == DownloadStatus.Completed || status == DownloadStatus.Error || status == DownloadStatus.Cancelled;

    /// <summary>
    /// Statuses of a download still in progress, which keep the post-download action waiting.
    /// </summary>
    private static bool HoldsPostAction(DownloadStatus status) =>
        status is DownloadStatus.Queued or DownloadStatus.Connecting or DownloadStatus.Downloading
            or DownloadStatus.Merging or DownloadStatus.Paused or DownloadStatus.Verifying;

    /// <summary>
    /// The index order must match the ComboBoxItem order in the XAML: 0 none, 1 sleep, 2 hibernate,
    /// 3 shutdown, 4 restart, 5 close app. Any other index maps to None.
    /// </summary>
    private void OnPostActionChanged(object sender, SelectionChangedEventArgs e)
    {
        _postDownloadAction = PostActionComboBox.SelectedIndex switch
        {
            1 => PostDownloadAction.Sleep,
            2 => PostDownloadAction.Hibernate,
            3 => PostDownloadAction.Shutdown,
            4 => PostDownloadAction.Restart,
            5 => PostDownloadAction.CloseApp,
            _ => PostDownloadAction.None
        };
    }

    /// <summary>
    /// Returns at once when no action is chosen. Queued, Connecting, Downloading, Merging, Paused
    /// and Verifying items in either manager hold the action back; Scheduled items do not. The
    /// action is copied and the field and combo box are reset before the countdown opens. Setting
    /// SelectedIndex to 0 runs OnPostActionChanged, which also yields None.
    /// </summary>
    private void CheckAllDownloadsFinished()
    {
        if (_postDownloadAction == PostDownloadAction.None)
            return;

        var anyFileRunning = Manager.Downloads.Any(d => HoldsPostAction(d.Status));
        var anyYoutubeRunning = YoutubeManager.Downloads.Any(d => HoldsPostAction(d.Status));
        if (anyFileRunning || anyYoutubeRunning) return;

        var action = _postDownloadAction;
        _postDownloadAction = PostDownloadAction.None;
        PostActionComboBox.SelectedIndex = 0;

        // Brings the window back from the tray, so the countdown window has a visible owner.
        RestoreFromTray();

        var countdown = new PostActionCountdownWindow(action) { Owner = this };
        countdown.Show();
    }

    /// <summary>
    /// The ShowCompletionDialog setting chooses between a full completion window, which carries the
    /// integrity data, and a plain toast.
    /// </summary>
    private void ShowCompletionUi(string displayName, string url, string fullPath, IntegrityStatus integrityStatus = IntegrityStatus.NotChecked, string? expectedHash = null, string? computedHash = null)
    {
        if (AppSettings.Current.ShowCompletionDialog)
            new DownloadCompletedWindow(displayName, url, fullPath, integrityStatus, expectedHash, computedHash).Show();
        else
            _notifications.ShowDownloadCompleted(displayName, fullPath);
    }

    /// <summary>
    /// The file name is taken from the override, trimmed, or is guessed from the URL. The folder
    /// may gain a category subfolder, and the conflict check may rename or cancel. A scheduled
    /// download starts collapsed; any other starts expanded so its segments show.
    /// </summary>
    private void OnAddDownload(object sender, RoutedEventArgs e)
    {
        var dialog = new AddDownloadWindow { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            var fileName = string.IsNullOrWhiteSpace(dialog.FileNameOverride)
                ? DownloadManager.GuessFileName(dialog.Url)
                : dialog.FileNameOverride.Trim();
            var folder = ResolveDestinationFolder(dialog.DestinationFolder, fileName);
            var finalFileName = ResolveFileNameConflict(folder, fileName, dialog.Url);
            if (finalFileName != null)
                Manager.AddDownload(dialog.Url, folder, finalFileName, dialog.SegmentCount, dialog.Referrer, scheduledStartTime: dialog.ScheduledStartTime).IsExpanded = !dialog.ScheduledStartTime.HasValue;
        }
    }

    // Drag-and-drop: resolve URLs from dropped .txt files, any text format dragged from a browser (UnicodeText / CF_TEXT /
    // UniformResourceLocatorW), or plain text.
    private void OnWindowDragEnter(object sender, DragEventArgs e)
    {
        // DragEnter only sets the effect and the overlay. The same extraction runs again on Drop,
        // because the data is read at each event.
        var urls = ExtractUrlsFromDragData(e.Data);
        e.Effects = urls.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.Visibility = urls.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnWindowDragLeave(object sender, DragEventArgs e) => DropOverlay.Visibility = Visibility.Collapsed;

    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        var urls = ExtractUrlsFromDragData(e.Data);
        if (urls.Count == 0) return;

        // A single URL opens the video dialog or the file dialog directly. Two or more are
        // appended to the captured links and that list is opened for review.
        if (urls.Count == 1)
        {
            var url = urls[0];
            if (ClipboardMonitorService.IsYoutubeUrl(url))
            {
                var dialog = new AddYoutubeDownloadWindow(url) { Owner = this };
                // The video folder goes through ResolveYoutubeDestinationFolder, so category mode
                // adds a YouTube subfolder at most once.
                if (dialog.ShowDialog() == true)
                    YoutubeManager.AddDownload(dialog.Url, ResolveYoutubeDestinationFolder(dialog.DestinationFolder), dialog.SelectedQuality, dialog.FetchedTitle, dialog.DownloadSubtitles, dialog.SubtitleLangs, dialog.SaveThumbnail);
            }
            else
            {
                var dialog = new AddDownloadWindow(url) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    var fileName = string.IsNullOrWhiteSpace(dialog.FileNameOverride)
                        ? DownloadManager.GuessFileName(dialog.Url)
                        : dialog.FileNameOverride.Trim();
                    var folder = ResolveDestinationFolder(dialog.DestinationFolder, fileName);
                    var finalFileName = ResolveFileNameConflict(folder, fileName, dialog.Url);
                    if (finalFileName != null)
                        Manager.AddDownload(dialog.Url, folder, finalFileName, dialog.SegmentCount, dialog.Referrer, scheduledStartTime: dialog.ScheduledStartTime).IsExpanded = !dialog.ScheduledStartTime.HasValue;
                }
            }
            return;
        }

        foreach (var u in urls)
        {
            // Links already captured are skipped, which keeps _capturedLinks free of duplicates.
            if (!_capturedLinks.Contains(u)) _capturedLinks.Add(u);
        }
        UpdateCapturedLinksBadge();
        // Calls the captured-links handler directly, with this window as the sender.
        OnShowCapturedLinks(this, new RoutedEventArgs());
    }

    // Some drag sources offer formats whose GetData() throws. Reading each format inside
    // try/catch keeps a single unsupported format from breaking the whole drop; the other
    // formats are still tried by the caller.
    private static string? SafeGetTextData(System.Windows.IDataObject data, string format)
    {
        try
        {
            // GetData may return a string, a MemoryStream or something else. Anything else yields
            // null, and so does any exception.
            var raw = data.GetData(format);
            if (raw is string s) return s;

            // Some sources hand back the text as a raw MemoryStream instead of a string: the
            // UTF-16 formats try UTF-16 first, and every format falls back to UTF-8.
            if (raw is System.IO.MemoryStream ms)
            {
                var bytes = ms.ToArray();
                // Trim('\0') strips the null terminators that clipboard buffers carry. An empty
                // result, or one containing the replacement character U+FFFD, counts as a failed
                // UTF-16 decode, and the bytes are decoded as UTF-8 instead, as are the single-byte
                // formats such as Text and text/uri-list.
                var utf16 = System.Text.Encoding.Unicode.GetString(bytes).Trim('\0');
                if (format is "UnicodeText" or "UniformResourceLocatorW" && utf16.Length > 0 && !utf16.Contains('\uFFFD')) return utf16;
                return System.Text.Encoding.UTF8.GetString(bytes).Trim('\0');
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sources are tried in a fixed order, and each later one is read only while nothing has been
    /// found yet: .txt files in a file drop, UnicodeText, Text, text/uri-list, then
    /// UniformResourceLocatorW. Lines are kept only if they parse as absolute http or https URIs,
    /// in first-seen order and without duplicates.
    /// </summary>
    private static List<string> ExtractUrlsFromDragData(System.Windows.IDataObject data)
    {
        var result = new List<string>();

        void AddLinesFrom(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                // For example, a line holding an https link plus a trailing carriage return is
                // kept after trimming, while an ftp link or a line of plain words is dropped by
                // the scheme test below.
                var trimmed = line.Trim().TrimEnd('\r');
                if (trimmed.Length == 0) continue;
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                    !result.Contains(trimmed))
                {
                    result.Add(trimmed);
                }
            }
        }

        if (data.GetDataPresent(System.Windows.DataFormats.FileDrop) &&
            data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            foreach (var p in paths)
            {
                if (string.Equals(System.IO.Path.GetExtension(p), ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    // A .txt file that cannot be read is skipped silently, and the remaining paths
                    // are still tried.
                    try { AddLinesFrom(System.IO.File.ReadAllText(p)); } catch { }
                }
            }
        }

        // The text formats are tried only when the dropped files gave no link, so a .txt drop
        // takes precedence over any text the source also offers.
        if (result.Count == 0 && data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
        {
            var text = SafeGetTextData(data, System.Windows.DataFormats.UnicodeText);
            if (text != null) AddLinesFrom(text);
        }

        if (result.Count == 0 && data.GetDataPresent(System.Windows.DataFormats.Text))
        {
            var text = SafeGetTextData(data, System.Windows.DataFormats.Text);
            if (text != null) AddLinesFrom(text);
        }

        if (result.Count == 0 && data.GetDataPresent("text/uri-list"))
        {
            var text = SafeGetTextData(data, "text/uri-list");
            if (text != null) AddLinesFrom(text);
        }

        if (result.Count == 0 && data.GetDataPresent("UniformResourceLocatorW"))
        {
            var text = SafeGetTextData(data, "UniformResourceLocatorW");
            if (text != null) AddLinesFrom(text);
        }

        return result;
    }

    // Returned folder is where the final file will live. When OrganizeByCategory is on, files are
    // sorted into a Category subfolder under the chosen parent; otherwise parent is used as-is.
    private static string ResolveDestinationFolder(string baseFolder, string fileName)
    {
        // Normalizing first means a blank folder or the user's Downloads folder is replaced by
        // ZalviviaDownloadsRoot before any category subfolder is added.
        baseFolder = NormalizeZalviviaDefaultRoot(baseFolder);
        if (!AppSettings.Current.OrganizeByCategory)
            return baseFolder;

        // With OrganizeByCategory on, a file name is mapped by FileCategorizer to a category name,
        // which becomes a subfolder of the base folder.
        var category = FileCategorizer.GetCategory(fileName);
        return System.IO.Path.Combine(baseFolder, category);
    }

    /// <summary>
    /// A blank folder, or one equal to the user-profile Downloads folder (case-insensitive,
    /// trailing slashes ignored), becomes ZalviviaDownloadsRoot. Any other folder is returned exactly
    /// as given, not in its normalized form. A path that GetFullPath rejects also falls back to
    /// ZalviviaDownloadsRoot.
    /// </summary>
    private static string NormalizeZalviviaDefaultRoot(string baseFolder)
    {
        if (string.IsNullOrWhiteSpace(baseFolder))
            return AppSettings.ZalviviaDownloadsRoot;
        try
        {
            var normalized = System.IO.Path.GetFullPath(baseFolder).TrimEnd('\\', '/');
            var userDownloads = System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).TrimEnd('\\', '/');
            return string.Equals(normalized, userDownloads, StringComparison.OrdinalIgnoreCase)
                ? AppSettings.ZalviviaDownloadsRoot
                : baseFolder;
        }
        catch
        {
            return AppSettings.ZalviviaDownloadsRoot;
        }
    }

    private static string ResolveYoutubeDestinationFolder(string baseFolder)
    {
        baseFolder = NormalizeZalviviaDefaultRoot(baseFolder);
        if (!AppSettings.Current.OrganizeByCategory)
            return baseFolder;

        // Prevents a doubled subfolder: a base of C:\Videos\YouTube\ returns C:\Videos\YouTube
        // unchanged, while C:\Videos returns C:\Videos\YouTube. The name comparison ignores case.
        var trimmed = baseFolder.TrimEnd('\\', '/');
        if (string.Equals(System.IO.Path.GetFileName(trimmed), "YouTube", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        return System.IO.Path.Combine(trimmed, "YouTube");
    }

    // Opens the file-conflict prompt only when a file already exists on disk at the would-be location,
    // and returns the (possibly renamed) file name to use, or null if the user canceled the whole thing.
    // If the user has already asked to apply their choice to all remaining conflicts in this session
    // (checkbox in FileConflictWindow), reuse that choice without showing the prompt again.
    private string? ResolveFileNameConflict(string destinationFolder, string fileNameOverride, string url)
    {
        // Derives the name the same way the callers do, so an already chosen name comes back
        // trimmed and unchanged when nothing exists at the target path.
        var fileName = string.IsNullOrWhiteSpace(fileNameOverride)
            ? DownloadManager.GuessFileName(url)
            : fileNameOverride.Trim();
        var destinationPath = System.IO.Path.Combine(destinationFolder, fileName);
        if (!System.IO.File.Exists(destinationPath))
            return fileName;

        FileConflictChoice choice;
        if (_rememberedFileConflictChoice != null)
        {
            choice = _rememberedFileConflictChoice.Value;
        }
        else
        {
            var dialog = new FileConflictWindow(url, fileName);
            // The dialog is owned by this window only while it is visible. When the window sits
            // hidden in the tray, the dialog is centered on the screen instead.
            if (IsVisible)
            {
                dialog.Owner = this;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Closing or cancelling the dialog returns null, and every caller then skips adding
            // the download.
            if (dialog.ShowDialog() != true)
                return null;
            choice = dialog.Choice;
            if (dialog.RememberChoice)
                _rememberedFileConflictChoice = choice;
        }

        switch (choice)
        {
            case FileConflictChoice.Overwrite:
                return fileName;
            case FileConflictChoice.Rename:
                // Keeps the existing file and picks the first free numbered name next to it.
                return MakeUniqueFileName(destinationFolder, fileName);
            case FileConflictChoice.ShowCompleted:
                // Shows the completion UI for the file already on disk, then returns null so that
                // no new download is added.
                ShowCompletionUi(fileName, url, destinationPath);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Numbering starts at 1 and the original name is never returned. If report.pdf and report
    /// (1).pdf exist, the loop checks report (1).pdf, then returns report (2).pdf.
    /// </summary>
    private static string MakeUniqueFileName(string folder, string fileName)
    {
        var baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
        var ext = System.IO.Path.GetExtension(fileName);
        var n = 1;
        string candidate;
        do
        {
            candidate = $"{baseName} ({n}){ext}";
            n++;
        } while (System.IO.File.Exists(System.IO.Path.Combine(folder, candidate)));
        return candidate;
    }

    private void OnPause(object sender, RoutedEventArgs e)
    {
        // Works on a snapshot of the selection, so the grid changing during the loop does not
        // break it.
        foreach (var item in SelectedItems(DownloadsGrid))
            Manager.Pause(item);
    }

    private void OnResume(object sender, RoutedEventArgs e)
    {
        foreach (var item in SelectedItems(DownloadsGrid))
            Manager.Resume(item);
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        foreach (var item in SelectedItems(DownloadsGrid))
            Manager.Remove(item);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Opens only the first selected item's location; the break stops the loop after it.
        foreach (var item in SelectedItems(DownloadsGrid))
        {
            NotificationService.OpenFileLocation(item.FullPath);
            break;
        }
    }

    private void OnToggleSegmentsRow(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is DownloadItem item)
            item.IsExpanded = !item.IsExpanded;
    }

    private void OnDownloadsGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DownloadsGrid.SelectedItem is DownloadItem item)
            item.IsExpanded = !item.IsExpanded;
    }

    /// <summary>
    /// Objects that are not DownloadItem always pass. An item must pass the status filter first.
    /// Then, when the search box holds non-blank text, that text must appear in the file name, URL
    /// or status text, ignoring case. The text is read at filter time, so the view must be
    /// refreshed whenever it changes.
    /// </summary>
    private bool FilterFileDownload(object obj)
    {
        if (obj is not DownloadItem item) return true;
        if (!MatchesStatusFilter(item.Status, _fileStatusFilter)) return false;
        var searchText = FileSearchBox.Text;
        if (string.IsNullOrWhiteSpace(searchText)) return true;
        return item.FileName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.Url.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.StatusText.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private bool FilterYoutubeDownload(object obj)
    {
        if (obj is not YoutubeDownloadItem item) return true;
        if (!MatchesStatusFilter(item.Status, _youtubeStatusFilter)) return false;
        var searchText = YoutubeSearchBox.Text;
        if (string.IsNullOrWhiteSpace(searchText)) return true;
        return item.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.Url.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
               item.StatusText.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refreshing reruns the filter over every item, picking up the new search text.
    /// </summary>
    private void OnFileSearchTextChanged(object sender, TextChangedEventArgs e) => _fileDownloadsView.Refresh();
    private void OnYoutubeSearchTextChanged(object sender, TextChangedEventArgs e) => _youtubeDownloadsView.Refresh();

    /// <summary>
    /// A right click on an unselected row selects only that row, so the context menu acts on the
    /// row under the pointer. A right click on an already selected row keeps a multi-row selection
    /// intact.
    /// </summary>
    private void OnGridPreviewRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row != null && !row.IsSelected)
            grid.SelectedItem = row.Item;
    }

    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null && node is not T)
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        return node as T;
    }

    private void OnCopyUrl(object sender, RoutedEventArgs e)
    {
        // Copies only the first selected item's URL; an empty selection does nothing.
        if (SelectedItems(DownloadsGrid).FirstOrDefault() is { } item)
        {
            Clipboard.SetText(item.Url);
        }
    }

    private void OnCopyUrlYoutube(object sender, RoutedEventArgs e)
    {
        if (YoutubeGrid.SelectedItem is YoutubeDownloadItem item)
        {
            Clipboard.SetText(item.Url);
        }
    }

    private void OnToggleSegmentsContextMenu(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems(DownloadsGrid);
        if (items.Count == 0) return;
        // Every selected row is set to the opposite of the first row's state, so a mixed selection
        // ends up all expanded or all collapsed.
        var expand = !items[0].IsExpanded;
        foreach (var item in items)
            item.IsExpanded = expand;
    }

    /// <summary>
    /// Copies the selection into a new list, so callers such as OnRemove can change the managers'
    /// collections while they loop over it.
    /// </summary>
    private System.Collections.Generic.List<DownloadItem> SelectedItems(DataGrid grid)
    {
        var list = new System.Collections.Generic.List<DownloadItem>();
        foreach (var obj in grid.SelectedItems)
            if (obj is DownloadItem item) list.Add(item);
        return list;
    }

    private void RestoreFromTray()
    {
        // Undoes what OnClosing did when hiding to the tray, and restores a minimized window
        // before activating it.
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Toggling Topmost brings the window to the front of other windows.
        Topmost = true;
        Topmost = false;
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e) => OpenSettings();

    private void OnShellLoaded(object sender, RoutedEventArgs e)
    {
        // The status is filled at once, instead of waiting a full second for the first tick.
        VersionText.Text = "Sürüm 2.0.4";
        RefreshShellStatus();
        // Loaded can fire more than once for a window, and the null check keeps a single timer.
        // Background priority places the ticks behind input and rendering work.
        if (_shellTimer == null)
        {
            _shellTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _shellTimer.Tick += (_, _) => RefreshShellStatus();
            _shellTimer.Start();
        }
    }

    private void OnNavFilesChecked(object sender, RoutedEventArgs e)
    {
        // The null check matters because NavFiles starts checked, so Checked fires during
        // InitializeComponent before MainTabControl has been created.
        if (MainTabControl != null) MainTabControl.SelectedIndex = 0;
    }

    private void OnNavYoutubeChecked(object sender, RoutedEventArgs e)
    {
        if (MainTabControl != null) MainTabControl.SelectedIndex = 1;
    }

    private void OnNewDownload(object sender, RoutedEventArgs e)
    {
        // Tab index 1 is the video tab, so the shared button opens the dialog that matches the
        // visible tab.
        if (MainTabControl?.SelectedIndex == 1)
            OnAddYoutubeDownload(sender, e);
        else
            OnAddDownload(sender, e);
    }

    private void OnOpenDiagnostics(object sender, RoutedEventArgs e)
    {
        // A failure to build or show the diagnostics window is logged instead of being shown to
        // the user.
        try
        {
            new DiagnosticsWindow(
                App.Version,
                _browserIntegration.IsRunning,
                _browserIntegration.ActivePort) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            Logger.Error(nameof(MainWindow), ex, "Zalvivia Doctor açılamadı");
        }
    }

    /// <summary>
    /// These must match the Tag strings on the filter radio buttons in the XAML: All, Active,
    /// Completed, Error.
    /// </summary>
    private string _fileStatusFilter = "All";
    private string _youtubeStatusFilter = "All";

    /// <summary>
    /// Active covers Queued, Downloading, Merging, Paused and Verifying. Error also covers
    /// Cancelled. All, and any unknown tag, matches every status.
    /// </summary>
    private static bool MatchesStatusFilter(DownloadStatus status, string filter) => filter switch
    {
        "Active" => status == DownloadStatus.Queued || status == DownloadStatus.Downloading ||
                    status == DownloadStatus.Merging || status == DownloadStatus.Paused ||
                    status == DownloadStatus.Verifying,
        "Completed" => status == DownloadStatus.Completed,
        "Error" => status == DownloadStatus.Error || status == DownloadStatus.Cancelled,
        _ => true
    };

    private void OnFileFilterChecked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag)
            _fileStatusFilter = tag;
        // The view can still be null here, because the All button starts checked and fires during
        // InitializeComponent, before the views are assigned. The IsLoaded guard likewise skips
        // the status refresh before the named text elements are ready.
        _fileDownloadsView?.Refresh();
        if (IsLoaded) RefreshShellStatus();
    }

    private void OnYoutubeFilterChecked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag)
            _youtubeStatusFilter = tag;
        _youtubeDownloadsView?.Refresh();
        if (IsLoaded) RefreshShellStatus();
    }

    // UI-only: reads the same collections the grids already bind to; disk free space is
    // refreshed at most once every ~10s.
    private string _diskText = string.Empty;

    private void RefreshShellStatus()
    {
        try
        {
            // ToList takes snapshots, so every count below is taken from one consistent list, even
            // if an item is added during the refresh.
            var fileItems = Downloads.ToList();
            var ytItems = YoutubeDownloads.ToList();

            int fileActive = fileItems.Count(i => MatchesStatusFilter(i.Status, "Active"));
            int fileCompleted = fileItems.Count(i => i.Status == DownloadStatus.Completed);
            int fileError = fileItems.Count(i => MatchesStatusFilter(i.Status, "Error"));
            FileCountAll.Text = fileItems.Count.ToString();
            FileCountActive.Text = fileActive.ToString();
            FileCountCompleted.Text = fileCompleted.ToString();
            FileCountError.Text = fileError.ToString();
            NavFilesCount.Text = fileItems.Count.ToString();

            int ytActive = ytItems.Count(i => MatchesStatusFilter(i.Status, "Active"));
            int ytCompleted = ytItems.Count(i => i.Status == DownloadStatus.Completed);
            int ytError = ytItems.Count(i => MatchesStatusFilter(i.Status, "Error"));
            YtCountAll.Text = ytItems.Count.ToString();
            YtCountActive.Text = ytActive.ToString();
            YtCountCompleted.Text = ytCompleted.ToString();
            YtCountError.Text = ytError.ToString();
            NavYoutubeCount.Text = ytItems.Count.ToString();

            // A status change does not re-filter a view by itself. With a filter active, the view
            // is refreshed only when its row count differs from the count the filter gives now.
            // For example, under Active, a download that completes is still shown until this check
            // sees 3 visible rows against 2 matching and refreshes.
            if (_fileStatusFilter != "All" && _fileDownloadsView != null &&
                _fileDownloadsView.Count != fileItems.Count(FilterFileDownload)) _fileDownloadsView.Refresh();
            if (_youtubeStatusFilter != "All" && _youtubeDownloadsView != null &&
                _youtubeDownloadsView.Count != ytItems.Count(FilterYoutubeDownload)) _youtubeDownloadsView.Refresh();
            FilesEmptyState.Visibility = _fileDownloadsView is { IsEmpty: true } ? Visibility.Visible : Visibility.Collapsed;
            YoutubeEmptyState.Visibility = _youtubeDownloadsView is { IsEmpty: true } ? Visibility.Visible : Visibility.Collapsed;

            // The speed total covers file downloads in Downloading status only; video items do not
            // add to it.
            double totalSpeed = fileItems.Where(i => i.Status == DownloadStatus.Downloading).Sum(i => i.SpeedBytesPerSecond);
            StatusSpeedText.Text = DownloadItem.FormatBytes(totalSpeed) + "/sn";

            int activeCount = fileItems.Count(i => i.Status == DownloadStatus.Downloading || i.Status == DownloadStatus.Merging)
                              + ytItems.Count(i => i.Status == DownloadStatus.Downloading || i.Status == DownloadStatus.Merging);
            // Active means Downloading or Merging, and the queue holds Queued or Paused items,
            // both summed across file and video items.
            int queuedCount = fileItems.Count(i => i.Status == DownloadStatus.Queued || i.Status == DownloadStatus.Paused)
                              + ytItems.Count(i => i.Status == DownloadStatus.Queued || i.Status == DownloadStatus.Paused);
            StatusQueueText.Text = $"{activeCount} etkin · {queuedCount} sırada";

            // The post-increment makes the first call recompute the disk text; after that it is
            // recomputed on every tenth call.
            if (_shellTick++ % 10 == 0)
                _diskText = DescribeFreeSpace();
            StatusDiskText.Text = _diskText;

            var browserRunning = _browserIntegration.IsRunning;
            BrowserStatusText.Text = browserRunning ? "Tarayıcı entegrasyonu hazır" : "Tarayıcı entegrasyonu kapalı";
            // SetResourceReference keeps the dot tied to the brush key, so a later theme switch
            // recolors it without a new refresh.
            BrowserStatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                browserRunning ? "SuccessBrush" : "DangerBrush");
        }
        catch (Exception ex)
        {
            // Any exception is logged as a warning, so a failed refresh does not stop the timer.
            Logger.Warn(nameof(MainWindow), "Durum çubuğu güncellenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Reports free space on the drive that holds the default download folder; for a C:\ root the
    /// text reads C: followed by the formatted free bytes. Any error, an empty root or a drive that
    /// is not ready yields an empty string.
    /// </summary>
    private static string DescribeFreeSpace()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(AppSettings.Current.ResolvedDefaultDownloadFolder));
            if (string.IsNullOrEmpty(root)) return string.Empty;
            var drive = new System.IO.DriveInfo(root);
            if (!drive.IsReady) return string.Empty;
            return root.TrimEnd('\\') + " " + DownloadItem.FormatBytes(drive.AvailableFreeSpace) + " boş";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies each proxy field from the saved settings into ProxySettings.Current. It also reuses
    /// the default segment count as the number of concurrent video fragments.
    /// </summary>
    public static void SyncProxySettings()
    {
        var settings = AppSettings.Current;
        ProxySettings.Current.Enabled = settings.ProxyEnabled;
        ProxySettings.Current.Address = settings.ProxyAddress;
        ProxySettings.Current.Port = settings.ProxyPort;
        ProxySettings.Current.Type = settings.ProxyType;
        ProxySettings.Current.Username = settings.ProxyUsername;
        ProxySettings.Current.Password = settings.ProxyPassword;
        YoutubeSettings.Current.ConcurrentFragments = settings.DefaultSegmentCount;
    }

    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        // Flips the current theme, applies it, saves the choice and then updates the button label.
        bool newDark = !ThemeManager.IsDarkMode;
        ThemeManager.Apply(newDark);
        AppSettings.Current.DarkMode = newDark;
        AppSettings.Save();
        UpdateThemeToggleIcon();
    }

    private void UpdateThemeToggleIcon()
    {
        // The label names the theme the button switches to, not the current one.
        ThemeToggleButton.Content = ThemeManager.IsDarkMode ? "Açık tema" : "Koyu tema";
        ThemeToggleButton.ToolTip = ThemeManager.IsDarkMode ? "Açık temaya geç" : "Koyu temaya geç";
    }

    /// <summary>
    /// Clipboard links store no referer or cookie metadata, so downloads started from them later
    /// pass null for both.
    /// </summary>
    private void OnLinkCaptured(string url)
    {
        if (_capturedLinks.Contains(url)) return;
        _capturedLinks.Add(url);
        UpdateCapturedLinksBadge();
    }

    private void UpdateCapturedLinksBadge()
    {
        CapturedLinksButton.Content = _capturedLinks.Count > 0
            ? $"Yakalanan Linkler ({_capturedLinks.Count})"
            : "Yakalanan Linkler";
    }

    private void OnShowCapturedLinks(object sender, RoutedEventArgs e)
    {
        if (_capturedLinks.Count == 0)
        {
            MessageBox.Show(this,
                "Henüz otomatik yakalanan bir link yok. Bir dosya linkini (ör. .zip, .mp4, .pdf gibi bir uzantıyla biten) " +
                "ya da bir YouTube video linkini kopyaladığınızda burada birikmeye başlar.",
                "Yakalanan Linkler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // While the window is open it removes rows itself. Its OpenYoutubeRequested handler adds a
        // video at once, then drops that link from the dialog, the list and the badge.
        var dialog = new CapturedLinksWindow(_capturedLinks) { Owner = this };
        dialog.OpenYoutubeRequested += url =>
        {
            var ytDialog = new AddYoutubeDownloadWindow(url) { Owner = dialog };
            if (ytDialog.ShowDialog() == true)
            {
                YoutubeManager.AddDownload(ytDialog.Url, ResolveYoutubeDestinationFolder(ytDialog.DestinationFolder), ytDialog.SelectedQuality, ytDialog.FetchedTitle, ytDialog.DownloadSubtitles, ytDialog.SubtitleLangs, ytDialog.SaveThumbnail);
                dialog.RemoveRow(url);
                _capturedLinks.Remove(url);
                UpdateCapturedLinksBadge();
            }
        };
        var confirmed = dialog.ShowDialog() == true;

        // The window itself manages its rows (per-row OK/Cancel removals) while open; afterwards sync
        // this MainWindow-owned queue with whatever remains there.
        _capturedLinks.Clear();
        _capturedLinks.AddRange(dialog.RemainingUrls);
        // Metadata is pruned for links neither remaining nor accepted; accepted file links take
        // theirs below when they are added.
        foreach (var removed in _capturedLinkMeta.Keys.Where(u => !dialog.RemainingUrls.Contains(u) && !dialog.AcceptedUrls.Contains(u)).ToList())
            _capturedLinkMeta.Remove(removed);
        UpdateCapturedLinksBadge();

        // The list is already synced at this point, so a cancelled dialog still keeps the rows the
        // user removed.
        if (!confirmed) return;

        foreach (var url in dialog.AcceptedUrls)
        {
            // Each accepted video link opens its own dialog in turn. File links skip the dialog
            // and use the default folder and segment count, but still pass the conflict check.
            if (ClipboardMonitorService.IsYoutubeUrl(url))
            {
                var ytDialog = new AddYoutubeDownloadWindow(url) { Owner = this };
                if (ytDialog.ShowDialog() == true)
                    YoutubeManager.AddDownload(ytDialog.Url, ResolveYoutubeDestinationFolder(ytDialog.DestinationFolder), ytDialog.SelectedQuality, ytDialog.FetchedTitle, ytDialog.DownloadSubtitles, ytDialog.SubtitleLangs, ytDialog.SaveThumbnail);
            }
            else
            {
                var fileName = DownloadManager.GuessFileName(url);
                var folder = ResolveDestinationFolder(AppSettings.Current.ResolvedDefaultDownloadFolder, fileName);
                var finalFileName = ResolveFileNameConflict(folder, fileName, url);
                if (finalFileName != null)
                {
                    // Remove with out yields a tuple of nulls when no metadata was stored, so
                    // links from the clipboard or a drop are requested without referer or cookies.
                    _capturedLinkMeta.Remove(url, out var meta);
                    Manager.AddDownload(url, folder, finalFileName, AppSettings.Current.DefaultSegmentCount, meta.referer, meta.cookieHeader);
                }
            }
        }
    }

    private void OpenSettings()
    {
        RestoreFromTray();
        // Restores the window first, so the modal settings dialog has a visible owner even when
        // opened from the tray. The dialog receives the live throttle object.
        var dialog = new SettingsWindow(Manager.Throttle) { Owner = this };
        dialog.ShowDialog();
    }

    private void HandleBrowserDownload(BrowserDownloadRequest request)
    {
        // The network intent is recorded at once on the calling thread. Everything after it runs
        // on the UI thread, where the queues and dictionaries are touched.
        ObserveNetworkIntent(request);
        Dispatcher.BeginInvoke(() =>
        {
            var now = DateTime.UtcNow;
            var captureKey = NormalizeBrowserCaptureKey(request.Url);
            // Worked example: the same link, differing only after '#', sent twice 1 s apart gives
            // the same key, so the second is ignored. A repeat 5 s later is handled again, and its
            // time becomes the new last-seen time.
            if (_recentBrowserCaptureKeys.TryGetValue(captureKey, out var seenAt) && now - seenAt < BrowserCaptureDedupWindow)
            {
                Logger.Info("BrowserIntegration", "Tekrarlanan tarayıcı yakalaması yok sayıldı (dedupe).");
                return;
            }
            _recentBrowserCaptureKeys[captureKey] = now;
            // Keys idle for over 30 seconds are removed. This runs only for captures that got past
            // the duplicate check.
            foreach (var key in _recentBrowserCaptureKeys.Where(kvp => now - kvp.Value > TimeSpan.FromSeconds(30)).Select(kvp => kvp.Key).ToList())
                _recentBrowserCaptureKeys.Remove(key);

            if (now < _browserBulkCaptureUntilUtc)
            {
                AddBrowserCaptureSilently(request);
                return;
            }

            // Trims times outside the 2 s window before counting. Example: five distinct links at
            // 0.0, 0.3, 0.6, 0.9 and 1.2 s leave five entries, so the fifth triggers bulk mode
            // until 9.2 s. The first link may already have its dialog open; the links still queued
            // and the fifth go silently to the captured links.
            while (_browserCaptureBurstTimes.Count > 0 && now - _browserCaptureBurstTimes.Peek() > BrowserCaptureBurstWindow)
                _browserCaptureBurstTimes.Dequeue();
            _browserCaptureBurstTimes.Enqueue(now);
            if (_browserCaptureBurstTimes.Count >= BrowserCaptureBurstThreshold)
            {
                while (_browserDownloadQueue.TryDequeue(out var queued))
                    AddBrowserCaptureSilently(queued);
                AddBrowserCaptureSilently(request);
                // The burst history is cleared, so after bulk mode ends, counting starts over from
                // zero.
                _browserCaptureBurstTimes.Clear();
                _browserBulkCaptureUntilUtc = now + BrowserCaptureBulkModeDuration;
                Logger.Warn("BrowserIntegration", "Kısa sürede çok sayıda tarayıcı yakalaması geldi; popup fırtınasını önlemek için geçici toplu yakalama moduna geçildi.");
                return;
            }

            // ProcessNextBrowserDownload returns at once if a dialog is already open; the request
            // then waits in the queue.
            _browserDownloadQueue.Enqueue(request);
            ProcessNextBrowserDownload();
        });
    }

    private void ObserveNetworkIntent(BrowserDownloadRequest request)
    {
        if (_userModeNetworkCorrelation == null) return;

        // A URL that does not parse leaves uri null, so the intent carries no host. The returned
        // task is discarded and not awaited.
        Uri.TryCreate(request.Url, UriKind.Absolute, out var uri);
        var intent = new BrowserDownloadIntent(
            CorrelationId: Guid.NewGuid(),
            ObservedAtUtc: DateTimeOffset.UtcNow,
            BrowserProcessId: request.BrowserProcessId,
            Host: uri?.Host,
            FileName: request.FileName,
            ExtensionAccepted: true,
            UserInitiated: request.BrowserDownload ?? false,
            BrowserProcessStartTimeUtcTicks: request.BrowserProcessStartTimeUtcTicks,
            ProcessIdentitySource: request.ProcessIdentitySource ?? "localhost-http-extension");
        _ = _userModeNetworkCorrelation.ObserveIntentAsync(intent);
    }

    private static void LogNetworkCorrelation(NetworkCorrelationResult result)
    {
        var observation = result.Observation;
        // A result with no observation logs none for the remote endpoint, the process id and the
        // protocol.
        var remote = observation is null
            ? "none"
            : $"{observation.RemoteAddress}:{observation.RemotePort}";
        Logger.Info(
            nameof(UserModeNetworkCorrelationService),
            $"event_id={result.CorrelationId:N} pid={observation?.ProcessId.ToString() ?? "none"} " +
            $"remote={remote} protocol={observation?.Protocol ?? "none"} " +
            $"confidence={result.Confidence:F2} reason={result.Reason} " +
            $"would_intercept={result.WouldIntercept.ToString().ToLowerInvariant()} " +
            "authority=extension-only");
    }

    /// <summary>
    /// Removes the fragment, so links that differ only after '#' share a key. A string that is not
    /// an absolute URI, or one UriBuilder rejects, falls back to the trimmed raw text.
    /// </summary>
    private static string NormalizeBrowserCaptureKey(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url.Trim();

        try
        {
            return new UriBuilder(uri) { Fragment = string.Empty }.Uri.AbsoluteUri;
        }
        catch
        {
            return url.Trim();
        }
    }

    private void AddBrowserCaptureSilently(BrowserDownloadRequest request)
    {
        // The link is added once, but its referer and cookie header are overwritten by the latest
        // capture.
        if (!_capturedLinks.Contains(request.Url))
            _capturedLinks.Add(request.Url);
        _capturedLinkMeta[request.Url] = (request.Referrer, request.CookieHeader);
        UpdateCapturedLinksBadge();
    }

    /// <summary>
    /// Shows one queued request at a time. The finally block clears the guard and posts the next
    /// call even if the dialog throws. BeginInvoke lets the current call unwind before the next
    /// dialog opens.
    /// </summary>
    private void ProcessNextBrowserDownload()
    {
        if (_browserDownloadDialogOpen)
            return;
        if (!_browserDownloadQueue.TryDequeue(out var request))
            return;

        _browserDownloadDialogOpen = true;
        try
        {
            var dialog = new AddDownloadWindow(request.Url, request.FileName,
                hasCookies: !string.IsNullOrEmpty(request.CookieHeader), referrer: request.Referrer)
            {
                // The main window may be hidden in the tray, so the dialog is centered on screen.
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            if (dialog.ShowDialog() == true)
            {
                var fileName = string.IsNullOrWhiteSpace(dialog.FileNameOverride)
                    ? DownloadManager.GuessFileName(dialog.Url)
                    : dialog.FileNameOverride.Trim();
                var folder = ResolveDestinationFolder(dialog.DestinationFolder, fileName);
                var finalFileName = ResolveFileNameConflict(folder, fileName, dialog.Url);
                if (finalFileName != null)
                {
                    // The cookie header comes from the original request, not from the dialog. A
                    // browser download opens expanded and is shown in the mini download window at
                    // once.
                    var item = Manager.AddDownload(dialog.Url, folder, finalFileName, dialog.SegmentCount,
                        dialog.Referrer, request.CookieHeader);
                    item.IsExpanded = true;
                    _miniDownloadWindow.ShowFor(item);
                }
            }
        }
        finally
        {
            _browserDownloadDialogOpen = false;
            Dispatcher.BeginInvoke(ProcessNextBrowserDownload);
        }
    }

    private void HandleYoutubeFormatDownload(YoutubeFormatDownloadRequest request)
    {
        // If the option id yields neither a format selector nor a subtitle language, the request
        // is dropped.
        var (formatSelector, subtitleLang, subtitleAuto) = YoutubeDownloadService.ParseFormatOptionId(request.OptionId);
        if (formatSelector == null && subtitleLang == null) return;

        // Dispatcher.Invoke holds the calling thread until the item has been added on the UI
        // thread. The row label falls back to the raw option id.
        Dispatcher.Invoke(() =>
        {
            var folder = ResolveYoutubeDestinationFolder(AppSettings.Current.ResolvedDefaultDownloadFolder);
            YoutubeManager.AddCustomDownload(request.Url, folder, request.Title, formatSelector, subtitleLang, subtitleAuto, request.RowLabel ?? request.OptionId);
        });
    }

    private void HandleExtensionPendingApproval(string extensionId)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The extension id is approved only when the user answers that it is trusted. A
            // refusal changes nothing.
            var trusted = ExtensionApprovalWindow.Ask(this, extensionId);
            if (trusted)
                BrowserIntegrationService.ApproveExtensionId(extensionId);
        });
    }

    private async void OnAddYoutubeDownload(object sender, RoutedEventArgs e)
    {
        // The yt-dlp check is awaited before the dialog. When it fails a warning is shown, and the
        // add dialog still opens afterwards.
        var (ready, _, message) = await YoutubeDownloadService.CheckAvailabilityAsync();
        if (!ready)
        {
            MessageBox.Show(this, message, "yt-dlp Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        var dialog = new AddYoutubeDownloadWindow { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // In playlist mode every entry becomes its own download, with its own title and the
            // same folder, quality and subtitle options. Otherwise the single URL is added.
            if (dialog.DownloadEntirePlaylist && dialog.PlaylistEntries is { } entries)
            {
                foreach (var (videoUrl, videoTitle) in entries)
                    YoutubeManager.AddDownload(videoUrl, ResolveYoutubeDestinationFolder(dialog.DestinationFolder), dialog.SelectedQuality, videoTitle, dialog.DownloadSubtitles, dialog.SubtitleLangs, dialog.SaveThumbnail);
            }
            else
            {
                YoutubeManager.AddDownload(dialog.Url, ResolveYoutubeDestinationFolder(dialog.DestinationFolder), dialog.SelectedQuality, dialog.FetchedTitle, dialog.DownloadSubtitles, dialog.SubtitleLangs, dialog.SaveThumbnail);
            }
        }
    }

    private void OnRemoveYoutube(object sender, RoutedEventArgs e)
    {
        // Snapshotting the selection first keeps removals from changing the collection being
        // looped over.
        var items = new List<YoutubeDownloadItem>();
        foreach (var obj in YoutubeGrid.SelectedItems)
            if (obj is YoutubeDownloadItem item) items.Add(item);
        foreach (var item in items)
            YoutubeManager.Remove(item);
    }

    /// <summary>
    /// Walks the selection and opens the first location found: the item's full path if set,
    /// otherwise its destination folder when that is not empty.
    /// </summary>
    private void OnOpenFolderYoutube(object sender, RoutedEventArgs e)
    {
        foreach (var obj in YoutubeGrid.SelectedItems)
        {
            if (obj is not YoutubeDownloadItem item) break;
            if (item.FullPath != null)
            {
                NotificationService.OpenFileLocation(item.FullPath);
                break;
            }
            if (!string.IsNullOrEmpty(item.DestinationFolder))
            {
                NotificationService.OpenFileLocation(item.DestinationFolder);
                break;
            }
        }
    }

    private void OnYoutubeGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (YoutubeGrid.SelectedItem is not YoutubeDownloadItem item) return;
        // Only a completed item whose file still exists is opened, through the shell's default
        // handler for its type. A failure to launch is shown in a warning box.
        if (item.Status != DownloadStatus.Completed || string.IsNullOrWhiteSpace(item.FullPath) ||
            !System.IO.File.Exists(item.FullPath)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Video açılamadı.\n\n" + ex.Message, "Zalvivia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any close not started by the tray Exit command is cancelled and the window is hidden to
        // the tray. The first time this happens, the hint flag is saved and a still-running notice
        // is shown.
        if (!_isExiting)
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
            if (!AppSettings.Current.HasShownTrayHint)
            {
                AppSettings.Current.HasShownTrayHint = true;
                AppSettings.Save();
                _notifications.ShowStillRunningHint();
            }
            return;
        }

        // The full teardown runs only on exit. The correlation service's async disposal is waited
        // on synchronously, so it finishes before the clipboard monitor, the mini window and the
        // download manager are shut down.
        _notifications.Dispose();
        _browserIntegration.Dispose();
        if (_userModeNetworkCorrelation is not null)
            _userModeNetworkCorrelation.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _clipboardMonitor.Dispose();
        _miniDownloadWindow.Shutdown();
        Manager.Dispose();
    }

    /// <summary>Current download rows for header filters and the bottom summary.</summary>
    public System.Collections.ObjectModel.ObservableCollection<DownloadItem> Downloads => Manager.Downloads;

    /// <summary>Current video download rows for header filters and the bottom summary.</summary>
    public System.Collections.ObjectModel.ObservableCollection<YoutubeDownloadItem> YoutubeDownloads => YoutubeManager.Downloads;

    /// <summary>Lets segment collections be updated from download threads while the UI reads them.</summary>
    private void RegisterSegmentSync(DownloadItem item)
    {
        // WPF takes _segmentsSyncLock whenever it reads this collection or handles its change
        // notifications, such as for the row-details segment grid bound to Segments.
        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(item.Segments, _segmentsSyncLock);
    }
}
