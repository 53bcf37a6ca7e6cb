/*
 * Draws a critter's face as pixel art. The constructor sizes the control from the motif the
 * species has in the given palette. Render and the static Draw walk that motif's cells and fill
 * one square, `cell` units on a side, per cell in the palette's colour. Draw takes an origin so
 * the same face can be painted at any offset in another drawing context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>A critter's face icon, drawn cell by cell as pixel art.</summary>
public sealed class CritterMotifView : Control
{
    private readonly Species species;
    private readonly AxoPalette palette;
    private readonly double cell;

    /// <summary>A face at <paramref name="cell"/> device pixels per pixel cell.</summary>
    public CritterMotifView(Species species, AxoPalette palette, double cell = 2)
    {
        this.species = species;
        this.palette = palette;
        this.cell = cell;
        // Pointer input passes through the icon to whatever lies beneath it.
        IsHitTestVisible = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased); // pixel art stays pixel art

        // The control's size is the motif's cell size scaled by `cell`: a motif 12 cells wide and
        // 10 high at cell 2 is 24 by 20.
        var (w, h) = SpeciesExtensions.MotifSizeFor(species.MotifRowsIn(palette));
        Width = w * cell;
        Height = h * cell;
    }

    /// <summary>The face top-left-aligned.</summary>
    public override void Render(DrawingContext context) => Draw(context, species, palette, cell);

    /// <summary>The face, top-left-aligned at an origin.</summary>
    public static void Draw(DrawingContext context, Species species, AxoPalette palette, double cell,
                            double originX = 0, double originY = 0)
    {
        foreach (var pixel in SpeciesExtensions.MotifCells(species.MotifRowsIn(palette)))
            PixelPaint.FillRect(context, new Rect(originX + pixel.X * cell, originY + pixel.Y * cell, cell, cell),
                palette.ColorFor(pixel.Color));
    }
}
