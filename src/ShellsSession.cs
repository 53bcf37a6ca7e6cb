/*
 * Runs one shell game as a timed state machine that Update drives through Placing, Shuffling,
 * Choosing and Reveal, then either a new round or Finish once lives reach zero. Slots maps screen
 * positions to cup ids, and CookieCup names a cup id, so the cookie follows its cup as honest
 * swaps reorder Slots while feints leave it alone. Round sets the cup count, the swap speed and
 * count, the pick window and the score per find. Read-only helpers such as CupX, CupHop, CupLift,
 * CookieFlight, Pose and Banner turn the stage and the seconds since Enter into positions and
 * buddy poses for the board. Press and KeyDown act only while Choosing and both go through Pick; a
 * timeout goes through TooSlow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Cup-and-cookie memory — the Gambol's shuffling shells.</summary>
public sealed class ShellsSession : GameSession
{
    public enum Stage { Placing, Shuffling, Choosing, Reveal }

    public ShellsSession(MiniGame game) : base(game) { }

    /// <summary>
    /// Every random choice is drawn from this one generator, so a seeded Random repeats the same
    /// cookie cup, swaps, feints and crumbs: the cookie cup, the swap pairs, feints and crumb
    /// spray.
    /// </summary>
    public Random Rng { get; set; } = new();
    /// <summary>Three cups; a fourth joins at round 8.</summary>
    public int CupCount => Round < 8 ? 3 : 4;
    /// <summary>
    /// Both layouts are centred on x = 320, spaced 120 apart for four cups and 150 apart for three.
    /// A new array is built on each read.
    /// </summary>
    public double[] SlotXs => CupCount == 4
        ? new[] { 140.0, 260, 380, 500 }
        : new[] { 170.0, 320, 470 };
    public double TableY => 338;
    public double CupPixel => 6;

    /// <summary>
    /// Change this only through Enter, which also stamps StageTime; Since and every stage timer
    /// depend on that pair.
    /// </summary>
    public Stage CurrentStage { get; private set; } = Stage.Placing;
    public double StageTime { get; private set; }
    public int Round { get; private set; } = 1;
    public int Lives { get; private set; } = 3;
    /// <summary>Slot order left to right, holding cup ids.</summary>
    public List<int> Slots { get; private set; } = new();
    /// <summary>The cup hiding the cookie (id doesn't change with positions).</summary>
    public int CookieCup { get; private set; }
    public List<Swap> Swaps { get; private set; } = new();
    public int SwapIndex { get; private set; }
    public double SwapStart { get; private set; }
    public int? Chosen { get; private set; }
    public bool Correct { get; private set; }
    public List<Popup> Popups { get; private set; } = new();
    public List<Crumb> Crumbs { get; private set; } = new();
    /// <summary>The pick timed out (distinct from a wrong cup).</summary>
    public bool TimedOut { get; private set; }
    /// <summary>Consecutive correct picks with no miss — four earns back a heart.</summary>
    public int CleanStreak { get; private set; }

    public override string Status => $"Round {Round}";
    public override string OverTitle => "Out of lives";
    public override string OverDetail => $"Reached round {Round}";

    /// <summary>Seconds a swap takes — faster each round.</summary>
    public double SwapDuration => Math.Max(0.26, 0.55 - (Round - 1) * 0.04);
    /// <summary>How many swaps a round blurs into.</summary>
    public int SwapCount => Math.Min(20, 3 + Round * 2);
    /// <summary>Choosing window for a round: tighter as rounds rise.</summary>
    public double ChooseWindow => Math.Max(2.5, 6.0 - (Round - 1) * 0.35);
    /// <summary>Choosing-window fraction remaining.</summary>
    public double WindowLeft => CurrentStage == Stage.Choosing
        ? Math.Min(1, Math.Max(0, 1.0 - Since / ChooseWindow)) : 1;

    // ---- rules ---------------------------------------------------------

    public override Control Board() => new ShellsBoard(this);

    /// <summary>
    /// Builds a still preview of three cups with the cookie under cup 1 in the Choosing stage, and
    /// only while the session is Ready. It calls neither StartRound nor Enter.
    /// </summary>
    public override void Prepare()
    {
        if (Phase != GamePhase.Ready) return;
        Slots = new List<int> { 0, 1, 2 };
        CookieCup = 1;
        CurrentStage = Stage.Choosing;
        Chosen = null;
    }

    /// <summary>
    /// Resets the whole run; the per-round fields are then reset by StartRound.
    /// </summary>
    public override void SetUp()
    {
        Round = 1;
        Lives = 3;
        CleanStreak = 0;
        Popups = new List<Popup>();
        Crumbs = new List<Crumb>();
        SwapStart = 0;
        StartRound();
    }

    private void Enter(Stage next)
    {
        CurrentStage = next;
        StageTime = Elapsed;
    }

    private void StartRound()
    {
        // Slots starts as the identity order, so cup ids and slot indices agree at the start of
        // each round.
        Slots = Enumerable.Range(0, CupCount).ToList();
        CookieCup = Rng.Next(0, CupCount);
        Chosen = null;
        Correct = false;
        TimedOut = false;
        // Re-arms the once-per-round hide sound fired from Update.
        thudPlayed = false;
        Swaps = new List<Swap>();
        (int A, int B)? last = null;
        for (int i = 0; i < SwapCount; i++)
        {
            // The pair is normalised to (low, high). When it repeats the previous pair, a coin
            // flip may discard it and retry the same index through i--, which makes back-to-back
            // repeats less likely without banning them.
            var (A, B) = (Rng.Next(0, CupCount), Rng.Next(0, CupCount));
            while (B == A) B = Rng.Next(0, CupCount);
            var pair = (Math.Min(A, B), Math.Max(A, B));
            if (last is (int la, int lb) && pair == (la, lb) && Rng.Next(2) == 0) { i--; continue; }
            last = pair;
            // Feints start at round 4 with a 20% chance each, and the final swap is never a feint.
            bool fake = Round >= 4 && i < SwapCount - 1 && Rng.NextDouble() < 0.2;
            Swaps.Add(new Swap(pair.Item1, pair.Item2, fake));
        }
        SwapIndex = 0;
        Enter(Stage.Placing);
    }

    /// <summary>Seconds since the current stage began.</summary>
    public double Since => Elapsed - StageTime;

    /// <summary>Placement step length — the eased first round takes a beat longer.</summary>
    public double PlaceScale => Round == 1 ? 1.0 : 1.0 / 1.4;
    /// <summary>
    /// Placement timeline in scaled units: round 1 runs at real time, later rounds 1.4 times
    /// faster, so the 1.75 mark comes at 1.75 s or 1.25 s.
    /// </summary>
    public double Placed => Since / PlaceScale;

    public override void Update(double dt)
    {
        // crumbs floating from a clean find
        for (int i = 0; i < Crumbs.Count; i++)
        {
            // Crumb is a mutable struct, so the list hands back a copy that must be written back
            // after the move. Gravity adds 420 px/s² to the downward velocity.
            var c = Crumbs[i];
            c.Point = new Point(c.Point.X + c.Velocity.X * dt, c.Point.Y + c.Velocity.Y * dt);
            c.Velocity = new Vector(c.Velocity.X, c.Velocity.Y + 420 * dt);
            Crumbs[i] = c;
        }
        // Crumbs live 1.1 s and popups 1.2 s after their Born time.
        Crumbs.RemoveAll(c => Elapsed - c.Born > 1.1);
        Popups.RemoveAll(p => Elapsed - p.Born > 1.2);

        switch (CurrentStage)
        {
            case Stage.Placing:
                // The thud at 1.35 matches the moment CupLift finishes lowering the cookie's cup
                // (1.0 + 0.35).
                if (Placed > 1.75) { SwapStart = Elapsed; Enter(Stage.Shuffling); }
                // The hide lands a beat before the board commits to moving.
                if (Placed > 1.35 && !thudPlayed) { thudPlayed = true; SoundPlayer.Shared.Play(GameSound.Thud); }
                break;
            case Stage.Shuffling:
                // The pending swap is animated for a full SwapDuration and only then committed to
                // Slots. CupX reads the uncommitted swap, so a cup ends at its new slot just as
                // progress restarts at zero.
                if (Elapsed - SwapStart >= SwapDuration)
                {
                    var sw = Swaps[SwapIndex];
                    if (!sw.Fake)
                    {
                        // The swap names cup ids, so their current slots are looked up first. A
                        // missing id maps to slot 0.
                        int ia = Math.Max(0, Slots.IndexOf(sw.A));
                        int ib = Math.Max(0, Slots.IndexOf(sw.B));
                        (Slots[ia], Slots[ib]) = (Slots[ib], Slots[ia]);
                    }
                    SwapIndex++;
                    // The next swap's clock restarts at this frame's time, so any time beyond the
                    // duration is dropped.
                    SwapStart = Elapsed;
                    // The second argument cycles through eight values, one step per completed
                    // swap.
                    SoundPlayer.Shared.Play(GameSound.Tick, SwapIndex % 8);
                    if (SwapIndex >= Swaps.Count)
                    {
                        Enter(Stage.Choosing);
                    }
                }
                break;
            case Stage.Choosing:
                if (Since >= ChooseWindow) TooSlow();
                break;
            case Stage.Reveal:
                // A find lingers 1.1 s; a miss or timeout lingers 2.0 s, which leaves room for the
                // cookie's cup to rise from 0.55 s. A miss replays the same round with a fresh
                // shuffle, while a find advances Round before the shout.
                if (Since > (Correct ? 1.1 : 2.0))
                {
                    if (Lives <= 0) Finish();
                    else
                    {
                        if (Correct) { Round++; Shout(); }
                        StartRound();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Set when the placement thud fires, so it plays once per round.
    /// </summary>
    private bool thudPlayed;

    /// <summary>
    /// Returns the cup id sitting at a slot index.
    /// </summary>
    public int SlotOf(int slot) => Slots[slot];

    /// <summary>
    /// Returns the cup's slot, or the fallback when the cup is not in Slots.
    /// </summary>
    private int SlotIndex(int cup, int fallback) =>
        Slots.IndexOf(cup) is var i && i >= 0 ? i : fallback;

    /// <summary>A cup's current screen x (tweened while it trades places).</summary>
    public double CupX(int cup)
    {
        // Falls back to treating the cup id as its slot.
        int slot = SlotIndex(cup, cup);
        var slots = SlotXs;
        double baseX = slots[slot];
        if (CurrentStage != Stage.Shuffling || SwapIndex >= Swaps.Count) return baseX;
        Swap sw = Swaps[SwapIndex];
        if (cup != sw.A && cup != sw.B) return baseX;
        int other = cup == sw.A ? sw.B : sw.A;
        double otherX = slots[SlotIndex(other, other)];
        // Honest swaps glide between positions; feints just sway in place.
        double t = sw.Fake ? Math.Sin(Math.Min(1, Math.Max(0, (Elapsed - SwapStart) / SwapDuration)) * Math.PI) * 0.4 : SwapProgress;
        return baseX + (otherX - baseX) * t;
    }

    /// <summary>0..1 progress through the current honest swap.</summary>
    public double SwapProgress
    {
        get
        {
            // Smoothstep easing 3r² − 2r³: r = 0.25 gives 0.15625 and r = 0.5 gives 0.5, so cups
            // ease in and out.
            double raw = Math.Min(1, Math.Max(0, (Elapsed - SwapStart) / SwapDuration));
            return raw * raw * (3 - 2 * raw);
        }
    }

    /// <summary>Vertical bob as a cup slides — the first cup of the pair hops
    /// over the other as they trade places.</summary>
    public double CupHop(int cup)
    {
        if (CurrentStage != Stage.Shuffling || SwapIndex >= Swaps.Count) return 0;
        var sw = Swaps[SwapIndex];
        // Screen y grows downward, so cup A rises up to 46 px while cup B dips 12 px; feints halve
        // both.
        double t = Math.Sin(SwapProgress * Math.PI) * (sw.Fake ? 0.5 : 1.0);
        if (cup == sw.A) return -t * 46;
        if (cup == sw.B) return t * 12;
        return 0;
    }

    /// <summary>How far a cup is raised off the table — for the hide and the reveal
    /// (the shell rises straight up, then comes back down).</summary>
    public double CupLift(int cup)
    {
        switch (CurrentStage)
        {
            case Stage.Placing:
                if (cup != CookieCup) return 0;
                // Rise to meet the cookie, then settle over it.
                if (Placed < 1.0) return Math.Min(1, Placed / 0.25) * 70;
                return Math.Max(0, 1 - (Placed - 1.0) / 0.35) * 70;
            case Stage.Reveal:
                // Chosen cup lifts; shows the cookie's cup after a beat on a miss.
                if (cup == Chosen) return Math.Min(1, Since / 0.22) * 64;
                if (cup == CookieCup && !Correct && Since > 0.55) return Math.Min(1, (Since - 0.55) / 0.22) * 64;
                return 0;
            case Stage.Choosing:
                // The cup under the pointer lifts a touch, for clarity.
                return Pointer is Point p && Math.Abs(p.X - CupX(cup)) < 52 && p.Y > TableY - 110 && p.Y < TableY + 10 ? 6 : 0;
        }
        return 0;
    }

    /// <summary>The cookie's position during the placement step.</summary>
    public (Point, double)? CookieFlight
    {
        get
        {
            // The cookie vanishes at Placed 0.95, once t has reached 1 and the cup starts lowering
            // from 1.0.
            if (CurrentStage != Stage.Placing || Placed >= 0.95) return null;
            Point start = new(320, 112);
            Point end = new(SlotXs[SlotIndex(CookieCup, 0)], TableY - 14);
            // t runs from 0 at Placed 0.25 to 1 at 0.95. The sine term lifts the path by up to 70
            // px at its midpoint.
            double t = Math.Min(1, Math.Max(0, (Placed - 0.25) / 0.7));
            double x = start.X + (end.X - start.X) * t;
            // A little arc as it settles.
            double y = start.Y + (end.Y - start.Y) * t - Math.Sin(t * Math.PI) * 70;
            return (new Point(x, y), 1.0);
        }
    }

    /// <summary>A press on the table: which cup sits under it, if any.</summary>
    public override void Press(Point point)
    {
        if (CurrentStage != Stage.Choosing) return;
        // The loop runs over cup ids and tests each cup's live x, and the first match wins.
        for (int i = 0; i < CupCount; i++)
        {
            double cx = CupX(i);
            if (Math.Abs(point.X - cx) < 54 && point.Y > TableY - 120 && point.Y < TableY + 16)
            {
                Pick(i);
                return;
            }
        }
    }

    public override void KeyDown(GameKey key)
    {
        if (CurrentStage != Stage.Choosing) return;
        // Keys name screen slots and Slots turns them into cup ids. Down picks slot 2 with four
        // cups and slot 1 with three, the same as Up; Right always picks the last slot.
        if (key == GameKey.Left || key == GameKey.Letter('1')) Pick(Slots[0]);
        else if (key == GameKey.Up || key == GameKey.Letter('2')) Pick(Slots[1]);
        else if (key == GameKey.Down) Pick(Slots[CupCount == 4 ? 2 : 1]);
        else if (key == GameKey.Letter('3')) Pick(Slots[2]);
        else if (key == GameKey.Letter('4') && CupCount == 4) Pick(Slots[3]);
        else if (key == GameKey.Right) Pick(Slots[CupCount - 1]);
    }

    private void Shout()
    {
        // This runs after Round++, so it announces the round about to start: 4 is the first round
        // with feints and 8 the first with four cups.
        string? shout = Round switch
        {
            3 or 5 or 7 => "Faster",
            4 => "Watch for tricks",
            8 => "Four cups",
            10 => "Top speed",
            _ => null,
        };
        if (shout is null) return;
        Popups.Add(new Popup(shout, new Point(320, 244), Elapsed, true));
        SoundPlayer.Shared.Play(GameSound.Go);
    }

    private void TooSlow()
    {
        CleanStreak = 0;
        Chosen = null;
        Correct = false;
        // Lets Banner tell a timeout from a wrong cup.
        TimedOut = true;
        Lives--;
        SoundPlayer.Shared.Play(GameSound.Wrong);
        if (Lives <= 0) SoundPlayer.Shared.Play(GameSound.Lose);
        Enter(Stage.Reveal);
    }

    private void Pick(int cup)
    {
        Chosen = cup;
        Correct = (cup == CookieCup);
        double cx = CupX(cup);
        if (Correct)
        {
            // The reward grows with the round, e.g. round 3 pays 150.
            int gain = 50 * Round;
            Score += gain;
            Popups.Add(new Popup($"+{gain}", new Point(cx, TableY + 40), Elapsed, true));
            SoundPlayer.Shared.Play(GameSound.Correct);
            CleanStreak++;
            // Any miss zeroes the streak, so a heart comes back only after four straight finds
            // following the last loss, never past 3 lives.
            if (CleanStreak >= 4 && Lives < 3)
            {
                CleanStreak = 0;
                Lives++;
                Popups.Add(new Popup("Heart back", new Point(92, TableY + 40), Elapsed, true));
            }
            for (int i = 0; i < 22; i++)
            {
                // Angles run from −π to 0, so every crumb starts upward at 140 to 300 px/s.
                double a = -Math.PI + Rng.NextDouble() * Math.PI;
                double s = 140 + Rng.NextDouble() * 160;
                Crumbs.Add(new Crumb
                {
                    Point = new Point(cx, TableY - 30),
                    Velocity = new Vector(Math.Cos(a) * s, Math.Sin(a) * s),
                    Color = CrumbColors[Rng.Next(CrumbColors.Length)],
                    Born = Elapsed,
                });
            }
        }
        else
        {
            Lives--;
            CleanStreak = 0;
            Popups.Add(new Popup("Empty", new Point(cx, TableY + 40), Elapsed, false));
            SoundPlayer.Shared.Play(GameSound.Wrong);
            if (Lives <= 0) SoundPlayer.Shared.Play(GameSound.Lose);
        }
        Enter(Stage.Reveal);
    }

    /// <summary>
    /// Each crumb gets one of these colours at random.
    /// </summary>
    private static readonly Color[] CrumbColors =
    {
        ColorExtensions.Hex(0xC98A4B), // chocolate chip
        ColorExtensions.Hex(0xE6B176), // dough
        ColorExtensions.Hex(0x6B4426), // dark crumble
        ColorExtensions.Hex(0xFFF6EC), // sprinkle-ish highlight
    };

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        switch (CurrentStage)
        {
            case Stage.Placing:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                // The buddy points at the cookie's slot, with slot 1 as the default when the cup
                // is not found.
                int cookieSlot = Slots.IndexOf(CookieCup);
                if (cookieSlot < 0) cookieSlot = 1;
                int rightSlot = CupCount - 1;
                if (Placed < 0.5)
                {
                    pose.Arms = ArmStyle.Up;
                }
                else
                {
                    pose.RaiseLeft = cookieSlot == 0;
                    pose.RaiseRight = cookieSlot == rightSlot;
                    // After the first half unit of Placed, an edge slot raises the arm on that
                    // side and looks that way; a middle slot raises both arms and looks ahead.
                    pose.Arms = cookieSlot > 0 && cookieSlot < rightSlot ? ArmStyle.Up : ArmStyle.Down;
                    pose.LookX = cookieSlot == 0 ? -1 : cookieSlot == rightSlot ? 1 : 0;
                    pose.LookY = 1;
                }
                break;
            case Stage.Shuffling:
                pose.Mouth = MouthStyle.Small;
                pose.LookY = 1;
                // Alternating hands for the two cups mid-move.
                bool flip = (int)(Elapsed * 10) % 2 == 0;
                pose.RaiseLeft = flip;
                pose.RaiseRight = !flip;
                if (SwapIndex < Swaps.Count)
                {
                    double cx = CupX(Swaps[SwapIndex].A);
                    // Looks toward the first cup of the swap in motion, using the same x bands as
                    // the slot spacing.
                    pose.LookX = cx < 260 ? -1 : cx > 380 ? 1 : 0;
                }
                break;
            case Stage.Choosing:
                pose.Mouth = MouthStyle.Wavy;
                pose.LookY = 1;
                // Buddy looks the way the pointer points.
                pose.LookX = Pointer is Point p ? (p.X < 250 ? -1 : p.X > 390 ? 1 : 0)
                    : ((int)(Elapsed * 0.8) % 2 == 0 ? -1 : 1);
                break;
            case Stage.Reveal:
                if (Correct)
                {
                    pose.Eyes = Since < 0.5 ? EyeStyle.Closed : EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                    pose.Arms = Since < 0.5 ? ArmStyle.Down : ArmStyle.Up;
                    pose.Blush = Since > 0.5;
                }
                else
                {
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                    pose.RaiseRight = true;
                    pose.Blush = true;
                    // Jitters by one pixel, toggling every 1/12 s.
                    pose.BodyShift = (int)(Since * 12) % 2 == 0 ? 0 : -1;
                }
                break;
        }
        return pose;
    }

    public string Banner => CurrentStage switch
    {
        Stage.Placing => "Watch the cookie",
        Stage.Shuffling => "Keep your eye on it…",
        Stage.Choosing => "Which cup has the cookie?",
        _ => Correct ? "You found it" : (Lives <= 0 ? "Out of lives" : TimedOut ? "Too slow" : "Wrong cup"),
    };

    /// <summary>One move of the shuffle: two cup ids trading places, or a feint.</summary>
    public readonly record struct Swap(int A, int B, bool Fake);

    /// <summary>Floating text feedback for the player.</summary>
    public readonly record struct Popup(string Text, Point Point, double Born, bool Good);

    /// <summary>A cookie crumb flying from a correct pick.</summary>
    public struct Crumb
    {
        /// <summary>
        /// Fields rather than init-only properties, because Update rewrites Point and Velocity
        /// every frame.
        /// </summary>
        public Point Point;
        public Vector Velocity;
        public Color Color;
        public double Born;
    }
}
