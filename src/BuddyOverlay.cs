/*
 * Computes the buddy panel's geometry and draws the floating marks its effect views share.
 * BuddyLayout derives the sprite's size and placement from a cell size, but the panel size comes
 * only from the stage cell, so a smaller buddy sits in a panel of the same size with wider
 * margins. BuddyMarks places icons and outlined words through one matrix that centres, scales,
 * rotates and then moves them. Fit sizes an effect control to the panel so that its coordinates
 * match the layout's Point.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// How the buddy's panel is laid out: the sprite's size and where it sits, and the rects the panel
/// hit-tests and clamps against. Kept in one place so numbers that have to agree with each other
/// can't drift apart.
/// </summary>
public readonly record struct BuddyLayout(double Cell)
{
    /// <summary>
    /// Takes only the size's Cell, so a layout built from a size equals one built from that size's
    /// cell.
    /// </summary>
    public BuddyLayout(BuddySize size) : this(size.Cell) { }

    /// <summary>The cell the panel is sized at, whatever the buddy's own size.</summary>
    public static double StageCell => BuddySize.Large.Cell;

    /// <summary>The glyph itself.</summary>
    public Size SpriteSize => new(18 * Cell, 14 * Cell);

    /// <summary>
    /// The body view. It is bigger than the sprite, so the buddy has room to move in, and it is
    /// sized at the stage cell, so it stays the same whatever the buddy's size.
    /// </summary>
    public Size PanelSize
    {
        get
        {
            double stage = StageCell;
            // The width is the sprite plus two side margins, and the height is a top margin, the
            // sprite and the floor margin (the same value as BottomPad). For a stage cell of 4,
            // the width is 72 + 56 × 2 = 184 and the height is 84 + 56 + 44 = 184. The Max floors
            // keep the margins at least 56, 84 and 44 at small cells.
            return new Size(18 * stage + Math.Max(56, stage * 10) * 2,
                Math.Max(84, stage * 13) + 14 * stage + Math.Max(44, stage * 8));
        }
    }

    /// <summary>
    /// Half of the width the sprite leaves free. The panel uses the stage cell and the sprite uses
    /// Cell, so a smaller buddy gets more side padding and stays centred.
    /// </summary>
    public double SidePad => (PanelSize.Width - SpriteSize.Width) / 2;

    /// <summary>The floor, measured from the panel's bottom edge.</summary>
    public double BottomPad => Math.Max(44, StageCell * 8);

    /// <summary>The free space above the sprite.</summary>
    public double TopSpace => PanelSize.Height - BottomPad - SpriteSize.Height;

    /// <summary>Where the glyph's centre sits in the panel.</summary>
    public Point SpriteCenter => new(SidePad + SpriteSize.Width / 2, TopSpace + SpriteSize.Height / 2);

    /// <summary>
    /// Converts sprite cell coordinates to panel coordinates, with y counted down from the top.
    /// Cell (0, 0) is the sprite's top-left corner. Negative or out-of-range values land in the
    /// margins, which the effect views use for marks above the head.
    /// </summary>
    public Point Point(double cellX, double cellY) => new(SidePad + cellX * Cell, TopSpace + cellY * Cell);

    /// <summary>The click target.</summary>
    public Rect HitRect => new(SidePad + Cell, BottomPad, Cell * 16, Cell * 13);

    /// <summary>The head, inside the click target.</summary>
    public Rect HeadRect => new(SidePad + Cell * 2, BottomPad + Cell * 6, Cell * 14, Cell * 7);

    /// <summary>Where the buddy may go.</summary>
    public Rect ClampRect => new(SidePad + Cell, BottomPad - 2, Cell * 16, 2 + Cell * 13);

    /// <summary>
    /// Spans the same height as ClampRect but covers the sprite's full width, without the one-cell
    /// inset on each side.
    /// </summary>
    public Rect WholeRect => new(SidePad, BottomPad - 2, SpriteSize.Width, 2 + Cell * 13);

    /// <summary>A rect's y, measured off the bottom instead.</summary>
    public Rect Down(Rect rect) => new(rect.X, PanelSize.Height - rect.Bottom, rect.Width, rect.Height);

    /// <summary>
    /// The rects with y counted from the panel's bottom edge instead of its top.
    /// </summary>
    public Rect HitRectDown => Down(HitRect);
    /// <summary>
    /// Each Down rect keeps its X, width and height and mirrors y across the panel height. A rect
    /// spanning y 10 to 30 in a 184-tall panel starts at 184 − 30 = 154.
    /// </summary>
    public Rect HeadRectDown => Down(HeadRect);
    public Rect ClampRectDown => Down(ClampRect);
    public Rect WholeRectDown => Down(WholeRect);
}

/// <summary>
/// Marks the head floats around: a pixel icon, or heavy lettering with a white outline.
///
/// All of them go through one transform—centred on their own size, then scaled, rotated and
/// moved to the spot—so a mark scales and turns about its own centre.
/// </summary>
internal static class BuddyMarks
{
    /// <summary>
    /// Built on each access rather than cached. Word uses Heavy by default and Black when its black
    /// flag is set.
    /// </summary>
    private static Typeface Heavy => new(ArcadeFonts.Speech, weight: FontWeight.Heavy);
    private static Typeface Black => new(ArcadeFonts.Speech, weight: FontWeight.Black);

    public static readonly Color Red = ColorExtensions.Rgb(0.86, 0.20, 0.20, 1);

    /// <summary>
    /// Pushed only around the icon's squares, so they stay hard-edged under scaling and rotation.
    /// The glow beneath them is drawn with whatever edge mode was already in effect.
    /// </summary>
    private static readonly RenderOptions Aliased = new() { EdgeMode = EdgeMode.Aliased };

    public static Matrix Placement(double width, double height, Point center,
        double scaleX, double scaleY, double rotation)
    {
        // Avalonia matrices apply left to right here. A point is first shifted by half the size,
        // which puts the mark's centre at the origin. It is then scaled and rotated about that
        // centre, with rotation in degrees, and finally moved to center. A 20×10 mark at (100, 50)
        // with no scale or turn maps its corner (0, 0) to (90, 45). Identity scale and zero
        // rotation are simply skipped.
        Matrix matrix = Matrix.CreateTranslation(-width / 2, -height / 2);
        if (scaleX != 1 || scaleY != 1)
        {
            matrix *= Matrix.CreateScale(scaleX, scaleY);
        }
        if (rotation != 0)
        {
            matrix *= Matrix.CreateRotation(rotation * Math.PI / 180);
        }
        return matrix * Matrix.CreateTranslation(center.X, center.Y);
    }

    public static void Icon(DrawingContext context, PixelIcon icon, double pixel, Point center,
        double scale = 1, double opacity = 1, double rotation = 0, double? scaleX = null,
        Color? glow = null, double glowRadius = 0)
    {
        // An invisible mark, one collapsed to zero on either axis, or one with no pixel size is
        // not drawn. scaleX falls back to scale, and a negative scaleX mirrors the icon.
        if (opacity <= 0 || (scaleX ?? scale) == 0 || scale == 0 || pixel <= 0)
        {
            return;
        }

        // The icon's unscaled size, which Placement centres on.
        double width = icon.Width * pixel;
        double height = icon.Height * pixel;
        using DrawingContext.PushedState? fade = opacity < 1 ? context.PushOpacity(opacity) : null;
        using DrawingContext.PushedState route = context.PushTransform(Placement(width, height, center,
            scaleX ?? scale, scale, rotation));

        // The glow: one filled silhouette, every cell grown by the radius, drawn under the art.
        if (glow is { } color && glowRadius > 0)
        {
            // All the grown squares go into one NonZero geometry, so overlaps fill as a single
            // union. Drawing them separately would darken the overlaps of a translucent glow.
            var group = new GeometryGroup { FillRule = FillRule.NonZero };
            string[] rows = icon.Rows;
            for (int row = 0; row < rows.Length; row++)
            {
                for (int col = 0; col < rows[row].Length; col++)
                {
                    // Every character except '.' gets glow, including ones ColorFor leaves
                    // unpainted.
                    if (rows[row][col] != '.')
                    {
                        group.Children.Add(new RectangleGeometry(
                            new Rect(col * pixel, row * pixel, pixel, pixel).Inflate(glowRadius)));
                    }
                }
            }
            context.DrawGeometry(PixelPaint.Brush(color), null, group);
        }

        using DrawingContext.PushedState aliased = context.PushRenderOptions(Aliased);
        // Drawn at the origin because the pushed transform already places it. The using
        // declarations pop aliasing, transform and opacity in reverse order on return.
        PixelIconView.Draw(context, icon, pixel);
    }

    public static void Word(DrawingContext context, string text, double size, bool black, Color color,
        Point center, double scale = 1, double opacity = 1, double rotation = 0)
    {
        // Empty text, zero opacity, zero scale or a non-positive font size draws nothing.
        if (text.Length == 0 || opacity <= 0 || scale == 0 || size <= 0)
        {
            return;
        }

        // The measured width and height feed Placement, so the word turns about its own centre.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, black ? Black : Heavy, size, PixelPaint.Brush(color));

        using DrawingContext.PushedState? fade = opacity < 1 ? context.PushOpacity(opacity) : null;
        using DrawingContext.PushedState route = context.PushTransform(Placement(formatted.Width, formatted.Height,
            center, scale, scale, rotation));

        // The glyph geometry through a white pen, drawn under the fill: an outline all the way round.
        Glow(context, formatted, new Point(0, 0), Colors.White.Opacity(0.95), 1.5);
        // The outline pen straddles each glyph edge. The fill drawn over it hides the inner half,
        // leaving a white border of 1.5 outside the letters.
        context.DrawText(formatted, new Point(0, 0));
    }

    /// <summary>
    /// Outline a bit of FormattedText by stroking its own geometry.
    /// </summary>
    public static void Glow(DrawingContext context, FormattedText formatted, Point origin,
        Color color, double radius)
    {
        Geometry? geometry = formatted.BuildGeometry(origin);
        if (geometry is null)
        {
            return;
        }
        // The width is twice the radius because a stroke is centred on the path, so only the
        // radius shows outside it. Round joins stop sharp corners from spiking, and 10 is the
        // miter limit.
        var pen = new Avalonia.Media.Immutable.ImmutablePen(
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color), radius * 2,
            null, PenLineCap.Flat, PenLineJoin.Round, 10);
        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Size an effect view to the buddy's panel, so its drawing lines up with the sprite's.
    /// </summary>
    public static void Fit(Control control, BuddyLayout layout)
    {
        // Every effect view must match the panel exactly, since their points come from the same
        // layout. The size ignores the buddy's own Cell because PanelSize uses the stage cell.
        Size panel = layout.PanelSize;
        control.Width = panel.Width;
        control.Height = panel.Height;
    }
}
