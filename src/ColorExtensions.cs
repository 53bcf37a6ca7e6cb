/*
 * Converts colours for the palette. Hex unpacks 0xRRGGBB into an opaque colour and ignores any
 * bits above the low 24. Rgb and Opacity take fractions from 0 to 1, and Opacity multiplies the
 * colour's existing alpha rather than replacing it. Channel clamps each fraction, rounds it to
 * System.Half precision, then scales it to a byte: 0.5 gives 128, and an opaque colour at opacity
 * 0.4 gets alpha 102.
 */
using System;
using Avalonia.Media;

namespace FenneFen;

public static class ColorExtensions
{
    public static Color Hex(uint hex) =>
        Color.FromRgb(
            (byte)(hex >> 16 & 0xFF),
            (byte)(hex >> 8 & 0xFF),
            (byte)(hex & 0xFF));

    public static Color Rgb(double red, double green, double blue, double opacity = 1) =>
        Color.FromArgb(Channel(opacity), Channel(red), Channel(green), Channel(blue));

    public static Color Opacity(this Color color, double opacity) =>
        Color.FromArgb(Channel(color.A / 255d * opacity), color.R, color.G, color.B);

    public static double HalfFloat(double value) =>
        (double)(Half)Math.Clamp(value, 0, 1);

    public static byte Channel(double value) =>
        (byte)Math.Round(HalfFloat(value) * 255, MidpointRounding.AwayFromZero);

    public static IBrush Brush(this Color color) => PixelPaint.Brush(color);
}

/// <summary>Color.Rgb, the same as ColorExtensions.Rgb, in the form the Swift code called it.</summary>
public static class ColorStatics
{
    extension(Color)
    {
        public static Color Rgb(double red, double green, double blue, double opacity = 1) =>
            ColorExtensions.Rgb(red, green, blue, opacity);
    }
}

/// <summary>
/// Maps each ArcadeColor role to the Arcade colour as it is at call time. Bad and any unlisted
/// value both fall through to Arcade.Bad.
/// </summary>
public static class ArcadeColorExtensions
{
    public static Color Resolve(this ArcadeColor role) => role switch
    {
        ArcadeColor.Paper => Arcade.Paper,
        ArcadeColor.PaperDeep => Arcade.PaperDeep,
        ArcadeColor.Rule => Arcade.Rule,
        ArcadeColor.Ink => Arcade.Ink,
        ArcadeColor.InkSoft => Arcade.InkSoft,
        ArcadeColor.Outline => Arcade.Outline,
        ArcadeColor.BevelLight => Arcade.BevelLight,
        ArcadeColor.BevelDark => Arcade.BevelDark,
        ArcadeColor.Scrim => Arcade.Scrim,
        ArcadeColor.Accent => Arcade.Accent,
        ArcadeColor.AccentDeep => Arcade.AccentDeep,
        ArcadeColor.AccentLight => Arcade.AccentLight,
        ArcadeColor.OnAccent => Arcade.OnAccent,
        ArcadeColor.Tint => Arcade.Tint,
        ArcadeColor.Gold => Arcade.Gold,
        ArcadeColor.Good => Arcade.Good,
        ArcadeColor.InkFaint => Arcade.Dynamic(0xA8A29A, 0x5E5A55),
        ArcadeColor.InkDark => Arcade.Dynamic(0x1E1B18, 0xFFFFFF),
        ArcadeColor.Invert => Arcade.Dynamic(0xFFFFFF, 0x1A1A1A),
        ArcadeColor.Panel => ColorExtensions.Hex(0xFFFDF8),
        ArcadeColor.White => ColorExtensions.Hex(0xFFFFFF),
        ArcadeColor.Cream => Arcade.Ink,
        ArcadeColor.Red => Arcade.Dynamic(0xD64541, 0xF07A6E),
        ArcadeColor.Tomato => ColorExtensions.Hex(0xE5553B),
        ArcadeColor.Ember => ColorExtensions.Hex(0xE07A3B),
        ArcadeColor.Butter => ColorExtensions.Hex(0xF6D776),
        ArcadeColor.Emerald => ColorExtensions.Hex(0x2E9E6B),
        ArcadeColor.Sky => Arcade.Dynamic(0xCFE8F7, 0x28465C),
        ArcadeColor.LoveInk => ColorExtensions.Hex(0xD94A7A),
        ArcadeColor.Charcoal => ColorExtensions.Hex(0x3A3A3A),
        ArcadeColor.Slate500 => ColorExtensions.Hex(0x64748B),
        ArcadeColor.Slate600 => ColorExtensions.Hex(0x475569),
        ArcadeColor.Slate800 => ColorExtensions.Hex(0x1E293B),
        ArcadeColor.SystemLight => ColorExtensions.Hex(0xF2F2F7),
        ArcadeColor.Bezel => ColorExtensions.Hex(0xC9C3B8),
        _ => Arcade.Bad,
    };
}
