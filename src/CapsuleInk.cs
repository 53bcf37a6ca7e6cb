/*
 * Holds the capsule screen's palette as static colours built with ColorExtensions.Hex. Functions
 * pick a shell's light, base and deep shades, its tint and its text colour by tier, plus a
 * machine's body colours. RevealPixels.Shell reads the sealed colours and star cells for a closed
 * capsule and the tier shades for an open one.
 */
using Avalonia.Media;

namespace FenneFen;

/// <summary>The capsule room's colours: stage, night sky, bulbs, coins, capsule shells by tier, and outline ink.</summary>
public static class CapsuleInk
{
    public static readonly Color Stage = ColorExtensions.Hex(0x1D2A3E);
    public static readonly Color StageHigh = ColorExtensions.Hex(0x2A3C56);
    public static readonly Color StageLow = ColorExtensions.Hex(0x131D2B);
    public static readonly Color Glass = ColorExtensions.Hex(0x26384F);
    public static readonly Color Outline = ColorExtensions.Hex(0x0D1520);
    public static readonly Color[] Night = {
        ColorExtensions.Hex(0x15203A), ColorExtensions.Hex(0x1C2B4A), ColorExtensions.Hex(0x24375B), ColorExtensions.Hex(0x2D436B),
    };
    public static readonly Color Skyline = ColorExtensions.Hex(0x0E1628);
    public static readonly Color Silver = ColorExtensions.Hex(0xDCE2EA);
    public static readonly Color[] Bulbs = {
        ColorExtensions.Hex(0xFFE7A8), ColorExtensions.Hex(0x9DC1E6), ColorExtensions.Hex(0x93C29B), ColorExtensions.Hex(0xFFF3D6),
    };
    public static readonly Color GoldInk = ColorExtensions.Hex(0x3A2410);
    public static readonly Color ShellCream = ColorExtensions.Hex(0xFFF3D6);
    public static readonly Color Coin = ColorExtensions.Hex(0xF2B33D);
    public static readonly Color CoinLight = ColorExtensions.Hex(0xFFE08A);
    public static readonly Color CoinDeep = ColorExtensions.Hex(0xB9781A);
    public static readonly Color SealedLight = ColorExtensions.Hex(0xDCE2EA);
    public static readonly Color SealedBase = ColorExtensions.Hex(0x3E5C9A);
    public static readonly Color SealedDeep = ColorExtensions.Hex(0x2A4070);
    /// <summary>
    /// (column, row) cells of the nine by five ShellTop grid; (6, 4) falls on its deep row.
    /// </summary>
    public static readonly (int col, int row)[] SealedStars = { (5, 2), (3, 3), (6, 4) };

    /// <summary>
    /// LimitedMachine.Accessories has its own trio; every other machine gets the teal colours, as
    /// outline, shell and lip.
    /// </summary>
    public static (Color outline, Color shell, Color lip) Body(LimitedMachine machine) => machine == LimitedMachine.Accessories
        ? (ColorExtensions.Hex(0x9DB4DC), ColorExtensions.Hex(0x5A79AD), ColorExtensions.Hex(0x3A5585))
        : (TealLight, Teal, TealDeep);

    /// <summary>
    /// In each tier switch the discard arm covers Legendary and any unlisted value, which therefore
    /// takes the Legendary colours.
    /// </summary>
    public static Color Tint(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => Arcade.Dynamic(0xEDF0F4, 0x272D35),
        CapsuleTier.Rare => Arcade.Dynamic(0xE3F2DC, 0x22331F),
        CapsuleTier.Epic => Arcade.Dynamic(0xEEE4FA, 0x2D2340),
        _ => Arcade.Dynamic(0xFFF1CF, 0x3A2F18),
    };

    public static Color Light(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => ColorExtensions.Hex(0xC3CBD6),
        CapsuleTier.Rare => ColorExtensions.Hex(0xA8D79A),
        CapsuleTier.Epic => ColorExtensions.Hex(0xC6AEEC),
        _ => ColorExtensions.Hex(0xFFD879),
    };

    public static Color Base(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => ColorExtensions.Hex(0x7E8A9B),
        CapsuleTier.Rare => ColorExtensions.Hex(0x4F9F52),
        CapsuleTier.Epic => ColorExtensions.Hex(0x8A5CC6),
        _ => ColorExtensions.Hex(0xE5A127),
    };

    public static Color Deep(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => ColorExtensions.Hex(0x4D5868),
        CapsuleTier.Rare => ColorExtensions.Hex(0x2E6A34),
        CapsuleTier.Epic => ColorExtensions.Hex(0x583592),
        _ => ColorExtensions.Hex(0xA5680F),
    };

    /// <summary>
    /// Each tier passes its Deep and Light values to Arcade.Dynamic, so text matches the shell
    /// shades.
    /// </summary>
    public static Color Text(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => Arcade.Dynamic(0x4D5868, 0xC3CBD6),
        CapsuleTier.Rare => Arcade.Dynamic(0x2E6A34, 0xA8D79A),
        CapsuleTier.Epic => Arcade.Dynamic(0x583592, 0xC6AEEC),
        _ => Arcade.Dynamic(0xA5680F, 0xFFD879),
    };

    // Pixel themes in the coin and teal colours, over the shared neutrals.
    public static PixelTheme GoldTheme => new(Coin, CoinLight, CoinDeep, Arcade.Neutrals);
    /// <summary>
    /// This reads teal fields declared below it. As a property it runs after the static initializer
    /// has set them. A static readonly field here would capture default colours, since field
    /// initializers run in declaration order.
    /// </summary>
    public static PixelTheme TealTheme => new(Teal, TealLight, TealDeep, Arcade.Neutrals);

    public static readonly Color TealLight = ColorExtensions.Hex(0x7CC3CC);
    public static readonly Color Teal = ColorExtensions.Hex(0x3F8E9C);
    public static readonly Color TealDeep = ColorExtensions.Hex(0x26606B);
}
