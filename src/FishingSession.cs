/*
 * Runs one timed fishing round as a stage machine. Space and the mouse both feed PressDown and
 * PressUp, which start a charge, throw a cast, strike a bite or dismiss the result card. Update
 * advances the shared clocks each frame, announces the time of day, moves the scenery and then
 * runs the current stage: Casting flies the float and rolls the wait, Waiting and Bite time the
 * strike, and Reel plays out the fight until Land or an escape. Every stage change goes through
 * SetStage, so StageAge always counts from entry into the current stage, while Clock and Ramp run
 * for the whole round. FishingSprites holds pixel rows and colours for drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Cast, wait for a bite, then hold to keep the zone over the fish.</summary>
public sealed class FishingSession : GameSession
{
    /// <summary>Where the session stands between casts and catches.</summary>
    public enum Stage
    {
        Idle,
        Charging,
        Casting,
        Waiting,
        Bite,
        Reeling,
        Caught,
        Escaped,
    }

    /// <summary>Where the dock's planks begin on the backdrop.</summary>
    public readonly double DockTop = 196.0;

    /// <summary>Where the water surface begins on the backdrop.</summary>
    public readonly double WaterTop = 214.0;

    /// <summary>The buddy's horizontal position on the dock.</summary>
    public readonly double FenneFenX = 104.0;

    /// <summary>
    /// Round length in Elapsed units; Status counts down from it, and Update ends the round once it
    /// passes, allowing up to 12 extra while a fish is at Bite, Reeling or Caught.
    /// </summary>
    public readonly double SessionLength = 120.0;

    public readonly double SpriteCell = 4.0;

    /// <summary>
    /// Lower edge of the perfect band for CastReach; because 0.85 is above the long-cast threshold
    /// of 0.75, every perfect cast is also a long cast.
    /// </summary>
    public const double SweetSpotLower = 0.85;

    /// <summary>
    /// Also sets the charge speed: Update adds dt / 0.95 to Power each frame, so a charge climbs
    /// from 0 to 1 in 0.95.
    /// </summary>
    public const double SweetSpotUpper = 0.95;

    /// <summary>Catch payout per rarity tier, commons through legends.</summary>
    public static readonly int[] RarityPoints = [10, 20, 35, 60, 120];

    /// <summary>
    /// Changed only through SetStage, which also zeroes StageAge.
    /// </summary>
    public Stage CurrentStage { get; private set; }

    /// <summary>
    /// Time since the last SetStage; the bite window, nibble timing and card timeouts all compare
    /// against it.
    /// </summary>
    public double StageAge { get; private set; }

    /// <summary>
    /// Charge level between 0.1 and 1 while it swings; at release, Cast raises it to at least 0.12
    /// and uses it as the reach.
    /// </summary>
    public double Power { get; private set; }

    /// <summary>
    /// Rewritten every frame by Casting, Waiting, Bite and Reeling; other stages leave it where it
    /// was last put.
    /// </summary>
    public Point FloatPoint { get; private set; } = new(300.0, 230.0);

    /// <summary>
    /// The rod tip at the moment of release, used as the start of the cast arc.
    /// </summary>
    public Point FloatStart { get; private set; }

    /// <summary>
    /// Landing point computed from the reach; Waiting, Bite and Reeling all draw the float as
    /// offsets from it.
    /// </summary>
    public Point FloatTarget { get; private set; }

    /// <summary>
    /// Runs for the whole round and drives the sway, bob and thrash animations, while StageAge
    /// restarts at each stage.
    /// </summary>
    public double Clock { get; private set; }

    /// <summary>
    /// Set only by Reel, so it keeps its last value outside reeling.
    /// </summary>
    public bool Overlapping { get; private set; }

    public string? Message { get; private set; }

    public int Catches { get; private set; }

    /// <summary>
    /// True when GameProgress reported the last landed species as newly recorded; it adds 25 points
    /// and picks the bigger chime.
    /// </summary>
    public bool LastNew { get; private set; }

    public int LastPoints { get; private set; }

    /// <summary>A throw that lands in the sweet spot.</summary>
    public bool PerfectCast => CastReach >= SweetSpotLower && CastReach <= SweetSpotUpper;

    /// <summary>A throw that reaches wild water.</summary>
    public bool LongCast => CastReach > 0.75;

    /// <summary>A throw that barely clears the dock.</summary>
    public bool ShortCast => CastReach < 0.35;

    /// <summary>A bite is building toward its real grab.</summary>
    public bool Nibbling => CurrentStage == Stage.Waiting && nibbleAt >= 0.0 && StageAge >= nibbleAt
        && StageAge < nibbleAt + 0.25;

    /// <summary>The time-of-day banner and its note.</summary>
    public string? Shout { get; private set; }

    public string? ShoutNote { get; private set; }

    /// <summary>
    /// Zeroed when a new time of day is announced and grows by dt every frame, giving the banner an
    /// age.
    /// </summary>
    public double ShoutAge { get; private set; } = 9.0;

    public double NibbleAt => nibbleAt;

    public double WaitTime => waitTime;

    public FishSpecies? Hooked => hooked;

    /// <summary>
    /// Every random roll goes through this, including scenery, waits, nibbles, species and fish
    /// moves, so a seeded Random makes a round repeatable.
    /// </summary>
    public System.Random Rng { get; set; } = System.Random.Shared;

    /// <summary>Ripples and spray drops on the water.</summary>
    public List<Ripple> Ripples { get; private set; } = [];

    public List<Drop> Drops { get; private set; } = [];

    public List<Cloud> Clouds { get; private set; } = [];

    public List<Swimmer> Swimmers { get; private set; } = [];

    /// <summary>Where the fish is, on a ruler drawn from the bed to the surface.</summary>
    public double FishY { get; private set; } = 0.5;

    /// <summary>Where the zone sits, from its bottom edge to its top.</summary>
    public double ZoneY { get; private set; } = 0.2;

    /// <summary>How full the catch meter is reading.</summary>
    public double CatchProgress { get; private set; } = 0.35;

    /// <summary>What the last cast reached, from near the tip to the far edge.</summary>
    public double CastReach { get; private set; } = 0.5;

    /// <summary>
    /// Species on the line; Hook sets it, Reel and Land read it, and only SetUp clears it.
    /// </summary>
    private FishSpecies? hooked;

    /// <summary>
    /// Vertical speed of the zone, clamped to ±1.5 in Reel.
    /// </summary>
    private double zoneVelocity;

    /// <summary>
    /// Countdown until the fish picks a new target height.
    /// </summary>
    private double fishTimer;

    /// <summary>
    /// Marks a charge that began with the same press that dismissed a Caught or Escaped card, so
    /// PressUp can ignore a quick tap.
    /// </summary>
    private bool fromCard;

    /// <summary>
    /// Cooldown between reel sounds while the fish stays in the zone.
    /// </summary>
    private double reelSound;

    private bool mouseHeld;

    /// <summary>When the current nibble will begin; negative means the bite comes clean.</summary>
    private double nibbleAt = -1.0;

    private double fishTarget = 0.5;

    /// <summary>
    /// Time in Waiting before the bite; rolled when the float lands and pushed later by early
    /// presses.
    /// </summary>
    private double waitTime = 3.0;

    /// <summary>
    /// 0 until midday, 1 at midday and 2 at dusk; it only rises, so each banner is announced once.
    /// </summary>
    private int timeOfDay;

    /// <summary>
    /// Direction of the charge swing: up until Power hits 1, then down until it reaches 0.1.
    /// </summary>
    private bool chargeUp = true;

    public FishingSession(MiniGame game)
        : base(game)
    {
    }

    /// <summary>
    /// Difficulty ramp from 0 at the start to 1 at Elapsed 90; at 45 it is 0.5.
    /// </summary>
    public double Ramp => Math.Min(1.0, Elapsed / 90.0);

    /// <summary>
    /// Strike window after a bite: 0.7 at first, shrinking linearly to 0.45 from Elapsed 90 on.
    /// </summary>
    public double BiteWindow => 0.7 - 0.25 * Ramp;

    public override string OverTitle => Catches != 0 ? "Time's up" : "No bites";

    public override string OverDetail
    {
        get
        {
            // Counts species recorded in shared progress, not only this round's catches.
            int found = GameProgress.Shared.Fish.Count;
            return $"Caught {Catches} fish · {found}/{FishSpecies.All.Length} species found";
        }
    }

    /// <summary>
    /// Clamped at zero so the countdown never shows a negative time during overtime.
    /// </summary>
    public override string Status => $"{GameSession.Clock(Math.Max(0.0, SessionLength - Elapsed))} left";

    public override Control Board() => new FishingBoard(this);

    /// <summary>
    /// Linear map of NextDouble onto the range; for example, a roll of 0.5 in Uniform(0.2, 0.8)
    /// gives 0.5.
    /// </summary>
    private double Uniform(double low, double high) => low + Rng.NextDouble() * (high - low);

    /// <summary>
    /// Builds the scenery only once; later calls, including every SetUp, keep the existing clouds
    /// and swimmers.
    /// </summary>
    public override void Prepare()
    {
        if (Clouds.Count != 0)
        {
            return;
        }

        // Clouds start 140 apart with up to 60 of jitter, so the five of them spread across
        // roughly 0 to 620.
        Clouds = Enumerable.Range(0, 5)
            .Select(index => new Cloud
            {
                X = index * 140.0 + Uniform(0.0, 60.0),
                Y = Uniform(24.0, 120.0),
                // Far clouds stay small and slow so parallax reads.
                Scale = Uniform(2.5, 4.0),
            })
            .ToList();

        // A negative speed makes a swimmer drift left; UpdateScenery wraps it around either edge.
        Swimmers = Enumerable.Range(0, 5)
            .Select(_ => new Swimmer
            {
                X = Uniform(0.0, 640.0),
                Y = Uniform(270.0, 420.0),
                Speed = Uniform(-40.0, 40.0),
                Size = Uniform(2.0, 3.5),
            })
            .ToList();
    }

    /// <summary>
    /// Restores every per-round value while keeping the scenery, so each new round starts Idle with
    /// a fresh clock and no time-of-day banner.
    /// </summary>
    public override void SetUp()
    {
        Prepare();
        CurrentStage = Stage.Idle;
        StageAge = 0.0;
        Power = 0.0;
        Ripples = [];
        Drops = [];
        Message = null;
        Catches = 0;
        hooked = null;
        mouseHeld = false;
        chargeUp = true;
        Clock = 0.0;
        FloatPoint = new Point(300.0, 230.0);
        FishY = 0.5;
        ZoneY = 0.2;
        zoneVelocity = 0.0;
        fishTarget = 0.5;
        fishTimer = 0.0;
        waitTime = 3.0;
        reelSound = 0.0;
        CatchProgress = 0.35;
        Overlapping = false;
        LastNew = false;
        LastPoints = 0;
        CastReach = 0.5;
        nibbleAt = -1.0;
        Shout = null;
        ShoutNote = null;
        ShoutAge = 9.0;
        timeOfDay = 0;
    }

    public override void KeyDown(GameKey key)
    {
        if (key == GameKey.Space)
        {
            PressDown();
        }
    }

    public override void KeyUp(GameKey key)
    {
        if (key == GameKey.Space)
        {
            PressUp();
        }
    }

    /// <summary>
    /// mouseHeld is set before PressDown so that Holding already reads true if the press starts or
    /// continues a reel.
    /// </summary>
    public override void Press(Point point)
    {
        mouseHeld = true;
        PressDown();
    }

    public override void Release(Point point)
    {
        mouseHeld = false;
        PressUp();
    }

    /// <summary>
    /// Either input counts, so reeling works with the mouse or Space.
    /// </summary>
    public bool Holding => mouseHeld || Held.Contains(GameKey.Space);

    /// <summary>
    /// Pivot 30 right of the buddy and 26 above the dock, at (134, 170).
    /// </summary>
    public Point RodBase => new(FenneFenX + 30.0, DockTop - 26.0);

    /// <summary>
    /// The rod, in degrees up from the dock. It leans toward the lake all
    /// session; charging lifts it, casting whips it forward, reeling nods.
    /// </summary>
    public double RodAngle => CurrentStage switch
    {
        Stage.Charging => -60.0 - Power * 70.0,
        Stage.Casting => -130.0 + Math.Min(1.0, StageAge / 0.18) * 95.0,
        Stage.Reeling => -38.0 + Math.Sin(Clock * 30.0) * 2.0 - (Holding ? 6.0 : 0.0),
        Stage.Bite => -34.0 + Math.Sin(Clock * 40.0) * 3.0,
        _ => -48.0 + Math.Sin(Clock * 1.5) * 1.5,
    };

    /// <summary>Where the line meets the end of the rod.</summary>
    public Point RodTip
    {
        get
        {
            // Degrees to radians; a negative angle points the rod up, since screen y grows
            // downward.
            double angle = RodAngle * Math.PI / 180.0;
            // The rod is 96 long; at the idle lean of about -48 degrees, the tip sits near (198,
            // 99).
            return new Point(
                RodBase.X + Math.Cos(angle) * 96.0,
                RodBase.Y + Math.Sin(angle) * 96.0);
        }
    }

    /// <summary>Whether line runs from the tip to the float instead of resting on the dock.</summary>
    public bool LineOut => CurrentStage is Stage.Casting or Stage.Waiting or Stage.Bite or Stage.Reeling;

    /// <summary>
    /// 0.3 for rarity 1 and 0.02 narrower per tier above it, so rarity 5 gets 0.22; with nothing
    /// hooked it stays at 0.3.
    /// </summary>
    public double ZoneSize => 0.3 - 0.02 * ((hooked?.Rarity ?? 1) - 1);

    /// <summary>
    /// Empty fallbacks let drawing code read the hooked fish even when there is none.
    /// </summary>
    public string[] HookedRows => hooked?.Rows ?? [];

    public Func<char, Color?> HookedPalette => hooked?.Palette ?? (_ => null);

    public string HookedName => hooked?.Name ?? "";

    public int HookedRarity => hooked?.Rarity ?? 1;

    /// <summary>
    /// Stages that are not listed (Charging, Casting and Reeling) ignore presses; reeling reads
    /// Holding instead.
    /// </summary>
    private void PressDown()
    {
        switch (CurrentStage)
        {
            case Stage.Idle:
                SetStage(Stage.Charging);
                Power = 0.0;
                chargeUp = true;
                Message = null;
                return;
            case Stage.Waiting:
                // The fail window runs 0.45 from the nibble start, longer than the 0.25 that
                // Nibbling shows, so a press just after the dip still loses the fish.
                if (nibbleAt >= 0.0 && StageAge >= nibbleAt && StageAge < nibbleAt + 0.45)
                {
                    Message = "Too early";
                    SoundPlayer.Shared.Play(GameSound.Wrong);
                    SetStage(Stage.Escaped);
                }
                else
                {
                    // Impatience drifts the bite later.
                    SoundPlayer.Shared.Play(GameSound.Tick);
                    // An early press outside a nibble only delays the bite: pressing at StageAge
                    // 2.5 with waitTime 3 moves the bite to 3.5.
                    waitTime = Math.Max(waitTime, StageAge + 1.0);
                }
                return;
            case Stage.Bite:
                Hook();
                return;
            case Stage.Caught:
                // The card must be visible for more than 0.5 before a press dismisses it; the same
                // press then starts a new charge.
                if (StageAge > 0.5)
                {
                    SetStage(Stage.Idle);
                    // From Idle, the nested call enters Charging and resets Power.
                    PressDown();
                    fromCard = true;
                }
                return;
            case Stage.Escaped:
                if (StageAge > 0.4)
                {
                    Message = null;
                    SetStage(Stage.Idle);
                    PressDown();
                    fromCard = true;
                }
                return;
        }
    }

    /// <summary>
    /// Releasing only matters while Charging, and that release is what throws the cast.
    /// </summary>
    private void PressUp()
    {
        if (CurrentStage == Stage.Charging)
        {
            // A quick tap that dismissed the result card does not throw a cast.
            if (fromCard && StageAge < 0.25)
            {
                SetStage(Stage.Idle);
            }
            else
            {
                Cast();
            }
        }

        // Cleared on every release, so only the release right after a card dismissal gets the
        // quick-tap check.
        fromCard = false;
    }

    private void Cast()
    {
        // A minimum reach of 0.12 means even an instant release lands in the water.
        double reach = Math.Max(0.12, Power);
        CastReach = reach;
        FloatStart = RodTip;
        // Reach maps linearly to distance and depth: 0.9 lands at (563, 273), and 0.12 at about
        // (274, 234).
        FloatTarget = new Point(
            230.0 + reach * 370.0,
            WaterTop + 14.0 + reach * 50.0);
        SetStage(Stage.Casting);
        SoundPlayer.Shared.Play(GameSound.Jump);
    }

    private void Hook()
    {
        // A throw into wild water reaches higher rarities more often.
        double rampBonus = LongCast ? Math.Min(1.0, Ramp + 0.3 + (PerfectCast ? 0.15 : 0.0)) : Ramp;
        // For example, with Ramp 0.2 a perfect cast rolls at 0.65 and an ordinary long cast at
        // 0.5; the bonus is capped at 1.
        FishSpecies fish = FishSpecies.Roll(rampBonus, Rng);
        hooked = fish;
        FishY = 0.5;
        // The fish starts mid-water with a random first target, while the zone starts at 0.35,
        // just below it.
        fishTarget = Uniform(0.2, 0.8);
        fishTimer = 0.0;
        ZoneY = 0.35;
        zoneVelocity = 0.0;
        // The meter starts at 0.35, so the fight begins with the fish outside the zone only if it
        // drifts away from it.
        CatchProgress = 0.35;
        Message = null;
        SetStage(Stage.Reeling);
        SoundPlayer.Shared.Play(GameSound.Reel);
    }

    public override void Update(double dt)
    {
        Clock += dt;
        StageAge += dt;
        ShoutAge += dt;

        // Noon and dusk announce themselves.
        int stage = (int)Math.Min(2.0, Elapsed / 45.0);
        // Stage 1 begins at Elapsed 45 and stage 2 at 90; if one frame jumps past both, only the
        // dusk banner is shown.
        if (stage > timeOfDay)
        {
            timeOfDay = stage;
            Shout = stage == 1 ? "Midday" : "Dusk";
            ShoutNote = stage == 1 ? "Fish fight harder" : "Rare fish are biting";
            ShoutAge = 0.0;
            SoundPlayer.Shared.Play(GameSound.Point, 2 + stage);
        }

        // Scenery moves before the stage logic, so ripples and drops added this frame start ageing
        // next frame.
        UpdateScenery(dt);

        switch (CurrentStage)
        {
            case Stage.Charging:
                double swell = dt / SweetSpotUpper;
                Power += chargeUp ? swell : -swell;
                if (Power >= 1.0)
                {
                    Power = 1.0;
                    chargeUp = false;
                }

                // The charge swings between 0.1 and 1 without stopping; a full fall from 1 to 0.1
                // takes about 0.86.
                if (Power <= 0.1)
                {
                    chargeUp = true;
                }

                break;
            case Stage.Casting:
                // The flight always takes 0.7 regardless of reach.
                double arc = Math.Min(1.0, StageAge / 0.7);
                double x = FloatStart.X + (FloatTarget.X - FloatStart.X) * arc;
                // A sine lift of up to 90 at the midpoint arcs the float above the straight line.
                double y = FloatStart.Y + (FloatTarget.Y - FloatStart.Y) * arc
                    - Math.Sin(arc * Math.PI) * 90.0;
                FloatPoint = new Point(x, y);
                if (arc >= 1.0)
                {
                    FloatPoint = FloatTarget;
                    Splash(FloatTarget, 10);
                    SoundPlayer.Shared.Play(GameSound.Splash);
                    // A long throw waits longer for a bite; a short one is answered sooner.
                    double stir = LongCast ? 1.3 : ShortCast ? 0.6 : 1.0;
                    // At Ramp 0 the wait is between 1.5 and 4.5, and at Ramp 1 between 1.1 and
                    // 3.0, then scaled by 1.3, 0.6 or 1.
                    waitTime = Uniform(1.5 - 0.4 * Ramp, 4.5 - 1.5 * Ramp) * stir;

                    // After midday the lake sometimes nips before it grabs; most
                    // bites still come clean.
                    nibbleAt = timeOfDay >= 1 && waitTime > 1.4 && Rng.NextDouble() < 0.3
                        ? Uniform(0.5, waitTime - 0.7)
                        : -1.0;
                    // When the nibble roll fails, nibbleAt stays -1, so Nibbling and the
                    // early-press trap stay off.
                    SetStage(Stage.Waiting);
                }

                break;
            case Stage.Waiting:
                // The float bobs with the current; a nibble shows before a grab.
                FloatPoint = new Point(
                    FloatTarget.X,
                    FloatTarget.Y + Math.Sin(Clock * 3.0) * 1.5 + (Nibbling ? 3.0 : 0.0));
                // Fires when StageAge*10 crosses a multiple of 25, giving a ripple every 2.5 of
                // waiting.
                if ((int)(StageAge * 10.0) % 25 == 0
                    && (int)((StageAge - dt) * 10.0) % 25 != 0)
                {
                    Ripples.Add(new Ripple { Position = FloatTarget, Age = 0.0 });
                }

                if (StageAge >= waitTime)
                {
                    SetStage(Stage.Bite);
                    Splash(FloatTarget, 8);
                    SoundPlayer.Shared.Play(GameSound.Splash);
                }

                break;
            case Stage.Bite:
                // The float dips 6 and jitters sideways for the length of the bite window.
                FloatPoint = new Point(
                    FloatTarget.X + Uniform(-1.5, 1.5),
                    FloatTarget.Y + 6.0);
                // Without a press inside BiteWindow, the bite becomes an escape.
                if (StageAge > BiteWindow)
                {
                    Message = "It got away";
                    SoundPlayer.Shared.Play(GameSound.Wrong);
                    SetStage(Stage.Escaped);
                }

                break;
            case Stage.Reeling:
                Reel(dt);
                break;
            case Stage.Caught:
                // The catch card clears itself after 3.2 if no press dismisses it first.
                if (StageAge > 3.2)
                {
                    SetStage(Stage.Idle);
                }

                break;
            case Stage.Escaped:
                // The escape card clears after 1.1, along with its message.
                if (StageAge > 1.1)
                {
                    Message = null;
                    SetStage(Stage.Idle);
                }

                break;
        }

        bool busy = CurrentStage is Stage.Bite or Stage.Reeling or Stage.Caught;
        // Idle, Charging, Casting and Waiting end the round as soon as time is up, while an active
        // fish can delay the end by up to 12.
        if (Elapsed >= SessionLength && (!busy || Elapsed > SessionLength + 12.0))
        {
            // A score of 0 is an outing the lake declined, and the chime says so.
            SoundPlayer.Shared.Play(Catches == 0 ? GameSound.TimeOut : GameSound.GameOver);
            Finish();
        }
    }

    /// <summary>
    /// Zeroing StageAge here is what every stage timer depends on.
    /// </summary>
    private void SetStage(Stage next)
    {
        CurrentStage = next;
        StageAge = 0.0;
    }

    private void Reel(double dt)
    {
        // Rarity drives every fight parameter below; 1 is used when nothing is hooked.
        double rarity = hooked?.Rarity ?? 1;

        // Every species has a rhythm: rarer fish change direction more often.
        fishTimer -= dt;
        if (fishTimer <= 0.0)
        {
            // At rarity 1 the fish retargets every 0.54 to 1.52; at rarity 5 the divisor is 1.4,
            // giving 0.36 to 1.0.
            fishTimer = Uniform(0.5, 1.4) / (0.8 + rarity * 0.12);
            fishTarget = Uniform(0.04, 0.96);
        }

        // Fish swim faster with rarity and as the session wears on.
        double speed = (0.32 + rarity * 0.08) * (1.0 + 0.12 * Ramp);
        // Remaining distance to the target, signed.
        double pull = fishTarget - FishY;
        // The step is capped at speed*dt either way, so the fish glides and stops exactly on
        // target; at speed 0.4 and dt 0.016 that is 0.0064 per frame.
        FishY += Math.Max(-speed * dt, Math.Min(speed * dt, pull));
        // Rarity 4 and up also jolts the fish at random, about 1.2 times per unit of time.
        if (rarity >= 4 && Rng.NextDouble() < dt * 1.2)
        {
            FishY += Uniform(-0.06, 0.06);
        }

        // Keeps the fish between 0.02 and 0.98, inside the zone's reach.
        FishY = Math.Min(0.98, Math.Max(0.02, FishY));

        // Holding lifts the zone and letting go lets it sink; it bounces off
        // the bottom and stops at the top.
        zoneVelocity += (Holding ? 2.7 : -2.3) * dt;
        zoneVelocity = Math.Max(-1.5, Math.Min(1.5, zoneVelocity));
        ZoneY += zoneVelocity * dt;
        // Hitting the bottom keeps 30% of the speed as an upward bounce.
        if (ZoneY < 0.0)
        {
            ZoneY = 0.0;
            zoneVelocity = -zoneVelocity * 0.3;
        }

        // The top stop keeps the whole zone inside the 0 to 1 track.
        if (ZoneY > 1.0 - ZoneSize)
        {
            ZoneY = 1.0 - ZoneSize;
            zoneVelocity = 0.0;
        }

        Overlapping = FishY >= ZoneY && FishY <= ZoneY + ZoneSize;

        // The meter fills while the fish sits in the zone and drains otherwise.
        if (Overlapping)
        {
            // Rarity 1 fills at 0.38, so from 0.35 it takes about 1.7 of steady overlap to land;
            // rarity 5 fills at 0.26.
            CatchProgress += (0.38 - 0.03 * (rarity - 1.0)) * dt;
            // The reel's winding sound, rate-limited.
            reelSound -= dt;
            if (reelSound <= 0.0)
            {
                reelSound = 0.16;
                SoundPlayer.Shared.Play(GameSound.Reel);
            }
        }
        else
        {
            // Rarity 1 drains at 0.17 at Ramp 0, so a fresh meter at 0.35 empties in about 2.06
            // out of the zone.
            CatchProgress -= (0.15 + 0.02 * rarity) * (1.0 + 0.2 * Ramp) * dt;
        }

        // Fighting fish thrash, and occasionally throw spray.
        FloatPoint = new Point(
            FloatTarget.X + Math.Sin(Clock * 23.0) * 3.0,
            FloatTarget.Y + 4.0 + Math.Cos(Clock * 17.0) * 2.0);
        // About six small sprays per unit of time while reeling.
        if (Rng.NextDouble() < dt * 6.0)
        {
            Splash(FloatPoint, 2);
        }

        // Reaching 1 lands the fish and reaching 0 loses it; both change the stage, so Reel stops
        // running.
        if (CatchProgress >= 1.0)
        {
            Land();
        }
        else if (CatchProgress <= 0.0)
        {
            Message = "It got away";
            SoundPlayer.Shared.Play(GameSound.Wrong);
            SetStage(Stage.Escaped);
        }
    }

    /// <summary>
    /// Guarded against a null hooked even though only Reel calls it.
    /// </summary>
    private void Land()
    {
        FishSpecies? fish = hooked;
        if (fish is null)
        {
            return;
        }

        Catches += 1;
        // CatchFish records the species and returns whether it was new.
        LastNew = GameProgress.Shared.CatchFish(fish.Id);
        // Rarity is clamped to index 0 to 4; a new rarity-3 fish scores 35 + 25 = 60.
        LastPoints = RarityPoints[Math.Max(0, Math.Min(4, fish.Rarity - 1))] + (LastNew ? 25 : 0);
        Score += LastPoints;
        SoundPlayer.Shared.Play(LastNew ? GameSound.GameOver : GameSound.Caught);
        Splash(FloatPoint, 14);
        SetStage(Stage.Caught);
    }

    /// <summary>
    /// One ripple plus count drops flung upward; negative y velocity rises before the gravity in
    /// UpdateScenery pulls the drops back.
    /// </summary>
    private void Splash(Point point, int count)
    {
        Ripples.Add(new Ripple { Position = point, Age = 0.0 });
        for (int index = 0; index < count; index++)
        {
            Drops.Add(new Drop
            {
                Position = point,
                Velocity = new Vector(Uniform(-70.0, 70.0), Uniform(-170.0, -60.0)),
                Age = 0.0,
            });
        }
    }

    /// <summary>
    /// The lists hold structs, so each loop copies an element, changes it and writes it back;
    /// without the write-back, nothing would move.
    /// </summary>
    private void UpdateScenery(double dt)
    {
        double elapsed = dt;

        for (int cloud = 0; cloud < Clouds.Count; cloud++)
        {
            Cloud value = Clouds[cloud];
            // Drift speed scales with size: a cloud of scale 3 moves 8 per unit of time.
            value.X += 8.0 * elapsed * value.Scale / 3.0;
            // A cloud that passes 40 beyond the right edge re-enters at -60.
            if (value.X > Arena.Width + 40.0)
            {
                value.X = -60.0;
            }

            Clouds[cloud] = value;
        }

        for (int fish = 0; fish < Swimmers.Count; fish++)
        {
            Swimmer value = Swimmers[fish];
            value.X += value.Speed * elapsed;
            // Swimmers wrap 30 past either edge, so both directions loop.
            if (value.X > Arena.Width + 30.0)
            {
                value.X = -30.0;
            }

            if (value.X < -30.0)
            {
                value.X = Arena.Width + 30.0;
            }

            Swimmers[fish] = value;
        }

        for (int ripple = 0; ripple < Ripples.Count; ripple++)
        {
            Ripple value = Ripples[ripple];
            value.Age += dt;
            Ripples[ripple] = value;
        }

        // Ripples expire after 1.2 and drops after 0.6, which keeps both lists bounded.
        Ripples.RemoveAll(ripple => ripple.Age > 1.2);

        for (int drop = 0; drop < Drops.Count; drop++)
        {
            Drop value = Drops[drop];
            value.Age += dt;
            // Gravity of 500 is added to vertical velocity before the position step.
            value.Velocity = new Vector(value.Velocity.X, value.Velocity.Y + 500.0 * elapsed);
            value.Position = new Point(
                value.Position.X + value.Velocity.X * elapsed,
                value.Position.Y + value.Velocity.Y * elapsed);
            Drops[drop] = value;
        }

        Drops.RemoveAll(drop => drop.Age > 0.6);
    }

    public BuddyPose Pose()
    {
        // Facing the water suits a fisher best.
        var pose = new BuddyPose { LookX = 1 };
        switch (CurrentStage)
        {
            case Stage.Idle:
                // Content over the water, with the occasional blink.
                pose.Mouth = MouthStyle.Smile;
                // int(Clock*0.5) % 4 == 3 holds for Clock in [6, 8), giving a closed-eye stretch
                // once every 8.
                if (Phase == GamePhase.Playing && (int)(Clock * 0.5) % 4 == 3)
                {
                    pose.Eyes = EyeStyle.Closed;
                }

                break;
            case Stage.Charging:
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Small;
                pose.RaiseRight = true;
                break;
            case Stage.Casting:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Big;
                pose.RaiseRight = true;
                break;
            case Stage.Waiting:
                // Patient and a little wistful, watching the bobber.
                pose.Mouth = MouthStyle.Small;
                // Closed for StageAge in [2.5, 3.75) of every 3.75, wide otherwise.
                pose.Eyes = (int)(StageAge * 0.8) % 3 == 2 ? EyeStyle.Closed : EyeStyle.Wide;
                break;
            case Stage.Bite:
                pose.Eyes = EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Big;
                pose.RaiseRight = true;
                break;
            case Stage.Reeling:
                // Holding on the good side of the zone; squinting when it slips.
                pose.Eyes = Overlapping ? EyeStyle.Sparkle : EyeStyle.Determined;
                pose.Mouth = Overlapping ? MouthStyle.Grit : MouthStyle.Frown;
                pose.RaiseRight = true;
                pose.RaiseLeft = true;
                // The body alternates between 0 and 1 every 1/12 of a time unit while reeling.
                pose.BodyShift = (int)(Clock * 12.0) % 2 == 0 ? 0 : 1;
                break;
            case Stage.Caught:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.High;
                pose.Blush = true;
                break;
            case Stage.Escaped:
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Frown;
                break;
        }

        return pose;
    }

    public struct Cloud
    {
        public double X;

        public double Y;

        public double Scale;
    }

    public struct Drop
    {
        public Point Position;

        public Vector Velocity;

        public double Age;
    }

    public struct Ripple
    {
        public Point Position;

        public double Age;
    }

    public struct Swimmer
    {
        public double X;

        public double Y;

        public double Speed;

        public double Size;
    }
}

/// <summary>
/// Pixel rows are strings of colour keys resolved by ColorFor; each character is one cell of a
/// sprite.
/// </summary>
internal static class FishingSprites
{
    public static readonly string[] Cloud =
    [
        "...WWW....",
        ".WWWWWWW..",
        "WWWWWWWWWW",
        ".wwwwwwww.",
    ];

    public static readonly string[] Bobber =
    [
        "..W..",
        ".RRR.",
        "RRWRR",
        "WWWWW",
        ".WWW.",
    ];

    public static readonly string[] Lily =
    [
        "..gGGGGg..",
        ".gGGGGGGg.",
        "gGGGGG....",
        ".gGGGGGGg.",
        "..gggggg..",
    ];

    public static readonly Color Plank = ColorExtensions.Rgb(0.62, 0.44, 0.28, 1.0);

    public static readonly Color PlankLight = ColorExtensions.Rgb(0.74, 0.55, 0.36, 1.0);

    public static readonly Color PlankDark = ColorExtensions.Rgb(0.42, 0.28, 0.18, 1.0);

    /// <summary>
    /// Handles its own three keys first and passes every other character to
    /// OutfitExtensions.ColorFor.
    /// </summary>
    public static Color? ColorFor(char key) => key switch
    {
        'G' => ColorExtensions.Rgb(0.42, 0.72, 0.4, 1.0),
        'g' => ColorExtensions.Rgb(0.3, 0.56, 0.3, 1.0),
        'w' => ColorExtensions.Rgb(0.86, 0.9, 0.97, 1.0),
        _ => OutfitExtensions.ColorFor(key),
    };
}
