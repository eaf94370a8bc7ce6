/*
 * Shows a list of URLs with checkboxes, all checked at first, and splits them into those to
 * download and those left over. The caller reads AcceptedUrls and RemainingUrls after the dialog
 * closes, and DialogResult is true only when at least one URL was accepted. YouTube rows raise
 * OpenYoutubeRequested, and the caller can drop a row with RemoveRow.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace Zalvivia.App.Views;

public partial class CapturedLinksWindow : Window
{
    /// <summary>
    /// The IsSelected setter raises PropertyChanged so that the checkboxes repaint when Select All
    /// or Select None changes every row in code.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required string Url { get; init; }
        public bool IsYoutube => Zalvivia.App.Services.ClipboardMonitorService.IsYoutubeUrl(Url);

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ObservableCollection<Row> _rows;

    public List<string> AcceptedUrls { get; private set; } = new();
    public List<string> RemainingUrls { get; private set; } = new();
    public event Action<string>? OpenYoutubeRequested;

    public CapturedLinksWindow(IEnumerable<string> urls)
    {
        InitializeComponent();
        _rows = new ObservableCollection<Row>(urls.Select(u => new Row { Url = u }));
        LinksList.ItemsSource = _rows;
        // Until a button handler reassigns it, RemainingUrls holds every URL in the order given.
        RemainingUrls = _rows.Select(r => r.Url).ToList();
    }

    private void OnOpenYoutube(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is Row row)
        {
            OpenYoutubeRequested?.Invoke(row.Url);
        }
    }

    public void RemoveRow(string url)
    {
        // Only the first row with an equal Url is removed, and a URL that is not listed is
        // ignored.
        var row = _rows.FirstOrDefault(r => r.Url == url);
        if (row != null) _rows.Remove(row);
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.IsSelected = true;
    }

    private void OnSelectNone(object sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.IsSelected = false;
    }

    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        _rows.Clear();
        RemainingUrls = new List<string>();
    }

    private void OnDownloadSelected(object sender, RoutedEventArgs e)
    {
        // For example, three rows with two checked give two accepted URLs and one remaining. Both
        // lists are reassigned even when nothing is checked, and in that case the window stays
        // open.
        AcceptedUrls = _rows.Where(r => r.IsSelected).Select(r => r.Url).ToList();
        RemainingUrls = _rows.Where(r => !r.IsSelected).Select(r => r.Url).ToList();

        if (AcceptedUrls.Count == 0)
        {
            MessageBox.Show(this, "Lütfen indirmek için en az bir link seçin.", "Seçim Yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Closing this way keeps every row as remaining, whether it is checked or not.
        RemainingUrls = _rows.Select(r => r.Url).ToList();
        DialogResult = false;
        Close();
    }
}
