/*
 * Extension helpers on Avalonia's DrawingContext that fill rectangles and draw framed boxes.
 * DrawBox paints its fill and bands through the single-rectangle Fill, which skips fully
 * transparent colours and empty rectangles.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FenneFen;

internal static class PixelDrawing
{
    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3, where the default
    /// banker's rounding would give 2 and -2.
    /// </summary>
    public static double Round(double value) => System.Math.Round(value, System.MidpointRounding.AwayFromZero);

    public static void Fill(this DrawingContext context, Rect rect, Color color)
    {
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        context.FillRectangle(PixelPaint.Brush(color), rect, 0);
    }

    public static void Fill(this DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0) return;
        // Opaque colours can be drawn one rectangle at a time with one brush, because overlaps
        // look the same however often they are painted.
        if (color.A == 255)
        {
            var brush = PixelPaint.Brush(color);
            foreach (var rect in rects) context.FillRectangle(brush, rect, 0);
            return;
        }

        // Translucent rectangles are merged into one NonZero geometry so that overlapping areas
        // are filled once instead of darkening where alpha stacks.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var rect in rects) group.Children.Add(new RectangleGeometry(rect));
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    public static void DrawBox(this DrawingContext context, Rect rect, double px, Color fill, Color outline,
        Color? light, Color? dark, bool drop = false)
    {
        var outlineBrush = PixelPaint.Brush(outline);
        // The drop copy is drawn first, shifted down by px, so the main outline covers it and only
        // a px-high lip shows below.
        if (drop) context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect.Translate(new Vector(0, px)), px));
        context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect, px));
        // For example, rect (0,0,40,20) with px 2 gives inner (2,2,36,16), a light row at y 2 and
        // a dark row at y 16.
        var inner = rect.Deflate(px);
        context.Fill(inner, fill);
        if (light is { } l) context.Fill(new Rect(inner.X, inner.Y, inner.Width, px), l);
        if (dark is { } d) context.Fill(new Rect(inner.X, inner.Bottom - px, inner.Width, px), d);
    }
}
