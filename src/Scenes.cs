/*
 * Renders one frame of the runner minigame from the current state of a `JumpSession`.
 * `JumpGraphics` supplies extension helpers that turn ellipses into rows of pixel-sized rectangles
 * and fill rectangles, bands, boxes, banners and chips. `JumpScene.Render` reads the session and
 * paints back to front: sky, clouds, ground, obstacles, shadow, runner, stomp ring, shards, HUD
 * chips, then banners. All of these sit inside a horizontal shake transform, and a white crash
 * flash is painted last outside it. `Draw` chooses obstacle art by kind and positions it relative
 * to the session's obstacle rectangle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

internal static class JumpGraphics
{
    public static double Round(double value)
    {
        return Math.Round(value, MidpointRounding.AwayFromZero);
    }

    public static Color Mix(SceneRGB a, SceneRGB b, double t)
    {
        // Linear interpolation per channel: t of 0 gives a, t of 1 gives b, and 0.5 gives the
        // midpoint.
        return Color.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    }

    public static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        // One rectangle per row of height px, at least one row; each row's half-width comes from
        // the ellipse equation at the row's vertical middle and is snapped to a multiple of px.
        // Example with rx 10, ry 3, px 2: three rows with widths 16, 20 and 16.
        int rows = Math.Max(1, (int)Round(ry * 2 / px));
        double top = center.Y - rows * px / 2;

        for (int row = 0; row < rows; row++)
        {
            double y = top + row * px;
            double nz = ((y + px / 2) - center.Y) / ry;
            double half = Round(rx * Math.Sqrt(Math.Max(0, 1 - nz * nz)) / px) * px;
            // Rows whose half-width rounds to zero are skipped, so a very narrow ellipse can yield
            // an empty list.
            if (half > 0)
                rects.Add(new Rect(center.X - half, y, half * 2, px));
        }

        return rects;
    }

    public static List<Rect> PixelRing(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        int rows = Math.Max(1, (int)Round(ry * 2 / px));
        double top = center.Y - rows * px / 2;
        // The inner ellipse is one px smaller on each axis, which makes the ring one pixel thick.
        double innerX = rx - px;
        double innerY = ry - px;

        for (int row = 0; row < rows; row++)
        {
            double y = top + row * px;
            double dy = (y + px / 2) - center.Y;
            double nz = dy / ry;
            double half = Round(rx * Math.Sqrt(Math.Max(0, 1 - nz * nz)) / px) * px;
            if (half <= 0) continue;

            // With no inner height, 2 pushes the row outside the inner ellipse so it is drawn as a
            // full span.
            double innerNz = innerY > 0 ? dy / innerY : 2;
            if (Math.Abs(innerNz) < 1)
            {
                // The cap at half minus px keeps each side segment at least one pixel wide.
                double innerHalf = Math.Min(half - px, Round(innerX * Math.Sqrt(Math.Max(0, 1 - innerNz * innerNz)) / px) * px);
                rects.Add(new Rect(center.X - half, y, half - innerHalf, px));
                rects.Add(new Rect(center.X + innerHalf, y, half - innerHalf, px));
            }
            else
            {
                rects.Add(new Rect(center.X - half, y, half * 2, px));
            }
        }

        return rects;
    }

    public static void Fill(DrawingContext context, Rect rect, Color color)
    {
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        context.FillRectangle(PixelPaint.Brush(color), rect);
    }

    public static void Fill(DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0) return;

        // Opaque colours draw each rectangle with one shared brush.
        if (color.A == 255)
        {
            var brush = PixelPaint.Brush(color);
            foreach (var rect in rects) context.FillRectangle(brush, rect);
            return;
        }

        // Translucent rectangles are merged into one geometry, so places where they overlap are
        // covered once instead of blending darker.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var rect in rects) group.Children.Add(new RectangleGeometry(rect));
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    public static void DrawBox(
        DrawingContext context,
        Rect rect,
        double px,
        Color fill,
        Color outline,
        Color? light,
        Color? dark,
        bool drop = false)
    {
        var outlineBrush = PixelPaint.Brush(outline);
        // With drop set, a copy shifted down by px is drawn first, leaving a one-pixel lip under
        // the box.
        if (drop) context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect.Translate(new Vector(0, px)), px));
        context.DrawGeometry(outlineBrush, null, PixelBox.Notched(rect, px));

        // Fill and the optional light top row and dark bottom row sit inside the one-pixel
        // outline.
        var inner = rect.Deflate(px);
        Fill(context, inner, fill);
        if (light is { } lightColor) Fill(context, new Rect(inner.X, inner.Y, inner.Width, px), lightColor);
        if (dark is { } darkColor) Fill(context, new Rect(inner.X, inner.Bottom - px, inner.Width, px), darkColor);
    }

    public static void FillBands(DrawingContext context, Rect rect, SceneRGB top, SceneRGB bottom, int count)
    {
        // Band height is rounded to an even number and the last band stretches to the bottom to
        // absorb the rounding. Example: height 305 with 5 bands gives 62-pixel bands, and the last
        // runs from 248 to 305, which is 57.
        double band = Round(rect.Height / count / 2) * 2;
        for (int index = 0; index < count; index++)
        {
            // The first band gets the top colour and the last the bottom colour; a single band
            // gets the top colour only.
            double t = count > 1 ? (double)index / (count - 1) : 0;
            double y = rect.Top + index * band;
            double height = index == count - 1 ? rect.Bottom - y : band;
            Fill(context, new Rect(rect.Left, y, rect.Width, height), Mix(top, bottom, t));
        }
    }

    public static void DrawBanner(DrawingContext context, string text, double age, Point point, double px = 4)
    {
        // The banner rises in 2-pixel steps every tenth of a second, so at age 0.35 it sits 6
        // pixels higher.
        double rise = (int)(age * 10) * 2;
        var at = new Point(point.X, point.Y - rise);
        // Six offset copies in the outline colour form a border plus a 4-pixel shadow below,
        // before the text itself goes on top.
        foreach ((double x, double y) in new[] { (-2.0, 0.0), (2.0, 0.0), (0.0, -2.0), (0.0, 2.0), (2.0, 4.0), (0.0, 4.0) })
            PixelDrawing.DrawPixelText(context, text, new Point(at.X + x, at.Y + y), px, Arcade.Outline);
        PixelDrawing.DrawPixelText(context, text, at, px, Arcade.OnAccent);
    }

    public static Rect DrawChip(DrawingContext context, string text, Point point, UnitPoint anchor, double px = 2, Color? color = null)
    {
        // Width is the text's font width scaled by px plus 24 of padding; height is seven font
        // units plus 16.
        double width = PixelFont.Width(text) * px + 24;
        double height = 7 * px + 16;
        // The anchor's fraction of the chip size is subtracted so the point lands at that spot on
        // the chip, and the corner is snapped to even coordinates.
        double x = Round((point.X - width * anchor.X) / 2) * 2;
        double y = Round((point.Y - height * anchor.Y) / 2) * 2;
        var rect = new Rect(x, y, width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper);
        PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink, UnitPoint.Center);
        return rect;
    }
}

internal sealed class JumpScene : PixelControl
{
    private readonly JumpSession session;

    public JumpScene(JumpSession session)
    {
        this.session = session;
        // The control takes the arena size once, when it is constructed.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    public override void Render(DrawingContext canvas)
    {
        var upper = session.Arena;
        double shake = 0;
        // During the first 0.24 s after a crash, the scene jumps between +4 and −4 pixels every
        // thirtieth of a second; at DeathTime 0.05 the step is 1, so the offset is −4.
        if (session.Crashed && session.DeathTime < 0.24)
            shake = (int)(session.DeathTime * 30) % 2 == 0 ? 4 : -4;

        using (canvas.PushTransform(Matrix.CreateTranslation(shake, 0)))
        {
            var context = canvas;
            double night = session.Night;
            // Night darkens both sky colours; at night 1 the top becomes roughly 0.13, 0.22, 0.38.
            var top = new SceneRGB(0.55 - night * 0.42, 0.78 - night * 0.56, 0.98 - night * 0.60);
            var bottom = new SceneRGB(0.93 - night * 0.6, 0.95 - night * 0.6, 1.0 - night * 0.55);
            context.FillBands(new Rect(0, 0, upper.Width, session.Ground), top, bottom, 5);

            foreach (var cloud in session.Clouds)
                PixelDrawing.DrawPixels(context, JumpArt.Cloud, new Point(cloud.X, cloud.Y), cloud.Scale, JumpArt.ColorFor);

            var dunes = Color.Rgb(0.86, 0.74, 0.52);
            double groundTop = session.Ground;
            context.Fill(new Rect(0, groundTop, upper.Width, upper.Height - groundTop), dunes);
            // A 4-pixel darker strip marks the ground line.
            context.Fill(new Rect(0, groundTop, upper.Width, 4), Color.Rgb(0.55, 0.42, 0.28));
            for (int index = 0; index < session.Pebbles.Count; index++)
            {
                // Pebbles cycle through four rows 12 pixels apart, starting 12 below the ground
                // line.
                double y = groundTop + 12 + (index % 4) * 12;
                context.Fill(new Rect(session.Pebbles[index], y, 4, 4), Color.Rgb(0.7, 0.58, 0.4));
            }

            foreach (var obstacle in session.Obstacles) Draw(obstacle, context);

            var spriteCell = BuddySprite.SizeFor(session.SpriteCell);
            // The shadow is 60% of the sprite width and shrinks as the runner rises, stopping at
            // 40% of that size once RunnerY reaches 156.
            double shadow = spriteCell.Width * 0.6 * Math.Max(0.4, 1 - session.RunnerY / 260);
            context.Fill(
                JumpGraphics.PixelDisc(new Point(session.RunnerX, groundTop + 1), shadow / 2, 3, 2),
                Color.Rgb(0.45, 0.34, 0.22));

            // The sprite's bottom edge rests on the ground, lifted by RunnerY.
            var origin = new Point(session.RunnerX - spriteCell.Width / 2, groundTop - spriteCell.Height - session.RunnerY);
            if (session.Ducking)
            {
                // Translating to the ground line, scaling and translating back halves the sprite's
                // height about the ground, so its feet stay in place.
                using (context.PushTransform(Matrix.CreateTranslation(0, groundTop)))
                using (context.PushTransform(Matrix.CreateScale(1, 0.5)))
                using (context.PushTransform(Matrix.CreateTranslation(0, -groundTop)))
                    BuddyDrawing.DrawBuddy(context, session.Pose(), origin, session.SpriteCell, session.Look);
            }
            else
            {
                BuddyDrawing.DrawBuddy(context, session.Pose(), origin, session.SpriteCell, session.Look);
            }

            if (session.StompAge < 0.35)
            {
                // The ring starts at radius 40 and grows by 12 every 0.05 s, with a vertical
                // radius a quarter of the horizontal one. Its opacity falls from 1 to 0.125 by age
                // 0.35, when it stops being drawn.
                double extent = 40 + (int)(session.StompAge * 20) * 12;
                context.Fill(
                    JumpGraphics.PixelRing(new Point(session.StompX, groundTop), extent, extent / 4, 4),
                    session.Look.Skin.Palette.Gill.Opacity(1 - session.StompAge * 2.5));
            }

            foreach (var shard in session.Shards)
            {
                var skinPalette = session.Look.Skin.Palette;
                // Tone picks body, gill or outline colour from the current skin.
                var shardColor = new Color[] { skinPalette.Body, skinPalette.Gill, skinPalette.Outline }[shard.Tone];
                // Shard positions snap to a 4-pixel grid so they stay aligned with the pixel art.
                double x = JumpGraphics.Round(shard.X / 4) * 4;
                double y = JumpGraphics.Round(shard.Y / 4) * 4;
                context.Fill(new Rect(x, y, 8, 8), shardColor);
            }

            if (session.Phase == GamePhase.Playing)
            {
                // The score and stomp chips appear only while playing.
                context.DrawChip(GameSession.Formatted(session.Score) + " m", new Point(upper.Width - 12, 12), UnitPoint.TopTrailing);
                if (session.HasStomp)
                {
                    int left = session.StompLeft;
                    // With no stomps left the chip reads "F Stomp" in the stronger ink; otherwise
                    // it shows the count in the softer ink.
                    string label = left == 0 ? "F Stomp" : $"Stomp {left}";
                    context.DrawChip(label, new Point(12, 12), UnitPoint.TopLeading, 2, left == 0 ? Arcade.Ink : Arcade.InkSoft);
                }
            }

            foreach (var popup in session.Popups)
                context.DrawBanner(popup.Text, popup.Age, new Point(upper.Width / 2, 120));
        }

        // The flash is painted after the shake transform is popped, so it covers the whole control
        // unshifted for the first 0.10 s.
        if (session.Crashed && session.DeathTime < 0.10)
            canvas.Fill(new Rect(upper), Colors.White.Opacity(0.45));
    }

    private void Draw(JumpSession.Obstacle obstacle, DrawingContext context)
    {
        // The session's rectangle is the obstacle's box; each art piece is offset from it to line
        // up visually.
        var rect = session.ObstacleRect(obstacle);
        switch (obstacle.Kind)
        {
            case JumpSession.Kind.Cactus:
                PixelDrawing.DrawPixels(context, JumpArt.Cactus, new Point(rect.Left - 4, rect.Bottom - 32), 4, JumpArt.ColorFor);
                break;
            case JumpSession.Kind.TallCactus:
                PixelDrawing.DrawPixels(context, JumpArt.Cactus, new Point(rect.Left - 6, rect.Bottom - 50), 5, JumpArt.ColorFor);
                // The tall cactus adds two extra rows at the base on top of the scaled-up cactus
                // art.
                PixelDrawing.DrawPixels(context, ["gGGg", "gGGg"], new Point(rect.Left + 4, rect.Bottom - 10), 5, JumpArt.ColorFor);
                break;
            case JumpSession.Kind.Bug:
                // The bug bobs 2 pixels up whenever the sine of its phase is positive.
                double bob = Math.Sin(obstacle.Phase * 18) > 0 ? 2 : 0;
                PixelDrawing.DrawPixels(context, JumpArt.Bug, new Point(rect.Left, rect.Top - 4 - bob), 4, JumpArt.ColorFor);
                break;
            case JumpSession.Kind.Error:
                // Floating error boxes hover up to 3 pixels either way; grounded ones stay still.
                double hover = obstacle.Grounded ? 0 : Math.Sin(obstacle.Phase * 4) * 3;
                var box = rect.Translate(new Vector(0, hover));
                var red = Color.Rgb(0.80, 0.24, 0.22);
                if (!obstacle.Grounded)
                {
                    double shadowY = rect.Bottom + obstacle.Lift;
                    // The shadow sits at the box's resting bottom plus Lift and narrows as the box
                    // rises: hover +3 gives an inset of 3, hover −3 an inset of 9.
                    double raise = 6 - JumpGraphics.Round(hover);
                    context.Fill(new Rect(rect.Left + raise, shadowY - 4, rect.Width - raise * 2, 4), Colors.Black.Opacity(0.22));
                }
                // The box has a drop edge, a white body, no top highlight and a light grey bottom
                // row, followed by a red title strip, a white square near the right and red
                // "Error" text.
                context.DrawBox(box, 2, Colors.White, Color.Rgb(0.36, 0.12, 0.12), null, Color.Rgb(0.86, 0.84, 0.82), true);
                context.Fill(new Rect(box.Left + 2, box.Top + 2, box.Width - 4, 8), red);
                context.Fill(new Rect(box.Right - 8, box.Top + 4, 4, 4), Colors.White);
                PixelDrawing.DrawPixelText(context, "Error", new Point(box.Center.X, box.Center.Y + 5), 1.5, red);
                break;
        }
    }
}
