/*
 * Polls the clipboard on the dispatcher every 900 ms and raises LinkCaptured when newly copied
 * text is a direct file link with a listed extension, or a YouTube watch, shorts or youtu.be link.
 * Ticks do nothing while the clipboard monitor setting is off, and no checks run until Start is
 * called.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace Zalvivia.App.Services;

public sealed class ClipboardMonitorService : IDisposable
{
    /// <summary>
    /// The pattern is anchored at both ends and built from \S, so text with spaces or extra words
    /// never matches. A trailing query such as ?dl=1 is allowed after the extension.
    /// </summary>
    private static readonly Regex DownloadableUrlRegex = new(
        @"^https?://\S+\.(zip|rar|7z|tar|gz|bz2|xz|exe|msi|msix|dmg|apk|iso|mp3|wav|flac|aac|m4a|ogg|wma|mp4|mkv|avi|mov|wmv|flv|webm|m4v|pdf|docx?|xlsx?|pptx?|png|jpe?g|gif|webp|bmp|torrent)(\?\S*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex YoutubeUrlRegex = new(
        @"^https?://(www\.|m\.)?(youtube\.com/(watch\?\S*|shorts/\S+)|youtu\.be/\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly DispatcherTimer _timer;
    private string? _lastSeenText;

    public event Action<string>? LinkCaptured;

    public ClipboardMonitorService()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        _timer.Tick += (_, _) => CheckClipboard();
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    public static bool IsYoutubeUrl(string url) => YoutubeUrlRegex.IsMatch(url);

    private void CheckClipboard()
    {
        if (!AppSettings.Current.ClipboardMonitorEnabled)
        {
            return;
        }

        string text;
        try
        {
            if (!Clipboard.ContainsText())
            {
                // Forgetting the remembered text means that copying the same link again after
                // something non-text fires the event again.
                _lastSeenText = null;
                return;
            }

            text = Clipboard.GetText()?.Trim() ?? string.Empty;
        }
        catch
        {
            // Clipboard access can fail while another process holds it; this tick is skipped and
            // the next one retries.
            return;
        }

        if (text.Length == 0 || text == _lastSeenText)
        {
            return;
        }

        _lastSeenText = text;
        if (DownloadableUrlRegex.IsMatch(text) || IsYoutubeUrl(text))
        {
            LinkCaptured?.Invoke(text);
        }
    }

    public void Dispose() => _timer.Stop();
}
