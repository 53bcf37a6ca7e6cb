/*
 * Renders one frame of the Whack game from a WhackSession, reading every position, timer and phase
 * from it and keeping no state of its own. Each animation is derived from session.Elapsed minus
 * the moment an event was recorded, such as a bonk, swing, miss, shout, bit or popup. The whole
 * scene shares the session's shake offset, and holes and mound lips are drawn in every phase.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The Whack arena. Layers back to front: hole mouths, then any visible
/// mole (clipped at the hole so it rises and sinks out of sight), the
/// mound lips, the star bits and popups with the miss dots, then the
/// shout, then the hammer.
/// </summary>
public sealed class WhackBoard(WhackSession session) : PixelControl
{
    /// <summary>
    /// The control asks for exactly the session's arena size, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        Vector shake = session.Shake;
        using (context.PushTransform(Matrix.CreateTranslation(shake.X, shake.Y)))
        {
            // Holes go under the moles and mound lips over them, so a critter seems to stand
            // inside its hole.
            DrawHoles(context);
            if (session.Phase == GamePhase.Playing) DrawMoles(context);
            DrawMounds(context);
            if (session.Phase == GamePhase.Playing)
            {
                DrawBits(context);
                DrawPopups(context);
            }
            DrawShout(context);
            DrawHammer(context);
        }
    }

    private void DrawHoles(DrawingContext context)
    {
        double cell = session.Cell;
        for (int spot = 0; spot < 7; spot++)
        {
            double x = session.SpotX(spot);
            DeskPx.FillOval(context, new Rect(x - cell * 9, session.Floor - cell * 2,
                cell * 18, cell * 4), cell * 0.6,
                ColorExtensions.Opacity(ColorExtensions.Rgb(0.18, 0.12, 0.08), 0.75));
        }
    }

    private void DrawMoles(DrawingContext context)
    {
        double cell = session.Cell;
        Look golden = session.Look with { Skin = Skin.Goldie };
        foreach (WhackSession.Mole mole in session.Moles)
        {
            Point center = session.CenterOf(mole);
            // The clip runs from the arena top down to half a cell above the floor, 24 cells wide
            // around the critter, so anything below the hole line is cut off, bombs included;
            // Math.Max keeps the height from going negative.
            using var _ = context.PushClip(new Rect(center.X - cell * 12, 0,
                cell * 24, Math.Max(0, session.Floor - cell * 0.5)));
            if (mole.Decoy) { DrawBomb(context, mole, center); continue; }
            // Bonk recoil: a sine at 40 rad/s whose amplitude starts at 6 and falls linearly to
            // zero half a second after the bonk; at 0.25 s the amplitude is 3.
            double push = mole.Stage == WhackSession.MoleStage.Bonked
                ? Math.Sin((session.Elapsed - mole.BonkTime) * 40)
                    * 6 * Math.Max(0, 1 - (session.Elapsed - mole.BonkTime) * 2)
                : 0;
            BuddyDrawing.DrawBuddy(context, session.PoseFor(mole), center, cell,
                centered: true, look: mole.Golden ? golden : session.Look, rotation: push);
            if (mole.Golden && mole.Stage != WhackSession.MoleStage.Bonked)
            {
                // Repeats three times a second, sliding the sparkle from 5 cells to 2 cells right
                // of centre before it jumps back.
                double twinkle = session.Elapsed * 3 % 1;
                double sx = center.X + cell * (5 - twinkle * 3);
                double sy = center.Y - cell * 8;
                PixelDrawing.DrawPixels(context, PixelIcon.Star.Rows, new Point(sx, sy),
                    cell * 0.45, true, PixelIconExtensions.ColorFor);
            }
            // Dizzy stars while it's down.
            if (mole.Stage == WhackSession.MoleStage.Bonked)
                DrawDizzyStars(context, center, session.Elapsed - mole.BonkTime);
        }
    }

    /// The black bomb with its lit fuse, 7 wide by 10 rows, rocking in
    /// place with a blinking spark. Nothing is drawn once it's bonked.
    private void DrawBomb(DrawingContext context, WhackSession.Mole mole, Point center)
    {
        if (mole.Stage == WhackSession.MoleStage.Bonked) return;
        double cell = session.Cell, size = cell * 1.5;
        // Flips between -4 and 4 every sixth of a second; adding the spot index puts neighbouring
        // holes on opposite beats.
        double shake = (int)(session.Elapsed * 6 + mole.Spot) % 2 == 0 ? -4.0 : 4.0;
        using var _ = context.PushTransform(DeskPx.Place(
            new Point(center.X, center.Y + cell * 2), shake));
        PixelDrawing.DrawPixels(context, WhackArt.Bomb, new Point(0, 0),
            size, true, null);
        // The spark is on for 1/14 s and off for 1/14 s.
        if ((int)(session.Elapsed * 14) % 2 == 0)
            PixelDrawing.DrawPixels(context, WhackArt.Spark, new Point(size * 2, -size * 6),
                size, true, null);
    }

    /// Three stars circling above a dazed mole.
    private void DrawDizzyStars(DrawingContext context, Point center, double since)
    {
        double cell = session.Cell;
        for (int star = 0; star < 3; star++)
        {
            // Offsets of 2.1 radians, about a third of a turn, spread the three stars around a
            // flat ellipse with 6-cell horizontal and 1.5-cell vertical radii, centred 8 cells
            // above the critter.
            double angle = since * 7 + star * 2.1;
            double x = center.X + Math.Cos(angle) * cell * 6;
            double y = center.Y - cell * 8 + Math.Sin(angle) * cell * 1.5;
            PixelDrawing.DrawPixels(context, PixelIcon.Star.Rows, new Point(x, y), cell * 0.45,
                true, PixelIconExtensions.ColorFor);
        }
    }

    private void DrawMounds(DrawingContext context)
    {
        double cell = session.Cell;
        for (int spot = 0; spot < 7; spot++)
        {
            double x = session.SpotX(spot);
            PixelDrawing.DrawPixels(context, WhackArt.Mound,
                new Point(x - cell * 9.6, session.Floor - cell * 3.2),
                cell * 1.2, WhackArt.ColorFor);
        }
    }

    private void DrawBits(DrawingContext context)
    {
        double cell = session.Cell;
        foreach (WhackSession.Bit bit in session.Bits)
        {
            // Age is counted in units of 0.6 s, so a bit is fully opaque for its first 0.36 s and
            // half opaque after that.
            double age = (session.Elapsed - bit.Time) / 0.6;
            using var _ = context.PushOpacity(age < 0.6 ? 1 : 0.5);
            PixelDrawing.DrawPixels(context, PixelIcon.Star.Rows, bit.Point,
                cell * (bit.Golden ? 0.5 : 0.38),
                true, PixelIconExtensions.ColorFor);
        }
    }

    private void DrawPopups(DrawingContext context)
    {
        double cell = session.Cell;
        foreach (WhackSession.Popup popup in session.Popups)
        {
            double age = (session.Elapsed - popup.Time) / 0.9;
            Point at = new(popup.Point.X,
                popup.Point.Y - DeskPx.Rise(age, cell * 8, 2));
            if (popup.Bad)
                DeskPx.Pop(context, popup.Text, at, 4, Arcade.Bad, DeskPx.Fade(age));
            else if (popup.Golden)
                DeskPx.Box(context, popup.Text, at, 3, opacity: DeskPx.Fade(age));
            else
                DeskPx.Pop(context, popup.Text, at, 4, opacity: DeskPx.Fade(age));
        }
        // Miss dots grow from 2 to 6 cells over 0.3 s after a miss, snapped to a step of 4, and
        // drop from 0.8 to 0.4 opacity halfway; with a 5 px cell, age 0.5 gives 20 px.
        if (session.Elapsed - session.MissTime < 0.3)
        {
            double age = (session.Elapsed - session.MissTime) / 0.3;
            double size = DeskPx.Snap(cell * (2 + age * 4), 4);
            DeskPx.Dots(context, session.MissPoint, size, 4, 10,
                ColorExtensions.Opacity(Colors.White, age < 0.5 ? 0.8 : 0.4));
        }
    }

    /// The shout over the arena, held for 1.2 s, easing in over the first
    /// 0.12 seconds and dimmed after 0.9.
    private void DrawShout(DrawingContext context)
    {
        double age = session.Elapsed - session.ShoutTime;
        // A negative age means ShoutTime still lies ahead, and an empty text leaves nothing to
        // show.
        if (session.Phase != GamePhase.Playing || age < 0 || age >= 1.2
            || session.ShoutText.Length == 0) return;
        // The text moves 12 px down over 0.12 s in steps of 2: at 0.06 s it sits 6 px below the
        // 30% height line.
        double rise = DeskPx.Snap(Math.Min(age, 0.12) / 0.12 * 12, 2);
        DeskPx.Box(context, session.ShoutText,
            new Point(session.Arena.Width / 2, session.Arena.Height * 0.3 + rise),
            4, opacity: age < 0.9 ? 1 : 0.5);
    }

    /// The hammer sprite at the pointer, tilted, swinging down at each
    /// whack and easing back. Without a pointer over the arena there's
    /// no hammer.
    private void DrawHammer(DrawingContext context)
    {
        if (session.Phase != GamePhase.Playing || session.Pointer is not { } pointer)
            return;
        double cell = session.Cell;
        double span = session.Elapsed - session.SwingTime;
        // Swing climbs from 0 to 1 in 0.07 s and falls back over the next 0.18 s, so the tilt goes
        // from -40 at rest to 5 at the strike; at 0.16 s swing is 0.5 and the tilt is -17.5.
        double swing = span < 0.07 ? span / 0.07
            : span < 0.25 ? 1 - (span - 0.07) / 0.18 : 0;
        using var _ = context.PushTransform(DeskPx.Place(pointer, -40 + 45 * swing));
        // At least 3 px per sprite pixel whatever the cell size; the placement offset is half the
        // sprite's 10 columns across and 2.5 of its 12 rows down.
        double size = Math.Max(3, cell * 0.8);
        PixelDrawing.DrawPixels(context, WhackArt.Hammer,
            new Point(-size * 5, -size * 2.5), size, WhackArt.ColorFor);
    }
}
