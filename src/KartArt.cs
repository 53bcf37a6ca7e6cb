/*
 * Holds the character-grid sprites for the kart body, the boost-pad chevrons, the player marker
 * and the trees. It also holds the functions that turn each grid character into a color or null.
 * Every kart uses the same body grid, and Palette picks one of three paint sets by index so that
 * grid comes out in different colors. The chevron and tree grids each have one fixed color
 * function. KartDrawing hands these grids and functions to PixelDrawing.DrawPixels.
 */
#nullable enable
using System;
using System.Linq;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Pixel art for the karts, pads, marker and trees of the kart track.</summary>
internal static class KartArt
{
    public static readonly string[] Body =
    {
        "..KK....KK..",
        "..KK....KK..",
        "CCCCCCCCCCC.",
        "CCLLLLLLCCCW",
        "CCDDDDDDCCCW",
        "CCCCCCCCCCC.",
        "..KK....KK..",
        "..KK....KK..",
    };

    /// <summary>
    /// Each entry gives a base, a highlight and a shadow tone, used for the 'C', 'L' and 'D' cells
    /// of Body.
    /// </summary>
    public static readonly (Color Metal, Color Lit, Color Dark)[] Paints =
    {
        (ColorExtensions.Rgb(0.9, 0.3, 0.3, 1), ColorExtensions.Rgb(1.0, 0.55, 0.5, 1), ColorExtensions.Rgb(0.62, 0.16, 0.2, 1)),
        (ColorExtensions.Rgb(0.3, 0.52, 0.9, 1), ColorExtensions.Rgb(0.55, 0.74, 1.0, 1), ColorExtensions.Rgb(0.18, 0.32, 0.62, 1)),
        (ColorExtensions.Rgb(0.32, 0.74, 0.54, 1), ColorExtensions.Rgb(0.58, 0.9, 0.72, 1), ColorExtensions.Rgb(0.18, 0.48, 0.34, 1)),
    };

    public static Func<char, Color?> Palette(int paint)
    {
        (Color Metal, Color Lit, Color Dark) colors = Paints[paint % Paints.Length];
        // The wheel 'K' and 'W' cells get the same colors for every paint, and any other key,
        // including '.', maps to null.
        return key => key switch
        {
            'C' => colors.Metal,
            'L' => colors.Lit,
            'D' => colors.Dark,
            'K' => ColorExtensions.Rgb(0.15, 0.14, 0.18, 1),
            'W' => ColorExtensions.Rgb(1.0, 0.95, 0.7, 1),
            _ => (Color?)null,
        };
    }

    public static readonly string[] ChevronRight =
    {
        "W...W.....",
        "WW..WW....",
        ".WW..WW...",
        "..WW..WW..",
        ".WW..WW...",
        "WW..WW....",
        "W...W.....",
    };

    /// <summary>
    /// Mirrors each row of ChevronRight character by character, so left-running pads get the same
    /// arrow pointing the other way.
    /// </summary>
    public static readonly string[] ChevronLeft = ChevronRight.Select(row => new string(row.Reverse().ToArray())).ToArray();

    public static readonly string[] Marker =
    {
        "KKKKKKK",
        "KWWWWWK",
        ".KWWWK.",
        "..KWK..",
        "...K...",
    };

    public static Color? ChevronColor(char key) => key == 'W' ? ColorExtensions.Rgb(0.95, 0.98, 1, 1) : null;

    public static readonly string[] Tree =
    {
        "..gGGg..",
        ".gGGGGg.",
        "gGGgGGGg",
        "gGGGGgGg",
        ".gGGGGg.",
        "..gkkg..",
        "...kk...",
    };

    public static Color? TreeColor(char key) => key switch
    {
        'G' => ColorExtensions.Rgb(0.32, 0.62, 0.3, 1),
        'g' => ColorExtensions.Rgb(0.22, 0.48, 0.24, 1),
        'k' => ColorExtensions.Rgb(0.45, 0.3, 0.18, 1),
        _ => (Color?)null,
    };
}
