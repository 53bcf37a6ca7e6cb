/*
 * Draws one frame of the asteroids board from the state an AsteroidsSession holds at render time.
 * Render pushes a random shake scaled by the session's Flash, then paints from back to front: sky
 * and planet, pickups, shimmer, rocks, shower warnings, particles, the critter and popups. The HUD
 * is drawn after the shake is popped. Most shapes start as lists of pixel-sized rectangles from
 * PixelDisc or PixelRing, and Fill merges each list through Union into one geometry drawn in a
 * single call.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>The Asteroids board - a chunky star field.</summary>
public sealed class AsteroidsBoard : PixelControl
{
	/// <summary>
	/// The game state read on every render; its Arena size also fixes the control's size in the
	/// constructor.
	/// </summary>
	private readonly AsteroidsSession session;

	public AsteroidsBoard(AsteroidsSession session)
	{
		this.session = session;
		Width = session.Arena.Width;
		Height = session.Arena.Height;
	}

	public override void Render(DrawingContext context)
	{
		var size = new Size(session.Arena.Width, session.Arena.Height);
		var shake = Matrix.Identity;
		// While Flash is positive, each frame picks a fresh random offset in [-Flash×7, Flash×7]
		// on each axis. Flash 0.5 moves the scene by up to 3.5 pixels each way.
		if (session.Flash > 0)
		{
			var inten = session.Flash * 7;
			shake = Matrix.CreateTranslation(-inten + Random.Shared.NextDouble() * inten * 2, -inten + Random.Shared.NextDouble() * inten * 2);
		}
		using (context.PushTransform(shake))
		{
			DrawSpace(context, size);
			DrawPickups(context);
			DrawShimmer(context, size);
			DrawRocks(context);
			DrawShower(context);
			DrawParticles(context);
			DrawFenneFen(context);
			DrawPopups(context);
		}
		// Drawn outside the shake transform, so the timer and chip stay still while the scene
		// jitters.
		DrawHUD(context, size);
	}

	/// <summary>
	/// Combines the rectangles into one NonZero group, so each draw fills them as a single shape
	/// and overlaps are not painted twice with a translucent color.
	/// </summary>
	private static Geometry Union(IEnumerable<Rect> rects)
	{
		var group = new GeometryGroup { FillRule = FillRule.NonZero };
		foreach (var rect in rects) group.Children.Add(new RectangleGeometry(rect));
		return group;
	}

	private static void Fill(DrawingContext context, IEnumerable<Rect> rects, Color color)
	{
		// A color with zero alpha, such as a fade that has reached zero, skips the draw.
		if (color.A == 0) return;
		context.DrawGeometry(PixelPaint.Brush(color), null, Union(rects));
	}

	/// <summary>Blends between two colors.</summary>
	private static Color Mix((double R, double G, double B) a, (double R, double G, double B) b, double t) =>
		ColorExtensions.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

	/// <summary>Fills the board with bands stepping between two colors - a 16-bit backdrop with
	/// hard bands and no antialiasing.</summary>
	private static void FillBands(DrawingContext context, Rect rect, (double R, double G, double B) top, (double R, double G, double B) bottom, int count)
	{
		// Band height is rounded to an even number. A 320-high rect with 5 bands gives 320/5/2 =
		// 32, doubled to 64.
		var band = Math.Round(rect.Height / count / 2, MidpointRounding.AwayFromZero) * 2;
		for (var index = 0; index < count; index++)
		{
			// Colors step evenly from the top color at index 0 to the bottom color at index
			// count−1; a single band uses the top color.
			var amount = count > 1 ? index / (double)(count - 1) : 0;
			var y = Math.Min(rect.Top + index * band, rect.Bottom);
			// The last band runs to the rectangle's bottom and absorbs whatever the rounding left
			// over.
			var height = index == count - 1 ? rect.Bottom - y : Math.Min(band, rect.Bottom - y);
			context.FillRectangle(PixelPaint.Brush(Mix(top, bottom, amount)),
				new Rect(rect.Left, y, rect.Width, height), 0);
		}
	}

	/// <summary>A pixel ellipse at a given size: rows of <paramref name="px"/>, each as wide as the
	/// ellipse at that row, snapped to the pixel grid.</summary>
	private static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
	{
		var rects = new List<Rect>();
		// Row count is the ellipse's height in pixels, rounded, with a minimum of one. For
		// example, ry 35 and px 5 give 14 rows starting 35 above the center.
		var rows = Math.Max(1, (int)Math.Round(ry * 2 / px, MidpointRounding.AwayFromZero));
		var top = center.Y - rows * px / 2;
		for (var row = 0; row < rows; row++)
		{
			var y = top + row * px;
			// Each row samples the ellipse at its middle line. The half-width rx·√(1−dy²) is
			// snapped to a multiple of px.
			var dy = (y + px / 2 - center.Y) / ry;
			var width = Math.Round(rx * Math.Sqrt(Math.Max(0, 1 - dy * dy)) / px, MidpointRounding.AwayFromZero) * px;
			// Rows that round to zero width are dropped, which flattens the tips.
			if (width > 0) rects.Add(new Rect(center.X - width, y, width * 2, px));
		}
		return rects;
	}

	/// <summary>A ring <paramref name="px"/> thick, in the same pixel grid.</summary>
	private static List<Rect> PixelRing(Point center, double rx, double ry, double px)
	{
		var rects = new List<Rect>();
		var rows = Math.Max(1, (int)Math.Round(ry * 2 / px, MidpointRounding.AwayFromZero));
		var top = center.Y - rows * px / 2;
		// The hole is the outer ellipse shrunk by one px on each axis, which leaves a band about
		// one px thick.
		var innerX = rx - px;
		var innerY = ry - px;
		for (var row = 0; row < rows; row++)
		{
			var y = top + row * px;
			var dy = y + px / 2 - center.Y;
			var dyx = dy / ry;
			var width = Math.Round(rx * Math.Sqrt(Math.Max(0, 1 - dyx * dyx)) / px, MidpointRounding.AwayFromZero) * px;
			if (width <= 0) continue;
			// If the inner radius is not positive, the value 2 forces every row into the solid
			// branch.
			var dyy = innerY > 0 ? dy / innerY : 2;
			if (Math.Abs(dyy) < 1)
			{
				// The hole is capped at width − px, so each side keeps at least one pixel. The row
				// is then drawn as a left and a right rectangle.
				var hole = Math.Min(width - px, Math.Round(innerX * Math.Sqrt(Math.Max(0, 1 - dyy * dyy)) / px, MidpointRounding.AwayFromZero) * px);
				rects.Add(new Rect(center.X - width, y, width - hole, px));
				rects.Add(new Rect(center.X + hole, y, width - hole, px));
			}
			else
			{
				// Rows above and below the inner ellipse's reach are solid.
				rects.Add(new Rect(center.X - width, y, width * 2, px));
			}
		}
		return rects;
	}

	/// <summary>A dark navy sky in bands, a ringed, shaded planet near the top right, and three
	/// layers of square stars - the space scene.</summary>
	private void DrawSpace(DrawingContext context, Size size)
	{
		// The sky overfills the board by 10 on every side, so a shake of up to 10 pixels shows no
		// bare edge.
		FillBands(context, new Rect(-10, -10, size.Width + 20, size.Height + 20),
			(0.04, 0.05, 0.11), (0.1, 0.13, 0.2), 5);
		var center = new Point(555, 75);
		var body = PixelDisc(center, 35, 35, 5);
		var rings = PixelRing(center, rx: 60, ry: 12, px: 3);
		var ring = ColorExtensions.Rgb(1, 0.85, 0.6);
		// The ring's upper half is drawn before the planet and its lower half after, so the planet
		// covers the back of the ring while the front crosses over it.
		using (context.PushClip(new Rect(center.X - 70, center.Y - 20, 140, 20))) Fill(context, rings, ring);
		var disc = Union(body);
		context.DrawGeometry(PixelPaint.Brush(ColorExtensions.Rgb(0.88, 0.6, 0.45)), null, disc);
		// A same-size disc shifted 15 right and 10 down, clipped to the planet, darkens its lower
		// right and leaves the upper left lit.
		using (context.PushGeometryClip(disc)) Fill(context, PixelDisc(new Point(center.X + 15, center.Y + 10), 35, 35, 5), ColorExtensions.Rgb(0.75, 0.48, 0.38));
		using (context.PushClip(new Rect(center.X - 70, center.Y, 140, 20))) Fill(context, rings, ring);
		var depths = new[] { 0.2, 0.45, 0.9 };
		for (var layer = 0; layer < depths.Length; layer++)
		{
			var depth = depths[layer];
			// Deeper layers get bigger and brighter dots: depth 0.9 draws 3-pixel dots at opacity
			// 0.35+0.9×0.6 = 0.89. Stars join a layer only by an exact Depth match with one of
			// these three values.
			var dot = depth > 0.8 ? 3.0 : depth > 0.4 ? 2.0 : 1.5;
			var dots = session.Stars.Where(star => star.Depth == depth).Select(star => new Rect(star.Position.X, star.Position.Y, dot, dot)).ToList();
			Fill(context, dots, Colors.White.Opacity(0.35 + depth * 0.6));
		}
	}

	private void DrawRocks(DrawingContext context)
	{
		foreach (var rock in session.Rocks)
		{
			// The rotation (degrees converted to radians) turns the art about its own origin
			// before it is moved to the rock's position.
			var transform = Matrix.CreateRotation(rock.Angle * Math.PI / 180) * Matrix.CreateTranslation(rock.Position.X, rock.Position.Y);
			using (context.PushTransform(transform))
			{
				var palette = SpaceArt.RockPalette(rock.Tint);
				// Art groups rectangles by palette key, so each colored group fills in one draw.
				foreach (var (key, rects) in rock.Art)
				{
					if (palette(key) is { } color) Fill(context, rects, color);
				}
			}
		}
	}

	private void DrawShimmer(DrawingContext context, Size size)
	{
		if (!session.Shimmering) return;
		// age is the shimmer's remaining time. Intensity fades in over the first 0.2 s and out
		// over the last 0.5 s; 0.1 s after the start it is 0.5.
		var age = session.ShimmerUntil - session.ClockTime;
		var intensity = Math.Min(1, age / 0.5) * Math.Min(1, (session.ShimmerLength - age) / 0.2);
		var palette = session.Look.Skin.Palette;
		var colors = new[] { palette.Body, palette.Gill, palette.Speckle ?? palette.Belly };
		// offset advances 8 steps per second, so the waves move in steps rather than smoothly.
		var offset = (int)(session.ClockTime * 8);
		for (var layer = 0; layer < colors.Length; layer++)
		{
			var dots = new List<Rect>();
			for (double x = 0; x < size.Width; x += 8)
			{
				var wave = Math.Sin(x / 70 + layer * 1.3 + offset * 0.35) * 18;
				// Each layer is a band 16 px lower than the one before, built from 8-wide columns
				// with y snapped to multiples of 4.
				var y = Math.Round((40 + layer * 16 + wave) / 4, MidpointRounding.AwayFromZero) * 4;
				dots.Add(new Rect(x, y, 8, 12));
			}
			Fill(context, dots, colors[layer].Opacity(0.4 * intensity));
		}
		foreach (var rock in session.Rocks)
		{
			Fill(context, PixelRing(rock.Position, rock.Radius + 6, rock.Radius + 6, 2), palette.Gill.Opacity(0.8 * intensity));
		}
	}

	/// <summary>The pickups - a pulsing shield bubble and a swaying star.</summary>
	private void DrawPickups(DrawingContext context)
	{
		foreach (var pickup in session.Pickups)
		{
			// Once a pickup is older than 6 seconds it blinks: at age 6.1, 6.1×8 = 48 is even, so
			// that frame is skipped.
			if (pickup.Age > 6 && (int)(pickup.Age * 8) % 2 == 0) continue;
			var bob = Math.Sin(pickup.Age * 4) * 3;
			var point = new Point(pickup.Position.X, pickup.Position.Y + bob);
			switch (pickup.Kind)
			{
				case AsteroidsSession.PickupKind.Shield:
				{
					// The bubble pulses between radius 16 and 14 as the sine changes sign.
					var r = Math.Sin(pickup.Age * 5) > 0 ? 16.0 : 14;
					Fill(context, PixelDisc(point, r, r, 2), ColorExtensions.Rgb(0.2, 0.45, 0.6));
					Fill(context, PixelRing(point, r, r, 2), ColorExtensions.Rgb(0.7, 0.92, 1));
					context.FillRectangle(Brushes.White, new Rect(point.X - 8, point.Y - 8, 4, 4));
					PixelDrawing.DrawPixelText(context, "S", new Point(point.X + 1, point.Y + 1), 2, Colors.White);
					break;
				}
				case AsteroidsSession.PickupKind.Star:
				{
					var sway = Math.Sin(pickup.Age * 3) * 12;
					var transform = Matrix.CreateRotation(sway * Math.PI / 180) * Matrix.CreateTranslation(point.X, point.Y);
					// The star sways up to 12 degrees either way around its position.
					using (context.PushTransform(transform)) PixelDrawing.DrawPixels(context, SpaceArt.Star, new Point(0, 0), 3, true, OutfitExtensions.ColorFor);
					break;
				}
			}
		}
	}

	private void DrawParticles(DrawingContext context)
	{
		foreach (var particle in session.Particles)
		{
			// Opacity falls from 1 to 0 over the particle's Life; each particle is a square
			// centered on its position.
			var fade = 1 - particle.Age / particle.Life;
			PixelPaint.FillRect(context, new Rect(particle.Position.X - particle.Size / 2, particle.Position.Y - particle.Size / 2, particle.Size, particle.Size), SpaceArt.Particle(particle.Color).Opacity(fade));
		}
	}

	private void DrawFenneFen(DrawingContext context)
	{
		var position = session.Position;
		// While invulnerable during play and not crashed, the critter is hidden on alternate
		// twelfths of a second so that it blinks.
		if (session.Invulnerable > 0 && !session.Crashed && (int)(session.Invulnerable * 12) % 2 == 0 && session.Phase == GamePhase.Playing) return;
		var bob = Math.Sin(session.ClockTime * 2.5) * 2;
		// Tilt is 0.06 degrees per unit of horizontal velocity, clamped to ±18: velocity 200 gives
		// 12, and 400 clamps to 18. A crashed critter instead spins 400 degrees per second.
		var tilt = Math.Max(-18, Math.Min(18, session.Velocity.X * 0.06));
		var rotation = session.Crashed ? session.ClockTime * 400 : tilt;
		// The jetpack is drawn first so the buddy sprite covers it.
		DrawJetpack(context, new Point(position.X, position.Y + bob), rotation);
		BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(position.X, position.Y + bob), session.SpriteCell, true, session.Look, rotation);
		if (session.Shielded)
		{
			var flicker = Math.Sin(session.ClockTime * 4) > 0 ? 2 : 0;
			var center = new Point(position.X, position.Y + bob);
			Fill(context, PixelRing(center, 36 + flicker, 34 + flicker, 2), ColorExtensions.Rgb(0.7, 0.92, 1));
			context.FillRectangle(Brushes.White, new Rect(center.X - 22, center.Y - 22, 6, 6));
		}
	}

	/// <summary>The critter's jetpack on its back - two nozzles, the flame longer while thrusting.</summary>
	private void DrawJetpack(DrawingContext context, Point center, double rotation)
	{
		var pack = ColorExtensions.Rgb(0.72, 0.74, 0.8);
		var packShade = ColorExtensions.Rgb(0.5, 0.52, 0.6);
		var rotate = Matrix.CreateRotation(rotation * Math.PI / 180) * Matrix.CreateTranslation(center.X, center.Y);
		using (context.PushTransform(rotate))
		{
			foreach (var side in new double[] { -1, 1 })
			{
				// Nozzles sit at left edges −17 and 9. Each is 8 wide, with a lighter 4-wide face.
				var x = side * 13 - 4;
				context.FillRectangle(PixelPaint.Brush(packShade), new Rect(x, -6, 8, 18));
				context.FillRectangle(PixelPaint.Brush(pack), new Rect(x + 1, -6, 4, 18));
				var firing = session.Thrusting && !session.Crashed;
				// Flicker switches between 0 and 3 pixels every 1/30 s. Flames are 14 long while
				// thrusting and 6 otherwise, and the bright core is 60% of that length.
				var flicker = (int)(session.ClockTime * 30) % 2 * 3.0;
				var flame = (firing ? 14 : 6) + flicker;
				context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(1, 0.55, 0.2)), new Rect(x + 1, 12, 6, flame));
				context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(1, 0.9, 0.45)), new Rect(x + 2, 12, 4, flame * 0.6));
			}
		}
	}

	private void DrawShower(DrawingContext context)
	{
		if (session.CurrentShower is not { } shower || session.Phase != GamePhase.Playing) return;
		// The warning is hidden on odd sixths of a second of the shower timer, so it blinks.
		if ((int)(shower.Timer * 6) % 2 != 0) return;
		var arrow = new[] { "...R...", "..RRR..", ".RRRRR.", "RRRRRRR", "..RRR..", "..RRR..", "..RRR.." };
		var red = ColorExtensions.Rgb(0.9, 0.22, 0.2);
		// The arrows sit 26 px out along the shower's direction, three of them spaced 40 apart
		// across it.
		var center = new Point(shower.Center.X + shower.Direction.X * 26, shower.Center.Y + shower.Direction.Y * 26);
		var angle = shower.Edge switch
		{
			0 => 180,
			1 => 90,
			2 => -90,
			_ => 0,
		};
		foreach (var offset in new double[] { -40, 0, 40 })
		{
			var across = new Vector(-shower.Direction.Y, shower.Direction.X);
			// Arrow positions are snapped to even pixels to stay on the grid.
			var x = Math.Round((center.X + across.X * offset) / 2, MidpointRounding.AwayFromZero) * 2;
			var y = Math.Round((center.Y + across.Y * offset) / 2, MidpointRounding.AwayFromZero) * 2;
			using (context.PushTransform(Matrix.CreateRotation(angle * Math.PI / 180) * Matrix.CreateTranslation(x, y)))
			{
				PixelDrawing.DrawPixels(context, arrow, new Point(0, 0), 3, true, key => key == 'R' ? red : (Color?)null);
			}
		}
	}

	private void DrawPopups(DrawingContext context)
	{
		foreach (var popup in session.Popups)
		{
			if (popup.Big)
			{
				DrawBanner(context, popup.Text, popup.Age, popup.Position, 4);
			}
			else
			{
				// Small popups rise 2 px per tenth of a second in steps; big ones go through
				// DrawBanner.
				var rise = (int)(popup.Age * 10) * 2;
				PixelDrawing.DrawPixelText(context, popup.Text, new Point(popup.Position.X, popup.Position.Y - rise), 2, Arcade.OnAccent, UnitPoint.Center, Arcade.Outline);
			}
		}
	}

	private void DrawHUD(DrawingContext context, Size size)
	{
		if (session.Phase != GamePhase.Playing) return;
		DrawChip(context, GameSession.Clock(session.Survived), new Point(12, 12), UnitPoint.TopLeading);
		// The chip shows while the player has shimmer and either charges remain or one is active.
		// Remaining seconds are rounded up, so 2.3 shows 3.
		if (session.HasShimmer && (session.ShimmerLeft > 0 || session.Shimmering))
		{
			var text = session.Shimmering
				? "Shimmer " + (int)Math.Ceiling(session.ShimmerUntil - session.ClockTime)
				: "F " + "Shimmer";
			DrawChip(context, text, new Point(size.Width - 12, 12), UnitPoint.TopTrailing);
		}
	}

	/// <summary>A big pixel banner - outline underneath, ink on top - floating up a step at a time.</summary>
	private static void DrawBanner(DrawingContext context, string text, double age, Point point, double px = 4)
	{
		var rise = (int)(age * 10) * 2;
		var position = new Point(point.X, point.Y - rise);
		// An outline by stepped offsets.
		foreach (var offset in new[] { (-2.0, 0.0), (2.0, 0.0), (0.0, -2.0), (0.0, 2.0), (2.0, 4.0), (0.0, 4.0) })
		{
			PixelDrawing.DrawPixelText(context, text, new Point(position.X + offset.Item1, position.Y + offset.Item2), px, Arcade.Outline);
		}
		PixelDrawing.DrawPixelText(context, text, position, px, Arcade.OnAccent);
	}

	/// <summary>A pixel chip - a paper box with the number in ink, snapped to the pixel grid.</summary>
	private static Rect DrawChip(DrawingContext context, string text, Point point, UnitPoint anchor, double px = 2, Color? color = null)
	{
		// Width is the text width in pixels plus 24 of padding, and height is 7 rows plus 16; at
		// px 2 the height is 30.
		var width = PixelFont.Width(text) * px + 24;
		var height = 7 * px + 16;
		// The anchor fractions choose which point of the box lands on point, and the result is
		// snapped to even pixels.
		var left = Math.Round((point.X - width * anchor.X) / 2, MidpointRounding.AwayFromZero) * 2;
		var top = Math.Round((point.Y - height * anchor.Y) / 2, MidpointRounding.AwayFromZero) * 2;
		var rect = new Rect(left, top, width, height);
		PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper);
		// The text is centered in the box, raised one pixel.
		PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink, UnitPoint.Center);
		return rect;
	}
}
