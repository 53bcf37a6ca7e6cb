/*
 * Shared helpers that build text blocks in the body font and format counts, so every shell
 * window's text looks alike.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

// Text the shell's windows show, assembled the same way everywhere.
public static class ShellText
{
    // A label line in the body face.
    public static TextBlock Make(string text, double size, Color color, FontWeight weight = FontWeight.Normal,
        bool wrap = true, Avalonia.Media.TextAlignment alignment = Avalonia.Media.TextAlignment.Left)
        => new()
        {
            Text = text,
            FontFamily = ArcadeFonts.Body,
            FontSize = size,
            FontWeight = weight,
            Foreground = new Avalonia.Media.SolidColorBrush(color),
            TextWrapping = wrap ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
            TextAlignment = alignment
        };

    /// <summary>
    /// Groups digits with commas and no decimals in invariant culture, so 1234567 becomes
    /// "1,234,567" in any locale.
    /// </summary>
    public static string Count(int value)
        => value.ToString("N0", CultureInfo.InvariantCulture);
}
