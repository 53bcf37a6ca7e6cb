/*
 * Draws a wall-hit reaction on a panel-sized, click-through control whose timing comes wholly from
 * the caller. Update stores the wall side, the seconds since impact, a running clock and the
 * layout, resizes the control and requests a redraw. Render derives every scale and fade from
 * elapsed, so the burst and word depend only on it, while the orbiting stars also follow time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The head's reaction to skidding into a wall: a dust burst and a tilted "Ow!" at the contact,
/// and three stars orbiting above its own head.
/// </summary>
public sealed class ImpactEffects : Control
{
    private WallSide side;
    private double elapsed;
    private double time;
    private BuddyLayout layout;

    public ImpactEffects(WallSide side, double elapsed, double time, BuddyLayout layout)
    {
        IsHitTestVisible = false;
        Update(side, elapsed, time, layout);
    }

    public void Update(WallSide side, double elapsed, double time, BuddyLayout layout)
    {
        this.side = side;
        this.elapsed = elapsed;
        this.time = time;
        this.layout = layout;
        BuddyMarks.Fit(this, layout);
        InvalidateVisual();
    }

    /// <summary>
    /// Where the bursts go, in the sprite's cells: beside the head's middle for a side wall, above
    /// it for the top, and at both bottom corners for the floor.
    /// </summary>
    private Point[] BurstPoints => side switch
    {
        WallSide.Left => new[] { layout.Point(0.6, 5.5) },
        WallSide.Right => new[] { layout.Point(17.4, 5.5) },
        WallSide.Top => new[] { layout.Point(9, 1.2) },
        _ => new[] { layout.Point(1.5, 12.6), layout.Point(16.5, 12.6) },
    };

    /// <summary>
    /// A negative cell y puts the word above the sprite. It sits over the side that was hit, toward
    /// the right for a top hit, and centred for the floor.
    /// </summary>
    private Point OwPoint
    {
        get
        {
            return side switch
            {
                WallSide.Left => layout.Point(3, -1.2),
                WallSide.Right => layout.Point(15, -1.2),
                WallSide.Top => layout.Point(14.5, -1.6),
                _ => layout.Point(9, -1.4),
            };
        }
    }

    /// <summary>
    /// Left and right hits lean the word opposite ways by 12 degrees; top and floor hits share −6.
    /// </summary>
    private double OwTilt => side switch
    {
        WallSide.Left => -12,
        WallSide.Right => 12,
        _ => -6,
    };

    public override void Render(DrawingContext context)
    {
        // Timeline in seconds: the bursts grow from 0.5 to 1.4 by 0.08 and fade between 0.18 and
        // 0.45. The word shows from 0.12 to 1.4, fading after 1.1. The stars appear after 0.25 and
        // fade out from 1.6 to 2.0. At elapsed 0.3, blow is 0.667 and burstFade is 1 − 0.267 / 0.6
        // ≈ 0.56.
        double blow = Math.Min(1, elapsed / 0.45);
        double scale = 0.5 + 0.9 * Math.Min(1, elapsed / 0.08);
        // Holds for the first 40% of the blow, then fades over the rest.
        double burstFade = Math.Max(0, 1 - Math.Max(0, blow - 0.4) / 0.6);
        bool wordOn = elapsed > 0.12 && elapsed < 1.4;
        double wordFade = elapsed > 1.1 ? Math.Max(0, (1.4 - elapsed) / 0.3) : 1;
        bool starsOn = elapsed > 0.25;
        double starsFade = elapsed > 1.6 ? Math.Max(0, (2.0 - elapsed) / 0.4) : 1;

        if (burstFade > 0)
        {
            foreach (Point p in BurstPoints)
            {
                // On the floor, the first of the two wide bursts is mirrored by negating scaleX,
                // so the pair face opposite ways.
                BuddyMarks.Icon(context, PixelIcon.Burst,
                    layout.Cell * 0.42, p, scale, burstFade, 0,
                    scaleX: side == WallSide.Bottom && p == BurstPoints[0] ? -scale : scale);
            }
        }
        if (wordOn)
        {
            BuddyMarks.Word(context, "Ow!", layout.Cell * 2.6, false, BuddyMarks.Red, OwPoint,
                scale: 1, opacity: wordFade, rotation: OwTilt);
        }
        if (starsOn)
        {
            for (int i = 0; i < 3; i++)
            {
                // The three stars sit a third of a turn apart and circle at 4 radians a second
                // around cell (9, 1.4). The ellipse has a radius of 5.5 cells across and 1.1 cells
                // up and down.
                double angle = time * 4 + i * 2 * Math.PI / 3;
                double x = 9 + 5.5 * Math.Cos(angle);
                double y = 1.4 + 1.1 * Math.Sin(angle);
                BuddyMarks.Icon(context, PixelIcon.Star, layout.Cell * 0.3, layout.Point(x, y),
                    scale: 1, opacity: starsFade);
            }
        }
    }
}
