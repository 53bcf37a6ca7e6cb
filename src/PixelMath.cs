/*
 * Pixel-snapped drawing helpers. The shape builders return lists of rects rather than drawing, so
 * callers pass them to the list overload of Fill; FillBands and the text effects draw directly.
 * Positions and sizes are rounded to whole multiples of px, or to even pixels, with ties away from
 * zero, so edges stay on the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Small pixel-snapped shape and fill helpers for drawn (non-sprite) game graphics.
/// Shapes are snapped to a whole-pixel grid and filled rect by rect, so they read as crisp chunky pixel art
/// instead of anti-aliased ovals.</summary>
internal static class PixelMath
{
    /// <summary>Nearest int, ties away from zero. Math.Round's default is banker's rounding (ties to even) —
    /// .5 rounds towards the even neighbour, so 2.5 → 2.</summary>
    public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Per-channel linear blend, a at t = 0 and b at t = 1; t is not clamped.
    /// </summary>
    public static Color Mix(SceneRGB a, SceneRGB b, double t) =>
        ColorExtensions.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>A disc of horizontal run rects, centered on <paramref name="center"/>, in square pixels of side
    /// <paramref name="px"/>.</summary>
    public static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        // One row per px of height, at least one. With ry = 10 and px = 4 that gives 5 rows
        // starting at center.Y − 10.
        var rows = Math.Max(1, (int)Round(ry * 2 / px));
        var top = center.Y - rows * px / 2;
        for (var row = 0; row < rows; row++)
        {
            var pixelY = top + row * px;
            var v = (pixelY + px / 2 - center.Y) / ry;
            // Each row is sampled at its vertical centre. In row 0 above (rx = 10), v = −0.8, so
            // the width is 10 × 0.6 = 6, and 6 / 4 = 1.5 rounds away from zero to 2, giving a half
            // width of 8.
            var halfW = Round(rx * Math.Sqrt(Math.Max(0, 1 - v * v)) / px) * px;
            // Rows whose width rounds to zero are left out, so the list can hold fewer than rows
            // rects.
            if (halfW > 0)
            {
                rects.Add(new Rect(center.X - halfW, pixelY, halfW * 2, px));
            }
        }
        return rects;
    }

    /// <summary><see cref="PixelDisc"/>'s outline — the band between the outer edge and the edge
    /// <paramref name="px"/> inside it, drawn as two runs per row where the hole reaches that row, and as one
    /// full run where it doesn't.</summary>
    public static List<Rect> PixelRing(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        var rows = Math.Max(1, (int)Round(ry * 2 / px));
        var top = center.Y - rows * px / 2;
        var inX = rx - px;
        var inY = ry - px;
        for (var row = 0; row < rows; row++)
        {
            var pixelY = top + row * px;
            var dy = pixelY + px / 2 - center.Y;
            var outHalfW = Round(rx * Math.Sqrt(Math.Max(0, 1 - (dy / ry) * (dy / ry))) / px) * px;
            if (outHalfW <= 0) { continue; }
            // When the inner radius is zero or less, 2 forces every row into the full-run branch.
            var vIn = inY > 0 ? dy / inY : 2;
            if (Math.Abs(vIn) < 1)
            {
                // Capping at outHalfW − px keeps each side run at least px wide, even where the
                // rounded inner edge would reach the outer one.
                var inHalfW = Math.Min(outHalfW - px, Round(inX * Math.Sqrt(Math.Max(0, 1 - vIn * vIn)) / px) * px);
                rects.Add(new Rect(center.X - outHalfW, pixelY, outHalfW - inHalfW, px));
                rects.Add(new Rect(center.X + inHalfW, pixelY, outHalfW - inHalfW, px));
            }
            else
            {
                rects.Add(new Rect(center.X - outHalfW, pixelY, outHalfW * 2, px));
            }
        }
        return rects;
    }

    public static void Fill(DrawingContext context, Rect rect, Color color)
    {
        // Transparent colours and empty rects draw nothing.
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) { return; }
        context.FillRectangle(PixelPaint.Brush(color), rect);
    }

    /// <summary>Fill many rects with one colour, as a single path.</summary>
    public static void Fill(DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0) { return; }
        // Opaque fills go rect by rect with one shared brush; overlaps cannot show because nothing
        // blends.
        if (color.A == byte.MaxValue)
        {
            var brush = PixelPaint.Brush(color);
            foreach (var rect in rects) { context.FillRectangle(brush, rect); }
            return;
        }
        // Translucent rects are merged into one geometry filled once, so overlapping areas are not
        // blended twice and darkened.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var rect in rects) { group.Children.Add(new RectangleGeometry(rect)); }
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    /// <summary>A vertical gradient over the rect, as <paramref name="count"/> flat bands drawn top to bottom.</summary>
    public static void FillBands(DrawingContext context, Rect rect, SceneRGB top, SceneRGB bottom, int count)
    {
        // The band height is rounded to even pixels; a 100-px rect in 3 bands gives 34, 34 and
        // then the 32 left over.
        var height = Round(rect.Height / count / 2) * 2;
        for (var index = 0; index < count; index++)
        {
            // The last band takes whatever height is left.
            var t = count > 1 ? index / (double)(count - 1) : 0;
            var y = rect.Top + index * height;
            var bandHeight = index == count - 1 ? rect.Bottom - y : height;
            Fill(context, new Rect(rect.Left, y, rect.Width, bandHeight), Mix(top, bottom, t));
        }
    }

    /// <summary>A rising floating figure in the heading colour (<see cref="Arcade.OnAccent"/>) over a border.
    /// <paramref name="age"/> is seconds since it was spawned.</summary>
    public static void DrawBanner(DrawingContext context, string text, double age, Point point, double px = 4)
    {
        // The figure rises 2 px per tenth of a second in whole steps: age 0.37 gives 6 px.
        var rise = (int)(age * 10) * 2;
        var anchor = new Point(point.X, point.Y - rise);
        // The outline colour is stamped at six offsets, two of them 4 px lower, so the border is
        // thicker below; the text is then drawn over it.
        foreach (var (x, y) in new[] { (-2.0, 0.0), (2.0, 0.0), (0.0, -2.0), (0.0, 2.0), (2.0, 4.0), (0.0, 4.0) })
        {
            context.DrawPixelText(text, new Point(anchor.X + x, anchor.Y + y), px, Arcade.Outline);
        }
        context.DrawPixelText(text, anchor, px, Arcade.OnAccent);
    }

    public static void DrawPopup(DrawingContext context, string text, double age, Point point, double px = 2) =>
        context.DrawPixelText(text, new Point(point.X, point.Y - (int)(age * 10) * 2), px, Arcade.OnAccent, null, Arcade.Outline);

    /// <summary>A callout / caption chip on a paper box, placed by <paramref name="anchor"/> at whole-pixel
    /// positions. Default text colour is <see cref="Arcade.Ink"/>.</summary>
    public static Rect DrawChip(DrawingContext context, string text, Point point, UnitPoint anchor, double px = 2, Color? color = null)
    {
        // Pads the text 24 px across and 16 px down around a height of 7 × px.
        var width = PixelFont.Width(text) * px + 24;
        var height = 7 * px + 16;
        // The anchor is a fraction of the box, so (0.5, 0.5) centres it on point; both corners are
        // snapped to even pixels.
        var x = Round((point.X - width * anchor.X) / 2) * 2;
        var y = Round((point.Y - height * anchor.Y) / 2) * 2;
        var rect = new Rect(x, y, width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper, null, true, null, null, true);
        context.DrawPixelText(text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink, UnitPoint.Center);
        return rect;
    }
}
