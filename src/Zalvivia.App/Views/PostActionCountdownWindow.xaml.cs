/*
 * Warns before the chosen power action runs: a one-second timer counts down from 60, and at zero
 * it closes the window and executes the action, while Cancel or closing the window stops the timer
 * without running it.
 */
using System;
using Zalvivia.App.Services;

namespace Zalvivia.App.Views;

public partial class PostActionCountdownWindow : System.Windows.Window
{
    private readonly PostDownloadAction _action;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// The same starting value feeds the message and the first display; sixty ticks bring it to
    /// zero.
    /// </summary>
    private int _secondsLeft = 60;

    public PostActionCountdownWindow(PostDownloadAction action)
    {
        InitializeComponent();
        _action = action;

        var name = SystemPowerActionService.GetDisplayName(action);
        MessageText.Text = $"Seçilen eylem: \"{name}\". {_secondsLeft} saniye içinde uygulanacak.";
        CountdownText.Text = _secondsLeft.ToString();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _secondsLeft--;
        CountdownText.Text = _secondsLeft.ToString();

        if (_secondsLeft <= 0)
        {
            _timer.Stop();
            // The dialog is closed before the action runs so it is gone first.
            Close();
            SystemPowerActionService.Execute(_action);
        }
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        _timer.Stop();
        Close();
    }
}
