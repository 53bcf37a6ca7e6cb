/*
 * Renders one frame of the snake game from a SnakeSession's state, and supplies static helpers for
 * pixel shapes and fills. Render may add a crash shake, then draws layers back to front: field,
 * bushes, food, babies, head, then effects, so each later layer covers the earlier ones. All
 * animation timing comes from session values such as Clock, FoodAge, MunchAge, DeathAge and the
 * bush ages, so the board keeps no animation state of its own apart from the per-frame random
 * shake offset. PixelShapes provides rectangle fills that skip invisible input, an ellipse built
 * from pixel rows, and outlined rising banner text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using bn = FenneFen.SnakeArt;

namespace FenneFen;

/// <summary>
/// Draws the snake game: the checkered field, the bushes, the food, the
/// trailing babies, the critter's head and the floating effects.
/// </summary>
internal sealed class SnakeBoard : PixelControl
{
    private readonly SnakeSession session;

    public SnakeBoard(SnakeSession session)
    {
        this.session = session;
        // The control's size is taken once from the arena at construction, so a later change to
        // Arena does not resize it.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    private Species Species => session.Look.Skin.Species;

    public override void Render(DrawingContext context)
    {
        Size arena = session.Arena;
        double shakeX = 0;
        double shakeY = 0;
        // A short shake right after a crash.
        if (session.Crashed && session.DeathAge < 0.3)
        {
            // The strength fades linearly to zero over 0.3 of DeathAge, for example 6 at age 0 and
            // 3 at age 0.15. Because NextDouble is in [0, 1), each offset falls in [-strength,
            // strength).
            double strength = (0.3 - session.DeathAge) * 20;
            shakeX = -strength + Random.Shared.NextDouble() * strength * 2;
            shakeY = -strength + Random.Shared.NextDouble() * strength * 2;
        }
        // Every layer is drawn inside the same translation, so the whole board shakes as one
        // piece. The call order below is also the stacking order.
        using (context.PushTransform(Matrix.CreateTranslation(shakeX, shakeY)))
        {
            DrawField(context, arena);
            DrawBushes(context);
            DrawFood(context);
            DrawBabies(context);
            DrawHead(context);
            DrawEffects(context);
        }
    }

    private void DrawField(DrawingContext context, Size size)
    {
        Color light = ColorExtensions.Rgb(0.62, 0.84, 0.45, 1);
        Color dark = ColorExtensions.Rgb(0.56, 0.79, 0.4, 1);
        // The background reaches 10 pixels past every edge, so a shake of up to 6 pixels never
        // uncovers bare area.
        context.Fill(new Rect(-10, -10, size.Width + 20, size.Height + 20), light);

        // Tiles where col + row is even get the darker color, which produces the checkerboard.
        // They are collected into one list so that a single Fill call paints them all.
        var checks = new List<Rect>();
        for (int row = 0; row < session.Rows; row++)
            for (int col = 0; col < session.Columns; col++)
                if ((col + row) % 2 == 0)
                    checks.Add(new Rect(col * session.Tile, row * session.Tile, session.Tile, session.Tile));
        context.Fill(checks, dark);

        var grass = new List<Rect>();
        for (int i = 0; i < 46; i++)
        {
            // Tuft positions come from multiply-and-modulo, so they look scattered but are the
            // same every frame and do not flicker. For example, i = 5 gives x = 685 % 620 + 6 = 71
            // and y = 445 % 420 + 8 = 33. Each tuft has two blades, the second 3 pixels right, 2
            // pixels higher and taller.
            double x = i * 137 % 620 + 6;
            double y = i * 89 % 420 + 8;
            grass.Add(new Rect(x, y, 2, 4));
            grass.Add(new Rect(x + 3, y - 2, 2, 6));
        }
        context.Fill(grass, ColorExtensions.Rgb(0.44, 0.68, 0.32, 1));

        for (int i = 0; i < 10; i++)
        {
            // Flowers use the same fixed scatter with other multipliers. For example, i = 3 lands
            // at (47, 85).
            double x = i * 211 % 600 + 14;
            double y = i * 157 % 400 + 14;
            PixelDrawing.DrawPixels(context, bn.Flower, new Point(x, y), 2, bn.ColorFor);
        }

        Color edge = ColorExtensions.Rgb(0.36, 0.55, 0.26, 1);
        // The frame is 4 pixels thick. The side strips start 4 pixels down and are 8 pixels
        // shorter, so they fit between the top and bottom strips without overlapping them.
        List<Rect> border =
        [
            new Rect(0, 0, size.Width, 4),
            new Rect(0, size.Height - 4, size.Width, 4),
            new Rect(0, 4, 4, size.Height - 8),
            new Rect(size.Width - 4, 4, 4, size.Height - 8),
        ];
        context.Fill(border, edge);
    }

    private void DrawFood(DrawingContext context)
    {
        Point spot = session.PointFor(session.Food);
        // The food scales from 0 to 1 over the first 0.25 of FoodAge, so an age of 0.1 gives a
        // scale of 0.4. Taking Abs of the sine keeps the hop upward only.
        double grow = Math.Min(1, session.FoodAge / 0.25);
        double bob = Math.Sin(session.Clock * 6) * 2;
        double hop = Math.Abs(Math.Sin(session.Clock * 5)) * 3;
        // The ground shadow is drawn outside the scale transform, so it is full size from the
        // start. With rx 8, ry 2 and px 2 it becomes two rows, each 12 pixels wide.
        context.Fill(PixelShapes.PixelDisc(new Point(spot.X, spot.Y + 8), 8, 2, 2), ColorExtensions.Rgb(0.44, 0.66, 0.32, 1));
        // The translation is pushed before the scale, so the sprite grows from the food's spot
        // rather than from the board origin.
        using (context.PushTransform(Matrix.CreateTranslation(spot.X, spot.Y + 7 - hop)))
        using (context.PushTransform(Matrix.CreateScale(grow, grow)))
        {
            PixelDrawing.DrawPixels(context, bn.Lost(Species), new Point(-10, -15), 2, BabyPalette);
            PixelDrawing.DrawPixels(context, bn.Bubble, new Point(6, -34 + bob), 2, bn.ColorFor);
        }
    }

    private void DrawBabies(DrawingContext context)
    {
        // Index 0 is the head, so the babies are indices 1 and up. They are drawn from the tail
        // forward, so babies nearer the head overlap those behind them.
        if (session.Body.Count <= 1)
            return;
        for (int i = session.Body.Count - 1; i >= 1; i--)
        {
            Point at = session.SmoothPoint(i);
            // The wiggle frame flips every 0.1 of Clock, and adding i offsets it so neighbouring
            // babies alternate.
            bool wiggle = (int)(session.Clock * 10 + i) % 2 == 0;
            // For 0.2 after a munch, the first baby is stretched 1.15 wide and squashed to 0.85
            // tall around its base point.
            double squash = i == 1 && session.MunchAge < 0.2 ? 1.15 : 1;
            using (context.PushTransform(Matrix.CreateTranslation(at.X, at.Y + 7)))
            using (context.PushTransform(Matrix.CreateScale(squash, 2 - squash)))
            {
                string[] rows = bn.Baby(Species);
                if (wiggle)
                    bn.Wiggle(Species, rows);
                if (session.Crashed)
                    bn.Dazed(rows);
                PixelDrawing.DrawPixels(context, rows, new Point(-10, -15), 2, BabyPalette);
            }
        }
    }

    private void DrawHead(DrawingContext context)
    {
        // Nothing is drawn when the body is empty, and SmoothPoint(0) is only read when there is a
        // head.
        if (session.Body.Count == 0)
            return;
        Point center = session.SmoothPoint(0);
        Skin skin = session.Look.Skin;
        AxoPalette palette = skin.Palette;
        SnakeSession.Heading heading = session.Direction;

        Color? HeadColor(char key) => key switch
        {
            'B' => palette.Body,
            'G' => palette.Gill,
            _ => null,
        };

        // The shadow pass reuses the head sprite, paints only 'B' cells in 15% black, and shifts
        // them 2 pixels down. The real head is then drawn over it, so the shadow shows only along
        // the lower edge.
        Color? ShadowColor(char key) => key == 'B' ? ColorExtensions.Opacity(Colors.Black, 0.15) : null;

        using (context.PushTransform(Matrix.CreateTranslation(center.X, center.Y)))
        {
            string[] head = bn.Head(Species);
            // Each head row past the tenth raises the sprite by 2 pixels, so the bottom edge stays
            // put. For example, a 12-row head starts at y = -14.
            var origin = new Point(-16, -10 - (head.Length - 10) * 2);
            using (context.PushTransform(Matrix.CreateTranslation(0, 2)))
                PixelDrawing.DrawPixels(context, head, origin, 2, ShadowColor);
            PixelDrawing.DrawPixels(context, head, origin, 2, HeadColor);

            Color? speckle = skin.Speckle;
            if (speckle is Color dot)
            {
                context.Fill(new Rect(-8, -6, 2, 2), dot);
                context.Fill(new Rect(6, 4, 2, 2), dot);
            }
            // The heading's unit step, doubled, shifts the eyes toward the direction of travel.
            // The mouth moves by 0.7 of that shift.
            double lookX = SnakeSession.Dx(heading) * 2;
            double lookY = SnakeSession.Dy(heading) * 2;
            DrawEyes(context, lookX, lookY, palette.Eye);
            DrawMouth(context, lookX, lookY, palette.Mouth);
            if (session.Crashed)
                context.Fill(new Rect(-3, -14, 6, 6), BuddyPalette.Bump);
            // The hat is drawn after the eyes, mouth and bump, so it covers them where they
            // overlap.
            DrawHat(context);
            // Taller heads draw their top rows again over the hat.
            if (head.Length > 10)
                PixelDrawing.DrawPixels(context, head.Take(head.Length - 10).ToArray(), origin, 2, HeadColor);
        }
    }

    private void DrawEyes(DrawingContext context, double lookX, double lookY, Color eye)
    {
        foreach (double side in new double[] { -1, 1 })
        {
            // With side -1 the eye spans x -8 to -4 plus lookX, and with side 1 it spans 4 to 8,
            // giving a symmetric pair.
            double x = side * 6 + lookX - 2;
            double y = -3 + lookY;
            // A crash wins over a munch: it draws a five-dot cross. Next comes a squint arc for
            // 0.25 after a munch, and otherwise an open eye with a shine on its inner top corner
            // and a cheek dot below and outside.
            if (session.Crashed)
            {
                context.Fill(new Rect(x - 2, y - 2, 2, 2), eye);
                context.Fill(new Rect(x + 2, y - 2, 2, 2), eye);
                context.Fill(new Rect(x, y, 2, 2), eye);
                context.Fill(new Rect(x - 2, y + 2, 2, 2), eye);
                context.Fill(new Rect(x + 2, y + 2, 2, 2), eye);
            }
            else if (session.MunchAge < 0.25)
            {
                context.Fill(new Rect(x - 2, y + 2, 2, 2), eye);
                context.Fill(new Rect(x, y, 3, 2), eye);
                context.Fill(new Rect(x + 3, y + 2, 2, 2), eye);
            }
            else
            {
                context.Fill(new Rect(x, y, 4, 4), eye);
                context.Fill(new Rect(x + (side < 0 ? 2 : 0), y, 2, 2), session.Look.Skin.Palette.Shine);
                context.Fill(new Rect(x + (side < 0 ? -3 : 5), y + 5, 2, 2), session.Look.Skin.Palette.Cheek);
            }
        }
    }

    private void DrawMouth(DrawingContext context, double lookX, double lookY, Color color)
    {
        double y = 3 + lookY * 0.7;
        double x = lookX * 0.7;
        // The mouth has three states checked in order: a zigzag after a crash, an open mouth with
        // a cheek-colored tongue while near food or for 0.2 after a munch, and otherwise a smile.
        if (session.Crashed)
        {
            context.Fill(new Rect(x - 4, y + 2, 2, 2), color);
            context.Fill(new Rect(x - 2, y, 2, 2), color);
            context.Fill(new Rect(x, y + 2, 2, 2), color);
            context.Fill(new Rect(x + 2, y, 2, 2), color);
            return;
        }
        if (session.NearFood || session.MunchAge < 0.2)
        {
            context.Fill(new Rect(x - 3, y, 6, 5), color);
            context.Fill(new Rect(x - 2, y + 3, 4, 2), session.Look.Skin.Palette.Cheek);
            return;
        }
        context.Fill(new Rect(x - 5, y, 2, 2), color);
        context.Fill(new Rect(x - 3, y + 2, 6, 2), color);
        context.Fill(new Rect(x + 3, y, 2, 2), color);
    }

    private void DrawHat(DrawingContext context)
    {
        Look look = session.Look;
        // The hat is skipped when the look has no Hat and no worn gear in the head slot.
        if (look.Hat is null && !look.WornGear.Any(gear => gear.Slot == OutfitSlot.Head))
            return;
        // The hat is built from a copy of the look without a face and a pose with hidden eyes.
        // BuddySprite is then asked for the accessory cells it would draw for that pose.
        var pose = new BuddyPose { Eyes = EyeStyle.Hidden };
        var hatLook = new Look
        {
            Skin = look.Skin,
            Hat = look.Hat,
            Face = null,
            Gear = look.Gear,
        };
        List<AccessoryCell> cells = BuddySprite.AccessoryCells(pose, hatLook);
        int top = BuddySprite.Frame(pose, Species).Top;
        foreach (AccessoryCell cell in cells)
        {
            // Sprite cells are mapped into head-local pixels: column 9 becomes x 0, and rows are
            // counted from the frame top and then lifted 8 pixels. For example, cell (12, top + 1)
            // lands at (6, -6). Each square is 2.2 pixels on a 2-pixel step, so neighbouring
            // squares overlap slightly.
            double x = (cell.X - 9d) * 2;
            double y = (cell.Y - top) * 2d - 8;
            context.Fill(new Rect(x, y, 2.2, 2.2), cell.Color);
        }
    }

    private void DrawEffects(DrawingContext context)
    {
        foreach (SnakeSession.Heart heart in session.Hearts)
        {
            // Hearts fade linearly over 0.7 of their age, so a heart at age 0.35 is drawn at half
            // opacity.
            double opacity = 1 - heart.Age / 0.7;
            using (context.PushOpacity(opacity))
                PixelDrawing.DrawPixels(context, PixelIcon.SmallHeart.Rows, heart.Position, 2, true, null);
        }
        foreach (SnakeSession.Popup popup in session.Popups)
        {
            if (popup.Big)
            {
                context.DrawBanner(popup.Text, popup.Age, popup.Position, 4);
            }
            else
            {
                // Small popups rise in whole 2-pixel steps, one per 0.1 of age: age 0.35 gives 3
                // steps, or 6 pixels. Big popups use the banner's matching rise.
                double rise = (int)(popup.Age * 10) * 2d;
                var at = new Point(popup.Position.X, popup.Position.Y - rise);
                PixelDrawing.DrawPixelText(context, popup.Text, at, 2, Arcade.OnAccent, null, Arcade.Outline);
            }
        }
    }

    /// <summary>
    /// Five keys take their colors from the skin palette, so the babies match the head. Every other
    /// key is resolved by bn.BabyColor.
    /// </summary>
    private Color? BabyPalette(char key)
    {
        AxoPalette palette = session.Look.Skin.Palette;
        return key switch
        {
            'B' => palette.Body,
            'G' => palette.Gill,
            'E' => palette.Eye,
            'M' => palette.Mouth,
            'c' => palette.Cheek,
            _ => bn.BabyColor(key),
        };
    }

    private void DrawBushes(DrawingContext context)
    {
        for (int i = 0; i < session.Bushes.Count; i++)
        {
            var bush = session.Bushes[i];
            var at = new Point(bush.X * session.Tile, bush.Y * session.Tile + 1);
            // A bush without a matching entry in BushAges is treated as fully grown at 0.45.
            double age = i < session.BushAges.Count ? session.BushAges[i] : 0.45;
            // While growing, only the bottom rows are shown, and the origin moves down by 2 pixels
            // per hidden row so the base stays fixed. For example, 10 rows at age 0.2 show max(2,
            // 4) = 4 rows, 12 pixels lower.
            int total = bn.Bush.Length;
            // A new bush sprouts from the ground up and blinks while growing.
            int shown = age >= 0.45 ? total : Math.Max(2, (int)(total * age / 0.45));
            // A growing bush blinks between 0.55 and 0.85 opacity, switching every 1/12 of age,
            // and is drawn fully opaque once grown.
            double opacity = age < 0.45 ? ((int)(age * 12) % 2 == 0 ? 0.55 : 0.85) : 1;
            using (context.PushOpacity(opacity))
                PixelDrawing.DrawPixels(context, bn.Bush.Skip(total - shown).ToArray(),
                    new Point(at.X, at.Y + (total - shown) * 2), 2, bn.BushColor);
        }
    }
}

/// <summary>Rectangle fills, pixel discs and banners for the pixel games.</summary>
internal static class PixelShapes
{
    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3, whereas Math.Round's default would give 2.
    /// </summary>
    public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>An ellipse built from rows of whole pixels.</summary>
    public static List<Rect> PixelDisc(Point center, double rx, double ry, double px)
    {
        var rects = new List<Rect>();
        // The disc uses enough whole rows of height px to cover 2·ry, with at least one row, and
        // is centred vertically on center.
        int rows = Math.Max(1, (int)Round(ry * 2 / px));
        double top = center.Y - rows * px / 2;
        for (int row = 0; row < rows; row++)
        {
            double y = top + row * px;
            // Each row's centre is normalised by ry, and the ellipse half-width at that height is
            // snapped to whole pixels. For example, rx 8, ry 2, px 2 gives t = ±0.5 and half =
            // Round(3.46)·2 = 6. Rows that round to zero width are dropped.
            double t = (y + px / 2 - center.Y) / ry;
            double half = Round(rx * Math.Sqrt(Math.Max(0, 1 - t * t)) / px) * px;
            if (half > 0)
                rects.Add(new Rect(center.X - half, y, half * 2, px));
        }
        return rects;
    }

    public static void Fill(DrawingContext context, Rect rect, Color color)
    {
        // Fully transparent colors and empty rectangles are skipped without drawing.
        if (color.A == 0 || rect.Width <= 0 || rect.Height <= 0)
            return;
        context.FillRectangle(PixelPaint.Brush(color), rect);
    }

    /// <summary>Fills the rectangles; translucent colors go as one geometry so overlaps don't darken.</summary>
    public static void Fill(DrawingContext context, List<Rect> rects, Color color)
    {
        if (color.A == 0 || rects.Count == 0)
            return;
        // Opaque rectangles are filled one by one with a shared brush, since overlaps look the
        // same at full alpha.
        if (color.A == 255)
        {
            IBrush brush = PixelPaint.Brush(color);
            foreach (Rect rect in rects)
                context.FillRectangle(brush, rect);
            return;
        }
        // Translucent rectangles are merged into a single NonZero geometry and drawn in one call,
        // so overlapping areas are painted only once.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (Rect rect in rects)
            group.Children.Add(new RectangleGeometry(rect));
        context.DrawGeometry(PixelPaint.Brush(color), null, group);
    }

    /// <summary>Big outlined text that rises with its age.</summary>
    public static void DrawBanner(DrawingContext context, string text, double age, Point point, double px = 4)
    {
        double rise = (int)(age * 10) * 2d;
        var at = new Point(point.X, point.Y - rise);
        // The text is stamped in the outline color at six offsets, and the main text is drawn last
        // on top. The two offsets at y + 4 thicken the outline below the text.
        foreach (var (dx, dy) in new (double, double)[] { (-2, 0), (2, 0), (0, -2), (0, 2), (2, 4), (0, 4) })
            PixelDrawing.DrawPixelText(context, text, new Point(at.X + dx, at.Y + dy), px, Arcade.Outline, null, null);
        PixelDrawing.DrawPixelText(context, text, at, px, Arcade.OnAccent, null, null);
    }
}
