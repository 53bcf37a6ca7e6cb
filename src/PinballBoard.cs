/*
 * Renders the pinball board each frame purely from a PinballSession, keeping no state of its own
 * beyond that reference. Render paints in layers: window outlines, then wall flashes, targets, the
 * rubber band, the critter, and finally sparks and popups, so later layers cover earlier ones.
 * Every animation compares session.Elapsed with a timestamp stored on the session (glow, flash,
 * spawn, spark, popup and shout times). Positions pass through DeskPx.Snap with step 2 to keep the
 * blocky pixel look, and Fit keeps text anchors inside the arena.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

public sealed class PinballBoard : PixelControl
{
    private readonly PinballSession session;

    public PinballBoard(PinballSession session) : base()
    {
        this.session = session;
    }

    /// <summary>
    /// The desired size is always the session's arena, whatever space the layout offers.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        this.session.Arena;

    public override void Render(DrawingContext context)
    {
        Size size = this.session.Arena;
        DrawWindows(context);
        if (this.session.Phase == GamePhase.Playing)
        {
            DrawEdges(context, size);
        }

        DrawTargets(context);
        DrawBand(context);
        DrawCritter(context);
        // Sparks and popups are hidden in every phase other than Playing.
        if (this.session.Phase == GamePhase.Playing)
        {
            DrawSparks(context);
            DrawPopups(context);
        }
    }

    /// <summary>
    /// Each window gets a dark frame 2 units outside and a faint white frame. A window whose index
    /// is a key in Glows gets a brighter double frame for 0.7s after its stored time, so Glows keys
    /// must match positions in WindowRects.
    /// </summary>
    private void DrawWindows(DrawingContext context)
    {
        for (int index = 0; index < this.session.WindowRects.Count; index++)
        {
            Rect rect = this.session.WindowRects[index];
            Rect box = new(
                DeskPx.Snap(rect.X, 2),
                DeskPx.Snap(rect.Y, 2),
                DeskPx.Snap(rect.Width, 2),
                DeskPx.Snap(rect.Height, 2));
            DeskPx.Frame(context, box.Inflate(2), 6, Colors.Black.Opacity(0.12));
            DeskPx.Frame(context, box, 2, Colors.White.Opacity(0.18));
            if (this.session.Phase == GamePhase.Playing
                && this.session.Glows.TryGetValue(index, out double glow))
            {
                double age = this.session.Elapsed - glow;
                // Example: glow stored at 10.0 and Elapsed at 10.5 gives age 0.5, past the 0.35
                // bright window, so the white frame uses opacity 0.4.
                if (age < 0.7)
                {
                    DeskPx.Frame(context, box.Inflate(4), 10, Colors.Black.Opacity(0.25));
                    DeskPx.Frame(
                        context,
                        box.Inflate(2),
                        6,
                        Colors.White.Opacity(age < 0.35 ? 0.8 : 0.4));
                }
            }
        }
    }

    /// <summary>
    /// Each (side, time) entry flashes a white bar along that wall for 0.4s, at opacity 0.6 for the
    /// first 0.2s and 0.3 after. Entries are not removed here; old ones are just skipped.
    /// </summary>
    private void DrawEdges(DrawingContext context, Size size)
    {
        double cell = this.session.Cell;
        foreach ((WallSide side, double time) in this.session.EdgeFlash)
        {
            double age = this.session.Elapsed - time;
            if (!(age >= 0.4))
            {
                double opacity = age < 0.2 ? 0.6 : 0.3;
                double thickness = DeskPx.Snap(cell * 1.2, 2);
                // The top bar sits just above session.Top rather than at y 0. The default arm
                // covers Bottom and any other WallSide value.
                Rect bar = side switch
                {
                    WallSide.Left => new(0, 0, thickness, size.Height),
                    WallSide.Right => new(size.Width - thickness, 0, thickness, size.Height),
                    WallSide.Top => new(0, this.session.Top - thickness, size.Width, thickness),
                    _ => new(0, size.Height - thickness, size.Width, thickness),
                };
                // A black rectangle 2 units larger sits under the white bar and acts as its
                // outline.
                PixelPaint.FillRect(
                    context,
                    bar.Inflate(2),
                    Colors.Black.Opacity(opacity * 0.4));
                PixelPaint.FillRect(context, bar, Colors.White.Opacity(opacity));
            }
        }
    }

    private void DrawTargets(DrawingContext context)
    {
        double targetRadius = this.session.TargetRadius;
        for (int index = 0; index < this.session.Targets.Count; index++)
        {
            PinballSession.Target target = this.session.Targets[index];
            // A target waiting to respawn is not drawn at all.
            if (target.RespawnAt != null)
            {
                continue;
            }

            // A negative Born means full size at once. Otherwise the target grows over 0.30s: Born
            // 4.0 and Elapsed 4.15 give scale 0.5.
            double scale = target.Born < 0
                ? 1
                : Math.Min(1, (this.session.Elapsed - target.Born) / 0.30);
            // The radius hops by 2 every half second. Hue shifts the phase, so targets bob out of
            // step with each other.
            double hop = (int)(this.session.Elapsed * 2 + (target.Hue * 5)) % 2 == 0
                ? 0
                : 2;
            double radius = DeskPx.Snap(targetRadius * scale, 2) + hop;
            // Skipping radii under 6 keeps the radius - 6 fill disc from going negative while a
            // target is still growing.
            if (radius < 6)
            {
                continue;
            }

            Point p = new(
                DeskPx.Snap(target.Center.X, 2),
                DeskPx.Snap(target.Center.Y, 2));
            // Only the target at index Lit, and only while playing, is drawn gold with the pulsing
            // ring and "x3" label.
            bool lit = this.session.Lit == index
                && this.session.Phase == GamePhase.Playing;
            Color fill = lit ? Arcade.Gold : DeskPx.TargetColor(target.Hue);
            // Discs stack from the outside in: a shadow offset by (2, 2), the outline, a white
            // ring, the fill 6 units in, then a white core at 40% of the radius.
            DeskPx.FillDisc(context, new Point(p.X + 2, p.Y + 2), radius, 2, Arcade.Outline.Opacity(0.6));
            DeskPx.FillDisc(context, p, radius, 2, Arcade.Outline);
            DeskPx.FillDisc(context, p, radius - 2, 2, Colors.White);
            DeskPx.FillDisc(context, p, radius - 6, 2, fill);
            DeskPx.FillDisc(context, p, DeskPx.Snap(radius * 0.4, 2), 2, Colors.White);
            if (lit)
            {
                // The ring gap alternates between 4 and 8 every quarter second.
                double pulse = (int)(this.session.Elapsed * 4) % 2 == 0 ? 4 : 8;
                DeskPx.Ring(context, p, radius + pulse + 6, 4, 2, Arcade.Gold);
                DeskPx.Pop(
                    context,
                    "x3",
                    new Point(p.X, p.Y - radius - pulse - 18),
                    2);
            }

            // A small white square up and to the left of the centre gives each target a highlight.
            double tick = DeskPx.Snap(radius * 0.25, 2);
            PixelPaint.FillRect(
                context,
                new Rect(
                    DeskPx.Snap(p.X - (radius * 0.55), 2),
                    DeskPx.Snap(p.Y - (radius * 0.55), 2),
                    tick,
                    tick),
                Colors.White.Opacity(0.85));
        }
    }

    /// <summary>
    /// Draws the band only while pulling: a polyline from a stud 9 cells to one side of Anchor,
    /// through the critter, to a stud 9 cells to the other side. The studs lie on the line through
    /// Anchor perpendicular to the pull.
    /// </summary>
    private void DrawBand(DrawingContext context)
    {
        if (this.session.Stage != PinballSession.PinballStage.Pulling)
        {
            return;
        }

        double cell = this.session.Cell;
        Point anchor = this.session.Anchor;
        Vector pull = this.session.Pull;
        // Flooring the length at 1 avoids dividing by zero when the pull is zero.
        double length = Math.Max(1, DeskPx.Hypot(pull.X, pull.Y));
        Vector perpendicular = new(-pull.Y / length, pull.X / length);
        double lane = cell * 9;
        Point left = new(
            anchor.X + (perpendicular.X * lane),
            anchor.Y + (perpendicular.Y * lane));
        Point right = new(
            anchor.X - (perpendicular.X * lane),
            anchor.Y - (perpendicular.Y * lane));
        // Colour follows the pull as a fraction of MaxPull. With MaxPull 100 and a pull of 50,
        // stretch is 0.5, which picks Accent; above 0.66 picks Bad.
        double stretch = Math.Min(1, length / this.session.MaxPull);
        Color tone = stretch > 0.66
            ? Arcade.Bad
            : stretch > 0.33
                ? Arcade.Accent
                : Arcade.AccentLight;
        PolylineGeometry geometry = new([left, this.session.Position, right], false);
        double width = DeskPx.Snap(cell * 0.7, 2);
        // The band is stroked twice, with the outline pen 4 wider, leaving a 2-unit border on each
        // side of the coloured stroke.
        context.DrawGeometry(
            null,
            new Pen(PixelPaint.Brush(Arcade.Outline), width + 4, lineJoin: PenLineJoin.Miter),
            geometry);
        context.DrawGeometry(
            null,
            new Pen(PixelPaint.Brush(tone), width, lineJoin: PenLineJoin.Miter),
            geometry);
        foreach (Point end in new[] { left, right })
        {
            Rect stud = new(
                DeskPx.Snap(end.X - cell, 2),
                DeskPx.Snap(end.Y - cell, 2),
                DeskPx.Snap(cell * 2, 2),
                DeskPx.Snap(cell * 2, 2));
            PixelDrawing.DrawPixelBox(
                context,
                stud,
                2,
                ColorExtensions.Rgb(0.45, 0.3, 0.2),
                null,
                true,
                ColorExtensions.Rgb(0.6, 0.42, 0.28),
                ColorExtensions.Rgb(0.32, 0.2, 0.13),
                false);
        }

        // The dotted guide runs from Anchor opposite to the pull, up to 30 cells at full stretch.
        Point cocked = new(
            anchor.X - (pull.X / length * cell * 30 * stretch),
            anchor.Y - (pull.Y / length * cell * 30 * stretch));
        // One dot every 2.4 cells. With cell 2 at full stretch the guide is 60 long, giving 12
        // dots. With 0 dots the loop never runs, so the division below never sees zero.
        int dots = (int)(DeskPx.Hypot(cocked.X - anchor.X, cocked.Y - anchor.Y) / (cell * 2.4));
        for (int index = 1; index <= dots; index++)
        {
            double fraction = (double)index / dots;
            // Subtracting 3 centres each 6-unit dot on its point along the guide.
            double x = DeskPx.Snap(
                anchor.X + ((cocked.X - anchor.X) * fraction) - 3,
                2);
            double y = DeskPx.Snap(
                anchor.Y + ((cocked.Y - anchor.Y) * fraction) - 3,
                2);
            PixelPaint.FillRect(
                context,
                new Rect(x + 2, y + 2, 6, 6),
                Arcade.Outline.Opacity(0.6));
            PixelPaint.FillRect(context, new Rect(x, y, 6, 6), Arcade.OnAccent);
        }
    }

    private void DrawCritter(DrawingContext context)
    {
        double cell = this.session.Cell;
        Point position = this.session.Position;
        // The ground shadow sits 6.5 cells below the critter's position.
        DeskPx.Footprint(
            context,
            new Point(position.X, position.Y + (cell * 6.5)),
            cell * 10,
            cell * 2,
            cell / 2.0,
            0.18);
        // Spin is applied only while playing; otherwise the critter is drawn upright.
        BuddyDrawing.DrawBuddy(
            context,
            this.session.Pose(),
            position,
            cell,
            true,
            this.session.Look,
            this.session.Phase == GamePhase.Playing ? this.session.Spin : 0);
        if (this.session.Phase == GamePhase.Playing
            && this.session.IsDizzy
            && this.session.Stage == PinballSession.PinballStage.Aiming)
        {
            // Three stars, 2.1 radians apart, circle at 6 rad/s on an ellipse 6 cells wide and 1.5
            // tall, 8 cells above the critter.
            for (int index = 0; index < 3; index++)
            {
                double orbit = (this.session.Elapsed * 6) + (index * 2.1);
                Point star = new(
                    position.X + (Math.Cos(orbit) * cell * 6),
                    position.Y - (cell * 8) + (Math.Sin(orbit) * cell * 1.5));
                PixelDrawing.DrawPixels(
                    context,
                    PixelIcon.Star.Rows,
                    star,
                    cell * 0.45,
                    true,
                    PixelIconExtensions.ColorFor);
            }
        }
    }

    /// <summary>
    /// Every spark in the list is drawn, with no age filter. Over a 0.6s life its size shrinks from
    /// 1.2 to 0.6 cells, never below 2 units, and it drops to half opacity once past 60% of that
    /// life.
    /// </summary>
    private void DrawSparks(DrawingContext context)
    {
        double cell = this.session.Cell;
        foreach (PinballSession.Spark spark in this.session.Sparks)
        {
            double fraction = (this.session.Elapsed - spark.Time) / 0.6;
            double size = Math.Max(2, DeskPx.Snap(cell * (1.2 - (fraction * 0.6)), 2));
            Rect dot = new(
                DeskPx.Snap(spark.Point.X - (size / 2), 2),
                DeskPx.Snap(spark.Point.Y - (size / 2), 2),
                size,
                size);
            PixelPaint.FillRect(
                context,
                dot,
                spark.Color.Opacity(fraction < 0.6 ? 1 : 0.5));
        }
    }

    private void DrawPopups(DrawingContext context)
    {
        double cell = this.session.Cell;
        foreach (PinballSession.Popup popup in this.session.Popups)
        {
            // Popups rise over a 1.1s life. A combo of 3 or more draws boxed text at scale 3 that
            // fades out; a combo of 2 uses scale 5, and anything else uses scale 4.
            double fraction = (this.session.Elapsed - popup.Time) / 1.1;
            Point point = new(
                popup.Point.X,
                popup.Point.Y - DeskPx.Rise(fraction, cell * 9));
            if (popup.Combo >= 3)
            {
                DeskPx.Box(
                    context,
                    popup.Text,
                    Fit(point, popup.Text, 3),
                    3,
                    fill: null,
                    ink: null,
                    light: null,
                    dark: null,
                    tail: false,
                    opacity: DeskPx.Fade(fraction));
            }
            else
            {
                double scale = popup.Combo >= 2 ? 5 : 4;
                DeskPx.Pop(
                    context,
                    popup.Text,
                    Fit(point, popup.Text, scale),
                    scale);
            }
        }

        // The shout stays up for 1.4s, centred 50 units below Top. It slides down 12 units over
        // the first 0.12s (age 0.06 gives a rise of 6) and drops to half opacity after 1.1s.
        double shoutAge = this.session.Elapsed - this.session.ShoutTime;
        if (this.session.Phase == GamePhase.Playing
            && shoutAge >= 0
            && shoutAge < 1.4
            && this.session.ShoutText.Length > 0)
        {
            double rise = DeskPx.Snap(Math.Min(shoutAge, 0.12) / 0.12 * 12, 2);
            DeskPx.Box(
                context,
                this.session.ShoutText,
                new Point(this.session.Arena.Width / 2.0, this.session.Top + 50 + rise),
                4,
                opacity: shoutAge < 1.1 ? 1 : 0.5);
        }

        // The hint shows only before the first flick, while ready and not dizzy. It sits 13 cells
        // above the critter but never above y 80.
        if (this.session.Phase == GamePhase.Playing
            && this.session.Stage == PinballSession.PinballStage.Aiming
            && !this.session.IsDizzy
            && this.session.Flicks == 0)
        {
            Point hint = Fit(
                new Point(
                    this.session.Position.X,
                    Math.Max(80, this.session.Position.Y - (cell * 13))),
                "Drag me back and let go",
                2);
            DeskPx.Box(
                context,
                "Drag me back and let go",
                hint,
                2,
                ink: Arcade.InkSoft);
        }
    }

    /// <summary>
    /// Clamps a text anchor so the text plus a 16-unit margin stays inside the arena horizontally,
    /// and between Top + 24 and Height - 30 vertically. Example: text 20 font units wide at px 2
    /// gives half = 36, so x = 10 in a 300-wide arena becomes 36. An arena narrower than the text
    /// simply centres it.
    /// </summary>
    private Point Fit(Point point, string text, double px)
    {
        double half = (PixelFont.Width(text) * px / 2.0) + 16;
        Size size = this.session.Arena;
        return new Point(
            size.Width > half * 2
                ? Math.Min(size.Width - half, Math.Max(half, point.X))
                : size.Width / 2.0,
            Math.Min(size.Height - 30, Math.Max(this.session.Top + 24, point.Y)));
    }
}
