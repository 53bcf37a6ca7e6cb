/*
 * Paints a pixel-art capsule machine 40 cells wide and 42 tall, each cell a square px units
 * across, straight onto the drawing context. Render lays down the dome, capsules, reflection,
 * neck, body, slot, knob, faceplate and sparkles in that order, so later boxes paint over earlier
 * ones. CapsuleMachineArtLayout supplies the capsule spots, placed by Intro, while Frame drives
 * the bobbing, knob rocking and sparkle blinking. Setting Machine, Frame or Intro only requests a
 * repaint; nothing here keeps time.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// A capsule machine seen from the front: a glass dome full of capsules above a glossy body with a coin slot
/// and a draw knob. The art is a pure function of the machine, the animation frame and the intro fraction,
/// so the caller decides when it redraws.
/// </summary>
public sealed class CapsuleMachineArt : PixelControl
{
	private LimitedMachine? machine;
	private int frame;
	private double intro = 1;
	private double px = 4;

	public LimitedMachine? Machine
	{
		get => machine;
		set { machine = value; InvalidateVisual(); }
	}

	public int Frame
	{
		get => frame;
		set { frame = value; InvalidateVisual(); }
	}

	/// <summary>How far the introduction has played, 0 to 1.</summary>
	public double Intro
	{
		get => intro;
		set { intro = value; InvalidateVisual(); }
	}

	public double Px
	{
		get => px;
		set { px = value; Changed(); }
	}

	/// <summary>A new px changes both the size asked for and every cell.</summary>
	private void Changed()
	{
		InvalidateMeasure();
		InvalidateVisual();
	}

	/// <summary>
	/// At the default px of 4 this asks for 160 by 168.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => new Size(40 * px, 42 * px);

	public override void Render(DrawingContext context)
	{
		double size = px;

		// Cell and Box take positions and sizes in cells and scale them by px, which keeps every
		// shape on the pixel grid.
		void Cell(int x, int y, Color color) =>
			context.FillRectangle(PixelPaint.Brush(color), new Rect(x * size, y * size, size, size));

		void Box(int x, int y, int w, int h, Color color) =>
			context.FillRectangle(PixelPaint.Brush(color), new Rect(x * size, y * size, w * size, h * size));

		Color outline = CapsuleInk.Outline;

		// The dome: a round glass pod, cut flat where it meets the body.
		bool Inside(int x, int y)
		{
			// Tests the cell's center against a circle of radius 12.5 around (20, 12), and y <= 22
			// slices the bottom off flat; cell (20, 0) is offset (0.5, -11.5), and 132.5 <=
			// 156.25, so it is inside.
			double dx = x + 0.5 - 20;
			double dy = y + 0.5 - 12;
			return dx * dx + dy * dy <= 12.5 * 12.5 && y <= 22;
		}

		for (int y = -1; y <= 23; y++)
		{
			for (int x = 6; x <= 34; x++)
			{
				if (!Inside(x, y)) continue;
				// A cell with any outside neighbor becomes outline, which also edges the flat row
				// at y = 22, because the cells below it fail the y test.
				bool edge = !Inside(x - 1, y) || !Inside(x + 1, y) || !Inside(x, y - 1) || !Inside(x, y + 1);
				// Each row is drawn one cell below where it is tested, shifting the pod down by
				// one.
				Cell(x, y + 1, edge ? outline : CapsuleInk.Glass);
			}
		}

		// The capsules, placed by how far the intro has played. Once it is done, every third one bobs.
		(int x, int y)[] spots = CapsuleMachineArtLayout.Spots;
		CapsuleTier[] shells = CapsuleMachineArtLayout.Shells;
		for (int i = 0; i < spots.Length; i++)
		{
			CapsuleTier shell = shells[i % shells.Length];
			// A null from Place means the intro has not yet brought this capsule in.
			if (CapsuleMachineArtLayout.Place(i, intro) is not { } spot) continue;
			(int x, int y) = spot;

			// Only after the intro, and only on odd frames, do capsules 0, 3, 6 and so on rise one
			// cell.
			int bounce = intro >= 1 && frame % 2 == 1 && i % 3 == 0 ? -1 : 0;
			int px = x, py = y + bounce;

			// Each capsule is 5 cells wide and 4 tall: a colored top with one highlight cell and a
			// cream bottom, with the outer rows trimmed to 3 cells so it looks rounded.
			Box(px + 1, py, 3, 1, CapsuleInk.Light(shell));
			Box(px, py + 1, 5, 1, CapsuleInk.Base(shell));
			Box(px, py + 2, 5, 1, CapsuleInk.ShellCream);
			Box(px + 1, py + 3, 3, 1, CapsuleInk.ShellCream);
			Cell(px + 1, py + 1, CapsuleInk.Light(shell));
		}

		// A soft reflection down the left of the pod.
		Box(12, 3, 2, 1, Colors.White.Opacity(0.55));
		Box(10, 4, 2, 1, Colors.White.Opacity(0.55));
		Box(9, 5, 1, 2, Colors.White.Opacity(0.4));

		// The molded neck down into the body.
		Box(17, 0, 6, 1, outline);
		// The side and top colors then cover the middle of these outline rows, leaving one outline
		// cell at each end.
		Box(16, 1, 8, 1, outline);
		(Color top, Color side, Color dark) = CapsuleInk.Body(machine.GetValueOrDefault());
		Box(17, 1, 6, 1, side);
		Box(18, 0, 4, 1, top);

		// The body: a coin-colored rim over a thick glossy box.
		Box(8, 24, 24, 1, outline);
		Box(9, 25, 22, 2, CapsuleInk.Coin);
		Box(9, 25, 22, 1, CapsuleInk.CoinLight);
		Box(8, 27, 24, 10, outline);
		Box(9, 27, 22, 9, side);
		Box(9, 27, 22, 1, top);
		Box(9, 35, 22, 1, dark);

		// The coin slot on the left.
		Box(11, 29, 5, 2, outline);
		Box(12, 29, 3, 1, CapsuleInk.Coin);
		Box(11, 32, 7, 3, outline);
		Box(12, 33, 5, 1, CapsuleInk.StageLow);

		// Right, the draw knob. It rocks during the intro and, after it, on every other pair of frames.
		bool tilt = intro < 1 ? (int)(intro / 0.12) % 2 == 1 : frame % 4 >= 2;
		Box(22, 29, 7, 6, outline);
		Box(23, 30, 5, 4, CapsuleInk.Coin);
		Box(23, 30, 5, 1, CapsuleInk.CoinLight);
		if (tilt)
		{
			Box(25, 30, 1, 4, CapsuleInk.CoinDeep);
			Box(23, 32, 5, 1, CapsuleInk.CoinDeep);
		}
		else
		{
			Cell(24, 31, CapsuleInk.CoinDeep);
			Cell(26, 33, CapsuleInk.CoinDeep);
			Cell(26, 31, CapsuleInk.CoinDeep);
			Cell(24, 33, CapsuleInk.CoinDeep);
			Cell(25, 32, CapsuleInk.CoinDeep);
		}

		// The faceplate.
		Box(6, 37, 28, 1, outline);
		Box(6, 38, 28, 2, dark);
		Box(6, 40, 28, 1, outline);

		// Sparkles over the dome.
		(int x, int y)[] sparkles = CapsuleMachineArtLayout.Sparkles;
		for (int i = 0; i < sparkles.Length; i++)
		{
			// The i offset staggers which sparkles go dark, each one skipping one frame in three.
			if ((frame + i) % 3 == 0) continue;
			(int x, int y) = sparkles[i];
			Color color = i % 2 == 0 ? CapsuleInk.CoinLight : CapsuleInk.Bulbs[1];
			Color soft = color.Opacity(0.6);
			Cell(x, y, color);
			Cell(x - 1, y, soft);
			Cell(x + 1, y, soft);
			Cell(x, y - 1, soft);
			Cell(x, y + 1, soft);
		}
	}
}
