/*
 * Paints the buddy into an Avalonia control sized to the sprite grid at the current cell size.
 * Pose, Cell, Look and Phase are the state it draws from, and each setter repaints only when its
 * value changes. Render hands that state to the static Draw, which paints either the deluxe art or
 * the plain grid and then the accessories on top. PixelPaint supplies one shared brush per colour
 * for those per-pixel fills.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FenneFen;

/// <summary>
/// Draws the buddy with its look: the plain grid or the skin's deluxe art, then any
/// accessories on top.
/// </summary>
public sealed partial class BuddySpriteView : Control
{
    private BuddyPose pose;
    private double cell;
    private Look look = Look.Plain;
    private int phase;

    public BuddySpriteView(BuddyPose pose, double cell, Look? look = null, int phase = 0)
    {
        this.pose = pose;
        this.cell = cell;
        this.look = look ?? Look.Plain;
        this.phase = phase;
        // Clicks pass through the sprite.
        IsHitTestVisible = false;
        // Aliased edges keep each cell's rectangle crisp, without blending at its borders.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        // The control is always sized to the full grid, so at cell 4 it is 72 by 56.
        Width = BuddySprite.Columns * cell;
        Height = BuddySprite.Rows * cell;
    }

    /// <summary>
    /// When CellPose is unchanged, the setter still stores the new pose without repainting, so
    /// later reads and the next Render see it.
    /// </summary>
    public BuddyPose Pose
    {
        get => pose;
        set
        {
            // Only repaint when something actually drawn is different.
            if (pose.CellPose == value.CellPose) { pose = value; return; }
            pose = value;
            InvalidateVisual();
        }
    }

    public double Cell
    {
        get => cell;
        set
        {
            if (cell == value) return;
            cell = value;
            // A new cell size changes the control's size as well as its drawing.
            Width = BuddySprite.Columns * cell;
            Height = BuddySprite.Rows * cell;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Recolour the skin (and outfits) without rebuilding the view itself.
    /// </summary>
    public Look Look
    {
        get => look;
        set
        {
            if (look == value) return;
            look = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The animation phase handed to the deluxe renderer.
    /// </summary>
    public int Phase
    {
        get => phase;
        set
        {
            if (phase == value) return;
            phase = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Render draws the view's current state; Draw is static so the same painting can run from
    /// other code with its own state.
    /// </summary>
    public override void Render(DrawingContext context) => Draw(context, pose, cell, look, phase);

    /// <summary>
    /// Draws the body, then the look's accessories over it.
    /// </summary>
    public static void Draw(DrawingContext context, BuddyPose pose, double cell, Look look, int phase = 0)
    {
        var palette = look.Skin.Palette;
        // A skin with deluxe art hands the computed grid cells to DeluxeCanvas along with the
        // animation phase; any other skin takes the plain path.
        if (palette.Deluxe is { } deluxe)
            DeluxeCanvas.Draw(context, deluxe, BuddySprite.Cells(pose, look.Skin.Species), palette, cell, phase);
        else
            DrawPlain(context, pose, cell, look);

        // The accessory pass is skipped outright when the look has no outfits and no gear.
        if (look.Outfits.Count > 0 || look.WornGear.Count > 0)
            DrawAccessories(context, pose, cell, look);
    }

    /// <summary>
    /// The grid in the look's colours, one cell-sized square apiece; speckled skins paint their
    /// speckle spots over the body colour.
    /// </summary>
    private static void DrawPlain(DrawingContext context, BuddyPose pose, double cell, Look look)
    {
        var speckle = look.Skin.Speckle;
        foreach (var item in BuddySprite.Cells(pose, look.Skin.Species))
        {
            var color = speckle is { } spot && item.Color == CellColor.Body && BuddySprite.IsSpeckle(item.X, item.Y)
                ? spot : look.ColorFor(item.Color);
            PixelPaint.FillRect(context, new(item.X * cell, item.Y * cell, cell, cell), color);
        }
    }

    private static void DrawAccessories(DrawingContext context, BuddyPose pose, double cell, Look look)
    {
        foreach (var accessory in BuddySprite.AccessoryCells(pose, look))
        {
            // Cells off the grid's sides or below it are skipped. Cells up to 7 rows above it are
            // kept and drawn above the control's top edge.
            if (accessory.X < 0 || accessory.X >= BuddySprite.Columns ||
                accessory.Y < -BuddySprite.AccessoryHeadroom || accessory.Y >= BuddySprite.Rows) continue;
            // Grid coordinates scale directly to pixels: a cell at row −2 with cell size 4 is
            // drawn at y = −8.
            var x = accessory.X * cell;
            var y = accessory.Y * cell;
            PixelPaint.FillRect(context, new(x, y, cell, cell), accessory.Color);
        }
    }
}

/// <summary>
/// Per-pixel fills as one Rect apiece. The brushes are shared and kept between fills, so
/// each colour allocates its brush only once.
/// </summary>
public static class PixelPaint
{
    /// <summary>
    /// Keyed on the colour's packed 32-bit value, so equal colours share one brush.
    /// </summary>
    private static readonly Dictionary<uint, IImmutableSolidColorBrush> Brushes = new();

    /// <summary>
    /// The shared brush for a colour: the same instance every time that colour is asked for.
    /// </summary>
    public static IBrush Brush(Color color)
    {
        uint key = color.ToUInt32();
        // The cache is static and shared, so reads and inserts are done under a lock on it.
        lock (Brushes)
        {
            if (!Brushes.TryGetValue(key, out var brush))
            {
                brush = new ImmutableSolidColorBrush(color);
                Brushes[key] = brush;
            }
            return brush;
        }
    }

    public static void FillRect(this DrawingContext context, Rect rect, Color color)
    {
        // Fully transparent colours draw nothing and never create a brush.
        if (color.A == 0) return;
        context.FillRectangle(Brush(color), rect);
    }

    /// <summary>
    /// Every Rect with the one color, one brush lookup for all of them rather than one per
    /// rectangle.
    /// </summary>
    public static void FillRects(this DrawingContext context, IEnumerable<Rect> rects, Color color)
    {
        if (color.A == 0) return;
        // The brush is looked up once for the whole batch of rectangles.
        var brush = Brush(color);
        foreach (var rect in rects)
            context.FillRectangle(brush, rect);
    }
}
