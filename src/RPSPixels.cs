/*
 * Shared pixel-art helpers: a disc built from step-high strips, away-from-zero rounding for grid
 * snapping, rectangle fills that skip invisible work, and a bordered panel.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace FenneFen
{
    internal static class RPSShapes
    {
        /// <summary>
        /// Each strip's half-width is measured at its midline and rounded to whole steps, so radius
        /// 10 with step 4 gives widths 16, 16, 24, 16, 16. Max keeps the square root valid when a
        /// last midline passes the radius.
        /// </summary>
        public static List<Rect> Disc(Point center, double radius, double step)
        {
            var rects = new List<Rect>();
            for (double y = -radius; y < radius; y += step)
            {
                double mid = y + step / 2;
                double half = RPSPixels.Round(Math.Sqrt(Math.Max(0, radius * radius - mid * mid)) / step) * step;
                if (half > 0) rects.Add(new Rect(center.X - half, center.Y + y, half * 2, step));
            }
            return rects;
        }
    }

    internal static class RPSPixels
    {
        /// <summary>
        /// Away from zero, 2.5 becomes 3 and -2.5 becomes -3, where the default rounding would give
        /// 2 and -2.
        /// </summary>
        public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

        public static void Fill(DrawingContext context, Rect rect, Color color)
        {
            // Transparent colors and empty rectangles draw nothing.
            if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) return;
            context.FillRectangle(PixelPaint.Brush(color), rect, 0);
        }

        // A whole layer is one geometry, so its alpha is added once and stays
        // flat against whatever is behind it instead of stacking. Opaque layers
        // keep the cheap path.
        public static void Fill(DrawingContext context, List<Rect> rects, Color color)
        {
            // A clear color or an empty list draws nothing.
            if (color.A == 0 || rects.Count == 0) return;
            if (color.A == 255)
            {
                var brush = PixelPaint.Brush(color);
                foreach (var r in rects) context.FillRectangle(brush, r, 0);
                return;
            }
            var geometry = new GeometryGroup { FillRule = FillRule.NonZero };
            foreach (var rect in rects) geometry.Children.Add(new RectangleGeometry(rect));
            context.DrawGeometry(PixelPaint.Brush(color), null, geometry);
        }

        // The game's panel language in one call: optional drop, the outline
        // shell, the fill, and the light and dark bands inset from the edge.
        public static void DrawBox(DrawingContext context, Rect rect, double px, Color fill,
                                   Color outline, Color? light, Color? dark, bool drop = false)
        {
            // A drop repeats the outline shape one px lower and is drawn first, so only its lower
            // edge shows. The fill is inset px on every side, leaving a px-wide border: a 40 by 20
            // rect with px 2 fills 36 by 16 from (2,2), with the light and dark rows along that
            // area's top and bottom.
            var brush = PixelPaint.Brush(outline);
            if (drop) context.DrawGeometry(brush, null, PixelBox.Notched(rect.Translate(new Vector(0, px)), px));
            context.DrawGeometry(brush, null, PixelBox.Notched(rect, px));
            var inner = rect.Deflate(px);
            context.Fill(inner, fill);
            if (light is { } l) context.Fill(new Rect(inner.X, inner.Y, inner.Width, px), l);
            if (dark is { } d) context.Fill(new Rect(inner.X, inner.Bottom - px, inner.Width, px), d);
        }
    }
}
