/*
 * Draws one Bubble Pop session each frame by reading all positions, times and text from the
 * BubblesSession it is given. Each timed effect subtracts its own start stamp from session.Elapsed
 * and scales the result to a progress value over a fixed span: 0.35 s for rings, 0.5 s for drops,
 * 0.3 s for the whiff, 1.3 s for the shout and 0.4 s for the miss flash. Most effects drop to a
 * lower opacity partway through that span. Sizes are multiples of session.Cell, so the whole board
 * scales with the arena.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

// Bubble Pop board. It always draws the critter. While playing it also draws the bubbles,
// rings, drops, popups and the whiff. The shout goes on top, then the miss flash.

public sealed class BubblesBoard : PixelControl
{
    /// <summary>
    /// The board's only state. Every frame is rebuilt from what the session reports at that moment.
    /// </summary>
    private readonly BubblesSession session;

    public BubblesBoard(BubblesSession session) => this.session = session;
    /// <summary>
    /// Ignores availableSize and asks for exactly the session's arena, so layout sizes the control
    /// to the game field.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        var arena = session.Arena;
        DrawCritter(context);

        // The critter drawn above shows in every phase. Bubbles and their effects appear only
        // while playing.
        if (session.Phase == GamePhase.Playing)
        {
            foreach (var bubble in session.Bubbles) DrawBubble(context, bubble);
            DrawRings(context);
            DrawDrops(context);
            DrawPopups(context);
            DrawWhiff(context);
        }
        // Called in every phase, but DrawShout returns early unless the game is playing.
        DrawShout(context);
        if (session.Phase == GamePhase.Playing) DrawMissFlash(context, arena);
    }

    private void DrawCritter(DrawingContext context)
    {
        double u = session.Cell;
        Point center = session.CritterCenter;
        // The shadow is centred under the critter and lifted 0.2 cell above its feet, 12 cells
        // wide and 2 tall; with u 4 that is 48 by 8 at Feet.Y minus 0.8.
        DeskPx.Footprint(context, new Point(center.X, session.Feet.Y - u * 0.2), u * 12, u * 2, u / 2, 0.2);
        BuddyDrawing.DrawBuddy(context, session.Pose(), center, u, true, session.Look);
    }

    /// <summary>
    /// Pulls each side in by inset, so the size shrinks by twice the inset: inset 4 turns a 40-wide
    /// rect into a 32-wide one.
    /// </summary>
    private static Rect Shrink(Rect rect, double inset)
        => new(rect.X + inset, rect.Y + inset, rect.Width - inset * 2, rect.Height - inset * 2);

    // Even-odd ring of dots between an outer and an inner circle.
    private static void FillBand(DrawingContext context, Rect outer, Rect inner, Color color)
    {
        // Under even-odd filling, any spot covered by both dot sets is left unfilled. Only the
        // space inside the outer oval and outside the inner one gets painted.
        var band = new GeometryGroup { FillRule = FillRule.EvenOdd };
        foreach (var dot in DeskPx.Oval(outer, 2)) band.Children.Add(new RectangleGeometry(dot));
        foreach (var dot in DeskPx.Oval(inner, 2)) band.Children.Add(new RectangleGeometry(dot));
        context.DrawGeometry(PixelPaint.Brush(color), null, band);
    }

    private void DrawBubble(DrawingContext context, BubblesSession.Bubble bubble)
    {
        double r = session.RadiusOf(bubble);
        // The rim bands below cut 4 and 6 units in from the edge, so a bubble this small would
        // have nothing left inside them and is skipped.
        if (r <= 4) return;
        double age = session.Elapsed - bubble.Born;
        // Wobble swings between 0.95 and 1.05 at 5 radians per second, and bubble.Wobble offsets
        // the phase. The X radius is multiplied by it and the Y radius divided, so r 20 at 1.05
        // gives about 21 by 19 before snapping.
        double wobble = 1 + System.Math.Sin(age * 5 + bubble.Wobble) * 0.05;
        var c = new Point(DeskPx.Snap(bubble.Center.X, 2), DeskPx.Snap(bubble.Center.Y, 2));
        var rect = new Rect(c.X - DeskPx.Snap(r * wobble, 2), c.Y - DeskPx.Snap(r / wobble, 2),
            DeskPx.Snap(r * wobble, 2) * 2, DeskPx.Snap(r / wobble, 2) * 2);
        var color = bubble.Golden ? ColorExtensions.Rgb(1, 0.82, 0.30) : DeskPx.Tint(bubble.Hue);
        DeskPx.FillOval(context, rect, 2, color.Opacity(bubble.Golden ? 0.45 : 0.30));
        // A white rim from the edge to 4 units in, then a band in the bubble colour from 4 to 6
        // units in.
        FillBand(context, rect, Shrink(rect, 4), Colors.White.Opacity(0.85));
        FillBand(context, Shrink(rect, 4), Shrink(rect, 6), color.Opacity(0.7));
        // The L-shaped glint sits 0.55 r up and left of centre, built from cells 14% of r but
        // never under 2; r 20 gives 2.8 before snapping.
        double cell = System.Math.Max(2, DeskPx.Snap(r * 0.14, 2));
        double ax = DeskPx.Snap(c.X - r * 0.55, 2), ay = DeskPx.Snap(c.Y - r * 0.55, 2);
        PixelPaint.FillRects(context, new[]
        {
            new Rect(ax + cell, ay, cell * 2, cell),
            new Rect(ax, ay + cell, cell, cell * 2)
        }, Colors.White.Opacity(0.9));
        // A second, smaller square glint at the lower right, 12% of r and at least 2.
        double d = System.Math.Max(2, DeskPx.Snap(r * 0.12, 2));
        PixelPaint.FillRect(context, new Rect(DeskPx.Snap(c.X + r * 0.34, 2), DeskPx.Snap(c.Y + r * 0.38, 2), d, d),
            Colors.White.Opacity(0.7));
        // Golden bubbles also get the star icon at their centre, with pixels sized at 16% of r and
        // at least 2.
        if (bubble.Golden)
            PixelDrawing.DrawPixels(context, PixelIcon.Star.Rows, c, System.Math.Max(2, DeskPx.Snap(r * 0.16, 2)), colorFor: PixelIconExtensions.ColorFor);
    }

    private void DrawRings(DrawingContext context)
    {
        foreach (var ring in session.Rings)
        {
            // t reaches 1 at 0.35 s, by which time the ring has grown to 1.6 times its radius.
            // There is one dot per 5 units of size, never fewer than 8: a size of 60 gives 12
            // dots.
            double t = (session.Elapsed - ring.Time) / 0.35;
            double size = DeskPx.Snap(ring.Radius * (1 + t * 0.6), 4);
            var color = ring.Golden ? ColorExtensions.Rgb(1, 0.84, 0.30) : Colors.White;
            int segments = System.Math.Max(8, (int)(size / 5));
            DeskPx.Dots(context, ring.Center, size, 4, segments, color.Opacity(t < 0.5 ? 0.9 : 0.45));
        }
    }

    private void DrawDrops(DrawingContext context)
    {
        double u = session.Cell;
        foreach (var drop in session.Drops)
        {
            // A drop shrinks from 0.9 cell toward 0.4 cell over 0.5 s, never under 2: with u 8
            // that is 7.2 at the start and 3.2 at t 1, before snapping.
            double t = (session.Elapsed - drop.Time) / 0.5;
            double d = System.Math.Max(2, DeskPx.Snap(u * (0.9 - t * 0.5), 2));
            var rect = new Rect(DeskPx.Snap(drop.Point.X - d / 2, 2), DeskPx.Snap(drop.Point.Y - d / 2, 2), d, d);
            PixelPaint.FillRect(context, rect, drop.Color.Opacity(t < 0.6 ? 1 : 0.5));
        }
    }

    private void DrawPopups(DrawingContext context)
    {
        double u = session.Cell;
        foreach (var popup in session.Popups)
        {
            double age = session.Elapsed - popup.Time;
            // Popups drift upward by DeskPx.Rise over a reach of 8 cells. Hot ones are drawn as a
            // boxed label, the rest as plain pop text.
            var center = new Point(popup.Point.X, popup.Point.Y - DeskPx.Rise(age, u * 8));
            if (popup.Hot) DeskPx.Box(context, popup.Text, center, 3, opacity: DeskPx.Fade(age));
            else DeskPx.Pop(context, popup.Text, center, 4, opacity: DeskPx.Fade(age));
        }
    }

    private void DrawWhiff(DrawingContext context)
    {
        double t = (session.Elapsed - session.WhiffTime) / 0.3;
        // The whiff shows only during the 0.3 s after WhiffTime. Its 8 dots spread from 1.5 to 4.5
        // cells.
        if (t < 0 || t >= 1) return;
        double radius = DeskPx.Snap(session.Cell * (1.5 + t * 3), 4);
        DeskPx.Dots(context, session.WhiffPoint, radius, 4, 8, Colors.White.Opacity(t < 0.5 ? 0.7 : 0.35));
    }

    private void DrawShout(DrawingContext context)
    {
        double t = session.Elapsed - session.ShoutTime;
        // Nothing is drawn outside play, past 1.3 s, or when the text is empty.
        if (session.Phase != GamePhase.Playing || t < 0 || t >= 1.3 || session.ShoutText.Length == 0) return;
        // The shout is centred across the arena at 30% of its height. It slides down 12 units
        // during the first 0.12 s and then holds: at t 0.06 it is 6 units down.
        var center = new Point(session.Arena.Width / 2, session.Arena.Height * 0.30 + DeskPx.Snap(System.Math.Min(t, 0.12) / 0.12 * 12, 2));
        // Full strength for the first second, then half for the last 0.3 s.
        DeskPx.Box(context, session.ShoutText, center, 4, opacity: t < 1 ? 1 : 0.5);
    }

    private void DrawMissFlash(DrawingContext context, Size size)
    {
        double t = session.Elapsed - session.MissFlash;
        // The flash lasts 0.4 s. It is a strip 2 cells tall across the top of the arena, at 45%
        // opacity for the first 0.2 s and 22% after.
        if (t >= 0.4) return;
        var rect = new Rect(0, 0, size.Width, DeskPx.Snap(session.Cell * 2, 2));
        PixelPaint.FillRect(context, rect, Arcade.Bad.Opacity(t < 0.2 ? 0.45 : 0.22));
    }
}
