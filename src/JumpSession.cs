/*
 * Runs the runner game. The buddy stays at RunnerX while the ground scrolls left faster as the
 * distance grows; Score is the distance in metres, ten pixels to the metre. Space, Up or a press
 * jumps from the ground, and holding it while rising lowers gravity for a bigger jump; Down ducks
 * under floating errors. Obstacles spawn by distance, and touching one crashes the run, which
 * plays out for 0.8 s before Finish. A dino can press F to stomp the next obstacle flat, then waits
 * 30 s for the stomp to recharge. JumpScene reads the public state to draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class JumpSession : GameSession
{
    public enum Kind { Cactus, TallCactus, Bug, Error }

    public sealed class Obstacle
    {
        public Kind Kind;
        public double X;
        /// <summary>Seconds since spawn, driving the bug's bob and the error's hover.</summary>
        public double Phase;
        /// <summary>False for an error floating Lift pixels above the ground.</summary>
        public bool Grounded = true;
        public double Lift;
    }

    public sealed class Cloud
    {
        public double X;
        public double Y;
        public double Scale;
    }

    public readonly record struct Shard(double X, double Y, int Tone);
    public readonly record struct Popup(string Text, double Age);

    public const double StompRecharge = 30;
    public readonly double Ground = 380;
    public readonly double RunnerX = 120;
    public readonly double SpriteCell = 3;

    public Random Rng { get; set; } = new();
    public List<Obstacle> Obstacles { get; private set; } = new();
    public List<Cloud> Clouds { get; private set; } = new();
    public List<double> Pebbles { get; private set; } = new();
    public List<Shard> Shards { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();
    /// <summary>Height of the runner's feet above the ground.</summary>
    public double RunnerY { get; private set; }
    public double Vy { get; private set; }
    public bool Ducking { get; private set; }
    public bool Crashed { get; private set; }
    public double DeathTime { get; private set; }
    public double Distance { get; private set; }
    public double StompAge { get; private set; } = 10;
    public double StompX { get; private set; }
    /// <summary>Seconds until the stomp is ready again; zero when it is.</summary>
    public double StompWait { get; private set; }
    double nextObstacle;
    int milestone;
    List<(double X, double Y, double Vx, double Vy, int Tone)> flying = new();

    public JumpSession(MiniGame game) : base(game) { }

    public override bool BoardShowsScore => true;
    public override string OverTitle => "Ouch";
    public override string OverDetail => $"Ran {Formatted(Score)} m";
    public override Control Board() => new JumpScene(this);

    public bool HasStomp => Look.Skin == Skin.Dino;
    public int StompLeft => (int)Math.Ceiling(StompWait);
    public override string? PowerHint => HasStomp
        ? "Dino power: press F to stomp the next obstacle flat. It recharges in 30 seconds." : null;

    /// <summary>Pixels per second of scroll: 300 at the start, 560 from 2,000 m on.</summary>
    public double Speed => 300 + 260 * Math.Min(1, Distance / 20000);

    /// <summary>Day, dusk and night come round every 1,000 m.</summary>
    public double Night => (1 - Math.Cos(Score / 1000.0 * Math.PI * 2)) / 2;

    public bool OnGround => RunnerY <= 0;

    public Rect ObstacleRect(Obstacle obstacle) => obstacle.Kind switch
    {
        Kind.Cactus => new Rect(obstacle.X, Ground - 30, 24, 30),
        Kind.TallCactus => new Rect(obstacle.X, Ground - 48, 28, 48),
        Kind.Bug => new Rect(obstacle.X, Ground - 16, 32, 16),
        _ => new Rect(obstacle.X, Ground - 40 - obstacle.Lift, 64, 40),
    };

    /// <summary>The runner's box, a little inside the sprite; ducking halves its height.</summary>
    public Rect RunnerRect
    {
        get
        {
            var size = BuddySprite.SizeFor(SpriteCell);
            double height = (Ducking ? size.Height / 2 : size.Height) - 8;
            return new Rect(RunnerX - size.Width / 2 + 10, Ground - RunnerY - height, size.Width - 20, height);
        }
    }

    public override void Prepare()
    {
        if (Clouds.Count > 0) return;
        Clouds = Enumerable.Range(0, 5).Select(i => new Cloud
        {
            X = i * 140 + Rng.NextDouble() * 60,
            Y = 30 + Rng.NextDouble() * 140,
            Scale = 2.5 + Rng.NextDouble() * 2,
        }).ToList();
        Pebbles = Enumerable.Range(0, 12).Select(i => i * 60 + Rng.NextDouble() * 40).ToList();
    }

    public override void SetUp()
    {
        Prepare();
        Obstacles = new List<Obstacle>();
        Shards = new List<Shard>();
        Popups = new List<Popup>();
        flying = new();
        RunnerY = 0;
        Vy = 0;
        Ducking = false;
        Crashed = false;
        DeathTime = 0;
        Distance = 0;
        StompAge = 10;
        StompWait = 0;
        nextObstacle = 500;
        milestone = 0;
    }

    public override void KeyDown(GameKey key)
    {
        if (key.Kind is GameKeyKind.Space or GameKeyKind.Up) Jump();
        else if (key == GameKey.Letter('f')) Stomp();
    }

    public override void Press(Point point) => Jump();

    void Jump()
    {
        if (Crashed || !OnGround) return;
        Vy = 640;
        Ducking = false;
        SoundPlayer.Shared.Play(GameSound.Jump);
    }

    /// <summary>Flattens the nearest obstacle ahead of the runner, then starts the recharge.</summary>
    void Stomp()
    {
        if (!HasStomp || StompWait > 0 || Crashed) return;
        var target = Obstacles.Where(o => ObstacleRect(o).Right > RunnerX - 20).OrderBy(o => o.X).FirstOrDefault();
        if (target is null) return;
        var rect = ObstacleRect(target);
        Obstacles.Remove(target);
        StompX = rect.Center.X;
        StompAge = 0;
        StompWait = StompRecharge;
        for (int i = 0; i < 14; i++)
            flying.Add((rect.Center.X, rect.Center.Y, Rng.Next(-200, 201), -Rng.Next(150, 420), Rng.Next(3)));
        Popups.Add(new Popup("Stomp", 0));
        SoundPlayer.Shared.Play(GameSound.Thud);
    }

    public override void Update(double dt)
    {
        StompAge += dt;
        StompWait = Math.Max(0, StompWait - dt);
        for (int i = 0; i < Popups.Count; i++) Popups[i] = Popups[i] with { Age = Popups[i].Age + dt };
        Popups.RemoveAll(p => p.Age > 1.4);
        for (int i = 0; i < flying.Count; i++)
        {
            var f = flying[i];
            flying[i] = (f.X + f.Vx * dt, f.Y + f.Vy * dt, f.Vx, f.Vy + 900 * dt, f.Tone);
        }
        flying.RemoveAll(f => f.Y > Ground + 40);
        Shards = flying.Select(f => new Shard(f.X, f.Y, f.Tone)).ToList();
        if (Crashed)
        {
            DeathTime += dt;
            if (DeathTime > 0.8)
            {
                SoundPlayer.Shared.Play(GameSound.Lose);
                Finish();
            }
            return;
        }

        double step = Speed * dt;
        Distance += step;
        Score = (int)(Distance / 10);
        if (Score / 250 > milestone)
        {
            milestone = Score / 250;
            Popups.Add(new Popup($"{Formatted(milestone * 250)} m", 0));
            SoundPlayer.Shared.Play(GameSound.Point);
        }
        foreach (var cloud in Clouds)
        {
            cloud.X -= step * 0.1;
            if (cloud.X < -60) cloud.X = Arena.Width + Rng.NextDouble() * 80;
        }
        for (int i = 0; i < Pebbles.Count; i++)
            Pebbles[i] = Pebbles[i] - step < -8 ? Pebbles[i] - step + Arena.Width + 16 : Pebbles[i] - step;

        // Holding jump while rising halves gravity, so a held jump goes higher.
        bool holding = Held.Contains(GameKey.Space) || Held.Contains(GameKey.Up);
        if (!OnGround || Vy > 0)
        {
            Vy -= (holding && Vy > 0 ? 1100 : 2200) * dt;
            RunnerY = Math.Max(0, RunnerY + Vy * dt);
            if (RunnerY <= 0) Vy = 0;
        }
        Ducking = OnGround && Held.Contains(GameKey.Down);

        foreach (var obstacle in Obstacles)
        {
            obstacle.X -= step * (obstacle.Kind == Kind.Bug ? 1.2 : 1);
            obstacle.Phase += dt;
        }
        Obstacles.RemoveAll(o => ObstacleRect(o).Right < -20);
        nextObstacle -= step;
        if (nextObstacle <= 0) Spawn();

        var runner = RunnerRect;
        if (Obstacles.Any(o => ObstacleRect(o).Intersects(runner)))
        {
            Crashed = true;
            SoundPlayer.Shared.Play(GameSound.Hit);
        }
    }

    /// <summary>
    /// Cacti come first; bugs join at 100 m and errors at 300 m, half of them floating at a
    /// height only ducking clears. Gaps shrink with speed but always leave room to land.
    /// </summary>
    void Spawn()
    {
        var kinds = new List<Kind> { Kind.Cactus, Kind.TallCactus };
        if (Score >= 100) kinds.Add(Kind.Bug);
        if (Score >= 300) kinds.Add(Kind.Error);
        var kind = kinds[Rng.Next(kinds.Count)];
        bool floating = kind == Kind.Error && Rng.Next(2) == 0;
        Obstacles.Add(new Obstacle
        {
            Kind = kind,
            X = Arena.Width + 20,
            Grounded = !floating,
            Lift = floating ? BuddySprite.SizeFor(SpriteCell).Height / 2 + 4 : 0,
        });
        nextObstacle = Speed * (0.9 + Rng.NextDouble() * 0.9);
    }

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Crashed)
        {
            pose.Eyes = EyeStyle.Dizzy;
            pose.Mouth = MouthStyle.Wavy;
            return pose;
        }
        pose.LookX = 1;
        if (!OnGround)
        {
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            pose.Mouth = MouthStyle.Big;
            return pose;
        }
        pose.Mouth = MouthStyle.Small;
        pose.Legs = LegStyle.Dangle;
        pose.LegSwing = (int)(Elapsed * 12) % 2 == 0 ? 1 : -1;
        return pose;
    }
}

/// <summary>Pixel rows for the runner's clouds, cacti and bug.</summary>
internal static class JumpArt
{
    public static string[] Cloud => FlappyPalette.Cloud;

    public static readonly string[] Cactus = [
        "...gG...",
        "...gG...",
        "g..gG...",
        "gG.gG.g.",
        "gGgGG.gG",
        ".gGGGgG.",
        "...gGG..",
        "...gG...",
    ];

    public static readonly string[] Bug = [
        ".k....k.",
        "..k..k..",
        ".rrrrrr.",
        "rrkrrkrr",
        "rrrrrrrr",
        "k.k..k.k",
    ];

    public static Color? ColorFor(char key) => key switch
    {
        'G' => ColorExtensions.Rgb(0.26, 0.55, 0.28),
        'r' => ColorExtensions.Rgb(0.78, 0.26, 0.22),
        _ => FlappyPalette.ColorFor(key),
    };
}
