/*
 * Pixel-art rows for the Whack arena's sprites, one character per pixel, plus a colour lookup that
 * gives the mound's 'O' its own brown and passes every other key on to the outfit palette.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace FenneFen;

/// <summary>
/// The Whack arena's pixel-art set: the 10x12 hammer (head, red face,
/// lit edge, handle), the 7x10 bomb, the spark and the mound lip, where
/// 'O' is the mound's dirt brown.
/// </summary>
internal static class WhackArt
{
    public static readonly string[] Hammer = [
        ".KKKKKKKK.",
        "KWRRRRRRRK",
        "KRRRRRRRrK",
        "KRRRRRRRrK",
        "KrrrrrrrrK",
        ".KKKooKKK.",
        "....ok....",
        "....ok....",
        "....ok....",
        "....ok....",
        "....ok....",
        "....kk....",
    ];
    public static readonly string[] Bomb = [
        ".....Y.",
        "....YO.",
        "...K...",
        "..KKK..",
        ".KKKKK.",
        "KKWKKKK",
        "KWKKKKK",
        "KKKKKKK",
        ".KKKKK.",
        "..KKK..",
    ];
    public static readonly string[] Spark = [
        ".Y.",
        "YWY",
        ".Y.",
    ];
    /// <summary>
    /// Sixteen columns wide, so at the board's 1.2 cells per pixel it spans 19.2 cells, which is
    /// why the board offsets it by 9.6 cells to centre it on a hole.
    /// </summary>
    public static readonly string[] Mound = [
        "....oooooooo....",
        "..ooOooooOoooo..",
        ".oooookooooOooo.",
        "oooOoooooookoooo",
    ];

    public static Color? ColorFor(char key) => key == 'O'
        ? ColorExtensions.Rgb(0.68, 0.46, 0.26)
        : OutfitExtensions.ColorFor(key);
}
