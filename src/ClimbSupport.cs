/*
 * Gives the climbing board its colours: a light colour for the 'w' sprite key, falling back to
 * OutfitExtensions for any other key, and a top, light and dark colour set for each platform kind,
 * plus the cloud sprite rows.
 */
using Avalonia.Media;

namespace FenneFen;

internal static class ClimbArt
{
    public static Color? ColorFor(char key) => key switch
    {
        'w' => ColorExtensions.Rgb(0.86, 0.9, 0.97),
        _ => OutfitExtensions.ColorFor(key)
    };

    /// <summary>
    /// Spring and any other unlisted kind use the same three colours as Normal.
    /// </summary>
    public static (Color Platform, Color Highlight, Color Depth) Colors(ClimbSession.Kind kind) => kind switch
    {
        ClimbSession.Kind.Normal => (ColorExtensions.Rgb(0.45, 0.78, 0.4), ColorExtensions.Rgb(0.66, 0.9, 0.52), ColorExtensions.Rgb(0.3, 0.55, 0.28)),
        ClimbSession.Kind.Moving => (ColorExtensions.Rgb(0.4, 0.64, 0.94), ColorExtensions.Rgb(0.62, 0.8, 1), ColorExtensions.Rgb(0.25, 0.42, 0.7)),
        ClimbSession.Kind.Breaking => (ColorExtensions.Rgb(0.72, 0.54, 0.36), ColorExtensions.Rgb(0.84, 0.68, 0.48), ColorExtensions.Rgb(0.5, 0.36, 0.24)),
        _ => (ColorExtensions.Rgb(0.45, 0.78, 0.4), ColorExtensions.Rgb(0.66, 0.9, 0.52), ColorExtensions.Rgb(0.3, 0.55, 0.28))
    };

    /// <summary>
    /// Four rows of ten characters each.
    /// </summary>
    public static readonly string[] Cloud =
    [
        "...WWW....",
        ".WWWWWWW..",
        "WWWWWWWWWW",
        ".wwwwwwww."
    ];
}
