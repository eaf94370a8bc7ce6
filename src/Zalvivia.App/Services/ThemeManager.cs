/*
 * Switches the app between light and dark resource dictionaries loaded from relative XAML paths,
 * and records the current mode.
 */
using System;
using System.Windows;

namespace Zalvivia.App.Services;

public static class ThemeManager
{
    private const string LightThemeUri = "Themes/LightTheme.xaml";
    private const string DarkThemeUri = "Themes/DarkTheme.xaml";

    public static bool IsDarkMode { get; private set; }

    /// <summary>
    /// Swaps the application's first merged theme ResourceDictionary in place,
    /// or adds it when none is merged yet.
    /// </summary>
    public static void Apply(bool darkMode)
    {
        var app = Application.Current;
        // Without a running Application nothing changes, IsDarkMode included.
        if (app is null)
        {
            return;
        }

        var newTheme = new ResourceDictionary
        {
            Source = new Uri(darkMode ? DarkThemeUri : LightThemeUri, UriKind.Relative)
        };

        var merged = app.Resources.MergedDictionaries;
        if (merged.Count > 0)
        {
            // Relies on the theme sitting at index 0; any other dictionary there is replaced.
            merged[0] = newTheme;
        }
        else
        {
            merged.Add(newTheme);
        }

        IsDarkMode = darkMode;
    }
}
