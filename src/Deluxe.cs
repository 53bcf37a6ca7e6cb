/*
 * Draws the pet's pixel art by asking a DeluxeArt for three cell layers and compositing them, in
 * the order Under, Body, Over, into one CellRaster. Within each layer, repeated cells collapse to
 * the last one written, and the rest are blended one colour group at a time. CellRaster keeps one
 * premultiplied BGRA value per cell and blends each fill source-over onto what is already there.
 * It then copies the cells' bounding box into a bitmap and draws it scaled by the cell size.
 * SoftColor keeps opacity as a double, so fades multiply without byte rounding until a colour is
 * resolved or blended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace FenneFen;

public readonly record struct DeluxeCell(int X, int Y, SoftColor Color);

// An RGB colour with its opacity kept as a fraction, so fades stay exact until drawn.
public readonly record struct SoftColor(Color Rgb, double Alpha)
{
    /// <summary>
    /// Opacity comes from the colour's alpha byte, so an opaque colour converts to Alpha 1 and an
    /// alpha of 51 converts to 0.2.
    /// </summary>
    public static implicit operator SoftColor(Color color) => new(color, color.A / 255d);

    /// <summary>
    /// Fades compose by multiplication: fading Alpha 0.8 by 0.5 gives 0.4, and fading that by 0.5
    /// again gives 0.2.
    /// </summary>
    public SoftColor Fade(double opacity) => new(Rgb, Alpha * opacity);

    public Color Resolved => Color.FromArgb(ColorExtensions.Channel(Alpha), Rgb.R, Rgb.G, Rgb.B);
}

public static class SoftColorExtensions
{
    /// <summary>
    /// Starts from the colour's own alpha, so a colour with alpha 204 faded by 0.5 gives Alpha 0.4.
    /// </summary>
    public static SoftColor Fade(this Color color, double opacity)
        => new(color, color.A / 255d * opacity);
}

/// <summary>
/// DeluxeCanvas.Draw composites these lists in the order Under, Body, Over, so a later list covers
/// earlier ones where cells overlap.
/// </summary>
public sealed class DeluxeLayers
{
    public List<DeluxeCell> Under { get; set; } = new();
    public List<DeluxeCell> Body  { get; set; } = new();
    public List<DeluxeCell> Over  { get; set; } = new();
}

public sealed class DeluxeCanvas : Control
{
    // Extra rows above the nominal 18×14 raster.
    public const int Headroom = 6;

    private readonly DeluxeArt art;
    private readonly List<PixelCell> cells;
    private readonly AxoPalette palette;
    private readonly double cell;
    private readonly int phase;

    public DeluxeCanvas(DeluxeArt art, List<PixelCell> cells, AxoPalette palette,
        double cell, int phase = 0)
    {
        this.art = art;
        this.cells = cells;
        this.palette = palette;
        this.cell = cell;
        this.phase = phase;
        // Pointer input passes through the canvas to whatever lies beneath it.
        IsHitTestVisible = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        // Draw places the bitmap by cell coordinates, so cells outside this 18 by 14 box, such as
        // negative rows, are drawn beyond these bounds rather than shifted into them.
        Width = 18 * cell;
        Height = 14 * cell;
    }

    public override void Render(DrawingContext context)
        => Draw(context, art, cells, palette, cell, phase);

    /// <summary>
    /// Builds a fresh raster on every call and keeps no state between frames, so the same
    /// compositing can run against any drawing context.
    /// </summary>
    public static void Draw(DrawingContext context, DeluxeArt art, List<PixelCell> cells,
        AxoPalette palette, double cell, int phase)
    {
        var layers = art.Layers(cells, palette, phase);

        var raster = new CellRaster();
        foreach (var layer in new[] { layers.Under, layers.Body, layers.Over })
        {
            // One colour per cell within a layer: the last write to a cell wins.
            // The surviving cells are then filled one colour at a time, in the order
            // the colours first appear.
            var slot = new Dictionary<int, int>();
            for (var i = 0; i < layer.Count; i++)
            {
                var item = layer[i];
                // Keys stay distinct while X lies in -32..95 and Y is at least -64; for example,
                // cell (3, 2) maps to 66 * 128 + 35 = 8483. Because the index is stored, a later
                // duplicate overwrites an earlier one.
                slot[(item.Y + 64) * 128 + item.X + 32] = i;
            }
            var groups = new Dictionary<SoftColor, List<(int x, int y)>>();
            var keys = new List<SoftColor>();
            for (var i = 0; i < layer.Count; i++)
            {
                var item = layer[i];
                // Skips every occurrence of a cell except its last, so each position contributes
                // one colour per layer.
                if (slot[(item.Y + 64) * 128 + item.X + 32] != i) continue;
                // SoftColor equality compares Rgb and the Alpha double, so two fades that differ
                // only slightly form separate groups.
                if (!groups.TryGetValue(item.Color, out var list))
                {
                    keys.Add(item.Color);
                    groups[item.Color] = list = new();
                }
                list.Add((item.X, item.Y));
            }
            foreach (var color in keys)
                foreach (var (x, y) in groups[color])
                    raster.Fill(x, y, color);
        }
        raster.Draw(context, cell);
    }
}

// Composites cells into one pixel buffer and draws it as a single bitmap.
public sealed class CellRaster
{
    // One composited BGRA value per cell.
    private readonly Dictionary<(int X, int Y), (byte B, byte G, byte R, byte A)> pixels = new();

    public void Fill(int x, int y, SoftColor color)
    {
        // A fill with zero or negative opacity leaves the cell untouched and creates no entry.
        var alpha = ColorExtensions.HalfFloat(color.Alpha);
        if (alpha <= 0) return;
        // An unfilled cell reads as the default with every channel zero, so the first fill blends
        // onto transparent black.
        pixels.TryGetValue((x, y), out var backdrop);
        // The alpha channel blends a full 255 source, so coverage accumulates: two 0.5 fills on an
        // empty cell give 0.75 before rounding.
        pixels[(x, y)] = (Over(color.Rgb.B, alpha, backdrop.B), Over(color.Rgb.G, alpha, backdrop.G),
            Over(color.Rgb.R, alpha, backdrop.R), Over(255, alpha, backdrop.A));
    }

    /// <summary>
    /// Produces a premultiplied channel: for channel 255 at alpha 0.5 over 0, write is 0.5, and
    /// 127.5 rounds away from zero to 128.
    /// </summary>
    private static byte Over(byte channel, double alpha, byte destination)
    {
        var oneMinus = 1 - alpha;
        var d = destination / 255.0;
        // Source-over, with the source channel rounded to half precision.
        var write = ColorExtensions.HalfFloat(ColorExtensions.HalfFloat(channel / 255.0) * alpha) + d * oneMinus;
        return (byte)Math.Round(Math.Clamp(write, 0.0, 1.0) * 255, MidpointRounding.AwayFromZero);
    }

    public void Draw(DrawingContext context, double cell)
    {
        // An empty raster draws nothing, which also keeps the bitmap from having a zero size.
        if (pixels.Count == 0) return;
        var xs = System.Linq.Enumerable.Min(pixels.Keys, p => p.X);
        var xe = System.Linq.Enumerable.Max(pixels.Keys, p => p.X);
        var ys = System.Linq.Enumerable.Min(pixels.Keys, p => p.Y);
        var ye = System.Linq.Enumerable.Max(pixels.Keys, p => p.Y);
        // The bitmap covers only the bounding box of filled cells; for x in 2..5 and y in -3..10
        // it is 4 by 14 pixels, and unfilled cells inside the box stay zero, which is transparent.
        var w = xe - xs + 1;
        var h = ye - ys + 1;
        var buffer = new byte[w * h * 4];
        foreach (var ((x, y), (b, g, r, a)) in pixels)
        {
            var i = ((y - ys) * w + (x - xs)) * 4;
            buffer[i] = b;
            buffer[i + 1] = g;
            buffer[i + 2] = r;
            buffer[i + 3] = a;
        }
        var bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        try
        {
            // Rows are copied one at a time because the framebuffer's RowBytes can be larger than
            // w * 4.
            using (var framebuffer = bitmap.Lock())
                for (var row = 0; row < h; row++)
                    Marshal.Copy(buffer, row * w * 4, framebuffer.Address + row * framebuffer.RowBytes, w * 4);
            // Pixel art scales with nearest-neighbour.
            using var replay = context.PushRenderOptions(new RenderOptions
            {
                BitmapInterpolationMode = BitmapInterpolationMode.None,
                EdgeMode = EdgeMode.Aliased
            });
            // Each bitmap pixel stretches to a cell-sized square placed from the box's cell
            // origin, so the 4 by 14 example is drawn at (2 * cell, -3 * cell).
            context.DrawImage(bitmap,
                new Rect(0, 0, w, h),
                new Rect(xs * cell, ys * cell, w * cell, h * cell));
        }
        finally
        {
            // The bitmap is disposed after drawing, whether or not drawing throws.
            if (bitmap is IDisposable disposable) disposable.Dispose();
        }
    }
}
