/*
 * Draws the reveal's pixel art and times it. Box and Sparkle fill one square per call, while Ring,
 * Rays and Shell gather many rectangles or wedges into a StreamGeometry and fill it in one call.
 * Corners go through Snap so they land on even pixels, and Unit gives a repeatable 0-1 value for
 * any seed. Shell reads the two character grids and paints each colour code as one geometry.
 * TenTiming ranks a ten draw lowest tier first and saves the best capsule for Pop. Its Cascade
 * variant is a shorter schedule that skips capsules already seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Shared pixel art primitives for the effects and the reveal: a deterministic
/// 0-1 value per seed, boxes snapped to a 2 pixel grid, a ray fan, a ring, a
/// sparkle, and the two capsule shell grids.
/// </summary>
public static class RevealPixels
{
    /// <summary>The grid every snapped coordinate falls on.</summary>
    const double Grid = 2;

    /// <summary>
    /// Rounds to the nearest multiple of 2, halves away from zero: 3 gives 1.5, then 2, so 4; -3
    /// gives -4; 2.9 gives 1.45, so 2.
    /// </summary>
    public static double Snap(double value) => Math.Round(value / Grid, MidpointRounding.AwayFromZero) * Grid;

    /// <summary>A stable 0-1 value derived from an integer seed.</summary>
    public static double Unit(int seed)
    {
        // unchecked keeps the multiplications wrapping modulo 2^64 and turns a negative seed into
        // a large ulong even under checked arithmetic.
        unchecked
        {
            ulong x = (ulong)seed * 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            // Only the remainder modulo 10000 survives, so the result lies between 0 and 0.9999 in
            // steps of 0.0001 and never reaches 1.
            return (x % 10000) / 10000.0;
        }
    }

    /// <summary>A square pixel centred on the point, its corner snapped to the grid.</summary>
    public static void Box(DrawingContext context, double x, double y, double size, Color color)
        => context.FillRectangle(
            PixelPaint.Brush(color),
            new Rect(Snap(x - size / 2), Snap(y - size / 2), size, size));

    /// <summary>One geometry across several rectangles, filled in one call.</summary>
    static void FillRects(DrawingContext context, List<Rect> rects, Color color)
    {
        if (rects.Count == 0) return;
        var geometry = new StreamGeometry();
        using (var pen = geometry.Open())
        {
            // Every rectangle winds the same way, from top left through top right and bottom
            // right, so under NonZero overlapping rectangles fill as their union and don't cancel;
            // an empty list returns above without drawing.
            pen.SetFillRule(FillRule.NonZero);
            foreach (var r in rects)
            {
                pen.BeginFigure(r.TopLeft, true);
                pen.LineTo(r.TopRight, true);
                pen.LineTo(r.BottomRight, true);
                pen.LineTo(r.BottomLeft, true);
                pen.EndFigure(true);
            }
        }
        context.DrawGeometry(PixelPaint.Brush(color), null, geometry);
    }

    /// <summary>
    /// A fan of wedges from the centre: of `count` equal sectors every other one
    /// is filled, all in one NonZero geometry, turned by `angle`.
    /// </summary>
    public static void Rays(DrawingContext context, Point center, double reach, int count, double angle, Color color)
    {
        var geometry = new StreamGeometry();
        using (var pen = geometry.Open())
        {
            pen.SetFillRule(FillRule.NonZero);
            // Stepping by two fills sectors 0, 2, 4 and so on, so count 8 gives four 45 degree
            // wedges with gaps of the same width; angle is in radians, as Math.Cos and Math.Sin
            // take it.
            for (int i = 0; i < count; i += 2)
            {
                double a = angle + i / (double)count * 2 * Math.PI;
                double b = angle + (i + 1) / (double)count * 2 * Math.PI;
                pen.BeginFigure(center, true);
                pen.LineTo(new Point(center.X + Math.Cos(a) * reach, center.Y + Math.Sin(a) * reach), true);
                pen.LineTo(new Point(center.X + Math.Cos(b) * reach, center.Y + Math.Sin(b) * reach), true);
                pen.EndFigure(true);
            }
        }
        context.DrawGeometry(PixelPaint.Brush(color), null, geometry);
    }

    /// <summary>Pixels around a radius, for the pre reveal ring. All in one geometry.</summary>
    public static void Ring(DrawingContext context, Point center, double radius, double block, Color color)
    {
        // One block every 1.6 block widths along the circle, and never fewer than twelve.
        int count = Math.Max(12, (int)(radius * 2 * Math.PI / (block * 1.6)));
        // The count above, worked: radius 40 with block 4 gives 251.3 / 6.4 = 39.3, so 39 blocks;
        // radius 5 with block 4 gives 4, raised to 12.
        var rects = new List<Rect>(count);
        for (int i = 0; i < count; i++)
        {
            // Blocks start to the right of the centre and go round evenly; only each top left
            // corner is snapped, so a block can sit up to a pixel off the exact circle on each
            // axis.
            double a = i / (double)count * 2 * Math.PI;
            rects.Add(new Rect(
                Snap(center.X + Math.Cos(a) * radius - block / 2), Snap(center.Y + Math.Sin(a) * radius - block / 2),
                block, block));
        }
        FillRects(context, rects, color);
    }

    /// <summary>A plus shaped point of 2 pixel boxes, its arms reaching out to `arm`, the arcade sparkle.</summary>
    public static void Sparkle(DrawingContext context, double x, double y, double arm, Color color)
    {
        // The centre box is drawn once and each 2 pixel step adds four more, so arm 6 gives 1 + 3
        // × 4 = 13 boxes and an arm below 2 leaves only the centre.
        Box(context, x, y, 2, color);
        for (double d = 2; d <= arm; d += 2)
        {
            Box(context, x + d, y, 2, color);
            Box(context, x - d, y, 2, color);
            Box(context, x, y + d, 2, color);
            Box(context, x, y - d, 2, color);
        }
    }

    /// <summary>
    /// The capsule's two halves as cell rows: # outline, L light, B base,
    /// D deep and C the cream waist.
    /// </summary>
    public static readonly string[] ShellTop = {
        "..#####..",
        ".#LLBBB#.",
        "#LBBBBBB#",
        "#BBBBBBB#",
        "#DDDDDDD#",
    };

    public static readonly string[] ShellBottom = {
        "#CCCCCCC#",
        "#CCCCCCC#",
        ".#CCCCC#.",
        "..#####.."
    };

    /// <summary>Draws shell rows in the tier's colours, or in the sealed colours with white stars on the top half when closed; glow brightens the cream waist.</summary>
    public static void Shell(DrawingContext context, string[] rows, Point origin, double cellW, double cellH, CapsuleTier tier, bool closed = false, double glow = 0)
    {
        // The origin snaps to the grid.
        double left = Snap(origin.X);
        double top = Snap(origin.Y);
        var fills = new (char cell, Color color)[]
        {
            ('#', CapsuleInk.Outline),
            ('L', closed ? CapsuleInk.SealedLight : CapsuleInk.Light(tier)),
            ('B', closed ? CapsuleInk.SealedBase : CapsuleInk.Base(tier)),
            ('D', closed ? CapsuleInk.SealedDeep : CapsuleInk.Deep(tier)),
            // With glow the cream waist is overlaid with the tier's light.
            ('C', glow > 0 ? CapsuleInk.Light(tier) : CapsuleInk.ShellCream),
        };
        foreach (var (cell, color) in fills)
        {
            // Each pass scans the whole grid for one code; only the origin is snapped, so with an
            // odd cellW such as 3 every other column falls off the 2 pixel grid.
            var rects = new List<Rect>();
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] == cell) rects.Add(new Rect(left + c * cellW, top + r * cellH, cellW, cellH));
            // With glow the waist is first filled in plain cream and then covered by the tier's
            // light at glow opacity; without glow it gets one cream fill.
            FillRects(context, rects, cell == 'C' && glow > 0 ? CapsuleInk.ShellCream : color);
            if (cell == 'C' && glow > 0) FillRects(context, rects, CapsuleInk.Light(tier).Opacity(glow));
        }
        // The stars mark only the sealed capsule's top half.
        if (!closed || rows != ShellTop) return;
        // A star is half a cell, snapped, at least 2: cellW 6 gives Snap(3) = 4, and cellW 2 gives
        // 2.
        double star = Math.Max(2, Snap(cellW / 2));
        // Each star sits at the centre of its cell.
        foreach (var (col, row) in CapsuleInk.SealedStars) Box(context, origin.X + (col + 0.5) * cellW, origin.Y + (row + 0.5) * cellH, star, Colors.White);
    }
}

/// <summary>The timed beats of one ten reveal, all in seconds from the first frame.</summary>
public sealed class TenTiming
{
    public TenTiming(IReadOnlyList<CapsuleResult> results)
        : this(results.Select(r => r.Tier).ToArray()) { }

    public TenTiming(IReadOnlyList<CapsuleTier> tiers)
    {
        // The capsules reveal lowest tier first and the best of the ten last.
        var order = Enumerable.Range(0, tiers.Count).OrderBy(i => tiers[i]).ThenBy(i => i).ToArray();
        // Ranks maps each index to its place in the order, which sorts by the enum's underlying
        // value, and equal tiers keep index order. Tiers Rare, Common, Epic, Common give order 1,
        // 3, 0, 2, Ranks 2, 0, 3, 1 and Best 2; an empty list leaves Best at 0.
        Ranks = new int[tiers.Count];
        for (int i = 0; i < order.Length; i++) Ranks[order[i]] = i;
        Best = order.Length > 0 ? order[^1] : 0;
        var finale = tiers.Count > 0 ? tiers[Best] : CapsuleTier.Common;
        // With ten capsules the first reveal is at 0.04 × 10 + 0.30 = 0.70 s and each rank adds
        // 0.2 s, so rank 9 is at 2.50 s and Windup at 2.60 s.
        double first = 0.04 * tiers.Count + 0.30;
        Reveals = Ranks.Select(r => first + 0.2 * r).ToArray();
        Windup = first + 0.2 * Math.Max(0, tiers.Count - 1) + 0.10;
        double hold = finale == CapsuleTier.Legendary ? 1.4 : finale == CapsuleTier.Epic ? 0.8 : 0.36;
        // A legendary best holds 1.4 s after Windup: for ten capsules, Pop 4.0, Settle 4.3 and End
        // 5.3.
        Pop = Windup + hold;
        Settle = Pop + 0.30;
        End = Pop + ((int)finale >= (int)CapsuleTier.Epic ? 1.3 : 0.6);
    }

    /// <summary>
    /// The retap cascade: the capsules not yet seen reveal in a quick staggered
    /// wave; the best of the ten reveals at Pop when it is still unseen.
    /// </summary>
    public static TenTiming Cascade(IReadOnlyList<CapsuleResult> results, IReadOnlySet<int> seen)
        => Cascade(results.Select(r => r.Tier).ToArray(), seen);

    public static TenTiming Cascade(IReadOnlyList<CapsuleTier> tiers, IReadOnlySet<int> seen)
    {
        var timing = new TenTiming(tiers) { Quick = true };
        timing.Finale = !seen.Contains(timing.Best);
        // The best of the ten is never part of the wave.
        var wave = Enumerable.Range(0, tiers.Count).Where(i => !seen.Contains(i) && i != timing.Best).ToArray();
        // Each capsule outside the wave, the seen ones and the best, keeps -1, a time before the
        // first frame.
        timing.Reveals = Enumerable.Repeat(-1.0, tiers.Count).ToArray();
        for (int j = 0; j < wave.Length; j++)
            timing.Reveals[wave[j]] = 0.12 + 0.09 * j;
        var finale = tiers.Count > 0 ? tiers[timing.Best] : CapsuleTier.Common;
        timing.Windup = 0.12 + 0.09 * wave.Length + 0.04;
        // Only an unseen best holds before the pop, longer for a higher tier.
        double hold = timing.Finale
            ? (finale == CapsuleTier.Legendary ? 0.45 : finale == CapsuleTier.Epic ? 0.32 : 0.16)
            : 0;
        // After that wave an unseen epic best gives Pop 0.84, Settle 1.14 and End 1.74; a seen
        // best has no hold, so Pop equals Windup.
        timing.Pop = timing.Windup + hold;
        timing.Settle = timing.Pop + 0.30;
        timing.End = timing.Pop + ((int)finale >= (int)CapsuleTier.Epic ? 0.9 : 0.5);
        return timing;
    }

    public int[] Ranks { get; }
    public int Best { get; }
    public double[] Reveals { get; private set; }
    public double Windup { get; private set; }
    public double Pop { get; private set; }
    public double Settle { get; private set; }
    public double End { get; private set; }

    /// <summary>True for the retap cascade.</summary>
    public bool Quick { get; private set; }

    /// <summary>Whether the best capsule reveals at Pop; false in a cascade whose best was already seen.</summary>
    public bool Finale { get; private set; } = true;

    /// <summary>
    /// In a cascade whose best was already seen, this returns the best's -1 from Reveals.
    /// </summary>
    public double Reveal(int index) => index == Best && Finale ? Pop : Reveals[index];

    // The size of one result card and the gap between cards.
    public static readonly Size Card = new(78, 84);
    public static readonly Size Gap = new(10, 12);

    /// <summary>
    /// A card's frame: up to five cards a row, the rows centred in size, so ten cards sit in two
    /// rows of five.
    /// </summary>
    public Rect Frame(int index, int count, Size size)
    {
        int columns = Math.Clamp(count, 1, 5);
        int rows = (count + columns - 1) / columns;
        double width = columns * Card.Width + (columns - 1) * Gap.Width;
        double height = rows * Card.Height + (rows - 1) * Gap.Height;
        double x = (size.Width - width) / 2 + index % columns * (Card.Width + Gap.Width);
        double y = (size.Height - height) / 2 + index / columns * (Card.Height + Gap.Height);
        return new Rect(RevealPixels.Snap(x), RevealPixels.Snap(y), Card.Width, Card.Height);
    }
}
