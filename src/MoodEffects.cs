/*
 * Draws the pet's transient mood marks and computes the Deluxe skin's per-frame pixels. The
 * `MoodEffects` control keeps one `MoodEffectsContext`, which `Update` replaces on each animation
 * tick. `Render` dispatches on the mood tier to `HappyMoodEffects` or `SadMoodEffects`. Those turn
 * an age in seconds into a visibility window, growth, fade and drift, then draw icons through
 * `BuddyMarks.Icon` at head-relative or body points. Separately, `DeluxeShade.Paint` sorts cells
 * on an 18×20 grid into kinds, spreads heat over the solid ones, and maps each kind to a color for
 * one of three frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// The mood drawing as a readonly value: the overlay layers and every
/// per-mood module work in cell coordinates over this one context rather
/// than re-projecting pixels through the layout by hand.
public readonly record struct MoodEffectsContext(
	BuddyFrame Frame,
	BuddyLayout Layout,
	Species Species = Species.Axolotl)
{
	/// Pose-composed mood context, so effects ride the body's lift and
	/// drift.
	public MoodContext Context => Frame.MoodContext;

	/// A cell point on the posed body: adding the pose's offset and
	/// lift lands the mood art on the body.
	public Point Point(double cellX, double cellY)
	{
		// The layout maps the cell to pixels, then the pose offset is added and the lift is
		// subtracted in whole cells: a lift of 2 with a 10-pixel cell raises the point by 20
		// pixels.
		var pose = Frame.Pose;
		var p = Layout.Point(cellX, cellY);
		return new Point(p.X + pose.OffsetX,
			p.Y + pose.OffsetY - pose.LiftCells * Layout.Cell);
	}

	/// Head-relative anchor: marks float relative to the species' head,
	/// its topmost drawn art in the posed frame.
	public Point HeadPoint(double cellX, double cellY)
	{
		// Three rows above the frame's top row becomes cellY 0, so a mark at cellY 0.2 sits 2.8
		// rows above the topmost drawn art.
		var head = BuddySprite.Frame(Frame.Pose, Species).Top - 3;
		return Point(cellX, cellY + head);
	}
}

/// Transient named marks over the mood: the happy sparkles, hearts, and
/// notes, and sad's falling tears. Each age-driven mark declares its own
/// lifetime, fade, and rise, so one overlay serves every mood.
public sealed class MoodEffects : Control
{
	/// <summary>
	/// Replaced as a whole by each `Update` call and read only by `Render`.
	/// </summary>
	private MoodEffectsContext effects;

	public MoodEffects(
		BuddyFrame frame,
		BuddyLayout layout,
		Species species = Species.Axolotl)
	{
		// Pointer hits pass through to whatever lies beneath the overlay.
		IsHitTestVisible = false;
		Update(frame, layout, species);
	}

	/// In place: the companion redraws this overlay on its animation tick,
	/// so the ctor idiom would allocate a control per frame.
	public void Update(
		BuddyFrame frame,
		BuddyLayout layout,
		Species species = Species.Axolotl)
	{
		effects = new MoodEffectsContext(frame, layout, species);
		BuddyMarks.Fit(this, layout);
		// Schedules a new `Render`, so the replaced context is drawn on the next pass.
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		// Tiers other than `Happy` and `Sad` draw nothing.
		switch (effects.Context.Tier)
		{
			case MoodTier.Happy:
				HappyMoodEffects.Draw(context, effects);
				break;
			case MoodTier.Sad:
				SadMoodEffects.Draw(context, effects);
				break;
		}
	}
}

/// Happy readings of a mood context.
public static class MoodContextExtensions
{
	/// <summary>
	/// `HappyBeatKind` multiplies the time since the beat by 7, floors it and takes the result
	/// modulo 3, so the kind changes every 1/7 second: 0.2 s gives 1.4, then 1 (note); 0.3 s gives
	/// 2.1, then 2 (heart); 0.5 s gives 3.5, then 3, then 0 (sparkle). `Abs` keeps a negative
	/// remainder in range. `HappyGlow` holds only above 0.66, not at 0.66 itself.
	/// </summary>
	extension(MoodContext c)
	{
		/// Which idle beat a happy mood shows: sparkle, note, or heart,
		/// cycling with the time since the beat.
		public int? HappyBeatKind => c.Beat is { } beat
			? (int)(Math.Abs((Math.Floor((c.Now - beat) * 7d) % 3d)))
			: (int?)null;

		/// Bright and steady.
		public bool HappyGlow => c.Strength > 0.66;
	}
}

/// Happy-only named marks, keyed off interaction mode and context.
/// Short marks accompany action; hearts are reserved for affection plus
/// an idle beat.
public static class HappyMoodEffects
{
	public static void Draw(
		DrawingContext context,
		MoodEffectsContext effects)
	{
		var moodContext = effects.Context;
		switch (moodContext.Mode)
		{
			case BuddyMode.Idle:
			case BuddyMode.Talking:
				// Without a beat, idle and talking draw nothing. The beat value is passed on as
				// the age, shifted so the sparkles appear only once it passes 0.3 and the heart
				// once it passes 0.15.
				if (moodContext.Beat is not { } beat) break;
				switch (moodContext.HappyBeatKind)
				{
					case 0: Sparkles(context, effects, beat - 0.3); break;
					case 1: Note(context, effects, beat); break;
					// Kind 2 lands here. The kind cannot be null, because `Beat` was matched
					// above.
					default: Hearts(context, effects, beat - 0.15, 1); break;
				}
				break;
			case BuddyMode.Thinking:
				if (moodContext.Beat is not { } idea) break;
				Idea(context, effects, idea);
				break;
			case BuddyMode.Booped:
				Sparkles(context, effects, moodContext.Elapsed);
				break;
			case BuddyMode.Patted:
				// The modulo restarts the two-heart sequence every 1.2 seconds for as long as the
				// pat lasts.
				Hearts(context, effects, moodContext.Elapsed % 1.2, 2);
				break;
			case BuddyMode.Spinning:
				Sparkles(context, effects, moodContext.Elapsed - 0.8);
				break;
			case BuddyMode.Greeting:
				Hearts(context, effects, moodContext.Elapsed - 0.4, 1);
				break;
			case BuddyMode.Held:
				Held(context, effects, moodContext);
				break;
			case BuddyMode.Acting:
				Acting(context, effects, moodContext);
				break;
			// These modes draw no happy marks.
			case BuddyMode.Thrown:
			case BuddyMode.Impact:
			case BuddyMode.Hurt:
			case BuddyMode.Exploding:
				break;
		}
	}

	private static void Held(
		DrawingContext context,
		MoodEffectsContext effects,
		MoodContext moodContext)
	{
		switch (moodContext.HoldStyle)
		{
			case HoldStyle.Bashful:
				// Sparkles begin 1.5 seconds into a bashful hold and then restart every 0.9
				// seconds.
				if (moodContext.Elapsed > 1.5)
					Sparkles(context, effects,
						(moodContext.Elapsed - 1.5) % 0.9);
				break;
			case HoldStyle.Carry:
				// Carry hearts are skipped under reduced motion and appear from one second in.
				if (!moodContext.ReduceMotion)
					Hearts(context, effects,
						moodContext.Elapsed - 1, 1);
				break;
			default:
				break;
		}
	}

	private static void Acting(
		DrawingContext context,
		MoodEffectsContext effects,
		MoodContext moodContext)
	{
		// Each subtracted offset delays that act's sparkles by the same number of seconds after
		// the act starts.
		switch (moodContext.Act)
		{
			case BuddyAct.Hop:
				Sparkles(context, effects, moodContext.Elapsed - 0.32);
				break;
			case BuddyAct.Boing:
				Sparkles(context, effects, moodContext.Elapsed - 0.34);
				break;
			case BuddyAct.Flip:
				Sparkles(context, effects, moodContext.Elapsed - 0.62);
				break;
			case BuddyAct.Bounce:
				Sparkles(context, effects, moodContext.Elapsed - 0.86);
				break;
			case BuddyAct.Giggle:
			case BuddyAct.Nod:
				Sparkles(context, effects, moodContext.Elapsed);
				break;
			case BuddyAct.Wink:
				Wink(context, effects, moodContext.Elapsed);
				break;
			case BuddyAct.Snuggle:
				Hearts(context, effects, moodContext.Elapsed - 0.2, 2);
				break;
			case BuddyAct.Dance:
				Sparkles(context, effects, moodContext.Elapsed - 1.6);
				break;
			case BuddyAct.Appear:
			case BuddyAct.Reform:
				Sparkles(context, effects, moodContext.Elapsed - 0.4);
				break;
			default:
				break;
		}
	}

	private static void Sparkles(
		DrawingContext context,
		MoodEffectsContext effects,
		double age)
	{
		// Two bursts start 0.22 s apart, and each shows for local ages strictly between 0 and 0.8.
		// The argument after the point grows from 0.5 to 1 over the first 0.15. `fade` drops over
		// the last 0.3. The bursts mirror at head x 9 ± 8.6 and climb 2 cells per second. At age
		// 0.5, burst 0 has full rise and fade, while burst 1 is at local 0.28 and y 0.2 − 0.56 =
		// −0.36.
		for (var burst = 0; burst < 2; burst++)
		{
			var localAge = age - burst * 0.22;
			if (localAge <= 0 || localAge >= 0.8) continue;
			var rise = Math.Min(1, localAge / 0.15);
			var fade = Math.Min(1, (0.8 - localAge) / 0.3);
			var offset = burst == 0 ? -1 : 1;
			BuddyMarks.Icon(context, PixelIcon.Sparkle,
				effects.Layout.Cell * 0.32,
				effects.HeadPoint(9 + offset * 8.6, 0.2 - localAge * 2),
				0.5 + 0.5 * rise, fade);
		}
	}

	private static void Hearts(
		DrawingContext context,
		MoodEffectsContext effects,
		double age,
		int count)
	{
		// Hearts are staggered 0.35 s apart and each lives 0.9. A single heart sits 5 cells right
		// of x 9, and a pair splits to −5 and +5. A sine sway of ±0.4 cells rides on a rise of 3
		// cells per second. At local 0.7, `fade` is 0.2 / 0.35 ≈ 0.57.
		for (var index = 0; index < count; index++)
		{
			var localAge = age - index * 0.35;
			if (localAge <= 0 || localAge >= 0.9) continue;
			var fade = Math.Min(1, (0.9 - localAge) / 0.35);
			var offset = count == 1 ? 1 : index == 0 ? -1 : 1;
			var sway = Math.Sin(localAge * 9) * 0.4;
			BuddyMarks.Icon(context, PixelIcon.SmallHeart,
				effects.Layout.Cell * 0.3,
				effects.HeadPoint(9 + offset * 5 + sway,
					0.8 - localAge * 3),
				0.6 + 0.4 * Math.Min(1, localAge / 0.15), fade);
		}
	}

	private static void Note(
		DrawingContext context,
		MoodEffectsContext effects,
		double age)
	{
		// The note shows between ages 0.1 and 1.2, so its local age runs from 0 to 1.1. It climbs
		// 2.5 cells per second, wobbles ±0.5 cells around x 17.2, and fades over its last 0.35.
		if (age <= 0.1 || age >= 1.2) return;
		var localAge = age - 0.1;
		var fade = Math.Min(1, (1.1 - localAge) / 0.35);
		BuddyMarks.Icon(context, PixelIcon.Note,
			effects.Layout.Cell * 0.36,
			effects.HeadPoint(17.2 + Math.Sin(localAge * 8) * 0.5,
				0.4 - localAge * 2.5),
			1, fade, 0, null, Colors.White.Opacity(0.9), 1);
	}

	private static void Idea(
		DrawingContext context,
		MoodEffectsContext effects,
		double age)
	{
		// A single sparkle held still at head (17.6, −0.4). It grows over its first 0.12 and fades
		// over the last 0.3 of its 0.9-second window.
		if (age <= 0.2 || age >= 1.1) return;
		var localAge = age - 0.2;
		var rise = Math.Min(1, localAge / 0.12);
		var fade = Math.Min(1, (0.9 - localAge) / 0.3);
		BuddyMarks.Icon(context, PixelIcon.Sparkle,
			effects.Layout.Cell * 0.36,
			effects.HeadPoint(17.6, -0.4),
			0.4 + 0.6 * rise, fade);
	}

	private static void Wink(
		DrawingContext context,
		MoodEffectsContext effects,
		double age)
	{
		// The wink glint lives 0.52 s, from age 0.08 to 0.6, and sits lower on the head than the
		// other marks at row 3.6. It grows over 0.1 and fades over the final 0.2.
		if (age <= 0.08 || age >= 0.6) return;
		var localAge = age - 0.08;
		var fade = Math.Min(1, (0.52 - localAge) / 0.2);
		BuddyMarks.Icon(context, PixelIcon.Sparkle,
			effects.Layout.Cell * 0.28,
			effects.HeadPoint(14, 3.6),
			0.5 + 0.5 * Math.Min(1, localAge / 0.1), fade);
	}
}

/// Sad mood-only named marks: falling teardrops at the eyes, shown while
/// idle with motion enabled.
public static class SadMoodEffects
{
	public static void Draw(
		DrawingContext context,
		MoodEffectsContext effects)
	{
		var moodContext = effects.Context;
		// No tears are drawn without a beat, outside idle, or under reduced motion; here the beat
		// value is used directly as the age.
		if (moodContext.Beat is not { } now
			|| moodContext.Mode != BuddyMode.Idle
			|| moodContext.ReduceMotion) return;
		// Strength 0.35 or more shows the side-0 drop once past 0.95, and 0.75 or more adds side 1
		// from 1.0. At strength 0.5 and 1.2, only side 0 draws, at age 0.25.
		if (moodContext.Strength >= 0.35 && now > 0.95)
			Drop(context, effects, now - 0.95, 0);
		if (moodContext.Strength >= 0.75 && now > 1)
			Drop(context, effects, now - 1, 1);
	}

	private static void Drop(
		DrawingContext context,
		MoodEffectsContext effects,
		double age,
		int side)
	{
		var pose = effects.Frame.Pose;
		var frame = BuddySprite.Frame(pose, effects.Species);
		// The drop starts one row below the eye row plus 2 plus the pose's tear rows.
		var row = frame.EyeRow + 2 + MoodLayer.SadTearRows(pose) + 1;
		var column = BuddySprite.TearColumn(side, pose, effects.Species);
		// The drop falls 7 cells per second and fades linearly to zero at age 0.4, then stays at
		// zero. At age 0.2 it has fallen 1.4 cells and its fade is 0.5.
		var fall = age * 7;
		var fade = Math.Max(0, 1 - age / 0.4);
		BuddyMarks.Icon(context, PixelIcon.Tear, effects.Layout.Cell * 0.34,
			effects.Point(column + 0.5, row + 0.5 + fall), 1, fade);
	}
}

/// The Deluxe skin's shade: the face and eyes keep the palette's colors,
/// gem eyes are painted over the sockets, the fur climbs a violet heat
/// ramp, and frost, twinkle, wisp, and star marks cycle over three frames.
public static class DeluxeShade
{
	// The art, readable: one glyph per tinted cell (GemColors keys on the
	// eye letters; 'f'/'t'/'s'/'*' are the frost, twinkle, wisp, and star
	// marks).
	public static readonly string[] Rows =
	[
		"........s.........",
		"..s.#..........#..",
		".ff.##........##..",
		"#f#.###......###.*",
		"###.####....####..",
		"#t#.#####..#####..",
		"###.############..",
		"##..############..",
		"##.#####QC######..",
		"##.#####CK######..",
		"################..",
		"####ew######we##..",
		"####ee######ee##..",
		".###c########c##..",
		".###############..",
		"..##############..",
		"...############...",
		"...############...",
		"....##########....",
		"....###....###....",
	];

	/// <summary>
	/// Must match `Rows`, which are 18 characters wide and 20 rows tall; `Index` rejects anything
	/// outside these bounds.
	/// </summary>
	private static readonly int Width = 18, Height = 20;

	// Deluxe's own violet ramp, climbed by heat: the per-cell colors the
	// deluxe skin paints instead of its fur ramp.
	private static readonly Color[] Ramp = [.. new uint[]
	{
		0x140A2Cu, 0xA06CFFu, 0x40289Cu, 0x7048E8u, 0x5CEEFFu, 0xEAFEFFu
	}.Select(h => ColorExtensions.Hex(h))];

	// The rim color on the middle frame's second rung.
	private static readonly Color RimFlash = ColorExtensions.Hex(0xC49CFFu);

	/// <summary>
	/// `Frost`, `Twinkle`, `Wisp` and `Rays` each hold one entry per frame and are indexed by
	/// `FrameFor`'s 0 to 2.
	/// </summary>
	private static readonly Color[] Frost = new uint[] { 0x7CEBFFu, 0xEAFEFFu, 0x5CC8F0u }
		.Select(h => ColorExtensions.Hex(h))
		.ToArray();

	// A twinkle's color per frame; on the last frame it falls back to the
	// fur beneath it.
	private static readonly Color?[] Twinkle = new Color?[]
	{
		ColorExtensions.Hex(0xBFEFFFu), ColorExtensions.Hex(0xFFFFFFu), null,
	};

	private static readonly Color[] Wisp = new uint[] { 0x7CEBFFu, 0x7CEBFFu, 0xBFEFFFu }
		.Select(h => ColorExtensions.Hex(h))
		.ToArray();

	// The gem colors painted over the eye sockets.
	private static readonly Dictionary<char, Color> GemColors = new()
	{
		['Q'] = ColorExtensions.Hex(0xFFFFFFu),
		['C'] = ColorExtensions.Hex(0xFF4FD8u),
		['K'] = ColorExtensions.Hex(0x8A1E70u),
	};

	// What keeps the palette's own color over the body.
	private static readonly HashSet<CellColor> Keep =
	[
		CellColor.Marking, CellColor.Belly,
		CellColor.Outline, CellColor.Mouth,
		CellColor.Shine, CellColor.Eye,
	];

	// The kinds that count as body when the heat is spread.
	private static readonly HashSet<Kind> Solid =
	[
		Kind.Fur, Kind.Gem, Kind.Face, Kind.Frost, Kind.Twinkle,
	];

	/// <summary>
	/// Parsed once from `Rows` on first use; the filtered lists below all reuse this result.
	/// </summary>
	private static readonly Lazy<List<DeluxeBlaze.Mark>> Marks =
		new(() => DeluxeBlaze.MarksIn(Rows));

	/// <summary>
	/// Later placements in `Paint` overwrite earlier kinds unless guarded, and `Face` is the kind
	/// those guards protect.
	/// </summary>
	private enum Kind : byte
	{
		Empty, Fur, Gem, Face, Frost, Twinkle, Wisp, Star, Ray
	}

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Extras =
		new(() => DeluxeBlaze.ExtrasFor(Marks.Value, Species.Shade));

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Gems =
		new(() => [.. Marks.Value.Where(m => GemColors.ContainsKey(m.Key))]);

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Frosts =
		new(() => [.. Marks.Value.Where(m => m.Key == 'f')]);

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Twinkles =
		new(() => [.. Marks.Value.Where(m => m.Key == 't')]);

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Wisps =
		new(() => [.. Marks.Value.Where(m => m.Key == 's')]);

	private static readonly Lazy<List<DeluxeBlaze.Mark>> Stars =
		new(() => [.. Marks.Value.Where(m => m.Key == '*')]);

	private static readonly Color Star = ColorExtensions.Hex(0xFFFFFFu);

	private static readonly Color[] Rays =
		new uint[] { 0x7CEBFFu, 0xFFFFFFu, 0xBFEFFFu }.Select(h => ColorExtensions.Hex(h)).ToArray();

	// The shade cycles over three frames.
	public const int Frames = 3;

	// The feather used when spreading heat through the body.
	private const double Rise = 0.6;

	/// <summary>
	/// Zero and negative phases map to frame 0. This keeps C#'s negative remainder out of the
	/// per-frame arrays; for example, 7 gives 1 and 3 gives 0.
	/// </summary>
	public static int FrameFor(int phase) => phase <= 0 ? 0 : phase % Frames;

	/// The deluxe pixels at one phase, keyed by grid index.
	public static Dictionary<int, Color> Paint(
		List<PixelCell> cells, AxoPalette palette, int phase)
	{
		double[] heat;
		int[] depth;
		var width = Width;
		var height = Height;
		// Body cells shift down 6 grid rows. Mark rows are offset from 3 rows above the cells'
		// top, clamped at 0.
		var bodyRow = 6;
		var markRow = Math.Max(0, DeluxeBlaze.Top(cells) - 3);
		var frame = FrameFor(phase);

		// The grid is row-major, and a null for off-grid points makes every placement loop skip
		// cells that fall outside.
		int? Index(int x, int row) =>
			x < 0 || x >= width || row < 0 || row >= height
				? null
				: row * width + x;

		// Each cell's violet: climbing the ramp by heat, one rung dimmer
		// on the deepest cells and on the last frame's top rung.
		Color Fur(int index)
		{
			// Heat is truncated and lowered by one where depth is 1, but never below 1. On frame
			// 2, a level of 6 drops to 5 and so reads `Ramp[4]`. On frame 1, level 2 becomes
			// `RimFlash`. Levels above the ramp clamp to its top color. `heat` and `depth` are
			// assigned only by `ElementHeat`, so this may only run in the final loop.
			var level = Math.Max(1, (int)heat[index] - (depth[index] == 1 ? 1 : 0));
			if (frame == 2 && level >= Ramp.Length) level--;
			if (frame == 1 && level == 2) return RimFlash;
			return Ramp[Math.Min(level, Ramp.Length) - 1];
		}

		var kinds = new Kind[width * height];
		var solid = new Dictionary<int, Color>();
		// Cells whose color is in `Keep` become `Face` and store their palette color. All other
		// cells become `Fur` and get their color from heat later.
		foreach (var cell in cells)
		{
			if (Index(cell.X, cell.Y + bodyRow) is not { } i) continue;
			if (Keep.Contains(cell.Color))
			{
				kinds[i] = Kind.Face;
				solid[i] = palette.ColorFor(cell.Color);
			}
			else
			{
				kinds[i] = Kind.Fur;
			}
		}
		// Extra marks add fur only to empty cells.
		foreach (var m in Extras.Value)
		{
			if (Index(m.X, m.Row + markRow) is { } i && kinds[i] == Kind.Empty)
				kinds[i] = Kind.Fur;
		}
		// Frost, twinkle and gem marks replace anything except `Face`, in that order, so a gem on
		// a frost cell wins. Gems store their color for the final loop.
		foreach (var m in Frosts.Value)
		{
			if (Index(m.X, m.Row + markRow) is { } i && kinds[i] != Kind.Face)
				kinds[i] = Kind.Frost;
		}
		foreach (var m in Twinkles.Value)
		{
			if (Index(m.X, m.Row + markRow) is { } i && kinds[i] != Kind.Face)
				kinds[i] = Kind.Twinkle;
		}
		foreach (var m in Gems.Value)
		{
			if (Index(m.X, m.Row + markRow) is { } i && kinds[i] != Kind.Face)
			{
				kinds[i] = Kind.Gem;
				solid[i] = GemColors[m.Key];
			}
		}

		(depth, heat) = DeluxeBlaze.ElementHeat(
			kinds.Select(k => Solid.Contains(k)).ToArray(), width, height, Rise);

		// The wisps drift: after the first frame each also shows one row
		// higher per frame.
		foreach (var m in Wisps.Value)
		{
			// Wisps, stars and rays go in after the heat pass and only on empty cells, so they
			// never cover the body or add heat. The base wisp cell stays lit, so frame 2 lights
			// the base row and the row two above it, but not the row between.
			if (Index(m.X, m.Row + markRow) is { } i && kinds[i] == Kind.Empty)
				kinds[i] = Kind.Wisp;
			if (frame > 0
				&& Index(m.X, m.Row - frame + markRow) is { } j
				&& kinds[j] == Kind.Empty)
				kinds[j] = Kind.Wisp;
		}
		foreach (var m in Stars.Value)
		{
			// A star needs an empty cell, and its rays fill only those of its four neighbours that
			// are still empty.
			if (Index(m.X, m.Row + markRow) is not { } i
				|| kinds[i] != Kind.Empty) continue;
			kinds[i] = Kind.Star;
			foreach (var (dx, dy) in
				new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
			{
				if (Index(m.X + dx, m.Row + markRow + dy) is { } j
					&& kinds[j] == Kind.Empty)
					kinds[j] = Kind.Ray;
			}
		}

		// Empty cells get no entry, so the result holds only painted indices. `Face` and `Gem`
		// cells read the color stored in `solid` when they were placed.
		var pixels = new Dictionary<int, Color>();
		for (var i = 0; i < kinds.Length; i++)
		{
			switch (kinds[i])
			{
				case Kind.Gem:
				case Kind.Face:
					pixels[i] = solid[i];
					break;
				case Kind.Fur:
					pixels[i] = Fur(i);
					break;
				case Kind.Frost:
					pixels[i] = Frost[frame];
					break;
				case Kind.Twinkle:
					// On frame 2 the twinkle has no color of its own and shows its heated fur
					// instead.
					pixels[i] = Twinkle[frame] ?? Fur(i);
					break;
				case Kind.Wisp:
					pixels[i] = Wisp[frame];
					break;
				case Kind.Star:
					pixels[i] = Star;
					break;
				case Kind.Ray:
					pixels[i] = Rays[frame];
					break;
			}
		}
		return pixels;
	}
}

/// Pose anchors as relative points.
public static class PoseAnchorExtensions
{
	/// <summary>
	/// Any anchor other than the four named ones falls to the right middle point (1, 0.5).
	/// </summary>
	extension(PoseAnchor anchor)
	{
		/// The anchor's point on a unit box.
		public RelativePoint UnitPoint => anchor switch
		{
			PoseAnchor.Center => RelativePoint.Center,
			PoseAnchor.Top => new RelativePoint(0.5, 0, RelativeUnit.Relative),
			PoseAnchor.Bottom => new RelativePoint(0.5, 1, RelativeUnit.Relative),
			PoseAnchor.Left => new RelativePoint(0, 0.5, RelativeUnit.Relative),
			_ => new RelativePoint(1, 0.5, RelativeUnit.Relative),
		};
	}
}
