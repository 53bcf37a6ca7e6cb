/*
 * Runs one round of the treat catch as a GameSession. Each Update ages the popups and particles,
 * moves the buddy toward the pointer, raises the stage and spawns drops on a shrinking timer. It
 * then lets the drops fall: a drop that crosses the buddy's catch band close enough goes to
 * CatchItem, and a treat that falls off screen goes to DropCount. Difficulty follows Level, a 0 to
 * 1 ramp over RampTime seconds. Losing the last life sets endAt one second ahead, and Update keeps
 * only the effects running until then before calling Finish. Pose, Lean and Shake read this state
 * for drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using static FenneFen.ColorExtensions;

namespace FenneFen;

/// <summary>
/// The treat catch. The buddy follows the pointer along the floor to catch falling treats,
/// rare sweets and bombs. A bomb costs the one life, as do too many dropped treats; every
/// tenth catch in a row starts a sugar rush, and a whale buddy can spout once per run to
/// wash every bomb away.
/// </summary>
public sealed class TreatsSession : GameSession
{
    /// <summary>
    /// Explode and DropCount each take one life and end the run at zero, so the first bomb or the
    /// twelfth dropped treat ends it.
    /// </summary>
    public const int MaxLives = 1;
    /// <summary>
    /// When Dropped reaches this, DropCount takes a life and resets Dropped to zero.
    /// </summary>
    public const int DropLimit = 12;
    /// <summary>
    /// Seconds over which Level climbs from 0 to 1; difficulty stays flat after that.
    /// </summary>
    public const double RampTime = 75;
    /// <summary>
    /// Update sets Stage to 1 plus whole StageLength periods elapsed, capped at 6, so stage 6
    /// arrives at 75 seconds.
    /// </summary>
    public const double StageLength = 15;

    /// <summary>
    /// The tag decides which field of Kind is read: Treat for treats, Rare for rare sweets, neither
    /// for bombs.
    /// </summary>
    public enum KindTag { Treat, Rare, Bomb }

    public enum Rare { Star, Frost }

    /// <summary>A falling drop: a treat, a rare bonus sweet, or a bomb.</summary>
    public readonly record struct Kind(KindTag Tag, Treat Treat = Treat.Cookie, Rare Rare = Rare.Star)
    {
        public bool IsRareKind => Tag == KindTag.Rare;
    }

    /// <summary>A falling drop: position, fall speed, spin angle, spin rate.</summary>
    public record struct Item(double X, double Y, double Vy, double Spin, double SpinRate, Kind Kind)
    {
        /// <summary>
        /// Fall never counts a bomb or a rare that leaves the screen as a dropped treat.
        /// </summary>
        public readonly bool IsBomb => Kind.Tag == KindTag.Bomb;
        public readonly bool IsRare => Kind.IsRareKind;
    }

    /// <summary>
    /// Time is the Elapsed value at spawn and Life is its lifetime in seconds; UpdateBits removes
    /// the bit once Elapsed minus Time exceeds Life.
    /// </summary>
    public record struct Bit(Point Point, Vector Velocity, Color Color, double Size, double Time, double Life);

    /// <summary>
    /// Update removes a popup one second after its Time.
    /// </summary>
    public readonly record struct Popup(string Text, Point Point, double Time, Color Color, bool Big = false);

    /// <summary>
    /// Every spawn and particle roll passes this generator to DeskRandom.
    /// </summary>
    public Random Rng { get; set; } = new();

    /// <summary>
    /// Fall swaps in a new list of the survivors each frame, so a reference to the old list goes
    /// stale.
    /// </summary>
    public List<Item> Items { get; private set; } = [];

    public List<Bit> Bits { get; private set; } = [];

    public List<Popup> Popups { get; private set; } = [];

    /// <summary>The buddy's center x along the floor, in logical pixels.</summary>
    public double BuddyX { get; private set; }

    /// <summary>
    /// Pixels per second over the last MoveBuddy step; Pose swings the legs above 80 and Lean tilts
    /// by it.
    /// </summary>
    public double BuddyVX { get; private set; }

    public int Lives { get; private set; } = MaxLives;

    /// <summary>
    /// These timers hold Elapsed times; -1 puts them in the past from the start.
    /// </summary>
    public double DizzyUntil { get; private set; } = -1;

    public double MunchUntil { get; private set; } = -1;

    public double ShakeUntil { get; private set; } = -1;

    /// <summary>
    /// Counts treats and rares; 40 or more gives the "Full belly" title and the happy end pose.
    /// </summary>
    public int Caught { get; private set; }

    public int Streak { get; private set; }

    public int BestStreak { get; private set; }

    /// <summary>Treats that fell past the floor since the last lost life.</summary>
    public int Dropped { get; private set; }

    public int Booms { get; private set; }

    public int Rares { get; private set; }

    /// <summary>The stage, one more every <see cref="StageLength"/> seconds, up to six.</summary>
    public int Stage { get; private set; } = 1;

    /// <summary>
    /// Elapsed time of the last stage change; -10 keeps it in the past at the start.
    /// </summary>
    public double ShoutTime { get; private set; } = -10;

    /// <summary>When the current sugar rush ends.</summary>
    public double RushUntil { get; private set; } = -1;

    /// <summary>A whale buddy's one-per-run water blowout.</summary>
    public int SpoutLeft { get; private set; } = 1;

    public double SpoutTime { get; private set; } = -10;

    /// <summary>
    /// Seconds left until the next spawn; the first drop comes 0.8 seconds in.
    /// </summary>
    double nextSpawn = 0.8;
    /// <summary>
    /// Set to the Elapsed time at which Update calls Finish; IsOver and the guards in Press,
    /// DropCount, Explode and CatchItem test it.
    /// </summary>
    double? endAt;
    /// <summary>
    /// Chooses "Boom" over "Still hungry" when the run ends with fewer than 40 catches.
    /// </summary>
    bool lastLossWasBomb;

    public TreatsSession(MiniGame game) : base(game) { }

    public double Floor => Arena.Height;

    public Point BuddyCenter => new(BuddyX, Floor - Cell * 7);

    public bool IsDizzy => Elapsed < DizzyUntil;

    public bool IsRushing => Elapsed < RushUntil;

    /// <summary>
    /// Drop size in pixels, kept at 4 or more when Cell is small.
    /// </summary>
    public double ItemPixel => Math.Max(4, Cell * 1.25);

    /// <summary>
    /// At 30 seconds Level is 0.4; from 75 seconds on it stays 1.
    /// </summary>
    public double Level => Math.Min(1, Elapsed / RampTime);

    /// <summary>
    /// Base gap runs from 0.95 seconds down to 0.35 seconds at full ramp, before jitter and the
    /// rush factor in Update.
    /// </summary>
    public double SpawnGap => 0.95 - 0.6 * Level;

    /// <summary>
    /// Chance that a non-rare drop is a bomb: 16% at the start, 32% at full ramp.
    /// </summary>
    public double BombChance => 0.16 + 0.16 * Level;

    /// <summary>
    /// Aiming starts once Level passes 0.15, about 11 seconds in, and reaches 0.85 × 0.55 ≈ 0.47 at
    /// full ramp.
    /// </summary>
    public double AimChance => Math.Max(0, Level - 0.15) * 0.55;

    /// <summary>
    /// Starting fall speed in pixels per second, 32% to 80% of the arena height; Fall then adds
    /// gravity.
    /// </summary>
    public double FallSpeed => Arena.Height * (0.32 + 0.48 * Level);

    public bool IsOver => endAt is { };

    public static string RareTitle(Rare rare) => rare switch
    {
        Rare.Frost => "Frost candy",
        _ => "Golden star",
    };

    public static int RarePoints(Rare rare) => rare switch
    {
        Rare.Frost => 10,
        _ => 20,
    };

    /// <summary>
    /// Places the buddy only while the game waits to start, using the clamp that SetUp uses.
    /// </summary>
    public override void Prepare()
    {
        if (Phase != GamePhase.Ready)
        {
            return;
        }
        // Keeps the start 9 cells from each wall; when the arena is narrower than 18 cells the
        // outer Min wins and the buddy starts at width minus 9 cells.
        BuddyX = Math.Min(Math.Max(FenneFenStart.X, Cell * 9), Arena.Width - Cell * 9);
    }

    /// <summary>
    /// Mirrors every field initializer, with new lists, so a replayed run starts clean; Rng is
    /// kept. A new field needs a reset line here.
    /// </summary>
    public override void SetUp()
    {
        BuddyX = Math.Min(Math.Max(FenneFenStart.X, Cell * 9), Arena.Width - Cell * 9);
        BuddyVX = 0;
        Items = [];
        Bits = [];
        Popups = [];
        Lives = MaxLives;
        DizzyUntil = -1;
        MunchUntil = -1;
        ShakeUntil = -1;
        Caught = 0;
        Streak = 0;
        BestStreak = 0;
        Dropped = 0;
        Booms = 0;
        Stage = 1;
        ShoutTime = -10;
        nextSpawn = 0.8;
        endAt = null;
        lastLossWasBomb = false;
        RushUntil = -1;
        Rares = 0;
        SpoutLeft = 1;
        SpoutTime = -10;
    }

    public bool HasSpout => Look.Skin == Skin.Whale;

    public override string? PowerHint => HasSpout
        ? "Whale power: click once per run to spout and wash every bomb away."
        : null;

    /// <summary>
    /// During a rush the drop count is replaced by "Sugar rush"; the spout hint shows while the
    /// whale's spout is unused.
    /// </summary>
    public override string Status =>
        (IsRushing ? "Sugar rush" : $"Dropped {Dropped}/{DropLimit}") +
            (HasSpout && SpoutLeft > 0 ? "  ·  Click to spout" : "");

    /// <summary>
    /// Reaching 40 catches outranks the cause of the loss.
    /// </summary>
    public override string OverTitle => Caught >= 40
        ? "Full belly"
        : lastLossWasBomb ? "Boom" : "Still hungry";

    public override string OverDetail
    {
        get
        {
            var detail = $"Caught {Caught} treat{(Caught == 1 ? "" : "s")} · best streak {BestStreak}";
            return Rares > 0 ? $"{detail} · {Rares} rare" : detail;
        }
    }

    public override Control Board() => new TreatsBoard(this);

    /// <summary>
    /// The point is ignored. The spout is spent only while the run is live, and it removes every
    /// bomb currently on screen.
    /// </summary>
    public override void Press(Point point)
    {
        if (!HasSpout || SpoutLeft <= 0 || endAt is { })
        {
            return;
        }
        SpoutLeft = 0;
        SpoutTime = Elapsed;
        var palette = Look.Skin.Palette;
        var bright = new[] { palette.Gill, palette.Belly, palette.Marking, Colors.White };
        // Materialized before RemoveAll because a lazy Where would run after the removal and find
        // no bombs.
        var washed = Items.Where(i => i.IsBomb).ToList();
        Items.RemoveAll(i => i.IsBomb);
        foreach (var item in washed)
        {
            // Each washed bomb bursts into 16 bits at its own position, with an extra upward kick
            // of 120.
            for (var b = 0; b < 16; b++)
            {
                var angle = DeskRandom.Range(Rng, 0, Math.PI * 2);
                var speed = DeskRandom.Range(Rng, 80, 300);
                Bits.Add(new Bit(new Point(item.X, item.Y), new Vector(Math.Cos(angle) * speed,
                    Math.Sin(angle) * speed - 120), DeskRandom.Pick(Rng, bright), Cell * DeskRandom.Range(Rng, 1, 1.8),
                    Elapsed, 0.7));
            }
        }
        // The fountain starts 6 cells above the buddy's center and shoots 26 bits mostly upward,
        // tilted up to 35% sideways.
        var fountainY = BuddyCenter.Y - Cell * 6;
        for (var i = 0; i < 26; i++)
        {
            var up = DeskRandom.Range(Rng, 420, 720);
            var sideways = DeskRandom.Range(Rng, -0.35, 0.35);
            Bits.Add(new Bit(new Point(BuddyX, fountainY), new Vector(up * sideways, -up),
                DeskRandom.Pick(Rng, bright), Cell * DeskRandom.Range(Rng, 0.7, 1.3), Elapsed,
                DeskRandom.Range(Rng, 0.7, 1.1)));
        }
        // With no bombs on screen the popup reads "Spout"; otherwise, for example, "Splash x3".
        Popups.Add(new Popup(washed.Count == 0 ? "Spout" : $"Splash x{washed.Count}",
            new Point(BuddyX, Floor - Cell * 18), Elapsed, palette.Gill, true));
        SoundPlayer.Shared.Play(GameSound.Splash);
    }

    public override void Update(double dt)
    {
        // Particles and popups keep moving after endAt so the explosion can play out, while the
        // buddy, spawns and falls stop.
        var step = dt;
        Popups.RemoveAll(p => Elapsed - p.Time > 1);
        UpdateBits(step);
        if (endAt is { } endedAt)
        {
            if (Elapsed >= endedAt)
            {
                SoundPlayer.Shared.Play(GameSound.Lose);
                Finish();
            }
            return;
        }
        MoveBuddy(dt);
        // At 31 seconds this gives 1 + 2 = stage 3; the Go sound plays once per change.
        var next = Math.Min(6, 1 + (int)(Elapsed / StageLength));
        if (next > Stage)
        {
            Stage = next;
            ShoutTime = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Go);
        }
        nextSpawn -= dt;
        if (nextSpawn <= 0)
        {
            Spawn();
            // At Level 0 the next gap is 0.95 × 0.7 to 1.25, that is 0.67 to 1.19 seconds, then
            // cut to 60% during a rush.
            nextSpawn = SpawnGap * DeskRandom.Range(Rng, 0.7, 1.25) * (IsRushing ? 0.6 : 1);
        }
        Fall(step);
    }

    /// <summary>The buddy eases toward the pointer, more slowly while dizzy.</summary>
    void MoveBuddy(double dt)
    {
        // Without a pointer the buddy stays put and BuddyVX keeps its last value.
        if (Pointer is not { } pointer)
        {
            return;
        }
        // An 8-cell margin keeps the buddy off the walls; spawns use the same inset.
        var margin = Cell * 8;
        var target = Math.Min(Math.Max(pointer.X, margin), Arena.Width - margin);
        var gain = IsDizzy ? 2.5 : 13;
        var from = BuddyX;
        // Frame-rate independent easing: at 60 frames per second a gain of 13 closes about 19.5%
        // of the gap per frame, and 2.5 while dizzy closes about 4%.
        BuddyX += (target - BuddyX) * (1 - Math.Exp(-gain * dt));
        // The 0.001 floor avoids dividing by zero on a zero-length step.
        BuddyVX = (BuddyX - from) / Math.Max(dt, 0.001);
    }

    void Spawn()
    {
        Kind kind;
        // Star below 0.03 and Frost from 0.03 to 0.08, so 3% and 5% of spawns; the bomb test uses
        // a second roll and is skipped during a rush.
        var roll = DeskRandom.Unit(Rng);
        if (roll < 0.03)
        {
            kind = new Kind(KindTag.Rare, Treat.Cookie, Rare.Star);
        }
        else if (roll < 0.08)
        {
            kind = new Kind(KindTag.Rare, Treat.Cookie, Rare.Frost);
        }
        else if (!IsRushing && DeskRandom.Unit(Rng) < BombChance)
        {
            kind = new Kind(KindTag.Bomb);
        }
        else
        {
            var mix = DeskRandom.Unit(Rng);
            // Treat mix: cookie 42%, apple 30%, fish 18%, worm 10%.
            var treat = mix < 0.42 ? Treat.Cookie : mix < 0.72 ? Treat.Apple : mix < 0.9 ? Treat.Fish : Treat.Cake;
            kind = new Kind(KindTag.Treat, treat);
        }
        var inset = Cell * 8;
        // The upper bound is at least inset + 1, so the range stays valid in a narrow arena.
        var x = DeskRandom.Range(Rng, inset, Math.Max(inset + 1, Arena.Width - inset));
        // An aimed bomb lands within 6 cells of the buddy, clamped to the same inset.
        if (kind.Tag == KindTag.Bomb && DeskRandom.Unit(Rng) < AimChance)
        {
            x = Math.Min(Math.Max(BuddyX + DeskRandom.Range(Rng, -Cell * 6, Cell * 6), inset),
                Arena.Width - inset);
        }
        // Rares fall 15% faster; each drop starts 6 cells above the top edge.
        var vy = FallSpeed * DeskRandom.Range(Rng, 0.85, 1.2) * (kind.IsRareKind ? 1.15 : 1);
        Items.Add(new Item(x, -Cell * 6, vy, DeskRandom.Range(Rng, -20, 20), DeskRandom.Range(Rng, -120, 120), kind));
    }

    /// <summary>
    /// Appends a drop as given, skipping the spawn rolls.
    /// </summary>
    public void AddItem(Item item) => Items.Add(item);

    void Fall(double step)
    {
        // A drop counts as caught on any frame where it has passed below slot, 13 cells above the
        // floor, and was above bottom, 5 cells above the floor, on the frame before.
        var slot = Floor - Cell * 13;
        var bottom = Floor - Cell * 5;
        var reach = Cell * 6.5;
        // Treats get a wider horizontal reach than bombs, at least 42 pixels.
        var treatReach = Math.Max(Cell * 8.5, 42);
        var remaining = new List<Item>(Items.Count);
        var drops = 0;
        foreach (var entry in Items)
        {
            var item = entry;
            var previous = item.Y;
            // Gravity adds 12% of the arena height per second squared.
            item.Vy += Arena.Height * 0.12 * step;
            item.Y += item.Vy * step;
            item.Spin += item.SpinRate * step;
            if (item.Y > slot && previous < bottom)
            {
                var near = Math.Abs(item.X - BuddyX);
                if (near < (item.IsBomb ? reach : treatReach))
                {
                    CatchItem(item);
                    // A caught drop leaves the list here and is never also counted as dropped.
                    continue;
                }
            }
            // A treat is dropped once it is 6 cells below the floor; it breaks the streak, and the
            // frame's drops reach DropCount in one call.
            if (item.Y > Floor + Cell * 6)
            {
                if (!item.IsBomb && !item.IsRare)
                {
                    Streak = 0;
                    drops++;
                }
                continue;
            }
            remaining.Add(item);
        }
        Items = remaining;
        if (drops > 0)
        {
            DropCount(drops);
        }
    }

    /// <summary>
    /// After the run has ended, further drops are ignored.
    /// </summary>
    void DropCount(int count)
    {
        if (endAt is { })
        {
            return;
        }
        Dropped += count;
        if (Dropped < DropLimit)
        {
            SoundPlayer.Shared.Play(GameSound.Thud);
            return;
        }
        // Any overshoot is lost: 10 dropped plus 3 in one frame reaches 13, and the count goes
        // back to 0.
        Dropped = 0;
        Lives -= 1;
        lastLossWasBomb = false;
        DizzyUntil = Elapsed + 0.8;
        SoundPlayer.Shared.Play(GameSound.Wrong);
        Popups.Add(new Popup("Too many dropped", new Point(BuddyX, Floor - Cell * 18), Elapsed, Arcade.Bad));
        if (Lives <= 0)
        {
            endAt = Elapsed + 1;
        }
    }

    void CatchItem(Item item)
    {
        switch (item.Kind.Tag)
        {
            case KindTag.Bomb:
                Explode(new Point(item.X, item.Y));
                break;
            case KindTag.Rare:
                // Rares caught after the end are ignored, like bombs in Explode.
                if (endAt is { })
                {
                    return;
                }
                var rare = item.Kind.Rare;
                Caught += 1;
                Rares += 1;
                Streak += 1;
                BestStreak = Math.Max(BestStreak, Streak);
                // Rares raise the streak but never trigger a rush themselves; only a treat landing
                // on a multiple of 10 does.
                Score += RarePoints(rare);
                MunchUntil = Elapsed + 0.4;
                Popups.Add(new Popup($"{RareTitle(rare)} +{RarePoints(rare)}",
                    new Point(item.X, Floor - Cell * 16), Elapsed,
                    rare == Rare.Frost ? Rgb(0.75, 0.92, 1) : Rgb(1, 0.84, 0.25), true));
                SoundPlayer.Shared.Play(GameSound.Correct);
                SoundPlayer.Shared.Play(GameSound.Munch);
                Sparkle(new Point(item.X, item.Y), 18);
                break;
            default:
                if (endAt is { })
                {
                    return;
                }
                var kind = item.Kind;
                var value = Value(kind.Treat);
                Caught += 1;
                Streak += 1;
                BestStreak = Math.Max(BestStreak, Streak);
                var bonus = value;
                var label = $"+{value}";
                // Every tenth catch in a row adds 10 and starts a 3 second rush; a fish at streak
                // 20 scores 3 + 10 and shows "Sugar rush +13".
                if (Streak > 0 && Streak % 10 == 0)
                {
                    bonus += 10;
                    label = $"Sugar rush +{bonus}";
                    RushUntil = Elapsed + 3;
                    SoundPlayer.Shared.Play(GameSound.Correct);
                }
                Score += bonus;
                MunchUntil = Elapsed + 0.28;
                Popups.Add(new Popup(label, new Point(item.X, Floor - Cell * 16), Elapsed, Arcade.OnAccent,
                    value >= 5 || bonus > value));
                // A cookie at streak 12 gives min(7, 1 + 2) = 3 here.
                SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, value + Math.Min(3, Streak / 5)));
                if (value >= 3)
                {
                    SoundPlayer.Shared.Play(GameSound.Munch);
                }
                Sparkle(new Point(item.X, item.Y), 4 + value);
                break;
        }
    }

    /// <summary>
    /// Worm is the only other treat and is worth 5.
    /// </summary>
    public static int Value(Treat treat) => treat switch
    {
        Treat.Cookie => 1,
        Treat.Apple => 2,
        Treat.Fish => 3,
        _ => 5,
    };

    void Explode(Point point)
    {
        // A second bomb after the end does nothing, so lives and booms stop changing.
        if (endAt is { })
        {
            return;
        }
        Lives -= 1;
        Booms += 1;
        lastLossWasBomb = true;
        Streak = 0;
        DizzyUntil = Elapsed + 1.1;
        ShakeUntil = Elapsed + 0.35;
        SoundPlayer.Shared.Play(GameSound.Hit);
        SoundPlayer.Shared.PlayInGame(SoundEffect.Explode);
        var colors = new[] { Rgb(1, 0.84, 0.25), Rgb(0.96, 0.56, 0.16), Rgb(0.9, 0.27, 0.3), Rgb(0.36, 0.34, 0.33), Colors.White };
        for (var i = 0; i < 34; i++)
        {
            var angle = DeskRandom.Range(Rng, 0, Math.PI * 2);
            // Speed scales with Cell / 6 but never below 0.8 of the base range.
            var speed = DeskRandom.Range(Rng, 120, 520) * Math.Max(0.8, Cell / 6);
            Bits.Add(new Bit(point, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed - 160),
                DeskRandom.Pick(Rng, colors), Cell * DeskRandom.Range(Rng, 0.8, 2), Elapsed,
                DeskRandom.Range(Rng, 0.5, 0.9)));
        }
        Popups.Add(new Popup(Lives > 0 ? "Ouch" : "Boom", new Point(point.X, Floor - Cell * 18), Elapsed, Arcade.Bad));
        if (Lives <= 0)
        {
            endAt = Elapsed + 1;
        }
    }

    void Sparkle(Point point, int count)
    {
        var colors = new[] { Colors.White, Rgb(1, 0.84, 0.25), Rgb(1, 0.55, 0.68) };
        for (var i = 0; i < count; i++)
        {
            // Angles from -π to 0 point upward on screen, so sparkles burst up before gravity
            // pulls them down.
            var angle = DeskRandom.Range(Rng, -Math.PI, 0);
            var speed = DeskRandom.Range(Rng, 80, 260);
            Bits.Add(new Bit(point, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                DeskRandom.Pick(Rng, colors), Cell * 0.7, Elapsed, 0.45));
        }
    }

    void UpdateBits(double step)
    {
        // Expired bits are removed first; the rest take 700 px/s² of gravity before moving, using
        // the updated velocity.
        Bits.RemoveAll(b => Elapsed - b.Time > b.Life);
        for (var i = 0; i < Bits.Count; i++)
        {
            var bit = Bits[i];
            var velocity = new Vector(bit.Velocity.X, bit.Velocity.Y + 700 * step);
            Bits[i] = bit with
            {
                Velocity = velocity,
                Point = new Point(bit.Point.X + velocity.X * step, bit.Point.Y + velocity.Y * step),
            };
        }
    }

    /// <summary>
    /// Checks run in priority order, so a dizzy buddy never shows the munch face, and the running
    /// legs combine with the look below.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Phase == GamePhase.Ready)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = EyeStyle.Happy;
            return pose;
        }
        if (Phase == GamePhase.Over && Caught >= 40)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = EyeStyle.Happy;
            pose.Blush = true;
            return pose;
        }
        if (Lives <= 0 || IsDizzy)
        {
            pose.Eyes = EyeStyle.Dizzy;
            pose.Mouth = MouthStyle.Wavy;
            pose.Bump = WallSide.Top;
            return pose;
        }
        if (Phase == GamePhase.Over)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = EyeStyle.Happy;
            return pose;
        }
        if (Elapsed < MunchUntil)
        {
            pose.Mouth = MouthStyle.Big;
            pose.Eyes = EyeStyle.Happy;
            pose.Arms = ArmStyle.Up;
            pose.Blush = true;
            return pose;
        }
        if (Math.Abs(BuddyVX) > 80)
        {
            var phase = (int)(Elapsed * 12) % 2 == 0;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = phase ? 1 : -1;
            pose.LookX = BuddyVX > 0 ? 1 : -1;
        }
        pose.LookY = -1;
        // Cast to Item? so an empty sequence gives null instead of a default drop at 0,0.
        var candidate = Items
            .Where(i => !i.IsBomb && i.Y < Floor - Cell * 13)
            .OrderByDescending(i => i.Y)
            .Cast<Item?>()
            .FirstOrDefault();
        // The buddy gapes at the lowest treat above the catch band when it is within 40 cells
        // above the floor and 12 cells sideways; otherwise a nearby bomb makes it frown.
        if (candidate is { } focus && focus.Y > Floor - Cell * 40 && Math.Abs(focus.X - BuddyX) < Cell * 12)
        {
            pose.Mouth = MouthStyle.Big;
            pose.Eyes = EyeStyle.Open;
        }
        else if (Items.Any(i => i.IsBomb && i.Y > Floor - Cell * 40 && Math.Abs(i.X - BuddyX) < Cell * 12))
        {
            pose.Mouth = MouthStyle.Frown;
            pose.Eyes = EyeStyle.Surprised;
        }
        else
        {
            pose.Mouth = MouthStyle.Small;
        }
        return pose;
    }

    /// <summary>
    /// Dizzy gives a ±9 wobble; otherwise the lean is velocity / 120 clamped to ±10, so 600 px/s
    /// leans 5.
    /// </summary>
    public double Lean => IsDizzy
        ? Math.Sin(Elapsed * 22) * 9
        : Math.Max(-10, Math.Min(10, BuddyVX / 120));

    public Vector Shake
    {
        get
        {
            if (Phase != GamePhase.Playing || Elapsed >= ShakeUntil)
            {
                return default;
            }
            // Strength falls linearly from 1.2 cells to zero over the 0.35 seconds set in Explode.
            var power = (ShakeUntil - Elapsed) / 0.35 * Cell * 1.2;
            return new Vector(Math.Sin(Elapsed * 90) * power, Math.Cos(Elapsed * 75) * power);
        }
    }
}
