/*
 * Video download settings in one shared instance, filled from the app settings.
 */
namespace Zalvivia.Core.Services;

public sealed class YoutubeSettings
{
    public static readonly YoutubeSettings Current = new();

    /// <summary>Fragments yt-dlp fetches in parallel; the service clamps it to 2..8.</summary>
    public int ConcurrentFragments { get; set; } = 4;
}
