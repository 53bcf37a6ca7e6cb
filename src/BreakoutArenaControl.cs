/*
 * Draws one frame of the brick-breaking arena purely from the state of a shared BreakoutSession,
 * which this control only reads. Render pushes a screen-shake translation, paints the playfield
 * layers back to front, then draws the HUD outside that translation so it stays steady. Animations
 * such as blinking, bobbing, fading and growing come from session clocks and ages, so each frame
 * is computed fresh and nothing is stored between frames. Colours follow the brick row and the
 * current pet skin.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

internal sealed class BreakoutArenaControl : PixelControl
{
    /// <summary>
    /// Game state owned and advanced elsewhere; every draw method here reads it each frame.
    /// </summary>
    private readonly BreakoutSession session;

    public BreakoutArenaControl(BreakoutSession session)
    {
        this.session = session;
        // The control takes the arena's size, so drawing coordinates are arena coordinates.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }


    public override void Render(DrawingContext context)
    {
        var size = session.Arena;

        double shakeX = 0;
        double shakeY = 0;
        // Shake offset is uniform in [-Flash*5, Flash*5) on each axis; for example Flash 0.4 gives
        // up to 2px either way, and Flash 0 gives no shake.
        if (session.Flash > 0)
        {
            var magnitude = session.Flash * 5;
            shakeX = -magnitude + Random.Shared.NextDouble() * magnitude * 2;
            shakeY = -magnitude + Random.Shared.NextDouble() * magnitude * 2;
        }

        // Draw order sets stacking: later layers such as balls, the fire beam and shards paint
        // over bricks and the paddle.
        using (context.PushTransform(Matrix.CreateTranslation(shakeX, shakeY)))
        {
            DrawBackground(context, size);
            DrawBricks(context);
            DrawPowers(context);
            DrawPaddle(context);
            DrawBalls(context);
            DrawFire(context);
            DrawEffects(context);
        }

        // Drawn after the shaken block is disposed, so the HUD never shakes.
        DrawHUD(context, size);
    }

    // MARK: Background

    private void DrawBackground(DrawingContext context, Size size)
    {
        // Gradient overfills 10px past each edge, so shake offsets up to 10px never reveal an
        // unpainted border.
        context.FillBands(new Rect(-10, -10, size.Width + 20, size.Height + 20),
            new SceneRGB(0.1, 0.13, 0.2), new SceneRGB(0.2, 0.26, 0.34), 6);

        var stars = new List<Rect>();
        var bigStars = new List<Rect>();
        // Star positions come from modular arithmetic on the index, so the 70 stars stay in fixed
        // places each frame; for example i=0 sits at (13, 7).
        for (var i = 0; i < 70; i++)
        {
            var x = (i * 97 + 13) % 640;
            var y = (i * 61 + 7) % 440;
            // Every ninth index, shifted by floor(Clock*2), draws as a bright 3x3 star centred on
            // the same point, so the twinkling set moves on twice a second.
            var twinkling = (i + (int)(session.Clock * 2)) % 9 == 0;
            if (twinkling) bigStars.Add(new Rect(x - 1, y - 1, 3, 3));
            else stars.Add(new Rect(x, y, 2, 2));
        }
        context.Fill(stars, Colors.White.Opacity(0.35));
        context.Fill(bigStars, Colors.White.Opacity(0.8));

        var rules = new List<Rect>();
        // Steps horizontally in 40px increments across the full width, inclusive, making faint 1px
        // lines from y=380 down 60px.
        for (double y = 0; y <= size.Width; y += 40)
            rules.Add(new Rect(y, 380, 1, 60));
        context.Fill(rules, Colors.White.Opacity(0.05));
        // Darkens the strip above the ceiling and puts a light 4px edge just under the ceiling
        // line.
        context.Fill(new Rect(0, 0, size.Width, session.Ceiling), Colors.Black.Opacity(0.18));
        context.Fill(new Rect(0, session.Ceiling - 4, size.Width, 4), Colors.White.Opacity(0.22));

        if (session.HurtAge < 0.4)
        {
            // Red glow at the bottom fades linearly over 0.4s of HurtAge; for example HurtAge 0.1
            // gives intensity 0.75.
            var intensity = 1 - session.HurtAge / 0.4;
            context.Fill(new Rect(0, size.Height - 30, size.Width, 14), BreakoutArt.SystemRed.Opacity(0.22 * intensity));
            context.Fill(new Rect(0, size.Height - 16, size.Width, 16), BreakoutArt.SystemRed.Opacity(0.45 * intensity));
        }
    }

    // MARK: Bricks

    private void DrawBricks(DrawingContext context)
    {
        foreach (var brick in session.Bricks)
        {
            var body = BreakoutArt.Row(brick.Row);
            var rect = brick.Rect;

            // Shadow offset 3px down, then body, a 4px top highlight, a 4px bottom shade and a
            // small glint.
            context.Fill(rect.Translate(new Vector(0, 3)), Colors.Black.Opacity(0.25));
            context.Fill(rect, body);
            context.Fill(new Rect(rect.X, rect.Y, rect.Width, 4), Colors.White.Opacity(0.35));
            context.Fill(new Rect(rect.X, rect.Bottom - 4, rect.Width, 4), Colors.Black.Opacity(0.18));
            context.Fill(new Rect(rect.X + 4, rect.Y + 6, 4, 4), Colors.White.Opacity(0.5));

            // When hunting the last brick during play, floor(Clock*4) alternates each 0.25s, so
            // bricks flash white half the time.
            if (session.HuntingLast && session.Phase == GamePhase.Playing && (int)(session.Clock * 4) % 2 == 0)
                context.Fill(rect, Colors.White.Opacity(0.35));

            if (brick.Tough)
            {
                var band = rect.Deflate(3);
                // Tough bricks get an inset outline that is brighter while Hits is above 1 and
                // dims once Hits reaches 1.
                context.DrawRectangle(null, new Pen(PixelPaint.Brush(Colors.White.Opacity(brick.Hits > 1 ? 0.8 : 0.3)), 2), band);
                if (brick.Hits == 1)
                {
                    var crack = new List<Rect>();
                    // Seven 2px dots zig-zag down from 8px left of centre to draw the crack on a
                    // tough brick with one hit left.
                    foreach (var (cx, cy) in ((int, int)[])[(-8, 3), (-6, 5), (-4, 7), (-2, 9), (0, 11), (-2, 13), (-4, 15)])
                        crack.Add(new Rect(rect.Center.X + cx, rect.Y + cy, 2, 2));
                    context.Fill(crack, Colors.Black.Opacity(0.4));
                }
            }
        }
    }

    // MARK: Powers

    private void DrawPowers(DrawingContext context)
    {
        foreach (var power in session.Powers)
        {
            // Power-ups sway sideways up to 2px; Age*8 is the sine's phase in radians.
            var bob = Math.Sin(power.Age * 8) * 2;
            // Any kind other than Wide uses the Multi sprite.
            var rows = power.Kind == PowerKind.Wide ? BreakoutArt.Wide : BreakoutArt.Multi;
            PixelDrawing.DrawPixels(context, rows, new Point(power.Position.X + bob, power.Position.Y), 3, true);
        }
    }

    // MARK: Paddle

    private void DrawPaddle(DrawingContext context)
    {
        var width = session.PaddleWidth;
        // PaddleX is the paddle's centre and PaddleY its top edge.
        var rect = new Rect(session.PaddleX - width / 2, session.PaddleY, width, session.PaddleHeight);
        // Gold body while the wide power is active, pale grey otherwise.
        var body = session.WideTime > 0 ? ColorExtensions.Rgb(1, 0.8, 0.3, 1) : ColorExtensions.Rgb(0.92, 0.92, 0.97, 1);

        context.Fill(rect.Translate(new Vector(0, 4)), Colors.Black.Opacity(0.3));
        // Full rect in ink, then the body deflated by 2, leaves a 2px ink outline.
        context.Fill(rect, BuddyPalette.Ink);
        context.Fill(rect.Deflate(2), body);
        context.Fill(new Rect(rect.X + 2, rect.Y + 2, rect.Width - 4, 3), Colors.White);
        // 10px end caps in the pet's skin colour on both ends.
        context.Fill(new Rect(rect.X + 2, rect.Y + 2, 10, rect.Height - 4), session.Look.Skin.Body);
        context.Fill(new Rect(rect.Right - 12, rect.Y + 2, 10, rect.Height - 4), session.Look.Skin.Body);

        // Brief white flash for the first 0.08s of PaddleAge.
        if (session.PaddleAge < 0.08)
            context.Fill(rect.Deflate(2), Colors.White.Opacity(0.6));
        // In the last 2.5s of the wide power the outline toggles every 1/8s.
        if (session.WideTime > 0 && session.WideTime < 2.5 && (int)(session.WideTime * 8) % 2 == 0)
            context.DrawRectangle(null, new Pen(PixelPaint.Brush(Colors.White.Opacity(0.7)), 1), rect.Inflate(2));
    }

    // MARK: Balls

    private void DrawBalls(DrawingContext context)
    {
        var skin = session.Look.Skin.Palette;
        var dizzy = session.GameLost;

        foreach (var ball in session.Balls)
        {
            for (var i = 0; i < ball.Trail.Count; i++)
            {
                var old = ball.Trail[i];
                // fraction runs from 1/(n+1) for index 0 up to n/(n+1), so trail squares grow and
                // brighten with the index; sizes snap to even values from 6 to 14, for example
                // n=3, i=2 gives 0.75 and a 12px square.
                var fraction = (double)(i + 1) / (ball.Trail.Count + 1);
                var size = PixelKit.Round((6 + fraction * 8) / 2) * 2;
                context.Fill(new Rect(old.X - size / 2, old.Y - size / 2, size, size),
                    skin.Body.Opacity(fraction * 0.35));
            }

            // The inner rotation applies before the outer translation, so the sprite drawn at the
            // origin spins about the ball's position; Spin is in degrees.
            using (context.PushTransform(Matrix.CreateTranslation(ball.Position.X, ball.Position.Y)))
            using (context.PushTransform(Matrix.CreateRotation(ball.Spin * Math.PI / 180)))
            {
                // Maps sprite keys B, E and c to skin colours; any other key passes null.
                PixelDrawing.DrawPixels(context, dizzy ? BreakoutArt.Dizzy : BreakoutArt.Ball, new Point(0, 0), 2.2, true,
                    key => key switch
                    {
                        'B' => skin.Body,
                        'E' => skin.Eye,
                        'c' => skin.Cheek,
                        _ => null,
                    });
            }

        }
    }

    // MARK: Fire

    private void DrawFire(DrawingContext context)
    {
        // The beam lives for 0.45s of FireAge and draws nothing after that.
        if (session.FireAge >= 0.45) return;
        var skin = session.Look.Skin.Palette;
        var colors = new[] { skin.Body, skin.Gill, skin.Belly };
        // life fades opacity from 1 to 0 over that span, while extend grows the beam from the
        // paddle to the ceiling over the first 0.12s.
        var life = 1 - session.FireAge / 0.45;
        var extend = Math.Min(1, session.FireAge / 0.12);
        var bottom = session.PaddleY - 4;
        var top = bottom - (bottom - session.Ceiling) * extend;

        var y = bottom;
        var band = 0;
        // Builds the beam upward in 8px bands from 4px above the paddle to the current top.
        while (y > top)
        {
            var phase = (int)(session.FireAge * 30);
            for (var lane = 0; lane < 3; lane++)
            {
                // Lanes taper near the paddle: the scale starts at 0.4 and reaches 1 once a band
                // is 36px above the bottom.
                var width = Math.Min(1, (bottom - y) / 60 + 0.4);
                // Half-length is the lane base (22, 15 or 8) times the scale, snapped to 4px, plus
                // a 0, 4 or 8px flicker that changes with the band, the lane and FireAge*30; for
                // example lane 0 in the bottom band gets 8px plus flicker.
                var lengthPx = PixelKit.Round((22 - lane * 7) * width / 4) * 4 + ((band * 7 + phase + lane * 3) % 3 * 4);
                // The rect is twice the half-length wide, centred on FireX with its left edge
                // snapped to 4px; lanes paint body, gill, then belly, narrowest on top.
                var rect = new Rect(PixelKit.Round((session.FireX - lengthPx) / 4) * 4, y - 8, lengthPx * 2, 8);
                context.Fill(rect, colors[lane].Opacity(life));
            }
            y -= 8;
            band++;
        }
    }

    // MARK: Overlay

    private void DrawEffects(DrawingContext context)
    {
        foreach (var shard in session.Shards)
        {
            // Shards fade out over 0.8s of age.
            var fraction = 1 - shard.Age / 0.8;
            context.Fill(new Rect(shard.Position.X, shard.Position.Y, shard.Size, shard.Size),
                BreakoutArt.Row(shard.Row).Opacity(fraction));
        }
        foreach (var popup in session.Popups)
            context.DrawPopup(popup.Text, popup.Age, popup.Position, popup.Big ? 3 : 2);
    }

    private void DrawWideTimer(DrawingContext context)
    {
        var seconds = session.WideTime;
        // Under 3 seconds the timer turns to the warning colour and the stopwatch blinks each
        // quarter second; above that it stays shown.
        var flashing = seconds < 3;
        var visible = flashing && (int)(seconds * 4) % 2 == 0;

        var panel = new Rect(12, 46, 96, 32);
        PixelDrawing.DrawPixelBox(context, panel, 2, Arcade.Paper);
        var ink = flashing ? Arcade.Bad : Arcade.Ink;

        if (!visible)
        {
            PixelDrawing.DrawPixels(context, BreakoutArt.Stopwatch, new Point(panel.X + 8, panel.Y + 6), 2,
                key => key switch
                {
                    'W' => Arcade.PaperDeep,
                    'K' => ink,
                    _ => null,
                });
        }

        PixelDrawing.DrawPixels(context, BreakoutArt.Wide, new Point(panel.X + 28, panel.Y + 6), 2, null);
        // Whole seconds round up, so 2.1s shows as "3s".
        PixelDrawing.DrawPixelText(context, $"{(int)Math.Ceiling(seconds)}s", new Point(panel.X + 52, panel.Y + 13), 2,
            ink, anchor: UnitPoint.Leading);

        var track = new Rect(panel.X + 8, panel.Y + 23, 80, 4);
        context.Fill(track, Arcade.Rule);
        // The bar is full at 15s or more and snaps to even pixels; for example 7.5s gives 40px of
        // the 80px track.
        var progress = Math.Round(track.Width * Math.Min(1, seconds / 15) / 2, MidpointRounding.AwayFromZero) * 2;
        context.Fill(new Rect(track.X, track.Y, progress, track.Height),
            flashing ? Arcade.Bad : Arcade.Accent);
    }

    private void DrawHUD(DrawingContext context, Size size)
    {
        // The HUD shows only while the game is playing.
        if (session.Phase != GamePhase.Playing) return;

        PixelDrawing.DrawPixelBox(context, new Rect(12, 12, 80, 30), 2, Arcade.Paper);

        // Three heart slots; the ones past Lives draw in the rule colour.
        for (var i = 0; i < 3; i++)
        {
            var full = i < session.Lives;
            PixelDrawing.DrawPixels(context, PixelIcon.Heart.Rows, new Point(24 + i * 20, 20), 2, key =>
                full ? key.ColorFor() : Arcade.Rule);
        }

        context.DrawChip($"Level {session.Level}", new Point(size.Width / 2, 12), UnitPoint.Top);

        if (session.WideTime > 0) DrawWideTimer(context);

        if (session.HasFire)
        {
            var charged = session.FireReady;
            // DrawChip returns the chip's rect, so the charge bar below sits inside its bottom
            // edge.
            var chip = context.DrawChip(charged ? "F Fire" : "Fire", new Point(size.Width - 12, 12),
                UnitPoint.TopTrailing, color: charged ? Arcade.Ink : Arcade.InkSoft);
            if (!charged)
            {
                // The charge bar's width is FireCharge's share of FireFull across the chip's inner
                // width.
                var fraction = (double)session.FireCharge / session.FireFull;
                context.Fill(new Rect(chip.X + 6, chip.Bottom - 6, (chip.Width - 12) * fraction, 2),
                    session.Look.Skin.Palette.Body);
            }
        }

        if (session.Stuck && !session.GameLost)
            context.DrawChip("Click or press Space to launch", new Point(size.Width / 2, 350), UnitPoint.Center);

        if (session.CurrentBanner is { } banner)
            context.DrawBanner(banner.Text, banner.Age, new Point(size.Width / 2, 270), 4);
    }
}
