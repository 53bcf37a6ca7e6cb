/*
 * Extension helpers the views call for pixel-aligned drawing on an Avalonia DrawingContext. Every
 * colour goes through PixelPaint.Brush, and DrawBox uses the single-rect Fill, so transparent
 * colours and zero-size strips are skipped.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Small drawing helpers: rounding, solid rectangle and stepped-run fills,
/// and the bevelled pixel box.
/// </summary>
internal static class DrawingHelpers
{
	/// <summary>
	/// Halves round away from zero: 2.5 gives 3 and -2.5 gives -3, whereas the default Math.Round
	/// gives 2 and -2.
	/// </summary>
	public static double Round(double value)
	{
		return Math.Round(value, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// One solid rectangle fill. Ignores transparent colours and degenerate
	/// rects.
	/// </summary>
	public static void Fill(DrawingContext context, Rect rect, Color color)
	{
		if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0)
		{
			return;
		}

		context.FillRectangle(PixelPaint.Brush(color), rect);
	}

	/// <summary>
	/// Fills a run of stepped rectangles in one colour: a per-rectangle uniform
	/// fill for the opaque common case, or one non-zero fill of the whole run
	/// when the colour is translucent so overlapping rectangles composite once.
	/// </summary>
	public static void Fill(DrawingContext context, List<Rect> rects, Color color)
	{
		if (color.A == 0 || rects.Count == 0)
		{
			return;
		}

		// Overlaps are invisible with an opaque colour, so plain per-rect fills are enough.
		if (color.A == 255)
		{
			IBrush brush = PixelPaint.Brush(color);
			foreach (Rect rect in rects)
			{
				context.FillRectangle(brush, rect);
			}
		}
		else
		{
			var geometry = new GeometryGroup { FillRule = FillRule.NonZero };
			foreach (Rect rect in rects)
			{
				geometry.Children.Add(new RectangleGeometry(rect));
			}

			context.DrawGeometry(PixelPaint.Brush(color), null, geometry);
		}
	}

	/// <summary>
	/// The bevelled pixel box: an optional drop, the notched outline, the fill
	/// inset by <paramref name="px"/>, an optional light strip along the top
	/// and an optional dark strip along the bottom.
	/// </summary>
	public static void DrawBox(DrawingContext context, Rect rect, double px,
		Color fill, Color outline, Color? light, Color? dark, bool drop = false)
	{
		IBrush outlineBrush = PixelPaint.Brush(outline);
		// The drop is a copy of the outline shifted down by px and drawn first, so the main box
		// covers it and leaves a px-tall lip below.
		if (drop)
		{
			context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect.Translate(new Vector(0, px)), px));
		}

		context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect, px));
		Rect inner = rect.Deflate(px);
		Fill(context, inner, fill);
		if (light is Color lightStrip)
		{
			Fill(context, new Rect(inner.X, inner.Y, inner.Width, px), lightStrip);
		}

		if (dark is Color darkStrip)
		{
			// The dark strip sits on the bottom px rows of the inset fill, inside the outline.
			Fill(context, new Rect(inner.X, inner.Bottom - px, inner.Width, px), darkStrip);
		}
	}
}
