/*
 * Renders one frame of a ClimbSession into a control sized to the session's arena. Render paints
 * back to front, so later layers cover earlier ones. The sky and its parallax layers are drawn in
 * screen space. The ground, height markers, platforms, rainbow trail, effects, pickup and pet are
 * drawn in world coordinates under a translation by minus Camera. The HUD is drawn last, outside
 * that translation. FillPath, FillBands and DrawChip are shared helpers: they batch rectangles
 * into one geometry, draw a stepped gradient and draw boxed labels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;

namespace FenneFen;

public sealed class ClimbBoard : PixelControl
{
    private readonly ClimbSession session;

    public ClimbBoard(ClimbSession session)
    {
        this.session = session;
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    public override void Render(DrawingContext context)
    {
        // The size comes from the arena rather than the control's bounds, so every layer uses the
        // same fixed playfield dimensions.
        Size size = new Size(session.Arena.Width, session.Arena.Height);
        DrawSky(context, size);
        // World y equal to Camera lands at the top of the screen. For example, with Camera -1200 a
        // platform at world y -1000 is drawn at screen y 200.
        using (context.PushTransform(Matrix.CreateTranslation(0, -session.Camera)))
        {
            DrawScenery(context, size);
            DrawMarkers(context, size);
            DrawPlatforms(context);
            DrawRainbow(context);
            DrawEffects(context);
            DrawPickup(context);
            DrawFenneFen(context);
        }

        // Drawn after the using block has popped the camera transform, so the HUD stays fixed on
        // screen.
        DrawHud(context, size);
    }

    private void DrawSky(DrawingContext context, Size size)
    {
        // The sky darkens toward space as FenneFen climbs higher.
        double night = Math.Min(1, Math.Max(0, session.HeightClimbed / 6000));
        // Each channel falls linearly with night. The top goes from (0.45, 0.75, 0.98) at 0 to
        // (0.06, 0.12, 0.26) at 1, and the bottom goes to (0.20, 0.32, 0.42).
        var top = (0.45 - 0.39 * night, 0.75 - 0.63 * night, 0.98 - 0.72 * night);
        var bottom = (0.88 - 0.68 * night, 0.95 - 0.63 * night, 1.0 - 0.58 * night);
        FillBands(context, new Rect(size), top, bottom, 6);

        // Stars appear only past 0.35, and their opacity (night - 0.35) * 1.4 reaches 0.91 at full
        // night.
        if (night > 0.35)
        {
            var stars = new List<Rect>();
            for (int i = 0; i < 70; i++)
            {
                // Star positions are fixed per index. x wraps at 640, while y scrolls at 5% of the
                // camera's speed and wraps at 440. C# % keeps the dividend's sign, so negative y
                // is shifted up by 440.
                double x = (i * 89 + 11) % 640.0;
                double y = ((i * 47 + 3) % 440 - session.Camera * 0.05) % 440;
                stars.Add(new Rect(x, y < 0 ? y + 440 : y, 2, 2));
            }

            FillPath(context, stars, ColorExtensions.Opacity(Colors.White, (night - 0.35) * 1.4));
        }

        foreach (var cloud in session.Clouds)
        {
            // Clouds scroll at 40% of camera speed and repeat every 3120. Results down to -100 are
            // kept so a cloud can sit partly off the top, and only lower values are moved down a
            // period.
            double y = (cloud.Y - session.Camera * 0.4) % 3120;
            if (y < -100)
            {
                y += 3120;
            }

            if (y < size.Height + 20)
            {
                PixelDrawing.DrawPixels(context, ClimbArt.Cloud, new Point(cloud.X, y), cloud.Scale, ClimbArt.ColorFor);
            }
        }

        // Hills scroll at 30% of camera speed, slower than clouds, giving a farther layer.
        using (context.PushTransform(Matrix.CreateTranslation(0, -session.Camera * 0.3)))
        {
            Color ridge = ColorExtensions.Rgb(0.6, 0.78, 0.85);
            var rects = new List<Rect>();
            for (double x = 0; x < size.Width; x += 8)
            {
                // Column heights wobble around 60 and are snapped to multiples of 8. For example,
                // at x = 0 the raw value is 60 + 0 + 10 = 70, giving 8.75, which rounds to 9 and
                // so 72. Each 8.5-wide column overlaps its neighbour, and it extends 200 below the
                // 440 baseline.
                double height = Math.Round(((60 + Math.Sin(x / 70) * 26 + Math.Cos(x / 33) * 10) / 8.0), MidpointRounding.AwayFromZero) * 8;
                rects.Add(new Rect(x, 440 - height, 8.5, height + 200));
            }

            FillPath(context, rects, ridge);
        }
    }

    private void DrawScenery(DrawingContext context, Size size)
    {
        // The ground top sits at world y 410 and overhangs each side by 10. The second fill paints
        // a 10-tall grass strip over its top.
        context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(0.55, 0.42, 0.30)),
                             new Rect(-10, 410, size.Width + 20, 300));
        context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(0.42, 0.74, 0.32)),
                             new Rect(-10, 410, size.Width + 20, 10));
    }

    private void DrawMarkers(DrawingContext context, Size size)
    {
        double camera = session.Camera;
        // Markers sit every 2000 world units above the ground line and are labelled n * 100 m.
        // first estimates the index near the screen top, three candidates are tried, and the y
        // test keeps only visible ones. For example, Camera -4000 and height 440 give first 1, and
        // only n = 2 at y -3590 passes. Math.Max keeps n from dropping below 1, so no marker is
        // drawn on the ground line.
        int first = (int)((410 - camera - size.Height) / 2000.0);
        for (int n = Math.Max(1, first); n <= Math.Max(1, first + 2); n++)
        {
            double y = 410 - n * 2000;
            if (y > camera - 20 && y < camera + size.Height + 20)
            {
                var dashes = new List<Rect>();
                for (double x = 0; x < size.Width; x += 20)
                {
                    dashes.Add(new Rect(x, y, 10, 2));
                }

                FillPath(context, dashes, ColorExtensions.Opacity(Colors.White, 0.5));
                PixelDrawing.DrawPixelText(context, GameSession.Formatted(n * 100) + " m",
                                          new Point(size.Width - 10, y - 10), 2, Arcade.OnAccent,
                                          UnitPoint.Trailing, Arcade.Outline);
            }
        }
    }

    private void DrawPlatforms(DrawingContext context)
    {
        // Draw only the platforms near the screen, skipping very wide ones.
        const double margin = 30;
        // The window spans world y from Camera to Camera plus arena height, with 30 extra on each
        // side.
        double min = session.Camera - margin;
        double max = session.Camera + session.Arena.Height + margin;
        foreach (var platform in session.Platforms)
        {
            if (platform.Y > min && platform.Y < max && platform.Width < 600)
            {
                DrawPlatform(context, platform);
            }
        }
    }

    private static void DrawPlatform(DrawingContext context, ClimbSession.Platform platform)
    {
        var colors = ClimbArt.Colors(platform.Kind);
        // A bounce squashes the platform briefly.
        double squash = platform.BounceAge < 0.15 ? Math.Sin(platform.BounceAge / 0.15 * Math.PI) * 4 : 0;
        var box = new Rect(platform.X, platform.Y + squash, platform.Width, 12);

        // A broken platform splits into two tilting halves.
        if (platform.Broken)
        {
            // The two halves rotate in opposite directions by Fall * 0.05 degrees, converted to
            // radians. Rotation comes before translation, so each half turns about its own centre.
            // The 2-unit insets leave a 4-unit gap at the split.
            double half = platform.Width / 2;
            Matrix left = Matrix.CreateRotation(-platform.Fall * 0.05 * Math.PI / 180) *
                          Matrix.CreateTranslation(box.Left + half / 2, box.Center.Y);
            using (context.PushTransform(left))
            {
                context.FillRectangle(PixelPaint.Brush(colors.Platform), new Rect(-half / 2, -6, half - 2, 12));
            }

            Matrix right = Matrix.CreateRotation(platform.Fall * 0.05 * Math.PI / 180) *
                           Matrix.CreateTranslation(box.Right - half / 2, box.Center.Y);
            using (context.PushTransform(right))
            {
                context.FillRectangle(PixelPaint.Brush(colors.Platform), new Rect(-half / 2 + 2, -6, half - 2, 12));
            }

            return;
        }

        // The layers are a shadow 3 below, the Depth colour as an outline, the Platform colour
        // inset by 2, and a 3-tall highlight strip.
        context.FillRectangle(PixelPaint.Brush(ColorExtensions.Opacity(Colors.Black, 0.15)), box.Translate(new Vector(0, 3)));
        context.FillRectangle(PixelPaint.Brush(colors.Depth), box);
        context.FillRectangle(PixelPaint.Brush(colors.Platform), box.Deflate(2));
        context.FillRectangle(PixelPaint.Brush(colors.Highlight), new Rect(box.Left + 2, box.Top + 2, box.Width - 4, 3));
        switch (platform.Kind)
        {
            case ClimbSession.Kind.Breaking:
                {
                    // Three 2-wide segments step right and down to form a zigzag crack from the
                    // top edge. Math.Max keeps the last height from going negative.
                    var cracks = new List<Rect>
                    {
                        new Rect(box.Center.X - 4, box.Top, 2, 4),
                        new Rect(box.Center.X - 2, box.Top + 4, 2, 4),
                        new Rect(box.Center.X, box.Top + 8, 2, Math.Max(0, box.Height - 8))
                    };
                    FillPath(context, cracks, colors.Depth);
                    context.FillRectangle(PixelPaint.Brush(colors.Depth), new Rect(box.Left + 8, box.Center.Y, 4, 2));
                    context.FillRectangle(PixelPaint.Brush(colors.Depth), new Rect(box.Right - 14, box.Center.Y - 1, 6, 2));
                    break;
                }

            case ClimbSession.Kind.Moving:
                context.FillRectangle(PixelPaint.Brush(ColorExtensions.Opacity(Colors.White, 0.7)), new Rect(box.Left + 6, box.Center.Y - 1, 4, 3));
                context.FillRectangle(PixelPaint.Brush(ColorExtensions.Opacity(Colors.White, 0.7)), new Rect(box.Right - 10, box.Center.Y - 1, 4, 3));
                break;

            case ClimbSession.Kind.Spring:
                {
                    // For the first 0.2 of BounceAge the spring is compressed to 4 tall, and
                    // otherwise it is 12. stretch / 2 rows of coil alternate their offset, giving
                    // 2 rows compressed and 6 extended. A 4-tall red cap sits on top.
                    double stretch = platform.BounceAge < 0.2 ? 4 : 12;
                    var coil = new Rect(box.Center.X - 9, box.Top - stretch, 18, stretch);
                    var coils = new List<Rect>();
                    for (int i = 0; i < (int)(stretch / 2); i++)
                    {
                        coils.Add(new Rect(i % 2 == 0 ? coil.Left + 2 : coil.Left + 6, coil.Bottom - (i + 1) * 2, 10, 2));
                    }

                    FillPath(context, coils, ColorExtensions.Rgb(0.75, 0.76, 0.8));
                    context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(0.9, 0.3, 0.3)), new Rect(coil.Left, coil.Top - 4, 18, 4));
                    break;
                }

            case ClimbSession.Kind.Normal:
                {
                    var studs = new List<Rect>();
                    // Studs sit every 11 units from 6 in, stop 4 short of the right edge, and poke
                    // 2 above the top.
                    for (double x = box.Left + 6; x < box.Right - 4; x += 11)
                    {
                        studs.Add(new Rect(x, box.Top - 2, 2, 2));
                    }

                    FillPath(context, studs, colors.Highlight);
                    break;
                }
        }
    }

    private void DrawEffects(DrawingContext context)
    {
        foreach (var puff in session.Puffs)
        {
            // t runs from 1 to 0 over the puff's Life and scales the opacity to at most 0.9.
            double t = 1.0 - puff.Age / puff.Life;
            var palette = session.Look.Skin.Palette;
            var marks = new[] { palette.Gill, palette.Inner, palette.Marking, palette.Accent };
            // Codes 3 and up index the skin palette from Gill, capped at Accent, so 6 or more all
            // use Accent. Code 2 is brown, and any other value is white.
            Color color = puff.Color >= 3 ? marks[Math.Min(3, puff.Color - 3)] :
                puff.Color == 2 ? ColorExtensions.Rgb(0.72, 0.54, 0.36) : Colors.White;
            context.FillRectangle(PixelPaint.Brush(ColorExtensions.Opacity(color, t * 0.9)), new Rect(puff.Position.X - 2, puff.Position.Y - 2, 5, 5));
        }

        foreach (var popup in session.Popups)
        {
            // The rise grows in steps of 2 for every tenth of age; for example, age 0.35 lifts the
            // text 6.
            double rise = (int)(popup.Age * 10) * 2.0;
            double w = PixelFont.Width(popup.Text) * 3 / 2.0 + 8;
            // w is half the text width at scale 3 plus 8. The centre is clamped into [w, arena
            // width - w] so the label stays inside the arena.
            double x = Math.Min(Math.Max(popup.Position.X, w), session.Arena.Width - w);
            PixelDrawing.DrawPixelText(context, popup.Text, new Point(x, popup.Position.Y - rise), 3,
                                      Arcade.OnAccent, UnitPoint.Center, Arcade.Outline);
        }
    }

    private void DrawRainbow(DrawingContext context)
    {
        if (session.RainbowAge >= 0.6)
        {
            return;
        }

        var palette = session.Look.Skin.Palette;
        var marks = new[] { palette.Gill, palette.Inner, palette.Marking, palette.Accent };
        // The trail shows only while RainbowAge is below 0.6, fading linearly to zero alpha.
        double alpha = 1.0 - session.RainbowAge / 0.6;
        // The trail spans from 6 above FeetY down to RainbowFrom, with both ends snapped to a
        // 4-unit grid. Nothing is drawn when there is no downward extent.
        double top = Math.Round((session.FeetY - 6) / 4, MidpointRounding.AwayFromZero) * 4;
        double bottom = Math.Max(top, Math.Round(session.RainbowFrom / 4, MidpointRounding.AwayFromZero) * 4);
        if (bottom <= top)
        {
            return;
        }

        for (int i = 0; i < marks.Length; i++)
        {
            // Four 8-wide columns, one per palette mark, cover from 16 left to 16 right of the
            // snapped X.
            var box = new Rect(Math.Round(session.X / 4, MidpointRounding.AwayFromZero) * 4 - 16 + i * 8, top, 8, bottom - top);
            context.FillRectangle(PixelPaint.Brush(marks[i].Opacity(alpha)), box);
        }
    }

    private void DrawPickup(DrawingContext context)
    {
        // The pickup is drawn only when RainbowPickup has a value.
        if (session.RainbowPickup is not Point sparkle)
        {
            return;
        }

        var palette = session.Look.Skin.Palette;
        // The pickup bobs up by 3, switching every third of a second of ClockTime.
        double lift = (int)(session.ClockTime * 3) % 2 == 0 ? 0 : 3;
        var rows = new[]
        {
            "..PPPP..",
            ".PGGGGP.",
            "PGLLLLGP",
            "PGL..LGP",
            "PGL..LGP"
        };

        // Maps the pattern letters to skin colours and returns null for any other character.
        Color? ColorFor(char key) => key switch
        {
            'P' => palette.Gill,
            'G' => palette.Inner,
            'L' => palette.Marking,
            _ => null
        };

        PixelDrawing.DrawPixels(context, rows, new Point(sparkle.X, sparkle.Y - lift), 4, true, ColorFor);
    }

    private void DrawFenneFen(DrawingContext context)
    {
        // The sprite size is taken at pixel scale 3, which DrawBuddy below also uses.
        Size size = BuddySprite.SizeFor(3);
        // The wrapping arena also draws the buddy beyond both edges.
        double[] xs = { session.X, session.X - session.Arena.Width - 48, session.X + session.Arena.Width + 48 };
        BuddyPose pose = session.Pose();
        foreach (double x in xs)
        {
            if (x > -40 && x < session.Arena.Width + 40)
            {
                // The sprite is centred on X, with its bottom edge on FeetY.
                var origin = new Point(x - size.Width / 2, session.FeetY - size.Height);
                BuddyDrawing.DrawBuddy(context, pose, origin, 3, session.Look);
            }
        }
    }

    private void DrawHud(DrawingContext context, Size size)
    {
        // The HUD appears only during the Playing phase.
        if (session.Phase != GamePhase.Playing)
        {
            return;
        }

        // The danger bar at the bottom flashes, on for one sixth of a second and off for the next.
        if (session.Danger && (int)(session.ClockTime * 6) % 2 == 0)
        {
            context.FillRectangle(PixelPaint.Brush(ColorExtensions.Opacity(Arcade.Bad, 0.7)), new Rect(0, size.Height - 8, size.Width, 8));
        }

        DrawChip(context, GameSession.Formatted(session.Score) + " m", new Point(12, 12), UnitPoint.TopLeading);
        if (session.HasRainbow)
        {
            // The rainbow chip uses full ink and shows "F Rainbow" only while RainbowJumps is
            // positive; otherwise it uses soft ink.
            bool ready = session.RainbowJumps > 0;
            DrawChip(context, ready ? "F Rainbow" : "Rainbow", new Point(size.Width - 12, 12),
                    UnitPoint.TopTrailing, 2, ready ? Arcade.Ink : Arcade.InkSoft);
        }
    }

    private static void FillPath(DrawingContext context, List<Rect> rects, Color color)
    {
        // Nothing is drawn for an empty list or a fully transparent colour.
        if (rects.Count == 0 || color.A == 0)
        {
            return;
        }

        // All rectangles go into one geometry drawn in a single call. NonZero filling keeps
        // overlapping rectangles solid, where EvenOdd would cut holes in the overlaps.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var rect in rects)
        {
            group.Children.Add(new RectangleGeometry(rect));
        }

        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    /// <summary>
    /// Interpolates linearly per channel, giving a at t = 0 and b at t = 1.
    /// </summary>
    private static Color Mix((double R, double G, double B) a, (double R, double G, double B) b, double t) =>
        ColorExtensions.Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    // Filled bands in pixel-quantized steps.
    private static void FillBands(DrawingContext context, Rect rect, (double R, double G, double B) top,
                                  (double R, double G, double B) bottom, int count)
    {
        // The band height is rounded to an even value, and the last band stretches to the bottom
        // to absorb the rounding. For example, a height of 440 in 6 bands gives bands of 74, with
        // the last one 70 from y 370.
        double band = Math.Round(rect.Height / count / 2, MidpointRounding.AwayFromZero) * 2;
        for (int i = 0; i < count; i++)
        {
            double t = count > 1 ? (double)i / (count - 1) : 0;
            double y = Math.Min(rect.Top + i * band, rect.Bottom);
            double height = i == count - 1 ? rect.Bottom - y : Math.Min(band, rect.Bottom - y);
            context.FillRectangle(PixelPaint.Brush(Mix(top, bottom, t)), new Rect(rect.Left, y, rect.Width, height));
        }
    }

    private static Rect DrawChip(DrawingContext context, string text, Point point,
                                UnitPoint anchor, double px = 2, Color? color = null)
    {
        // The chip is the text width at scale px plus 24 wide, and 7 * px + 16 tall. The anchor
        // fraction of its size is subtracted from point, and the corner is snapped to even
        // coordinates.
        double width = PixelFont.Width(text) * px + 24, height = 7 * px + 16;
        double x = Math.Round((point.X - width * anchor.X) / 2, MidpointRounding.AwayFromZero) * 2;
        double y = Math.Round((point.Y - height * anchor.Y) / 2, MidpointRounding.AwayFromZero) * 2;
        var rect = new Rect(x, y, width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper, null, true);
        PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px,
                                  color ?? Arcade.Ink, UnitPoint.Center);
        return rect;
    }
}
