/*
 * Modal dialog that asks how to resolve a filename clash for a download. After it closes, the
 * caller reads Choice and RememberChoice.
 */
using System.Windows;

namespace Zalvivia.App.Views
{
    /// <summary>
    /// Numbering starts at 1, so an unset Choice (0) matches no named member.
    /// </summary>
    public enum FileConflictChoice { Rename = 1, Overwrite, ShowCompleted, Cancel }

    public partial class FileConflictWindow : Window
    {
        public FileConflictChoice Choice { get; private set; }
        public bool RememberChoice => RememberBox.IsChecked == true;

        public FileConflictWindow(string url, string fileName)
        {
            InitializeComponent();
            UrlBox.Text = url;
            MessageText.Text = $"\"{fileName}\" adında bir dosya bu klasörde zaten mevcut. " +
                               "Aşağıdaki seçeneklerden birini seçebilir ya da bu indirmeyi atlamak için İptal'e basabilirsiniz.";
            // Pre-selecting Rename means OK always has a checked option.
            RenameOption.IsChecked = true;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Any state other than the first two options being checked resolves to ShowCompleted.
            Choice = RenameOption.IsChecked == true ? FileConflictChoice.Rename :
                     OverwriteOption.IsChecked == true ? FileConflictChoice.Overwrite :
                     FileConflictChoice.ShowCompleted;
            // Setting DialogResult closes a ShowDialog window and becomes its return value.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Choice = FileConflictChoice.Cancel;
            DialogResult = false;
        }
    }
}
