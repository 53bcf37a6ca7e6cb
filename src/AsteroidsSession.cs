/*
 * Runs one round of a dodge game. Each Update first advances the clocks, background stars,
 * particles and rocks. Unless the run has crashed, it then raises the wave every 20 seconds, ticks
 * any warned shower, steers the pet, spawns rocks and pickups, collects pickups, tests collisions
 * and recomputes Score. All state lives in public properties and lists for the drawing board to
 * read. Rock, Pickup, Particle, Popup, Star and Shower are structs, so every loop copies an
 * element, edits it and writes it back. SetUp resets everything for a new run; after a crash the
 * world keeps moving for one more second before Finish.
 */
namespace FenneFen;

using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Steer the little drifter between the rocks for as long as she can. She aims with the mouse
/// or an arrow key and adds her own push into her drift. Stars are worth more when grabbed in
/// quick succession, so a chain of up to three raises what each next one is worth. Each new
/// wave brings a meteor shower that is warned along an edge before its rocks sweep in.
/// Now and then there is a shield bubble that takes one hit. When the Aurora skin is worn, a
/// shimmer can be pressed once to slow every rock down for a few seconds.
/// </summary>
public sealed class AsteroidsSession : GameSession
{
    /// <summary>
    /// Set when the pointer moves to a new spot and cleared as soon as an arrow key is held, so
    /// whichever input moved last does the steering.
    /// </summary>
    private bool mouseSteers;
    public Point Position { get; private set; } = new Point(320, 240);
    public Avalonia.Vector Velocity { get; private set; }
    public Avalonia.Vector Thrust { get; private set; }
    public List<Rock> Rocks { get; private set; } = new();
    public List<Pickup> Pickups { get; private set; } = new();
    public List<Particle> Particles { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();
    public List<Star> Stars { get; private set; } = new();
    public bool Shielded { get; private set; }
    /// <summary>
    /// Seconds left during which rocks pass through her harmlessly. It counts down in Update and is
    /// set to 1.2 at the start of a run and after a shield absorbs a hit.
    /// </summary>
    public double Invulnerable { get; private set; }
    public bool Crashed { get; private set; }
    public double ClockTime { get; private set; }
    /// <summary>
    /// Screen flash strength: 1 on a crash and 0.5 on a shield save. It fades at 2.5 per second, so
    /// a full flash lasts 0.4 s.
    /// </summary>
    public double Flash { get; private set; }
    /// <summary>
    /// Seconds left of the startled reaction. CheckHits refreshes it to 0.4 for as long as any rock
    /// stays in the graze band.
    /// </summary>
    public double NearMiss { get; private set; }
    /// <summary>
    /// Points from stars and close calls, kept apart from time so Update can add them to the
    /// per-second score.
    /// </summary>
    public int StarPoints { get; private set; }
    public double Survived { get; private set; }
    public Shower? CurrentShower { get; private set; }
    public int Chain { get; private set; }
    public readonly double SpriteCell = 3;

    /// <summary>
    /// Countdowns in seconds until the next rock, star and shield attempts. SetUp overwrites all
    /// three for each run.
    /// </summary>
    private double spawnTimer = 0.6, starTimer = 2.5, shieldTimer = 9;
    /// <summary>
    /// Seconds since the last pickup. It starts high so Pose does not cheer before anything has
    /// been grabbed, and only values under 0.5 count.
    /// </summary>
    private double cheerAge = 9;
    /// <summary>
    /// Seconds since the crash. It drives the delayed losing sound and the one-second drift before
    /// Finish.
    /// </summary>
    private double deathTime;
    public int Wave { get; private set; } = 1;

    /// <summary>
    /// Aurora's one trick: F while the aurora skin is worn makes every rock move a third of
    /// its speed for three seconds, once per run.
    /// </summary>
    public int ShimmerLeft { get; private set; } = 1;
    /// <summary>
    /// Starts at -10, so Shimmering is false from ClockTime 0 until the power is used.
    /// </summary>
    public double ShimmerUntil { get; private set; } = -10;
    public readonly double ShimmerLength = 3;
    public bool HasShimmer => Look.Skin == Skin.Aurora;
    public bool Shimmering => ClockTime < ShimmerUntil;
    public override string? PowerHint => HasShimmer
        ? "Aurora power: press F once per run to shimmer and slow every rock for 3 s." : null;

    /// <summary>
    /// Ignores every key but F. It also does nothing without the Aurora skin, once the shimmer is
    /// spent, or after a crash.
    /// </summary>
    public override void KeyDown(GameKey key)
    {
        if (key != GameKey.Letter('f') || !HasShimmer || ShimmerLeft <= 0 || Crashed) return;
        // Zeroing the count makes it once per run. Only SetUp gives it back.
        ShimmerLeft = 0;
        // Example: pressed at ClockTime 42, the rocks stay slowed until ClockTime 45.
        ShimmerUntil = ClockTime + ShimmerLength;
        Popups.Add(new Popup { Position = new Point(Arena.Width / 2, 120), Age = 0, Text = "Shimmer", Big = true });
        SoundPlayer.Shared.Play(GameSound.Correct);
    }

    /// <summary>
    /// Measured in Survived seconds. At -10, the first star always starts a fresh chain, because
    /// its gap is at least 10 s, well over the 4 s limit.
    /// </summary>
    private double lastStarAt = -10;

    public AsteroidsSession(MiniGame game) : base(game) { }

    public override void Prepare()
    {
        // SetUp never clears Stars, so the field is built once and the same stars carry on across
        // runs.
        if (Stars.Count == 0)
        {
            // index % 3 cycles the 110 stars through the three depths, giving 37, 37 and 36 stars
            // per layer.
            var depths = new[] { 0.2, 0.45, 0.9 };
            Stars = Enumerable.Range(0, 110).Select(index => new Star
            {
                Position = new Point(Rand(0, Arena.Width), Rand(0, Arena.Height)),
                Depth = depths[index % 3],
            }).ToList();
        }
    }

    public override void SetUp()
    {
        // Makes sure the star field exists even when Prepare was not called first.
        Prepare();
        Position = new Point(Arena.Width / 2, Arena.Height / 2);
        Velocity = default; Thrust = default;
        Rocks = new(); Pickups = new(); Particles = new(); Popups = new();
        Shielded = false; Invulnerable = 1.2; Crashed = false;
        ClockTime = 0; Flash = 0; NearMiss = 0; StarPoints = 0; Survived = 0;
        spawnTimer = 0.8; starTimer = 2.5; shieldTimer = 9; deathTime = 0; cheerAge = 9;
        Wave = 1;
        CurrentShower = null;
        Chain = 0;
        ShimmerLeft = 1; ShimmerUntil = -10; lastStarAt = -10;
        // Records where the pointer already sits, so a resting cursor does not take over steering.
        // Mouse control begins only once the pointer moves.
        lastPointer = Pointer; mouseSteers = false;
    }

    private Point? lastPointer;

    /// <summary>
    /// Stars, particles and rocks advance before the crash check, so the scene keeps animating
    /// during the death drift.
    /// </summary>
    public override void Update(double dt)
    {
        var step = dt;
        ClockTime += dt;
        Flash = Math.Max(0, Flash - dt * 2.5);
        NearMiss = Math.Max(0, NearMiss - dt);
        cheerAge += dt;
        Invulnerable = Math.Max(0, Invulnerable - dt);
        UpdateStars(step);
        UpdateParticles(dt);
        // Only rocks are slowed. With dt = 1/60 during a shimmer they move as if 0.005 s had
        // passed, while she and the pickups move at full speed.
        MoveRocks(Shimmering ? step * 0.3 : step);

        if (Crashed)
        {
            var before = deathTime;
            deathTime += dt;
            // Comparing the old and new deathTime makes the losing sound fire exactly once, on the
            // update that crosses 0.35 s.
            if (before < 0.35 && deathTime >= 0.35) SoundPlayer.Shared.Play(GameSound.Lose);
            // The wreck keeps 96 % of its speed each update and coasts. Finish comes on the first
            // update after more than one second has passed.
            Velocity = new Avalonia.Vector(Velocity.X * 0.96, Velocity.Y * 0.96);
            Position = new Point(Position.X + Velocity.X * step, Position.Y + Velocity.Y * step);
            if (deathTime > 1) Finish();
            return;
        }

        Survived += dt;
        // One wave per 20 s, capped at 6. For example, Survived 45 gives 1 + 2 = 3, and wave 6
        // arrives at 100 s.
        var wave = Math.Min(6, 1 + (int)(Survived / 20));
        if (wave > Wave)
        {
            Wave = wave;
            // Drops any banner still showing, such as a shimmer or earlier wave banner, so the new
            // one does not overlap it.
            Popups.RemoveAll(popup => popup.Big);
            Popups.Add(new Popup { Position = new Point(Arena.Width / 2, 120), Age = 0, Text = $"Wave {Wave}", Big = true });
            SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Wave));
            // Showers come only with a wave change, so wave 1 has none.
            WarnShower();
        }
        UpdateShower(dt);

        Steer(step);
        Spawn(dt);
        UpdatePickups(dt);
        CheckHits();
        // Example: 37.9 s survived and 260 star points give 379 + 260 = 639.
        Score = (int)(Survived * 10) + StarPoints;
    }

    /// <summary>
    /// Arrow keys take priority over the pointer. Each branch adds thrust to the velocity, then
    /// shared friction, a speed cap and wall bounces apply.
    /// </summary>
    private void Steer(double step)
    {
        var ax = 0.0; var ay = 0.0;
        if (Held.Contains(GameKey.Left)) ax -= 1;
        if (Held.Contains(GameKey.Right)) ax += 1;
        if (Held.Contains(GameKey.Up)) ay -= 1;
        if (Held.Contains(GameKey.Down)) ay += 1;
        var fresh = Pointer;
        // Pointer is nullable. A non-null position different from the last one seen switches
        // control to the mouse.
        if (fresh is { } point && point != lastPointer) { lastPointer = point; mouseSteers = true; }
        var vx = Velocity.X; var vy = Velocity.Y;
        if (ax != 0 || ay != 0)
        {
            mouseSteers = false;
            // Normalises diagonals so two keys are no faster than one: (1, 1) becomes about
            // (0.707, 0.707).
            var magnitude = Hypot(ax, ay);
            Thrust = new Avalonia.Vector(ax / magnitude, ay / magnitude);
            // Full thrust adds 900 units per second per second.
            vx += Thrust.X * 900 * step; vy += Thrust.Y * 900 * step;
        }
        else if (mouseSteers && Pointer is { } target)
        {
            var toward = target - Position;
            var distance = Hypot(toward.X, toward.Y);
            // Within 8 units of the cursor no thrust is applied, and only friction slows her.
            if (distance > 8)
            {
                // Thrust ramps linearly up to full at 120 units away. At 60 units the throttle is
                // 0.5, so she accelerates at 450.
                var throttle = Math.Min(1, distance / 120);
                Thrust = new Avalonia.Vector(toward.X / distance * throttle, toward.Y / distance * throttle);
                vx += Thrust.X * 900 * step; vy += Thrust.Y * 900 * step;
                // Mouse mode damps by exp(-2.2 t) on top of the shared friction below.
                vx *= Math.Exp(-2.2 * step); vy *= Math.Exp(-2.2 * step);
            }
            else Thrust = default;
        }
        else { Thrust = default; vx *= Math.Exp(-2 * step); vy *= Math.Exp(-2 * step); }
        // Scaling by exp(-k·step) makes the decay depend on elapsed time rather than the number of
        // updates.
        var friction = Math.Exp(-1.6 * step);
        vx *= friction; vy *= friction;
        var speed = Hypot(vx, vy);
        const double limit = 330;
        // Caps speed while keeping direction. For example, (300, 300) has speed about 424, so both
        // parts are scaled by 330/424.
        if (speed > limit) { vx *= limit / speed; vy *= limit / speed; }
        var x = Position.X + vx * step; var y = Position.Y + vy * step;
        // She is kept 24 units from the sides and 22 from the top and bottom. Hitting a wall turns
        // the velocity inward at 40 % of its speed.
        if (x < 24) { x = 24; vx = Math.Abs(vx) * 0.4; }
        if (x > Arena.Width - 24) { x = Arena.Width - 24; vx = -Math.Abs(vx) * 0.4; }
        if (y < 22) { y = 22; vy = Math.Abs(vy) * 0.4; }
        if (y > Arena.Height - 22) { y = Arena.Height - 22; vy = -Math.Abs(vy) * 0.4; }
        Position = new Point(x, y);
        Velocity = new Avalonia.Vector(vx, vy);
        // Puffs are added only when floor(ClockTime·60) is even, which at 60 updates per second
        // means every other update.
        if ((Thrust.X != 0 || Thrust.Y != 0) && (int)(ClockTime * 60) % 2 == 0)
        {
            // The puff starts behind the thrust direction and 14 units low. It moves against the
            // thrust with an extra 60 downward.
            var exhaust = new Point(Position.X - Thrust.X * 20, Position.Y + 14 - Thrust.Y * 10);
            Particles.Add(new Particle
            {
                Position = exhaust,
                Velocity = new Avalonia.Vector(-Thrust.X * 120 + Rand(-30, 30), -Thrust.Y * 120 + 60 + Rand(-20, 20)),
                Age = 0, Life = 0.35, Color = 1, Size = Rand(3, 5),
            });
        }
    }

    /// <summary>
    /// Scrolls the background as parallax, scaled by each star's Depth. With her still and
    /// Difficulty at 1, the 0.9 layer falls at (14 + 46)·0.9 = 54 per second and drifts left at
    /// 5.4. Stars leaving one edge wrap to the opposite edge.
    /// </summary>
    private void UpdateStars(double step)
    {
        for (var index = 0; index < Stars.Count; index++)
        {
            var star = Stars[index];
            // They slip past opposite to her travel, which is what makes it speed.
            var x = star.Position.X - (Velocity.X * 0.12 + 6) * star.Depth * step;
            var y = star.Position.Y - (Velocity.Y * 0.12 - 14 - 46 * Difficulty) * star.Depth * step;
            if (x < 0) x += Arena.Width;
            if (x > Arena.Width) x -= Arena.Width;
            if (y < 0) y += Arena.Height;
            if (y > Arena.Height) y -= Arena.Height;
            star.Position = new Point(x, y);
            Stars[index] = star;
        }
    }

    /// <summary>
    /// Rocks start radius + 10 outside an edge. The largest radius is 34, so new rocks sit inside
    /// the 120-unit removal margin and are removed only once they travel well past the arena.
    /// </summary>
    private void MoveRocks(double step)
    {
        for (var index = 0; index < Rocks.Count; index++)
        {
            var rock = Rocks[index];
            rock.Position = new Point(rock.Position.X + rock.Velocity.X * step, rock.Position.Y + rock.Velocity.Y * step);
            rock.Angle += rock.Spin * step;
            Rocks[index] = rock;
        }
        Rocks.RemoveAll(rock => rock.Position.X < -120 || rock.Position.X > Arena.Width + 120
                                || rock.Position.Y < -120 || rock.Position.Y > Arena.Height + 120);
    }

    private void Spawn(double dt)
    {
        spawnTimer -= dt;
        // At the 26-rock cap the timer keeps running down, so a rock spawns on the first update
        // after the count falls below 26.
        if (spawnTimer <= 0 && Rocks.Count < 26)
        {
            // The gap between rocks is 1.3 ± 0.12 s at the start and about 0.71 s at 30 s, when
            // Difficulty is 0.27 and the early bonus has gone. It shrinks to 0.35 once Difficulty
            // reaches 1.
            spawnTimer = 0.85 - Difficulty * 0.5
                         + 0.45 * Math.Max(0, 1 - Survived / 30)
                         + Rand(-0.12, 0.12);
            SpawnRock(Difficulty);
        }
        starTimer -= dt;
        if (starTimer <= 0)
        {
            starTimer = Rand(2.2, 4);
            SpawnPickup(PickupKind.Star);
        }
        shieldTimer -= dt;
        if (shieldTimer <= 0)
        {
            // The timer restarts even while she is shielded. That turn then spawns nothing, so two
            // shields never wait at once.
            shieldTimer = Rand(11, 16);
            if (!Shielded) SpawnPickup(PickupKind.Shield);
        }
    }

    /// <summary>
    /// The three sizes are equally likely; smaller rocks are faster. Example: a base of 80 at
    /// Difficulty 0.5 gives 80 × 1.55 = 124, and a radius of 13 multiplies that by 1.35 to about
    /// 167.
    /// </summary>
    private void SpawnRock(double difficulty)
    {
        double[] sizes = { 34, 22, 13 };
        var radius = sizes[Rng.Next(sizes.Length)];
        var speed = Rand(50, 105) * (1 + difficulty * 1.1) * (radius < 15 ? 1.35 : radius < 25 ? 1.1 : 0.85);
        // The same hit distance CheckHits uses: 17 plus 82 % of the radius.
        var danger = 17 + radius * 0.82;
        Point start = default; var placed = false;
        // Tries up to six edge points for one she has at least 0.9 s to react to. Example: 200
        // units away, with danger 45 and speed 150, gives 1.03 s, so it is accepted.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var lane = Rng.Next(0, 4);
            // The bottom edge opens only from wave 3; before that, lane 3 also uses the top, so
            // the top gets half the draws. Side starts stay in the upper 80 % of the height.
            if (lane == 3 && Wave >= 3) start = new Point(Rand(0, Arena.Width), Arena.Height + radius + 10);
            else if (lane == 0 || lane == 3) start = new Point(Rand(0, Arena.Width), -radius - 10);
            else if (lane == 1) start = new Point(-radius - 10, Rand(0, Arena.Height * 0.8));
            else start = new Point(Arena.Width + radius + 10, Rand(0, Arena.Height * 0.8));
            if ((Hypot(start.X - Position.X, start.Y - Position.Y) - danger) / speed >= 0.9)
            { placed = true; break; }
        }
        // If all six tries fail, no rock comes this time, and the spawn timer has already been
        // reset.
        if (!placed) return;
        // Rocks aim at a random point near her, ±300 units across at Difficulty 0 and ±150 at
        // Difficulty 1, with 70 % of that vertically.
        var aim = 300 - difficulty * 150;
        var target = new Point(Position.X + Rand(-aim, aim), Position.Y + Rand(-aim * 0.7, aim * 0.7));
        var dx = target.X - start.X; var dy = target.Y - start.Y;
        // The floor of 1 keeps the division finite if the target lands on the start point.
        var magnitude = Math.Max(1, Hypot(dx, dy));
        var shape = RockShape(radius, Rng);
        Rocks.Add(new Rock
        {
            Position = start,
            Velocity = new Avalonia.Vector(dx / magnitude * speed, dy / magnitude * speed),
            Radius = radius, Angle = Rand(0, 360), Spin = Rand(-90, 90),
            Shape = shape, Tint = Rng.Next(0, 3), Art = PixelPaths(shape, 4),
        });
    }

    private void WarnShower()
    {
        // Edge 0 is the top, 1 the left, 2 the right and 3 the bottom, which is possible only from
        // wave 3. The centre follows her position but stays at least 100 units from the corners.
        var edge = Rng.Next(0, Wave >= 3 ? 4 : 3);
        double center;
        Point start;
        Avalonia.Vector direction;
        switch (edge)
        {
            case 0:
                center = Math.Min(Math.Max(Position.X, 100), Arena.Width - 100);
                start = new Point(center, 0); direction = new Avalonia.Vector(0, 1);
                break;
            case 1:
                center = Math.Min(Math.Max(Position.Y, 100), Arena.Height - 100);
                start = new Point(0, center); direction = new Avalonia.Vector(1, 0);
                break;
            case 2:
                center = Math.Min(Math.Max(Position.Y, 100), Arena.Height - 100);
                start = new Point(Arena.Width, center); direction = new Avalonia.Vector(-1, 0);
                break;
            default:
                center = Math.Min(Math.Max(Position.X, 100), Arena.Width - 100);
                start = new Point(center, Arena.Height); direction = new Avalonia.Vector(0, -1);
                break;
        }
        // Timer is the 1.2 s warning before UpdateShower releases the rocks.
        CurrentShower = new Shower { Edge = edge, Center = start, Direction = direction, Timer = 1.2 };
        SoundPlayer.Shared.Play(GameSound.Tick);
    }

    private void UpdateShower(double dt)
    {
        // Shower is a struct, so the decremented copy has to be stored back while the warning
        // runs.
        if (CurrentShower is not { } shower) return;
        shower.Timer -= dt;
        if (shower.Timer > 0)
        {
            CurrentShower = shower;
            return;
        }
        CurrentShower = null;
        // The perpendicular to the travel direction spaces five small rocks 40 units apart, from
        // -80 to +80. They start 23 units outside the edge and move at 160. Unlike SpawnRock, they
        // bypass the rock cap and the reaction-time check.
        var spread = new Avalonia.Vector(-shower.Direction.Y, shower.Direction.X);
        for (var index = -2; index <= 2; index++)
        {
            var lateral = index * 40.0;
            var position = new Point(
                shower.Center.X + spread.X * lateral - shower.Direction.X * 23,
                shower.Center.Y + spread.Y * lateral - shower.Direction.Y * 23);
            var shape = RockShape(13, Rng);
            Rocks.Add(new Rock
            {
                Position = position,
                Velocity = new Avalonia.Vector(shower.Direction.X * 160, shower.Direction.Y * 160),
                Radius = 13, Angle = Rand(0, 360), Spin = Rand(-90, 90),
                Shape = shape, Tint = Rng.Next(0, 3), Art = PixelPaths(shape, 4),
            });
        }
        SoundPlayer.Shared.PlayInGame(SoundEffect.Whoosh);
    }

    /// <summary>
    /// Groups every non-'.' cell by its character into squares of the given size, centred on the
    /// origin. Example: ten 10-wide rows at pixel 4 start at (-20, -20), and cell (3, 2) sits at
    /// (-8, -12).
    /// </summary>
    public static List<(char Character, List<Rect> Paths)> PixelPaths(string[] rows, double pixel)
    {
        // The first row's length sets the width; an empty array gives an origin of 0 across.
        var origin = new Point(-(rows.Length == 0 ? 0 : rows[0].Length) * pixel / 2, -rows.Length * pixel / 2);
        var groups = new Dictionary<char, List<Rect>>();
        for (var y = 0; y < rows.Length; y++)
            for (var x = 0; x < rows[y].Length; x++)
            {
                var character = rows[y][x];
                if (character == '.') continue;
                if (!groups.TryGetValue(character, out var squares))
                    groups[character] = squares = new List<Rect>();
                // A tiny overlap so neighbouring squares read as one shape when animated.
                squares.Add(new Rect(origin.X + x * pixel, origin.Y + y * pixel, pixel + 0.3, pixel + 0.3));
            }
        // Sorting by character gives the colour groups a fixed order for drawing.
        return groups.OrderBy(pair => pair.Key).Select(pair => (pair.Key, pair.Value)).ToList();
    }

    /// <summary>
    /// A rock's silhouette: a disc cut at angles, so each one is its own rock rather than the
    /// same circle sized differently.
    /// </summary>
    public static string[] RockShape(double radius, Random rng)
    {
        // One cell per 4 units of diameter plus a two-cell margin: a radius of 34 gives 19 cells,
        // 22 gives 13 and 13 gives 9.
        var size = (int)Math.Ceiling(radius * 2 / 4) + 2;
        var centre = size / 2.0;
        // Six factors between -0.16 and 0.12 stretch or cut the outline in each 60° wedge.
        var sector = Enumerable.Range(0, 6).Select(_ => -0.16 + rng.NextDouble() * 0.28).ToArray();
        // One crater per 10 units of radius, at least one: 3, 2 and 1 for the three sizes.
        // Positions are kept two cells from the border.
        var craters = Enumerable.Range(0, Math.Max(1, (int)(radius / 10)))
            .Select(_ => (X: rng.Next(2, Math.Max(3, size - 2)), Y: rng.Next(2, Math.Max(3, size - 2)))).ToList();
        var rows = new List<string>();
        for (var y = 0; y < size; y++)
        {
            var row = new System.Text.StringBuilder();
            for (var x = 0; x < size; x++)
            {
                var dx = x + 0.5 - centre;
                var dy = y + 0.5 - centre;
                // Maps the angle to a wedge from 0 to 5; the % 6 folds an angle of exactly π back
                // to wedge 0.
                var index = (int)Math.Floor((Math.Atan2(dy, dx) + Math.PI) / (Math.PI * 2) * 6) % 6;
                var limit = radius / 4 * (1 + sector[index]);
                var distance = Hypot(dx, dy);
                // The distance test comes first, so a crater outside the outline stays empty. 'd'
                // marks the rim on the lower-right half, 'l' the upper-left region, and 'm'
                // everything else.
                if (distance > limit) row.Append('.');
                else if (craters.Any(crater => crater.X == x && crater.Y == y)) row.Append('c');
                else if (distance > limit - 1.2 && dx + dy > 0) row.Append('d');
                else if (dx + dy < -limit * 0.6) row.Append('l');
                else row.Append('m');
            }
            rows.Add(row.ToString());
        }
        return rows.ToArray();
    }

    private void SpawnPickup(PickupKind kind)
    {
        // New pickups keep 60 units from the sides, 80 from the top and 50 from the bottom,
        // drifting at up to 20 per axis.
        const double inset = 60, leftInset = 80;
        Pickups.Add(new Pickup
        {
            Position = new Point(Rand(inset, Arena.Width - inset), Rand(leftInset, Arena.Height - 50)),
            Velocity = new Avalonia.Vector(Rand(-20, 20), Rand(-20, 20)),
            Kind = kind, Age = 0,
        });
    }

    private void UpdatePickups(double dt)
    {
        var step = dt;
        for (var index = 0; index < Pickups.Count; index++)
        {
            var pickup = Pickups[index];
            pickup.Age += dt;
            var x = pickup.Position.X + pickup.Velocity.X * step;
            var y = pickup.Position.Y + pickup.Velocity.Y * step;
            var vx = pickup.Velocity.X; var vy = pickup.Velocity.Y;
            // Pickups bounce inside 40 units of the sides and bottom and 70 of the top; the
            // velocity reverses and the position is clamped.
            if (x < 40 || x > Arena.Width - 40) { vx = -vx; x = Math.Min(Arena.Width - 40, Math.Max(40, x)); }
            if (y < 70 || y > Arena.Height - 40) { vy = -vy; y = Math.Min(Arena.Height - 40, Math.Max(70, y)); }
            pickup.Position = new Point(x, y);
            pickup.Velocity = new Avalonia.Vector(vx, vy);
            Pickups[index] = pickup;
        }
        var grabbed = new List<Pickup>();
        // Grabs within 30 units, and pickups expire after 8 s. Effects are applied once RemoveAll
        // has finished, not inside its predicate.
        Pickups.RemoveAll(pickup =>
        {
            if (Hypot(pickup.Position.X - Position.X, pickup.Position.Y - Position.Y) < 30)
            {
                grabbed.Add(pickup);
                return true;
            }
            return pickup.Age > 8;
        });
        foreach (var pickup in grabbed)
        {
            cheerAge = 0;
            switch (pickup.Kind)
            {
                case PickupKind.Shield:
                    Shielded = true;
                    SoundPlayer.Shared.Play(GameSound.Bubble, 4);
                    Popups.Add(new Popup { Position = new Point(pickup.Position.X, pickup.Position.Y - 20), Age = 0, Text = "Shield" });
                    Burst(pickup.Position, 3, 10);
                    break;
                case PickupKind.Star:
                    // Stars within 4 s of the last one extend the chain, up to 3. Example: stars
                    // at 10, 13 and 16.5 s give 50, 75 and 100; one at 19 s gives 100 again; a gap
                    // of more than 4 s resets to 50.
                    Chain = Survived - lastStarAt <= 4 ? Math.Min(3, Chain + 1) : 1;
                    lastStarAt = Survived;
                    var gained = (new[] { 50, 75, 100 })[Chain - 1];
                    StarPoints += gained;
                    SoundPlayer.Shared.Play(GameSound.Correct, Chain - 1);
                    Popups.Add(new Popup { Position = new Point(pickup.Position.X, pickup.Position.Y - 20), Age = 0,
                        Text = Chain > 1 ? $"Chain x{Chain} +{gained}" : $"+{gained}" });
                    Burst(pickup.Position, 2, 10);
                    break;
            }
        }
    }

    /// <summary>
    /// Checks each rock against her hit distance, 17 + 0.82·radius, and a 22-unit graze band just
    /// outside it. A rock of radius 34 hits under 44.88 units and grazes between 44.88 and 66.88.
    /// Only the first real hit in an update is handled.
    /// </summary>
    private void CheckHits()
    {
        for (var index = 0; index < Rocks.Count; index++)
        {
            var rock = Rocks[index];
            var distance = Hypot(rock.Position.X - Position.X, rock.Position.Y - Position.Y);
            // Her danger circle is her cluster and drifter; near-misses are rocks close
            // enough to read as threats rather than background.
            const double shipDanger = 17;
            var rockDanger = shipDanger + rock.Radius * 0.82;
            if (distance < rockDanger + 22 && distance > rockDanger)
            {
                // The tick sounds only when the startled timer had run out, so one long graze
                // ticks once.
                if (NearMiss <= 0 && Invulnerable <= 0 && !Shielded) SoundPlayer.Shared.Play(GameSound.Tick);
                NearMiss = 0.4;
                // The NearMissed flag is written back into the list, so each rock pays +10 at most
                // once. No points come while she is protected.
                if (!rock.NearMissed && Invulnerable <= 0 && !Shielded)
                {
                    rock.NearMissed = true; Rocks[index] = rock;
                    StarPoints += 10;
                    Popups.Add(new Popup { Position = new Point(Position.X, Position.Y - 34), Age = 0, Text = "Close +10" });
                }
            }
            // Inside the grace period, rocks pass straight through her.
            if (distance >= rockDanger || Invulnerable > 0) continue;
            if (Shielded)
            {
                // The bubble pops, gives 1.2 s of grace and pushes her 260 away from the rock. The
                // rock is removed, and the loop stops because its index is no longer valid.
                Shielded = false; Invulnerable = 1.2; Flash = 0.5;
                SoundPlayer.Shared.Play(GameSound.Bubble);
                SoundPlayer.Shared.Play(GameSound.Thud);
                Burst(rock.Position, 0, 16);
                Burst(Position, 3, 12);
                var away = new Avalonia.Vector((Position.X - rock.Position.X) / Math.Max(1, distance),
                                               (Position.Y - rock.Position.Y) / Math.Max(1, distance));
                Velocity = new Avalonia.Vector(Velocity.X + away.X * 260, Velocity.Y + away.Y * 260);
                Popups.Add(new Popup { Position = new Point(Position.X, Position.Y - 40), Age = 0, Text = "Saved" });
                Rocks.RemoveAt(index);
                break;
            }
            Crashed = true; Flash = 1;
            SoundPlayer.Shared.Play(GameSound.Hit);
            Burst(Position, 1, 20);
            Burst(rock.Position, 0, 14);
            var direction = new Avalonia.Vector((Position.X - rock.Position.X) / Math.Max(1, distance),
                                                (Position.Y - rock.Position.Y) / Math.Max(1, distance));
            // Replaces her velocity with 220 away from the rock; Update then lets that decay
            // during the death drift.
            Velocity = new Avalonia.Vector(direction.X * 220, direction.Y * 220);
            break;
        }
    }

    /// <summary>
    /// Sends count particles out from one point in random directions at 50 to 200, each living 0.4
    /// to 0.8 s. The colour index is stored on each particle unchanged.
    /// </summary>
    private void Burst(Point point, int color, int count)
    {
        for (var index = 0; index < count; index++)
        {
            var angle = Rand(0, Math.PI * 2);
            var speed = Rand(50, 200);
            Particles.Add(new Particle
            {
                Position = point,
                Velocity = new Avalonia.Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                Age = 0, Life = Rand(0.4, 0.8), Color = color, Size = Rand(3, 6),
            });
        }
    }

    private void UpdateParticles(double dt)
    {
        var step = dt;
        for (var index = 0; index < Particles.Count; index++)
        {
            var particle = Particles[index];
            particle.Age += dt;
            particle.Position = new Point(particle.Position.X + particle.Velocity.X * step, particle.Position.Y + particle.Velocity.Y * step);
            // Particles keep 97 % of their speed each update and are removed once their Age
            // reaches their Life.
            particle.Velocity = new Avalonia.Vector(particle.Velocity.X * 0.97, particle.Velocity.Y * 0.97);
            Particles[index] = particle;
        }
        Particles.RemoveAll(particle => particle.Age >= particle.Life);
        for (var index = 0; index < Popups.Count; index++)
        {
            var popup = Popups[index];
            popup.Age += dt;
            Popups[index] = popup;
        }
        // Big banners last 1.4 s and small popups 0.9 s.
        Popups.RemoveAll(popup => popup.Age > (popup.Big ? 1.4 : 0.9));
    }

    /// <summary>
    /// A value type: code that changes a rock must store the copy back into Rocks.
    /// </summary>
    public struct Rock
    {
        public Point Position;
        public Avalonia.Vector Velocity;
        public double Radius, Angle, Spin;
        public string[] Shape;
        public int Tint;
        /// <summary>The rock's pixel art as shared paths, one per colour, drawn in group.</summary>
        public List<(char Character, List<Rect> Paths)> Art;
        /// <summary>
        /// Set once this rock has paid its close-call bonus.
        /// </summary>
        public bool NearMissed;
    }

    public enum PickupKind { Shield, Star }

    public struct Pickup
    {
        public Point Position;
        public Avalonia.Vector Velocity;
        public PickupKind Kind;
        public double Age;
    }

    public struct Particle
    {
        public Point Position;
        public Avalonia.Vector Velocity;
        public double Age, Life, Size;
        public int Color;
    }

    public struct Popup { public Point Position; public double Age; public string Text; public bool Big; }

    /// <summary>A meteor shower warned along one edge before its rocks sweep in.</summary>
    public struct Shower { public int Edge; public Point Center; public Avalonia.Vector Direction; public double Timer; }

    /// <summary>
    /// Depth is 0.2, 0.45 or 0.9 and scales how far the star moves.
    /// </summary>
    public struct Star { public Point Position; public double Depth; }

    public bool Thrusting => Thrust.X != 0 || Thrust.Y != 0;

    /// <summary>
    /// Checks in priority order: crash, not playing, a pickup within the last 0.5 s, a near miss,
    /// then steering. The legs swing back and forth, switching every third of a second.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose { Legs = LegStyle.Dangle, LegSwing = (int)(ClockTime * 3) % 2 == 0 ? 1 : 0 };
        if (Crashed)
        {
            pose.Eyes = EyeStyle.Dizzy; pose.Mouth = MouthStyle.Wavy;
            pose.Bump = WallSide.Top; pose.Arms = ArmStyle.Up;
            return pose;
        }
        if (Phase != GamePhase.Playing)
        {
            pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Smile; pose.RaiseRight = true;
            return pose;
        }
        // Looks sideways when moving faster than 60 across, and up only when rising faster than
        // 80.
        pose.LookX = Velocity.X > 60 ? 1 : Velocity.X < -60 ? -1 : 0;
        pose.LookY = Velocity.Y < -80 ? -1 : 0;
        if (cheerAge < 0.5)
        {
            pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Big; pose.Arms = ArmStyle.High;
            return pose;
        }
        if (NearMiss > 0)
        {
            pose.Eyes = EyeStyle.Surprised; pose.Mouth = MouthStyle.Small; pose.Arms = ArmStyle.Up;
            return pose;
        }
        if (Thrusting)
        {
            // Lifts the left arm when thrusting right and the right arm when thrusting left, above
            // a 0.3 threshold.
            pose.RaiseLeft = Thrust.X > 0.3; pose.RaiseRight = Thrust.X < -0.3;
            pose.Mouth = MouthStyle.Smile;
        }
        else pose.Mouth = MouthStyle.Small;
        if (Shielded) pose.Blush = true;
        return pose;
    }

    public override string OverTitle => "Kaboom";
    /// <summary>
    /// Uses "second" only when the whole number of seconds is exactly 1.
    /// </summary>
    public override string OverDetail => (int)Survived != 1
        ? $"{PetName.Current} floated for {(int)Survived} seconds"
        : PetName.Current + " floated for 1 second";
    public override Avalonia.Controls.Control Board() => new AsteroidsBoard(this);
    public override string? Status => Shielded ? "Shield up" : null;
    /// <summary>
    /// Rises linearly to 1 at 110 s; at 55 s it is 0.5.
    /// </summary>
    public double Difficulty => Math.Min(1, Survived / 110);

    private double Rand(double low, double high) => low + Rng.NextDouble() * (high - low);
    /// <summary>
    /// Every random draw in the session goes through Rng, so assigning a seeded Random makes those
    /// draws repeatable.
    /// </summary>
    public Random Rng { get; set; } = Random.Shared;

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
