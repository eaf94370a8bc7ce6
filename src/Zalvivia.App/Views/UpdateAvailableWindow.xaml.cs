/*
 * Shows the current-to-new version pair and the release notes, or a fixed message when the notes
 * are blank; DialogResult tells the caller whether the user chose to update now (true) or later
 * (false).
 */
using System.Windows;

namespace Zalvivia.App.Views;

public partial class UpdateAvailableWindow : System.Windows.Window
{
    public UpdateAvailableWindow(string currentVersion, string newVersion, string notes)
    {
        InitializeComponent();
        SubtitleText.Text = $"{currentVersion} → {newVersion}";
        NotesText.Text = string.IsNullOrWhiteSpace(notes) ? "Bu sürüm için ayrıntılı not paylaşılmadı." : notes.Trim();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnUpdate(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
