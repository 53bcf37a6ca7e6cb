/*
 * Pixel-grid drawing helpers for an Avalonia DrawingContext. The ellipse builders turn a disc or
 * ring into one rectangle per art row, and Fill paints such lists: opaque colours go rectangle by
 * rectangle, while translucent ones are merged into a single geometry so overlaps blend once. Hsb
 * and Mix produce the colours, and FillBands uses Mix for a stepped gradient. Banner and popup
 * text rise in steps as age grows, and DrawChip boxes a label and returns its rectangle.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

internal readonly record struct SceneRGB(double R, double G, double B);

/// <summary>
/// Pixel-art primitives. Shape coordinates are snapped to the art grid.
/// </summary>
internal static class PixelKit
{
    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3 rather than the banker's 2.
    /// </summary>
    public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Linear blend per channel: t 0 gives a and t 1 gives b. t is not clamped, so values outside
    /// 0..1 extrapolate past either end.
    /// </summary>
    public static Color Mix(SceneRGB a, SceneRGB b, double t) =>
        ColorExtensions.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    public static Color Hsb(double hue, double saturation, double brightness)
    {
        // Only the fractional part of hue is used, so 1.25 and 0.25 give the same colour. Either
        // way h is 1.5 and f is 0.5.
        var h = (hue - Math.Floor(hue)) * 6;
        var index = (int)Math.Floor(h) % 6;
        var f = h - Math.Floor(h);
        var p = brightness * (1 - saturation);
        var q = brightness * (1 - saturation * f);
        var t = brightness * (1 - saturation * (1 - f));

        // Each sextant keeps brightness on one channel and ramps another through q or t. For
        // example, hue 0.25 with saturation 1 and brightness 1 lands in index 1 with q 0.5 and p
        // 0, giving Rgb(0.5, 1, 0).
        return index switch
        {
            0 => ColorExtensions.Rgb(brightness, t, p),
            1 => ColorExtensions.Rgb(q, brightness, p),
            2 => ColorExtensions.Rgb(p, brightness, t),
            3 => ColorExtensions.Rgb(p, q, brightness),
            4 => ColorExtensions.Rgb(t, p, brightness),
            _ => ColorExtensions.Rgb(brightness, p, q)
        };
    }

    /// <summary>Scanline pixel ellipse, emitted as one rect per art row.</summary>
    public static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        // With rx = ry = 10 and px = 4 there are 5 rows, starting at center.Y - 10.
        var rows = Math.Max(1, (int)Round(ry * 2 / px));
        var topRow = center.Y - rows * px / 2;

        for (var r = 0; r < rows; r++)
        {
            var py = topRow + r * px;
            // Each row is sampled at its vertical centre. Row 0 gives dy -0.8, so its half-width
            // is 10·0.6/4 = 1.5, which rounds to 2 and yields 8. The middle row gives 2.5,
            // rounding to 12, which is wider than rx.
            var dy = (py + px / 2 - center.Y) / ry;
            var halfWidth = Round(rx * Math.Sqrt(Math.Max(0, 1 - dy * dy)) / px) * px;

            // Rows whose half-width rounds to zero are dropped, so the list can hold fewer rects
            // than rows.
            if (halfWidth > 0)
                rects.Add(new Rect(center.X - halfWidth, py, halfWidth * 2, px));
        }

        return rects;
    }

    /// <summary>Band geometry of an ellipse ring, gap filled with stroke pixels.</summary>
    public static List<Rect> PixelRing(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        var rows = Math.Max(1, (int)Round(ry * 2 / px));
        var topRow = center.Y - rows * px / 2;
        // The hole is the same ellipse shrunk by one art pixel on each axis.
        var innerX = rx - px;
        var innerY = ry - px;

        for (var r = 0; r < rows; r++)
        {
            var py = topRow + r * px;
            var dy = py + px / 2 - center.Y;
            var widthAt = dy / ry;
            var halfWidth = Round(rx * Math.Sqrt(Math.Max(0, 1 - widthAt * widthAt)) / px) * px;

            if (halfWidth <= 0)
                continue;

            // When innerY is not positive, ratio 2 forces every row to be drawn solid.
            var innerRatio = innerY > 0 ? dy / innerY : 2;

            if (Math.Abs(innerRatio) < 1)
            {
                var innerHalf = Round(innerX * Math.Sqrt(Math.Max(0, 1 - innerRatio * innerRatio)) / px) * px;
                // The hole is capped at halfWidth - px so each side keeps at least one stroke
                // pixel.
                var inner = Math.Min(halfWidth - px, innerHalf);
                rects.Add(new Rect(center.X - halfWidth, py, halfWidth - inner, px));
                rects.Add(new Rect(center.X + inner, py, halfWidth - inner, px));
            }
            else
            {
                rects.Add(new Rect(center.X - halfWidth, py, halfWidth * 2, px));
            }
        }

        return rects;
    }

    public static void Fill(this DrawingContext context, Rect rect, Color color)
    {
        // Fully transparent colours and empty rects draw nothing.
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0)
            return;

        context.FillRectangle(PixelPaint.Brush(color), rect, 0f);
    }

    /// <summary>Fill many rects as one opaque path; overlap inside the path does not double-blend.</summary>
    public static void Fill(this DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0)
            return;

        // Opaque overlaps look the same however often they are painted, so the rects are drawn one
        // by one without building a geometry.
        if (color.A == 255)
        {
            var brush = PixelPaint.Brush(color);

            foreach (var rect in rects)
                context.FillRectangle(brush, rect, 0f);

            return;
        }

        var group = new GeometryGroup { FillRule = FillRule.NonZero };

        foreach (var rect in rects)
            group.Children.Add(new RectangleGeometry(rect));

        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    public static void FillBands(this DrawingContext context, Rect rect, SceneRGB top, SceneRGB bottom, int count)
    {
        // Band height is rounded to an even number. A height of 100 split into 6 bands gives 16
        // each, and the last band then takes the remaining 20.
        var band = Round(rect.Height / count / 2) * 2;
        for (var i = 0; i < count; i++)
        {
            // t runs from 0 at the first band to 1 at the last. A single band uses the top colour.
            var t = count > 1 ? (double)i / (count - 1) : 0;
            var y = Math.Min(rect.Top + i * band, rect.Bottom);
            var height = i == count - 1 ? rect.Bottom - y : Math.Min(band, rect.Bottom - y);
            context.Fill(new Rect(rect.Left, y, rect.Width, height), Mix(top, bottom, t));
        }
    }

    public static void DrawBanner(this DrawingContext context, string text, double age, Point point, double px = 4)
    {
        // The cast truncates, so the text climbs 2 units per whole tenth of age. Age 0.37 gives a
        // rise of 6.
        var rise = (int)(age * 10) * 2.0;
        var at = new Point(point.X, point.Y - rise);
        // Outline copies sit 2 units off in four directions, plus two copies 4 below. They are
        // drawn before the main text so it stays on top.
        var shadow = new[] { (-2.0, 0.0), (2.0, 0.0), (0.0, -2.0), (0.0, 2.0), (2.0, 4.0), (0.0, 4.0) };

        foreach (var (x, y) in shadow)
            context.DrawPixelText(text, new Point(at.X + x, at.Y + y), px, Arcade.Outline);

        context.DrawPixelText(text, at, px, Arcade.OnAccent);
    }

    public static void DrawPopup(this DrawingContext context, string text, double age, Point point, double px = 2)
    {
        var rise = (int)(age * 10) * 2.0;
        context.DrawPixelText(text, new Point(point.X, point.Y - rise), px, Arcade.OnAccent, shadow: Arcade.Outline);
    }

    /// <summary>Centered flat chip; returns its rect so callers can stack chips above the sprite.</summary>
    public static Rect DrawChip(this DrawingContext context, string text, Point point, UnitPoint anchor,
        double px = 2, Color? color = null)
    {
        // Padding adds 24 to the width, and the height holds seven glyph rows plus 16.
        var width = PixelFont.Width(text) * px + 24;
        var height = 7 * px + 16;
        // Anchor picks which fraction of the chip sits on point, and the result is snapped to even
        // units. With point.X 101, width 60 and anchor 0.5, x becomes 72.
        var x = Round((point.X - width * anchor.X) / 2) * 2;
        var y = Round((point.Y - height * anchor.Y) / 2) * 2;
        var rect = new Rect(x, y, width, height);

        context.DrawPixelBox(rect, 2, Arcade.Paper);
        // The text is centred one unit above the box centre.
        context.DrawPixelText(text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink,
            UnitPoint.Center);

        return rect;
    }
}
