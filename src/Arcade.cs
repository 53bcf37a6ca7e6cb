/*
 * Arcade is the game's colour palette. Neutral colours and Good/Bad pick a light or dark hex value
 * from the application's current theme variant each time they are read. Accent colours come from
 * the palette of the critter look being shown, cached in lastTheme for reads made off the UI
 * thread. Gold alone is fixed. ArcadeTheme tells views when those colours change, and ArcadeFonts
 * holds the font stacks for text set in real type.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace FenneFen;

public static class Arcade
{
    // The screen is a 2pt grid of drawn squares, rather than continuous coordinates.
    public const double Px = 2;

    /// <summary>
    /// Holds the palette until the first UI-thread read of Theme, and is updated only by such
    /// reads.
    /// </summary>
    private static AxoPalette lastTheme = AxoPalette.Axo;

    /// <summary>
    /// Holds the theme variant last read successfully, for reads that cannot reach it.
    /// </summary>
    private static bool lastDark;

    public static readonly Color Gold = ColorExtensions.Hex(0xE9B23A);

    /// <summary>
    /// Each of these getters builds the whole Neutrals record and keeps one field.
    /// </summary>
    public static Color Paper => Neutrals.Paper;
    public static Color PaperDeep => Neutrals.PaperDeep;
    public static Color Rule => Neutrals.Rule;
    public static Color Ink => Neutrals.Ink;
    public static Color InkSoft => Neutrals.InkSoft;
    public static Color Outline => Neutrals.Outline;
    public static Color BevelLight => Neutrals.BevelLight;
    public static Color BevelDark => Neutrals.BevelDark;
    public static Color Scrim => Neutrals.Scrim;

    public static Color PaperColor => Dynamic(Theme.Ground.Paper);

    /// <summary>
    /// Picks the dark hex when IsDark is true, otherwise the light one.
    /// </summary>
    public static Color Dynamic(CritterGround.Pair pair) =>
        Dynamic(pair.Light, pair.Dark);

    public static Color Dynamic(uint light, uint dark) => ColorExtensions.Hex(IsDark ? dark : light);

    public readonly record struct NeutralColors(
        Color Paper,
        Color PaperDeep,
        Color Rule,
        Color Ink,
        Color InkSoft,
        Color Outline,
        Color BevelLight,
        Color BevelDark,
        Color Scrim);

    /// <summary>
    /// Reports light mode when there is no running application, and the last variant read when
    /// reading the variant throws InvalidOperationException.
    /// </summary>
    public static bool IsDark
    {
        get
        {
            Application? application = Application.Current;
            if (application is null) return false;
            try { return lastDark = application.ActualThemeVariant == ThemeVariant.Dark; }
            catch (InvalidOperationException) { return lastDark; }
        }
    }

    public static NeutralColors Neutrals
    {
        get
        {
            CritterGround ground = Theme.Ground;
            return new NeutralColors(
                Dynamic(ground.Paper), Dynamic(ground.PaperDeep), Dynamic(ground.Rule),
                Dynamic(ground.Ink), Dynamic(ground.InkSoft), Dynamic(ground.Outline),
                Dynamic(ground.BevelLight), Dynamic(ground.BevelDark),
                Dynamic(ground.Scrim));
        }
    }

    // Progress persists on the UI thread, so the worker's pixel painting
    // resolves against the look last shown there instead of racing a switch.
    public static AxoPalette Theme =>
        Dispatcher.UIThread.CheckAccess()
            ? lastTheme = GameProgress.Shared.ShownLook.Skin.Palette
            : lastTheme;

    public static Color Accent => Theme.Accent;
    public static Color AccentDeep => Theme.AccentDeep;
    public static Color AccentLight => Theme.AccentLight;
    public static Color OnAccent => Theme.OnAccent;
    public static Color Tint => Theme.Tint;
    public static Color Good => Dynamic(0x4E8A3E, 0x7DBE68);
    public static Color Bad => Dynamic(0xC8463C, 0xF07A6E);
}

/// <summary>
/// Tells the drawn views that the arcade's colours changed (a new critter look or light and dark
/// mode), so each rebuilds or repaints from the palette as it now is.
/// </summary>
public static class ArcadeTheme
{
    public static event Action? Changed;

    public static void Refresh() => Changed?.Invoke();
}

/// <summary>Font stacks for text set in real type beside the pixel font; the first installed wins.</summary>
public static class ArcadeFonts
{
    public static FontFamily Body => new("Inter, Segoe UI, Helvetica Neue, Cantarell, DejaVu Sans, sans-serif");
    public static FontFamily ArcadeBody => new("Inter, Segoe UI Semibold, Helvetica Neue, DejaVu Sans, sans-serif");
    public static FontFamily Mono => new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    public static FontFamily Speech => new("Segoe UI Black, Arial Rounded MT Bold, Helvetica Neue, DejaVu Sans, sans-serif");
}
