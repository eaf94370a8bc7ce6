/*
 * Drives a small reusable progress window for either a regular download or a YouTube download,
 * switching between a live progress panel and a finished-download panel. The ShowFor and
 * ShowCompletedFor entry points set one of two selection fields, point the queue list at the
 * matching manager's collection and call RefreshView. A background dispatcher timer then calls
 * RefreshView repeatedly; each call reads the selected item and rewrites every label, button state
 * and the segment strip. RefreshView takes the YouTube path whenever that selection is set.
 * Closing only hides the window until Shutdown permits a real close, so the same instance serves
 * later downloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Zalvivia.Core.Models;
using Zalvivia.Core.Services;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Zalvivia.App.Views;

public partial class MiniDownloadWindow : System.Windows.Window
{
    /// <summary>
    /// Source of the regular queue and target of pause, resume and remove; its Downloads change
    /// event is subscribed in the constructor and unsubscribed in Shutdown.
    /// </summary>
    private readonly DownloadManager _manager;
    private readonly YoutubeDownloadManager _youtubeManager;
    /// <summary>
    /// This four-argument overload starts ticking immediately every 350 ms, so no Start call
    /// appears; only Shutdown stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    /// <summary>
    /// Meant to hold at most one selection between this and the YouTube field, because RefreshView
    /// checks the YouTube field first and ignores this one while it is set.
    /// </summary>
    private DownloadItem? _selectedItem;
    private YoutubeDownloadItem? _selectedYoutubeItem;
    /// <summary>
    /// Captured by RefreshView when an item is completed, as the last fallback path for the
    /// completion buttons.
    /// </summary>
    private string? _completedPath;
    /// <summary>
    /// Set only by Shutdown; until then the Closing handler turns every close into a hide.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Decides per download id, using the current tick count, whether a Show call also pulls the
    /// window to the front.
    /// </summary>
    private readonly ForegroundActivationGate _foregroundGate = new ForegroundActivationGate(1500);

    public MiniDownloadWindow(DownloadManager manager, YoutubeDownloadManager youtubeManager)
    {
        InitializeComponent();
        _manager = manager;
        _youtubeManager = youtubeManager;

        // Initial binding to the regular queue; ShowFor and ShowCompletedFor later swap
        // ItemsSource between the two managers' collections.
        QueueList.ItemsSource = manager.Downloads;
        // Only the regular collection is watched, so the selection is re-picked when the current
        // regular item leaves it.
        manager.Downloads.CollectionChanged += OnDownloadsChanged;

        // ActivePanel (the live progress
        // grid) and CompletionPanel (the finished summary) are mutually
        // exclusive: a single timer tick must only ever show one of them,
        // from a single consistent read of the downloaded / total byte
        // counters. RefreshView recomputes both from the same snapshot
        // rather than driving either panel independently, and running it
        // on the window's own dispatcher means no tick can interleave
        // with a completion callback mid-way.
        _refreshTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(350), System.Windows.Threading.DispatcherPriority.Background, (_, _) => RefreshView(), Dispatcher);
        // Cancelling the close and hiding keeps the timer, subscriptions and field state alive for
        // the next ShowFor.
        Closing += (_, e) =>
        {
            if (_allowClose)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Clears the YouTube selection first, since RefreshView would otherwise keep rendering the
    /// YouTube item. Setting SelectedItem raises OnQueueSelectionChanged, which refreshes too; the
    /// explicit RefreshView covers the case where the selection did not change and no event fires.
    /// </summary>
    public void ShowFor(DownloadItem item)
    {
        _selectedYoutubeItem = null;
        _selectedItem = item;
        QueueList.ItemsSource = _manager.Downloads;
        QueueList.DisplayMemberPath = nameof(DownloadItem.FileName);
        QueueList.SelectedItem = item;
        RefreshView();
        ShowNewDownloadOnce(item.Id);
    }

    public void ShowFor(YoutubeDownloadItem item)
    {
        _selectedItem = null;
        _selectedYoutubeItem = item;
        QueueList.ItemsSource = _youtubeManager.Downloads;
        QueueList.DisplayMemberPath = nameof(YoutubeDownloadItem.Title);
        QueueList.SelectedItem = item;
        RefreshView();
        ShowNewDownloadOnce(item.Id);
    }

    /// <summary>
    /// Shows a regular item without any foreground activation; RefreshView switches to the
    /// completion panel only when the item's status is Completed. The YouTube selection is cleared
    /// so RefreshView renders this item; ItemsSource is left as it was.
    /// </summary>
    public void ShowCompletedFor(DownloadItem item)
    {
        _selectedYoutubeItem = null;
        _selectedItem = item;
        QueueList.SelectedItem = item;
        RefreshView();
    }

    /// <summary>
    /// YouTube counterpart of the finished view; it rebinds the list to the YouTube queue so the
    /// item can be selected there.
    /// </summary>
    public void ShowCompletedFor(YoutubeDownloadItem item)
    {
        _selectedItem = null;
        _selectedYoutubeItem = item;
        QueueList.ItemsSource = _youtubeManager.Downloads;
        QueueList.DisplayMemberPath = nameof(YoutubeDownloadItem.Title);
        QueueList.SelectedItem = item;
        RefreshView();
    }

    /// <summary>
    /// Shows the window for a job and, only when the gate allows it for this id, restores and
    /// raises it.
    /// </summary>
    private void ShowNewDownloadOnce(string downloadId)
    {
        // Repeated same-item activations must not schedule repeated,
        // self-cancelling Topmost pulses. A genuinely new job and its separate
        // created/rejected completion wake-ups still get one foreground chance.
        bool activate = _foregroundGate.ShouldActivate(downloadId, Environment.TickCount64);
        // An already visible window keeps its position; only a hidden one is shown and recentered.
        if (!IsVisible)
        {
            Show();
            CenterOnWorkingArea();
        }

        // Without activation the window is still visible but may stay behind other windows.
        if (!activate)
        {
            return;
        }

        // A minimized window would not come forward through Activate alone, so it is restored
        // first.
        if (WindowState == System.Windows.WindowState.Minimized)
        {
            WindowState = System.Windows.WindowState.Normal;
        }

        // Window creation or content replacement can re-enter the activation
        // path, so the Topmost pulse waits until the dispatcher is idle.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            // The window may have been hidden between scheduling and this idle callback, for
            // example by Cancel, and must not reappear.
            if (!IsVisible)
            {
                return;
            }

            // Setting Topmost and then dropping it lifts the window above others without leaving
            // it pinned; finally resets it even if Activate throws.
            try
            {
                Topmost = true;
                Activate();
            }
            finally
            {
                Topmost = false;
            }
        });
    }

    /// <summary>
    /// UpdateLayout forces a measure so ActualWidth and ActualHeight reflect the SizeToContent
    /// height. Example: a 1920-wide work area and a 560-wide window give Left = work.Left + 680;
    /// Math.Max keeps an oversized window anchored at the work area's top-left.
    /// </summary>
    private void CenterOnWorkingArea()
    {
        UpdateLayout();
        var work = System.Windows.SystemParameters.WorkArea;
        Left = work.Left + Math.Max(0, (work.Width - ActualWidth) / 2);
        Top = work.Top + Math.Max(0, (work.Height - ActualHeight) / 2);
    }

    /// <summary>
    /// The flag must be set before Close so the Closing handler lets it through; stopping the timer
    /// prevents ticks against a closed window.
    /// </summary>
    public void Shutdown()
    {
        _allowClose = true;
        _refreshTimer.Stop();
        _manager.Downloads.CollectionChanged -= OnDownloadsChanged;
        Close();
    }

    /// <summary>
    /// An item still in the collection stays selected even after it finishes; only a missing or
    /// removed selection is replaced, and none is picked while a YouTube item is selected.
    /// </summary>
    private void OnDownloadsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_selectedYoutubeItem is null && (_selectedItem is null || !_manager.Downloads.Contains(_selectedItem)))
        {
            // Pick the first non-terminal item, or the last one overall.
            _selectedItem = PickActiveItem();
        }
    }

    /// <summary>
    /// Example: statuses [Completed, Paused, Downloading] pick the third item; with no queued,
    /// connecting or downloading item the last item wins, and an empty queue gives null.
    /// </summary>
    private DownloadItem? PickActiveItem()
    {
        return _manager.Downloads.FirstOrDefault(i => i.Status is DownloadStatus.Queued
                                                       or DownloadStatus.Connecting
                                                       or DownloadStatus.Downloading)
            ?? _manager.Downloads.LastOrDefault();
    }

    private void RefreshView()
    {
        if (_selectedYoutubeItem is not null)
        {
            RefreshYoutubeView(_selectedYoutubeItem);
            return;
        }

        // Covers ticks before any ShowFor call; an empty queue leaves every label as it was.
        _selectedItem ??= PickActiveItem();
        var item = _selectedItem;
        if (item is null) { return; }

        // Restores the regular layout, since a previous YouTube refresh collapsed the segment view
        // and hid the folder button.
        SegmentsExpander.Visibility = Visibility.Visible;
        YoutubeStagePanel.Visibility = Visibility.Collapsed;
        QueueTitleText.Text = "İNDİRME KUYRUĞU";
        OpenFolderButton.Visibility = Visibility.Visible;
        FileNameText.Text = item.FileName;
        // A URL that does not parse as absolute is shown as is instead of a host name.
        HostText.Text = Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) ? uri.Host : item.Url;
        // With an unknown total of zero only the downloaded size is shown, without the slash and
        // total.
        DownloadedText.Text = item.TotalBytes > 0
            ? DownloadItem.FormatBytes(item.DownloadedBytes) + " / " + DownloadItem.FormatBytes(item.TotalBytes)
            : DownloadItem.FormatBytes(item.DownloadedBytes);
        SpeedText.Text = item.Status == DownloadStatus.Downloading ? item.SpeedText : "—";
        var eta = DownloadProgressEstimator.CalculateEta(item.TotalBytes, item.DownloadedBytes, item.SpeedBytesPerSecond);
        // A paused item or one without a measured speed shows no estimate;
        // until IsEtaReady the estimate is still being calculated.
        EtaText.Text = item.Status == DownloadStatus.Paused || item.SpeedBytesPerSecond < 1 ? "—"
            : !item.IsEtaReady ? "Hesaplanıyor…"
            : eta is null ? "—"
            : FormatEta(eta.Value);
        // The percent sign leads and one decimal is kept, so 42.37 renders as "%42.4".
        OverallProgress.Value = item.ProgressPercent;
        PercentText.Text = $"%{item.ProgressPercent:0.0}";
        StatusText.Text = item.StatusText;

        // One status check drives both panels, the title, the icon colours and the button
        // visibility.
        var completed = item.Status == DownloadStatus.Completed;
        // Mutually exclusive and driven by the same terminal-state check
        // as the finished title/icon below --- never both at once.
        ActivePanel.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        CompletionPanel.Visibility = completed ? Visibility.Visible : Visibility.Collapsed;
        Title = completed ? "Zalvivia — İndirme Tamamlandı" : "Zalvivia — İndirme";
        HeaderIconText.Text = completed ? "✓" : "↓";
        HeaderIconText.Foreground = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(completed ? "#25914E" : "#E53945"));
        HeaderIconBorder.Background = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(completed ? "#EAF8EF" : "#FFF0F1"));
        PauseResumeButton.Content = item.Status == DownloadStatus.Paused ? "Devam Et" : "Duraklat";
        PauseResumeButton.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        // Queued and Error enable the button because OnPauseResume resumes them; Completed and
        // Cancelled leave it disabled.
        PauseResumeButton.IsEnabled = item.Status is DownloadStatus.Downloading or DownloadStatus.Paused
            or DownloadStatus.Queued or DownloadStatus.Connecting or DownloadStatus.Error;
        // The file must exist on disk, so a completed item whose file was moved or deleted
        // disables the button.
        OpenFolderButton.IsEnabled = item.Status == DownloadStatus.Completed && File.Exists(item.FullPath);

        // Completion fields are written only for a finished item; earlier values remain in hidden
        // controls otherwise.
        if (completed)
        {
            _completedPath = item.FullPath;
            CompletedSummaryText.Text = item.TotalBytes > 0
                ? $"{DownloadItem.FormatBytes(item.TotalBytes)} indirildi — {item.FileName}"
                : item.FileName;
            CompletedUrlBox.Text = item.Url;
            CompletedPathBox.Text = item.FullPath;
        }

        // The strip is rebuilt from scratch on every refresh.
        RenderSegments(item);
    }

    /// <summary>
    /// Fills the same labels from the YouTube item's own text fields; the downloaded column shows a
    /// percentage because no byte counts are read here.
    /// </summary>
    private void RefreshYoutubeView(YoutubeDownloadItem item)
    {
        var completed = item.Status == DownloadStatus.Completed;
        ActivePanel.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        CompletionPanel.Visibility = completed ? Visibility.Visible : Visibility.Collapsed;
        Title = completed ? "Zalvivia — İndirme Tamamlandı" : "Zalvivia — YouTube İndirme";
        FileNameText.Text = item.Title;
        HostText.Text = $"youtube.com · {YoutubeDownloadItem.QualityLabel(item.Quality)}";
        DownloadedText.Text = $"%{item.ProgressPercent:0.0}";
        SpeedText.Text = string.IsNullOrWhiteSpace(item.SpeedText) ? "—" : item.SpeedText;
        EtaText.Text = string.IsNullOrWhiteSpace(item.EtaText) ? "—" : item.EtaText;
        OverallProgress.Value = item.ProgressPercent;
        PercentText.Text = $"%{item.ProgressPercent:0.0}";
        // The info message, when present, is appended to the status after a dash.
        StatusText.Text = string.IsNullOrWhiteSpace(item.InfoMessage) ? item.StatusText : item.StatusText + " — " + item.InfoMessage;

        // A YouTube job has no per-segment progress, so its current stage is
        // shown instead of an empty segment view.
        SegmentsExpander.Visibility = Visibility.Collapsed;
        YoutubeStagePanel.Visibility = Visibility.Visible;
        YoutubeStageText.Text = string.IsNullOrWhiteSpace(item.InfoMessage)
            ? item.StatusText
            : item.InfoMessage;
        QueueTitleText.Text = "YOUTUBE İNDİRME KUYRUĞU";
        // YouTube jobs get no pause and no folder button; Cancel disappears once the job is
        // finished.
        PauseResumeButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = completed ? Visibility.Collapsed : Visibility.Visible;
        OpenFolderButton.Visibility = Visibility.Collapsed;
        if (completed)
        {
            _completedPath = item.FullPath;
            CompletedSummaryText.Text = item.Title;
            CompletedUrlBox.Text = item.Url;
            // A missing path is shown as the "(bilinmiyor)" placeholder in the path box.
            CompletedPathBox.Text = item.FullPath ?? "(bilinmiyor)";
        }
    }

    /// <summary>
    /// Copies the segment sequence once so the loop and the summary counts see the same set of
    /// segments.
    /// </summary>
    private void RenderSegments(DownloadItem item)
    {
        SegmentStrip.Children.Clear();
        var segmentSource = item.Segments.ToList();
        // Count a completed section by its own completion state, never alone by
        // a live throughput value. A resumed partial segment receives real data
        // while it is still incomplete; mislabeling that as "done" would hide
        // the only visual clue that Zalvivia really continues rather than restarting.
        var completedCount = 0;
        var activeCount = 0;
        foreach (var downloadSegment in segmentSource)
        {
            // Done when the info text starts with "Tamamlandı" or the segment has a known total
            // and its downloaded bytes reach it.
            var done = downloadSegment.InfoText.StartsWith("Tamamlandı", StringComparison.OrdinalIgnoreCase)
                || (downloadSegment.TotalBytes > 0 && downloadSegment.DownloadedBytes >= downloadSegment.TotalBytes);
            // Active only when not done and the info text reports receiving data or connecting;
            // anything else counts as waiting.
            var active = !done && (downloadSegment.InfoText.Contains("Veri alınıyor", StringComparison.OrdinalIgnoreCase)
                || downloadSegment.InfoText.Contains("Bağlanıyor", StringComparison.OrdinalIgnoreCase));
            if (done)
            {
                completedCount++;
            }
            else if (active)
            {
                activeCount++;
            }

            // Plain single-colour cell: dark green for done, light green for active, grey
            // otherwise; the one-row UniformGrid gives every cell equal width.
            var segment = new System.Windows.Controls.Border
            {
                Margin = new Thickness(1, 0, 1, 0),
                CornerRadius = new CornerRadius(2),
                Background = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(
                    done ? "#2FAE60" : active ? "#67C985" : "#D8DBE3")),
                ToolTip = $"Parça {downloadSegment.DisplayIndex}: {downloadSegment.DownloadedText} — {downloadSegment.InfoText}"
            };

            // A partly filled, unfinished segment is drawn as two star columns instead. Example:
            // Percent 30 gives 30* and 70*, so green fills 30% of the cell and grey the rest.
            if (!done && downloadSegment.Percent > 0)
            {
                var container = new System.Windows.Controls.Grid
                {
                    Margin = new Thickness(1, 0, 1, 0),
                    ToolTip = segment.ToolTip
                };
                container.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(downloadSegment.Percent, System.Windows.GridUnitType.Star)
                });
                container.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(100 - downloadSegment.Percent, System.Windows.GridUnitType.Star)
                });

                container.Children.Add(new System.Windows.Controls.Border
                {
                    Background = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#2FAE60")),
                    CornerRadius = new CornerRadius(2, 0, 0, 2)
                });

                var remainder = new System.Windows.Controls.Border
                {
                    Background = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#D8DBE3")),
                    CornerRadius = new CornerRadius(0, 2, 2, 0)
                };
                // Only the grey remainder is moved to column 1; the green part stays in the
                // default column 0.
                System.Windows.Controls.Grid.SetColumn(remainder, 1);
                container.Children.Add(remainder);
                SegmentStrip.Children.Add(container);
            }
            else
            {
                // Done, untouched or zero-percent segments use the plain cell built above.
                SegmentStrip.Children.Add(segment);
            }
        }

        // Waiting is whatever is neither done nor active. Example: 8 segments with 3 done and 2
        // active read "3 tamamlandı · 2 aktif · 3 bekliyor".
        SegmentSummaryText.Text = segmentSource.Count == 0
            ? "Bağlantı bekleniyor"
            : $"{completedCount} tamamlandı · {activeCount} aktif · {segmentSource.Count - completedCount - activeCount} bekliyor";
    }

    /// <summary>
    /// Picks the largest unit that reaches 1. Example: 3725 seconds has TotalHours 1.03 and renders
    /// as "1s 02dk"; 187 seconds renders as "3dk 07sn".
    /// </summary>
    private static string FormatEta(TimeSpan value)
    {
        if (value.TotalHours >= 1)
        {
            return $"{(int)value.TotalHours}s {value.Minutes:00}dk";
        }

        if (value.TotalMinutes >= 1)
        {
            return $"{(int)value.TotalMinutes}dk {value.Seconds:00}sn";
        }

        // Math.Max keeps a negative remainder from showing as negative seconds.
        return $"{Math.Max(0, value.Seconds)} sn";
    }

    /// <summary>
    /// A null selection or any other item type changes nothing, so the previous selection stays
    /// until it is replaced.
    /// </summary>
    private void OnQueueSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (QueueList.SelectedItem is DownloadItem item)
        {
            _selectedYoutubeItem = null;
            _selectedItem = item;
            RefreshView();
        }
        else if (QueueList.SelectedItem is YoutubeDownloadItem youtubeItem)
        {
            _selectedItem = null;
            _selectedYoutubeItem = youtubeItem;
            RefreshView();
        }
    }

    /// <summary>
    /// Acts on regular items only; in YouTube mode the button is hidden. Paused, Queued and Error
    /// items are resumed, while any other status, such as Downloading or Connecting, is paused.
    /// </summary>
    private void OnPauseResume(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedItem is null) { return; }

        if (_selectedItem.Status == DownloadStatus.Paused)
        {
            _manager.Resume(_selectedItem);
        }
        else if (_selectedItem.Status is DownloadStatus.Queued or DownloadStatus.Error)
        {
            // Queued or failed items are started again rather than paused.
            _manager.Resume(_selectedItem);
        }
        else
        {
            _manager.Pause(_selectedItem);
        }
    }

    /// <summary>
    /// The YouTube selection is handled first. Finished or cancelled items are ignored. Clearing
    /// the field before Remove lets the next refresh fall back to the regular path, where
    /// PickActiveItem supplies a new selection.
    /// </summary>
    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedYoutubeItem is { Status: not (DownloadStatus.Completed or DownloadStatus.Cancelled) } youtubeItem)
        {
            _selectedYoutubeItem = null;
            _youtubeManager.Remove(youtubeItem);
            Hide();
            return;
        }

        if (_selectedItem is null || _selectedItem.Status is DownloadStatus.Completed or DownloadStatus.Cancelled)
        {
            return;
        }

        var item = _selectedItem;
        _selectedItem = null;
        _manager.Remove(item);
        Hide();
    }

    private void OnOpenFolder(object sender, System.Windows.RoutedEventArgs e)
    {
        // The /select switch opens the containing folder with the file highlighted.
        if (_selectedItem is null || !File.Exists(_selectedItem.FullPath)) { return; }

        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_selectedItem.FullPath}\"") { UseShellExecute = true });
    }

    private void OnCompletedOpen(object sender, System.Windows.RoutedEventArgs e)
    {
        // Prefers the live regular item, then the YouTube item, then the path captured when the
        // completed view was last rendered.
        var path = _selectedItem?.FullPath ?? _selectedYoutubeItem?.FullPath ?? _completedPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        // The window hides even when no file is found to open.
        Hide();
    }

    private void OnCompletedOpenWith(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = _selectedItem?.FullPath ?? _selectedYoutubeItem?.FullPath ?? _completedPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            // The OpenAs_RunDLL entry of shell32 shows the Windows "Open with" chooser for the
            // file.
            Process.Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL \"{path}\"")
            {
                UseShellExecute = true
            });
        }

        Hide();
    }

    private void OnCompletedOpenFolder(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = _selectedItem?.FullPath ?? _selectedYoutubeItem?.FullPath ?? _completedPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }

        Hide();
    }

    private void OnCompletedClose(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only hides, so the completed view stays ready for the next ShowFor or ShowCompletedFor.
        Hide();
    }
}
