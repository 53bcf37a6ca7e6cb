/*
 * Paints the laser chase arena from a LaserSession, deriving every animation from the session's
 * clock and time stamps rather than keeping any state of its own. Render calls the draw steps in a
 * fixed back-to-front order, so later layers cover earlier ones and the dot always ends on top.
 * Every step except the buddy returns early unless the phase is Playing. Most positions and sizes
 * are snapped to a 2 px grid through DeskPx.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The laser-pointer minigame's play field: the current ring and the preview of the next one,
/// the buddy chasing the dot, sparks and popups, the level caption and the dot with its trail.
/// Drawn with DeskPx.
/// </summary>
public sealed class LaserBoard : PixelControl
{
    /// <summary>
    /// This control only reads from the session, so every value drawn on screen comes from it.
    /// </summary>
    private readonly LaserSession session;

    /// <summary>Sizes itself to the session's arena.</summary>
    public LaserBoard(LaserSession session)
    {
        this.session = session;
    }

    /// <summary>
    /// The desired size is always the session's arena, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    /// <summary>
    /// The call order is the z-order: the preview sits under the ring, the marks sit over the
    /// buddy, and the dot is painted over everything.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        DrawPreview(context);
        DrawRing(context);
        DrawBuddy(context);
        DrawLost(context);
        if (session.Phase == GamePhase.Playing)
        {
            DrawSparks(context);
            DrawPopups(context);
        }
        DrawShout(context);
        DrawDot(context);
    }

    // The current ring: it grows in, breathes, and drains over its life, with a faint outer
    // ring while a chain is building. All timing comes from the session's own clock.
    private void DrawRing(DrawingContext context)
    {
        if (session.CurrentRing is not LaserSession.Ring ring || session.Phase != GamePhase.Playing)
        {
            return;
        }

        var cell = session.Cell;
        // Grow-in factor, clamped to 1: for example, 0.1 s after Born gives 0.4, and from 0.25 s
        // on it stays at 1.
        var grow = Math.Min(1.0, (session.Elapsed - ring.Born) / 0.25);
        // Adds 2 px on every other half second, because the integer part of Elapsed*2 flips parity
        // every 0.5 s.
        var breathe = (int)(session.Elapsed * 2) % 2 == 0 ? 0 : 2;
        var radius = DeskPx.Snap(session.RingRadius * grow, 2) + breathe;

        // Skips the ring until it is wider than one cell, which hides the first frames of the
        // grow-in.
        if (radius <= cell)
        {
            return;
        }

        var center = new Point(DeskPx.Snap(ring.Center.X, 2), DeskPx.Snap(ring.Center.Y, 2));
        // The dim outline is drawn 2 px outside and first, so the core ring lands on top of it.
        DeskPx.Ring(context, center, radius + 2, thickness: 10, step: 2, Arcade.Outline.Opacity(0.6));
        DeskPx.Ring(context, center, radius, thickness: 6, step: 2, Arcade.OnAccent);

        // Drains across its life and turns red below 30%.
        var left = Math.Max(0, 1 - (session.Elapsed - ring.Born) / ring.Life);
        DeskPx.Dots(context, center, radius - 3, size: 8, count: 12,
            left < 0.3 ? Arcade.Bad : Arcade.Outline, 0, left);

        // The faint outer ring, fading while a chain is building.
        if (session.Chain >= 1 && session.Elapsed - session.LastRingTime < session.ChainWindow)
        {
            var waning = 1 - (session.Elapsed - session.LastRingTime) / session.ChainWindow;
            DeskPx.Dots(context, center, radius + cell * 2.4, size: 4, count: 32,
                Arcade.OnAccent, 0, waning);
        }
    }

    // The next ring, dimmed.
    private void DrawPreview(DrawingContext context)
    {
        if (session.Phase != GamePhase.Playing || session.NextCenter is not { } next)
        {
            return;
        }

        var center = new Point(DeskPx.Snap(next.X, 2), DeskPx.Snap(next.Y, 2));
        // The preview uses the full radius, with no grow-in or breathing.
        var radius = DeskPx.Snap(session.RingRadius, 2);
        DeskPx.Dots(context, center, radius, size: 4, count: 16,
            Arcade.OnAccent.Opacity(0.45));
    }

    // A "!" over the buddy when startled, a blinking "?" when it lost the dot.
    private void DrawLost(DrawingContext context)
    {
        if (session.Phase != GamePhase.Playing ||
            (!session.Startled && !session.Lost))
        {
            return;
        }

        var cell = session.Cell;
        // The lift of 2 px toggles every quarter second, and only while Lost.
        var flash = session.Lost && (int)(session.Elapsed * 4) % 2 == 0 ? 2 : 0;
        var mark = new Point(
            session.Position.X + cell * 6,
            session.Position.Y - session.PounceLift - cell * 10 - flash);
        // When the buddy is both startled and lost, "!" wins.
        DeskPx.Box(context, session.Startled ? "!" : "?", mark, 3, null, null, null, null, true);
    }

    // The buddy's shadow and body, lifted by the pounce.
    private void DrawBuddy(DrawingContext context)
    {
        var cell = session.Cell;
        var position = session.Position;
        var lift = session.PounceLift;

        // The shadow stays on the ground while only the body is lifted, so a pounce reads as
        // leaving the floor.
        DeskPx.Footprint(context, new Point(position.X, position.Y + cell * 7),
            cell * 12, cell * 2, cell / 2);
        BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(position.X, position.Y - lift),
            cell, true, session.Look, session.Lean);
    }

    // Shrinking pixel sparks that dim as they age.
    private void DrawSparks(DrawingContext context)
    {
        var cell = session.Cell;
        foreach (var spark in session.Sparks)
        {
            // t is 0 at the spark's time and reaches 1 after 0.6 s; the size is cell*(1.1-0.6t)
            // with a floor of 2 px, so a cell of 10 at t=0.5 gives about 8 px. Opacity halves once
            // t reaches 0.6.
            var t = (session.Elapsed - spark.Time) / 0.6;
            var p = Math.Max(2, DeskPx.Snap(cell * (1.1 - t * 0.6), 2));
            var box = new Rect(
                DeskPx.Snap(spark.Point.X - p / 2, 2), DeskPx.Snap(spark.Point.Y - p / 2, 2), p, p);
            PixelPaint.FillRect(context, box, spark.Color.Opacity(t < 0.6 ? 1 : 0.5));
        }
    }

    // Rising popup words: red for a bad one, boxed for a chain, plain otherwise.
    private void DrawPopups(DrawingContext context)
    {
        var cell = session.Cell;
        foreach (var popup in session.Popups)
        {
            var t = session.Elapsed - popup.Time;
            var at = new Point(popup.Point.X, popup.Point.Y - DeskPx.Rise(t, cell * 8, 2));
            // Bad is checked first, so a popup that is both bad and chained is drawn red.
            if (popup.Bad)
            {
                DeskPx.Pop(context, popup.Text, at, 3, Arcade.Bad, DeskPx.Fade(t));
            }
            else if (popup.Chain)
            {
                DeskPx.Box(context, popup.Text, at, px: 3, opacity: DeskPx.Fade(t));
            }
            else
            {
                DeskPx.Pop(context, popup.Text, at, 4, opacity: DeskPx.Fade(t));
            }
        }
    }

    // The level caption that opens each stage, dropping in and dimming at the end.
    private void DrawShout(DrawingContext context)
    {
        // The caption shows for 1.4 s after ShoutTime, at full opacity until 1.1 s and at half
        // after that.
        var age = session.Elapsed - session.ShoutTime;
        if (session.Phase != GamePhase.Playing || age < 0 || age >= 1.4)
        {
            return;
        }

        // Indexed by Stage: stages 0 and 1 and any stage from 5 up get a plain caption, while
        // Stage 3 gives "Level 3 · Rings on the move".
        string[] flavor = ["", "", "Smaller rings", "Rings on the move", "Top speed"];
        var tag = session.Stage < flavor.Length ? flavor[session.Stage] : "";
        var caption = tag.Length == 0 ? $"Level {session.Stage}" : $"Level {session.Stage} · {tag}";
        // Drops from 0 to 12 px over the first 0.12 s and then holds; at age 0.06 it sits about 6
        // px down.
        var shake = DeskPx.Snap(Math.Min(age, 0.12) / 0.12 * 12, 2);
        DeskPx.Box(context, caption,
            new Point(session.Arena.Width / 2, session.Top + 50 + shake), 4,
            opacity: age < 1.1 ? 1 : 0.5);
    }

    // The laser dot: a dim outline under a beating red core, with a light highlight
    // and a fading trail, snapped to 2 px like the ring so the eye reads one grid.
    private void DrawDot(DrawingContext context)
    {
        if (session.Phase != GamePhase.Playing || session.Pointer is not { } pointer)
        {
            return;
        }

        var cell = session.Cell;
        var trail = session.Trail;
        var red = ColorExtensions.Rgb(0.93, 0.2, 0.18);

        for (var i = 0; i < trail.Count; i++)
        {
            // Entries in the first half of the list are drawn at 4 px and 0.35 opacity, the rest
            // at 6 px and 0.6; with 5 entries, indices 0 to 2 are the small ones.
            var eased = i * 2 < trail.Count;
            var U = eased ? 4 : 6;
            var boxT = new Rect(
                DeskPx.Snap(trail[i].X - U / 2, 2), DeskPx.Snap(trail[i].Y - U / 2, 2), U, U);
            PixelPaint.FillRect(context, boxT, red.Opacity(eased ? 0.35 : 0.6));
        }

        var p = new Point(DeskPx.Snap(pointer.X, 2), DeskPx.Snap(pointer.Y, 2));
        // Adds 2 px to both discs, flipping every twelfth of a second.
        var beat = (int)(session.Elapsed * 12) % 2 == 0 ? 0 : 2;
        DeskPx.FillDisc(context, p, DeskPx.Snap(cell * 1.6, 2) + beat, 2,
            Arcade.Outline.Opacity(0.6));
        DeskPx.FillDisc(context, p, DeskPx.Snap(cell * 1.2, 2) + beat, 2, red);
        // A 4×4 highlight placed up and left of the snapped centre.
        PixelPaint.FillRect(context, new Rect(p.X - 4, p.Y - 4, 4, 4), ColorExtensions.Rgb(1, 0.85, 0.82));
    }
}
