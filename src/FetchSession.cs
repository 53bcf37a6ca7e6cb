/*
 * Runs one game of fetch as a stage machine. Pressing near the resting ball in Waiting starts
 * Holding. On release a fast enough fling starts Flying and a slow one starts Dropping. Grab moves
 * to Carrying, and Carry hands back to Dropping, which settles into Waiting. Update advances
 * whichever stage is active and then integrates Buddy's hop every tick, whatever the stage. Throw
 * speed comes from timestamped pointer samples, and Grab scores each throw from the horizontal
 * distance the ball covered before it first touched the floor.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace FenneFen;

/// <summary>
/// Play fetch. Drag the ball, aim with the trail, let it go. Buddy chases it,
/// scoops it up, runs it back and drops it at your feet for the next throw.
/// Eight throws, scored by distance and hair-raising catches.
/// </summary>
public sealed class FetchSession : GameSession
{
    /// <summary>
    /// The Dropping stage compares ThrowIndex against this, so the game finishes once the eighth
    /// Grab's drop has settled.
    /// </summary>
    public const int ThrowsPerGame = 8;

    /// <summary>
    /// Pixels per second: Release treats anything slower as a drop that uses up no throw, and
    /// AimPoints draws no trail at or below it.
    /// </summary>
    private const double MinThrowSpeed = 140;

    public FetchSession(MiniGame game) : base(game)
    {
    }

    public Random Rng { get; set; } = new();

    public int TotalThrows => ThrowsPerGame;

    /// <summary>
    /// Math.Min keeps the label at "Throw 8/8" after the last Grab pushes ThrowIndex to 8.
    /// </summary>
    public override string Status => $"Throw {Math.Min(ThrowIndex + 1, TotalThrows)}/{TotalThrows}";

    /// <summary>
    /// Thresholds are inclusive, so exactly 1000 points reads "Great fetch" and 499 reads "Nice
    /// fetch".
    /// </summary>
    public override string OverTitle => Score switch
    {
        >= 1600 => "Golden arm",
        >= 1000 => "Great fetch",
        >= 500 => "Good fetch",
        _ => "Nice fetch",
    };

    public override string OverDetail
    {
        get
        {
            // Longest is Travel measured in whole cells, shown here as feet.
            string detail = $"Longest throw {Longest} ft";
            if (AirCatches <= 0) return detail;
            // One catch reads "1 air catch" and two read "2 air catches".
            return $"{detail} · {AirCatches} air catch{(AirCatches == 1 ? "" : "es")}";
        }
    }

    public override Control Board() => new FetchBoard(this);

    public double Floor => Arena.Height;

    public double BallRadius => Cell * 2.1;

    /// <summary>
    /// Has a floor of 1500 px/s² and otherwise scales with the arena, so an 800 px tall arena gives
    /// 1920.
    /// </summary>
    public double Gravity => Math.Max(1500.0, Arena.Height * 2.4);

    /// <summary>
    /// Clamps the start x into [16 cells, width minus 16 cells]. With Cell 4, a width of 1000 and a
    /// start at 20, the result is 64. If the arena is narrower than 32 cells, the outer Math.Min
    /// wins.
    /// </summary>
    public double Home => Math.Min(Math.Max(FenneFenStart.X, Cell * 16), Arena.Width - Cell * 16);

    /// <summary>
    /// Points from home toward the arena centre: -1 when home is in the right half, +1 otherwise.
    /// </summary>
    public double HomeSide => Home > Arena.Width / 2 ? -1 : 1;

    // ---------- stage types ----------

    public enum FetchStage { Waiting, Holding, Flying, Carrying, Dropping }

    /// <summary>A floating number where the ball was.</summary>
    public readonly record struct Popup(string Text, Point Point, double Time, bool Big);

    /// <summary>A footfall puff.</summary>
    public readonly record struct Dust(Point Point, double Time, double Drift);

    /// <summary>
    /// A pointer position stamped with Elapsed, kept for estimating throw velocity.
    /// </summary>
    private readonly record struct Sample(Point Point, double Time);

    // ---------- state ----------

    public FetchStage Stage { get; private set; } = FetchStage.Waiting;

    /// <summary>
    /// RestBall, FlyBall, Hold and Carry overwrite the ball position and velocity. Release and Grab
    /// also set the velocity.
    /// </summary>
    private Point ball;
    private Vector ballVelocity;

    public Point Ball => ball;
    public Vector BallVelocity => ballVelocity;
    /// <summary>
    /// Accumulates degrees, since vx / BallRadius is radians per second and 57.3 converts to
    /// degrees.
    /// </summary>
    public double BallSpin { get; private set; }

    /// <summary>Buddy's centre x.</summary>
    public double BuddyX { get; private set; }
    public double BuddyVX { get; private set; }

    /// <summary>Height above the floor, 0 while grounded.</summary>
    public double Hop { get; private set; }
    /// <summary>
    /// Positive means rising. UpdateHop subtracts Gravity from it every tick while Buddy is
    /// airborne.
    /// </summary>
    public double HopVelocity { get; private set; }

    /// <summary>
    /// Run sets it from Math.Sign and Place sets it from HomeSide, so it is normally -1 or +1.
    /// </summary>
    public int Facing { get; private set; } = -1;

    /// <summary>
    /// Grab increments it, and a slow release does not.
    /// </summary>
    public int ThrowIndex { get; private set; }

    /// <summary>Where the ball came down for this throw, or null if still in the air.</summary>
    public double? Landing { get; private set; }
    public double LandTime { get; private set; } = -10;
    /// <summary>
    /// Starts at zero on a real throw. It gates air catches (0.25 s), leaps (0.35 s) and the 9 s
    /// fail-safe.
    /// </summary>
    private double flightTime;
    /// <summary>
    /// Zeroed on entering Dropping or Carrying. Dropping hands over to Waiting once it passes 0.25
    /// s.
    /// </summary>
    private double stageTime;
    /// <summary>
    /// Keeps the ball's offset from the pointer at press time, so the ball does not jump to the
    /// cursor.
    /// </summary>
    private Vector grabOffset;
    /// <summary>
    /// Allows at most one leap per throw. Release clears it.
    /// </summary>
    private bool jumped;

    /// <summary>
    /// Adds up the absolute horizontal movement until the first floor contact, so travel back after
    /// a wall bounce still counts.
    /// </summary>
    public double Travel { get; private set; }
    public int BestThrow { get; private set; }
    public int Longest { get; private set; }
    public int AirCatches { get; private set; }

    /// <summary>
    /// The ball rests on the floor 11 cells from home, on the side facing the arena centre.
    /// </summary>
    public Point RestSpot => new(
        Home + HomeSide * Cell * 11,
        Floor - BallRadius);

    public Point BuddyCenter => new(BuddyX, Floor - Cell * 7 - Hop);

    public override void Press(Point point)
    {
        if (Stage != FetchStage.Waiting) return;
        // The grab radius is the larger of 4 ball radii or 9 cells. With Cell 4 that is max(33.6,
        // 36) = 36 px.
        double grab = Math.Max(BallRadius * 4, Cell * 9);
        if (DeskPx.Hypot(point.X - Ball.X, point.Y - Ball.Y) >= grab) return;

        Stage = FetchStage.Holding;
        grabOffset = new Vector(Ball.X - point.X, Ball.Y - point.Y);
        // Starts a fresh sample window, so velocity from an earlier hold cannot leak in.
        samples = [new Sample(point, Elapsed)];
        // Cleared so AimPoints shows no stale trail before the first drag.
        AimVelocity = default;
        SoundPlayer.Shared.Play(GameSound.Select);
    }

    public override void Drag(Point point)
    {
        if (Stage != FetchStage.Holding) return;
        Hold(point);
    }

    public override void Release(Point point)
    {
        if (Stage != FetchStage.Holding) return;
        // Holds the release point first so the final movement is in the samples.
        Hold(point);
        Vector velocity = ThrowVelocity();
        if (DeskPx.Hypot(velocity.X, velocity.Y) < MinThrowSpeed)
        {
            // Too slow to count as a throw: only the horizontal speed is kept and RestBall lets
            // the ball fall. ThrowIndex does not change, so the player can try again.
            Stage = FetchStage.Dropping;
            stageTime = 0;
            ballVelocity = new Vector(velocity.X, 0);
            SoundPlayer.Shared.Play(GameSound.Tick);
        }
        else
        {
            // Per-throw flags are reset here rather than in SetUp.
            ballVelocity = velocity;
            Stage = FetchStage.Flying;
            flightTime = 0;
            Landing = null;
            airCatch = false;
            jumped = false;
            wallHits = 0;
            Travel = 0;
            SoundPlayer.Shared.Play(GameSound.Jump);
        }
    }

    /// <summary>
    /// Chase sets this just before an air-catch Grab, and Grab adds the 60-point bonus from it.
    /// </summary>
    private bool airCatch;
    private int wallHits;
    /// <summary>
    /// The tenth-of-a-second tick at which Run last considered a footfall puff.
    /// </summary>
    private int lastStep;
    private List<Sample> samples = [];

    public List<Popup> Popups { get; private set; } = [];
    public List<Dust> DustPuffs { get; private set; } = [];

    /// <summary>Until when Buddy looks happy.</summary>
    public double HappyUntil { get; private set; } = -1;

    /// <summary>How many dots of trail to draw while aiming.</summary>
    public int AimDots => 12;

    public override void Prepare()
    {
        // Only during the intro, so pieces sit at home before play starts.
        if (Phase != GamePhase.Intro) return;
        Place();
    }

    private void Place()
    {
        BuddyX = Home;
        ball = RestSpot;
        Facing = (int)HomeSide;
    }

    public override void SetUp()
    {
        // Place runs first, so Buddy and the ball start at home.
        Place();
        Stage = FetchStage.Waiting;
        ballVelocity = default;
        BuddyVX = 0;
        Hop = 0;
        HopVelocity = 0;
        ThrowIndex = 0;
        Landing = null;
        Popups = [];
        DustPuffs = [];
        samples = [];
        BestThrow = 0;
        AirCatches = 0;
        HappyUntil = -1;
        stageTime = 0;
        BallSpin = 0;
        Travel = 0;
        landedAt = -1;
        Longest = 0;
        jumped = false;
    }

    // ---------- input ----------

    private void Leap()
    {
        // Leaps only before landing, once per throw, and only from the ground.
        if (Landing != null || jumped || Hop != 0) return;
        jumped = true;
        // Rise high enough to meet the ball, within limits.
        double rise = Floor - Ball.Y;
        // Aims 8 cells below the ball's height, clamped to 8 to 22 cells. With Cell 4 and the ball
        // 120 px up, the target is 120 - 32 = 88, which is exactly the cap.
        double height = Math.Max(Cell * 8, Math.Min(rise - Cell * 8, Cell * 22));
        // sqrt(2gh) is the take-off speed whose peak is exactly h under Gravity.
        HopVelocity = Math.Sqrt(2 * Gravity * height);
        // A nonzero Hop makes every Hop == 0 check see Buddy as airborne at once.
        Hop = 0.1;
        SoundPlayer.Shared.Play(GameSound.Jump);
    }

    private void Hold(Point point)
    {
        Point target = new(point.X + grabOffset.X, point.Y + grabOffset.Y);
        double fling = Cell * 14;
        // Keeps the ball within 14 cells either side of RestSpot.X and inside the walls. With Cell
        // 4 and RestSpot.X 300, x stays in [244, 356]. The top limit is 76 px plus the radius.
        Point held = new(
            Math.Min(Math.Max(target.X, Math.Max(BallRadius, RestSpot.X - fling)), Math.Min(Arena.Width - BallRadius, RestSpot.X + fling)),
            Math.Min(Math.Max(target.Y, 76 + BallRadius), Floor - BallRadius));
        ball = held;

        // An unchanged pointer adds no sample. Holding still for more than 0.12 s therefore
        // empties the window, the velocity drops to zero, and the release becomes a drop.
        if (samples.Count == 0 || samples[^1].Point != point)
        {
            samples.Add(new Sample(point, Elapsed));
        }
        // Only the last 0.12 s of motion shapes the throw.
        samples.RemoveAll(s => Elapsed - s.Time > 0.12);

        AimVelocity = ThrowVelocity();
    }

    private Vector ThrowVelocity()
    {
        // Returns zero until the oldest sample is more than 8 ms old, which avoids a huge speed
        // from a tiny span.
        if (samples.Count == 0 || Elapsed - samples[0].Time <= 0.008) return default;

        Sample first = samples[0];
        Sample last = samples[^1];
        // Divides by the time since the oldest sample, not the time between samples, with a 30 ms
        // minimum. For example, 60 px over 0.1 s gives 600 px/s.
        double span = Math.Max(0.03, Elapsed - first.Time);
        double vx = (last.Point.X - first.Point.X) / span;
        double vy = (last.Point.Y - first.Point.Y) / span;

        // The speed is capped at the larger of 1800 px/s or 2.2 arena widths, and the direction is
        // kept.
        double max = Math.Max(1800.0, Arena.Width * 2.2);
        double length = DeskPx.Hypot(vx, vy);
        if (length > max)
        {
            vx = vx * max / length;
            vy = vy * max / length;
        }
        return new Vector(vx, vy);
    }

    public Vector AimVelocity { get; private set; }

    // ---------- tick ----------

    public override void Update(double dt)
    {
        double step = dt;
        stageTime += dt;
        // Popups last 1.2 s and dust puffs last 0.5 s.
        Popups.RemoveAll(p => Elapsed - p.Time > 1.2);
        DustPuffs.RemoveAll(d => Elapsed - d.Time > 0.5);

        switch (Stage)
        {
            case FetchStage.Waiting:
                // Buddy trots home at 0.3 arena widths per second.
                SettleBuddy(Home, step, Arena.Width * 0.3);
                RestBall(step);
                break;

            case FetchStage.Holding:
                // Calling Hold every tick ages the samples even when the pointer does not move.
                if (Pointer is { } point) Hold(point);
                // With no speed given, SettleBuddy only damps Buddy where he stands.
                SettleBuddy(BuddyX, step);
                break;

            case FetchStage.Flying:
                flightTime += dt;
                FlyBall(step);
                Chase(step);
                break;

            case FetchStage.Carrying:
                Carry(step);
                break;

            case FetchStage.Dropping:
                RestBall(step);
                SettleBuddy(Home, step, Arena.Width * 0.3);
                if (stageTime > 0.25)
                {
                    Stage = FetchStage.Waiting;
                    // Reaching TotalThrows here ends the game after the final drop settles.
                    if (ThrowIndex >= TotalThrows)
                    {
                        SoundPlayer.Shared.Play(GameSound.Win);
                        Finish();
                    }
                }
                break;
        }

        // Runs in every stage, so a leap finishes even after the stage changes.
        UpdateHop(step);
    }

    private void UpdateHop(double step)
    {
        // Skips the update while Buddy is on the ground and has no upward speed.
        if (Hop <= 0 && HopVelocity <= 0) return;

        HopVelocity -= Gravity * step;
        Hop += HopVelocity * step;

        if (Hop <= 0)
        {
            Hop = 0;
            HopVelocity = 0;
            // Pose squashes the body for 0.1 s after this.
            landedAt = Elapsed;
            AddDust(new Point(BuddyX, Floor), 3);
            SoundPlayer.Shared.Play(GameSound.Thud, variant: 6);
        }
    }

    private void RestBall(double step)
    {
        double vx = BallVelocity.X;
        double vy = BallVelocity.Y + Gravity * step;
        double x = Ball.X + vx * step;
        double y = Ball.Y + vy * step;

        if (y > Floor - BallRadius)
        {
            y = Floor - BallRadius;
            // Falls faster than 80 px/s rebound at 40%, and slower ones stop.
            vy = Math.Abs(vy) > 80 ? -Math.Abs(vy) * 0.4 : 0;
            // Floor contact bleeds horizontal speed at a rate of e^-6 per second.
            vx *= Math.Exp(-6 * step);
        }
        // The walls clamp the position but do not reverse vx.
        x = Math.Min(Math.Max(x, BallRadius), Arena.Width - BallRadius);

        ball = new Point(x, y);
        ballVelocity = new Vector(vx, vy);
        BallSpin += vx / BallRadius * step * 57.3;
    }

    private void FlyBall(double step)
    {
        double vx = BallVelocity.X;
        double vy = BallVelocity.Y;
        double x = Ball.X + vx * step;
        // An exact constant-acceleration step, so the path does not depend on frame rate.
        double y = Ball.Y + vy * step + 0.5 * Gravity * step * step;
        vy += Gravity * step;

        // Only flight before the first floor contact scores.
        if (Landing == null) Travel += Math.Abs(vx * step);

        // Checked before clamping, with a 0.5 px tolerance, so a ball rolling on the floor counts
        // as grounded.
        bool grounded = y >= Floor - BallRadius - 0.5;

        if (x < BallRadius)
        {
            x = BallRadius;
            vx = Math.Abs(vx) * 0.72;
            // The ball is updated before WallBump so its dust appears at the wall.
            ball = new Point(x, y);
            WallBump();
        }
        else if (x > Arena.Width - BallRadius)
        {
            x = Arena.Width - BallRadius;
            vx = -Math.Abs(vx) * 0.72;
            ball = new Point(x, y);
            WallBump();
        }
        if (y < BallRadius)
        {
            y = BallRadius;
            // The ceiling turns the ball downward at 60% of its speed.
            vy = Math.Abs(vy) * 0.6;
        }
        if (y > Floor - BallRadius)
        {
            y = Floor - BallRadius;
            double bounce = Math.Abs(vy);
            // The first touchdown fixes Landing, which ends Travel accumulation and allows ground
            // pickup.
            if (Landing == null)
            {
                Landing = x;
                LandTime = Elapsed;
                SoundPlayer.Shared.Play(GameSound.Thud);
                AddDust(new Point(x, Floor), 6);
            }
            else if (bounce > 220)
            {
                SoundPlayer.Shared.Play(GameSound.Boing);
                AddDust(new Point(x, Floor), 3);
            }
            // Bounces above 90 px/s rebound at 56%, and slower ones come to rest.
            vy = bounce > 90 ? -bounce * 0.56 : 0;
            vx *= 0.86;
        }
        if (grounded && vy == 0)
        {
            vx *= Math.Exp(-1.8 * step);
            // Rolling friction, with a hard stop below 12 px/s so the ball does not creep forever.
            if (Math.Abs(vx) < 12) vx = 0;
        }

        ball = new Point(x, y);
        ballVelocity = new Vector(vx, vy);
        BallSpin += vx / BallRadius * step * 57.3;
    }

    private void WallBump()
    {
        // Wall hits are counted only before landing.
        if (Landing == null) ++wallHits;
        SoundPlayer.Shared.Play(GameSound.Boing, variant: 2);
        AddDust(Ball, 4);
    }

    private void Chase(double step)
    {
        // Buddy's catching point is 11 cells above the floor, lifted by Hop.
        Point hand = new(BuddyX, Floor - Cell * 11 - Hop);

        double catchReach = Cell * 6 + BallRadius;
        // An air catch needs the ball unlanded, Buddy airborne, at least 0.25 s of flight, and the
        // ball within reach.
        if (Landing == null && Hop > 0 && flightTime > 0.25
            && DeskPx.Hypot(Ball.X - hand.X, Ball.Y - hand.Y) < catchReach)
        {
            airCatch = true;
            Grab();
            return;
        }

        // A leap triggers while the ball is falling between 12 and 34 cells up and its position
        // 0.18 s ahead is within 5 cells of Buddy.
        if (Landing == null && !jumped && Hop == 0 && flightTime > 0.35 && ballVelocity.Y > 0)
        {
            double height = Floor - Ball.Y;
            double over = Math.Abs(Ball.X + ballVelocity.X * 0.18 - BuddyX);
            if (height < Cell * 34 && height > Cell * 12 && over < Cell * 5) Leap();
        }

        // Buddy heads for the projected landing unless the ball is rising faster than 200 px/s or
        // has landed. Otherwise he leads the ball by 0.15 s, within his own 8-cell margins.
        double target = Math.Min(Math.Max(
            Landing == null && ballVelocity.Y > -200 ? ProjectedLanding() : Ball.X + ballVelocity.X * 0.15,
            Cell * 8), Arena.Width - Cell * 8);
        Run(target, step, Math.Max(520, Arena.Width * 0.62));

        // The ball's x is clamped to Buddy's range, so a ball against a wall can still be reached.
        double along = Math.Min(Math.Max(Ball.X, Cell * 8), Arena.Width - Cell * 8);
        // A ground pickup needs the ball within 4 cells of Buddy and lower than 7 cells.
        if (Landing != null && Math.Abs(along - BuddyX) < Cell * 4 && Floor - Ball.Y < Cell * 7)
        {
            Grab();
            return;
        }

        // Fail-safe: the ball rolled forever and never landed.
        if (flightTime > 9) Grab();
    }

    private void Run(double target, double step, double speed)
    {
        double wanted = target - BuddyX;
        // The target speed is six times the remaining distance per second, capped at speed, so
        // Buddy slows as he arrives.
        double desired = Math.Max(-speed, Math.Min(speed, wanted * 6));
        // Acceleration is limited to 5 × speed per second. At speed 600 and 60 fps, that is 50
        // px/s per tick.
        double impulse = speed * 5 * step;
        BuddyVX += Math.Max(-impulse, Math.Min(impulse, desired - BuddyVX));

        BuddyX += BuddyVX * step;
        BuddyX = Math.Min(Math.Max(BuddyX, Cell * 8), Arena.Width - Cell * 8);

        // Below 30 px/s the facing is left alone, so small drift does not flip Buddy.
        if (Math.Abs(BuddyVX) > 30) Facing = Math.Sign(BuddyVX);

        // Footfalls come on even tenths of a second, so at most 5 puffs a second, dropped behind
        // Buddy while he runs fast on the ground.
        int step_ = (int)(Elapsed * 10);
        if (Math.Abs(BuddyVX) > speed * 0.4 && step_ != lastStep && Hop == 0)
        {
            lastStep = step_;
            if (step_ % 2 == 0) AddDust(new Point(BuddyX - Facing * Cell * 5, Floor), 1);
        }
    }

    private void SettleBuddy(double target, double step, double speed = 0)
    {
        // With a speed and more than 2 px to go, Buddy runs. Otherwise his velocity decays at
        // e^-10 per second.
        if (speed > 0 && Math.Abs(target - BuddyX) > 2) { Run(target, step, speed); return; }
        BuddyVX *= Math.Exp(-10 * step);
    }

    /// <summary>Where the ball lands if left alone, with the wall bounces that
    /// would happen on the way.</summary>
    private double ProjectedLanding()
    {
        double fall = Math.Max(0, Floor - BallRadius - Ball.Y);
        double up = -ballVelocity.Y;
        // The positive root of d = ut + ½gt². With u = 0, d = 300 and g = 1500, t = √900000 / 1500
        // ≈ 0.63 s.
        double time = (up + Math.Sqrt(up * up + 2 * Gravity * fall)) / Gravity;

        double x = Ball.X + ballVelocity.X * time;
        double low = BallRadius;
        double high = Arena.Width - BallRadius;

        // Mirrors one wall bounce with the same 0.72 factor FlyBall uses, then clamps.
        if (x < low) x = low + (low - x) * 0.72;
        if (x > high) x = high - (x - high) * 0.72;
        return Math.Min(Math.Max(x, low), high);
    }

    private void Grab()
    {
        // An air catch records where the ball would have landed. A ground pickup records where the
        // ball lies.
        if (Landing == null) { Landing = airCatch ? ProjectedLanding() : Ball.X; LandTime = Elapsed; }
        int feet = (int)(Travel / Cell);
        Longest = Math.Max(Longest, feet);

        // Scores 40 points plus up to 260 in proportion to Travel over the width. With a width of
        // 1000 and Travel 500: 40 + 130 = 170, or 230 with the air bonus. Wall bounces can push
        // Travel past the width, but the 260 cap holds.
        int points = 40 + Math.Min(260, (int)(Travel / Math.Max(1, Arena.Width) * 260));
        string note = "";
        string? note2 = null;
        if (Travel > Arena.Width * 0.75) note = "Long throw";
        if (airCatch)
        {
            points += 60;
            ++AirCatches;
            // With both a long throw and an air catch, the main popup says "Long throw" and a
            // second popup says "Air catch". An air catch alone goes in the main popup.
            note2 = note.Length == 0 ? null : "Air catch";
            note = note.Length == 0 ? "Air catch" : note;
            SoundPlayer.Shared.PlayInGame(SoundEffect.Giggle);
        }
        else
        {
            SoundPlayer.Shared.Play(note.Length == 0 ? GameSound.Fetch : GameSound.Slam);
        }

        note = note.Length == 0 ? $"+{points}" : $"{note} +{points}";
        Score += points;
        BestThrow = Math.Max(BestThrow, points);
        double popupY = Math.Min(Floor - Cell * 18, BuddyCenter.Y - Cell * 13);
        // Keeps the text 1.5 × its pixel width plus 20 px from each edge. The popup is big for an
        // air catch or a long throw.
        Popups.Add(new Popup(note, new Point(
            Math.Min(Math.Max(Ball.X, PixelFont.Width(note) * 1.5 + 20), Arena.Width - PixelFont.Width(note) * 1.5 - 20),
            popupY)
            , Elapsed, airCatch || Travel > Arena.Width * 0.75));

        if (note2 != null)
        {
            double margin = PixelFont.Width(note2) * 1.5 + 20;
            Popups.Add(new Popup(note2, new Point(
                Math.Min(Math.Max(Ball.X, margin), Arena.Width - margin),
                popupY - Cell * 8),
                Elapsed, true));
        }

        // Buddy looks happy for 1.2 s.
        HappyUntil = Elapsed + 1.2;
        ThrowIndex++;
        Stage = FetchStage.Carrying;
        stageTime = 0;
        // Cleared so Carry starts the ball still in the mouth.
        ballVelocity = default;
    }

    private void Carry(double step)
    {
        // Buddy runs home faster than he chases.
        Run(Home, step, Math.Max(700, Arena.Width * 0.8));
        Point mouth = BuddyCenter;
        // The ball rides just ahead of his mouth on the side he faces.
        ball = new Point(mouth.X + Facing * Cell * 1.5, mouth.Y + Cell * 2.2);

        // The drop waits until Buddy is within 1.5 cells of home, slower than 60 px/s and on the
        // ground.
        if (Math.Abs(Home - BuddyX) < Cell * 1.5 && Math.Abs(BuddyVX) < 60 && Hop == 0)
        {
            Facing = (int)HomeSide;
            ball = new Point(RestSpot.X - HomeSide * Cell * 4, mouth.Y + Cell * 2);
            // Tosses the ball up and toward the centre from 7 cells out. RestBall then lets it
            // settle near RestSpot.
            ballVelocity = new Vector(HomeSide * Cell * 14, -Cell * 20);
            Stage = FetchStage.Dropping;
            stageTime = 0;
            SoundPlayer.Shared.Play(GameSound.Point, variant: Math.Min(7, ThrowIndex));
        }
    }

    private void AddDust(Point point, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each puff is jittered up to 2 cells sideways with a random drift, all drawn from
            // Rng.
            DustPuffs.Add(new Dust(
                new Point(point.X + DeskRandom.Range(Rng, -Cell * 2, Cell * 2), point.Y - Cell * 0.5),
                Elapsed, DeskRandom.Range(Rng, -1, 1)));
        }
    }

    public BuddyPose Pose()
    {
        BuddyPose pose = new() { LookX = Facing };

        // Outside play Buddy just smiles, raising both arms with happy eyes once the game is over.
        if (Phase != GamePhase.Playing)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = Phase == GamePhase.Over ? EyeStyle.Happy : EyeStyle.Open;
            pose.RaiseRight = Phase == GamePhase.Over;
            pose.RaiseLeft = Phase == GamePhase.Over;
            return pose;
        }

        // An airborne pose overrides every stage-specific look.
        if (Hop > 0)
        {
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = HopVelocity > 0 ? 1 : -1;
            pose.Eyes = Stage == FetchStage.Carrying ? EyeStyle.Happy : EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Big;
            return pose;
        }

        if (Elapsed - landedAt < 0.1) pose.BodyShift = 1;

        bool moving = Math.Abs(BuddyVX) > 60;
        double pace = Math.Abs(BuddyVX) / 90;

        if (moving)
        {
            // The stride quickens with speed: at 180 px/s pace is 2, giving 10 alternations a
            // second.
            bool even = (int)(Elapsed * (8 + pace)) % 2 == 0;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = even ? 1 : -1;
            pose.BodyShift = even ? 0 : 1;
            pose.RaiseLeft = even;
            pose.RaiseRight = !even;
        }

        switch (Stage)
        {
            case FetchStage.Waiting:
            case FetchStage.Dropping:
                pose.Mouth = MouthStyle.Smile;
                pose.Eyes = Elapsed < HappyUntil ? EyeStyle.Happy : EyeStyle.Open;
                // Standing Buddy waves, alternating arms four times a second, and looks toward the
                // centre.
                if (!moving)
                {
                    bool side = (int)(Elapsed * 4) % 2 == 0;
                    pose.RaiseLeft = side;
                    pose.RaiseRight = !side;
                    pose.LookX = (int)HomeSide;
                }
                break;

            case FetchStage.Holding:
                pose.Eyes = EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Big;
                pose.BodyShift = 1;
                pose.Blush = true;
                if (Pointer is { } held)
                {
                    // A 4-cell dead zone makes Buddy look straight ahead when the pointer is above
                    // him.
                    pose.LookX = held.X > BuddyX + Cell * 4 ? 1 : held.X < BuddyX - Cell * 4 ? -1 : 0;
                    pose.LookY = held.Y < Floor - Cell * 30 ? -1 : 0;
                }
                break;

            case FetchStage.Flying:
                pose.Mouth = MouthStyle.Big;
                pose.Eyes = EyeStyle.Open;
                pose.LookY = Ball.Y < BuddyCenter.Y - Cell * 10 ? -1 : 0;
                break;

            case FetchStage.Carrying:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.None;
                pose.Blush = true;
                break;
        }

        return pose;
    }

    /// <summary>
    /// Set by UpdateHop at each touchdown, and read by Pose for the landing squash.
    /// </summary>
    private double landedAt = -1;

    /// <summary>
    /// Zero in the air, otherwise the speed divided by 60 and clamped to ±10, so 600 px/s gives the
    /// full 10.
    /// </summary>
    public double Lean => Hop > 0 ? 0 : Math.Max(-10, Math.Min(10, BuddyVX / 60));

    public List<Point> AimPoints()
    {
        List<Point> points = [];
        // Empty unless the player is holding a throw that would actually fly.
        if (Stage != FetchStage.Holding || DeskPx.Hypot(AimVelocity.X, AimVelocity.Y) <= MinThrowSpeed) return points;

        for (int i = 1; i <= AimDots; i++)
        {
            // Twelve dots 0.045 s apart trace about 0.54 s of the FlyBall path. The trail stops at
            // the first dot past a wall or the floor, so no bounces are shown.
            double t = i * 0.045;
            double x = Ball.X + AimVelocity.X * t;
            double y = Ball.Y + AimVelocity.Y * t + 0.5 * Gravity * t * t;
            if (y > Floor || x < 0 || x > Arena.Width) break;
            points.Add(new Point(x, y));
        }
        return points;
    }
}
