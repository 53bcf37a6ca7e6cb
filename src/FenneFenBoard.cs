/*
 * Draws the stack game from StackSession state each frame. Render paints the sky in screen space,
 * then the scenery, tower, moving slab, critter, falling chunks and particles under a translation
 * by Camera, and the HUD last, so later layers cover earlier ones. Mix turns a slab hue into face,
 * highlight and shadow colours, and draws negative hues in a fixed gold palette.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

internal static class Mix
{
    public static Color? ColorFor(char key) => key == 'w' ? ColorExtensions.Rgb(0.86, 0.9, 0.97, 1) : OutfitExtensions.ColorFor(key);

    /// <summary>
    /// Folds the hue into a tent that rises from 0 to 1 and back over one turn, then maps it to
    /// 0.2–0.55, so wrapping from 1 to 0 causes no colour jump. For example, 0.25 and 0.75 both
    /// give 0.375.
    /// </summary>
    public static double Safe(double hue)
    {
        var tent = hue % 1;
        var f = tent < 0.5 ? tent * 2 : 2 - tent * 2;
        return 0.2 + f * 0.35;
    }

    /// <summary>
    /// A negative hue is the golden-slab marker and uses fixed colours. Other hues share one folded
    /// hue at different saturation and brightness.
    /// </summary>
    public static Color Face(double hue) => hue < 0 ? ColorExtensions.Hex(0xF2C14Eu) : PixelKit.Hsb(Safe(hue), 0.52, 0.95);
    public static Color Light(double hue) => hue < 0 ? ColorExtensions.Hex(0xFFE9A8u) : PixelKit.Hsb(Safe(hue), 0.3, 1.0);
    public static Color Dark(double hue) => hue < 0 ? ColorExtensions.Hex(0xB07D24u) : PixelKit.Hsb(Safe(hue), 0.62, 0.68);

    /// <summary>
    /// Pixel rows for a cloud; ColorFor maps each character, and 'w' gives the pale bottom row.
    /// </summary>
    public static readonly string[] Cloud =
    [
        "...WWW....",
        ".WWWWWWW..",
        "WWWWWWWWWW",
        ".wwwwwwww."
    ];
}

internal sealed class StackBoard : PixelControl
{
    private readonly StackSession session;

    public StackBoard(StackSession session)
    {
        this.session = session;
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    public override void Render(DrawingContext context)
    {
        var size = session.Arena;
        DrawSky(context, size);
        // A positive Camera pushes world content down, which reveals higher floors.
        using (context.PushTransform(Matrix.CreateTranslation(0, session.Camera)))
        {
            DrawScenery(context, size);
            DrawTower(context);
            DrawMoving(context);
            DrawFenneFen(context);
            DrawChunks(context);
            DrawEffects(context);
        }
        DrawHUD(context, size);
    }

    private void DrawSky(DrawingContext context, Size size)
    {
        // The sky darkens linearly until the camera has climbed 900 px. Camera 450 gives a
        // twilight of 0.5 and a sky of (0.255, 0.43, 0.63).
        var miles = session.Camera / 900;
        var twilight = Math.Min(1, miles);
        var sky = new SceneRGB(0.45 - 0.39 * twilight, 0.72 - 0.58 * twilight, 0.96 - 0.66 * twilight);
        var horizon = new SceneRGB(0.9 - 0.7 * twilight, 0.95 - 0.63 * twilight, 1.0 - 0.58 * twilight);
        PixelKit.FillBands(context, new Rect(size), sky, horizon, 6);
        // Stars fade in once twilight passes 0.3 and reach 0.84 opacity at full night.
        if (twilight > 0.3)
        {
            var stars = new List<Rect>();
            for (var i = 0; i < 60; i++)
            {
                // Positions come from index multiples. Y scrolls at a tenth of the camera and
                // wraps at 440, and every seventh star, shifting three times a second, shrinks to
                // 1 px to twinkle.
                var x = i * 97 % 640;
                var y = (i * 53 % 440 + session.Camera * 0.1) % 440;
                var s = (i + (int)(session.Clock * 3)) % 7 == 0 ? 1.0 : 2;
                stars.Add(new Rect(x, y, s, s));
            }
            PixelKit.Fill(context, stars, Colors.White.Opacity((twilight - 0.3) * 1.2));
        }
    }

    private void DrawScenery(DrawingContext context, Size size)
    {
        // Scenery lives in world space, so clouds, hills and ground scroll away below as the
        // camera rises.
        foreach (var cloud in session.Clouds)
            PixelDrawing.DrawPixels(context, Mix.Cloud, new Point(cloud.X, cloud.WorldY), cloud.Scale, Mix.ColorFor);

        var silhouette = ColorExtensions.Rgb(0.62, 0.72, 0.86, 1);
        var hills = new List<Rect>();
        for (var i = 0; i < 16; i++)
        {
            // Modular arithmetic varies the widths (28–47) and heights (40–129) without
            // randomness, so the skyline stays the same every frame.
            var width = 28 + i * 37 % 20;
            var height = 40 + i * 71 % 90;
            var x = i * 42.0 - 10;
            hills.Add(new Rect(x, 400 - height, width, height));
        }
        PixelKit.Fill(context, hills, silhouette);

        var trees = new List<Rect>();
        for (var i = 0; i < 16; i++)
        {
            var height = 40 + i * 71 % 90;
            var x = i * 42.0 - 4;
            // The same height formula places pairs of dots down each hill column every 14 px.
            for (var depth = 400 - height + 8; depth < 390; depth += 14)
            {
                trees.Add(new Rect(x, depth, 4, 4));
                trees.Add(new Rect(x + 12, depth, 4, 4));
            }
        }
        PixelKit.Fill(context, trees, Colors.White.Opacity(0.45));

        // The ground starts at world y 400; the grass strip and blades sit on its top edge.
        PixelKit.Fill(context, new Rect(-10, 400, size.Width + 20, 400), ColorExtensions.Rgb(0.55, 0.42, 0.3, 1));
        PixelKit.Fill(context, new Rect(-10, 400, size.Width + 20, 10), ColorExtensions.Rgb(0.42, 0.74, 0.32, 1));
        var blades = new List<Rect>();
        for (var i = 0; i < 40; i++) blades.Add(new Rect(i * 17.0, 396, 4, 4));
        PixelKit.Fill(context, blades, ColorExtensions.Rgb(0.55, 0.84, 0.4, 1));
    }

    private void DrawSlab(DrawingContext context, double center, double top, double width, double hue)
    {
        // Layers are drawn in order: dark border, face inset by 2, top highlight stripe, bottom
        // shade stripe, then studs.
        var rect = new Rect(center - width / 2, top, width, session.SlabHeight);
        PixelKit.Fill(context, rect, Mix.Dark(hue));
        PixelKit.Fill(context, rect.Deflate(2), Mix.Face(hue));
        PixelKit.Fill(context, new Rect(rect.Left + 2, rect.Top + 2, rect.Width - 4, 4), Mix.Light(hue));
        PixelKit.Fill(context, new Rect(rect.Left + 2, rect.Bottom - 6, rect.Width - 4, 4), Mix.Dark(hue).Opacity(0.6));
        var studs = new List<Rect>();
        // Studs go every 22 px from 10 px in, stopping 8 px before the right edge; a 200 px slab
        // gets 9.
        for (var x = rect.Left + 10; x < rect.Right - 8; x += 22) studs.Add(new Rect(x, rect.Top + 10, 3, 3));
        PixelKit.Fill(context, studs, Mix.Light(hue).Opacity(0.7));
    }

    private void DrawTower(DrawingContext context)
    {
        // Visible world rows run from −Camera to −Camera + Height; slabs outside that band plus a
        // 40 px margin are skipped.
        var bottom = -session.Camera - 40;
        var limit = -session.Camera + session.Arena.Height + 40;
        for (var i = 0; i < session.Slabs.Count; i++)
        {
            var slab = session.Slabs[i];
            var top = session.TopY(i);
            if (top > bottom && top < limit)
                DrawSlab(context, slab.Center, top, slab.Width, slab.Hue);
        }
    }

    private void DrawMoving(DrawingContext context)
    {
        // After a miss, the falling chunk stands in for the slab.
        if (session.Missed) return;
        var slab = session.Moving;
        var top = session.MovingTop;
        if (!session.Dropping)
        {
            // A dashed outline previews the landing row while the slab hovers.
            var restTop = session.TopY(session.Slabs.Count);
            var rest = new Rect(slab.Center - slab.Width / 2, restTop, slab.Width, session.SlabHeight);
            var pen = new Pen(PixelPaint.Brush(Colors.White.Opacity(0.3)), 2, new DashStyle(new[] { 2.0, 2.0 }, 0), PenLineCap.Flat, PenLineJoin.Miter);
            context.DrawRectangle(null, pen, rest.Deflate(1));
        }
        DrawSlab(context, slab.Center, top, slab.Width, slab.Hue);
        // The warning outline toggles every 0.125 s while Hurry holds.
        if (session.Hurry && (int)(session.Clock * 8) % 2 == 0)
        {
            var warn = new Rect(slab.Center - slab.Width / 2 - 2, top - 2, slab.Width + 4, session.SlabHeight + 4);
            context.DrawRectangle(null, new Pen(PixelPaint.Brush(Arcade.Bad), 2), warn);
        }
    }

    private void DrawChunks(DrawingContext context)
    {
        foreach (var chunk in session.Chunks)
        {
            // Translating first, then rotating around a slab drawn centred on the origin, spins
            // each chunk about its own centre. Angle is in degrees.
            using (context.PushTransform(Matrix.CreateTranslation(chunk.Center.X, chunk.Center.Y)))
            using (context.PushTransform(Matrix.CreateRotation(chunk.Angle * Math.PI / 180)))
                DrawSlab(context, 0, -session.SlabHeight / 2, chunk.Width, chunk.Hue);
        }
    }

    private void DrawFenneFen(DrawingContext context)
    {
        var feet = session.FenneFenFeet;
        var size = BuddySprite.SizeFor(session.SpriteCell);
        // The feet point is the sprite's bottom centre.
        var origin = new Point(feet.X - size.Width / 2, feet.Y - size.Height);
        BuddyDrawing.DrawBuddy(context, session.Pose(), origin, session.SpriteCell, session.Look);
    }

    private void DrawEffects(DrawingContext context)
    {
        foreach (var spark in session.Sparks)
        {
            // Fades linearly from full opacity to none over the spark's life.
            var fade = 1 - spark.Age / spark.Life;
            var color = spark.Gold ? ColorExtensions.Rgb(1, 0.86, 0.3, 1) : ColorExtensions.Rgb(0.9, 0.88, 0.82, 1);
            var size = spark.Gold ? 4.0 : 5.0;
            PixelKit.Fill(context, new Rect(spark.Position.X - size / 2, spark.Position.Y - size / 2, size, size), color.Opacity(fade));
        }
        foreach (var popup in session.Popups)
        {
            // Half the scaled text width plus 12 px of padding; clamping the centre keeps the
            // popup inside the arena.
            var half = PixelFont.Width(popup.Text) * 3.0 / 2 + 12;
            var x = Math.Min(Math.Max(popup.Position.X, half), session.Arena.Width - half);
            PixelKit.DrawPopup(context, popup.Text, popup.Age, new Point(x, popup.Position.Y), 3);
        }
    }

    private void DrawHUD(DrawingContext context, Size size)
    {
        if (session.Phase != GamePhase.Playing) return;
        // The singular is used only when there is exactly one floor.
        var floors = session.Floors == 1 ? "1 floor" : GameSession.Formatted(session.Floors) + " floors";
        PixelKit.DrawChip(context, floors, new Point(size.Width / 2, 12), UnitPoint.Top, 2);
        if (session.CurrentBanner is { } banner)
            PixelKit.DrawBanner(context, banner.Text, banner.Age, new Point(size.Width / 2, 120), 4);
    }
}
