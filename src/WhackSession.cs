/*
 * Runs one timed whack round. Update counts TimeLeft down, shouts each new difficulty stage,
 * spawns waves of heads into free holes, moves each head through Rising, Up, Ducking or Bonked,
 * and prunes sunk heads, particles and popups. Press is the swing: after a cooldown it hit-tests
 * risen heads, then either scores a bonk with the combo multiplier, particles and shake, or sends
 * a decoy to Boom for a penalty. The pacing values all derive from Progress, so they tighten as
 * the clock runs. SetUp restores every field that Update and Press change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace FenneFen;

/// <summary>One round of whack-the-mole: keep the desk clear for 45 seconds.</summary>
public sealed class WhackSession : GameSession
{
    /// <summary>
    /// SpotX spreads indexes 0 to 6 across the arena; SpawnWave picks only indexes not held by any
    /// head still in Moles, including ones still sinking.
    /// </summary>
    public const int Spots = 7;
    public const double Duration = 45;
    /// <summary>
    /// A click within this many seconds of the last swing is ignored outright: not a miss, and no
    /// combo reset.
    /// </summary>
    public const double SwingCooldown = 0.15;
    /// <summary>
    /// Boom takes at most the current Score, so a score of 2 loses only 2.
    /// </summary>
    public const int DecoyPenalty = 3;

    /// <summary>The closing rush at the end of the round, in seconds.</summary>
    public const double FrenzyLength = 8;

    public Random Rng { get; set; } = new();
    public List<Mole> Moles { get; private set; } = new();
    public List<Bit> Bits { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();

    public double TimeLeft { get; private set; } = Duration;
    /// <summary>
    /// Start far in the past so the cooldown check lets the first click through and no old miss
    /// registers.
    /// </summary>
    public double SwingTime { get; private set; } = -10;
    public double MissTime { get; private set; } = -10;
    public Point MissPoint { get; private set; }
    public double ShakeUntil { get; private set; } = -1;

    public int Bonks { get; private set; }
    public int Goldens { get; private set; }

    /// <summary>Clean taps in a row. Every sixth one raises the multiplier a step, up to x3;
    /// a stray swing or a decoy resets it, and a real head that slips away unhit halves it.</summary>
    public int Combo { get; private set; }
    public int BestCombo { get; private set; }
    public int Booms { get; private set; }
    public string ShoutText { get; private set; } = "";
    public double ShoutTime { get; private set; } = -10;
    /// <summary>
    /// Last whole-second value of the countdown seen. Starting at Duration means a tick sounds only
    /// as the ceiling drops through 5 down to 1.
    /// </summary>
    int lastTick;
    /// <summary>
    /// Highest stage already shouted (1 Faster, 2 Even faster, 3 Frenzy), so each shout plays once.
    /// </summary>
    int stageShown;
    /// <summary>Short first waits so a new round starts with something to hit.</summary>
    double nextSpawn = 0.6;

    public override string Status
    {
        get
        {
            string clock = Clock(TimeLeft);
            string boost = IsFrenzy ? "  ·  Frenzy" : "";
            // With a x2 multiplier during the frenzy this gives the clock, then "  ·  Combo x2",
            // then "  ·  Frenzy".
            return (Multiplier > 1 ? $"{clock}  ·  Combo x{Multiplier}" : clock) + boost;
        }
    }

    /// <summary>Wants the real cursor hidden: the buddy's head is the pointer here.</summary>
    public override bool HidesCursor => true;

    public override string OverTitle => Bonks >= 30 ? "Great bonking" : "Time's up";

    public override string OverDetail
    {
        get
        {
            // With no bonks there is no detail line at all.
            if (Bonks <= 0) return null;
            string line = $"{Bonks} bonk{(Bonks == 1 ? "" : "s")}";
            return BestCombo >= 2 ? $"{line} · best combo {BestCombo}" : line;
        }
    }

    public override Control Board() => new WhackBoard(this);

    public WhackSession(MiniGame game) : base(game) { }

    /// <summary>Where the holes' mouths sit: the bottom edge of the arena.</summary>
    public double Floor => Arena.Height;
    /// <summary>The plates never sit flush against the window edge.</summary>
    public double SpotX(int index)
    {
        // The inset is the larger of 12 cells or 8% of the width. With width 800 and Cell 6 it is
        // 72, leaving 656 px, so the holes sit about 109 px apart, from 72 to 728.
        double inset = Math.Max(Cell * 12, Arena.Width * 0.08);
        return inset + (Arena.Width - inset * 2) * index / (Spots - 1);
    }

    /// <summary>Where a head sits over its hole, by how far it has risen.</summary>
    public Point CenterOf(Mole mole)
    {
        // Rise 0 puts the head 5 cells below Floor and Rise 1 puts it 13 cells higher, 8 cells
        // above Floor.
        double mouth = Floor + Cell * 5;
        double depth = Cell * 13;
        return new Point(SpotX(mole.Spot), mouth - depth * mole.Rise);
    }

    /// <summary>How far through the round we are, 0 to 1, which is what the difficulty climbs on.</summary>
    public double Progress => Math.Min(1, (Duration - TimeLeft) / Duration);

    /// <summary>x1 through x3, one step for every six clean taps in a row.</summary>
    public int Multiplier => 1 + Math.Min(2, Combo / 6);

    /// <summary>The last eight seconds of play: waves come faster, goldens are likelier
    /// and no decoys appear.</summary>
    public bool IsFrenzy => Phase == GamePhase.Playing && TimeLeft <= FrenzyLength;

    /// <summary>Seconds between waves, shrinking as the round goes on.</summary>
    public double SpawnGap => (1.05 - 0.5 * Progress) * (IsFrenzy ? 0.6 : 1);
    /// <summary>Longest any head may sit still.</summary>
    public double LongestStay => 1.2 - 0.58 * Progress;
    /// <summary>How quickly a head comes up out of its hole, in holes per second.</summary>
    public double RiseRate => 6 + 3 * Progress;

    /// <summary>Chance a fresh head is a decoy: none early on, climbing to at most 26% late
    /// in the round, and none during the frenzy.</summary>
    public double DecoyChance => IsFrenzy ? 0 : Math.Min(0.26, Math.Max(0, Progress - 0.12) * 0.32);

    /// <summary>
    /// Fresh lists are assigned rather than cleared, so any list fetched earlier keeps its old
    /// contents.
    /// </summary>
    public override void SetUp()
    {
        Moles = new List<Mole>();
        Bits = new List<Bit>();
        Popups = new List<Popup>();
        TimeLeft = Duration;
        Bonks = 0;
        Goldens = 0;
        nextSpawn = 0.6;
        lastTick = (int)Duration;
        SwingTime = -10;
        MissTime = -10;
        ShakeUntil = -1;
        Combo = 0;
        BestCombo = 0;
        Booms = 0;
        ShoutText = "";
        ShoutTime = -10;
        stageShown = 0;
    }

    public override void Update(double dt)
    {
        TimeLeft -= dt;
        // Popups live 0.9 s.
        Popups.RemoveAll(p => Elapsed - p.Time > 0.9);
        UpdateBits(dt);

        // Count the last five seconds down out loud, then stop when they're up.
        int countdown = (int)Math.Ceiling(TimeLeft);
        // For example, TimeLeft 4.97 gives 5, below the stored 6, so one tick plays. Ticks sound
        // for 5 to 1, never for 0.
        if (countdown < lastTick)
        {
            lastTick = countdown;
            if (countdown <= 5 && countdown > 0) SoundPlayer.Shared.Play(GameSound.Tick, 0);
        }

        // The early return stops spawning and moving heads once the round has finished.
        if (TimeLeft <= 0)
        {
            TimeLeft = 0;
            SoundPlayer.Shared.Play(GameSound.Win, 0);
            Finish();
            return;
        }
        // Stages fall on thirds of the round: Faster at 30 s left, Even faster at 15 s, and Frenzy
        // at 8 s.
        int want = IsFrenzy ? 3 : Math.Min(2, (int)(Progress * 3));
        if (want > stageShown)
        {
            stageShown = want;
            Shout(want == 3 ? "Frenzy" : want == 1 ? "Faster" : "Even faster");
        }

        nextSpawn -= dt;
        if (nextSpawn <= 0)
        {
            SpawnWave();
            // The gap scales by a random factor between 0.75 and 1.2. At the start that is about
            // 0.79 to 1.26 s; late in the frenzy SpawnGap falls near 0.33 s.
            nextSpawn = SpawnGap * DeskRandom.Range(Rng, 0.75, 1.2);
        }
        // Mole is a record struct, so Advance works on a copy that must be written back into the
        // list.
        for (int i = 0; i < Moles.Count; i++)
            Moles[i] = Advance(Moles[i], dt);
        // Only ducking or bonked heads that are fully sunk go. A Rising head with Rise 0, just
        // spawned, stays.
        Moles.RemoveAll(m => m.Rise <= 0 && (m.Stage == MoleStage.Ducking || m.Stage == MoleStage.Bonked));
    }

    Mole Advance(Mole mole, double dt)
    {
        switch (mole.Stage)
        {
            case MoleStage.Rising:
                mole.Rise = Math.Min(1, mole.Rise + dt * RiseRate);
                // The timer restarts at full height, so Stay counts from when the head is fully
                // up.
                if (mole.Rise >= 1) { mole.Stage = MoleStage.Up; mole.Timer = 0; }
                break;
            case MoleStage.Up:
                mole.Timer += dt;
                if (mole.Timer >= mole.Stay)
                {
                    mole.Stage = MoleStage.Ducking;
                    // A real head that slips away unhit puts a dent in the streak, so
                    // holding off for better odds has a cost too. A decoy does not; it was
                    // never there to hit.
                    if (!mole.Decoy) Combo /= 2;
                }
                break;
            case MoleStage.Ducking:
                // Ducking from full height takes 0.2 s.
                mole.Rise = Math.Max(0, mole.Rise - dt * 5);
                break;
            case MoleStage.Bonked:
                // A bonked head holds for 0.55 s, then sinks at 3.5 per second, taking about 0.29
                // s more from full height.
                if (Elapsed - mole.BonkTime > 0.55) mole.Rise = Math.Max(0, mole.Rise - dt * 3.5);
                break;
        }
        return mole;
    }

    void SpawnWave()
    {
        // Busier as the round goes on, but never busier than the desk has room for.
        double roll = DeskRandom.Unit(Rng);
        // At Progress 0 a roll below 0.12 gives 3 heads and below 0.3 gives 2; at Progress 1 those
        // thresholds become 0.3 and 0.6.
        int count = roll < 0.12 + 0.18 * Progress ? 3 : roll < 0.3 + 0.3 * Progress ? 2 : 1;
        var busy = Moles.Select(m => m.Spot).ToHashSet();
        var free = Enumerable.Range(0, Spots).Where(s => !busy.Contains(s))
            .OrderBy(_ => Rng.Next()).ToList();
        // With fewer free holes than count, the wave is simply smaller.
        foreach (int spot in free.Take(count))
        {
            bool decoy = DeskRandom.Unit(Rng) < DecoyChance;
            bool golden = !decoy && DeskRandom.Unit(Rng) < (IsFrenzy ? 0.2 : 0.07);
            double longest = LongestStay;
            // At Progress 0 the stay falls between 0.85 and 1.2 s; at Progress 1, between 0.5 and
            // 0.62 s. Goldens keep 80% of that.
            double stay = DeskRandom.Range(Rng, Math.Max(0.5, longest - 0.35), Math.Max(0.55, longest)) * (golden ? 0.8 : 1);
            Moles.Add(new Mole(spot, golden, decoy, MoleStage.Rising, 0, 0, stay, 0));
        }
        if (free.Count > 0) SoundPlayer.Shared.Play(GameSound.Boing, 0);
    }

    /// <summary>Seed a mole by hand; the round spawns the rest.</summary>
    public void AddMole(Mole mole) => Moles.Add(mole);

    public override void Press(Point point)
    {
        // A click is the swing. The buddy's head is the cursor, so every click swings,
        // and it misses when no head is within reach.
        if (Elapsed - SwingTime < SwingCooldown) return;
        // Set before the hit test, so a miss also starts the cooldown.
        SwingTime = Elapsed;

        // A fat box around each head that is actually up: clipping the head counts, so
        // standing slightly off centre is not a miss.
        int? hit = null;
        for (int i = 0; i < Moles.Count; i++)
        {
            Mole m = Moles[i];
            // Heads at or below 0.35 risen, whether just poking out or nearly sunk, can't be hit.
            // A ducking head higher than that still can.
            if (m.Stage == MoleStage.Bonked || m.Rise <= 0.35) continue;
            Point head = CenterOf(m);
            // The box is 18 cells wide, centred on the head, and runs from 6 cells above it down
            // to Floor. The first match in list order wins.
            var box = new Rect(head.X - Cell * 9, head.Y - Cell * 6, Cell * 18, Floor - (head.Y - Cell * 6));
            if (box.Contains(point)) { hit = i; break; }
        }
        // A miss clears the streak and records where and when it happened.
        if (hit is not int index) { MissTime = Elapsed; MissPoint = point; Combo = 0; SoundPlayer.Shared.Play(GameSound.Tick, 0); return; }

        Mole target = Moles[index];
        target.Stage = MoleStage.Bonked;
        target.BonkTime = Elapsed;
        // The bonked copy is written back so Advance and PoseFor see the new stage.
        Moles[index] = target;

        // A decoy adds no bonk and no combo.
        if (target.Decoy) { Boom(target); return; }

        Combo++;
        BestCombo = Math.Max(BestCombo, Combo);
        // Multiplier is read after Combo rises, so the sixth clean tap already pays x2, and a
        // golden head on it pays 10.
        int gain = (target.Golden ? 5 : 1) * Multiplier;
        Score += gain;
        Bonks++;
        // Shouts only at 6 and 12, when x2 and x3 begin; past 12 the multiplier stays capped.
        if (Combo > 0 && Combo % 6 == 0 && Combo <= 12) Shout($"Combo x{Multiplier}");
        if (target.Golden) { Goldens++; SoundPlayer.Shared.Play(GameSound.Coin, 0); }
        SoundPlayer.Shared.Play(GameSound.Whack, 0);
        ShakeUntil = Elapsed + 0.12; // a little board shudder, the tabletop answering the blow

        Point c = CenterOf(target);
        Point burst = new(c.X, c.Y - Cell * 4);
        Popups.Add(new Popup($"+{gain}", new Point(burst.X, burst.Y - Cell * 5), Elapsed, target.Golden));
        // Evenly spaced angles with small jitter; speed scales with Cell/6 but never below 0.8,
        // and the -80 gives every bit an upward kick.
        int count = target.Golden ? 14 : 8;
        for (int i = 0; i < count; i++)
        {
            double angle = (double)i / count * 2 * Math.PI + DeskRandom.Range(Rng, -0.2, 0.2);
            double speed = DeskRandom.Range(Rng, 160, 320) * Math.Max(0.8, Cell / 6);
            Bits.Add(new Bit(burst, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed - 80), Elapsed, target.Golden));
        }
    }

    /// <summary>Hitting a disguised head costs a few points, and the streak.</summary>
    void Boom(Mole mole)
    {
        Booms++;
        Combo = 0;
        int lost = Math.Min(Score, DecoyPenalty);
        Score -= lost;
        // Shake divides the remaining time by 0.12, so this starts 2.5 times stronger than a
        // normal bonk.
        ShakeUntil = Elapsed + 0.3; // the table rocks a little beyond the usual shudder
        SoundPlayer.Shared.Play(GameSound.Hit, 0);
        SoundPlayer.Shared.Play(SoundEffect.Explode, null, 0);

        Point c = CenterOf(mole);
        Point burst = new(c.X, c.Y - Cell * 2);
        // Shows "Boom" when there was no score to take.
        Popups.Add(new Popup(lost > 0 ? $"-{lost}" : "Boom", new Point(burst.X, burst.Y - Cell * 6), Elapsed, false, Bad: true));
        for (int i = 0; i < 12; i++)
        {
            double angle = i / 12.0 * 2 * Math.PI;
            double speed = DeskRandom.Range(Rng, 180, 360) * Math.Max(0.8, Cell / 6);
            Bits.Add(new Bit(burst, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed - 80), Elapsed, false));
        }
    }

    void Shout(string text)
    {
        ShoutText = text;
        ShoutTime = Elapsed;
        SoundPlayer.Shared.Play(GameSound.Go, 0);
    }

    void UpdateBits(double step)
    {
        // Particles live 0.6 s.
        Bits.RemoveAll(b => Elapsed - b.Time > 0.6);
        for (int i = 0; i < Bits.Count; i++)
        {
            Bit b = Bits[i];
            // Horizontal speed loses 3% each update, and gravity adds 500 per second to vertical
            // speed before the move.
            Vector v = new(b.Velocity.X * 0.97, (b.Velocity.Y + 500 * step));
            Bits[i] = b with { Point = new Point(b.Point.X + v.X * step, b.Point.Y + v.Y * step), Velocity = v };
        }
    }

    /// <summary>The face of a head, by its stage and where the pointer is.</summary>
    public BuddyPose PoseFor(Mole mole)
    {
        var pose = new BuddyPose();
        switch (mole.Stage)
        {
            case MoleStage.Bonked:
                pose.Eyes = EyeStyle.Dizzy;
                pose.Mouth = MouthStyle.Wavy;
                pose.Bump = WallSide.Top;
                // The body jolts only for the first 0.12 s after the blow.
                pose.BodyShift = Elapsed - mole.BonkTime < 0.12 ? 1 : 0;
                break;
            case MoleStage.Rising:
                pose.Eyes = EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Small;
                break;
            case MoleStage.Up:
                Point c = CenterOf(mole);
                // A pointer within 22 cells makes the head look alarmed.
                if (Pointer is Point p && DeskPx.Hypot(p.X - c.X, p.Y - c.Y) < Cell * 22)
                {
                    pose.Eyes = EyeStyle.Surprised;
                    pose.Mouth = MouthStyle.Big;
                }
                else
                {
                    // The wink shows for 0.2 s of every 0.8 s up, and the raised side flips every
                    // sixth of a second.
                    pose.Eyes = (int)(mole.Timer * 5) % 4 == 0 ? EyeStyle.Wink : EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                    pose.RaiseLeft = (int)(mole.Timer * 6) % 2 == 0;
                }
                // catch sight of the pointer like any whole buddy does
                if (Pointer is Point mark)
                {
                    // A 6-cell dead zone keeps the eyes centred when the pointer is roughly
                    // overhead; they look up only when it is over 10 cells above.
                    pose.LookX = mark.X > c.X + Cell * 6 ? 1 : mark.X < c.X - Cell * 6 ? -1 : 0;
                    pose.LookY = mark.Y < c.Y - Cell * 10 ? -1 : 0;
                }
                break;
            case MoleStage.Ducking:
                pose.Eyes = EyeStyle.Wink;
                pose.Mouth = MouthStyle.Wavy;
                break;
        }
        return pose;
    }

    /// <summary>The whole table shudders for a beat after a blow lands, sinking back fast.
    /// Read by the desk as a screen offset; nothing else moves.</summary>
    public Vector Shake
    {
        get
        {
            if (Phase != GamePhase.Playing || Elapsed >= ShakeUntil) return default;
            // Power falls linearly to zero; a normal bonk starts at 0.6 cells, 3.6 px when Cell is
            // 6.
            double power = (ShakeUntil - Elapsed) / 0.12 * Cell * 0.6;
            // Different frequencies on each axis keep the two offsets from moving in step.
            return new Vector(Math.Sin(Elapsed * 120) * power, Math.Cos(Elapsed * 95) * power);
        }
    }

    public enum MoleStage { Rising, Up, Ducking, Bonked }
    /// <summary>
    /// Rise runs from 0 (in the hole) to 1 (fully up); Timer counts time spent Up against Stay;
    /// BonkTime is the Elapsed value when the head was hit.
    /// </summary>
    public record struct Mole(int Spot, bool Golden, bool Decoy, MoleStage Stage, double Rise, double Timer, double Stay, double BonkTime);
    public record struct Bit(Point Point, Vector Velocity, double Time, bool Golden);
    public readonly record struct Popup(string Text, Point Point, double Time, bool Golden, bool Bad = false);
}
