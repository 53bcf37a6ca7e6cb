/*
 * Draws each frame of the dance-off from a DanceOffSession, which holds all game state, timing and
 * geometry. Render clips to a window around the lane column and then paints from back to front.
 * The stage and receptors come first. Notes and sparks follow only while playing. The critter
 * comes next, then the verdict and combo while playing, and the tempo shout last. Nearly every
 * position comes from session values such as LaneX, HitY, SpawnY and FloorY, so layout changes
 * belong there.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The dance-off board: a stage column with four receptors, the notes
/// falling from the top into them, and the critter on the pad below.</summary>
public sealed class DanceOffBoard : PixelControl
{
    private readonly DanceOffSession session;

    public DanceOffBoard(DanceOffSession session) => this.session = session;

    // The view is clipped to a span around the column, as wide as the arena allows.
    private double Span => Math.Min(session.Arena.Width, (session.LaneWidth * 2 + session.Cell * 8 + 300) * 2);
    /// <summary>
    /// Centres the span on the column, then keeps it inside the arena. For example, with arena
    /// 1000, span 600 and the column at 900: 900 - 300 = 600, which is cut to 1000 - 600 = 400.
    /// </summary>
    private double OriginX => Math.Min(Math.Max(session.ColumnCenterX - Span / 2, 0), session.Arena.Width - Span);

    /// <summary>
    /// The control asks for the whole arena, and Render's clip then limits drawing to the span.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        using var clip = context.PushClip(new Rect(OriginX, 0, Span, session.Arena.Height));
        DrawStage(context);
        DrawReceptors(context);
        // Notes and sparks come after the receptors, so falling arrows pass over them.
        if (session.Phase == GamePhase.Playing)
        {
            DrawNotes(context);
            DrawSparks(context);
        }
        DrawCritter(context);
        if (session.Phase == GamePhase.Playing) DrawJudgement(context);
        DrawShout(context);
    }

    /// <summary>The stage: a bevelled box from above the spawn line to below the
    /// hit line, its bevel lit on the beat, with dashed rules between the lanes.</summary>
    private void DrawStage(DrawingContext context)
    {
        double cell = session.Cell;
        // Four lane widths plus four cells of margin; the top sits four cells above the spawn line
        // and the bottom one lane width below the hit line.
        double width = DeskPx.Snap(session.LaneWidth * 4 + cell * 4, 2);
        var stage = new Rect(
            DeskPx.Snap(session.ColumnCenterX - width / 2, 2), DeskPx.Snap(session.SpawnY - cell * 4, 2),
            width, DeskPx.Snap(session.HitY - session.SpawnY + session.LaneWidth + cell * 4, 2));
        bool beat = session.Phase == GamePhase.Playing && session.BeatPhase < 0.15;
        var ground = Arcade.Theme.Ground;
        PixelDrawing.DrawPixelBox(context, stage, 2,
            ColorExtensions.Hex(ground.Paper.Dark), ColorExtensions.Hex(ground.Outline.Dark),
            true, beat ? Arcade.AccentLight : ColorExtensions.Hex(ground.BevelLight.Dark), ColorExtensions.Hex(ground.BevelDark.Dark), true);

        var rules = new List<Rect>();
        // Lanes 1 to 3 give offsets of -1, 0 and +1 lane widths from the centre, which are the
        // three borders between the four lanes.
        for (int lane = 1; lane < 4; lane++)
        {
            double lineX = DeskPx.Snap(session.ColumnCenterX + (lane - 2) * session.LaneWidth, 2);
            // Dashes are 4 px long every 8 px with 12 px left clear at each end, gathered so they
            // fill in one call.
            for (double dash = stage.Top + 12; dash < stage.Bottom - 12; dash += 8)
                rules.Add(new Rect(lineX - 1, dash, 2, 4));
        }
        PixelPaint.FillRects(context, rules, ColorExtensions.Hex(ground.Rule.Dark));

        // The floor shadow under the critter, widened and darkened on the downbeat.
        double flash = session.Phase == GamePhase.Playing && session.BeatPhase < 0.25 ? 1 : 0;
        // On the flash the pad grows by four cells on each side. With BigCell 4 and Cell 3, its
        // width goes from 96 to 120.
        var pad = new Rect(session.ColumnCenterX - session.BigCell * 12 - cell * 4 * flash, session.FloorY - cell,
            session.BigCell * 24 + cell * 8 * flash, cell * 2);
        DeskPx.FillOval(context, pad, cell / 2, ColorExtensions.Opacity(Colors.Black, flash > 0 ? 0.30 : 0.20));
    }

    /// <summary>An arrow: the shared 9x9 turned to its lane and drawn in the given
    /// color over a dark shadow one pixel down-right.</summary>
    private void DrawArrow(DrawingContext context, int lane, Point center, double scale, Color color, double opacity)
    {
        using var fade = context.PushOpacity(opacity);
        // The origin moves to the centre and turns by the lane's rotation, so the offsets below
        // are in the arrow's own frame.
        using var on = context.PushTransform(DeskPx.Place(center, DanceArt.Rotation(lane)));
        // At scale 1 the 9-pixel arrow spans 9 × 0.075 = 0.675 of a lane width.
        double pixel = session.LaneWidth * 0.075 * scale;
        Color shadow = ColorExtensions.Opacity(Colors.Black, 0.45);
        // The shadow goes first, offset one art pixel inside the turned frame, so its direction
        // turns with the lane; characters other than W get null.
        PixelDrawing.DrawPixels(context, DanceArt.Arrow, new Point(pixel, pixel), pixel, true,
            key => key == 'W' ? shadow : (Color?)null);
        PixelDrawing.DrawPixels(context, DanceArt.Arrow, new Point(0, 0), pixel, true,
            key => key == 'W' ? color : (Color?)null);
    }

    /// <summary>The receptors: four white arrows set across the column, glowing in
    /// their lane's color for a moment after their key is pressed.</summary>
    private void DrawReceptors(DrawingContext context)
    {
        for (int lane = 0; lane < 4; lane++)
        {
            var center = new Point(session.LaneX(lane), session.HitY);
            // Seconds since the lane's last press. A lane never pressed counts as pressed at -10,
            // far outside the glow window.
            double glow = session.Elapsed - (session.Pressed.TryGetValue(lane, out double pressedAt) ? pressedAt : -10);
            // The glow fades linearly over 0.12 s, so 0.06 s after a press the fade is 0.5.
            double fade = glow < 0.12 ? 1 - glow / 0.12 : 0;
            if (fade > 0)
            {
                double radius = DeskPx.Snap(session.LaneWidth * 0.5, 2);
                DeskPx.FillDisc(context, center, radius, 2, ColorExtensions.Opacity(DanceArt.LaneColor(lane), 0.35));
            }
            // An idle receptor is drawn at full size and opacity 0.35, while a glowing one is
            // drawn at 0.9 scale and 0.85 opacity.
            DrawArrow(context, lane, center, fade > 0 ? 0.9 : 1, Colors.White, fade > 0 ? 0.85 : 0.35);
        }
    }

    /// <summary>The notes, each in its lane's color, fading in as they appear and
    /// dropped shortly past the line.</summary>
    private void DrawNotes(DrawingContext context)
    {
        double now = session.Elapsed;
        foreach (var note in session.Notes)
        {
            if (note.Judged) continue;
            double away = note.Time - now;
            // The loop stops at the first note not yet due to show, so it expects no later note in
            // the list to be due sooner.
            if (away > note.Approach + 0.05) break;
            // A note more than 0.2 s past its time is not drawn even while it is unjudged.
            if (away < -0.2) continue;
            double y = session.NoteY(note);
            // The fade starts at 0 when away equals Approach + 0.05 and reaches 1 after 0.2 s; 0.1
            // s in, it is 0.5.
            double fade = Math.Min(1, (note.Approach + 0.05 - away) / 0.2);
            DrawArrow(context, note.Lane, new Point(session.LaneX(note.Lane), y), 1, DanceArt.LaneColor(note.Lane), fade);
        }
    }

    /// <summary>The hits' sparks, square pixels shrinking with age and dimmed late in their life.</summary>
    private void DrawSparks(DrawingContext context)
    {
        double cell = session.Cell;
        foreach (var spark in session.Sparks)
        {
            // Age is measured against a 0.45 s life: 0 at birth and 1 at 0.45 s.
            double age = (session.Elapsed - spark.Time) / 0.45;
            // The size shrinks from 1.1 cells toward 0.5 cells and never drops below 2 px, even
            // past age 1.
            double size = Math.Max(2, DeskPx.Snap(cell * (1.1 - age * 0.6), 2));
            var block = new Rect(DeskPx.Snap(spark.Point.X - size / 2, 2), DeskPx.Snap(spark.Point.Y - size / 2, 2), size, size);
            PixelPaint.FillRect(context, block, ColorExtensions.Opacity(spark.Color, age < 0.6 ? 1 : 0.5));
        }
    }

    /// <summary>The critter on the pad, with a hopping note beside it once the
    /// combo reaches ten.</summary>
    private void DrawCritter(DrawingContext context)
    {
        double cell = session.BigCell;
        // Uses the larger BigCell scale, with the centre seven big cells above the floor line.
        var center = new Point(session.ColumnCenterX, session.FloorY - cell * 7);
        BuddyDrawing.DrawBuddy(context, session.Pose(), center, cell, centered: true, session.Look, session.Lean);
        if (session.Combo >= 10)
        {
            // int(Elapsed × 4) changes parity every quarter second, so the note alternates between
            // 0 and one cell of drop.
            double hop = (int)(session.Elapsed * 4) % 2 == 0 ? 0 : session.Cell;
            PixelDrawing.DrawPixels(context, PixelIcon.Note.Rows, new Point(center.X + cell * 10, center.Y - cell * 5 + hop),
                session.Cell * 0.9, true, PixelIconExtensions.ColorFor);
        }
    }

    /// <summary>The shout beside the column: "Faster", or "Final round" from the
    /// later sections on, with the tempo now in force under it.</summary>
    private void DrawShout(DrawingContext context)
    {
        double age = session.Elapsed - session.ShoutTime;
        // The shout lasts 1.6 s from ShoutTime and is drawn at half opacity after 1.3 s.
        if (session.Phase != GamePhase.Playing || age < 0 || age >= 1.6) return;
        string shout = session.SectionShown >= 3 ? "Final round" : "Faster";
        int shoutWidth = PixelFont.Width(shout) * 4 + 20;
        // The shout's text width at scale 4 plus 20. Half of it is added, so a box centred on this
        // point starts six cells right of the lanes.
        double area = session.ColumnCenterX + session.LaneWidth * 2 + session.Cell * 6 + shoutWidth / 2;
        // It slides down 12 px over the first 0.12 s, so at 0.06 s it is 6 px down.
        double settle = DeskPx.Snap(Math.Min(age, 0.12) / 0.12 * 12, 2);
        DeskPx.Box(context, shout, new Point(area, session.SpawnY + 40 + settle), 4,
            opacity: age < 1.3 ? 1 : 0.5);
        // The int cast cuts off any fraction of the section's tempo.
        DeskPx.Pop(context, $"{(int)session.Tempos[session.SectionShown]} bpm", new Point(area, session.SpawnY + 80 + settle),
            2, opacity: age < 1.3 ? 1 : 0.5);
    }

    /// <summary>The verdict for the last hit, left of the column in its own tone,
    /// and from four on the combo count with its label to the right.</summary>
    private void DrawJudgement(DrawingContext context)
    {
        double cell = session.Cell;
        if (session.LastJudgement is { } judged)
        {
            double fresh = session.Elapsed - judged.Time;
            if (fresh < 0.6)
            {
                double fade = fresh < 0.4 ? 1 : 0.5;
                double area = session.ColumnCenterX - session.LaneWidth * 2 - cell * 6;
                string verdict = judged.Judgement.Text();
                int width = PixelFont.Width(verdict) * 4;
                // The centre shifts left by half the text width plus 10, mirroring the combo's
                // area six cells left of the lanes.
                var point = new Point(area - width / 2 - 10, session.HitY);
                DeskPx.Pop(context, verdict, point, 4, judged.Judgement.Tone(), fade);
            }
        }
        if (session.Combo >= 4)
        {
            double area = session.ColumnCenterX + session.LaneWidth * 2 + cell * 6;
            string combo = $"{session.Combo}";
            // Half the count's scale-5 width is PixelFont.Width × 2.5, so the count starts at
            // area. The label at scale 2 uses 1× its width for the same reason.
            DeskPx.Pop(context, combo, new Point(area + PixelFont.Width(combo) * 2.5, session.HitY - cell * 3), 5);
            DeskPx.Pop(context, "combo", new Point(area + PixelFont.Width("combo"), session.HitY + cell * 3), 2);
        }
    }
}
