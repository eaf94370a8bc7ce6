/*
 * Modal dialog for a new video download. On OK it reads the title through yt-dlp, or the entries
 * of a playlist when the whole list is asked for; the caller then reads the chosen options.
 */
using System.Windows;
using Microsoft.Win32;
using Zalvivia.App.Services;
using Zalvivia.Core.Models;
using Zalvivia.Core.Services;

namespace Zalvivia.App.Views
{
    public partial class AddYoutubeDownloadWindow : Window
    {
        private readonly CancellationTokenSource _cts = new();

        public string Url { get; private set; } = "";
        public string DestinationFolder { get; private set; } = "";
        public YoutubeQuality SelectedQuality { get; private set; } = YoutubeQuality.Best;
        public string? FetchedTitle { get; private set; }
        public bool DownloadSubtitles { get; private set; }
        public string? SubtitleLangs { get; private set; }
        public bool SaveThumbnail { get; private set; }
        public bool DownloadEntirePlaylist { get; private set; }
        public List<(string Url, string? Title)>? PlaylistEntries { get; private set; }

        public AddYoutubeDownloadWindow()
        {
            InitializeComponent();
            FolderBox.Text = AppSettings.Current.ResolvedDefaultDownloadFolder;
            QualityBox.ItemsSource = Enum.GetValues<YoutubeQuality>();
            QualityBox.SelectedItem = YoutubeQuality.Best;
        }

        public AddYoutubeDownloadWindow(string url) : this()
        {
            UrlBox.Text = url;
            // Callers of this form add only Url, so the whole-playlist choice is not offered.
            PlaylistBox.Visibility = Visibility.Collapsed;
        }

        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "İndirme klasörünü seçin", InitialDirectory = FolderBox.Text };
            if (dialog.ShowDialog() == true)
                FolderBox.Text = dialog.FolderName;
        }

        /// <summary>
        /// A playlist that yields no entries keeps the dialog open. A missing title does not: the
        /// download manager then names the row itself.
        /// </summary>
        private async void OnOk(object sender, RoutedEventArgs e)
        {
            var url = UrlBox.Text.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                MessageBox.Show(this, "Geçerli bir adres girin.", "Geçersiz adres", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OkButton.IsEnabled = false;
            StatusText.Text = "Bilgiler alınıyor...";
            try
            {
                if (PlaylistBox.IsChecked == true)
                {
                    PlaylistEntries = await YoutubeDownloadService.TryExpandPlaylistAsync(url, _cts.Token);
                    if (PlaylistEntries is not { Count: > 0 })
                    {
                        StatusText.Text = "Oynatma listesi okunamadı.";
                        return;
                    }
                }
                else
                {
                    FetchedTitle = await YoutubeDownloadService.TryGetTitleAsync(url, _cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                OkButton.IsEnabled = true;
            }
            // The lookups return instead of throwing on cancel; a window closed meanwhile takes no result.
            if (_cts.IsCancellationRequested) return;

            Url = url;
            DestinationFolder = string.IsNullOrWhiteSpace(FolderBox.Text) ? AppSettings.Current.ResolvedDefaultDownloadFolder : FolderBox.Text.Trim();
            SelectedQuality = QualityBox.SelectedItem is YoutubeQuality q ? q : YoutubeQuality.Best;
            DownloadSubtitles = SubtitlesBox.IsChecked == true;
            SubtitleLangs = string.IsNullOrWhiteSpace(SubtitleLangsBox.Text) ? null : SubtitleLangsBox.Text.Trim();
            SaveThumbnail = ThumbnailBox.IsChecked == true;
            DownloadEntirePlaylist = PlaylistBox.IsChecked == true;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            DialogResult = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            _cts.Cancel();
            base.OnClosed(e);
        }
    }
}
