/*
 * Paints the fishing scene each frame from the state of a FishingSession, back to front: sky,
 * water, dock, rod and line, the pal, effects, then the meters, text and catch card on top. Render
 * is the only entry point, and each Draw method reads the session's stage to decide whether it
 * draws and how. Static helpers turn shapes into lists of grid-aligned rectangles. Positions are
 * mostly snapped to even pixels with Rounded(v / 2) * 2, so sprites, chips and meters line up on a
 * two-pixel grid.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace FenneFen
{
    /// <summary>
    /// Sizes itself to the session's arena and repaints the whole board from that session on every
    /// Render call.
    /// </summary>
    public sealed class FishingBoard : PixelControl
    {
        /// <summary>
        /// Antialiasing is pushed only around the rod and line strokes; everything else is drawn as
        /// axis-aligned rectangles.
        /// </summary>
        private static readonly RenderOptions Smooth = new() { EdgeMode = EdgeMode.Antialias };

        /// <summary>
        /// Shared with whatever drives the game. The board reads positions, stage, timers and text
        /// from it each frame.
        /// </summary>
        private readonly FishingSession session;

        /// <summary>
        /// Width and Height are copied once, so a later change to the arena size does not resize
        /// the control.
        /// </summary>
        public FishingBoard(FishingSession session)
        {
            this.session = session;
            Width = session.Arena.Width;
            Height = session.Arena.Height;
        }

        /// <summary>
        /// Paint order is the layering order. Meters, messages and the catch card come last so they
        /// cover the scene. The size comes from the arena rather than the control bounds.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            // Each stage-specific method returns early outside its own stage, so calling them all
            // unconditionally is fine.
            Size size = new(session.Arena.Width, session.Arena.Height);
            DrawSky(context, size);
            DrawWater(context, size);
            DrawDock(context);
            DrawLine(context);
            DrawFenneFen(context);
            DrawEffects(context);
            DrawPowerMeter(context);
            DrawReelMeter(context, size);
            DrawMessages(context, size);
            DrawCatchCard(context, size);
        }

        /// <summary>
        /// Midpoint rounding goes away from zero, so 2.5 becomes 3 rather than the banker's 2.
        /// Rounded(v / 2) * 2 therefore maps 61 to 62 and 59 to 60.
        /// </summary>
        static double Rounded(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

        // Alpha fills put a subpixel wash over whatever already sits there,
        // and neighbouring washes stack into a visible lattice. Where one or
        // more rects cover a pixel, this draws its colour exactly once.
        static void Fill(DrawingContext context, List<Rect> rects, Color color)
        {
            // Nothing to draw for an empty list or a fully transparent colour.
            if (rects.Count == 0 || color.A == 0) { return; }
            // Opaque fills cannot stack visibly, so they skip building the geometry union.
            if (color.A == 255)
            {
                PixelPaint.FillRects(context, rects, color);
                return;
            }
            // With NonZero, overlapping rectangles merge into one covered area and are filled a
            // single time.
            var union = new GeometryGroup { FillRule = FillRule.NonZero };
            foreach (Rect rect in rects) { union.Children.Add(new RectangleGeometry(rect)); }
            context.DrawGeometry(PixelPaint.Brush(color), null, union);
        }

        /// <summary>
        /// Per-channel linear blend between two RGB triples with alpha fixed at 1. A t of 0 gives
        /// a, 1 gives b and 0.5 gives the midpoint of each channel.
        /// </summary>
        static Color SceneMix((double, double, double) a, (double, double, double) b, double t)
            => Color.Rgb(a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t,
                a.Item3 + (b.Item3 - a.Item3) * t, 1.0);

        // Vertical gradients quantised into bands, because the renderer does not
        // pixel-snap fills and a smooth gradient shows hairlines at every edge.
        static void FillBands(DrawingContext context, Rect rect, (double, double, double) top,
            (double, double, double) bottom, int count)
        {
            // Band height is snapped to an even number, and the last band takes up whatever is
            // left. For a 175-high rect with 5 bands, 175/5/2 = 17.5 rounds to 18, giving bands 36
            // high; the last starts 144 down and is 31 high.
            double height = Rounded(rect.Height / count / 2.0) * 2.0;
            for (int index = 0; index < count; index++)
            {
                // t runs from 0 for the first band to 1 for the last. A single band takes the top
                // colour.
                double t = count > 1 ? (double)index / (count - 1) : 0;
                double y = Math.Min(rect.Y + index * height, rect.Bottom);
                double rectHeight = index == count - 1 ? rect.Bottom - y : Math.Min(height, rect.Bottom - y);
                context.FillRectangle(PixelPaint.Brush(SceneMix(top, bottom, t)),
                    new Rect(rect.X, y, rect.Width, rectHeight));
            }
        }

        // A filled ellipse approximation on a pixel grid.
        static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
        {
            var rects = new List<Rect>();
            // One row per px of diameter, at least one. With the sun's rx = ry = 25 and px = 5
            // this gives 10 rows starting 25 above the centre.
            int rows = Math.Max(1, (int)Rounded(ry * 2 / px));
            double top = center.Y - rows * px / 2.0;
            for (int row = 0; row < rows; row++)
            {
                double y = top + row * px;
                // The half-width is taken at the row's vertical middle and snapped to whole px. In
                // the sun's first row the middle is 22.5 above centre, t = -0.9 and 25 × 0.436 ≈
                // 10.9, which becomes 2 cells, a half-width of 10.
                double t = (y + px / 2 - center.Y) / ry;
                double half = Rounded(rx * Math.Sqrt(Math.Max(0, 1 - t * t)) / px) * px;
                // Rows that round to zero width are dropped, so tiny radii can leave the list
                // empty.
                if (half > 0) { rects.Add(new Rect(center.X - half, y, half * 2, px)); }
            }
            return rects;
        }

        /// <summary>
        /// Pixel outline of an ellipse: the same outer rows as PixelDisc minus an inner ellipse one
        /// px smaller on each radius.
        /// </summary>
        static List<Rect> PixelRing(Point center, double rx, double ry, double px)
        {
            var rects = new List<Rect>();
            int rows = Math.Max(1, (int)Rounded(ry * 2 / px));
            double top = center.Y - rows * px / 2.0;
            double innerRx = rx - px;
            double innerRy = ry - px;
            for (int row = 0; row < rows; row++)
            {
                double y = top + row * px;
                double dy = y + px / 2 - center.Y;
                double t = dy / ry;
                double outer = Rounded(rx * Math.Sqrt(Math.Max(0, 1 - t * t)) / px) * px;
                if (outer <= 0) { continue; }
                // If the inner ellipse has no height, u = 2 marks every row as outside it, so the
                // ring comes out solid.
                double u = innerRy > 0 ? dy / innerRy : 2;
                if (Math.Abs(u) < 1)
                {
                    // The inner half-width is capped at outer - px, so each side piece stays at
                    // least one px wide. For rx 10, ry 3, px 2 the middle row has outer 10 and
                    // inner 8, giving two 2-wide pieces, while the top and bottom rows (outer 8)
                    // fall outside the inner ellipse and become full 16-wide spans.
                    double innerHalf = Math.Min(outer - px, Rounded(innerRx * Math.Sqrt(Math.Max(0, 1 - u * u)) / px) * px);
                    rects.Add(new Rect(center.X - outer, y, outer - innerHalf, px));
                    rects.Add(new Rect(center.X + innerHalf, y, outer - innerHalf, px));
                }
                else
                {
                    // Rows above or below the inner ellipse form the ring's solid caps.
                    rects.Add(new Rect(center.X - outer, y, outer * 2, px));
                }
            }
            return rects;
        }

        // A floating banner with a dark, blocky outline.
        static void DrawBanner(DrawingContext context, string text, double age, Point point, double px = 4)
        {
            // The banner rises in 2-pixel steps, one step per tenth of a second. An age of 0.35
            // gives int(3.5) × 2 = 6 pixels up.
            double rise = (int)(age * 10) * 2;
            Point anchor = new(point.X, point.Y - rise);
            // The text is stamped at each offset in the outline colour before the real text goes
            // on top. The two extra offsets 4 pixels down thicken the lower edge.
            foreach ((double dx, double dy) in new[] { (-2.0, 0.0), (2.0, 0.0), (0.0, -2.0), (0.0, 2.0), (2.0, 4.0), (0.0, 4.0) })
            {
                PixelDrawing.DrawPixelText(context, text, new Point(anchor.X + dx, anchor.Y + dy), px, Arcade.Outline);
            }
            PixelDrawing.DrawPixelText(context, text, anchor, px, Arcade.OnAccent);
        }

        // A blocky paper chip carrying a short label.
        static Rect DrawChip(DrawingContext context, string text, Point point, UnitPoint anchor,
            double px = 2, Color? color = null)
        {
            // The box pads the text by 12 on each side horizontally and by 8 above and below the 7
            // × px text height.
            double width = PixelFont.Width(text) * px + 24;
            double height = 7 * px + 16;
            // anchor picks which point of the chip sits at point, as a fraction of width and
            // height (Center puts the middle there, TopTrailing the top-right corner). The corner
            // is then snapped to even pixels.
            double left = Rounded((point.X - width * anchor.X) / 2) * 2;
            double top = Rounded((point.Y - height * anchor.Y) / 2) * 2;
            var rect = new Rect(left, top, width, height);
            PixelDrawing.DrawPixelBox(context, rect, 2, Arcade.Paper, null, true);
            // The text is centred one pixel above the box centre.
            PixelDrawing.DrawPixelText(context, text, new Point(rect.Center.X, rect.Center.Y - 1), px,
                color ?? Arcade.Ink, UnitPoint.Center);
            // Callers here ignore the returned rect.
            return rect;
        }

        private void DrawSky(DrawingContext context, Size size)
        {
            // Dusk goes from 0 at the start of the session to 1 at SessionLength and then holds
            // there. At 0 the top colour is (0.45, 0.72, 0.96); at 1 it is (0.80, 0.62, 0.66).
            double dusk = Math.Min(1.0, session.Elapsed / session.SessionLength);
            (double, double, double) top = (0.45 + 0.35 * dusk, 0.72 - 0.10 * dusk, 0.96 - 0.30 * dusk);
            (double, double, double) horizon = (0.92, 0.92 - 0.10 * dusk, 0.90 - 0.25 * dusk);
            // The sky fills everything above WaterTop. Sun, clouds, hills and trees are painted
            // over it in that order.
            FillBands(context, new Rect(0, 0, size.Width, session.WaterTop), top, horizon, 5);

            // pixel sun
            double sunY = 60 + dusk * 90;
            // The sun sinks 90 pixels over the session, its centre going from y 85 to 175, and its
            // green and blue fade.
            Fill(context, PixelDisc(new Point(495, sunY + 25), 25, 25, 5), Color.Rgb(1.0, 0.9 - 0.15 * dusk, 0.55 - 0.2 * dusk, 1.0));

            foreach (FishingSession.Cloud cloud in session.Clouds)
            {
                PixelDrawing.DrawPixels(context, Shapes.Cloud, new Point(cloud.X, cloud.Y), cloud.Scale, Shapes.ColorFor);
            }

            // distant hills (pixel steps)
            var hills = new List<Rect>();
            // Hills are 6-pixel columns drawn 6.5 wide, so neighbours overlap and leave no seams.
            // Fill draws the overlap only once.
            for (double x = 0; x < size.Width; x += 6)
            {
                // Two waves give heights between 9 and 43, snapped to multiples of 6.
                double height = Rounded((26 + Math.Sin(x / 60) * 12 + Math.Cos(x / 23) * 5) / 6) * 6;
                hills.Add(new Rect(x, session.WaterTop - height, 6.5, height));
            }
            Fill(context, hills, Color.Rgb(0.42, 0.62, 0.48));

            // trees on the far rise
            var trees = new List<Rect>();
            // 22 trees spaced about 31 apart, each offset by a 0–12 jitter from index × 17 mod 13.
            // Heights are 16–29 from index × 23 mod 14, so the pattern is the same every frame.
            for (int index = 0; index < 22; index++)
            {
                double x = index * 31 + (index * 17 % 13);
                double height = 16 + (index * 23 % 14);
                trees.Add(new Rect(x, session.WaterTop - height - 10, 12, height));
                // A 6×6 crown block sits right on top of each trunk and is inset 3 from its left
                // edge.
                trees.Add(new Rect(x + 3, session.WaterTop - height - 16, 6, 6));
            }
            Fill(context, trees, Color.Rgb(0.30, 0.50, 0.36));
        }

        private void DrawWater(DrawingContext context, Size size)
        {
            double surface = session.WaterTop;
            // The water gradient spans from WaterTop to the bottom of the arena in 5 bands.
            FillBands(context, new Rect(0, surface, size.Width, size.Height - surface),
                (0.36, 0.66, 0.82), (0.14, 0.32, 0.52), 5);

            // ripple strokes drifting across the surface
            var strokes = new List<Rect>();
            for (int index = 0; index < 26; index++)
            {
                // 26 strokes share 9 lanes 24 pixels apart. Deeper lanes move faster (10 + 3 per
                // lane, pixels per second of Clock) and have longer strokes.
                double lane = index % 9;
                double y = surface + 10 + lane * 24;
                double speed = 10 + lane * 3;
                // The position wraps over 700 pixels and is shifted 30 left, so strokes leave one
                // edge and come back in at the other. The start offset index × 131 mod 700 spreads
                // them out.
                double x = (index * 131 % 700 + session.Clock * speed) % 700 - 30;
                // Even-indexed strokes are mirrored so they drift the other way.
                if (index % 2 == 0) { x = 640 - x; }
                strokes.Add(new Rect(x, y, 18 + lane * 2, 2));
            }
            Fill(context, strokes, Colors.White.Opacity(0.25));

            // gentle swimmers, disc silhouettes with tail nubs
            foreach (FishingSession.Swimmer swimmer in session.Swimmers)
            {
                // Each swimmer's shadow is a 10:4 disc scaled by Size, on a 2-pixel grid.
                var body = new Rect(swimmer.X, swimmer.Y, 10 * swimmer.Size, 4 * swimmer.Size);
                Fill(context, PixelDisc(body.Center, body.Width / 2, body.Height / 2, 2), Colors.Black.Opacity(0.12));
                // The tail nub goes behind the direction of travel: to the left when Speed is
                // positive, otherwise at the right edge.
                double tail = swimmer.Speed > 0 ? body.X - 3 * swimmer.Size : body.Right;
                Fill(context, new List<Rect> { new(tail, body.Y, 3 * swimmer.Size, body.Height) }, Colors.Black.Opacity(0.08));
            }

            // lily pads
            var pads = new Point[] { new(420, 238), new(560, 300), new(300, 380), new(600, 222) };
            for (int index = 0; index < pads.Length; index++)
            {
                Point pad = pads[index];
                // Each pad bobs 1.5 pixels, phase-shifted by its index so they don't move
                // together.
                double bob = Math.Sin(session.Clock * 1.2 + index) * 1.5;
                PixelDrawing.DrawPixels(context, Shapes.Lily, new Point(pad.X, pad.Y + bob), 3, Shapes.ColorFor);
            }

            // Same phase as the pad at index 0, next to it at (420, 238), so this small sprite
            // bobs in step with that pad.
            double luckyBob = Math.Sin(session.Clock * 1.2) * 1.5;
            PixelDrawing.DrawPixels(context, new[] { ".P.", "PYP", ".P." },
                new Point(432, 232 + luckyBob), 3, null);
        }

        private void DrawDock(DrawingContext context)
        {
            // The deck, posts and tackle box are all placed relative to DockTop, at fixed x
            // positions from the left edge.
            double top = session.DockTop;
            // posts, and bright reflections on the water
            foreach (double x in new double[] { 20, 96, 172 })
            {
                // Posts start 10 below the deck top and are drawn before the deck, which covers
                // their upper ends.
                context.FillRectangle(PixelPaint.Brush(Shapes.PlankDark), new Rect(x, top + 10, 12, 80));
                context.FillRectangle(PixelPaint.Brush(Colors.White.Opacity(0.3)), new Rect(x - 4, session.WaterTop + 16, 20, 3));
            }

            // deck: flat plank band with a dark edge and groove lines
            context.FillRectangle(PixelPaint.Brush(Shapes.Plank), new Rect(0, top, 196, 14));
            // A 3-pixel light strip on top and a 3-pixel dark strip on the bottom of the 14-high
            // plank band.
            context.FillRectangle(PixelPaint.Brush(Shapes.PlankLight), new Rect(0, top, 196, 3));
            context.FillRectangle(PixelPaint.Brush(Shapes.PlankDark), new Rect(0, top + 11, 196, 3));
            var grooves = new List<Rect>();
            // Grooves every 24 pixels from x 22 give eight marks, the last at 190.
            for (double x = 22; x < 196; x += 24) { grooves.Add(new Rect(x, top + 3, 2, 8)); }
            Fill(context, grooves, Shapes.PlankDark);

            // tackle box with a pixel catch count
            Rect box = new(30, top - 22, 26, 22);
            // The 22-high box stands directly on the deck. Its lid is 2 pixels wider on each side.
            context.FillRectangle(PixelPaint.Brush(Color.Rgb(0.5, 0.55, 0.62)), box);
            context.FillRectangle(PixelPaint.Brush(Color.Rgb(0.62, 0.68, 0.75)), new Rect(box.X - 2, box.Y, box.Width + 4, 4));
            // Catches is printed at 1.5 px per cell, centred a little below the middle of the box.
            PixelDrawing.DrawPixelText(context, $"{session.Catches}", new Point(box.Center.X, box.Center.Y + 2), 1.5, Colors.White);
        }

        /// <summary>
        /// A single open quadratic curve, meant for stroking only. The figure is neither filled nor
        /// closed.
        /// </summary>
        static StreamGeometry Quad(Point from, Point control, Point to)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(from, false);
                ctx.QuadraticBezierTo(control, to, true);
                ctx.EndFigure(false);
            }
            return geometry;
        }

        /// <summary>
        /// The rod bends more as tension rises: 16 while reeling, 10 on a bite, 3 otherwise.
        /// </summary>
        private void DrawLine(DrawingContext context)
        {
            Point rodBase = session.RodBase;
            Point rodTip = session.RodTip;

            // wooden rod: a smooth stroked curve
            double bend = session.CurrentStage == FishingSession.Stage.Reeling ? 16 :
                session.CurrentStage == FishingSession.Stage.Bite ? 10 : 3;
            // The control point moves right by 0.6 × bend and up by 0.2 × bend from the midpoint,
            // so a larger bend bows the rod further.
            Point control = new((rodBase.X + rodTip.X) / 2 + bend * 0.6, (rodBase.Y + rodTip.Y) / 2 - bend * 0.2);
            // The line attaches at the rod tip lowered by the bend, so the drawn tip dips as the
            // rod flexes.
            Point lineRest = new(rodTip.X, rodTip.Y + bend);
            StreamGeometry curve = Quad(rodBase, control, lineRest);
            using (context.PushRenderOptions(Smooth))
            {
                // A 4-wide dark stroke with a 1.5-wide light stroke over it gives the rod an
                // outline and a highlight.
                context.DrawGeometry(null, new Pen(PixelPaint.Brush(Color.Rgb(0.45, 0.3, 0.2)), 4), curve);
                context.DrawGeometry(null, new Pen(PixelPaint.Brush(Color.Rgb(0.7, 0.5, 0.32)), 1.5), curve);
            }
            Fill(context, PixelDisc(rodBase, 5, 5, 2), Color.Rgb(0.3, 0.3, 0.35));

            // With the line in, a short 26-pixel line hangs straight down with the bobber below
            // it, and nothing goes out to the water.
            if (!session.LineOut)
            {
                using (context.PushRenderOptions(Smooth))
                {
                    context.DrawLine(new Pen(PixelPaint.Brush(Colors.White.Opacity(0.8)), 1),
                        lineRest, new Point(lineRest.X, lineRest.Y + 26));
                }
                PixelDrawing.DrawPixels(context, Shapes.Bobber, new Point(lineRest.X, lineRest.Y + 30), 2, true, Shapes.ColorFor);
                return;
            }

            Point floatPoint = session.FloatPoint;
            // Slack line sags 40 pixels below the lower end. On a bite or while reeling the sag is
            // only 6, so the line looks taut.
            double drop = session.CurrentStage == FishingSession.Stage.Bite ||
                session.CurrentStage == FishingSession.Stage.Reeling ? 6 : 40;
            StreamGeometry line = Quad(lineRest,
                new Point((lineRest.X + floatPoint.X) / 2, Math.Max(lineRest.Y, floatPoint.Y) + drop), floatPoint);
            using (context.PushRenderOptions(Smooth))
            {
                context.DrawGeometry(null, new Pen(PixelPaint.Brush(Colors.White.Opacity(0.85)), 1), line);
            }

            DrawBobber(context, floatPoint);
        }

        /// <summary>
        /// The bobber's look depends on the stage; Casting is the only stage that skips the ring on
        /// the water.
        /// </summary>
        private void DrawBobber(DrawingContext context, Point point)
        {
            bool floating = session.CurrentStage != FishingSession.Stage.Casting;
            if (session.CurrentStage == FishingSession.Stage.Bite)
            {
                // On a bite only the first two rows of the bobber sprite are drawn, one pixel
                // higher, so it looks pulled under.
                PixelDrawing.DrawPixels(context, new ArraySegment<string>(Shapes.Bobber, 0, 2).ToArray(),
                    new Point(point.X, point.Y - 4), 2, true, Shapes.ColorFor);
            }
            else
            {
                PixelDrawing.DrawPixels(context, Shapes.Bobber, new Point(point.X, point.Y - 3), 2, true, Shapes.ColorFor);
            }
            if (floating)
            {
                // A 10×3 ring just below the bobber marks where it meets the water.
                Fill(context, PixelRing(new Point(point.X, point.Y + 3), 10, 3, 2), Colors.White.Opacity(0.5));
            }
        }

        // The pal stands on the dock.
        private void DrawFenneFen(DrawingContext context)
        {
            Size size = BuddySprite.SizeFor(session.SpriteCell);
            // The sprite is centred on FenneFenX, and its bottom sits 2 pixels below DockTop so
            // it overlaps the planks.
            Point topLeft = new(session.FenneFenX - size.Width / 2, session.DockTop - size.Height + 2);
            BuddyDrawing.DrawBuddy(context, session.Pose(), topLeft, session.SpriteCell, session.Look);
        }

        private void DrawEffects(DrawingContext context)
        {
            foreach (FishingSession.Ripple ripple in session.Ripples)
            {
                // Ripples grow 34 pixels per second of age in width and a quarter of that in
                // height. They fade linearly, reaching zero alpha at age 1.2; at age 0.6 the ring
                // is 28.4 by 8.1 at opacity 0.35.
                double expand = ripple.Age * 34;
                double alpha = 1.0 - ripple.Age / 1.2;
                Fill(context, PixelRing(ripple.Position, 8 + expand, 3 + expand * 0.25, 2),
                    Colors.White.Opacity(alpha * 0.7));
            }

            var drops = new List<Rect>();
            foreach (FishingSession.Drop drop in session.Drops)
            {
                // Each drop is a 3×3 square centred on its position, and all of them go in one
                // Fill.
                drops.Add(new Rect(drop.Position.X - 1.5, drop.Position.Y - 1.5, 3, 3));
            }
            Fill(context, drops, Colors.White.Opacity(0.85));

            if (session.CurrentStage == FishingSession.Stage.Bite)
            {
                // The offset toggles between 0 and -2 every fifteenth of a second, making both
                // marks jump.
                double pop = (int)(session.Clock * 15) % 2 == 0 ? 0 : -2;
                // During a bite one mark floats above the pal and another above the float.
                DrawBang(context, new Point(session.FenneFenX + 2, session.DockTop - 72 + pop));
                DrawBang(context, new Point(session.FloatPoint.X, session.FloatPoint.Y - 30 + pop));
            }
        }

        private static void DrawBang(DrawingContext context, Point point)
        {
            // The 22×26 box is centred on point after snapping to even pixels.
            var rect = new Rect(Rounded(point.X / 2) * 2 - 11, Rounded(point.Y / 2) * 2 - 13, 22, 26);
            PixelDrawing.DrawPixelBox(context, rect, 2, Colors.White, Arcade.Outline, true,
                Colors.Transparent, Color.Rgb(0.86, 0.84, 0.82));
            PixelDrawing.DrawPixelText(context, "!", new Point(rect.Center.X, rect.Center.Y - 1), 3,
                Color.Rgb(0.85, 0.25, 0.25));
        }

        private void DrawPowerMeter(DrawingContext context)
        {
            if (session.CurrentStage != FishingSession.Stage.Charging) { return; }
            // An 80×14 bar centred on the pal, snapped to even pixels, 96 above the dock. It is
            // only shown while charging.
            var bar = new Rect(Rounded(session.FenneFenX / 2) * 2 - 40, session.DockTop - 96, 80, 14);
            PixelDrawing.DrawPixelBox(context, bar, 2, Arcade.PaperDeep, null, false);
            Rect inner = bar.Deflate(4);
            // The fill is floored to even pixels over the 72-wide inner area. A Power of 0.73
            // gives 52.56, floored to 52.
            double width = Math.Floor(inner.Width * session.Power / 2) * 2;
            context.FillRectangle(PixelPaint.Brush(MeterColor(session.Power)),
                new Rect(inner.X, inner.Y, width, inner.Height));
            // The gold marks start at 85% of the inner width and are 10% of it wide: Rounded(30.6)
            // × 2 = 62 in and Rounded(3.6) × 2 = 8 wide. Each mark is a 2-pixel tick on the border
            // plus a 4-pixel tab outside it.
            double sweetLeft = inner.X + Rounded(inner.Width * 0.85 / 2) * 2;
            double sweetWidth = Rounded(inner.Width * (1.0 - 0.9) / 2) * 2;
            Fill(context, new List<Rect>
            {
                new(sweetLeft, bar.Y, sweetWidth, 2),
                new(sweetLeft, bar.Bottom - 2, sweetWidth, 2),
                new(sweetLeft, bar.Y - 4, sweetWidth, 4),
                new(sweetLeft, bar.Bottom, sweetWidth, 4),
            }, Arcade.Gold);
            PixelDrawing.DrawPixelText(context, "Power", new Point(bar.Center.X, bar.Y - 10), 2,
                Arcade.OnAccent, null, Arcade.Outline);
        }

        /// <summary>
        /// Colour thresholds: below 0.5 is Good, 0.5 up to 0.8 is Gold, and 0.8 and above is Bad.
        /// </summary>
        private static Color MeterColor(double value)
            => value < 0.5 ? Arcade.Good : value < 0.8 ? Arcade.Gold : Arcade.Bad;

        private void DrawReelMeter(DrawingContext context, Size size)
        {
            if (session.CurrentStage != FishingSession.Stage.Reeling) { return; }
            // A fixed 40×300 track from y 60 to 360, placed 96 pixels in from the right edge.
            var track = new Rect(size.Width - 96, 60, 40, 300);
            var panel = track.Inflate(6);
            PixelDrawing.DrawPixelBox(context, panel, 2, Color.Rgb(0.55, 0.38, 0.24), null, true,
                Shapes.PlankLight, Shapes.PlankDark);
            context.FillRectangle(PixelPaint.Brush(Color.Rgb(0.12, 0.28, 0.46)), track);

            // ZoneY is the zone's bottom and ZoneSize its height, both as fractions measured up
            // from the track bottom. ZoneY 0.2 with ZoneSize 0.25 gives a 75-high zone from y 225
            // to 300.
            double zoneHeight = track.Height * session.ZoneSize;
            var zone = new Rect(track.X + 2, track.Bottom - track.Height * session.ZoneY - zoneHeight,
                track.Width - 4, zoneHeight);
            // The zone turns brighter green while Overlapping is set.
            Color zoneColor = session.Overlapping ? Color.Rgb(0.45, 0.9, 0.5) : Color.Rgb(0.4, 0.75, 0.45);
            context.FillRectangle(PixelPaint.Brush(zoneColor.Opacity(0.75)), zone);
            context.DrawRectangle(null, new Pen(PixelPaint.Brush(Colors.White.Opacity(0.6)), 2), zone.Deflate(1));

            // FishY uses the same bottom-up fraction as the zone, so the two can be compared by
            // eye.
            var fish = new Point(track.Center.X, track.Bottom - track.Height * session.FishY);
            string[] glyph = session.HookedRows;
            // The scale is set from the width of the first glyph row, capped at 2.5. A 10-wide
            // glyph draws at 2.5 and a 17-wide one at 2, keeping it within about 34 pixels.
            double glyphWidth = glyph.Length > 0 ? glyph[0].Length : 1;
            // The fish jitters 2 pixels left and right, switching every eighth of a second.
            double wiggle = (int)(session.Clock * 8) % 2 == 0 ? -2 : 2;
            using (context.PushTransform(Matrix.CreateTranslation(fish.X + wiggle, fish.Y)))
            {
                PixelDrawing.DrawPixels(context, glyph, new Point(0, 0),
                    Math.Min(2.5, 34 / glyphWidth), true, session.HookedPalette);
            }

            // catch bar
            var catchBar = new Rect(track.Right + 10, track.Y - 6, 14, track.Height + 12);
            PixelDrawing.DrawPixelBox(context, catchBar, 2, Color.Rgb(0.12, 0.28, 0.46), null, false);
            // Progress is clamped to 0–1 and fills the inner bar from the bottom in even steps.
            double amount = Math.Min(1.0, Math.Max(0, session.CatchProgress));
            Rect inner = catchBar.Deflate(4);
            double fill = Math.Floor(inner.Height * amount / 2) * 2;
            // The colour uses the inverted amount: progress under 0.2 shows Bad, 0.2 up to 0.5
            // shows Gold, and 0.5 or more shows Good.
            context.FillRectangle(PixelPaint.Brush(MeterColor(1 - amount)),
                new Rect(inner.X, inner.Bottom - fill, inner.Width, fill));

            DrawChip(context, session.Holding ? "Reeling" : "Hold to reel", new Point(size.Width - 12, track.Bottom + 14),
                UnitPoint.TopTrailing);
            // One star per point of HookedRarity, drawn above the track.
            string stars = string.Concat(System.Linq.Enumerable.Repeat("★", session.HookedRarity));
            PixelDrawing.DrawPixelText(context, stars, new Point(track.Center.X + 6, track.Y - 22), 2, Arcade.OnAccent, null, Arcade.Outline);
        }

        private void DrawMessages(DrawingContext context, Size size)
        {
            // No messages or hints are drawn unless the game phase is Playing.
            if (session.Phase != GamePhase.Playing) { return; }
            if (session.Message is { } message &&
                session.CurrentStage == FishingSession.Stage.Escaped)
            {
                // Message is shown only in the Escaped stage, as a large chip near the top of the
                // water.
                DrawChip(context, message, new Point(size.Width / 2, 176), UnitPoint.Center, 3);
            }
            // A shout floats over the arena, short-lived.
            if (session.Shout is { } shout && session.ShoutAge < 1.4)
            {
                DrawBanner(context, shout, session.ShoutAge, new Point(size.Width / 2, 120), 4);
                if (session.ShoutNote is { } note)
                {
                    DrawBanner(context, note, session.ShoutAge, new Point(size.Width / 2, 150), 2);
                }
            }

            // While waiting, the hint follows the cast flags in order: perfect, then long, then
            // short, then the plain wait text. Casting, Reeling, Caught and Escaped show no hint.
            string? hint = session.CurrentStage switch
            {
                FishingSession.Stage.Idle => "Hold the mouse or Space, then let go to cast",
                FishingSession.Stage.Charging => "Let go to cast",
                FishingSession.Stage.Waiting => session.PerfectCast ? "Perfect cast, rare fish nearby" :
                    session.LongCast ? "Long cast, rarer fish bite slower" :
                    session.ShortCast ? "Short cast, quick bites" : "Wait for a bite…",
                FishingSession.Stage.Bite => "Now",
                _ => null,
            };
            if (hint is not null)
            {
                // The hint chip is anchored by its bottom edge 12 pixels above the arena bottom.
                // On a bite the text is tinted.
                DrawChip(context, hint, new Point(size.Width / 2, size.Height - 12),
                    UnitPoint.Bottom, 2, session.CurrentStage == FishingSession.Stage.Bite ? Arcade.Tint : Arcade.Ink);
            }
        }

        private void DrawCatchCard(DrawingContext context, Size size)
        {
            // The card only appears in the Caught stage and is drawn last, so it covers everything
            // else.
            if (session.CurrentStage != FishingSession.Stage.Caught) { return; }
            // The origin moves to the arena centre snapped to even pixels, 20 pixels up. For a
            // 640×480 arena that is (320, 220); the card's coordinates below are relative to it.
            using (context.PushTransform(Matrix.CreateTranslation(
                Rounded(size.Width / 4) * 2, Rounded(size.Height / 4) * 2 - 20)))
            {
                var card = new Rect(-150, -96, 300, 192);
                PixelDrawing.DrawPixelBox(context, card, 2, Arcade.Paper, null, true);
                string[] glyph = session.HookedRows;
                double glyphWidth = glyph.Length > 0 ? glyph[0].Length : 1;
                // The fish bobs between -38 and -42, switching every quarter second.
                using (context.PushTransform(Matrix.CreateTranslation(0,
                    (int)(session.Clock * 4) % 2 == 0 ? -38 : -42)))
                {
                    // Scaled from the width of the first glyph row to fit about 110 pixels, at
                    // most 7 px per cell.
                    PixelDrawing.DrawPixels(context, glyph, new Point(0, 0),
                        Math.Min(7, 110 / glyphWidth), true, session.HookedPalette);
                }
                PixelDrawing.DrawPixelText(context, session.HookedName, new Point(0, 26),
                    3, Arcade.Ink);
                // Five star slots always appear. Those below HookedRarity use ink and the rest use
                // the rule colour, so a rarity above 5 still shows five.
                for (int star = 0; star < 5; star++)
                {
                    PixelDrawing.DrawPixelText(context, "★", new Point(-42 + star * 18, 52), 2,
                        star < session.HookedRarity ? Arcade.Ink : Arcade.Rule, UnitPoint.Leading);
                }
                string points = $"+{session.LastPoints} points";
                // New species get a prefix and the Good colour; otherwise only the points show, in
                // the soft ink.
                PixelDrawing.DrawPixelText(context, session.LastNew ? $"New species  ·  {points}" : points,
                    new Point(0, 74), 2, session.LastNew ? Arcade.Good : Arcade.InkSoft);
            }
        }
    }
}
