/*
 * The fishing pond's pixel sprites and colours: a cloud, a lily pad, the bobber and the dock's
 * planks. ColorFor adds the pond's own keys and hands the rest to the outfit palette.
 */
using Avalonia.Media;

namespace FenneFen;

internal static class Shapes
{
    public static readonly Color Plank = ColorExtensions.Rgb(0.62, 0.44, 0.27);
    public static readonly Color PlankLight = ColorExtensions.Rgb(0.76, 0.57, 0.37);
    public static readonly Color PlankDark = ColorExtensions.Rgb(0.42, 0.28, 0.16);

    /// <summary>'w' is the cloud's shaded underside, 'p' and 'P' the pad's greens, 'r' the bobber's red.</summary>
    public static Color? ColorFor(char key) => key switch
    {
        'w' => ColorExtensions.Rgb(0.86, 0.90, 0.97),
        'p' => ColorExtensions.Rgb(0.30, 0.58, 0.32),
        'P' => ColorExtensions.Rgb(0.42, 0.72, 0.40),
        'r' => ColorExtensions.Rgb(0.86, 0.22, 0.20),
        _ => OutfitExtensions.ColorFor(key),
    };

    public static readonly string[] Cloud =
    [
        "...WWW....",
        ".WWWWWWW..",
        "WWWWWWWWWW",
        ".wwwwwwww.",
    ];

    public static readonly string[] Lily =
    [
        "..PPPP..",
        ".PPPPPPP",
        "PPPPp...",
        "PPPPPPPP",
        ".pPPPPp.",
        "..pppp..",
    ];

    /// <summary>Red cap over a white float; the first two rows alone show it pulled under.</summary>
    public static readonly string[] Bobber =
    [
        ".rr.",
        "rrrr",
        "WWWW",
        ".WW.",
    ];
}
