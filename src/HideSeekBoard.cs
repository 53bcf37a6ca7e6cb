/*
 * Draws one frame of the hide-and-seek game from a HideSeekSession, reading all state from the
 * session and keeping none of its own. Render paints in a fixed order: the buddy at its current
 * spot, then puffs and popups only while playing, then the timer bar, then the curtain, so the
 * curtain lands over everything else. The buddy is clipped so that its spot's covers hide it. That
 * clip is popped in a finally block, so a failed draw does not leave it pushed on the context.
 * Every size is scaled from a cell value read from the session.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// Board for the hide and seek game: the buddy peeking from behind its
/// covers, puffs of smoke and popups from the session, and a "No peeking"
/// sign while the curtain is down.
public sealed class HideSeekBoard(HideSeekSession session) : PixelControl
{
    /// <summary>
    /// Asks for exactly the session's arena size, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        if (session.CurrentSpot is { } spot)
        {
            DrawCritter(context, spot);
        }

        if (session.Phase == GamePhase.Playing)
        {
            DrawPuffs(context);
            DrawPopups(context);
        }
        DrawTimer(context);
        DrawCurtain(context);
    }

    // The buddy at its hiding spot, framed by the spot's own covers.
    private void DrawCritter(DrawingContext context, HideSeekSession.Spot spot)
    {
        var cell = spot.Cell;
        var amount = session.PopAmount;
        var value = session.OutPoint(spot);
        var (cx, cy) = (spot.Center.X, spot.Center.Y);
        var nudge = session.PeekNudge;
        // The peek nudge moves the buddy away from its cover. It goes up for top and bottom edges,
        // left for the left edge and right for the right edge.
        switch (spot.Edge)
        {
            case HideSeekSession.Edge.Top:
            case HideSeekSession.Edge.Bottom: cy -= nudge; break;
            case HideSeekSession.Edge.Left: cx -= nudge; break;
            case HideSeekSession.Edge.Right: cx += nudge; break;
        }
        // Moves the point toward the out point by PopAmount: at 0 the buddy stays at its peek spot
        // and at 1 it sits on the out point. For example, with cx 100, out X 200 and amount 0.25,
        // cx becomes 125.
        cx += (value.X - cx) * amount;
        cy += (value.Y - cy) * amount;
        // While laughing the buddy hops up to two cells high. Absolute sine at 14 radians per unit
        // of stage time gives about 4.5 hops per unit.
        var bounce = session.Stage == HideSeekSession.SeekStage.Laughing
            ? Math.Abs(Math.Sin(session.StageTime * 14)) * cell * 2
            : 0.0;
        cy -= bounce;

        var at = new Point(cx, cy);
        var covers = new List<Rect>();
        if (spot.Cover is { } cover)
        {
            covers.Add(cover);
        }
        covers.AddRange(spot.Front);

        DrawingContext.PushedState? clip = null;
        // The clip applies only in the default stage or while the pop is under 0.6, so once the
        // buddy is mostly out it draws over its covers.
        if (covers.Count > 0 && (session.Stage == default || amount < 0.6))
        {
            var cut = new GeometryGroup
            {
                FillRule = FillRule.NonZero
            };
            foreach (var part in covers) cut.Children.Add(new RectangleGeometry(part));
            // A huge rectangle with the covers cut out leaves everything drawable except the
            // covers.
            var bounds = new RectangleGeometry(new Rect(-100000, -100000, 200000, 200000));
            var combined = new CombinedGeometry(GeometryCombineMode.Exclude, bounds, cut);
            clip = context.PushGeometryClip(combined);
        }

        try
        {
            // In the default stage the wiggle is added to the spot's tilt. In other stages the
            // tilt straightens out as the pop amount reaches 1.
            var tilt = session.Stage == default
                ? spot.Tilt + session.Wiggle
                : spot.Tilt * (1 - Math.Min(1, amount));
            BuddyDrawing.DrawBuddy(context, session.Pose(), at, cell, centered: true, look: session.Look,
                rotation: tilt, tint: spot.Camo, tintAmount: session.CamoAmount);

            if (session.Stage == HideSeekSession.SeekStage.Found)
            {
                // A heart over the head, drifting up.
                var lift = session.StageTime * cell * 8;
                // The heart starts seven cells right of and eight cells above the buddy's point,
                // then rises eight cells per unit of stage time.
                PixelDrawing.DrawPixels(context, PixelIcon.Heart.Rows, new Point(at.X + cell * 7, at.Y - cell * 8 - lift),
                    cell * 0.6, true, PixelIconExtensions.ColorFor);
            }
        }
        finally
        {
            clip?.Dispose();
        }
    }

    // Eyes shut and a sign while the curtain is down.
    private void DrawCurtain(DrawingContext context)
    {
        // A null curtain time means the curtain is not down, so nothing is drawn.
        if (session.CurtainTime is null)
        {
            return;
        }
        var cell = session.CurtainCell;
        var top = session.CurtainBodyTop;
        var pose = new BuddyPose { Eyes = EyeStyle.Closed };
        // The buddy's origin sits nine cells left of the arena's middle and three cells above the
        // body top, snapped to whole pixels. The sign goes 5.6 cells below the body top.
        var at = new Point(DeskPx.Snap(session.Arena.Width / 2 - cell * 9), top - cell * 3);
        BuddyDrawing.DrawBuddy(context, pose, at, cell, look: session.Look);
        DeskPx.Pop(context, "No peeking", new(session.Arena.Width / 2, top + cell * 5.6), 5);
    }

    private void DrawPuffs(DrawingContext context)
    {
        var cell = session.Cell;
        foreach (var puff in session.Puffs)
        {
            // Age is counted in 0.6-second units. Size goes from 2.5 cells at age 0 to 1 cell at
            // age 1, and opacity drops from 0.85 to 0.45 at age 0.5.
            var age = (session.Elapsed - puff.Time) / 0.6;
            // Drifting out and shrinking as they age.
            var x = puff.Point.X + puff.Velocity.X * age * 0.6;
            var y = puff.Point.Y + puff.Velocity.Y * age * 0.6;
            var size = DeskPx.Snap(cell * (2.5 - age * 1.5));
            PixelPaint.FillRect(context,
                new(DeskPx.Snap(x - size / 2), DeskPx.Snap(y - size / 2), size, size),
                Colors.White.Opacity(age < 0.5 ? 0.85 : 0.45));
        }
    }

    // Rings and signs, each alive on its own.
    private void DrawPopups(DrawingContext context)
    {
        var cell = session.Cell;
        // The miss ring plays for 0.35 seconds after MissTime. Its snapped size grows from 10
        // toward 36, and it dims after the halfway point.
        var miss = (session.Elapsed - session.MissTime) / 0.35;
        if (miss is >= 0 and < 1)
        {
            DeskPx.Dots(context, session.MissPoint, DeskPx.Snap(10 + miss * 26, 4), 4, 10,
                Arcade.Bad.Opacity(miss < 0.5 ? 0.8 : 0.4));
        }

        foreach (var popup in session.Popups)
        {
            // Popups use a 1.2-second age scale for both their rise and their fade.
            var age = (session.Elapsed - popup.Time) / 1.2;
            var at = new Point(popup.Point.X, popup.Point.Y - DeskPx.Rise(age, cell * 7));
            // The style is chosen by text. Text starting with Found or Quick gets a box, text
            // starting with a minus sign is drawn at size 3 in the bad color, and the rest is
            // drawn plain at size 4.
            if (popup.Text.StartsWith("Found", StringComparison.Ordinal)
                || popup.Text.StartsWith("Quick", StringComparison.Ordinal))
            {
                DeskPx.Box(context, popup.Text, at, 3, opacity: DeskPx.Fade(age));
            }
            else if (popup.Text.StartsWith('-'))
            {
                DeskPx.Pop(context, popup.Text, at, 3, Arcade.Bad, DeskPx.Fade(age));
            }
            else
            {
                DeskPx.Pop(context, popup.Text, at, 4, opacity: DeskPx.Fade(age));
            }
        }
    }

    // Centered, shrinking as time runs out, turning red over the last stretch.
    private void DrawTimer(DrawingContext context)
    {
        // Only shown while playing and in the default stage.
        if (session.Phase != GamePhase.Playing || session.Stage != default)
        {
            return;
        }
        var cell = session.Cell;
        var width = DeskPx.Snap(Math.Min(session.Arena.Width * 0.3, cell * 60));
        var left = DeskPx.Snap(session.Arena.Width / 2 - width / 2);
        // Fraction of the round left, floored at 0. For example, 9 of 30 gives 0.3, which still
        // draws in ink; anything under 0.3 draws in the bad color.
        var remaining = Math.Max(0.0, session.TimeLeft / session.RoundLength);
        // The bar sits 84 pixels from the top and is 14 tall. Its width is the smaller of 30% of
        // the arena and 60 cells.
        var bar = new Rect(left, 84, width, 14);
        PixelDrawing.DrawPixelBox(context, bar, 2, Arcade.PaperDeep, null);
        var inner = bar.Deflate(4);
        var fill = new Rect(inner.X, inner.Y, DeskPx.Snap(inner.Width * remaining), inner.Height);
        PixelPaint.FillRect(context, fill, remaining < 0.3 ? Arcade.Bad : Arcade.Ink);
    }
}
