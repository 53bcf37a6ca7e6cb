/*
 * Holds the shapes of the small emote icons as rows of key characters, with Width and Height taken
 * from those rows. ColorFor turns each key into a colour, and `.` or an unknown key gives no
 * colour at all. A caller reads an icon's rows and fills one pixel per key that has a colour. An
 * icon value with no shape of its own gets the tear-coloured one.
 */
using System.Linq;
using Avalonia.Media;
using static FenneFen.ColorExtensions;

namespace FenneFen;

/// <summary>
/// The small pixel icons' shapes, one string per row and one key per cell.
///
/// Keys:
///   R red / r dark red / P pink / p dark pink / W white / Y gold / O orange
///   G pale grey / g grey / K ink / T tear / t sweat blue
/// `.` is clear.
/// </summary>
public static class PixelIconExtensions
{
    extension(PixelIcon icon)
    {
        // Each access builds a new array, and Width and Height each go through Rows again.
        public string[] Rows =>
            icon switch
            {
                PixelIcon.Heart => new[]
                {
                    ".RR.RR.",
                    "RWRRRRR",
                    "RRRRRRR",
                    ".RRRRr.",
                    "..RRr..",
                    "...r...",
                },
                PixelIcon.SmallHeart => new[]
                {
                    ".P.P.",
                    "PWPPP",
                    "PPPPp",
                    ".PPp.",
                    "..p..",
                },
                PixelIcon.Star => new[]
                {
                    "...Y...",
                    "..YWY..",
                    "YYYYYYY",
                    ".YYYYO.",
                    "..YYO..",
                    ".YO.YO.",
                    ".O...O.",
                },
                PixelIcon.Burst => new[]
                {
                    "R...O...R",
                    ".R..O..R.",
                    "..OOYOO..",
                    ".OYYWYYO.",
                    "OOYWWWYOO",
                    ".OYYWYYO.",
                    "..OOYOO..",
                    ".R..O..R.",
                    "R...O...R",
                },
                PixelIcon.Puff => new[]
                {
                    "..GG....",
                    ".GGGGGG.",
                    "GGGGGGGG",
                    "GGGGGGGg",
                    ".gggggg.",
                },
                PixelIcon.Anger => new[]
                {
                    ".R...R.",
                    "RR...RR",
                    "..R.R..",
                    ".......",
                    "..R.R..",
                    "RR...RR",
                    ".R...R.",
                },
                PixelIcon.Note => new[]
                {
                    "..KKKKK",
                    "..KKKKK",
                    "..K...K",
                    "..K...K",
                    "KKK.KKK",
                    "KKK.KKK",
                },
                PixelIcon.Sparkle => new[]
                {
                    "..Y..",
                    "..Y..",
                    "YYWYY",
                    "..Y..",
                    "..Y..",
                },
                _ => new[]
                {
                    ".T.",
                    "TTT",
                    "TWt",
                    ".t.",
                },
            };

        // The first row's length is the width, so each row in a shape is expected to be that long;
        // an empty row list gives 0.
        public int Width => icon.Rows.FirstOrDefault()?.Length ?? 0;

        public int Height => icon.Rows.Length;
    }

    /// <summary>What a key means, or null for `.` and unknown keys.</summary>
    public static Color? ColorFor(this char key) => key switch
    {
        'R' => Rgb(0.90, 0.27, 0.30),
        'r' => Rgb(0.70, 0.16, 0.22),
        'P' => Rgb(1.00, 0.55, 0.68),
        'p' => Rgb(0.86, 0.38, 0.52),
        'W' => Colors.White,
        'Y' => Rgb(1.00, 0.84, 0.25),
        'O' => Rgb(0.96, 0.56, 0.16),
        'G' => Rgb(0.93, 0.93, 0.95),
        'g' => Rgb(0.74, 0.75, 0.79),
        'K' => BuddyPalette.Ink,
        'T' => BuddyPalette.Tear,
        't' => Rgb(0.27, 0.52, 0.86),
        _ => null,
    };
}
