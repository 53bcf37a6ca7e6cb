/*
 * Paints one frame of the fetch game from the state held by a FetchSession, and supplies shared
 * pixel-art helpers plus Random extensions. FetchBoard sizes itself to the session's arena. Each
 * Render reads the session's phase, stage, positions and timers, then paints ground, flag, dust,
 * pet, ball, aim dots and popups from back to front. The ball and flag are letter grids passed to
 * PixelDrawing.DrawPixels. The DeskPx helpers snap coordinates to a 2-unit grid by default so
 * shapes line up as pixel art, and they build ovals and discs as stacks of row rectangles.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

static class FetchArt
{
    /// <summary>
    /// A 7 by 7 grid, drawn at radius*2/7 per cell so that it spans the ball's diameter.
    /// </summary>
    public static readonly string[] Ball =
    [
        "..YYY..",
        ".YWYYY.",
        "YYYWYYY",
        "YYYYWYY",
        "YYYYWYO",
        ".YYWYO.",
        "..OOO.."
    ];

    /// <summary>
    /// A 4 by 6 grid. DrawGround shifts it 3 cells left and 6 cells up, so the pole column stands
    /// on the landing point and its foot rests on the floor.
    /// </summary>
    public static readonly string[] Flag =
    [
        "RRRK",
        "RWRK",
        "RRRK",
        "...K",
        "...K",
        "...K"
    ];
}

public sealed class FetchBoard : PixelControl
{
    readonly FetchSession session;

    public FetchBoard(FetchSession session)
    {
        this.session = session;
    }

    /// <summary>
    /// Asks for exactly the arena size, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    /// <summary>
    /// Later calls paint over earlier ones, so the ball covers the pet. Dust, aim dots and popups
    /// appear only while the phase is Playing.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        DrawGround(context);
        if (session.Phase == GamePhase.Playing) DrawDust(context);
        DrawBuddy(context);
        DrawBall(context);
        if (session.Phase == GamePhase.Playing)
        {
            DrawAim(context);
            DrawPopups(context);
        }
    }

    void DrawGround(DrawingContext context)
    {
        var cell = session.Cell;
        var floor = session.Floor;

        var home = session.Home;
        // The track is 18 cells wide, centred on Home, and 6 units tall with its bottom on the
        // floor.
        var track = new Rect(DeskPx.Snap(home - cell * 9), floor - 6, DeskPx.Snap(cell * 18), 6);
        PixelPaint.FillRect(context, track, Arcade.Outline.Opacity(0.55));
        // The inner fill is inset 2 units on the left, right and top, and its width is clamped so
        // a track under 4 units wide gives zero rather than a negative width.
        PixelPaint.FillRect(context, new Rect(track.X + 2, track.Y + 2, Math.Max(0, track.Width - 4), track.Height - 2), Arcade.PaperDeep);

        if (session.Landing is { } touch)
        {
            var seconds = session.Elapsed - session.LandTime;
            // For the first 0.12 s after landing the flag is drawn at 1.5 times its size.
            var scale = seconds < 0.12 ? 1.5 : 1.0;
            PixelDrawing.DrawPixels(context, FetchArt.Flag, new Point(touch - cell * 3 * scale, floor - cell * 6 * scale), cell * scale);
            // Distance is Travel divided by Cell, truncated: Travel 250 with Cell 4 gives 62 ft.
            var feet = (int)(session.Travel / session.Cell);
            // The label's centre is clamped to stay at least 44 units from either arena edge.
            DeskPx.Box(context, $"{feet} ft",
                new Point(Math.Min(Math.Max(touch, 44), session.Arena.Width - 44), floor - cell * 10), 2);
        }
    }

    void DrawDust(DrawingContext context)
    {
        var cell = session.Cell;

        foreach (var puff in session.DustPuffs)
        {
            // Age is normalised to a 0.5 s life. At age 1 a puff is 2.5 cells wide, has risen 4
            // cells and has drifted Drift*4 cells sideways. Opacity drops from 0.7 to 0.35 halfway
            // through.
            var age = (session.Elapsed - puff.Time) / 0.5;
            var size = DeskPx.Snap(cell * (1 + age * 1.5));
            var x = DeskPx.Snap(puff.Point.X + puff.Drift * age * cell * 4);
            var y = DeskPx.Snap(puff.Point.Y - age * cell * 4);
            PixelPaint.FillRect(context, new Rect(x - size / 2, y - size / 2, size, size),
                Colors.White.Opacity(age < 0.5 ? 0.7 : 0.35));
        }
    }

    void DrawBuddy(DrawingContext context)
    {
        var cell = session.Cell;
        var center = session.BuddyCenter;


        // The shadow narrows as the pet hops higher: a Hop of 15 cells halves its width, and from
        // 21 cells up it stays at 30%.
        var lift = Math.Max(0.3, 1.0 - session.Hop / (cell * 30));
        DeskPx.Footprint(context, new Point(center.X, session.Floor - cell * 0.2), cell * 12 * lift, cell * 2, cell / 2, 0.2);
        BuddyDrawing.DrawBuddy(context, session.Pose(), center, cell, centered: true, look: session.Look, rotation: session.Lean);
    }

    void DrawBall(DrawingContext context)
    {
        var cell = session.Cell;
        var ball = session.Ball;
        var radius = session.BallRadius;

        // No ground shadow is drawn while the pet carries the ball.
        if (session.Stage != FetchSession.FetchStage.Carrying)
        {

            // The gap is the height of the ball's bottom above the floor, never negative.
            var gap = Math.Max(0, session.Floor - ball.Y - radius);
            var lift = gap < cell * 20 ? 0.22 : 0.12;
            // The shadow darkens within 20 cells of the floor and shrinks linearly with height,
            // stopping at 40% width from a gap of 48 cells.
            var spread = radius * 2.2 * Math.Max(0.4, 1 - gap / (cell * 80));
            DeskPx.Footprint(context, new Point(ball.X, session.Floor - cell * 0.2), spread, cell * 1.4, cell / 2, lift);
        }


        // The ball is enlarged by 15% while in the Holding stage.
        var scale = session.Stage == FetchSession.FetchStage.Holding ? 1.15 : 1.0;
        // Avalonia applies the left matrix first, so the grid rotates by BallSpin degrees about
        // its own origin and is then moved to the ball's position.
        using (context.PushTransform(DeskPx.Place(ball, session.BallSpin)))
            PixelDrawing.DrawPixels(context, FetchArt.Ball, new Point(), radius * 2 / 7 * scale, true);
    }

    void DrawAim(DrawingContext context)
    {
        var points = session.AimPoints();
        for (var index = 0; index < points.Count; index++)
        {
            var at = points[index];
            // The first half of the aim points are 6 units square and the rest 4. With 7 points,
            // indices 0 to 2 are the large ones.
            var size = index < points.Count / 2 ? 6 : 4.0;
            var rect = new Rect(DeskPx.Snap(at.X - size / 2), DeskPx.Snap(at.Y - size / 2), size, size);
            // A darker copy offset by 2,2 sits under each dot as a drop shadow.
            PixelPaint.FillRect(context, rect.Translate(new Vector(2, 2)), Arcade.Outline.Opacity(0.6));
            PixelPaint.FillRect(context, rect, Arcade.OnAccent);
        }
    }

    void DrawPopups(DrawingContext context)
    {
        var cell = session.Cell;

        foreach (var mark in session.Popups)
        {
            // Popups live for 1.2 s. They rise 10 cells over that life in 2-unit steps and drop to
            // half opacity after 0.9 s.
            var age = (session.Elapsed - mark.Time) / 1.2;
            var at = new Point(mark.Point.X, mark.Point.Y - DeskPx.Rise(age, cell * 10, 2));
            if (mark.Big)
                DeskPx.Box(context, mark.Text, at, 3, opacity: DeskPx.Fade(age));
            else
                DeskPx.Pop(context, mark.Text, at, 3, opacity: DeskPx.Fade(age));
        }


        // The hint shows only while waiting before the first throw.
        if (session.Phase == GamePhase.Playing && session.Stage == FetchSession.FetchStage.Waiting && session.ThrowIndex == 0)
        {
            // The measured width plus 18 serves as a margin: the hint's centre is kept that far
            // from both edges and placed 16 cells above the ball.
            var width = PixelFont.Width("Fling the ball and it fetches") + 18;
            DeskPx.Box(context, "Fling the ball and it fetches",
                new Point(Math.Min(Math.Max(session.Ball.X, width), session.Arena.Width - width), session.Ball.Y - cell * 16), 2,
                ink: Arcade.InkSoft);
        }
    }
}

static class DeskRandom
{
    /// <summary>
    /// Returns a value in [low, high), since NextDouble never reaches 1.
    /// </summary>
    public static double Range(this Random random, double low, double high) =>
        low + (high - low) * random.NextDouble();

    public static double Unit(this Random random) => random.NextDouble();

    /// <summary>
    /// An empty list has no valid index, so the lookup fails.
    /// </summary>
    public static T Pick<T>(this Random random, IReadOnlyList<T> items) => items[random.Next(items.Count)];
}

static class DeskPx
{
    public static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

    /// <summary>
    /// Rounds to the nearest multiple of px, with halves going away from zero: Snap(5) is 6 and
    /// Snap(-5) is -6.
    /// </summary>
    public static double Snap(double value, double px = 2) => Math.Round(value / px, MidpointRounding.AwayFromZero) * px;

    public static double Rise(double age, double distance, double px = 2) => Snap(age * distance, px);

    /// <summary>
    /// Opacity steps rather than fades: full until three quarters of the life, half after that.
    /// </summary>
    public static double Fade(double age) => age < 0.75 ? 1.0 : 0.5;

    public static Matrix Place(Point at, double degrees = 0)
    {
        if (degrees != 0)
            return Matrix.CreateRotation(degrees * Math.PI / 180) * Matrix.CreateTranslation(at.X, at.Y);
        return Matrix.CreateTranslation(at.X, at.Y);
    }

    public static void Pop(DrawingContext context, string text, Point point, double px = 3,
        Color? color = null, double opacity = 1)
    {
        // The opacity applies only until this method returns.
        using var _ = context.PushOpacity(opacity);
        PixelDrawing.DrawPixelText(context, text, new Point(Snap(point.X), Snap(point.Y)), px,
            color ?? Arcade.OnAccent, UnitPoint.Center, Arcade.Outline);
    }

    public static void Box(DrawingContext context, string text, Point point,
        double px = 2, Color? fill = null, Color? ink = null, Color? light = null, Color? dark = null,
        bool tail = false, double opacity = 1)
    {
        var paper = fill ?? Arcade.Paper;
        var shade = dark ?? Arcade.BevelDark;
        using var _ = context.PushOpacity(opacity);

        // Text with a descending character gets 2 extra rows of height.
        var hasTail = text.Any(c => "gjpqy,;".Contains(c));
        var width = PixelFont.Width(text) * px + 20;
        // At px 2 the box is 30 units tall, or 34 with descenders. The text sits 10 units in from
        // the left and 8 down.
        var height = (7 + (hasTail ? 2 : 0)) * px + 16;
        var rect = new Rect(Snap(point.X - width / 2), Snap(point.Y - height / 2), width, height);
        PixelDrawing.DrawPixelBox(context, rect, 2, paper, null, true,
            light ?? Arcade.BevelLight, shade, !tail);
        // The tail is three rows, 12, 8 and 4 units wide, each outlined by 2 units on both sides.
        // Its top row uses the shade colour to join the box edge, and a final 4 by 2 tip sits 4
        // units below the box.
        if (tail)
        {
            var line = Arcade.Outline;
            for (var step = 0; step < 3; step++)
            {
                var wing = (3 - step) * 4.0;
                var y = rect.Bottom - 2 + step * 2;
                var x = rect.X + rect.Width / 2;
                PixelPaint.FillRect(context,
                    new Rect(x - wing / 2 - 2, y, wing + 4, 2), line);
                PixelPaint.FillRect(context, new Rect(x - wing / 2, y, wing, 2), step == 0 ? shade : paper);
            }
            PixelPaint.FillRect(context,
                new Rect(rect.X + rect.Width / 2 - 2, rect.Bottom + 4, 4, 2), line);
        }
        PixelDrawing.DrawPixelText(context, text, new Point(rect.X + 10, rect.Y + 8), px,
            ink ?? Arcade.Ink, UnitPoint.TopLeading);
    }

    /// <summary>
    /// The row count is height divided by step, rounded, and at least 1. Each row's half-width
    /// follows the ellipse at the row's midpoint, snapped to step. For example, a height of 4 with
    /// step 2 gives two rows at ±0.5, each about 0.87 of the half-width. Rows that snap to zero
    /// width are dropped.
    /// </summary>
    public static List<Rect> Oval(Rect rect, double step)
    {
        var rows = new List<Rect>();
        var count = Math.Max(1, (int)Math.Round(rect.Height / step, MidpointRounding.AwayFromZero));
        var height = rect.Height / count;
        var half = rect.Width / 2;
        var middle = rect.X + rect.Width / 2;
        for (var row = 0; row < count; row++)
        {

            var across = (row + 0.5) / count * 2 - 1;
            var reach = Snap(half * Math.Sqrt(Math.Max(0, 1 - across * across)), step);
            if (reach <= 0) continue;
            rows.Add(new Rect(middle - reach, rect.Y + row * height, reach * 2, height));
        }
        return rows;
    }

    public static List<Rect> Disc(Point center, double radius, double step)
    {
        return Oval(new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2), step);
    }

    public static void FillOval(DrawingContext context, Rect rect, double step, Color color)
    {
        PixelPaint.FillRects(context, Oval(rect, step), color);
    }

    public static void FillDisc(DrawingContext context, Point center, double radius, double step, Color color)
    {
        PixelPaint.FillRects(context, Disc(center, radius, step), color);
    }

    /// <summary>
    /// With the even-odd rule, the inner disc cancels the outer one and leaves a band. When
    /// thickness reaches the radius, the inner disc has no rows and the whole disc is filled.
    /// </summary>
    public static void Ring(DrawingContext context, Point center, double radius, double thickness, double step, Color color)
    {
        var outer = new GeometryGroup { FillRule = FillRule.EvenOdd };
        foreach (var rect in Disc(center, radius, step))
            outer.Children.Add(new RectangleGeometry(rect));
        foreach (var rect in Disc(center, Math.Max(0, radius - thickness), step))
            outer.Children.Add(new RectangleGeometry(rect));
        context.DrawGeometry(PixelPaint.Brush(color), null, outer);
    }

    public static void Dots(DrawingContext context, Point center, double radius, double size,
        int count, Color color, double start = 0, double sweep = 1)
    {
        // Places round(count*sweep) marks, at least 1, spaced 1/count of a turn apart. They start
        // at the top, offset by start turns, and run clockwise on screen. For example, count 8
        // with sweep 0.5 gives marks at 0°, 45°, 90° and 135° from the top. Positions snap to half
        // the mark size.
        var run = Math.Max(1, (int)Math.Round(count * sweep, MidpointRounding.AwayFromZero));
        var marks = new List<Rect>();
        for (var step = 0; step < run; step++)
        {
            var angle = (start + step / (double)count) * 2 * Math.PI - Math.PI / 2;
            var x = Snap(center.X + Math.Cos(angle) * radius - size / 2, size / 2);
            var y = Snap(center.Y + Math.Sin(angle) * radius - size / 2, size / 2);
            marks.Add(new Rect(x, y, size, size));
        }
        PixelPaint.FillRects(context, marks, color);
    }

    public static void Footprint(DrawingContext context, Point center, double width, double height, double step, double opacity = 0.2)
    {
        FillOval(context, new Rect(center.X - width / 2, center.Y - height / 2, width, height),
            step, Colors.Black.Opacity(opacity));
    }

    public static Color TargetColor(double hue) => ColorExtensions.Hex(0x4F9BE0);

    public static Color Tint(double hue) => ColorExtensions.Hex(0x8CCBF5);

    /// <summary>
    /// The border is the notched rectangle minus its inset copy. If the inset leaves no area, the
    /// whole notched shape is filled.
    /// </summary>
    public static void Frame(DrawingContext context, Rect rect, double thickness, Color color)
    {
        var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
        ring.Children.Add(PixelBox.Notched(rect, 4));
        var inner = rect.Deflate(thickness);
        if (inner.Width > 0 && inner.Height > 0)
            ring.Children.Add(PixelBox.Notched(inner, 4));
        context.DrawGeometry(PixelPaint.Brush(color), null, ring);
    }
}
