/*
 * Draws the small mark for a one-shot act on a panel-sized, click-through control. Update records
 * the act, its elapsed time and the layout, then requests a redraw. Render picks a drawing by act,
 * and acts without a case draw nothing. Each drawing depends only on elapsed, showing, moving and
 * fading its mark within its own time window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// A one-shot act's reaction: notes rising and fading beside the singer's head (hum, dance), a
/// puff drifting up and away (sneeze), a sparkle (cheese) and a question mark (shrug).
/// </summary>
public sealed class ActEffects : Control
{
    private BuddyAct act;
    private double elapsed;
    private BuddyLayout layout;

    public ActEffects(BuddyAct act, double elapsed, BuddyLayout layout)
    {
        IsHitTestVisible = false;
        Update(act, elapsed, layout);
    }

    public void Update(BuddyAct act, double elapsed, BuddyLayout layout)
    {
        this.act = act;
        this.elapsed = elapsed;
        this.layout = layout;
        BuddyMarks.Fit(this, layout);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        switch (act)
        {
            case BuddyAct.Hum or BuddyAct.Dance:
                DrawNotes(context);
                return;
            case BuddyAct.Sneeze:
                DrawPuff(context);
                return;
            case BuddyAct.Cheese:
                DrawSparkle(context);
                return;
            case BuddyAct.Shrug:
                DrawQuestion(context);
                return;
        }
    }

    private void DrawNotes(DrawingContext context)
    {
        for (int i = 0; i < 3; i++)
        {
            // A null result means this note is outside its time window.
            if (Note(i) is { } t)
            {
                BuddyMarks.Icon(context, PixelIcon.Note, layout.Cell * 0.42, t.At, opacity: t.Fade,
                    glow: Colors.White.Opacity(0.9), glowRadius: 1);
            }
        }
    }

    private void DrawPuff(DrawingContext context)
    {
        // The puff appears at 0.72 seconds and flies for 0.6. Over that time it rises one cell,
        // drifts 2.5 cells right, grows from 0.6 to 1.3 and fades out. Later it stays at flight 1
        // with zero opacity.
        if (elapsed <= 0.72)
        {
            return;
        }
        double flight = Math.Min(1, (elapsed - 0.72) / 0.6);
        Point spot = layout.Point(17 + flight * 2.5, 3 + 5.5 - flight);
        BuddyMarks.Icon(context, PixelIcon.Puff, layout.Cell * 0.55, spot, scale: 0.6 + 0.7 * flight,
            opacity: 1 - flight);
    }

    private void DrawSparkle(DrawingContext context)
    {
        if (this.elapsed <= 0.22)
        {
            return;
        }
        // This local shadows the field, so the sparkle's clock starts at 0.22 seconds.
        double elapsed = this.elapsed - 0.22;
        double grow = Math.Min(1, elapsed / 0.12);
        // A little wobble on top of the wind-up and vanish.
        double sway = 0.15 * Math.Sin(elapsed * 18) * Math.Max(0, 1 - elapsed / 0.6);
        // The sparkle fades over the last 0.2 seconds of the act's Duration. With Duration 1.0 and
        // local time 0.68: (1 − 0.22 − 0.68) / 0.2 = 0.5.
        double fade = Math.Max(0, Math.Min(1, (act.Duration - 0.22 - elapsed) / 0.2));
        BuddyMarks.Icon(context, PixelIcon.Star, layout.Cell * 0.4, layout.Point(18.2, -0.4),
            scale: 0.4 + 0.6 * grow + sway, opacity: fade);
    }

    private void DrawQuestion(DrawingContext context)
    {
        // Written as negated comparisons, so a NaN elapsed also returns. The mark shows from 0.1
        // to 1.05, pops to full size in 0.12 and fades over its last 0.2.
        if (!(elapsed > 0.1) || !(elapsed < 1.05))
        {
            return;
        }
        double scale = Math.Min(1, (elapsed - 0.1) / 0.12);
        double fade = Math.Min(1, (1.05 - elapsed) / 0.2);
        // Above the head, in ink, tilted a little.
        BuddyMarks.Word(context, "?", layout.Cell * 3.6, true, BuddyPalette.Ink, layout.Point(16, -1),
            scale: scale, opacity: fade, rotation: -10);
    }

    /// <summary>
    /// One rising note's pose at the current time, or null before it's due or after it's gone.
    /// </summary>
    private (Point At, double Fade)? Note(int index)
    {
        // Hum notes start 0.75 seconds apart and Dance notes 0.6 apart, and each lives 1.5
        // seconds. Hum's third note starts at 1.5.
        double elapsed = this.elapsed - index * (act == BuddyAct.Hum ? 0.75 : 0.6);
        if (!(elapsed > 0) || !(elapsed < 1.5))
        {
            return null;
        }
        double progress = elapsed / 1.5;
        // Even notes rise on one side of the head and odd notes on the other.
        double side = index % 2 == 0 ? 1 : -1;
        // Fades in over the first 15% of its life, holds to 55%, then fades over the rest.
        double fade = progress < 0.15 ? progress / 0.15
            : Math.Max(0, 1 - Math.Max(0, progress - 0.55) / 0.45);
        double drift = Math.Sin(elapsed * 6) * 0.5;
        // x starts 9.4 cells out from the centre column 9, moves 1.5 cells further out and wobbles
        // by ±0.5. y rises 5 cells from 1.6.
        return (layout.Point(9 + side * (9.4 + progress * 1.5) + drift, 1.6 - progress * 5), fade);
    }
}
