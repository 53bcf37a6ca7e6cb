/*
 * The pet flees the pointer inside a bounded arena while a countdown runs, and each click either
 * lands on its hit box for points or counts as a whiff. Update advances the clock and drops
 * expired popups and puffs. It then either lets the pet coast (dizzy or winding up) or calls
 * Steer, and finally moves the pet and clamps it to the margins. Steer and Dash both take their
 * heading from Escape, which scores sixteen directions by distance from the pointer, room from the
 * walls and agreement with the current heading. Press cancels any wind-up or dash, raises the
 * round, and sets the dizzy and free times that Update and Steer later read. TagBoard only draws
 * the state the session exposes, including Pose and Lean.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Catch — the buddy scoots around, and the player has to pat it.
/// Tagged, it gets dizzy for a moment. Every round it's faster, and tires over time.
/// </summary>
public sealed class TagSession : GameSession
{
    /// <summary>
    /// Seconds per session; Update ends the game when TimeLeft, which starts here, reaches zero.
    /// </summary>
    public const double Duration = 45;
    /// <summary>
    /// Round stops climbing here, which is also where Heat reaches 1.
    /// </summary>
    public const int TopRound = 10;
    /// <summary>Time from the wind-up to the dash (and the avoidable part of the move).</summary>
    public const double WindUp = 0.15;
    /// <summary>Gap short enough to count as another one.</summary>
    public const double StreakGap = 2.5;

    /// <summary>
    /// Update removes popups after 0.9 s, and TagBoard uses the same span to place and fade them.
    /// </summary>
    public readonly record struct Popup(string Text, Point Point, double Time);
    /// <summary>
    /// Update removes puffs after 0.45 s, and TagBoard grows and fades them over that span.
    /// </summary>
    public readonly record struct Puff(Point Point, double Time);

    public Random Rng { get; set; } = new();
    public Point Position => position;
    public Vector Velocity => velocity;
    public int Round { get; private set; } = 1;
    public int Tags { get; private set; }
    public double TimeLeft { get; private set; } = Duration;
    /// <summary>
    /// The -1 default keeps IsDizzy false until the first tag.
    /// </summary>
    public double DizzyUntil { get; private set; } = -1;
    public Point MissPoint { get; private set; }
    /// <summary>
    /// The -10 default keeps the 0.35 s miss ring hidden until a real miss happens.
    /// </summary>
    public double MissTime { get; private set; } = -10;
    public List<Popup> Popups { get; private set; } = [];
    public List<Puff> Puffs { get; private set; } = [];
    public int Whiffs { get; private set; }
    /// <summary>
    /// -1 means no wind-up is pending; Update needs a positive value to fire the dash once that
    /// time passes.
    /// </summary>
    public double WindUpUntil { get; private set; } = -1;
    /// <summary>
    /// Zero on the first tag of a run, and back to zero after any slow tag.
    /// </summary>
    public int Streak { get; private set; }

    public override string Status => $"{Clock(TimeLeft)}  ·  Round {Round}";
    public override string OverTitle => Tags == 0 ? "Too slippery" : "Time's up";
    public override string? OverDetail => Tags == 0 ? null : $"You tagged {PetName.Current} {Tags} time{(Tags == 1 ? "" : "s")}";

    public TagSession(MiniGame game) : base(game) { }

    public override Control Board() => new TagBoard(this);
    public override bool CatchesAllClicks => true;
    /// <summary>
    /// The pet's upper bound sits six cells below this value.
    /// </summary>
    public double Top => 76;

    public override void Prepare()
    {
        // Positioning happens only in Ready, so the pet appears near its start before play begins.
        if (Phase != GamePhase.Ready) return;
        Place();
    }

    /// <summary>Start somewhere sensible — near where the buddy was.</summary>
    void Place()
    {
        // X is clamped to eight cells from each side. Y is lifted seven cells and kept between Top
        // plus six cells and Height minus seven cells, the same bounds Update enforces.
        var margin = Cell * 8;
        position = new Point(
            Math.Min(Math.Max(FenneFenStart.X, margin), Arena.Width - margin),
            Math.Min(Math.Max(FenneFenStart.Y - Cell * 7, Top + Cell * 6), Arena.Height - Cell * 7));
    }

    /// <summary>
    /// Restores all round state, private timers included. The -10 and -1 sentinels put those timers
    /// in the past, nextJuke 2 holds off the first juke for two seconds, and nextDash 0 allows a
    /// wind-up as soon as its round condition holds.
    /// </summary>
    public override void SetUp()
    {
        Place();
        velocity = default;
        Round = 1;
        Tags = 0;
        Whiffs = 0;
        TimeLeft = Duration;
        DizzyUntil = -1;
        MissTime = -10;
        lastPuff = -10;
        Popups = [];
        Puffs = [];
        // Random starting angle in radians for idle wandering.
        wander = DeskRandom.Range(Rng, 0, Math.PI * 2);
        nextJuke = 2;
        dashUntil = -10;
        nextDash = 0;
        wasDizzy = false;
        freeAt = 0;
        lockUntil = -1;
        WindUpUntil = -1;
        Streak = 0;
        lastTagTime = -10;
        lastTick = 45;
    }

    public bool IsDizzy => Elapsed < DizzyUntil;

    /// <summary>How crazy things are: 0 at the start, 1 at top speed.</summary>
    public double Heat => (Math.Min(Round, TopRound) - 1) / (double)(TopRound - 1);

    /// <summary>Free again once the dizzy star spin is done, so a landed tap isn't wasted.</summary>
    public bool IsFree => Elapsed >= freeAt;

    /// <summary>
    /// Fraction of MaxSpeed lost to fatigue. It is measured from freeAt, so every tag resets it.
    /// </summary>
    public double Tired
    {
        get
        {
            // Gets heavy only over a long chase without a tag.
            var extra = Math.Max(0.0, Elapsed - freeAt - 6.0);
            // After a six-second grace, fatigue grows by 0.04 per second. For example, 10 s past
            // freeAt gives 0.16, and from 13.5 s on it stays at the 0.3 cap.
            return Math.Min(0.3, extra * 0.04);
        }
    }

    /// <summary>Points per second — round one is quick but crossable, and it climbs a lot.</summary>
    public double MaxSpeed => (340 + 460 * Heat) * (1 - Tired);
    /// <summary>
    /// Pointer distance under which the pet runs: 280 at Heat 0, rising to 400.
    /// </summary>
    public double Danger => 280 + 120 * Heat;
    /// <summary>
    /// Seconds between jukes, 2.6 falling to 0.7; Steer scales each gap by a random 0.7 to 1.3.
    /// </summary>
    public double JukeGap => 2.6 - 1.9 * Heat;
    /// <summary>
    /// Spin length, 0.8 s falling to 0.45 s; Press also adds it into the streak window.
    /// </summary>
    public double DizzyLength => 0.8 - 0.35 * Heat;
    /// <summary>
    /// Minimum spacing between dashes or wind-ups, 3.2 s falling to 1.8 s.
    /// </summary>
    public double DashGap => 3.2 - 1.4 * Heat;
    public bool IsDashing => Elapsed < dashUntil;
    /// <summary>
    /// The positive check keeps the -1 sentinel from counting as a wind-up.
    /// </summary>
    public bool IsWindingUp => WindUpUntil > 0 && Elapsed < WindUpUntil;

    Point position;
    Vector velocity;
    /// <summary>
    /// No juke can happen before this elapsed time.
    /// </summary>
    double nextJuke = 2;
    double lastPuff = -10;
    double wander;
    double nextDash;
    double dashUntil = -10;
    /// <summary>
    /// Set after a whiff; all taps are ignored until then.
    /// </summary>
    double lockUntil = -1;
    double lastTagTime = -10;
    /// <summary>
    /// The previous frame's dizzy state, used to catch the frame where the spin ends.
    /// </summary>
    bool wasDizzy;
    double freeAt;
    /// <summary>
    /// Last whole second seen by the countdown, so each tick sound plays once.
    /// </summary>
    int lastTick;

    public override void Update(double dt)
    {
        TimeLeft -= dt;
        // Ceiling means 4.2 s left reads as 5, so a tick plays on entering each of the last five
        // seconds and never at zero.
        int sec = (int)Math.Ceiling(TimeLeft);
        if (sec < lastTick)
        {
            lastTick = sec;
            if (sec <= 5 && sec > 0) SoundPlayer.Shared.Play(GameSound.Tick);
        }
        Popups.RemoveAll(p => Elapsed - p.Time > 0.9);
        Puffs.RemoveAll(p => Elapsed - p.Time > 0.45);
        // The end check comes before any movement, so a finished game leaves the pet where it was.
        if (TimeLeft <= 0)
        {
            TimeLeft = 0;
            SoundPlayer.Shared.Play(Tags > 0 ? GameSound.Win : GameSound.Lose);
            Finish();
            return;
        }

        double step = dt;

        // From round six on, it bursts into a brief sprint as soon as the dizziness wears off.
        if (wasDizzy && !IsDizzy && Round >= 6) Dash(0.3);
        // Stored after the check so the next frame can compare against it.
        wasDizzy = IsDizzy;
        // Out of the wind-up into the sprint, the moment it runs out of patience.
        if (WindUpUntil > 0 && !IsWindingUp && !IsDizzy)
        {
            // Resetting to -1 makes the dash fire once. The !IsDizzy condition holds the dash back
            // while the pet is spinning.
            WindUpUntil = -1;
            Dash(0.3);
        }

        if (IsDizzy || IsWindingUp)
        {
            // Spun out, or winding up to spring away — just slows down.
            velocity *= Math.Exp(-(IsDizzy ? 6.0 : 14.0) * dt);
        }
        else
        {
            Steer(step);
        }

        // Integrate first, then clamp to the same bounds that Place uses.
        double nx = Position.X + Velocity.X * step;
        double ny = Position.Y + Velocity.Y * step;
        double vx = Velocity.X, vy = Velocity.Y;
        double margin = Cell * 8, top = Top + Cell * 6;
        // A wall pins the pet and turns that component inward at 40%; for example, vx -500 at the
        // left wall becomes +200.
        if (nx < margin) { nx = margin; vx = Math.Abs(vx) * 0.4; }
        if (nx > Arena.Width - margin) { nx = Arena.Width - margin; vx = -Math.Abs(vx) * 0.4; }
        if (ny < top) { ny = top; vy = Math.Abs(vy) * 0.4; }
        if (ny > Arena.Height - Cell * 7) { ny = Arena.Height - Cell * 7; vy = -Math.Abs(vy) * 0.4; }
        position = new Point(nx, ny);
        velocity = new Vector(vx, vy);

        // A little skid of life behind it when it's moving hard.
        double speed = DeskPx.Hypot(Velocity.X, Velocity.Y);
        // Only above 55% of MaxSpeed, and at most one puff every 0.07 s.
        if (speed > MaxSpeed * 0.55 && Elapsed - lastPuff > 0.07)
        {
            lastPuff = Elapsed;
            // Placed six cells behind along the direction of travel and five cells below the
            // centre.
            var back = new Point(Position.X - Velocity.X / speed * Cell * 6, Position.Y + Cell * 5);
            Puffs.Add(new Puff(back, Elapsed));
        }
    }

    /// <summary>Flee from the pointer, with occasional little erratic bursts.</summary>
    void Steer(double step)
    {
        // Builds a goal velocity (gx, gy), caps it at niceAndFast, and eases the real velocity
        // toward it. Without a pointer only the wall push applies.
        double gx = 0, gy = 0, niceAndFast = MaxSpeed;
        if (Pointer is { } p)
        {
            double dx = Position.X - p.X, dy = Position.Y - p.Y;
            // Flooring the distance at 1 keeps the divisions below finite.
            double d = Math.Max(1, DeskPx.Hypot(dx, dy));

            // It sometimes spins up for a moment before bolting — a cue, and a way to
            // read what it's about to do. You can dodge it, if you notice in time.
            if (!IsDashing && Round >= 4 && Elapsed > nextDash && d < Cell * 12 + 60)
            {
                // The early return skips the wall push and easing. Update then slows the pet
                // through IsWindingUp and fires the dash when the wind-up expires.
                WindUpUntil = Elapsed + WindUp;
                nextDash = Elapsed + WindUp + DashGap;
                return;
            }
            else if (IsDashing)
            {
                // Short and very fast away — long bursts felt like a buggy map glitch.
                niceAndFast = MaxSpeed * 2.0;
                // Raising niceAndFast lets the goal pass the cap below at twice MaxSpeed.
                var away = Escape(p, niceAndFast);
                gx += away.X * niceAndFast;
                gy += away.Y * niceAndFast;
            }
            else if (d < Danger)
            {
                // Running range, picking the best of a few directions.
                double urgency = 1 - d / Danger;
                var away = Escape(p, MaxSpeed);
                gx += away.X * MaxSpeed * (0.45 + urgency);
                gy += away.Y * MaxSpeed * (0.45 + urgency);

                // Now and then it jinks sideways before bolting.
                if (Elapsed > nextJuke && Round >= 2 && d < Danger * 0.6)
                {
                    // The kick is added straight to velocity, not to the goal. Its direction
                    // (-dy/d, dx/d) is perpendicular to the line from the pointer, with a size of
                    // 0.9 MaxSpeed to a random side.
                    nextJuke = Elapsed + JukeGap * DeskRandom.Range(Rng, 0.7, 1.3);
                    // To either side, at random — never straight away.
                    int side = Rng.Next(2) == 0 ? 1 : -1;
                    // Sideways, not onto the pointer — that would let a tap land on it.
                    velocity = new Vector(velocity.X + (-dy / d) * MaxSpeed * 0.9 * side,
                                          velocity.Y + (dx / d) * MaxSpeed * 0.9 * side);
                }
            }
            else
            {
                // Nothing nearby: bugs around a little, and never quite as fast.
                wander += DeskRandom.Range(Rng, -1.5, 1.5) * step;
                // The angle drifts as a random walk, and the goal is only 18% of MaxSpeed.
                gx += Math.Cos(wander) * MaxSpeed * 0.18;
                gy += Math.Sin(wander) * MaxSpeed * 0.18;
            }
        }

        // Keep to the middle of the board, whatever else it's doing.
        var walls = new[]
        {
            (Position.X, 1.0, 0.0),
            (Arena.Width - Position.X, -1.0, 0.0),
            (Position.Y - Top, 0.0, 1.0),
            (Arena.Height - Position.Y, 0.0, -1.0),
        };
        // Each tuple holds the gap to one edge and the unit direction back inward; the top gap is
        // measured from Top.
        foreach (var (gap, dx, dy) in walls)
        {
            // The push grows linearly inside 170 px; a gap of 85 adds 0.7 MaxSpeed.
            if (gap >= 170) continue;
            double push = (1 - gap / 170) * MaxSpeed * 1.4;
            gx += dx * push;
            gy += dy * push;
        }

        double mag = DeskPx.Hypot(gx, gy);
        // Scales the goal down to niceAndFast while keeping its direction.
        if (mag > niceAndFast) { gx *= niceAndFast / mag; gy *= niceAndFast / mag; }
        // Frame-rate independent easing: at 1/60 s the gap closes by about 11% per frame.
        double ease = 1 - Math.Exp(-7 * step);
        velocity = new Vector(velocity.X + (gx - velocity.X) * ease,
                              velocity.Y + (gy - velocity.Y) * ease);
    }

    /// <summary>A quick sprint away from the pointer.</summary>
    void Dash(double length)
    {
        // Both timers are set even without a pointer, so wind-ups stay blocked for DashGap either
        // way.
        dashUntil = Elapsed + length;
        nextDash = Elapsed + DashGap;
        if (Pointer is not { } p) return;
        var dir = Escape(p, MaxSpeed * 2);
        velocity = new Vector(dir.X * MaxSpeed * 2, dir.Y * MaxSpeed * 2);
        SoundPlayer.Shared.PlayInGame(SoundEffect.Whoosh);
    }

    /// <summary>
    /// The direction with the most room to run, away from the pointer and the walls.
    /// </summary>
    Vector Escape(Point pointer, double speed)
    {
        // Sixteen directions, 22.5 degrees apart.
        const int n = 16;
        double margin = Cell * 8, topEdge = Top + Cell * 6, bottomEdge = Arena.Height - Cell * 7;
        // Current speed, used to normalise the heading bonus below.
        double m = DeskPx.Hypot(velocity.X, velocity.Y);

        // Direction 0 is also (1, 0), and any score beats MinValue, so this default is always
        // replaced.
        var best = new Vector(1, 0);
        double bestScore = double.MinValue;
        for (int s = 0; s < n; s++)
        {
            double a = s / (double)n * Math.PI * 2;
            var dir = new Vector(Math.Cos(a), Math.Sin(a));

            // Look a short way and a longer way ahead in each direction.
            double lead = Math.Min(speed * 0.3, 220);
            // Probes are clamped to the board, so a direction into a wall stops at the wall and
            // scores low.
            double bx = Math.Min(Math.Max(position.X + dir.X * lead, margin), Arena.Width - margin);
            double by = Math.Min(Math.Max(position.Y + dir.Y * lead, topEdge), bottomEdge);

            double tx = Math.Min(Math.Max(position.X + dir.X * lead * 3, margin), Arena.Width - margin);
            double ty = Math.Min(Math.Max(position.Y + dir.Y * lead * 3, topEdge), bottomEdge);

            // Distance from the near probe to the closest bound.
            double room = Math.Min(Math.Min(bx - margin, Arena.Width - margin - bx),
                                   Math.Min(by - topEdge, bottomEdge - by));
            // The near distance counts in full, the far one at 0.6, and room up to 120 at 0.4. The
            // next line adds up to ±25 for matching the current heading.
            double score = DeskPx.Hypot(bx - pointer.X, by - pointer.Y)
                         + DeskPx.Hypot(tx - pointer.X, ty - pointer.Y) * 0.6
                         + Math.Min(room, 120) * 0.4;

            // Don't fling it straight back the way it was coming.
            if (m > 1) score += (dir.X * velocity.X + dir.Y * velocity.Y) / m * 25;

            // The strict comparison keeps the first of any tied directions.
            if (score > bestScore)
            {
                bestScore = score;
                best = dir;
            }
        }
        return best;
    }

    public override void Press(Point point)
    {
        // Taps during the spin, the breather or a whiff lockout are dropped without counting.
        if (!IsFree || Elapsed < lockUntil) return;
        // The hit box matches where it's drawn, with a little slack around it.
        double slack = Math.Max(10, Cell * 1.5);
        // The slack is never less than 10 px.
        var hit = BuddySprite.HitBox(Position, Cell).Inflate(slack);
        if (!hit.Contains(point))
        {
            // The point and time feed the miss ring, which lasts 0.35 s, the same as the lockout.
            MissTime = Elapsed;
            MissPoint = point;
            Whiffs++;
            // Not quite a miss to punish — a moment's pause, and a sound, so a
            // near miss isn't silent and instant.
            lockUntil = Elapsed + 0.35;
            SoundPlayer.Shared.Play(GameSound.Thud);
            return;
        }

        // A tag continues the streak if it comes within StreakGap + DizzyLength + 0.45 s of the
        // last one. That is 2.5 s after the pet is free again; at round 1 the window is 3.75 s.
        Tags++;
        // A run of quick ones is worth more than a fluke — "gotcha!" on the second.
        Streak = (Elapsed - lastTagTime <= StreakGap + DizzyLength + 0.45) ? Streak + 1 : 0;
        lastTagTime = Elapsed;
        // A tag cancels any pending wind-up or dash.
        WindUpUntil = -1;
        dashUntil = -10;
        int bonus = Math.Min(Streak, 2);
        // For example, round 3 with a streak of 1 earns 1 + 3 + 1 = 5. The round is capped at 7
        // and the bonus at 2, so a single tag earns at most 10.
        int earned = 1 + Math.Min(Round, 7) + bonus;
        Score += earned;
        Popups.Add(new Popup($"+{earned}", new Point(Position.X, Position.Y - Cell * 8), Elapsed));
        if (bonus > 0)
        {
            Popups.Add(new Popup($"Gotcha x{bonus + 1}", new Point(Position.X, Position.Y - Cell * 14), Elapsed));
            SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, 4 + bonus));
        }
        // The breather after the spin is what IsFree and Tired measure from.
        DizzyUntil = Elapsed + DizzyLength;
        freeAt = DizzyUntil + 0.45;   // A short breather after the spin.
        // One round up per tag, until it reaches top speed.
        if (Round < TopRound)
        {
            // The round rises after scoring, so the points use the round before the tag.
            Round++;
            SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Round));
        }
        // Gives way just a little when it's caught — enough to feel it, not to send
        // it sailing off the board.
        velocity = new Vector(
            (Position.X - point.X) / Math.Max(1, DeskPx.Hypot(Position.X - point.X, Position.Y - point.Y)) * 120,
            (Position.Y - point.Y) / Math.Max(1, DeskPx.Hypot(Position.X - point.X, Position.Y - point.Y)) * 120);
        SoundPlayer.Shared.Play(GameSound.Whack);
        SoundPlayer.Shared.PlayInGame(SoundEffect.Giggle);
    }

    /// <summary>
    /// Checks are ordered by priority: not playing, winding up, dizzy, then running, pointer close,
    /// tired or idle.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Phase != GamePhase.Playing)
        {
            pose.Mouth = MouthStyle.Smile;
            // Waves every half second while Ready.
            pose.RaiseRight = Phase == GamePhase.Ready && ((int)(Elapsed * 2)) % 2 == 0;
            return pose;
        }
        if (IsWindingUp)
        {
            // About to bolt — wide eyes and both arms raised, just before it goes.
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Big;
            pose.BodyShift = 1;
            pose.RaiseLeft = true;
            pose.RaiseRight = true;
            return pose;
        }
        if (IsDizzy)
        {
            pose.Eyes = EyeStyle.Dizzy;
            pose.Mouth = MouthStyle.Wavy;
            pose.Bump = WallSide.Top;
            return pose;
        }
        // Running: arms swing in time with the speed, body bobbing little steps.
        double speed = DeskPx.Hypot(Velocity.X, Velocity.Y);
        bool running = speed > 60;
        if (running)
        {
            // Toggles 8 + speed/60 times per second; at 300 px/s that is 13.
            bool step = ((int)(Elapsed * (8 + speed / 60))) % 2 == 0;
            pose.BodyShift = step ? -1 : 0;
            pose.RaiseLeft = step;
            pose.RaiseRight = !step;
        }
        pose.LookX = Velocity.X > 40 ? 1 : (Velocity.X < -40 ? -1 : 0);
        pose.LookY = Velocity.Y > 80 ? 1 : 0;
        // Wide-eyed at you up close, and winded when it's been going a while.
        if (Pointer is { } p && DeskPx.Hypot(p.X - Position.X, p.Y - Position.Y) < 180)
        {
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Big;
            return pose;
        }
        // Above 0.1 means at least 2.5 s past the six-second grace.
        if (Tired > 0.1)
        {
            pose.Eyes = EyeStyle.Squint;
            pose.Mouth = MouthStyle.Big;
        }
        else if (running)
        {
            pose.Mouth = MouthStyle.Small;
        }
        else
        {
            pose.Mouth = MouthStyle.Wavy;
            pose.RaiseRight = ((int)(Elapsed * 3)) % 2 == 0;
            pose.Eyes = EyeStyle.Wink;
        }
        return pose;
    }

    /// <summary>The whole body tips the way it's heading — more of an actual running lean, not a wobble.</summary>
    public double Lean
    {
        get
        {
            if (Phase != GamePhase.Playing) return 0;
            // While dizzy it wobbles ±8 at 30 radians per second.
            if (IsDizzy) return Math.Sin(Elapsed * 30) * 8;
            // Otherwise it leans velocity/40 within ±12; at 300 px/s that is 7.5.
            return Math.Max(-12, Math.Min(12, Velocity.X / 40.0));
        }
    }
}

/// <summary>
/// Draws only public session state. The call order sets the layering: puffs, ground shadow, pet,
/// wind-up cue, miss ring, round label, then popups.
/// </summary>
public sealed class TagBoard : PixelControl
{
    readonly TagSession session;
    public TagBoard(TagSession session) => this.session = session;

    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        var cell = session.Cell;
        bool play = session.Phase == GamePhase.Playing;

        // A sliding skid of life from back the way it came — larger and fainter as it fades.
        if (play)
            foreach (var puff in session.Puffs)
            {
                // life runs from 0 to 1, growing the puff from 1.5 to 3.5 cells.
                double life = (session.Elapsed - puff.Time) / 0.45;
                double size = DeskPx.Snap(cell * (1.5 + life * 2), 2);
                var rect = new Rect(DeskPx.Snap(puff.Point.X - size / 2, 2),
                                    DeskPx.Snap(puff.Point.Y - size / 2, 2), size, size);
                PixelPaint.FillRect(context, rect, Colors.White.Opacity(life < 0.5 ? 0.75 : 0.35));
            }

        // The shadow sits 7.2 cells below the pet's centre.
        DeskPx.Footprint(context, new Point(session.Position.X, session.Position.Y + cell * 7.2),
                         cell * 12, cell * 2, cell / 2);

        var buddy = session.Pose();
        BuddyDrawing.DrawBuddy(context, buddy, session.Position, cell, centered: true, look: session.Look, rotation: session.Lean);

        // The wind-up cue, floating just above it while it's spinning up to bolt.
        if (play && session.IsWindingUp)
        {
            DeskPx.Pop(context, "!", new Point(session.Position.X + cell * 9, session.Position.Y - cell * 8), 4);
        }

        double since = session.Elapsed - session.MissTime;
        // Same 0.35 s span as the lockout in Press.
        if (play && since is >= 0 and < 0.35)
        {
            // Missing by a bit still did *something* — a ring where it was, so it's not silent.
            double grow = since / 0.35;
            // The ring grows from 10 to 36 before snapping.
            double size = DeskPx.Snap(10 + grow * 26, 4);
            DeskPx.Dots(context, session.MissPoint, size, 4, 10,
                        Colors.White.Opacity(grow < 0.5 ? 0.8 : 0.4));
        }

        // Which round it's up to, by the buddy's side.
        if (play && !session.IsFree)
        {
            // Shown only between a tag and freeAt, on the side facing the board's middle.
            double side = session.Position.X > session.Arena.Width / 2 ? -1 : 1;
            string label = session.Round >= TagSession.TopRound ? "Top speed" : $"Round {session.Round}";
            // Kept on the board and below the top edge.
            double text = PixelFont.Width(label) * 1.5 + 10;
            // Clamped so the label stays on the board.
            double x = Math.Min(Math.Max(session.Position.X + side * (cell * 9 + text), text + 4),
                                session.Arena.Width - text - 4);
            DeskPx.Box(context, label,
                       new Point(x, Math.Max(session.Top + 20, session.Position.Y - cell * 6)), 3);
        }

        if (play)
            foreach (var popup in session.Popups)
            {
                // Uses the same 0.9 s span after which Update removes the popup.
                double life = (session.Elapsed - popup.Time) / 0.9;
                DeskPx.Pop(context, popup.Text,
                           new Point(popup.Point.X, popup.Point.Y - DeskPx.Rise(life, 50, 2)),
                           4, opacity: DeskPx.Fade(life));
            }
    }
}
