/*
 * Asks the user in a modal dialog to approve a browser extension by its id, and returns the answer
 * through Ask.
 */
using System.Windows;

namespace Zalvivia.App.Views;

public partial class ExtensionApprovalWindow : Window
{
    /// <summary>
    /// Starts false, so closing the window in any way other than Approve counts as a rejection.
    /// </summary>
    private bool _approved;

    public ExtensionApprovalWindow(string extensionId)
    {
        InitializeComponent();
        ExtensionIdText.Text = extensionId;
    }

    private void OnApprove(object sender, RoutedEventArgs e)
    {
        _approved = true;
        Close();
    }

    private void OnReject(object sender, RoutedEventArgs e)
    {
        _approved = false;
        Close();
    }

    public static bool Ask(Window owner, string extensionId)
    {
        var window = new ExtensionApprovalWindow(extensionId) { Owner = owner };
        window.ShowDialog();
        return window._approved;
    }
}
