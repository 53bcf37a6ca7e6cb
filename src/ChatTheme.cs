/*
 * Builds the chat colours from a Look. The constructor reads the skin palette once and passes only
 * Paper and Rule through Arcade.Dynamic; these instance colours are fixed when the object is made.
 * The static chrome properties read Arcade.IsDark on every access, so they follow the current
 * light or dark mode.
 */
using Avalonia.Media;
using FenneFen.Shell;

namespace FenneFen;

/// <summary>The chat surface's colours: the look's palette, and chrome colours resolved for light or dark.</summary>
public sealed class ChatTheme
{
    public ChatTheme(Look look)
    {
        var palette = look.Skin.Palette;
        Look = look;
        Accent = palette.Accent;
        OnAccent = palette.OnAccent;
        Tint = palette.Tint;
        Wash = palette.Body;
        Paper = Arcade.Dynamic(palette.Ground.Paper);
        Rule = Arcade.Dynamic(palette.Ground.Rule);
    }

    public Look Look { get; }
    public Color Accent { get; }
    public Color OnAccent { get; }
    public Color Tint { get; }
    public Color Wash { get; }
    public Color Paper { get; }
    public Color Rule { get; }

    // MARK: Chrome, resolved live

    /// <summary>The primary token — black in light, white in dark.</summary>
    public static Color Primary => Arcade.IsDark ? Colors.White : Colors.Black;

    /// <summary>The readable pane text — 85% black in light, 85% white in dark.</summary>
    public static Color Label => Arcade.IsDark ? Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xD9, 0, 0, 0);

    /// <summary>Secondary text — 50% black in light, 55% white in dark.</summary>
    public static Color Secondary => Arcade.IsDark ? Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x80, 0, 0, 0);

    /// <summary>The panel ground.</summary>
    public static Color WindowBackground => Arcade.IsDark ? Color.FromRgb(0x32, 0x32, 0x32) : Color.FromRgb(0xEC, 0xEC, 0xEC);

    /// <summary>A solid brush over a colour.</summary>
    public static IBrush Brush(Color color) => new SolidColorBrush(color, 1);
}
