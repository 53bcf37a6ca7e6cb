/*
 * Runs a repeat-the-pattern round loop and draws it. SimonSession is a time-driven state machine:
 * Update moves it from Intro through Showing, where one random pad is added and the whole sequence
 * is played back, to Input, where Tap or a timeout decides Success or Wrong. Success starts the
 * next, longer playback, and Wrong ends the game through Finish. All timing compares Elapsed
 * against stored timestamps instead of counting down. SimonBoard reads only the session's public
 * state each frame, and Critters supplies the arrow and cross bitmaps drawn on the pads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Remember it, repeat it, watch for the echo round. Every fifth round is an
/// echo round that plays faster. Each press has a visible time window that
/// shrinks as the rounds go on.
/// </summary>
public sealed class SimonSession : GameSession
{
    /// <summary>
    /// Intro and Success are short pauses before StartPlayback. Showing plays the sequence back.
    /// Input waits for presses. Wrong holds for 1.6 s and then finishes the game.
    /// </summary>
    public enum Stage { Intro, Showing, Input, Success, Wrong }

    public readonly record struct Popup(string Text, Point Point, double Born);
    /// <summary>
    /// Velocity is in pixels per second. Color is a pad index, used later to pick that pad's dark
    /// colour.
    /// </summary>
    public struct Spark { public Point Point; public Vector Velocity; public int Color; public double Born; }

    /// <summary>
    /// One value per pad index, passed along with the note sound whenever that pad lights.
    /// </summary>
    public static readonly int[] Notes = [0, 2, 4, 7];
    public Random Rng { get; set; } = Random.Shared;

    public List<int> Sequence { get; private set; } = [];
    public Stage CurrentStage { get; private set; }
    public int InputIndex { get; private set; }
    /// <summary>
    /// Lit is the pad drawn lit until LitUntil. LastLook keeps the most recently lit pad so the
    /// buddy can keep facing it between playback beats.
    /// </summary>
    public int? Lit { get; private set; }
    public double LitUntil { get; private set; }
    public double StageTime { get; private set; }
    /// <summary>
    /// playIndex is the next sequence position to play during Showing, and nextBeat is the Elapsed
    /// time at which it may light.
    /// </summary>
    private int playIndex;
    private double nextBeat;
    public int? WrongPad { get; private set; }
    public int? LastLook { get; private set; }
    /// <summary>
    /// Deadline is the absolute Elapsed time by which the next press must land. Each correct press
    /// moves it PressWindow further on.
    /// </summary>
    public double Deadline { get; private set; }
    public bool TimedOut { get; private set; }
    public List<Spark> Sparks { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    /// <summary>
    /// Starts far in the past, so Shimmering stays false until an echo round is cleared.
    /// </summary>
    public double ShimmerFrom { get; private set; } = -10;

    public SimonSession(MiniGame game) : base(game) { }

    /// <summary>
    /// Math.Max keeps the label at round 1 before the first pad has been added.
    /// </summary>
    public override string Status => $"Round {Math.Max(1, Sequence.Count)}";
    public override string OverTitle => Score >= 10 ? "Sharp memory" : "Oops";

    public override bool BoardShowsScore => true;

    public override string? OverDetail
    {
        get
        {
            int number = Math.Max(1, Sequence.Count);
            if (TimedOut) return $"Too slow on round {number}";
            // WrongPad is null after a timeout, so only a wrong press reaches this branch. For
            // example, expecting pad 1 and getting pad 3 reads "Round 4 went right, not left".
            if (WrongPad is int chosen && InputIndex >= 0 && InputIndex < Sequence.Count)
                return $"Round {number} went {Direction(Sequence[InputIndex])}, not {Direction(chosen)}";
            return null;
        }
    }

    /// <summary>
    /// The index order up, right, down, left matches PadCenter, KeyDown and the Critters shapes. An
    /// index outside 0 to 3 throws.
    /// </summary>
    public static string Direction(int pad) => (new[] { "up", "right", "down", "left" })[pad];

    public override Control Board() => new SimonBoard(this);

    // ---------- Layout ---------------------------------------------------

    public Point Center => new(Arena.Width / 2, Arena.Height / 2);
    /// <summary>
    /// Pads sit 128 px above and below the centre and 168.96 px to each side. Even after Press
    /// inflates them by 6 px, the pads do not overlap.
    /// </summary>
    public Point PadCenter(int index) => index switch
    {
        0 => new Point(Center.X, Center.Y - 128),
        1 => new Point(Center.X + 168.96, Center.Y),
        2 => new Point(Center.X, Center.Y + 128),
        _ => new Point(Center.X - 168.96, Center.Y),
    };
    public Size PadSize => new(150, 104);

    public Rect PadRect(int index)
    {
        Point center = PadCenter(index);
        return new Rect(center.X - PadSize.Width / 2, center.Y - PadSize.Height / 2, PadSize.Width, PadSize.Height);
    }

    /// <summary>
    /// Rounds 5, 10, 15 and so on. This reads the current sequence length, so during Success it
    /// describes the round just cleared.
    /// </summary>
    public bool IsEcho => Sequence.Count >= 5 && Sequence.Count % 5 == 0;

    // ---------- Rules ------------------------------------------------------

    public double Interval
    {
        get
        {
            int n = Sequence.Count;
            // Rounds 1 to 4 use 0.45 s. After that the beat shrinks 0.028 s per round from 0.62,
            // for example 0.368 s at round 9, and reaches the 0.26 s floor at round 13.
            double seconds = n < 5 ? 0.45 : Math.Max(0.26, 0.62 - n * 0.028);
            // Echo rounds play at three quarters speed within the same floor. Round 5 gives 0.48 ×
            // 0.75 = 0.36 s, and round 10 gives 0.255, raised to 0.26.
            return IsEcho ? Math.Max(0.26, seconds * 0.75) : seconds;
        }
    }

    public bool Shimmering(int pad)
    {
        double age = Elapsed - ShimmerFrom;
        // For one second after ShimmerFrom, the lit pad cycles 0, 1, 2, 3 every eighth of a
        // second, so each pad flashes twice.
        return age >= 0 && age < 1 && (int)(age * 8) % 4 == pad;
    }

    /// <summary>
    /// Round 1 allows 3.6 s per press, dropping 0.12 s each round. Round 6 allows 3.0 s, and from
    /// round 16 on it stays at 1.8 s.
    /// </summary>
    public double PressWindow => Math.Max(1.8, 3.6 - Math.Max(0, Sequence.Count - 1) * 0.12);

    /// <summary>
    /// Fraction of the current press window left, clamped to 0 to 1. Outside Input it reads full.
    /// </summary>
    public double WindowLeft => CurrentStage != Stage.Input ? 1
        : Math.Min(1.0, Math.Max(0, (Deadline - Elapsed) / PressWindow));

    // ---------- Stages -----------------------------------------------------

    public override void Prepare()
    {
        // Only acts while the base phase is Prepare. It shows an empty Intro without resetting
        // timers, which SetUp does.
        if (Phase != GamePhase.Prepare) return;
        CurrentStage = Stage.Intro;
        Sequence = [];
        Lit = null;
    }

    public override void SetUp()
    {
        Sequence = [];
        InputIndex = 0;
        Lit = null;
        LitUntil = 0;
        Sparks = [];
        Popups = [];
        WrongPad = null;
        LastLook = null;
        Deadline = 0;
        TimedOut = false;
        playIndex = 0;
        nextBeat = 0;
        ShimmerFrom = -10;
        // Enter stamps StageTime, so the Intro pause of 0.5 s counts from here.
        Enter(Stage.Intro);
    }

    private void Enter(Stage next)
    {
        CurrentStage = next;
        StageTime = Elapsed;
    }

    private void StartPlayback()
    {
        // Each round adds exactly one random pad and keeps the earlier ones, so the pattern only
        // grows.
        Sequence.Add(Rng.Next(0, 4));
        int n = Sequence.Count;
        // On the rounds that get an announcement, the popup list is cleared first so the new popup
        // stands alone.
        if (n % 5 == 0 || n == 9 || n == 13) Popups.Clear();
        if (n % 5 == 0)
        {
            Popups.Add(new Popup("Echo round", new Point(Center.X, Center.Y - 54), Elapsed));
            SoundPlayer.Shared.Play(GameSound.Go);
        }
        else if (n == 13)
        {
            Popups.Add(new Popup("Top speed", new Point(Center.X, Center.Y - 54), Elapsed));
            SoundPlayer.Shared.Play(GameSound.Go);
        }
        else if (n == 9)
        {
            Popups.Add(new Popup("Faster", new Point(Center.X, Center.Y - 54), Elapsed));
            SoundPlayer.Shared.Play(GameSound.Go);
        }
        playIndex = 0;
        // The first note waits 0.55 s. InputIndex is reset so the player starts from the beginning
        // again.
        nextBeat = Elapsed + 0.55;
        InputIndex = 0;
        Enter(Stage.Showing);
    }

    private void Light(int pad, double duration)
    {
        Lit = pad;
        LastLook = pad;
        LitUntil = Elapsed + duration;
        SoundPlayer.Shared.Play(GameSound.Note, Notes[pad]);
    }

    // ---------- Update -----------------------------------------------------

    public override void Update(double dt)
    {
        // Lit clears on the first update after LitUntil.
        if (Lit is not null && Elapsed >= LitUntil) Lit = null;
        for (int i = 0; i < Sparks.Count; i++)
        {
            Spark spark = Sparks[i];
            spark.Point = new Point(spark.Point.X + spark.Velocity.X * dt, spark.Point.Y + spark.Velocity.Y * dt);
            // Gravity of 260 px/s² pulls sparks down, since Avalonia's Y axis points downward.
            spark.Velocity = new Vector(spark.Velocity.X, spark.Velocity.Y + 260 * dt);
            Sparks[i] = spark;
        }
        // Sparks live 0.7 s and popups 1 s. The board stops drawing popups earlier, at 0.85 s.
        Sparks.RemoveAll(spark => Elapsed - spark.Born > 0.7);
        Popups.RemoveAll(popup => Elapsed - popup.Born > 1.0);

        double sinceStage = Elapsed - StageTime;
        switch (CurrentStage)
        {
            case Stage.Intro:
                if (sinceStage > 0.5) StartPlayback();
                break;
            case Stage.Showing:
                if (Elapsed < nextBeat) break;
                if (playIndex < Sequence.Count)
                {
                    // The pad stays lit for 68% of the beat, leaving a dark gap before the next
                    // one. At 0.45 s that is about 0.31 s lit.
                    Light(Sequence[playIndex], Interval * 0.68);
                    playIndex += 1;
                    nextBeat = Elapsed + Interval;
                }
                else if (Lit is null)
                {
                    Enter(Stage.Input);
                    Deadline = Elapsed + PressWindow;
                    LastLook = null;
                }
                break;
            case Stage.Input:
                // A timeout goes through the same Miss path as a wrong pad. WrongPad stays null,
                // which OverDetail and DrawPad both rely on.
                if (Elapsed >= Deadline)
                {
                    TimedOut = true;
                    Miss(null);
                }
                break;
            case Stage.Success:
                // Echo rounds linger 1 s so the shimmer and the fanfare can play out.
                if (sinceStage > (IsEcho ? 1.0 : 0.55)) StartPlayback();
                break;
            case Stage.Wrong:
                if (sinceStage > 1.6) Finish();
                break;
        }
    }

    // ---------- Input ----------------------------------------------------

    public override void KeyDown(GameKey key)
    {
        switch (key.Kind)
        {
            case GameKeyKind.Up: Tap(0); break;
            case GameKeyKind.Right: Tap(1); break;
            case GameKeyKind.Down: Tap(2); break;
            case GameKeyKind.Left: Tap(3); break;
        }
    }

    public override void Press(Point point)
    {
        for (int index = 0; index < 4; index++)
        {
            // The first pad whose area, grown by 6 px on each side, contains the point takes the
            // press. Points outside every pad are ignored.
            if (PadRect(index).Inflate(6).Contains(point)) { Tap(index); return; }
        }
    }

    private void Tap(int pad)
    {
        // Presses during playback, pauses or after a miss are dropped. In Input, InputIndex is
        // always below Sequence.Count, so the lookup cannot overrun.
        if (CurrentStage != Stage.Input) return;
        if (Sequence[InputIndex] == pad)
        {
            Light(pad, 0.22);
            Burst(PadCenter(pad), pad);
            InputIndex += 1;
            // Each correct press restarts the full window instead of adding to the time that is
            // left.
            Deadline = Elapsed + PressWindow;
            if (InputIndex == Sequence.Count)
            {
                // Score becomes the number of pads in the cleared round, which equals the count of
                // rounds cleared.
                Score = Sequence.Count;
                Popups.Add(new Popup(IsEcho ? "Echo" : $"Round {Score}", new Point(Center.X, Center.Y - 54), Elapsed));
                SoundPlayer.Shared.Play(IsEcho ? GameSound.Fanfare : GameSound.Points);
                if (IsEcho)
                {
                    ShimmerFrom = Elapsed;
                    for (int index = 0; index < 4; index++) Burst(PadCenter(index), index);
                }
                Enter(Stage.Success);
            }
        }
        else
        {
            Miss(pad);
        }
    }

    private void Miss(int? pad)
    {
        WrongPad = pad;
        // The expected pad is lit for the same 1.6 s that Wrong waits before Finish, so the answer
        // stays visible until the game ends.
        Lit = Sequence[InputIndex];
        LastLook = Sequence[InputIndex];
        LitUntil = Elapsed + 1.6;
        SoundPlayer.Shared.Play(GameSound.Wrong);
        Enter(Stage.Wrong);
    }

    private void Burst(Point point, int color)
    {
        // Each burst adds 12 sparks in random directions at 90 to 220 px/s, with an extra 80 px/s
        // upward kick.
        for (int i = 0; i < 12; i++)
        {
            double angle = Rng.NextDouble() * Math.PI * 2;
            double speed = 90 + Rng.NextDouble() * 130;
            Sparks.Add(new Spark
            {
                Point = point,
                Velocity = new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed - 80),
                Color = color,
                Born = Elapsed,
            });
        }
    }

    // ---------- Pose -------------------------------------------------------

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        double age = Elapsed - StageTime;
        switch (CurrentStage)
        {
            case Stage.Wrong:
                pose.Eyes = EyeStyle.Angry;
                pose.Mouth = MouthStyle.Frown;
                pose.Fume = true;
                // The body shifts only in the first 0.3 s after the miss.
                pose.BodyShift = age < 0.3 ? 1 : 0;
                return pose;
            case Stage.Success:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.Up;
                // The body hops up and back down every eighth of a second.
                pose.BodyShift = (int)(age * 8) % 2 == 0 ? -1 : 0;
                pose.Blush = true;
                return pose;
            case Stage.Input:
                pose.Mouth = MouthStyle.Small;
                // Blinks for 0.12 s out of every 3.2 s.
                pose.Eyes = Elapsed % 3.2 < 0.12 ? EyeStyle.Blink : EyeStyle.Normal;
                break;
            default:
                pose.Mouth = MouthStyle.Smile;
                break;
        }

        // Faces the lit pad. During Showing it falls back to the last lit pad, so the gaze holds
        // between beats. Arms rise only while the buddy is showing the pattern.
        switch (Lit ?? (CurrentStage == Stage.Showing ? LastLook : null))
        {
            case 0: pose.LookY = -1; pose.RaiseLeft = pose.RaiseRight = CurrentStage == Stage.Showing; break;
            case 1: pose.LookX = 1; pose.RaiseRight = CurrentStage == Stage.Showing; break;
            case 2: pose.LookY = 1; break;
            case 3: pose.LookX = -1; pose.RaiseLeft = CurrentStage == Stage.Showing; break;
        }
        return pose;
    }

    public string Banner => CurrentStage switch
    {
        Stage.Intro or Stage.Showing => (IsEcho && CurrentStage == Stage.Showing ? "Echo, watch fast" : "Watch " + PetName.Current),
        Stage.Input => "Your turn",
        Stage.Success => "Nice",
        _ => TimedOut ? "Too slow" : "Not that one",
    };
}

public sealed class SimonBoard : PixelControl
{
    private readonly SimonSession session;

    public SimonBoard(SimonSession session)
    {
        this.session = session;
        // The control takes the session's arena size, and pad positions are computed from that
        // same size.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }

    /// <summary>The pads sit on an intact box so the room never exposes the host drawing between them.</summary>
    public override void Render(DrawingContext context)
    {
        var size = new Size(session.Arena.Width, session.Arena.Height);
        context.FillRectangle(PixelPaint.Brush(Arcade.Paper), new Rect(size));
        // Drawing order sets layering: the background, then the pads, the buddy and the sparks,
        // with popups and the banner on top.
        for (int index = 0; index < 4; index++) DrawPad(context, index);
        DrawCenter(context);
        DrawSparks(context);
        foreach (SimonSession.Popup popup in session.Popups)
        {
            double age = session.Elapsed - popup.Born;
            if (age >= 0.85) continue;
            // Popups rise 4 px in their first tenth of a second, then 8 px, and stop drawing at
            // 0.85 s.
            double lift = age < 0.1 ? 4 : 8;
            PixelDrawing.DrawPixelText(context, popup.Text,
                new Point(popup.Point.X, popup.Point.Y + 16 - lift), 3, Arcade.Ink, UnitPoint.Center, Arcade.Paper);
        }
        if (session.Phase == GamePhase.Playing) DrawBanner(context, size);
    }

    private void DrawSparks(DrawingContext context)
    {
        var groups = new Dictionary<int, List<Rect>>();
        foreach (SimonSession.Spark spark in session.Sparks)
        {
            SimonSession.Spark s = spark;
            double size = session.Elapsed - s.Born < 0.35 ? 6 : 4;
            // Positions snap to the nearest even pixel to match the 2 px art grid.
            double x = Math.Round(s.Point.X / 2, MidpointRounding.AwayFromZero) * 2;
            double y = Math.Round(s.Point.Y / 2, MidpointRounding.AwayFromZero) * 2;
            // Sparks are grouped by pad colour, so each colour needs only one fill call.
            if (!groups.TryGetValue(s.Color, out List<Rect>? rects)) groups[s.Color] = rects = [];
            rects.Add(new Rect(x - size / 2, y - size / 2, size, size));
        }
        // Sparks use the darker shade of their source pad.
        foreach (var (index, rects) in groups) PixelPaint.FillRects(context, rects, Darks[index]);
    }

    // ---------- Pads -----------------------------------------------------

    public static readonly Color[] Colors =
    [
        ColorExtensions.Hex(0xD9574B), ColorExtensions.Hex(0x4F80CF), ColorExtensions.Hex(0x56A25A), ColorExtensions.Hex(0xE7C64A),
    ];

    private static readonly Color[] Lights =
    [
        ColorExtensions.Hex(0xF29186), ColorExtensions.Hex(0x8DB4EE), ColorExtensions.Hex(0x92D18C), ColorExtensions.Hex(0xF8E38D),
    ];

    private static readonly Color[] Darks =
    [
        ColorExtensions.Hex(0x9E3A31), ColorExtensions.Hex(0x345A99), ColorExtensions.Hex(0x3A733E), ColorExtensions.Hex(0xB0912C),
    ];

    private void DrawPad(DrawingContext context, int index)
    {
        SimonSession session = this.session;
        // A pad lights on playback, on a correct press, on the expected pad after a miss, and
        // during an echo shimmer.
        bool lit = session.Lit == index || session.Shimmering(index);
        // The cross appears only on the pad the player wrongly chose. After a timeout WrongPad is
        // null, so no cross is drawn.
        bool miss = session.CurrentStage == SimonSession.Stage.Wrong && session.WrongPad == index;
        Rect rect = session.PadRect(index);
        double growth = lit ? 6 : 0;
        Rect bounds = rect.Inflate(growth);
        // Intro and Showing are the watching stages. While the player watches, unlit pads are
        // drawn at half strength.
        bool available = session.CurrentStage == SimonSession.Stage.Intro
            || session.CurrentStage == SimonSession.Stage.Showing;
        Color color = lit ? Lights[index] : Colors[index];

        PixelDrawing.DrawPixelBox(context, bounds, 4, Arcade.Paper, Arcade.Outline, false, null, null, true);
        double alpha = !lit && available ? 0.5 : 1;
        PixelDrawing.DrawPixelBox(context, bounds, 4, color.Opacity(alpha),
            Avalonia.Media.Colors.Transparent, lit: true,
            fill: (lit ? Avalonia.Media.Colors.White.Opacity(0.7) : Lights[index]).Opacity(alpha),
            border: Darks[index].Opacity(alpha));
        if (lit)
        {
            // The outline ring sits 6 px outside the pad on three sides and 10 px below it.
            var ring = new Rect(bounds.X - 6, bounds.Y - 6, bounds.Width + 12, bounds.Height + 16);
            // EvenOdd turns the outer notched box minus the one shrunk by 2 px into a 2 px frame.
            var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
            geometry.Children.Add(PixelBox.Notched(ring, 2));
            geometry.Children.Add(PixelBox.Notched(ring.Deflate(2), 2));
            context.DrawGeometry(PixelPaint.Brush(Arcade.Ink), null, geometry);
        }

        if (miss)
        {
            PixelDrawing.DrawPixels(context, Critters.Cross, rect.Center, 5, center: true, colorFor: Critters.ColorFor);
            return;
        }
        string[] shape = index switch { 0 => Critters.Up, 1 => Critters.Right, 2 => Critters.Down, _ => Critters.Left };
        // Arrows show fully when lit, faintly while watching, and at 0.6 otherwise. This is
        // multiplied by the pad alpha.
        double opacity = lit ? 1 : (available ? 0.35 : 0.6);
        using (context.PushOpacity(opacity * alpha))
            PixelDrawing.DrawPixels(context, shape, new Point(rect.Center.X, rect.Center.Y + 2), 5,
                center: true, colorFor: Critters.ColorFor);
    }

    // ---------- Centre buddy and lower rail --------------------------------

    private void DrawCenter(DrawingContext context)
    {
        Point point = session.Center;
        // The buddy bobs up to 2 px either way, rounded to whole pixels.
        double bob = Math.Round(Math.Sin(session.Elapsed * 3) * 2, MidpointRounding.AwayFromZero);
        context.FillRectangle(PixelPaint.Brush(Arcade.Rule), new Rect(point.X - 30, point.Y + 36, 60, 4));
        BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(point.X, point.Y + 4 + bob), 5, true, session.Look);
    }

    private void DrawBanner(DrawingContext context, Size size)
    {
        Color banner = session.CurrentStage == SimonSession.Stage.Wrong ? Arcade.Bad : Arcade.Ink;
        PixelDrawing.DrawPixelText(context, session.Banner, new Point(18, 24), 2, banner, UnitPoint.Leading);

        if (session.CurrentStage != SimonSession.Stage.Input) return;
        int count = session.Sequence.Count;
        // Progress dots are 8 px wide with 4 px gaps, and the row is capped at the board width
        // minus 40. For 3 pads, the width is 24 + 8 = 32.
        double width = Math.Min(count * 8 + Math.Max(0, count - 1) * 4, size.Width - 40);
        // The spacing is floored to an even number. For 3 pads it is floor((32 − 8) / 2 / 2) × 2 =
        // 12. A single dot gets a spacing of 0.
        double step = count > 1 ? Math.Floor((width - 8) / (count - 1) / 2) * 2 : 0;
        // Dot positions are pixel-snapped so the ticks align with the whole pixels around them.
        double start = Math.Round((size.Width / 2 - width / 2) / 2, MidpointRounding.AwayFromZero) * 2;
        var hit = new List<Rect>();
        var pending = new List<Rect>();
        for (int index = 0; index < count; index++)
        {
            var dot = new Rect(start + index * step, size.Height - 20, 8, 8);
            // Dots for pads already pressed in this round are green. The rest are grey.
            if (index < session.InputIndex) hit.Add(dot);
            else pending.Add(dot);
        }
        PixelPaint.FillRects(context, pending, Arcade.Rule);
        PixelPaint.FillRects(context, hit, Arcade.Good);

        // The timing bar fills again with every correct key rather than running once, and goes red close to the wire.
        var track = new Rect(size.Width - 146, 18, 128, 12);
        PixelDrawing.DrawPixelBox(context, track, 2, Arcade.PaperDeep);
        var inner = track.Deflate(4);
        double left = session.WindowLeft;
        // The inner bar is 120 px wide, and the fill is floored to even pixels. With half the
        // window left, 60 px is filled.
        double fill = Math.Floor(inner.Width * left / 2) * 2;
        if (fill > 0) context.FillRectangle(PixelPaint.Brush(left > 0.35 ? Arcade.Ink : Arcade.Bad),
            new Rect(inner.X, inner.Y, fill, inner.Height));
    }
}

/// <summary>Arrow and cross patterns for the pads, precomputed once.</summary>
internal static class Critters
{
    public static readonly string[] Up =
    [
        "....W....",
        "...WWW...",
        "..WWWWW..",
        ".WWWWWWW.",
        "WWWWWWWWW",
        "...WWW...",
        "...WWW...",
        "...WWW...",
    ];

    /// <summary>
    /// Transposing turns the upward arrow's columns into rows, which puts the tip on the left edge.
    /// </summary>
    public static readonly string[] Left = Transpose(Up);
    /// <summary>
    /// Reversing each transposed row mirrors the left arrow into a right arrow.
    /// </summary>
    public static readonly string[] Right = Transpose(Up).Select(row => new string(row.Reverse().ToArray())).ToArray();
    public static readonly string[] Down = Enumerable.Reverse(Up).ToArray();

    public static readonly string[] Cross =
    [
        "WW....WW",
        "WWW..WWW",
        ".WWWWWW.",
        "..WWWW..",
        "..WWWW..",
        ".WWWWWW.",
        "WWW..WWW",
        "WW....WW",
    ];

    public static string[] Transpose(string[] rows)
    {
        // Uses the first row's length as the width for all rows. An empty array gives an empty
        // result.
        int width = rows.Length == 0 ? 0 : rows[0].Length;
        return [.. Enumerable.Range(0, width).Select(x => new string([.. rows.Select(row => row[x])]))];
    }

    /// <summary>
    /// Only 'W' has a colour, white. Every other character maps to null.
    /// </summary>
    public static Color? ColorFor(char key) => key == 'W' ? Colors.White : null;
}
