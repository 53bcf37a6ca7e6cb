/*
 * Runs the stacking round's rules and state. Each frame, Update advances the timers, slides or
 * drops the moving slab, moves falling chunks and particles, and eases the camera. A drop comes
 * from a key, a press or the patience timer running out. Drop starts the fall and the critter's
 * hop; Land then trims or widens the slab, appends it to Slabs, updates score, banners and sounds,
 * and spawns the next slab. The board reads this public state on every render, and Pose and
 * FenneFenFeet derive from the same clocks Update advances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class StackSession(MiniGame game) : GameSession(game)
{
    /// <summary>
    /// Index 0 is the fixed base slab. Slab i has its top at TopY(i), so Count is also the row the
    /// moving slab will land in.
    /// </summary>
    public List<Slab> Slabs { get; private set; } = [];
    public Slab Moving { get; private set; } = new(120, 200, 0);
    public double Direction { get; private set; } = 1;
    public bool Dropping { get; private set; }
    public double DropOffset { get; private set; }
    public List<Chunk> Chunks { get; private set; } = [];
    public List<Spark> Sparks { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    public Banner? CurrentBanner { get; private set; }
    public List<Cloud> Clouds { get; private set; } = [];
    public Point HopFrom { get; private set; } = new(320, 378);
    public Point HopTo { get; private set; } = new(320, 378);
    /// <summary>
    /// Seconds since the last hop started. Starting at 1, past the 0.34 s hop length, keeps the
    /// critter standing still at HopTo. CheerAge starts at 9 for the same reason against the 0.7 s
    /// cheer.
    /// </summary>
    public double HopAge { get; private set; } = 1;
    public double CheerAge { get; private set; } = 9;

    public readonly double SlabHeight = 22;
    public readonly double BaseTop = 378;
    public readonly double Hover = 50;
    public readonly double MaxWidth = 200;
    public readonly double TopSpeed = 380;
    public readonly double SpriteCell = 2.5;

    /// <summary>
    /// Vertical offset added by the board's translation; it grows as the tower rises so higher rows
    /// come into view.
    /// </summary>
    public double Camera { get; private set; }
    public bool Missed { get; private set; }
    public int Combo { get; private set; }
    public double Clock { get; private set; }

    /// <summary>
    /// Seconds since the miss; it drives the delayed lose sound and the call to Finish.
    /// </summary>
    private double overTime;
    private double baseHue;
    private double spawnAge;
    /// <summary>
    /// Highest speed tier whose banner has been shown (0, 1 or 3). SetUp clears it, Reset does not.
    /// </summary>
    private int speedTier;
    internal Random Rng { get; set; } = Random.Shared;
    /// <summary>
    /// Marks a golden slab. Other hues lie in [0, 1), and the board's colour helpers treat any
    /// negative hue as gold.
    /// </summary>
    public const double GoldHue = -1;

    public override string OverTitle => Score >= 20 ? "Sky high" : "Timber";
    public override bool BoardShowsScore => true;

    public override Control Board() => new StackBoard(this);

    private double Uniform(double low, double high) => low + Rng.NextDouble() * (high - low);

    public int Floors => Math.Max(0, Slabs.Count - 1);
    /// <summary>
    /// Pixels per second: 150 at floor 0, plus 9 per floor, capped at 380 from floor 26 (150 + 26·9
    /// = 384).
    /// </summary>
    public double Speed => Math.Min(TopSpeed, 150 + Floors * 9);
    /// <summary>
    /// Seconds before the slab drops on its own: 6, minus 0.12 per floor, down to 2.4 from floor
    /// 30.
    /// </summary>
    public double Patience => Math.Max(2.4, 6 - Floors * 0.12);
    /// <summary>
    /// Largest centre offset that still counts as perfect. A base shrinks from 5 to 3 by floor 30
    /// and is raised to Speed·Wobble/100 + 1. For example, floor 20 gives a base of 3.67 and a
    /// speed term of 4.3, so the window is 4.3.
    /// </summary>
    public double PerfectWindow => Math.Max(3, 5 - Floors / 15.0) is var f ? Math.Max(f, Speed * Wobble / 100 + 1) : 5;
    public bool MovingIsGold => Moving.Hue == GoldHue;
    /// <summary>
    /// From floor 35, the slide speed pulses by ±15% with the time since spawn.
    /// </summary>
    public double Wobble => Floors < 35 ? 1 : 1 + 0.15 * Math.Sin(spawnAge * 5);
    public double SpawnAge => spawnAge;
    /// <summary>
    /// True during the last second before the automatic drop; the board flashes a warning outline.
    /// </summary>
    public bool Hurry => !Dropping && !Missed && Phase == GamePhase.Playing && spawnAge > Patience - 1;
    public double TopY(int index) => BaseTop - index * SlabHeight;
    /// <summary>
    /// Hovers Hover pixels above its landing row, and DropOffset shrinks that gap to zero during
    /// the fall.
    /// </summary>
    public double MovingTop => TopY(Slabs.Count) - (Dropping ? DropOffset : Hover);

    public Point FenneFenFeet
    {
        get
        {
            // Interpolates linearly from HopFrom to HopTo over 0.34 s, plus a sine arc that peaks
            // 54 px up halfway and is zero at both ends.
            var fraction = Math.Min(1, HopAge / 0.34);
            var x = HopFrom.X + (HopTo.X - HopFrom.X) * fraction;
            var baseY = HopFrom.Y + (HopTo.Y - HopFrom.Y) * fraction;
            var arc = Math.Sin(fraction * Math.PI) * 54;
            return new Point(x, baseY - arc);
        }
    }

    public override void Prepare() { if (Slabs.Count == 0) Reset(); }

    private void Reset()
    {
        baseHue = Rng.NextDouble();
        Slabs = [new Slab(320, MaxWidth, baseHue)];
        Chunks = [];
        Sparks = [];
        Popups = [];
        CurrentBanner = null;
        Camera = 0;
        Combo = 0;
        Missed = false;
        Dropping = false;
        overTime = 0;
        CheerAge = 9;
        HopAge = 1;
        HopFrom = new Point(320, BaseTop);
        HopTo = HopFrom;
        // Clouds are spaced about 150 px apart going up in world Y, so the sky keeps showing them
        // as the camera climbs.
        Clouds = [.. from index in Enumerable.Range(0, 14) select new Cloud { WorldY = 300 - index * 150 - Uniform(0, 60), X = Uniform(0, 640), Scale = Uniform(2.5, 4.5), Speed = Uniform(6, 18) }];
        SpawnMoving();
    }

    public override void SetUp()
    {
        Reset();
        speedTier = 0;
        Clock = 0;
    }

    private void SpawnMoving()
    {
        var previous = Slabs.Count > 0 ? Slabs[^1] : new Slab(320, MaxWidth, baseHue);
        // Sides alternate per floor: an odd slab count starts at the left edge moving right, an
        // even count at the right edge moving left.
        var fromLeft = Slabs.Count % 2 == 1;
        // Every tenth row is golden. Other rows step the hue by 0.047 from the round's random base
        // hue, wrapping at 1.
        var hue = Slabs.Count % 10 == 0 ? GoldHue : (baseHue + Slabs.Count * 0.047) % 1;
        // Starts 10 px inside the edge with the previous top's width, so a narrowed tower also
        // narrows the next slab.
        Moving = new Slab(fromLeft ? previous.Width / 2 + 10 : Arena.Width - previous.Width / 2 - 10, previous.Width, hue);
        Direction = fromLeft ? 1 : -1;
        spawnAge = 0;
    }

    public override void KeyDown(GameKey key)
    {
        if (key == GameKey.Space || key == GameKey.Down) Drop();
    }
    public override void Press(Point point) => Drop();

    private void Drop()
    {
        // The 0.2 s grace after a spawn keeps a repeated input from dropping the new slab at once.
        if (Dropping || Missed || spawnAge <= 0.2) return;
        Dropping = true;
        DropOffset = Hover;
        // The hop starts where the critter is now and aims at the landing row's top; Land later
        // retargets its X.
        HopFrom = FenneFenFeet;
        HopTo = new Point(HopFrom.X, TopY(Slabs.Count));
        HopAge = 0;
    }

    public override void Update(double dt)
    {
        Clock += dt;
        spawnAge += dt;
        HopAge += dt;
        CheerAge += dt;
        if (!Dropping && !Missed && spawnAge >= Patience) Drop();

        if (Dropping)
        {
            // At 520 px/s, the 50 px hover gap closes in about 0.1 s.
            DropOffset -= 520 * dt;
            if (DropOffset <= 0)
            {
                DropOffset = 0;
                Land();
            }
        }
        else if (!Missed)
        {
            var center = Moving.Center + Direction * Speed * Wobble * dt;
            var half = Moving.Width / 2;
            // Bounces inside a 6 px margin and clamps the centre so the slab never passes the
            // arena edge.
            if (center + half > Arena.Width - 6) { center = Arena.Width - 6 - half; Direction = -1; }
            else if (center - half < 6) { center = 6 + half; Direction = 1; }
            Moving = Moving with { Center = center };
        }

        UpdateEffects(dt);
        // Scrolls only once the hovering slab would sit above screen y 190. With 10 slabs, the
        // hover top is 378 − 220 − 50 = 108, so the target is 82; easing at rate 5 per second
        // smooths each step.
        var wanted = Math.Max(0, (190 - (TopY(Slabs.Count) - Hover)));
        Camera += (wanted - Camera) * Math.Min(1, dt * 5);

        if (Missed)
        {
            var before = overTime;
            overTime += dt;
            // Crossing 0.35 s plays the lose sound once; after 1.1 s the round finishes.
            if (before < 0.35 && overTime >= 0.35) SoundPlayer.Shared.Play(GameSound.Lose);
            if (overTime > 1.1) Finish();
        }
    }

    private void UpdateEffects(double dt)
    {
        foreach (var chunk in Chunks)
        {
            chunk.Velocity = new Vector(chunk.Velocity.X, chunk.Velocity.Y + 1100 * dt);
            chunk.Center = new Point(chunk.Center.X + chunk.Velocity.X * dt, chunk.Center.Y + chunk.Velocity.Y * dt);
            chunk.Angle += chunk.Spin * dt;
        }
        // Culled once their screen position, world Y plus Camera, falls 80 px below the arena.
        Chunks.RemoveAll(c => c.Center.Y + Camera > Arena.Height + 80);
        foreach (var spark in Sparks)
        {
            spark.Age += dt;
            spark.Velocity = new Vector(spark.Velocity.X, spark.Velocity.Y + 300 * dt);
            spark.Position = new Point(spark.Position.X + spark.Velocity.X * dt, spark.Position.Y + spark.Velocity.Y * dt);
        }
        Sparks.RemoveAll(s => s.Age >= s.Life);
        foreach (var popup in Popups) popup.Age += dt;
        Popups.RemoveAll(p => p.Age > 1);
        if (CurrentBanner is not null) CurrentBanner.Age += dt;
        if (CurrentBanner?.Age > 1.4) CurrentBanner = null;
        foreach (var cloud in Clouds)
        {
            cloud.X += cloud.Speed * dt;
            if (cloud.X > Arena.Width + 60) cloud.X = -60;
        }
    }

    private void Land()
    {
        Dropping = false;
        if (Slabs.Count == 0) return;
        var top = Slabs[^1];
        var topY = TopY(Slabs.Count);
        // The sign of offset tells which side overhangs; overlap is the shared span between the
        // two slabs' edges.
        var offset = Moving.Center - top.Center;
        var overlapLeft = Math.Max(Moving.Center - Moving.Width / 2, top.Center - top.Width / 2);
        var overlapRight = Math.Min(Moving.Center + Moving.Width / 2, top.Center + top.Width / 2);
        var overlap = overlapRight - overlapLeft;

        // Less than 6 px of contact is a miss. The whole slab falls as a chunk, the hop is
        // cancelled, and Update then times the end of the round.
        if (overlap < 6)
        {
            Missed = true;
            HopTo = HopFrom;
            Chunks.Add(new Chunk { Center = new Point(Moving.Center, topY + SlabHeight / 2), Width = Moving.Width, Velocity = new Vector(offset > 0 ? 90 : -90, -60), Angle = 0, Spin = offset > 0 ? 160 : -160, Hue = Moving.Hue });
            SoundPlayer.Shared.Play(GameSound.Hit);
            return;
        }

        Slab next;
        // A perfect drop snaps to the top slab's centre and widens it by 20 for gold, otherwise by
        // 4 + 2·min(Combo, 4). That is +6 on the first perfect, up to +12 from the fourth, capped
        // at MaxWidth.
        if (Math.Abs(offset) <= PerfectWindow)
        {
            Combo++;
            var gold = MovingIsGold;
            var widened = Math.Min(MaxWidth, top.Width + (gold ? 20 : 4 + Math.Min(Combo, 4) * 2));
            next = new Slab(top.Center, widened, Moving.Hue);
            PerfectBurst(new Point(top.Center, topY), widened);
            Popups.Add(new Popup { Position = new Point(top.Center, topY - 60), Age = 0, Text = gold ? "Golden" : (Combo > 1 ? $"Perfect x{Combo}" : "Perfect") });
            SoundPlayer.Shared.Play(gold ? GameSound.Win : GameSound.Powerup);
            CheerAge = 0;
        }
        else
        {
            // Otherwise the slab is trimmed to the overlap and the overhang breaks off. For
            // example, top 270–370 and moving 290–390 give a new slab centred at 330, 80 wide,
            // plus a 20 px chunk centred at 380 flying right.
            Combo = 0;
            next = new Slab((overlapLeft + overlapRight) / 2, overlap, Moving.Hue);
            var cutWidth = Moving.Width - overlap;
            var cut = offset > 0 ? overlapRight + cutWidth / 2 : overlapLeft - cutWidth / 2;
            Chunks.Add(new Chunk { Center = new Point(cut, topY + SlabHeight / 2), Width = cutWidth, Velocity = new Vector(offset > 0 ? 70 : -70, -40), Angle = 0, Spin = offset > 0 ? 220 : -220, Hue = Moving.Hue });
            SoundPlayer.Shared.Play(GameSound.Thud);
            Dust(new Point(next.Center, topY + SlabHeight), next.Width);
        }

        Slabs.Add(next);
        Score = Floors;
        // The achievement is added on every landing from floor 20. Floor 20 shows a banner, and
        // other multiples of 5 play the point sound with an argument that rises by one per five
        // floors, up to 7.
        if (Score >= 20) Earned.Add(Achievement.TowerTop);
        if (Score == 20) { CurrentBanner = new Banner { Text = "Skyscraper", Age = 0 }; SoundPlayer.Shared.Play(GameSound.Win); }
        else if (Score % 5 == 0) SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Score / 5));
        // Tier 1 starts at score 10 and tier 3 once Speed reaches its cap. A banner appears only
        // when the tier rises.
        var tier = Speed >= TopSpeed ? 3 : Score >= 10 ? 1 : 0;
        if (tier > speedTier) { speedTier = tier; CurrentBanner = new Banner { Text = tier == 3 ? "Top speed" : "Faster", Age = 0 }; }
        // The critter lands within ±20% of the new slab's width from its centre.
        HopTo = new Point(next.Center + Uniform(-0.2, 0.2) * next.Width, topY);
        SpawnMoving();
    }

    private void PerfectBurst(Point point, double width)
    {
        for (var i = 0; i < 18; i++)
        {
            // i / 17 spreads the 18 sparks evenly from the left edge to the right edge, both
            // included.
            var x = point.X - width / 2 + width * i / 17;
            Sparks.Add(new Spark { Position = new Point(x, point.Y), Velocity = new Vector(Uniform(-40, 40), Uniform(-220, -80)), Age = 0, Life = Uniform(0.5, 0.9), Gold = true });
        }
    }

    private void Dust(Point point, double width)
    {
        for (var i = 0; i < 8; i++)
        {
            // Each dust puff picks a random edge of the new slab and drifts outward from it.
            var direction = Rng.Next(2) == 0 ? 1.0 : -1;
            Sparks.Add(new Spark { Position = new Point(point.X + direction * width / 2, point.Y - 4), Velocity = new Vector(direction * Uniform(20, 70), Uniform(-60, -10)), Age = 0, Life = 0.45, Gold = false });
        }
    }

    /// <summary>
    /// Checks run in priority order: miss, round not playing, mid-hop, cheering within 0.7 s of a
    /// perfect, then watching the moving slab.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Missed) { pose.Eyes = EyeStyle.Dizzy; pose.Mouth = MouthStyle.Wavy; pose.Bump = WallSide.Top; return pose; }
        if (Phase != GamePhase.Playing) { pose.Mouth = MouthStyle.Smile; pose.Eyes = EyeStyle.Happy; return pose; }
        if (HopAge < 0.34)
        {
            pose.Legs = LegStyle.Dangle; pose.LegSwing = 1; pose.Arms = ArmStyle.Up;
            pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Big;
            return pose;
        }
        if (CheerAge < 0.7)
        {
            pose.Arms = ArmStyle.High; pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Big; pose.Blush = true;
            return pose;
        }
        var diff = Moving.Center - FenneFenFeet.X;
        // A 30 px dead zone keeps the eyes centred while the slab is near the critter.
        pose.LookX = diff > 30 ? 1 : diff < -30 ? -1 : 0;
        pose.LookY = -1;
        pose.Mouth = MouthStyle.Small;
        return pose;
    }

    /// <summary>
    /// A record, so Update replaces Moving with a with-expression; the particle classes below are
    /// mutable and updated in place.
    /// </summary>
    public sealed record Slab(double Center, double Width, double Hue);
    public sealed class Chunk { public Point Center; public double Width; public Vector Velocity; public double Angle; public double Spin; public double Hue; }
    public sealed class Spark { public Point Position; public Vector Velocity; public double Age; public double Life; public bool Gold; }
    public sealed class Popup { public Point Position; public double Age; public string Text = ""; }
    public sealed class Banner { public double Age; public string Text = ""; }
    public sealed class Cloud { public double WorldY; public double X; public double Scale; public double Speed; }
}
