/*
 * Shared drawing helpers for the pixel-art scenes: an RGB triple and linear colour mixing,
 * rectangle fills, banded gradients, rising banner and popup text, and anchored text chips.
 * Positions are rounded to even pixels so shapes stay on the pixel grid.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;

namespace FenneFen;

internal readonly record struct SceneRGB(double R, double G, double B);

internal static class ScrollUtil
{
    /// <summary>
    /// Rounds midpoints away from zero, so 2.5 gives 3 rather than banker's 2.
    /// </summary>
    public static double Round(double value) =>
        Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Linear blend: t=0 gives a and t=1 gives b, always fully opaque.
    /// </summary>
    public static Color Mix(SceneRGB a, SceneRGB b, double t) =>
        ColorExtensions.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, 1);

    public static void Fill(this DrawingContext context, Rect rect, Color color)
    {
        // Fully transparent colours and empty rects draw nothing.
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        context.FillRectangle(PixelPaint.Brush(color), rect, 0);
    }

    public static void Fill(this DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0) return;
        // Opaque colours fill each rect directly; translucent ones merge into one nonzero
        // geometry, so overlapping rects are painted once and do not stack their alpha.
        if (color.A == 255)
        {
            var brush = PixelPaint.Brush(color);
            foreach (var rect in rects)
                context.FillRectangle(brush, rect, 0);
            return;
        }
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var rect in rects)
        {
            group.Children.Add(new RectangleGeometry(rect));
        }

        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    public static void FillBands(this DrawingContext context, Rect rect, SceneRGB top, SceneRGB bottom, int count)
    {
        // Band height rounds to an even number and the last band takes the remainder; for example
        // 460px in 6 bands gives five of 76px and a final 80px.
        var band = Round(rect.Height / count / 2) * 2;
        for (var i = 0; i < count; i++)
        {
            var t = count > 1 ? (double)i / (count - 1) : 0;
            var y = rect.Top + i * band;
            var height = i == count - 1 ? rect.Bottom - y : band;
            context.Fill(new Rect(rect.Left, y, rect.Width, height), Mix(top, bottom, t));
        }
    }

    public static void DrawBanner(this DrawingContext context, string text, double age, Point point, double px = 4)
    {
        // Text rises 2px for every full 0.1s of age.
        var rise = (int)(age * 10) * 2;
        var origin = new Point(point.X, point.Y - rise);
        // An outline drawn at six offsets, two of them lower, gives a border with a drop shadow
        // under the main text.
        foreach (var (dx, dy) in ((double, double)[])[(-2, 0), (2, 0), (0, -2), (0, 2), (2, 4), (0, 4)])
            PixelDrawing.DrawPixelText(context, text, new Point(origin.X + dx, origin.Y + dy), px, Arcade.Outline);
        PixelDrawing.DrawPixelText(context, text, origin, px, Arcade.OnAccent);
    }

    public static void DrawPopup(this DrawingContext context, string text, double age, Point point, double px = 2)
    {
        var rise = (int)(age * 10) * 2;
        PixelDrawing.DrawPixelText(context, text, new Point(point.X, point.Y - rise), px,
            Arcade.OnAccent, shadow: Arcade.Outline);
    }

    // MARK: Chip

    public static Rect DrawChip(this DrawingContext context, string text, Point point, UnitPoint anchor, double px = 2, Color? color = null)
    {
        // Width is the text width times the pixel scale plus 24; height is 7 times the scale plus
        // 16.
        var width = PixelFont.Width(text) * px + 24;
        var height = 7 * px + 16;
        // The anchor fraction picks which point of the chip lands on point; for example an anchor
        // X of 0.5 centres it. The result snaps to even pixels.
        var x = Round((point.X - width * anchor.X) / 2) * 2;
        var y = Round((point.Y - height * anchor.Y) / 2) * 2;
        var rect = new Rect(x, y, width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper);
        PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink,
            anchor: UnitPoint.Center);
        return rect;
    }
}
