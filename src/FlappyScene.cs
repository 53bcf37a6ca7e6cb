/*
 * Draws the Flappy arena from a FlappySession on each render, reading its state without changing
 * it. Render shifts the world layers by a random shake scaled by Flash and paints them back to
 * front: sky with sun and clouds, two parallax hill bands, pipes, ground, bird, then puffs and
 * popups. The HUD and the white flash overlay are drawn outside that shift, so they stay still.
 * FlappyPalette supplies the cloud sprite, the pipe stripe colours and the outline, and SceneRGB
 * carries the sky band's end colours.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// Colours and sprites for the Flappy arena, in the same blocky style as the buddy.
internal static class FlappyPalette
{
    /// <summary>
    /// 'w' is a pale blue-grey used for the cloud's bottom row; every other key is looked up
    /// through OutfitExtensions.
    /// </summary>
    public static Color? ColorFor(char key) => key switch
    {
        'w' => ColorExtensions.Rgb(0.86, 0.90, 0.97),
        _ => OutfitExtensions.ColorFor(key),
    };

    /// <summary>
    /// Ten cells wide and four rows tall, scaled by each cloud's Scale when drawn.
    /// </summary>
    public static readonly string[] Cloud =
    [
        "...WWW....",
        ".WWWWWWW..",
        "WWWWWWWWWW",
        ".wwwwwwww.",
    ];

    /// <summary>
    /// Seven vertical stripes from left to right, darker at the edges and lightest left of centre,
    /// to shade a round pipe.
    /// </summary>
    public static readonly Color[] PipeShaft =
    [
        ColorExtensions.Rgb(0.20, 0.50, 0.24), ColorExtensions.Rgb(0.36, 0.72, 0.34), ColorExtensions.Rgb(0.60, 0.88, 0.50),
        ColorExtensions.Rgb(0.44, 0.80, 0.40), ColorExtensions.Rgb(0.36, 0.72, 0.34), ColorExtensions.Rgb(0.30, 0.62, 0.30),
        ColorExtensions.Rgb(0.22, 0.50, 0.24),
    ];

    public static readonly Color Outline = ColorExtensions.Rgb(0.12, 0.28, 0.16);
}

internal sealed class Scene : PixelControl
{
    private readonly FlappySession session;

    public Scene(FlappySession session)
    {
        this.session = session;
        // The control takes the arena's size.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    public override void Render(DrawingContext context)
    {
        var size = session.Arena;
        // Each axis is offset at random within plus or minus Flash times 6, so up to 6 px at the
        // moment of a crash, fading with Flash.
        var shake = new Vector(0, 0);
        if (session.Flash > 0)
        {
            var amount = session.Flash * 6;
            shake = new Vector(
                -amount + Random.Shared.NextDouble() * amount * 2,
                -amount + Random.Shared.NextDouble() * amount * 2);
        }
        using (context.PushTransform(Matrix.CreateTranslation(shake.X, shake.Y)))
        {
            DrawSky(context, size);
            DrawHills(context, size);
            DrawPipes(context);
            DrawGround(context, size);
            DrawBird(context);
            DrawEffects(context);
        }
        DrawHUD(context, size);
        if (session.Flash > 0)
        {
            // The white overlay starts at half opacity and fades with Flash.
            PixelKit.Fill(context, new Rect(size), Colors.White.Opacity(session.Flash * 0.5));
        }
    }

    private void DrawSky(DrawingContext context, Size size)
    {
        // The sky overshoots the edges by 10 so the shake never shows a gap, and it blends from
        // deep to pale blue in 5 bands down to the ground.
        PixelKit.FillBands(context, new Rect(-10, -10, size.Width + 20, session.Ground + 10),
            new SceneRGB(0.42, 0.74, 0.96), new SceneRGB(0.86, 0.95, 1.0), 5);
        // The sun is a large warm disc with a smaller, paler one just up and left of its centre.
        PixelKit.Fill(context, PixelKit.PixelDisc(new Point(544, 64), 24, 24, 4), ColorExtensions.Rgb(1.0, 0.92, 0.6));
        PixelKit.Fill(context, PixelKit.PixelDisc(new Point(540, 60), 12, 12, 4), ColorExtensions.Rgb(1.0, 0.97, 0.8));
        foreach (var cloud in session.Clouds)
        {
            PixelDrawing.DrawPixels(context, FlappyPalette.Cloud, new Point(cloud.X, cloud.Y), cloud.Scale, FlappyPalette.ColorFor);
        }
    }

    private void DrawHills(DrawingContext context, Size size)
    {
        var far = ColorExtensions.Rgb(0.62, 0.82, 0.86);
        var near = ColorExtensions.Rgb(0.50, 0.78, 0.56);
        var cell = 8.0;
        // Far hills move at 0.15 of Scroll and repeat every 320 px; the modulo keeps the first
        // column just left of the screen edge.
        var offset = session.Scroll * 0.15 % 320;
        var rects = new List<Rect>();
        for (var x = -offset; x < size.Width + cell; x += cell)
        {
            var angle = (x + offset) / 320 * Math.PI * 2;
            // Heights snap to whole cells for a stepped outline, and each column stands on an
            // extra 30 px base.
            var height = PixelKit.Round((60 + Math.Sin(angle) * 24 + Math.Sin(angle * 2.7) * 10) / cell) * cell;
            // Each column is 0.5 wider than the step so neighbours overlap and no seams show.
            rects.Add(new Rect(x, session.Ground - height - 30, cell + 0.5, height + 30));
        }
        PixelKit.Fill(context, rects, far);

        // Near hills move faster, at 0.35 of Scroll, and repeat every 240 px.
        offset = session.Scroll * 0.35 % 240;
        var front = new List<Rect>();
        for (var x = -offset; x < size.Width + cell; x += cell)
        {
            var angle = (x + offset) / 240 * Math.PI * 2;
            var height = PixelKit.Round((30 + Math.Sin(angle) * 14 + Math.Cos(angle * 3) * 6) / cell) * cell;
            front.Add(new Rect(x, session.Ground - height, cell + 0.5, height));
        }
        PixelKit.Fill(context, front, near);
    }

    private void DrawPipes(DrawingContext context)
    {
        foreach (var pipe in session.Pipes)
        {
            var top = session.TopRect(pipe);
            var bottom = session.BottomRect(pipe);
            DrawShaft(context, top);
            DrawShaft(context, bottom);
            // Both caps are 22 tall: the top cap sits inside the end of the top shaft, and the
            // bottom cap starts at the opening's lower edge.
            DrawCap(context, pipe.X, top.Bottom - 22);
            DrawCap(context, pipe.X, bottom.Top);
        }
    }

    private static void DrawShaft(DrawingContext context, Rect rect)
    {
        var colors = FlappyPalette.PipeShaft;
        // The whole rect is filled with the outline colour first; the stripes then cover it 4 px
        // in from each side, leaving a dark border.
        var shaft = new Rect(rect.X + 4, rect.Y, rect.Width - 8, rect.Height);
        PixelKit.Fill(context, rect, FlappyPalette.Outline);
        var slice = shaft.Width / colors.Length;
        for (var index = 0; index < colors.Length; index++)
        {
            PixelKit.Fill(context, new Rect(shaft.Left + index * slice, shaft.Top, slice + 0.5, shaft.Height), colors[index]);
        }
    }

    private void DrawCap(DrawingContext context, double x, double y)
    {
        // Caps stick out 6 px past the shaft on each side.
        var outline = new Rect(x - 6, y, session.PipeWidth + 12, 22);
        PixelKit.Fill(context, outline, FlappyPalette.Outline);
        var face = outline.Deflate(3);
        var colors = FlappyPalette.PipeShaft;
        var slice = face.Width / colors.Length;
        for (var index = 0; index < colors.Length; index++)
        {
            PixelKit.Fill(context, new Rect(face.Left + index * slice, face.Top, slice + 0.5, face.Height), colors[index]);
        }
        // A faint 3 px highlight along the cap's top.
        PixelKit.Fill(context, new Rect(face.Left, face.Top, face.Width, 3), Colors.White.Opacity(0.25));
    }

    private void DrawGround(DrawingContext context, Size size)
    {
        var top = session.Ground;
        PixelKit.Fill(context, new Rect(-10, top, size.Width + 20, size.Height - top + 10), ColorExtensions.Rgb(0.87, 0.76, 0.50));
        PixelKit.Fill(context, new Rect(-10, top, size.Width + 20, 12), ColorExtensions.Rgb(0.42, 0.74, 0.30));
        PixelKit.Fill(context, new Rect(-10, top + 12, size.Width + 20, 3), ColorExtensions.Rgb(0.30, 0.55, 0.22));
        // Tufts repeat every 24 px and shift by Scroll modulo 24, so they keep pace with the
        // pipes.
        var tufts = session.Scroll % 24;
        var marks = new List<Rect>();
        for (var x = -tufts - 24; x < size.Width + 24; x += 24)
        {
            marks.Add(new Rect(x, top, 12, 6));
        }
        PixelKit.Fill(context, marks, ColorExtensions.Rgb(0.55, 0.84, 0.40));
        var pebbles = new List<Rect>();
        var index = 0;
        for (var x = -tufts - 24; x < size.Width + 24; x += 24)
        {
            // Pebble offsets cycle with the column index, 0, 6 or 12 across and 22 or 32 down.
            pebbles.Add(new Rect(x + (index % 3) * 6, top + 22 + (index % 2) * 10, 4, 4));
            index++;
        }
        PixelKit.Fill(context, pebbles, ColorExtensions.Rgb(0.74, 0.62, 0.40));
    }

    private void DrawBird(DrawingContext context)
    {
        var position = new Point(session.BirdX, session.BirdY);
        var above = Math.Max(0, session.Ground - session.BirdY);
        // The shadow is 34 wide on the ground and shrinks with height, reaching its smallest size
        // of 30 percent at 280 above the ground.
        var shadow = 34 * Math.Max(0.3, 1 - above / 400.0);
        PixelKit.Fill(context,
            PixelKit.PixelDisc(new Point(position.X, session.Ground + 5), shadow / 2, 3, 2),
            ColorExtensions.Rgb(0.30, 0.55, 0.22));
        // The buddy is drawn 4 px above BirdY, using the session's pose and tilt.
        BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(position.X, position.Y - 4),
            session.SpriteCell, centered: true, look: session.Look, rotation: session.Rotation);
    }

    private void DrawEffects(DrawingContext context)
    {
        foreach (var puff in session.Puffs)
        {
            // Puffs fade linearly from 0.9 opacity to nothing over their life.
            var fade = 1 - puff.Age / puff.Life;
            var rect = new Rect(puff.Position.X - puff.Size / 2, puff.Position.Y - puff.Size / 2, puff.Size, puff.Size);
            PixelKit.Fill(context, rect, Colors.White.Opacity(fade * 0.9));
        }
        foreach (var popup in session.Popups)
        {
            if (popup.Big) PixelKit.DrawBanner(context, popup.Text, popup.Age, popup.Position);
            else PixelKit.DrawPopup(context, popup.Text, popup.Age, popup.Position);
        }
    }

    private void DrawHUD(DrawingContext context, Size size)
    {
        // Before the first flap a hint floats above the bird; once flying, the score chip shows in
        // the top corner.
        if (session.Phase == GamePhase.Playing && !session.Started)
        {
            PixelKit.DrawChip(context, "Space or click to flap", new Point(session.BirdX, session.BirdY - 36), UnitPoint.Bottom);
        }
        if (session.Phase == GamePhase.Playing && session.Started)
        {
            PixelKit.DrawChip(context, session.ScoreText, new Point(size.Width - 12, 12), UnitPoint.TopTrailing);
        }
    }
}

