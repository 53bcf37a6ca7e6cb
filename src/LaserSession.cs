/*
 * Runs a timed chase in which the buddy steers toward the pointer and scores by reaching the
 * centre of a ring that spawns, drifts and expires. Each Update moves the timer, popups, sparks
 * and trail, plays countdown and stage sounds, then calls Chase, MoveRing and CheckRing in that
 * order, so a catch is judged against the buddy's new position and the ring's new centre.
 * Difficulty comes from Heat, which goes from 0 to 1 over RampTime and shrinks rings, shortens
 * their life and the chain window. Pose and Lean read the same state to draw the buddy each frame.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia;

namespace FenneFen;

/// <summary>Chase the laser pointer.</summary>
public sealed class LaserSession : GameSession
{
    /// <summary>
    /// Length of a round in seconds; SetUp copies it into TimeLeft, and Chase uses it to scale the
    /// jump threshold by frame length.
    /// </summary>
    public const double Duration = 60;

    /// <summary>
    /// Seconds until Heat reaches 1; after 45 s every Heat-driven value stays at its hardest
    /// setting.
    /// </summary>
    public const double RampTime = 45;

    /// <summary>
    /// Seconds per stage; with the cap of 4 in Update, stages begin at 0, 15, 30 and 45 s.
    /// </summary>
    public const double StageLength = 15;

    /// <summary>
    /// Chain count at which the bonus stops growing: chain 6 or more earns 10 + 25 = 35 per ring.
    /// </summary>
    public const int TopChain = 6;

    public Random Rng { get; set; } = new();

    /// <summary>
    /// Born is the Elapsed value at spawn, Life the seconds it may stay before it counts as missed,
    /// and Drift its velocity in pixels per second.
    /// </summary>
    public record struct Ring(Point Center, double Born, double Life, Vector Drift);

    public record struct Spark(Point Point, Vector Velocity, double Time, Color Color);

    /// <summary>
    /// Chain marks a popup that carries a chain bonus, and Bad marks the one shown for a missed
    /// ring.
    /// </summary>
    public readonly record struct Popup(
        string Text,
        Point Point,
        double Time,
        bool Chain,
        bool Bad = false);

    public List<Spark> Sparks { get; private set; } = [];

    public List<Popup> Popups { get; private set; } = [];

    /// <summary>
    /// Up to the last 8 pointer positions, oldest first.
    /// </summary>
    public List<Point> Trail { get; private set; } = [];

    public double TimeLeft { get; private set; } = Duration;

    /// <summary>
    /// Starts at -10 so that Elapsed - LastRingTime is too large for any chain window or the
    /// happy-face check at the start of a round.
    /// </summary>
    public double LastRingTime { get; private set; } = -10;

    /// <summary>
    /// -10 keeps Pouncing false and PounceLift at 0 until the first pounce.
    /// </summary>
    public double PounceTime { get; private set; } = -10;

    public Vector PounceDirection { get; private set; } = new(1, 0);

    public int Stage { get; private set; } = 1;

    public double ShoutTime { get; private set; } = -10;

    public LaserSession(MiniGame game) : base(game)
    {
    }

    /// <summary>
    /// Buddy position and velocity in arena pixels; only Chase writes them during play.
    /// </summary>
    private Point position;

    private Vector velocity;

    /// <summary>
    /// Pointer as it was on the previous Chase call, used to detect sudden jumps; null when there
    /// was no pointer.
    /// </summary>
    private Point? lastPointer;

    public Point Position => position;

    public Vector Velocity => velocity;

    public Ring? CurrentRing { get; private set; }

    public int Chain { get; private set; }

    public int BestChain { get; private set; }

    public int Rings { get; private set; }

    public int Expired { get; private set; }

    public Point? NextCenter { get; private set; }

    /// <summary>
    /// Elapsed time at which the pointer went out of sight; null while it is within SightRadius.
    /// </summary>
    public double? LostSince { get; private set; }

    /// <summary>
    /// The buddy counts as startled while Elapsed is below this time.
    /// </summary>
    public double StartledUntil { get; private set; } = -10;

    // -- the buddy's little head of steam ------------------------------------

    Vector wander;

    /// <summary>
    /// Elapsed time after which WanderAbout picks a new wander velocity.
    /// </summary>
    double nextWander;

    /// <summary>
    /// Earliest Elapsed time for the next pounce.
    /// </summary>
    double nextPounce;

    /// <summary>
    /// Whole seconds left at the last countdown check; starts at 60 so that only drops below that
    /// are acted on.
    /// </summary>
    int lastTick;

    public override string Status
    {
        get
        {
            // The chain appears only while another catch could still extend it, that is within
            // ChainWindow of the last ring.
            var chain = Chain > 1 && Elapsed - LastRingTime < ChainWindow
                ? $"  ·  Chain x{Chain}"
                : "";
            return Clock(TimeLeft) + chain;
        }
    }

    public override bool HidesCursor => true;

    public override string OverTitle =>
        Rings >= 30 ? "Big zoomies" : "Time's up";

    public override string? OverDetail
    {
        get
        {
            // No rings means no detail line; otherwise "1 ring" or "N rings", with the best chain
            // added from 2 up.
            if (Rings == 0) return null;
            var rings = $"{Rings} ring{(Rings == 1 ? "" : "s")}";
            return BestChain >= 2 ? $"{rings} · best chain x{BestChain}" : rings;
        }
    }

    public override Control Board() => new LaserBoard(this);

    // --------------------------------------------------------------------------

    /// <summary>Where the ring first appears.</summary>
    public double Top => 76;

    // The whole ramp hangs on one number.

    public double Heat => Math.Min(1, Elapsed / RampTime);

    /// <summary>
    /// Goes from 9 cells at the start to 5.5 cells once Heat is 1; at Heat 0.5 it is 7.25 cells.
    /// </summary>
    public double RingRadius => Cell * (9 - 3.5 * Heat);

    /// <summary>
    /// Ring lifetime in seconds: 7.0 at the start, 2.2 once the ramp is done.
    /// </summary>
    public double RingLife => 7.0 - 4.8 * Heat;

    public double Spread => 0.35 + 0.2 * Heat;

    /// <summary>
    /// Catches within this many seconds extend a chain: 2.4 s at first, 1.5 s at full Heat.
    /// </summary>
    public double ChainWindow => 2.4 - 0.9 * Heat;

    /// <summary>
    /// Rings stand still for the first 20 s, then their drift speed rises linearly to 34 cells per
    /// second at 40 s.
    /// </summary>
    public double DriftSpeed =>
        Cell * 34 * Math.Min(1, Math.Max(0, Elapsed - 20) / 20);

    /// <summary>
    /// At least 420 px/s; an 800 by 600 arena gives max(420, 450) = 450.
    /// </summary>
    public double MaxSpeed => Math.Max(420, Math.Min(Arena.Width, Arena.Height) * 0.75);

    /// <summary>How close the pointer must come before the buddy notices it at all.</summary>
    public double SightRadius =>
        Math.Max(Cell * 36, Math.Min(Arena.Width, Arena.Height) * 0.34);

    public bool Startled => Elapsed < StartledUntil;

    public bool Lost => LostSince != null;

    /// <summary>
    /// A pounce lasts 0.35 s from PounceTime.
    /// </summary>
    public bool Pouncing => Elapsed - PounceTime < 0.35;

    public double PounceLift
    {
        get
        {
            // Age runs from 0 to 1 across the pounce, so the sine gives a hop that peaks at 4
            // cells halfway through, at 0.175 s.
            var age = (Elapsed - PounceTime) / 0.35;
            return age is >= 0 and < 1
                ? Math.Sin(age * Math.PI) * Cell * 4
                : 0;
        }
    }

    // --------------------------------------------------------------------------

    public override void Prepare()
    {
        // Only the intro places the buddy here; in other phases its position stays where it is.
        if (Phase != GamePhase.Intro) return;
        // Puts the buddy 7 cells above the start point, but no lower than 8 cells above the arena
        // bottom.
        position = new Point(FenneFenStart.X, Math.Min(FenneFenStart.Y - Cell * 7, Arena.Height - Cell * 8));
    }

    public override void SetUp()
    {
        // Same placement as Prepare, then every piece of round state goes back to its start value.
        position = new Point(FenneFenStart.X, Math.Min(FenneFenStart.Y - Cell * 7, Arena.Height - Cell * 8));
        velocity = new Vector();
        Sparks = [];
        Popups = [];
        Trail = [];
        TimeLeft = Duration;
        Chain = 0;
        BestChain = 0;
        Rings = 0;
        LastRingTime = -10;
        PounceTime = -10;
        nextPounce = 0;
        Expired = 0;
        Stage = 1;
        ShoutTime = -10;
        // 60 matches the first whole second of Duration, so the countdown check acts first when
        // the clock drops to 59.
        lastTick = 60;
        LostSince = null;
        StartledUntil = -10;
        lastPointer = null;
        wander = new Vector();
        nextWander = 0;
        NextCenter = null;
        // NextCenter was cleared just above, so the first ring is placed away from the buddy and a
        // preview spot is chosen after it.
        CurrentRing = MakeRing(position);
    }

    Ring MakeRing(Point awayFrom)
    {
        // Drift direction is uniform; the pace is read now, so a ring keeps the drift speed it was
        // born with.
        var angle = DeskRandom.Range(Rng, 0, Math.PI * 2);
        var pace = DriftSpeed;

        // The next ring's spot is picked one ring ahead, so it can be
        // shown before it arrives.

        var center = NextCenter ?? FreeSpot(awayFrom);
        // The preview is placed away from this ring's centre, so consecutive rings are spread
        // apart.
        NextCenter = FreeSpot(center);

        // Life is fixed at spawn, so later Heat changes do not shorten a ring that is already out.
        return new(
            center,
            Elapsed,
            RingLife,
            new(Math.Cos(angle) * pace, Math.Sin(angle) * pace));
    }

    /// <summary>Places a still ring at the given spot.</summary>
    public void PlaceRing(Point center) =>
        CurrentRing = new Ring(center, Elapsed - 0.3, RingLife, new Vector());

    /// <summary>
    /// Picks a random spot inside the playfield that is at least Spread times the shorter arena
    /// side from awayFrom.
    /// </summary>
    Point FreeSpot(Point awayFrom)
    {
        var margin = RingRadius + Cell * 4;
        var near = Math.Min(Arena.Width, Arena.Height) * Spread;
        var fallback = new Point(Arena.Width / 2, Arena.Height / 2);
        // Starting below any possible distance means the first candidate always becomes the
        // fallback, so after 24 misses the farthest candidate is returned.
        var best = -1.0;

        for (var attempt = 0; attempt < 24; attempt++)
        {
            // Max keeps each range non-empty when the arena is narrower than twice the margin; the
            // y range begins below Top.
            var point = new Point(
                DeskRandom.Range(Rng, margin, Math.Max(margin + 1, Arena.Width - margin)),
                DeskRandom.Range(
                    Rng,
                    Top + margin,
                    Math.Max(Top + margin + 1, Arena.Height - margin)));

            var away = DeskPx.Hypot(point.X - awayFrom.X, point.Y - awayFrom.Y);
            // First candidate far enough away wins; e.g. with a 600 px short side and Spread 0.35
            // it must be at least 210 px away.
            if (away >= near) return point;

            if (away > best)
            {
                best = away;
                fallback = point;
            }
        }

        return fallback;
    }

    public override void Update(double dt)
    {
        var step = dt;
        TimeLeft -= dt;
        // Popups live for one second.
        Popups.RemoveAll(p => Elapsed - p.Time > 1);
        UpdateSparks(step);

        // The trail always answers as the pointer arrives.

        if (Pointer is { } point)
        {
            Trail.Add(point);
            // Trims from the front, so only the newest 8 points remain.
            if (Trail.Count > 8) Trail.RemoveRange(0, Trail.Count - 8);
        }

        // tick-tick-tick

        var second = (int)Math.Ceiling(TimeLeft);
        // Ceiling turns 4.98 s into 5, so the tick for each of the last five seconds plays once,
        // when the clock first drops into that second.
        if (second < lastTick)
        {
            lastTick = second;
            if (second is <= 5 and > 0) SoundPlayer.Shared.Play(GameSound.Tick);
        }

        // The round ends here, before the chase runs, and TimeLeft is clamped so the display never
        // goes negative.
        if (TimeLeft <= 0)
        {
            TimeLeft = 0;
            // Any ring at all counts as a win sound.
            SoundPlayer.Shared.Play(Rings > 0 ? GameSound.Win : GameSound.GameOver);
            Finish();
            return;
        }

        // ...and a shout at each new stage, every 15 s.

        var stage = Math.Min(4, 1 + (int)(Elapsed / StageLength));
        // Stage only increases, so the shout and sound play once per boundary.
        if (stage > Stage)
        {
            Stage = stage;
            ShoutTime = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Go);
        }

        // Chase moves the buddy before MoveRing and CheckRing, so the catch test uses positions
        // from this same frame.
        Chase(step);
        MoveRing(step);
        CheckRing();
    }

    /// <summary>Backstop: a ring that outlives its welcome moves on anyway.</summary>
    void MoveRing(double step)
    {
        // Handles expiry first; a missed ring resets the chain and is replaced at once.
        if (CurrentRing is not { } ring) return;

        if (Elapsed - ring.Born > ring.Life)
        {
            Expired++;
            Chain = 0;
            LastRingTime = -10;
            // The popup X is kept 80 px inside each side wall, and its Y sits above the ring but
            // at least 30 px below Top.
            Popups.Add(new Popup(
                "Too slow",
                new Point(Math.Min(Math.Max(ring.Center.X, 80), Arena.Width - 80),
                    Math.Max(Top + 30, ring.Center.Y - RingRadius - Cell * 2)),
                Elapsed,
                Chain >= 2,
                Bad: true));
            SoundPlayer.Shared.Play(GameSound.Wrong);
            // The replacement is placed away from the buddy.
            CurrentRing = MakeRing(position);
            return;
        }

        // Still rings, such as those from PlaceRing or before 20 s, skip movement.
        if (ring.Drift.X == 0 && ring.Drift.Y == 0) return;

        // Rings are kept one radius plus 4 cells inside the walls and below Top, and bounce by
        // flipping the sign of the drift.
        var inset = RingRadius + Cell * 4;
        var x = ring.Center.X + ring.Drift.X * step;
        var y = ring.Center.Y + ring.Drift.Y * step;
        var dx = ring.Drift.X;
        var dy = ring.Drift.Y;

        if (x < inset) { x = inset; dx = Math.Abs(dx); }
        if (x > Arena.Width - inset) { x = Arena.Width - inset; dx = -Math.Abs(dx); }
        if (y < Top + inset) { y = Top + inset; dy = Math.Abs(dy); }
        if (y > Arena.Height - inset) { y = Arena.Height - inset; dy = -Math.Abs(dy); }

        CurrentRing = ring with
        {
            Center = new Point(x, y),
            Drift = new Vector(dx, dy),
        };
    }

    /// <summary>What the buddy is doing about the pointer this moment.</summary>
    void Chase(double step)
    {
        var wanted = new Vector();

        // A sudden jump of the beam startles it.

        if (Pointer is { } current && lastPointer is { } previous &&
            DeskPx.Hypot(current.X - previous.X, current.Y - previous.Y) >
                Cell * 12 * Math.Max(1, step * Duration))
        {
            // The sound plays only at the start of a startle, while a jump during one still
            // extends it.
            if (!Startled) SoundPlayer.Shared.Play(GameSound.Boing, 3);
            // The jump limit is 12 cells per frame at 60 fps; for longer frames it grows with
            // step, e.g. 24 cells at 30 fps.
            StartledUntil = Elapsed + 0.35;
        }
        // Stored every frame, including null, so a pointer that comes back is not compared with a
        // stale point.
        lastPointer = Pointer;

        // Without a pointer the wanted velocity stays zero and the buddy slows to a stop.
        if (Pointer is { } point)
        {
            var gap = new Vector(point.X - position.X, point.Y - position.Y);
            var distance = Math.Max(1, DeskPx.Hypot(gap.X, gap.Y));

            // Leaving sight starts lost mode once and delays the first wander by half a second.
            if (distance > SightRadius)
            {
                if (LostSince == null)
                {
                    LostSince = Elapsed;
                    nextWander = Elapsed + 0.5;
                    wander = new Vector();
                    SoundPlayer.Shared.Play(GameSound.Tick, 2);
                }
            }
            else if (LostSince != null)
            {
                // Coming back into sight clears lost mode and adds a short 0.2 s startle.
                LostSince = null;
                StartledUntil = Elapsed + 0.2;
                SoundPlayer.Shared.Play(GameSound.Boing, 3);
            }

            // It slows as it closes in, and does not chase at all while
            // startled or lost.

            var study = Math.Min(1, distance / (Cell * 24));
            // Speed scales with distance up to 24 cells: at 12 cells it wants half of MaxSpeed,
            // and when startled or lost it wants nothing.
            var boldness = Startled || LostSince != null ? 0 : 1;
            wanted = new Vector(
                gap.X / distance * MaxSpeed * study * boldness,
                gap.Y / distance * MaxSpeed * study * boldness);

            // While lost, the wander velocity replaces the chase, but only once any startle has
            // ended.
            if (LostSince != null && !Startled)
            {
                WanderAbout();
                wanted = wander;
            }

            // Side by side and willing, it makes a go of it

            if (boldness == 1 && distance < Cell * 18 && distance > Cell * 4 &&
                Elapsed > nextPounce)
            {
                // Pounces need the buddy bold, between 4 and 18 cells from the pointer, and past a
                // random cooldown of 0.7 to 1.3 s.
                nextPounce = Elapsed + DeskRandom.Range(Rng, 0.7, 1.3);
                PounceTime = Elapsed;
                PounceDirection = new Vector(gap.X / distance, gap.Y / distance);
                // The pounce adds 0.9 MaxSpeed along the pointer direction on top of the current
                // velocity.
                velocity = new Vector(
                    velocity.X + PounceDirection.X * MaxSpeed * 0.9,
                    velocity.Y + PounceDirection.Y * MaxSpeed * 0.9);
                SoundPlayer.Shared.Play(GameSound.Jump);
            }
        }

        // The buddy has weight: it eases into a run rather than snapping.

        var push = MaxSpeed * 3.2 * step;
        var dvx = wanted.X - velocity.X;
        var dvy = wanted.Y - velocity.Y;
        var needed = DeskPx.Hypot(dvx, dvy);

        // Velocity moves toward wanted by at most MaxSpeed × 3.2 × step; at 450 px/s and 60 fps
        // that is 24 px/s per frame, about 19 frames from rest to full speed.
        velocity = needed > push
            ? new Vector(velocity.X + dvx / needed * push, velocity.Y + dvy / needed * push)
            : wanted;

        // Caps speed at 1.6 MaxSpeed, e.g. 720 px/s when MaxSpeed is 450.
        var speed = DeskPx.Hypot(velocity.X, velocity.Y);
        var cap = MaxSpeed * 1.6; // a pounce briefly outruns the chase
        if (speed > cap) velocity *= cap / speed;

        // Soft bounce off the desk edges.

        var x = position.X + velocity.X * step;
        var y = position.Y + velocity.Y * step;
        var dx = velocity.X;
        var dy = velocity.Y;
        // Buddy bounds are 8 cells from the sides, 6 cells below Top and 7 cells above the bottom.
        var inset = Cell * 8;
        var top = Top + Cell * 6;
        var bottom = Arena.Height - Cell * 7;

        // Hitting an edge clamps position and sends the velocity back inward at 30 percent.
        if (x < inset) { x = inset; dx = Math.Abs(dx) * 0.3; }
        if (x > Arena.Width - inset) { x = Arena.Width - inset; dx = -Math.Abs(dx) * 0.3; }
        if (y < top) { y = top; dy = Math.Abs(dy) * 0.3; }
        if (y > bottom) { y = bottom; dy = -Math.Abs(dy) * 0.3; }

        position = new Point(x, y);
        velocity = new Vector(dx, dy);
    }

    /// <summary>Looking for it.</summary>
    void WanderAbout()
    {
        // Cornered means within 14 cells of a side, 12 cells below Top, or 12 cells above the
        // bottom.
        var edge = Cell * 14;
        var toward = Arena.Height - Cell * 12;

        // Drifting off the desk: turn around.

        var cornered = position.X < edge || position.X > Arena.Width - edge ||
            position.Y < Top + Cell * 12 || position.Y > toward;

        // Keeps the current wander until nextWander, unless the buddy is cornered and still moving
        // outward.
        if (Elapsed < nextWander &&
            !(cornered && DeskPx.Hypot(wander.X, wander.Y) > 0 && !HeadsInward()))
        {
            return;
        }

        // mostly wandering, a good dawdle now and then

        if (DeskRandom.Unit(Rng) < 0.3 && !cornered)
        {
            // Away from edges there is a 30 percent chance of a short pause of 0.35 to 0.7 s.
            wander = new Vector();
            nextWander = Elapsed + DeskRandom.Range(Rng, 0.35, 0.7);
            return;
        }

        // Random heading, or when cornered a heading toward the arena centre within 0.8 rad either
        // side.
        var angle = DeskRandom.Range(Rng, 0, Math.PI * 2);

        if (cornered)
        {
            angle = Math.Atan2(
                Arena.Height / 2 - position.Y,
                Arena.Width / 2 - position.X) +
                DeskRandom.Range(Rng, -0.8, 0.8);
        }

        // New wander speed is 45 to 75 percent of MaxSpeed, held for 0.45 to 1.0 s.
        var speed = MaxSpeed * DeskRandom.Range(Rng, 0.45, 0.75);
        wander = new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed);
        nextWander = Elapsed + DeskRandom.Range(Rng, 0.45, 1.0);
        SoundPlayer.Shared.Play(GameSound.Tick, Rng.Next(4));
    }

    bool HeadsInward()
    {
        var centre = new Vector(Arena.Width / 2 - position.X, Arena.Height / 2 - position.Y);
        // A positive dot product with the vector to the arena centre means the wander is heading
        // inward.
        return centre.X * wander.X + centre.Y * wander.Y > 0;
    }

    /// <summary>
    /// Lost and moving, as opposed to lost and pausing.
    /// </summary>
    public bool Wandering => Lost && DeskPx.Hypot(wander.X, wander.Y) > 0;

    void CheckRing()
    {
        // A catch needs the buddy strictly inside 95 percent of the current radius after the spawn
        // grace has passed.
        if (CurrentRing is not { } ring) return;
        if (Elapsed - ring.Born <= 0.25) return; // no instant credit on spawn
        if (DeskPx.Hypot(position.X - ring.Center.X, position.Y - ring.Center.Y) >=
            RingRadius * 0.95)
        {
            return;
        }

        // Chain grows only when this catch is within ChainWindow of the last; otherwise it starts
        // again at 1.
        Chain = Elapsed - LastRingTime <= ChainWindow ? Chain + 1 : 1;
        BestChain = Math.Max(BestChain, Chain);
        LastRingTime = Elapsed;
        Rings++;

        // Bonus is 5 per chain step past the first, capped by TopChain: chain 3 gives 10 + 10 = 20
        // points.
        var bonus = (Math.Min(Chain, TopChain) - 1) * 5;
        Score += 10 + bonus;

        var text = bonus > 0 ? $"+{10 + bonus}  Chain x{Chain}" : "+10";
        // Estimated popup width keeps the text from running past either side wall.
        var width = PixelFont.Width(text) * 1.5 + 14;
        Popups.Add(new Popup(
            text,
            new Point(
                Math.Min(Math.Max(ring.Center.X, width), Arena.Width - width),
                Math.Max(Top + 30, ring.Center.Y - RingRadius - Cell * 2)),
            Elapsed,
            bonus > 0));

        // The second argument rises with the chain and is capped at 7; from chain 3 an extra sound
        // plays.
        SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Chain + 1));
        if (Chain >= 3) SoundPlayer.Shared.Play(GameSound.Correct);

        // A little burst of tinsel.

        Color[] tinsel =
        [
            ColorExtensions.Rgb(1, 0.84, 0.25, 1),
            ColorExtensions.Rgb(0.55, 0.9, 1, 1),
            Colors.White,
            ColorExtensions.Rgb(1, 0.55, 0.68, 1),
        ];

        for (var piece = 0; piece < 18; piece++)
        {
            // 18 sparks spaced 20 degrees apart, with random speed scaled up on larger cells and
            // colours cycling through the four tinsel entries.
            var angle = piece / 18.0 * Math.PI * 2;
            var speed = DeskRandom.Range(Rng, 140, 300) * Math.Max(0.8, Cell / 6);
            Sparks.Add(new Spark(
                ring.Center,
                new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                Elapsed,
                tinsel[piece % tinsel.Length]));
        }

        // The next ring is placed away from the one just caught.
        CurrentRing = MakeRing(ring.Center);
    }

    void UpdateSparks(double step)
    {
        // Sparks last 0.6 s; each update multiplies their velocity by 0.94 before moving them.
        Sparks.RemoveAll(s => Elapsed - s.Time > 0.6);
        for (var index = 0; index < Sparks.Count; index++)
        {
            var spark = Sparks[index];
            var velocity = spark.Velocity * 0.94; // drag, so the burst fans out
            Sparks[index] = spark with
            {
                Point = new Point(
                    spark.Point.X + velocity.X * step,
                    spark.Point.Y + velocity.Y * step),
                Velocity = velocity,
            };
        }
    }

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();

        // Outside play the buddy just smiles, with sparkly eyes once the round is over.
        if (Phase != GamePhase.Playing)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = Phase == GamePhase.Over ? EyeStyle.Sparkly : EyeStyle.Open;
            return pose;
        }

        var speed = DeskPx.Hypot(velocity.X, velocity.Y);

        // Pounce wins over running; running starts above 80 px/s and alternates legs and arms
        // faster as speed rises.
        if (Pouncing)
        {
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = 1;
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Big;
        }
        else if (speed > 80)
        {
            // Running on the spot: arms up, feet working, leaning in.

            var phase = (int)(Elapsed * (8 + speed / 70)) % 2 == 0;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = phase ? 1 : -1;
            pose.BodyShift = phase ? 0 : 1;
            pose.RaiseLeft = phase;
            pose.RaiseRight = !phase;
            pose.Mouth = MouthStyle.Small;
        }
        else
        {
            pose.Mouth = MouthStyle.Smile;
            pose.BodyShift = 1;
        }

        // Startled or lost overrides eyes and mouth; a wandering buddy looks where it moves,
        // otherwise it glances left and right three times a second.
        if (Startled || Lost)
        {
            pose.Eyes = Startled ? EyeStyle.Surprised : EyeStyle.Open;
            pose.Mouth = Startled ? MouthStyle.Oh : MouthStyle.Frown;

            if (Wandering)
            {
                pose.LookX = velocity.X > 0 ? 1 : -1;
                pose.LookY = velocity.Y < -40 ? -1 : 0;
            }
            else
            {
                // Craning this way and that, looking for it.
                pose.LookX = (int)(Elapsed * 3) % 2 == 0 ? -1 : 1;
                pose.LookY = -1;
            }
        }
        else if (Pointer is { } point)
        {
            var dx = point.X - position.X;
            var dy = point.Y - position.Y;

            // Looks toward the pointer only beyond 3 cells horizontally or 6 cells vertically, so
            // it does not flicker when close.
            pose.LookX = dx > Cell * 3 ? 1 : dx < -Cell * 3 ? -1 : 0;
            pose.LookY = dy > Cell * 6 ? 1 : dy < -Cell * 6 ? -1 : 0;

            if (!Pouncing && DeskPx.Hypot(dx, dy) < Cell * 14)
            {
                pose.Eyes = EyeStyle.Surprised; // ooh
            }
        }
        else
        {
            pose.Eyes = EyeStyle.Squint; // where did it go?
            pose.Mouth = MouthStyle.Frown;
        }

        // Half a second after a catch the happy face overrides every other eye choice.
        if (Elapsed - LastRingTime < 0.5)
        {
            pose.Eyes = EyeStyle.Happy; // got it!
            pose.Blush = true;
        }

        return pose;
    }

    /// <summary>How far the buddy is leaning this way — how fast it is going.</summary>
    public double Lean =>
        Pouncing ? PounceDirection.X * 16 : Math.Max(-12, Math.Min(12, velocity.X / 50));
}
