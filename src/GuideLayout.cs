/*
 * Computes where the guide bubble sits and how its stepped tail is drawn, as pure static functions
 * over Avalonia geometry. Place scores up to three slid positions on every edge of every target,
 * clamps each into the visible area grown by EdgeInset, and keeps the cheapest. TailOffset, Tip
 * and Miss measure how well the tail lands on the anchor's centre. The chosen edge and tail offset
 * then feed TailRects, which cuts the tail into one-Px strips inside the Pad ring around
 * BubbleRect's body.
 */
using Avalonia;

namespace FenneFen;

/// <summary>Where a bubble goes: its origin, the edge its tail leaves from and
/// the tail's offset along that edge.</summary>
public readonly record struct GuidePlacement(Point Origin, GuideEdge Edge, double Tail);

/// <summary>A rect the bubble may point at, with the edges to try in order.</summary>
public readonly record struct GuideTarget(Rect Anchor, GuideEdge[] Edges);

/// <summary>The bubble's placement and tail geometry as pure functions.</summary>
public static class GuideLayout
{
    /// <summary>The bubble width, shared with the panel.</summary>
    public const double Width = 288;

    /// <summary>One tail pixel.</summary>
    public const double Px = 2;

    /// <summary>Rows of the stepped tail.</summary>
    public const int TailRows = 5;

    /// <summary>Bubble content inset.</summary>
    public const double Pad = 12, Gap = 0;

    /// <summary>How far past the visible area a bubble may reach.</summary>
    public const double EdgeInset = 6;

    /// <summary>
    /// Five rows of 2 px, so the tail reaches 10 past the body edge.
    /// </summary>
    public static double TailLength => TailRows * Px;

    /// <summary>Inset from the body's ends the tail has to stay inside of.</summary>
    public static double TailMargin => Pad + TailLength + 2 * Px;

    /// <summary>
    /// Halves go away from zero: 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static double RoundX(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Halves go down instead: 2.5 becomes ceil(2.0) = 2 and -2.5 becomes -3, so X and Y break ties
    /// differently.
    /// </summary>
    private static double RoundY(double value) => Math.Ceiling(value - 0.5);

    public static GuidePlacement Place(Size size, Rect anchor, IReadOnlyList<(Rect Area, double Weight)> avoid, Rect visible, GuideEdge[] order)
        => Place(size, [new GuideTarget(anchor, order)], avoid, visible);

    /// <summary>Tries each target's edges in order, three slides per edge, and keeps
    /// the cheapest spot: covering the anchor or an avoided area, drifting from the
    /// ideal spot, a tail that misses the anchor's centre, and lateness in the order all cost.</summary>
    public static GuidePlacement Place(Size size, IReadOnlyList<GuideTarget> targets, IReadOnlyList<(Rect Area, double Weight)> avoid, Rect visible)
    {
        // Inflate grows every side by 6, so a bubble may overhang the visible area by that much.
        Rect bounds = visible.Inflate(EdgeInset);
        // TailMargin is 12 + 10 + 2·2 = 26: the tail stays at least that far from either end of
        // the bubble.
        double margin = TailMargin;
        (double Cost, GuidePlacement Placement)? best = null;
        // rank counts edges across all targets rather than targets, so each later edge costs
        // another 400.
        int rank = 0;
        foreach (GuideTarget target in targets)
        {
            Rect anchor = target.Anchor;
            foreach (GuideEdge edge in target.Edges)
            {
                Point[] candidates;
                // A Bottom tail means the bubble sits above the anchor; Top puts it below.
                if (edge is GuideEdge.Top or GuideEdge.Bottom)
                {
                    double y = edge == GuideEdge.Bottom ? anchor.Top - Gap - size.Height : anchor.Bottom + Gap;
                    // Candidate 0 centres the bubble on the anchor. Candidates 1 and 2 slide it so
                    // the anchor's centre sits TailMargin in from the bubble's left or right end.
                    // With centre X 500 and width 288 they start at 356, 474 and 238.
                    candidates = [new Point(anchor.Center.X - size.Width / 2, y), new Point(anchor.Center.X - margin, y), new Point(anchor.Center.X + margin - size.Width, y)];
                }
                else
                {
                    // Leading puts the bubble to the anchor's right with the tail on its left
                    // side; the remaining edge puts it to the left.
                    double x = edge == GuideEdge.Leading ? anchor.Right + Gap : anchor.Left - Gap - size.Width;
                    candidates = [new Point(x, anchor.Center.Y - size.Height / 2), new Point(x, anchor.Center.Y - margin), new Point(x, anchor.Center.Y + margin - size.Height)];
                }

                for (int i = 0; i < candidates.Length; i++)
                {
                    Point ideal = candidates[i];
                    // Math.Max is applied last, so a bubble larger than bounds is pinned to the
                    // left or top.
                    Point origin = new(
                        RoundX(Math.Max(bounds.Left, Math.Min(bounds.Right - size.Width, ideal.X))),
                        RoundY(Math.Max(bounds.Top, Math.Min(bounds.Bottom - size.Height, ideal.Y))));
                    // Overlaps are measured against the body only, not the Pad ring.
                    Rect body = BubbleRect(origin, size);
                    GuidePlacement placement = new(origin, edge, TailOffset(edge, origin, size, anchor));
                    // Drift is the shift across the edge, which moves the bubble toward or away
                    // from the anchor; a slide along the edge isn't counted here.
                    double drift = edge is GuideEdge.Top or GuideEdge.Bottom ? Math.Abs(origin.Y - ideal.Y) : Math.Abs(origin.X - ideal.X);

                    double cost = Area(body, anchor) * 50;
                    foreach ((Rect area, double weight) in avoid) cost += Area(body, area) * weight;
                    double dx = origin.X - ideal.X, dy = origin.Y - ideal.Y;
                    cost += Math.Sqrt(dx * dx + dy * dy) * 40;
                    // Worked: if bounds.Right − 288 is 400, candidate 0 clamps from 356 to 400 and
                    // costs 44·40 = 1760. Candidate 2 at 238 fits unclamped, its tail clamps to
                    // 262 so the tip lands on 500, and it costs only 150, so it wins.
                    cost += Miss(placement, size, anchor) * 2000;
                    cost += drift * 100;
                    cost += rank * 400 + i * 150;

                    // Because of <=, an equal cost keeps the earlier candidate, so ties go to the
                    // first target, edge and slide tried.
                    if (best is { } current && current.Cost <= cost) continue;
                    best = (cost, placement);
                }
                rank++;
            }
        }

        // Reached only when nothing was scored, that is with no targets or only empty edge lists;
        // this spot is neither clamped nor rounded.
        Rect fallback = targets.Count > 0 ? targets[0].Anchor : visible;
        if (best is not { } found)
            return new GuidePlacement(new Point(fallback.Center.X - size.Width / 2, fallback.Top - Gap - size.Height), GuideEdge.Bottom, size.Width / 2);
        return found.Placement;
    }

    /// <summary>The tail's tip, in the same coordinates as the placement's origin.</summary>
    public static Point Tip(GuidePlacement placement, Size size)
    {
        Point origin = placement.Origin;
        // The tip sits one Px inside the outer edge of the whole size, where TailRects' last row
        // ends.
        double inset = Px;
        return placement.Edge switch
        {
            GuideEdge.Bottom => new Point(origin.X + placement.Tail, origin.Y + size.Height - inset),
            GuideEdge.Top => new Point(origin.X + placement.Tail, origin.Y + inset),
            GuideEdge.Leading => new Point(origin.X + inset, origin.Y + placement.Tail),
            _ => new Point(origin.X + size.Width - inset, origin.Y + placement.Tail),
        };
    }

    /// <summary>How far the tip lands from the anchor's centre, along the tail's edge.</summary>
    public static double Miss(GuidePlacement placement, Size size, Rect anchor)
    {
        Point tip = Tip(placement, size);
        return placement.Edge is GuideEdge.Top or GuideEdge.Bottom
            ? Math.Abs(tip.X - anchor.Center.X)
            : Math.Abs(tip.Y - anchor.Center.Y);
    }

    /// <summary>
    /// Pad is stripped from every side, so a 288×100 size gives a 264×76 body.
    /// </summary>
    public static Rect BubbleRect(Point origin, Size size) => new Rect(origin, size).Deflate(Pad);

    /// <summary>The offset a bubble slides in from: away from its target when it points, from below otherwise.</summary>
    public static Vector SlideOffset(GuideEdge edge, bool pointing, double distance)
    {
        // Positive Y is down, so for Bottom, where the bubble sits above its anchor, the start
        // lies higher at negative Y.
        if (!pointing) return new Vector(0, distance);
        return edge switch
        {
            GuideEdge.Bottom => new Vector(0, -distance),
            GuideEdge.Top => new Vector(0, distance),
            GuideEdge.Leading => new Vector(distance, 0),
            _ => new Vector(-distance, 0),
        };
    }

    private static double TailOffset(GuideEdge edge, Point origin, Size size, Rect anchor)
    {
        double margin = TailMargin;
        // This is the anchor's centre relative to the origin, kept within [26, extent − 26], which
        // is 26..262 for width 288. Both axes round with RoundX.
        return edge is GuideEdge.Top or GuideEdge.Bottom
            ? RoundX(Math.Max(margin, Math.Min(size.Width - margin, anchor.Center.X - origin.X)))
            : RoundX(Math.Max(margin, Math.Min(size.Height - margin, anchor.Center.Y - origin.Y)));
    }

    /// <summary>The area two rects share.</summary>
    public static double Area(Rect a, Rect b)
    {
        double left = Math.Max(a.Left, b.Left);
        double top = Math.Max(a.Top, b.Top);
        double right = Math.Min(a.Right, b.Right);
        double bottom = Math.Min(a.Bottom, b.Bottom);
        // Touching or disjoint rects give 0; the negated comparisons also give 0 when a coordinate
        // is NaN.
        if (!(right > left) || !(bottom > top)) return 0;
        return (right - left) * (bottom - top);
    }

    /// <summary>The stepped tail as one-pixel strips, row by row: each row's wide strip
    /// (flagged true) and its narrower inner strip (false).</summary>
    public static List<(Rect, bool)> TailRects(GuideEdge edge, double offset, Size size)
    {
        List<(Rect, bool)> rects = [];
        // Worked with Px 2 and 5 rows: row 0 adds only a 20-wide inner strip one Px row inside the
        // body edge (start −2). Rows 1–5 start at 0, 2, 4, 6 and 8 past it, with wide strips 20,
        // 16, 12, 8 and 4 and inner strips 16, 12, 8 and 4. Row 5 has no inner strip because its
        // inner is 0.
        for (int row = 0; row <= TailRows; row++)
        {
            double start = (row - 1) * Px;
            double half = (TailRows - row) * Px + Px;
            double inner = row == 0 ? TailRows * Px : half - Px;
            if (row > 0) rects.Add((RectFor(edge, offset, start, half, size), true));
            if (inner > 0) rects.Add((RectFor(edge, offset, start, inner, size), false));
        }
        return rects;
    }

    /// <summary>
    /// start counts outward from the body edge at Pad, and half is half the strip's length along
    /// the edge, centred on offset. Top and Leading mirror the other two edges by subtracting start
    /// and one Px.
    /// </summary>
    private static Rect RectFor(GuideEdge edge, double offset, double start, double half, Size size) => edge switch
    {
        GuideEdge.Bottom => new Rect(offset - half, size.Height - Pad + start, half * 2, Px),
        GuideEdge.Top => new Rect(offset - half, Pad - start - Px, half * 2, Px),
        GuideEdge.Leading => new Rect(Pad - start - Px, offset - half, Px, half * 2),
        _ => new Rect(size.Width - Pad + start, offset - half, Px, half * 2),
    };
}
