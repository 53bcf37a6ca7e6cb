/*
 * Paints the kart race from a KartSession's state as separate layers: Scenery (grass, track, start
 * line, pads, infield, trees, stands), Dust, Karts and the chrome pieces Hud, CountdownChip,
 * LapBannerText and FinishCard. Each method only reads positions, phase, timers and track geometry
 * from the session. Later draws cover earlier ones, so Scenery has to come before the karts and
 * chrome for those to show on top. Most shapes are rectangles on a pixel grid, and FillRects
 * batches them into one geometry per color. Each chrome method checks the phase and its own timers
 * and returns early when its element should not show.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Track scenery, karts and the HUD, all straight from a KartSession.</summary>
internal static class KartDrawing
{
    private static void Fill(DrawingContext context, Rect rect, Color color)
    {
        PixelPaint.FillRect(context, rect, color);
    }

    private static void FillRects(DrawingContext context, List<Rect> rects, Color color)
    {
        // Skips empty lists and fully transparent colors, so no empty geometry or invisible draw
        // is issued.
        if (rects.Count == 0 || color.A == 0)
        {
            return;
        }

        // Merges all rects into one group, so each color costs a single draw call; NonZero keeps
        // overlapping rects filled instead of cutting holes where they cross.
        GeometryGroup group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (Rect rect in rects)
        {
            group.Children.Add(new RectangleGeometry(rect));
        }
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    // MARK: Scenery

    public static void Scenery(DrawingContext context, KartSession session, Size size)
    {
        Grass(context, size);
        Track(context, session);
        Decor(context, session);
    }

    private static void Grass(DrawingContext context, Size size)
    {
        // Reaches 10 past each edge, so no border strip is left unpainted.
        Fill(context, new Rect(-10, -10, size.Width + 20, size.Height + 20), ColorExtensions.Rgb(0.5, 0.76, 0.4, 1));
        List<Rect> strips = new List<Rect>();
        // Lays darker stripes 20 wide every 40 (at x = 0, 40, 80 ...), which alternate with the
        // base green.
        for (double x = 0; x < size.Width; x += 40)
        {
            strips.Add(new Rect(x, 0, 20, size.Height));
        }
        FillRects(context, strips, ColorExtensions.Rgb(0.46, 0.72, 0.37, 1));
    }

    private static Pen Stroke(Color color, double width, double[]? dash = null, bool round = true)
    {
        return new Pen(
            PixelPaint.Brush(color),
            width,
            dash is null ? null : new DashStyle(dash.Select(value => value / width), 0),
            PenLineCap.Flat,
            round ? PenLineJoin.Round : PenLineJoin.Miter,
            10);
    }

    private static void Track(DrawingContext context, KartSession session)
    {
        Geometry path = session.TrackLine;
        double width = session.HalfWidth * 2;
        // The track is stacked strokes along one centerline, widest first: a white curb 5 wider on
        // each side, red dashes over it for a striped curb, grey asphalt at full width, a lighter
        // band 8 in from each edge, and a dashed white center line.
        context.DrawGeometry(null, Stroke(Colors.White, width + 10), path);
        context.DrawGeometry(null, Stroke(ColorExtensions.Rgb(0.9, 0.28, 0.28, 1), width + 10, new double[] { 10, 10 }), path);
        context.DrawGeometry(null, Stroke(ColorExtensions.Rgb(0.42, 0.42, 0.47, 1), width), path);
        context.DrawGeometry(null, Stroke(ColorExtensions.Rgb(0.47, 0.47, 0.52, 1), width - 16), path);
        context.DrawGeometry(null, Stroke(ColorExtensions.Opacity(Colors.White, 0.55), 2, new double[] { 12, 12 }, round: false), path);

        StartLine(context, session);
        Pads(context, session);
    }

    private static void Pads(DrawingContext context, KartSession session)
    {
        foreach (KartSession.Pad pad in session.Pads)
        {
            Rect rect = session.PadRect(pad);
            Fill(context, rect.Inflate(2), ColorExtensions.Rgb(0.12, 0.12, 0.15, 1));
            Fill(context, rect, ColorExtensions.Rgb(0.2, 0.62, 0.86, 1));
            // Points the chevron by the horizontal direction of the tangent angle at the pad; a
            // positive cosine means the track runs rightward there.
            bool goingRight = Math.Cos(session.Tangent(pad.S)) > 0;
            PixelDrawing.DrawPixels(context, goingRight ? KartArt.ChevronRight : KartArt.ChevronLeft, rect.Center, 2, true, KartArt.ChevronColor);
        }
    }

    private static void StartLine(DrawingContext context, KartSession session)
    {
        Point point = session.CenterPoint(session.StartS);
        // Checker flag stripes across the track...
        int rows = (int)((session.HalfWidth * 2) / 6);
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < 2; column++)
            {
                Rect square = new Rect(point.X - 6 + column * 6, point.Y - session.HalfWidth + row * 6, 6, 6);
                Fill(context, square, (row + column) % 2 == 0 ? Colors.White : ColorExtensions.Rgb(0.12, 0.12, 0.15, 1));
            }
        }
        // ...and a little flag above it.
        Point flag = new Point(point.X, point.Y - session.HalfWidth - 26);
        // A 3-wide pole 22 tall, then a 14 by 9 white cloth whose top-left and bottom-right
        // quarters are black.
        Fill(context, new Rect(flag.X - 1, flag.Y, 3, 22), ColorExtensions.Rgb(0.3, 0.3, 0.34, 1));
        Fill(context, new Rect(flag.X + 2, flag.Y, 14, 9), Colors.White);
        Fill(context, new Rect(flag.X + 2, flag.Y, 7, 4.5), Colors.Black);
        Fill(context, new Rect(flag.X + 9, flag.Y + 4.5, 7, 4.5), Colors.Black);
    }

    private static void Decor(DrawingContext context, KartSession session)
    {
        // The infield spans the straights plus 20 on each side and is 92 tall around the center
        // line; its middle is filled with 44 taken off the left and right, and discs of radius 46
        // round off the ends.
        Rect field = new Rect(session.LeftX - 20, session.CenterY - 46, session.Straight + 40, 92);
        Color infield = ColorExtensions.Rgb(0.42, 0.66, 0.34, 1);
        Fill(context, field.Deflate(new Thickness(44, 0)), infield);
        FillRects(context, PixelDisc(new Point(field.X + 46, field.Center.Y), 46, 46, 4), infield);
        FillRects(context, PixelDisc(new Point(field.Right - 46, field.Center.Y), 46, 46, 4), infield);

        // Tree spots are fixed coordinates, not taken from the session or the view size.
        Point[] trees =
        {
            new Point(320, 410), new Point(600, 22), new Point(616, 400),
            new Point(26, 404), new Point(150, 222), new Point(476, 222),
        };
        foreach (Point point in trees)
        {
            PixelDrawing.DrawPixels(context, KartArt.Tree, point, 3, true, KartArt.TreeColor);
        }

        // The stand is a 310 by 26 box with 40 seats in a zigzag, every other seat 6 lower; every
        // third seat (i = 0, 3, 6 ...) is then redrawn in the buddy body color.
        List<Rect> checker = new List<Rect>();
        for (int i = 0; i < 40; i++)
        {
            checker.Add(new Rect(170 + i * 7.5, 18 + i % 2 * 6, 5, 5));
        }
        Fill(context, new Rect(164, 12, 310, 26), ColorExtensions.Rgb(0.56, 0.5, 0.46, 1));
        FillRects(context, checker, ColorExtensions.Rgb(0.95, 0.82, 0.5, 1));
        List<Rect> pinks = new List<Rect>();
        for (int i = 0; i < 40; i += 3)
        {
            pinks.Add(new Rect(170 + i * 7.5, 18 + i % 2 * 6, 5, 5));
        }
        FillRects(context, pinks, BuddyPalette.Body);
    }

    // MARK: Karts

    public static void Dust(DrawingContext context, KartSession session)
    {
        foreach (KartSession.Dust puff in session.DustPuffs)
        {
            // Fades linearly over half a second; a puff aged 0.25 is drawn at half of its 0.7
            // peak, so 0.35.
            double wash = 1 - puff.Age / 0.5;
            Color color = puff.Grass ? ColorExtensions.Rgb(0.36, 0.56, 0.28, 1) : Colors.White;
            Fill(context, new Rect(puff.Position.X - 2, puff.Position.Y - 2, 4, 4), ColorExtensions.Opacity(color, wash * 0.7));
        }
    }

    public static void Karts(DrawingContext context, KartSession session)
    {
        // Draws karts by ascending Y so lower karts cover higher ones; sorting indices instead of
        // karts keeps index 0, which gets the session look and the marker, recognisable.
        IEnumerable<int> order = Enumerable.Range(0, session.Karts.Count).OrderBy(index => session.Karts[index].Position.Y).ToList();
        foreach (int index in order)
        {
            KartSession.Kart kart = session.Karts[index];
            using (context.PushTransform(Matrix.CreateTranslation(kart.Position.X, kart.Position.Y)))
            {
                // The shadow is drawn after translating but before rotating, so it stays a flat
                // ellipse under the kart whatever its heading.
                FillRects(context, PixelDisc(new Point(0, 2), 13, 8, 2), ColorExtensions.Opacity(Colors.Black, 0.2));
                using (context.PushTransform(Matrix.CreateRotation(kart.Heading)))
                {
                    PixelDrawing.DrawPixels(context, KartArt.Body, new Point(0, 0), 2.4, true, KartArt.Palette(kart.Paint));
                }
            }
            if (session.KartClock < kart.BoostUntil)
            {
                // In Avalonia's matrix order, rotation applies first and then translation, so the
                // three streaks sit at local x -34 to -18, on the negative x side along the kart's
                // heading.
                using (context.PushTransform(Matrix.CreateRotation(kart.Heading) * Matrix.CreateTranslation(kart.Position.X, kart.Position.Y)))
                {
                    foreach (double value in new double[] { -6, 0, 6 })
                    {
                        Fill(context, new Rect(-34, value - 1, 16, 2), ColorExtensions.Opacity(ColorExtensions.Rgb(0.55, 0.85, 1, 1), 0.8));
                    }
                }
            }

            Look look = index == 0 ? session.Look : kart.Look;
            // The driver is drawn outside the rotation, 9 above the kart center, so it stays
            // upright while the kart turns.
            BuddyDrawing.DrawBuddy(context, session.Pose(index), new Point(kart.Position.X, kart.Position.Y - 9), 1.35, true, look);
            if (index == 0 && session.Phase == GamePhase.Playing)
            {
                PixelDrawing.DrawPixels(context, KartArt.Marker, new Point(kart.Position.X, kart.Position.Y - 26), 2, true, null);
            }
        }
    }

    // MARK: Chrome

    public static void Hud(DrawingContext context, KartSession session)
    {
        // The panel shows only during play with exactly three karts.
        if (session.Karts.Count != 3 || session.Phase != GamePhase.Playing) { return; }
        Rect box = new Rect(12, 12, 140, 50);
        PixelDrawing.DrawPixelBox(context, box, 2, Arcade.Paper, null, true, null, null, true);
        PixelDrawing.DrawPixelText(context, $"Lap {session.CurrentLap}/{session.Laps}", new Point(22, 28), 2, Arcade.Ink, UnitPoint.Leading, null);
        // Invariant culture keeps a dot as the decimal separator, for example 12.3 s.
        PixelDrawing.DrawPixelText(context, session.RaceTime.ToString("F1", CultureInfo.InvariantCulture) + " s", new Point(22, 47), 2, Arcade.InkSoft, UnitPoint.Leading, null);
        PixelDrawing.DrawPixelText(context, session.Ordinal(session.Place), new Point(142, 47), 2, Arcade.Ink, UnitPoint.Trailing, null);
    }

    public static void CountdownChip(DrawingContext context, KartSession session, Size size)
    {
        // The negated comparison hides the chip once Countdown drops to -0.4 and also when
        // Countdown is NaN.
        if (session.Phase != GamePhase.Playing || !(session.Countdown > -0.4)) { return; }
        // Shifting by 0.5 moves each digit change half a second earlier: Countdown 2.7 gives 2.2,
        // shown as 3, and from 0.5 down to -0.4 a green GO shows.
        double value = session.Countdown - 0.5;
        string text = value > 0 ? $"{(int)Math.Ceiling(value)}" : "GO";
        Chip(context, text, new Point(size.Width / 2, session.CenterY), UnitPoint.Center, 5, value > 0 ? Arcade.Ink : Arcade.Good);
    }

    public static void LapBannerText(DrawingContext context, KartSession session, Size size)
    {
        if (session.Phase != GamePhase.Playing || session.Finished) { return; }
        // LapBanner is passed to Banner as the age that lifts the text.
        if (session.LapBanner < 1.4)
        {
            string text = session.CurrentLap == session.Laps ? "Final lap" : $"Lap {session.CurrentLap}";
            Banner(context, text, session.LapBanner, new Point(size.Width / 2, session.CenterY + 8));
        }
        if (session.Cutoff is double cutoff)
        {
            // Negative values clamp to zero and fractions round up, so 3.2 shows 4.
            Chip(context, $"Finish in {(int)Math.Ceiling(Math.Max(0, cutoff))}", new Point(size.Width / 2, session.CenterY + 40), UnitPoint.Center, color: Arcade.Bad);
        }
    }

    public static void FinishCard(DrawingContext context, KartSession session, Size size)
    {
        if (!session.Finished || session.Phase != GamePhase.Playing) { return; }
        string text = session.Dnf ? "Out of time" : session.Place == 1 ? "You win" : $"{session.Ordinal(session.Place)} place";
        // Sizes the card to the text at 4 pixels per font unit, rounded to an even width, plus a
        // 48 margin, with a floor of 240; a text width of 50 gives 200 + 48 = 248.
        double width = Math.Max(240, Math.Round(PixelFont.Width(text) * 4 / 2.0, MidpointRounding.AwayFromZero) * 2 + 48);
        Rect box = new Rect(size.Width / 2 - width / 2, size.Height / 2 - 34, width, 68);
        PixelDrawing.DrawPixelBox(context, box, 2, Arcade.Paper, null, true, null, null, true);
        PixelDrawing.DrawPixelText(context, text, new Point(box.Center.X, box.Center.Y - 1), 4, Arcade.Ink);
    }

    // MARK: Primitives

    private static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
    {
        List<Rect> rects = new List<Rect>();
        // Slices the ellipse into px-tall rows and takes each row's half width from the ellipse
        // equation at the row's middle, snapped to whole px. For rx 13, ry 8 and px 2 there are 8
        // rows; the top row has dy = -7/8, so half = round(13 × 0.484 / 2) × 2 = 6.
        int rows = Math.Max(1, (int)Math.Round(ry * 2 / px, MidpointRounding.AwayFromZero));
        double top = center.Y - rows * px / 2;
        for (int row = 0; row < rows; row++)
        {
            double y = top + row * px;
            double dy = (y + px / 2 - center.Y) / ry;
            double half = Math.Round(rx * Math.Sqrt(Math.Max(0, 1 - dy * dy)) / px, MidpointRounding.AwayFromZero) * px;
            // Rows that round to zero width are left out.
            if (half > 0)
            {
                rects.Add(new Rect(center.X - half, y, half * 2, px));
            }
        }
        return rects;
    }

    private static void Banner(DrawingContext context, string text, double age, Point point, double px = 4)
    {
        // The rise moves in 2-pixel steps, one per tenth of age; at age 0.35 it is 3 × 2 = 6.
        double rise = (int)(age * 10) * 2;
        Point anchor = new Point(point.X, point.Y - rise);
        (double X, double Y)[] offsets = { (-2, 0), (2, 0), (0, -2), (0, 2), (2, 4), (0, 4) };
        foreach ((double X, double Y) offset in offsets)
        {
            PixelDrawing.DrawPixelText(context, text, new Point(anchor.X + offset.X, anchor.Y + offset.Y), px, Arcade.Outline);
        }
        PixelDrawing.DrawPixelText(context, text, anchor, px, Arcade.OnAccent);
    }

    private static Rect Chip(DrawingContext context, string text, Point point, UnitPoint anchor, double px = 2, Color? color = null)
    {
        double width = PixelFont.Width(text) * px + 24;
        double height = 7 * px + 16;
        // Places the anchor fraction of the box on the point, with Center being half of each side,
        // then snaps the corner to even coordinates so the 2-pixel border stays on the grid.
        double left = Math.Round((point.X - width * anchor.X) / 2, MidpointRounding.AwayFromZero) * 2;
        double top = Math.Round((point.Y - height * anchor.Y) / 2, MidpointRounding.AwayFromZero) * 2;
        Rect rect = new Rect(left, top, width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper, null, true, null, null, true);
        PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px, color ?? Arcade.Ink, UnitPoint.Center, null);
        return rect;
    }
}
