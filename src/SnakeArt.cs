/*
 * Pixel maps are arrays of equal-width strings, one character per pixel. BushColor, BabyColor and
 * ColorFor turn each character into a colour, or null for keys they don't know. Each call to Baby
 * builds a new array, and Wiggle, Dazed and Lost edit such an array by replacing whole row strings
 * through Set. Bubble, Bush and Flower are single shared arrays. Head heights differ by species:
 * the Bunny head has thirteen rows and the others ten.
 */
using Avalonia;
using Avalonia.Media;
using AxolotlArt;

namespace FenneFen;

/// <summary>
/// What the snake shows of itself.  Kept out of Snake.cs so the game's rules stay on one screen.
/// </summary>
internal static class SnakeArt
{
    /// <summary>The small baby sprite for a species, eight rows of ten pixels.</summary>
    public static string[] Baby(Species species) => species switch
    {
        Species.Cat => [
            ".BB....BB.", ".BGBBBBGB.", ".BBBBBBBB.", ".BBEBBEBB.", ".BcBMMBcB.", ".BBBBBBBB.", "..BBBBBB..", "..B....B..",
        ],
        Species.Dog => [
            "..........", ".GGBBBBGG.", "GGBBBBBBGG", "GBBEBBEBBG", "GBcBMMBcBG", ".BBBBBBBB.", "..BBBBBB..", "..B....B..",
        ],
        Species.Bunny => [
            "..BG..GB..", "..BG..GB..", "..BBBBBB..", ".BBEBBEBB.", ".BcBMMBcB.", ".BBBBBBBB.", "..BBBBBB..", "..B....B..",
        ],
        _ => [
            "G........G", "GG.BBBB.GG", ".GBBBBBBG.", "GBBEBBEBBG", ".BcBMMBcB.", ".BBBBBBBB.", "..BBBBBB..", "..B....B..",
        ],
    };

    /// <summary>The second frame of the baby: ears or gills shift and the feet step.</summary>
    public static void Wiggle(Species species, string[] rows)
    {
        // Edits the array passed in, which should be a copy from Baby, since the rows are
        // overwritten.
        switch (species)
        {
            case Species.Cat:
                rows[0] = ".BB....B..";
                break;
            case Species.Dog:
                rows[1] = "G..BBBB..G";
                rows[4] = ".BcBMMBcB.";
                break;
            case Species.Bunny:
                rows[0] = "..BG......";
                rows[1] = "..BG..GBB.";
                break;
            default:
                rows[0] = ".G......G.";
                break;
        }
        // Row 7 changes for every species, after the species-specific rows.
        rows[7] = "...B..B...";
    }

    /// <summary>
    /// Writes 'E' at row 3, columns 2 and 7, and 'B' at row 4, column 4, of the array it is given.
    /// </summary>
    public static void Dazed(string[] rows)
    {
        Set(rows, 3, 2, 'E');
        Set(rows, 3, 7, 'E');
        Set(rows, 4, 4, 'B');
    }

    public static string[] Lost(Species species)
    {
        var rows = Baby(species);
        // Moves the 'E' keys at columns 3 and 6 from row 3 up to row 2 and fills their old places
        // with 'B'.
        foreach (int column in new[] { 3, 6 })
        {
            Set(rows, 2, column, 'E');
            Set(rows, 3, column, 'B');
        }
        // Replaces the 'M' at row 4, column 4 with body colour.
        Set(rows, 4, 4, 'B');
        return rows;
    }

    /// <summary>
    /// Strings can't be edited in place, so the row is copied to a char array, changed and written
    /// back. A column past the row's end throws.
    /// </summary>
    private static void Set(string[] rows, int row, int column, char key)
    {
        var chars = rows[row].ToCharArray();
        chars[column] = key;
        rows[row] = new string(chars);
    }

    /// <summary>The snake's head for a species, sixteen pixels wide.</summary>
    public static string[] Head(Species species) => species switch
    {
        Species.Cat => [
            "..BB........BB..", "..BGB......BGB..", "..BGBBBBBBBBGB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..",
            "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "...BBBBBBBBBB...", "....BBBBBBBB....",
        ],
        Species.Dog => [
            "................", "..GGBBBBBBBBGG..", ".GGBBBBBBBBBBGG.", ".GGBBBBBBBBBBGG.", ".GGBBBBBBBBBBGG.",
            ".GGBBBBBBBBBBGG.", "..GBBBBBBBBBBG..", "..BBBBBBBBBBBB..", "...BBBBBBBBBB...", "....BBBBBBBB....",
        ],
        Species.Bunny => [
            "....BG....GB....", "....BG....GB....", "....BG....GB....", "....BG....GB....", "...BBBBBBBBBB...",
            "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..",
            "..BBBBBBBBBBBB..", "...BBBBBBBBBB...", "....BBBBBBBB....",
        ],
        _ => [
            "GG............GG", ".GG.BBBBBBBB.GG.", "GGGBBBBBBBBBBGGG", ".GBBBBBBBBBBBBG.", "GGBBBBBBBBBBBBGG",
            "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "..BBBBBBBBBBBB..", "...BBBBBBBBBB...", "....BBBBBBBB....",
        ],
    };

    /// <summary>
    /// Keys for the Bush map, with colour channels given from 0 to 1.
    /// </summary>
    public static Color? BushColor(char key) => key switch
    {
        'G' => ColorExtensions.Rgb(0.3, 0.56, 0.28, 1),
        'g' => ColorExtensions.Rgb(0.18, 0.38, 0.2, 1),
        'k' => ColorExtensions.Rgb(0.45, 0.3, 0.18, 1),
        'R' => ColorExtensions.Rgb(0.86, 0.26, 0.26, 1),
        _ => null,
    };

    /// <summary>
    /// The colours come from AxoPalette.Axo for every species; only the shape from Baby changes.
    /// 'E' and 'M' share the eye colour.
    /// </summary>
    public static Color? BabyColor(char key) => key switch
    {
        'B' => AxoPalette.Axo.Body,
        'G' => AxoPalette.Axo.Gill,
        'E' or 'M' => AxoPalette.Axo.Eye,
        'c' => AxoPalette.Axo.Cheek,
        _ => null,
    };

    /// <summary>
    /// Hands any other key to the outfit palette lookup.
    /// </summary>
    public static Color? ColorFor(char key) => OutfitExtensions.ColorFor(key);

    /// <summary>
    /// Nine rows, seven wide, using only 'W', 'R' and '.'.
    /// </summary>
    internal static readonly string[] Bubble = [
        ".WWWWW.", "WWWRWWW", "WWWRWWW", "WWWRWWW", "WWWWWWW", "WWWRWWW", ".WWWWW.", "..WW...", "..W....",
    ];

    /// <summary>A grown bush: leaves, red berries and two stems, told apart by <c>g</c>, <c>G</c>, <c>R</c> and <c>k</c>.</summary>
    internal static readonly string[] Bush = [
        "...gggg...", "..gGGGGg..", ".gGGRGGGg.", "gGGGGGGGGg", "gGgGGGRGGg", "gGGGGgGGGg", ".gGGGGGGg.", "..gggggg..", "...k..k...",
    ];

    /// <summary>
    /// Uses 'Y' and 'O', which neither BushColor nor BabyColor maps.
    /// </summary>
    internal static readonly string[] Flower = [".Y.", "YOY", ".Y."];
}
