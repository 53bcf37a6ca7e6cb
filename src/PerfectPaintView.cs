/*
 * Renders the paint-by-numbers screen from a shared PaintSession: either the picker grid of
 * picture cards or the open picture with its palette, with confetti always drawn last on top. The
 * view keeps no game state of its own; it reads layout rects, pointer, selection, painted flags,
 * flashes, pops and timing from the session, and passes pointer hover back to it. While attached
 * it listens to the shared progress object so that tick badges redraw when pictures are finished.
 * Cells are gathered into rect lists per colour or role and each list is filled in one call.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace FenneFen;

internal static class PaintMarks
{
	/// <summary>
	/// Pixel rows for the tick badge; each 'W' becomes a white pixel and each '.' gets no colour
	/// from ColorFor, so it stays transparent.
	/// </summary>
	public static readonly string[] Check =
	[
		"......WW",
		".....WW.",
		"WW..WW..",
		".WWWW...",
		"..WW...."
	];

	public static Color? ColorFor(char key)
	{
		return key == 'W' ? Colors.White : null;
	}

	/// <summary>
	/// Weighted brightness of the colour picks dark or white text for a chip label: yellow
	/// (255,255,0) gives 0.886, above 0.6, so dark text; pure blue gives 0.114, so white.
	/// </summary>
	public static Color Contrast(Color color)
	{
		double red = color.R / 255.0;
		double green = color.G / 255.0;
		double blue = color.B / 255.0;
		return 0.299 * red + 0.587 * green + 0.114 * blue > 0.6
			? ColorExtensions.Hex(0x14263A)
			: Colors.White;
	}
}

internal sealed class PerfectPaintView : PixelControl
{
	private readonly PaintSession session;

	/// <summary>
	/// The control's size is set once from the session's arena, so hit positions from the pointer
	/// match the session's layout coordinates.
	/// </summary>
	public PerfectPaintView(PaintSession session)
	{
		this.session = session;
		Width = session.Arena.Width;
		Height = session.Arena.Height;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The subscription is paired with the removal on detach so the shared progress object does
		// not keep a detached view alive or repaint it.
		GameProgress.Shared.PropertyChanged += ProgressChanged;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		GameProgress.Shared.PropertyChanged -= ProgressChanged;
		base.OnDetachedFromVisualTree(e);
	}

	private void ProgressChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		InvalidateVisual();
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		session.PointerHover(e.GetPosition(this));
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		// Passing null clears the hover point, so hover outlines on cards and the back button go
		// away when the pointer leaves.
		session.PointerHover(null);
	}

	public override void Render(DrawingContext context)
	{
		Size size = session.Arena;
		context.Fill(new Rect(size), Arcade.Paper);
		if (session.CurrentStage == PaintSession.Stage.Picking)
		{
			DrawPicker(context, size);
		}
		else
		{
			DrawGrid(context);
			DrawPalette(context);
		}

		DrawConfetti(context);
	}

	/// <summary>
	/// Even-odd filling of an outer and an inner notched box leaves only a frame of the given
	/// width, used for flash, pop and selection outlines.
	/// </summary>
	private static Geometry Ring(Rect rect, double width)
	{
		var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
		geometry.Children.Add(PixelBox.Notched(rect, 2));
		geometry.Children.Add(PixelBox.Notched(rect.Deflate(width), 2));
		return geometry;
	}

	private void DrawPicker(DrawingContext context, Size size)
	{
		if (session.Phase == GamePhase.Playing)
		{
			PixelDrawing.DrawPixelText(context, "Pick a picture to paint", new Point(size.Width / 2, 34), 3, Arcade.Ink);
		}

		double titleSize = session.PickerTitlePx;
		for (int index = 0; index < session.Pictures.Count; index++)
		{
			PaintPicture picture = session.Pictures[index];
			Rect card = session.PickerRect(index);
			var hover = session.Pointer.HasValue && card.Contains(session.Pointer.Value);
			// A picture counts as finished when its id is in the shared progress set, which
			// decides both colour art and the tick badge.
			var done = GameProgress.Shared.Paints.Contains(picture.Id);

			// The tile is 2px shorter than the card so the drop edge drawn below it stays inside
			// the card.
			var tile = new Rect(card.X, card.Y, card.Width, card.Height - 2);
			context.DrawBox(tile, 2,
				fill: Arcade.BevelLight,
				outline: hover ? Arcade.Tint : Arcade.Outline,
				light: null,
				dark: Arcade.BevelDark,
				drop: true);

			// Whole-pixel cell size that fits the art in about 116 by 118; a picture 8 wide and 10
			// high gets min(11, 14) = 11px cells.
			double cell = Math.Floor(Math.Min(118.0 / picture.Height, 116.0 / picture.Width));
			double artWidth = cell * picture.Width;
			double artHeight = cell * picture.Height;
			// Centres the art horizontally and within a 120px band that starts 12px below the tile
			// top.
			var origin = new Point(DrawingHelpers.Round(tile.Center.X - artWidth / 2), DrawingHelpers.Round(tile.Top + 12 + (120 - artHeight) / 2));
			var fillRects = new List<Rect>();
			var colorRects = new Dictionary<int, List<Rect>>();
			// Cells are row-major: index i sits at column i % Width and row i / Width; null cells
			// are left blank.
			for (int i = 0; i < picture.Cells.Length; i++)
			{
				int? cellColor = picture.Cells[i];
				if (cellColor is not { } color)
				{
					continue;
				}

				var cellRect = new Rect(
					origin.X + i % picture.Width * cell,
					origin.Y + i / picture.Width * cell,
					cell,
					cell);
				// Finished pictures are grouped by palette index and drawn in their real colours,
				// unfinished ones as a single-colour silhouette.
				if (done)
				{
					if (!colorRects.TryGetValue(color, out List<Rect>? grouped))
					{
						colorRects[color] = grouped = [];
					}

					grouped.Add(cellRect);
				}
				else
				{
					fillRects.Add(cellRect);
				}
			}

			context.Fill(fillRects, Arcade.Rule);
			foreach ((int color, List<Rect> rects) in colorRects)
			{
				context.Fill(rects, picture.Colors[color]);
			}

			if (session.Phase == GamePhase.Playing)
			{
				PixelDrawing.DrawPixelText(context, picture.Title, new Point(tile.Center.X, tile.Bottom - 22), titleSize, Arcade.Ink);
				PixelDrawing.DrawPixelText(context, $"{index + 1}", new Point(tile.Left + 12, tile.Top + 12), 1.5, Arcade.InkSoft, UnitPoint.TopLeading);
			}

			if (done)
			{
				var badge = new Rect(tile.Right - 32, tile.Top + 8, 24, 22);
				PixelDrawing.DrawPixelBox(context, badge, 2, Arcade.Good, Arcade.Outline, false);
				PixelDrawing.DrawPixels(context, PaintMarks.Check, badge.Center, 2, true, PaintMarks.ColorFor);
			}
		}
	}

	private void DrawGrid(DrawingContext context)
	{
		PaintPicture picture = session.Picture;
		double cell = session.CellSize;
		Point origin = session.GridOrigin;

		// The frame extends 8px beyond the grid on every side.
		var frame = new Rect(origin.X - 8, origin.Y - 8, cell * picture.Width + 16, cell * picture.Height + 16);
		PixelDrawing.DrawPixelBox(context, frame, 2, Arcade.Paper, null, true, null, null, true);

		double cellTextScale = cell >= 18 ? 1.5 : 1.0;
		var emptyRects = new List<Rect>();
		var lineRects = new List<Rect>();
		var numberRects = new List<Rect>();
		var selectedEmpty = new List<Rect>();
		var selectedNumbers = new List<Rect>();
		var paintedRects = new Dictionary<int, List<Rect>>();
		for (int index = 0; index < picture.Cells.Length; index++)
		{
			int? cellColorNullable = picture.Cells[index];
			if (!cellColorNullable.HasValue)
			{
				continue;
			}

			int cellColor = cellColorNullable.GetValueOrDefault();
			Rect rect = session.CellRect(index);
			// Painted cells are grouped by colour and get no grid lines or numbers.
			if (session.Painted[index])
			{
				if (!paintedRects.TryGetValue(cellColor, out List<Rect>? grouped))
				{
					paintedRects[cellColor] = grouped = new List<Rect>();
				}

				grouped.Add(rect);
				continue;
			}

			// The selected colour's empty cells are highlighted only while painting, not after the
			// picture is done.
			bool selected = cellColor == session.Selected && session.CurrentStage == PaintSession.Stage.Painting;
			if (selected)
			{
				selectedEmpty.Add(rect);
			}
			else
			{
				emptyRects.Add(rect);
			}

			// Each unpainted cell contributes only a 1px top edge and a 1px left edge.
			lineRects.Add(new Rect(rect.X, rect.Y, rect.Width, 1));
			lineRects.Add(new Rect(rect.X, rect.Y, 1, rect.Height));

			// The label is the palette index plus one; the font is 7 units tall, scaled by
			// cellTextScale for centring.
			var age = $"{cellColor + 1}";
			var textWidth = PixelFont.Width(age) * cellTextScale;
			var textHeight = 7 * cellTextScale;
			var glyphRects = PixelFont.Rects(age, new Point(
				DrawingHelpers.Round(rect.Center.X - textWidth / 2),
				DrawingHelpers.Round(rect.Center.Y - textHeight / 2)), cellTextScale);
			if (selected)
			{
				selectedNumbers.AddRange(glyphRects);
			}
			else
			{
				numberRects.AddRange(glyphRects);
			}
		}

		// Order matters: empty fills, then painted colours, then lines and numbers on top of them.
		context.Fill(emptyRects, Arcade.PaperDeep);
		context.Fill(selectedEmpty, Arcade.BevelLight);
		foreach ((int color, List<Rect> rects) in paintedRects)
		{
			context.Fill(rects, picture.Colors[color]);
		}

		context.Fill(lineRects, Arcade.Rule);
		context.Fill(numberRects, Arcade.InkSoft.Opacity(0.7));
		context.Fill(selectedNumbers, Arcade.Ink);

		// A wrong-cell flash is fully opaque for 0.3s, then half; the ring shakes 2px left or
		// right each 1/30s, e.g. age 0.05 gives (int)1.5 = 1, odd, so -2.
		foreach ((int index, double born) in session.Flashes)
		{
			double age = session.Elapsed - born;
			Rect wrong = session.CellRect(index);
			using (context.PushOpacity(age < 0.3 ? 1 : 0.5))
			{
				context.Fill(wrong, Arcade.Bad);
				double shake = (int)(age * 30) % 2 == 0 ? 2 : -2;
				Rect shaken = wrong.Translate(new Vector(shake, 0));
				context.DrawGeometry(PixelPaint.Brush(Colors.White), null, Ring(shaken, 2));
			}
		}

		// A pop ring shows for 0.16s and grows by 4px after the first 0.08s.
		foreach (PaintSession.Pop pop in session.Pops)
		{
			double age = session.Elapsed - pop.Born;
			if (age >= 0.16)
			{
				continue;
			}

			double grow = age < 0.08 ? 0 : 4;
			Rect rect = new(pop.Point.X - cell / 2 - grow / 2, pop.Point.Y - cell / 2 - grow / 2, cell + grow, cell + grow);
			context.DrawGeometry(PixelPaint.Brush(Arcade.Outline), null, Ring(rect, 2));
		}
	}

	private void DrawPalette(DrawingContext context)
	{
		PaintPicture picture = session.Picture;

		// The back button shows only while painting.
		if (session.CurrentStage == PaintSession.Stage.Painting)
		{
			Rect back = session.BackRect;
			var hover = session.Pointer.HasValue && back.Contains(session.Pointer.Value);
			PixelDrawing.DrawPixelBox(context, new Rect(back.X, back.Y, back.Width, back.Height - 2), 2,
				Arcade.PaperDeep, hover ? Arcade.Tint : Arcade.Outline, true, null, null, true);
			PixelDrawing.DrawPixelText(context, "◂ Pictures", back.Center, 2, Arcade.Ink);
		}

		PixelDrawing.DrawPixelText(context, picture.Title, new Point(412, 64), 2, Arcade.Ink, UnitPoint.Leading);
		for (int index = 0; index < picture.Colors.Length; index++)
		{
			DrawSwatch(index, picture.Colors[index], context);
		}

		Rect track = new(412, 382, 120, 14);
		PixelDrawing.DrawPixelBox(context, track, 2, Arcade.PaperDeep, null, false);
		Rect fillArea = track.Deflate(4);
		// The bar width is rounded down to an even pixel count: with a 112px fill area, progress
		// 0.3 gives 33.6, then 16 times 2 = 32.
		double barWidth = Math.Floor(fillArea.Width * session.Progress / 2) * 2;
		if (barWidth > 0)
		{
			context.Fill(new Rect(fillArea.X, fillArea.Y, barWidth, fillArea.Height), Arcade.Ink);
		}

		BuddyDrawing.DrawBuddy(context, session.BuddyPose(), new Point(588, 380), 3, look: session.Look);

		if (session.CurrentStage == PaintSession.Stage.Done && session.Phase == GamePhase.Playing)
		{
			// "Beautiful" starts at scale 5 for 0.12s and then settles to 4; the pill's width and
			// height follow the text scale.
			double textSize = session.Elapsed - session.DoneAt < 0.12 ? 5 : 4;
			double textWidth = PixelFont.Width("Beautiful") * textSize + 40;
			Rect pill = new Rect(DrawingHelpers.Round(200 - textWidth / 2), 194 - textSize * 2, DrawingHelpers.Round(textWidth), 48 + textSize * 4);
			PixelDrawing.DrawPixelBox(context, pill, 2, Arcade.Paper, null, true, null, null, true);
			PixelDrawing.DrawPixelText(context, "Beautiful", new Point(200, 218), textSize, Arcade.Ink);
		}
	}

	private void DrawSwatch(int number, Color color, DrawingContext context)
	{
		Rect rect = session.SwatchRect(number);
		bool selected = number == session.Selected;
		int remaining = session.Remaining(number);
		if (selected)
		{
			PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.BevelLight, Arcade.Tint, false);
			context.DrawGeometry(PixelPaint.Brush(Arcade.Tint), null, Ring(rect.Deflate(2), 2));
		}
		else
		{
			PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.PaperDeep, Arcade.Rule, false);
		}

		// Chip size is the swatch height minus 8, capped at 30; a 44px swatch gives 30.
		double size = Math.Min(30, (rect.Height - 8) / 2 * 2);
		Rect chip = new Rect(rect.X + 8, DrawingHelpers.Round(rect.Center.Y - size / 2), size, size);
		PixelDrawing.DrawPixelBox(context, chip, 2, color, Arcade.Outline, false);
		PixelDrawing.DrawPixelText(context, $"{number + 1}", chip.Center, size >= 24 ? 2 : 1.5, PaintMarks.Contrast(color));

		// A colour with no cells left shows "Done" in the good colour instead of a count.
		if (remaining == 0)
		{
			PixelDrawing.DrawPixelText(context, "Done", new Point(chip.Right + 12, rect.Center.Y), 2, Arcade.Good, UnitPoint.Leading);
		}
		else
		{
			PixelDrawing.DrawPixelText(context, $"{remaining} left", new Point(chip.Right + 12, rect.Center.Y), 2, Arcade.Ink, UnitPoint.Leading);
		}
	}

	/// <summary>
	/// Each piece is moved to its point, then turned by Spin times its age about its own centre,
	/// and drawn at half opacity after 2.5s.
	/// </summary>
	private void DrawConfetti(DrawingContext context)
	{
		foreach (PaintSession.Confetti confetti in session.ConfettiPieces)
		{
			double age = session.Elapsed - confetti.Born;
			using (context.PushOpacity(age < 2.5 ? 1 : 0.5))
			using (context.PushTransform(Matrix.CreateTranslation(confetti.Point.X, confetti.Point.Y)))
			using (context.PushTransform(Matrix.CreateRotation(confetti.Spin * age)))
			{
				context.Fill(new Rect(-4, -2, 8, 4), confetti.Color);
			}
		}
	}
}
