/*
 * Draws three small, non-hit-testable pixel marks, each from rows of characters passed to
 * PixelDrawing.DrawPixels. There, each character maps to a colour or to null for an empty pixel.
 * PremiumMark and PerkTick size themselves to their grid times the pixel scale. MoodTick paints a
 * panel first and insets its tick within it.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Persistent pixel elements in the Hub: a premium mark, a perk's tick and
/// the mood corner.
/// </summary>
public sealed class PremiumMark : PixelControl
{
    private static readonly string[] Rows = [".#.", "###", ".#."];

    /// <summary>
    /// The size follows the pixel scale: 3 by 3 pixels at the default 1.5 gives 4.5 by 4.5.
    /// </summary>
    public PremiumMark(double px = 1.5)
    {
        Px = px;
        Width = 3 * px;
        Height = 3 * px;
        IsHitTestVisible = false;
    }

    public double Px { get; }

    public override void Render(DrawingContext context) =>
        PixelDrawing.DrawPixels(context, Rows, new Point(0, 0), Px, key =>
            key == '#' ? Arcade.Gold : null);
}

public sealed class PerkTick : PixelControl
{
    private static readonly string[] Rows = [".....X", "....XX", "X..XX.", "XXXX..", ".XX..."];

    public PerkTick()
    {
        // Six columns by five rows at 2 units per pixel gives 12 by 10.
        Width = 12;
        Height = 10;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context) =>
        PixelDrawing.DrawPixels(context, Rows, new Point(0, 0), 2, key =>
            key == 'X' ? Arcade.Tint : null);
}

public sealed class MoodTick : PixelControl
{
    private static readonly string[] Rows = ["......X", ".....XX", "X...XX.", "XX.XX..", ".XXX...", "..X...."];

    public MoodTick()
    {
        Width = 20;
        Height = 20;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        // The panel fills the whole 20 by 20 box first so the tick draws over it. The 7 by 6 tick
        // at scale 2 covers 14 by 12 starting at (3, 4).
        PixelPanel.Draw(context, Bounds.Size, ArcadeColor.Accent, ArcadeColor.AccentDeep);
        PixelDrawing.DrawPixels(context, Rows, new Point(3, 4), 2, key =>
            key == 'X' ? Arcade.OnAccent : null);
    }
}
