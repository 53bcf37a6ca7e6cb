/*
 * Extension helpers on Avalonia's DrawingContext that fill rectangles and draw framed boxes.
 * DrawBox paints its fill and bands through the single-rectangle Fill, which skips fully
 * transparent colours and empty rectangles. DrawPixelBox is the arcade's box with the theme's
 * outline and bevel filled in, DrawPixelText places a line of the pixel font by an anchor, and
 * DrawPixels paints character-row art through a key-to-colour map.
 */
using System;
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

    public static void Fill(DrawingContext context, Rect rect, Color color)
    {
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        context.FillRectangle(PixelPaint.Brush(color), rect, 0);
    }

    public static void Fill(DrawingContext context, List<Rect> rects, Color color)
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

    /// <summary>
    /// The arcade box in color: the outline defaults to the theme's, and a lit box gets a light top
    /// band (fill) and a dark bottom band (border), the theme's bevel unless given; drop adds the
    /// lip below.
    /// </summary>
    public static void DrawPixelBox(this DrawingContext context, Rect rect, double px, Color color,
        Color? outline = null, bool lit = true, Color? fill = null, Color? border = null, bool drop = false) =>
        context.DrawBox(rect, px, color, outline ?? Arcade.Outline,
            lit ? fill ?? Arcade.BevelLight : null, lit ? border ?? Arcade.BevelDark : null, drop);

    /// <summary>
    /// One line of pixel text whose anchor point (the centre unless given) sits on point, snapped
    /// to whole px; a shadow copy is drawn one px down and right first.
    /// </summary>
    public static void DrawPixelText(this DrawingContext context, string text, Point point, double px, Color color,
        UnitPoint? anchor = null, Color? shadow = null)
    {
        var at = anchor ?? UnitPoint.Center;
        var origin = new Point(Round((point.X - PixelFont.Width(text) * px * at.X) / px) * px,
            Round((point.Y - PixelFont.Height * px * at.Y) / px) * px);
        if (shadow is { } s) PixelFont.Draw(context, text, origin + new Point(px, px), px, s);
        PixelFont.Draw(context, text, origin, px, color);
    }

    public static void DrawPixels(this DrawingContext context, IReadOnlyList<string> rows, Point origin, double px,
        Func<char, Color?>? colorFor) => context.DrawPixels(rows, origin, px, false, colorFor);

    /// <summary>
    /// Character-row art, one px square per character that colorFor maps to a colour (outfit
    /// colours when no map is given); center puts the art's middle on origin instead of its
    /// top-left corner.
    /// </summary>
    public static void DrawPixels(this DrawingContext context, IReadOnlyList<string> rows, Point origin, double px,
        bool center = false, Func<char, Color?>? colorFor = null)
    {
        if (rows.Count == 0) return;
        colorFor ??= OutfitExtensions.ColorFor;
        var width = 0;
        foreach (var row in rows) width = Math.Max(width, row.Length);
        if (center) origin -= new Point(width * px / 2, rows.Count * px / 2);
        var cells = new Dictionary<Color, List<Rect>>();
        for (var y = 0; y < rows.Count; y++)
            for (var x = 0; x < rows[y].Length; x++)
            {
                if (colorFor(rows[y][x]) is not { } color) continue;
                if (!cells.TryGetValue(color, out var list)) cells[color] = list = [];
                list.Add(new Rect(origin.X + x * px, origin.Y + y * px, px, px));
            }
        foreach (var (color, list) in cells) PixelPaint.FillRects(context, list, color);
    }
}
