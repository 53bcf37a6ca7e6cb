/*
 * Runs a bedtime sequence in which every step is worked out from the session's Elapsed clock and
 * Phase, not stored. The static Starts table fixes when each of the five breaths begins. Cycle,
 * CurrentStep, StepRemaining, Breath and SleepTime read that table to find where the clock sits.
 * Update only watches CurrentStep to fire one-shot sounds, and it finishes the session a fixed
 * time after the last breath. GoodnightBoard reads the same properties on each Render to draw the
 * sky, a dot ring whose radius follows Breath, the bed, a blanket that lifts with each breath, and
 * the prompts.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Goodnight: five slow guided breaths with a FenneFen who's drifting off to sleep. No score.</summary>
public sealed class GoodnightSession : GameSession
{
    public enum Step { Settle, Inhale, Hold, Exhale, Sleep }

    /// <summary>
    /// Per-breath durations in seconds, indexed by Cycle; MakeStarts reads indexes 0 to Cycles - 1,
    /// so each array needs at least Cycles entries. A whole breath grows from 12 s (4 + 2 + 6) to
    /// 15.5 s (5 + 2.5 + 8).
    /// </summary>
    public static readonly double[] Inhales = [4, 4, 4.5, 4.5, 5];
    public static readonly double[] Holds = [2, 2, 2, 2.5, 2.5];
    public static readonly double[] Exhales = [6, 6.5, 7, 7.5, 8];

    /// <summary>All five breaths are over from this moment on.</summary>
    public static double BreathingEnd => Starts[^1];

    /// <summary>
    /// Seconds of settling before the first inhale begins.
    /// </summary>
    public const double Lead = 2.5;
    public const int Cycles = 5;
    /// <summary>
    /// Seconds of sleep after the last breath before Update finishes the session.
    /// </summary>
    public const double Ending = 5;

    /// <summary>State the last frame, for the one-shot cues.</summary>
    private Step lastStep = Step.Settle;
    /// <summary>
    /// Breath index of the last Inhale cue; -1 until one has played.
    /// </summary>
    private int lastCycle = -1;

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Inhales, Holds and Exhales
    /// or MakeStarts would read null arrays. With the current tables it yields [2.5, 14.5, 27,
    /// 40.5, 55, 70.5].
    /// </summary>
    public static readonly double[] Starts = MakeStarts();

    private static double[] MakeStarts()
    {
        var list = new System.Collections.Generic.List<double>();
        var t = Lead;
        for (var i = 0; i < Cycles; i++)
        {
            list.Add(t);
            // Each start is the previous start plus that breath's full in, hold and out time, for
            // example 2.5 + 4 + 2 + 6 = 14.5.
            t += Inhales[i] + Holds[i] + Exhales[i];
        }
        // The extra trailing entry marks the end of the last breath; BreathingEnd reads it, while
        // Cycle's loop stops before it.
        list.Add(t);
        return [.. list];
    }

    public GoodnightSession(MiniGame game) : base(game) { }

    public override bool ShowsScore => false;
    public override string OverTitle => "Goodnight";
    public override string OverDetail => "Five slow breaths. Sweet dreams.";

    public override Control Board() => new GoodnightBoard(this);

    public override void SetUp()
    {
        Hush();
        // Resetting the cue tracking lets a replayed session fire its Inhale, Exhale and Sleep
        // sounds again from the start.
        lastStep = Step.Settle;
        lastCycle = -1;
    }

    /// <summary>
    /// Combines quantized views of the breathing state: Elapsed in eighths of a second (the sky's
    /// twinkle step), the step and countdown, Breath × 8 rounded (the ring radius step used in
    /// DrawRing) and Breath × 3 rounded (the blanket lift in BlanketShape), so the key changes when
    /// one of those values changes.
    /// </summary>
    public override int? FrameKey => HashCode.Combine(
        (int)(Elapsed * 8), CurrentStep, StepRemaining, (int)Math.Round(32 * Breath / 4, MidpointRounding.AwayFromZero), (int)Math.Floor(6.0 * Scale * 2), (int)Math.Round(Breath * 3, MidpointRounding.AwayFromZero));

    public override void CleanUp() => Hush();

    /// <summary>Cut any in-flight breath cue.</summary>
    private static void Hush()
    {
        SoundPlayer.Shared.Stop(GameSound.BreatheIn);
        SoundPlayer.Shared.Stop(GameSound.BreatheOut);
    }

    // === Breathing math ===

    /// <summary>Which breath we are in; 0 while settling.</summary>
    public int Cycle
    {
        get
        {
            // Before Lead, Starts[0] is still in the future, so 0 is returned explicitly rather
            // than relying on the loop's default.
            if (Elapsed < Lead) { return 0; }
            var cycle = 0;
            // Keeps the last start not after Elapsed. At Elapsed 30, Starts[2] = 27 qualifies and
            // Starts[3] = 40.5 does not, so the cycle is 2; after the breathing ends it stays at
            // 4.
            for (var i = 0; i < Cycles; i++) { if (Starts[i] <= Elapsed) { cycle = i; } }
            return cycle;
        }
    }

    /// <summary>
    /// Seconds into the current breath, for example 30 − 27 = 3 at Elapsed 30.
    /// </summary>
    public double CycleTime => Elapsed < Lead ? 0 : Elapsed - Starts[Cycle];
    public double Inhale => Inhales[Cycle];
    public double Hold => Holds[Cycle];
    public double Exhale => Exhales[Cycle];

    public Step CurrentStep
    {
        get
        {
            // Phase is checked first: Over always reads as Sleep, and any other non-playing phase
            // reads as Settle, whatever the clock says.
            if (Phase == GamePhase.Over) { return Step.Sleep; }
            if (Phase != GamePhase.Playing) { return Step.Settle; }
            if (Elapsed < Lead) { return Step.Settle; }
            if (Elapsed >= BreathingEnd) { return Step.Sleep; }
            var t = CycleTime;
            // Steps are found by comparing CycleTime against cumulative boundaries. In breath 2, t
            // = 3 is below the 4.5 s inhale, so the step is Inhale.
            if (t < Inhale) { return Step.Inhale; }
            if (t < Inhale + Hold) { return Step.Hold; }
            return Step.Exhale;
        }
    }

    /// <summary>Whole seconds left in the current breathing step.</summary>
    public int StepRemaining
    {
        get
        {
            var t = CycleTime;
            // Counts down to the end of the current step, measured from the breath start and
            // rounded up. In breath 2 at t = 3 that is ceil(4.5 − 3) = 2; at t = 10 in the exhale
            // it is ceil(4.5 + 2 + 7 − 10) = 4.
            return CurrentStep switch
            {
                Step.Inhale => (int)Math.Ceiling(Inhale - t),
                Step.Hold => (int)Math.Ceiling(Inhale + Hold - t),
                Step.Exhale => (int)Math.Ceiling(Inhale + Hold + Exhale - t),
                _ => 0,
            };
        }
    }

    /// <summary>The slow in-and-out of it — 0 small, 1 big. Eased, so the ring breathes rather than steps.</summary>
    public double Breath
    {
        get
        {
            // Smoothstep on a clamped 0..1 input: 0.5 maps to 0.5 and 0.25 maps to 0.0625 × 2.5 ≈
            // 0.156, so the ring moves slowly near its ends and fastest mid-breath.
            static double Ease(double x) { var c = Math.Min(1, Math.Max(0, x)); return c * c * (3 - 2 * c); }
            var t = CycleTime;
            return CurrentStep switch
            {
                Step.Inhale => Ease(t / Inhale),
                Step.Hold => 1,
                Step.Exhale => 1 - Ease((t - Inhale - Hold) / Exhale),
                _ => 0,
            };
        }
    }

    /// <summary>The ring's size right now: 1.0 out, 1.2 in.</summary>
    public double Scale => 1 + 0.2 * Breath;

    /// <summary>Seconds since the last breath ended.</summary>
    public double SleepTime => Math.Max(0, Elapsed - BreathingEnd);

    // === Simulation ===

    public override void Update(double dt)
    {
        // A sound plays only on the first frame of a new step, tracked through lastStep; Hold and
        // Settle update lastStep but play nothing.
        var step = CurrentStep;
        // The cycle comparison re-cues an Inhale when a new breath has begun but two frames both
        // read Inhale, so no step change was seen.
        if (step != lastStep || (step == Step.Inhale && Cycle != lastCycle))
        {
            switch (step)
            {
                case Step.Inhale: SoundPlayer.Shared.Play(GameSound.BreatheIn, 0); lastCycle = Cycle; break;
                case Step.Exhale: SoundPlayer.Shared.Play(GameSound.BreatheOut, 0); break;
                case Step.Sleep: SoundPlayer.Shared.Play(GameSound.Note, 0); break;
            }
            lastStep = step;
        }

        // With the current tables this fires at 70.5 + 5 = 75.5 s. The score is set even though
        // ShowsScore is false.
        if (Elapsed >= BreathingEnd + Ending)
        {
            Score = 10;
            Earned.Add(Achievement.SweetDreams);
            Finish();
        }
    }

    // === Presentation ===

    public string Headline => CurrentStep switch
    {
        Step.Settle => "Get cozy…",
        Step.Inhale => "Breathe in",
        Step.Hold => "Hold",
        Step.Exhale => "Breathe out",
        _ => SleepTime < 1.6 ? "*yawn*" : "Goodnight",
    };

    /// <summary>
    /// Builds a fresh pose each call from CurrentStep alone, so no pose state carries over between
    /// frames.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        switch (CurrentStep)
        {
            case Step.Settle:
                // Over already maps to Sleep, so a non-playing Settle is the moment before play
                // starts, shown with happy closed eyes instead of blinking.
                pose.Eyes = Phase == GamePhase.Playing ? EyeStyle.Blink : EyeStyle.HappyClosed;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                break;
            case Step.Inhale:
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.Small;
                pose.Blush = true;
                break;
            case Step.Hold:
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.None;
                pose.Blush = true;
                break;
            case Step.Exhale:
                // "Whoosh": pursed lips breathing the rest of the way out.
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.Small;
                pose.Blush = true;
                break;
            case Step.Sleep:
                // The 1.6 s yawn window matches the "*yawn*" headline and the point where DrawZs
                // starts drawing Z's.
                if (SleepTime < 1.6)
                {
                    pose.Eyes = EyeStyle.Squint;
                    pose.Mouth = MouthStyle.Big;
                    pose.Arms = ArmStyle.High;
                }
                else
                {
                    pose.Eyes = EyeStyle.Closed;
                    pose.Mouth = MouthStyle.Smile;
                    pose.Blush = true;
                    pose.BodyShift = 1;
                }
                break;
        }
        return pose;
    }
}

/// <summary>Pixel patterns and colours for the night scene's moon and stars.</summary>
internal static class GoodnightArt
{
    /// <summary>
    /// A 12 × 12 grid drawn at 5 px per cell; 'Y' cells are coloured and '.' cells are left empty.
    /// </summary>
    public static readonly string[] Moon =
    [
        "....YYYYY...",
        "..YYYYY.....",
        ".YYYYY......",
        ".YYYY.......",
        "YYYYY.......",
        "YYYYY.......",
        "YYYYY.......",
        "YYYYYY......",
        ".YYYYYY....Y",
        ".YYYYYYYYYYY",
        "..YYYYYYYYY.",
        "....YYYYY...",
    ];

    public static readonly string[] TinyStar =
    [
        "..W..",
        ".WWW.",
        "WWWWW",
        ".WWW.",
        ".W.W.",
    ];

    /// <summary>
    /// Maps pattern characters to colours; '.' and any other unlisted key return null.
    /// </summary>
    public static Color? ColorFor(char key) => key switch
    {
        'W' => ColorExtensions.Rgb(1, 0.95, 0.75),
        'Y' => ColorExtensions.Rgb(1, 0.93, 0.68),
        _ => null,
    };
}

/// <summary>The night scene: a ring of dots that breathes, the FenneFen in bed under a starry blanket,
/// and the breathing prompts.</summary>
internal sealed partial class GoodnightBoard : PixelControl
{
    private readonly GoodnightSession session;
    private readonly Point fennefenBase;
    private const double Cell = 6;

    public GoodnightBoard(GoodnightSession session)
    {
        fennefenBase = new Point(320, 296);
        this.session = session;
        // The board takes the arena's size so its fixed drawing coordinates line up with the
        // session's play area.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    // === Scenery ===

    /// <summary>Fixed star positions across the sky.</summary>
    public static readonly Point[] Stars = Enumerable.Range(0, 60).Select(index =>
    {
        // Halving then doubling snaps each coordinate to an even pixel. Index 0 gives (29, 13) →
        // (28, 12); index 1 gives (166, 74), already even. y stays within 0..248, in the upper
        // sky.
        var x = (index * 137 + 29) % 640 / 2 * 2;
        var y = (index * 61 + 13) % 250 / 2 * 2;
        return new Point(x, y);
    }).ToArray();

    /// <summary>Rows × columns of the blanket's star pattern, and their spacing.</summary>
    private const int StarRows = 6;
    private const int StarCols = 12;
    private const double StarCellX = 30;
    private const double StarCellY = 22;

    private static readonly (double R, double G, double B) SkyTop = (0.05, 0.08, 0.20);
    private static readonly (double R, double G, double B) SkyBottom = (0.13, 0.22, 0.38);
    private static readonly Color StarColor = ColorExtensions.Rgb(1, 0.97, 0.85);
    private static readonly Color TextColor = ColorExtensions.Hex(0xEEF0F6);
    private static readonly Color ShadowColor = ColorExtensions.Hex(0x0A1226);
    private static readonly Color RingColor = ColorExtensions.Hex(0xD8E4F4);
    private static readonly Color BlanketColor = ColorExtensions.Hex(0x3F6FAE);
    private static readonly Color HemColor = ColorExtensions.Hex(0xEEF0F6);

    private static readonly Color WoodLine = ColorExtensions.Hex(0x3A2420);

    /// <summary>
    /// Built once: 6 × 12 tiny stars in fixed positions, later clipped to the blanket's moving
    /// shape.
    /// </summary>
    private static readonly System.Collections.Generic.List<Rect> BlanketStars = MakeBlanketStars();

    private static System.Collections.Generic.List<Rect> MakeBlanketStars()
    {
        var rects = new System.Collections.Generic.List<Rect>();
        var pattern = GoodnightArt.TinyStar;
        for (var row = 0; row < StarRows; row++)
        {
            for (var col = 0; col < StarCols; col++)
            {
                // Odd rows shift by half a cell (15 px) for a staggered print. Subtracting 5
                // centres the 5-cell, 2-px pattern, so row 0, column 0 starts at (145, 313).
                var originX = 150 + col * StarCellX + (row % 2 == 0 ? 0 : StarCellX / 2) - pattern[0].Length * 2 / 2;
                var originY = 318 + row * StarCellY - pattern.Length * 2 / 2;
                for (var line = 0; line < pattern.Length; line++)
                {
                    for (var column = 0; column < pattern[line].Length; column++)
                    {
                        if (pattern[line][column] != '.')
                        {
                            // Each non-'.' pattern cell becomes one 2 × 2 rect.
                            rects.Add(new Rect(originX + column * 2, originY + line * 2, 2, 2));
                        }
                    }
                }
            }
        }
        return rects;
    }

    /// <summary>
    /// Linear blend from SkyTop at t = 0 to SkyBottom at t = 1.
    /// </summary>
    private static Color Mix(double t) =>
        ColorExtensions.Rgb(SkyTop.R + (SkyBottom.R - SkyTop.R) * t, SkyTop.G + (SkyBottom.G - SkyTop.G) * t, SkyTop.B + (SkyBottom.B - SkyTop.B) * t);

    public override void Render(DrawingContext context)
    {
        var size = session.Arena;
        // Drawn back to front. The blanket comes after the critter so it covers its lower body.
        // Prompts show only while playing, but the Z's are still drawn after the session ends.
        DrawSky(context, size);
        DrawRing(context);
        DrawBed(context, size);
        DrawFenneFen(context);
        DrawBlanket(context, size);
        if (session.Phase == GamePhase.Playing) { DrawText(context, size); }
        DrawZs(context);
    }

    /// <summary>Five flat bands standing in for a sky gradient, then the stars and the moon.</summary>
    private void DrawSky(DrawingContext context, Avalonia.Size size)
    {
        // Five bands of 72 px fill y 0..360, where DrawBed's floor begins; band b uses t = b / 4.
        const int bands = 5;
        const double h = 72;

        for (var band = 0; band < bands; band++)
        {
            PixelDrawing.Fill(context, new Rect(0, band * h, size.Width, h), Mix(band / (double)(bands - 1)));
        }

        // Stars twinkle in three brightness steps, updated eight times a second.
        var now = session.Phase == GamePhase.Playing ? Math.Floor(session.Elapsed * 8) / 8 : 0;
        // One list per brightness bucket lets each bucket be filled in a single call. With Elapsed
        // frozen to 0 outside play, the sky stays still.
        var small = new System.Collections.Generic.List<Rect>[] { [], [], [] };
        var shooting = new System.Collections.Generic.List<Rect>();
        for (var index = 0; index < Stars.Length; index++)
        {
            var star = Stars[index];
            var sine = 0.5 + 0.5 * Math.Sin(now * (0.8 + index % 5 * 0.3) + index * 1.7);
            // Scaling 0..1 by 3 buckets the brightness as 0, 1 or 2; the Min keeps sine == 1 from
            // giving an index of 3.
            var stepIndex = Math.Min(2, (int)(sine * 3));
            // Every seventh star (indexes 0, 7, …, 56, nine in all) is drawn 4 px wide instead of
            // 2.
            var big = index % 7 == 0;
            var starSize = big ? 4.0 : 2;
            small[stepIndex].Add(new Rect(star.X, star.Y, starSize, starSize));

            // A big star at full brightness gets a plus-sign flash around it.
            if (big && stepIndex == 2)
            {
                shooting.Add(new Rect(star.X - 4, star.Y + 1, 12, 2));
                shooting.Add(new Rect(star.X + 1, star.Y - 4, 2, 12));
            }
        }
        // The flashes are filled before the stars so each star sits on top of its own cross.
        PixelDrawing.Fill(context, shooting, Colors.White.Opacity(0.5));

        double[] alphas = [0.35, 0.65, 1.0];
        for (var step = 0; step < 3; step++)
        {
            PixelDrawing.Fill(context, small[step], StarColor.Opacity(alphas[step]));
        }

        // Drawn last among the sky layers, so the moon covers any star behind it.
        context.DrawPixels(GoodnightArt.Moon, new Point(548, 82), 5, true, GoodnightArt.ColorFor);
    }

    /// <summary>Evenly spaced square dots at <paramref name="radius"/>, snapped to even pixels.</summary>
    private static System.Collections.Generic.List<Rect> RingDots(Point center, double radius, int count, double side, int from, int to)
    {
        var rects = new System.Collections.Generic.List<Rect>();
        if (to <= from) { return rects; }
        for (var index = from; index < to; index++)
        {
            // Angles start at the top (−π/2) and run clockwise on screen, offset by half a step:
            // with 40 dots, index 0 sits at −0.475π, 4.5° right of top.
            var angle = (-0.5 + 2.0 * (index + 0.5) / count) * Math.PI;
            var x = (center.X + radius * Math.Cos(angle) - side / 2) / 2d;
            var y = (center.Y + radius * Math.Sin(angle) - side / 2) / 2d;
            // The dot's corner is halved, rounded and doubled, so every dot lands on even pixels.
            rects.Add(new Rect(PixelDrawing.Round(x) * 2, PixelDrawing.Round(y) * 2, side, side));
        }
        return rects;
    }

    private void DrawRing(DrawingContext context)
    {
        var center = new Point(320, 262);
        // Radius snaps to multiples of 4 between 80 and 112; Breath 0.5 gives Round(24) × 4 = 96.
        var radius = PixelDrawing.Round((80 + 32 * session.Breath) / 4) * 4;
        PixelDrawing.Fill(context, RingDots(center, radius, 40, 4, 0, 40), RingColor.Opacity(0.4));
    }

    private void DrawBed(DrawingContext context, Avalonia.Size size)
    {
        var wood = ColorExtensions.Rgb(0.42, 0.27, 0.24);
        var woodLight = ColorExtensions.Rgb(0.52, 0.35, 0.3);
        // A dark floor from y 360, topped by a lighter 4-px line.
        PixelDrawing.Fill(context, new Rect(0, 360, size.Width, 80), ColorExtensions.Hex(0x111A2C));
        PixelDrawing.Fill(context, new Rect(0, 360, size.Width, 4), ColorExtensions.Hex(0x1C2A42));

        var frame = new Rect(170, 262, 300, 110);
        PixelDrawing.DrawBox(context, frame, 4, wood, WoodLine, woodLight, null, false);
        // The inner panel is inset 16 px on every side of the frame.
        PixelDrawing.DrawBox(context, frame.Deflate(16), 4, woodLight, WoodLine, null, wood, false);

        var foot = new Rect(230, 290, 180, 40);
        PixelDrawing.DrawBox(context, foot, 4, ColorExtensions.Hex(0xE4EAF2), ColorExtensions.Hex(0x6A7A96),
            Colors.White, ColorExtensions.Hex(0xC4CEDD), false);
    }

    /// <summary>The blanket as 10-px columns whose top edge arches up with each breath; with
    /// <paramref name="hem"/> set, only an 8-px strip along that edge.</summary>
    private System.Collections.Generic.List<Rect> BlanketShape(double top, double bottom, double minX, double width, bool hem)
    {
        // Lift takes the values 0 to 3 px and deepens the arch as the breath fills.
        var lift = PixelDrawing.Round(session.Breath * 3);
        var rects = new System.Collections.Generic.List<Rect>();
        for (var x = minX; x < minX + width; x += 10)
        {
            var big = (x + 5 - minX) / width;
            // The parabola 2·big·(1 − big) is 0 at the edges and 0.5 at the middle. With top 306
            // and lift 0, the first column (big ≈ 0.015) lands at y 320 and a middle column at
            // 306; lift 3 raises the middle to 304.
            var y = PixelDrawing.Round((top + 14 - 2 * big * (1 - big) * (28 + lift)) / 2) * 2;
            rects.Add(new Rect(x, y, 10, hem ? 8 : bottom - y));
        }
        return rects;
    }

    /// <summary>The critter standing on its base point, grown by the breath about its feet.</summary>
    private void DrawFenneFen(DrawingContext context)
    {
        var size = BuddySprite.SizeFor(Cell);
        var grow = Matrix.CreateTranslation(-fennefenBase.X, -fennefenBase.Y) * Matrix.CreateScale(session.Scale, session.Scale)
            * Matrix.CreateTranslation(fennefenBase.X, fennefenBase.Y);
        using (context.PushTransform(grow))
            BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(fennefenBase.X - size.Width / 2, fennefenBase.Y - size.Height),
                Cell, session.Look);
    }

    private void DrawBlanket(DrawingContext context, Avalonia.Size size)
    {
        // The bottom extends 20 px past the arena so the blanket runs off the lower edge.
        var shape = BlanketShape(306, size.Height + 20, 150, 340, false);
        PixelDrawing.Fill(context, shape, BlanketColor);

        // Stars printed on the blanket, clipped to its shape.
        var clip = new GeometryGroup { FillRule = FillRule.NonZero };
        // The clip is built from the same column rects, so the fixed star print never shows above
        // the arching top edge.
        foreach (var rect in shape) { clip.Children.Add(new RectangleGeometry(rect)); }
        using (context.PushGeometryClip(clip))
        {
            PixelDrawing.Fill(context, BlanketStars, GoodnightArt.ColorFor('W') ?? Colors.White);
        }

        // The hem is drawn last over the top edge; its bottom argument is ignored because hem is
        // set.
        PixelDrawing.Fill(context, BlanketShape(306, 0, 150, 340, true), HemColor);
    }

    private void DrawText(DrawingContext context, Avalonia.Size size)
    {
        var asleep = session.CurrentStep == GoodnightSession.Step.Sleep;
        // The headline grows from 4 to 5 px per pixel once asleep, which still falls inside play
        // during the final 5 s.
        context.DrawPixelText(session.Headline, new Point(size.Width / 2, 52),
            asleep ? 5 : 4, TextColor, null, ShadowColor);

        if (session.CurrentStep is GoodnightSession.Step.Inhale or GoodnightSession.Step.Hold or GoodnightSession.Step.Exhale)
        {
            context.DrawPixelText($"{session.StepRemaining}", new Point(size.Width / 2, 88), 2, Colors.White.Opacity(0.55));
        }

        // Five stars across, filling in breath by breath and staying full at the end.
        var filled = asleep ? GoodnightSession.Cycles : session.Cycle;
        for (var index = 0; index < GoodnightSession.Cycles; index++)
        {
            // Five stars 24 px apart, starting 48 px left of centre.
            var x = size.Width / 2 - 48 + index * 24;
            var done = index < filled;
            // The current breath's star is lit only during a breathing step: full while Breath is
            // above 0.5, 0.6 otherwise; future stars sit at 0.25.
            var current = index == filled && session.CurrentStep != GoodnightSession.Step.Settle && !asleep;
            var alpha = done ? 1 : current ? (session.Breath > 0.5 ? 1.0 : 0.6) : 0.25;
            using (context.PushOpacity(alpha)) { context.DrawPixels(GoodnightArt.TinyStar, new Point(x, 112), 3, true, GoodnightArt.ColorFor); }
        }
    }

    /// <summary>Z's drifting up and fading in and out once the FenneFen is asleep.</summary>
    private void DrawZs(DrawingContext context)
    {
        // The Z's wait until the 1.6 s yawn is over.
        if (session.CurrentStep != GoodnightSession.Step.Sleep || session.SleepTime <= 1.6) { return; }
        var anchor = new Point(370, 230);
        for (var index = 0; index < 4; index++)
        {
            // Each Z cycles every 2 s, and the four are staggered a quarter cycle apart. At
            // SleepTime 2.6, Z 0 has phase 0.5: y = 230 − 60 = 170, alpha 1, size 3.
            var t = (session.SleepTime - 1.6) * 0.5 + index / 4.0;
            var phase = t % 1;
            var x = PixelDrawing.Round((anchor.X + phase * 70 + Math.Sin(phase * 7 + index) * 8) / 2d) * 2;
            var y = PixelDrawing.Round((anchor.Y - phase * 120) / 2d) * 2;
            // Opacity fades in and out with sin(phase·π), snapped to thirds: 0, 1/3, 2/3 or 1.
            var alpha = PixelDrawing.Round(Math.Sin(phase * Math.PI) * 3d) / 3;
            using (context.PushOpacity(alpha))
            {
                context.DrawPixelText("Z", new Point(x, y), 2 + Math.Floor(phase * 3), RingColor);
            }
        }
    }
}
