/*
 * Runs the brick breaker. The pet is the ball: it waits stuck to the paddle until a click or Space
 * launches it, bounces off the walls, the ceiling and the paddle (the hit offset sets the angle),
 * and breaks bricks, tough ones in two hits. A ball lost past the paddle costs a life only when no
 * other ball is left; at zero lives the run ends a second later. Broken bricks sometimes drop a
 * Wide or Multi power for the paddle to catch. Clearing the wall starts the next level with a
 * faster ball and more tough bricks. A dragon charges fire by breaking 20 bricks, then F burns a
 * column straight up. BreakoutArenaControl reads the public state to draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public enum PowerKind { Wide, Multi }

/// <summary>
/// Keeps one wall of bricks, any number of balls, falling powers and effects in lists that are
/// replaced, not cleared, on each new wall or lost life. Update advances the state one step of dt
/// seconds, and keys and presses only launch the ball or breathe fire.
/// </summary>
public sealed class BreakoutSession : GameSession
{
    /// <summary>
    /// Hits counts the hits left: MoveBall takes one per contact and calls Break at zero, so a
    /// tough brick starts at 2 and only flashes on its first hit.
    /// </summary>
    public sealed class Brick
    {
        public Rect Rect;
        public int Row;
        public bool Tough;
        public int Hits = 1;
    }

    /// <summary>
    /// Trail keeps the ball's last four positions before each move, and Spin grows by twice the
    /// horizontal speed per second, so it turns the other way when the ball heads left.
    /// </summary>
    public sealed class Ball
    {
        public Point Position;
        public Vector Velocity;
        public double Spin;
        public List<Point> Trail = new();
    }

    /// <summary>
    /// Falls 120 per second from the brick that dropped it, and is removed when caught or once 20
    /// below the arena.
    /// </summary>
    public sealed class Power
    {
        public PowerKind Kind;
        public Point Position;
        public double Age;
    }

    /// <summary>
    /// Broken bricks throw six of these upward; MoveShards is not separate, as Update pulls them
    /// down at 600 per second squared and drops them at 0.8 seconds old.
    /// </summary>
    public sealed class Shard
    {
        public Point Position;
        public Vector Velocity;
        public double Size;
        public int Row;
        public double Age;
    }

    /// <summary>
    /// Rises 30 per second and goes after one second; Big is set only for the name of a caught
    /// power.
    /// </summary>
    public sealed class Popup
    {
        public string Text = "";
        public Point Position;
        public double Age;
        public bool Big;
    }

    /// <summary>
    /// Update grows Age by dt and clears the banner once Age passes 1.4.
    /// </summary>
    public readonly record struct Banner(string Text, double Age);

    public const double BallRadius = 8;
    public const int Columns = 10;
    /// <summary>
    /// The ball bounces off this line instead of the arena top, and the first brick row sits 30
    /// below it.
    /// </summary>
    public readonly double Ceiling = 56;
    public readonly double PaddleY = 400;
    public readonly double PaddleHeight = 14;
    /// <summary>
    /// Bricks broken since the last burn, needed before F works; the charge stops counting at this
    /// value.
    /// </summary>
    public readonly int FireFull = 20;

    public Random Rng { get; set; } = new();
    public List<Brick> Bricks { get; private set; } = new();
    public List<Ball> Balls { get; private set; } = new();
    public List<Power> Powers { get; private set; } = new();
    public List<Shard> Shards { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();
    public Banner? CurrentBanner { get; private set; }
    public double PaddleX { get; private set; } = 320;
    public double WideTime { get; private set; }
    /// <summary>
    /// Seconds since the ball last hit the paddle, reset to 0 there; HurtAge and FireAge count the
    /// same way from a lost life and a burn.
    /// </summary>
    public double PaddleAge { get; private set; } = 1;
    public int Lives { get; private set; } = 3;
    public int Level { get; private set; } = 1;
    public bool Stuck { get; private set; } = true;
    public double Clock { get; private set; }
    public double Flash { get; private set; }
    public double HurtAge { get; private set; } = 1;
    public int FireCharge { get; private set; }
    public double FireAge { get; private set; } = 1;
    public double FireX { get; private set; }
    /// <summary>
    /// Clock time of the last life lost; Update ends the run once Clock is more than one second
    /// past it.
    /// </summary>
    double lostAt;

    public BreakoutSession(MiniGame game) : base(game) { }

    public override bool HidesCursor => true;
    public override string OverTitle => Bricks.Count == 0 ? "Wall cleared" : "Out of lives";
    public override string OverDetail => $"Reached level {Level}";
    public override Control Board() => new BreakoutArenaControl(this);

    public double PaddleWidth => WideTime > 0 ? 150 : 96;
    public bool GameLost => Lives <= 0;
    public bool HuntingLast => Bricks.Count == 1;
    /// <summary>
    /// 330 at level 1 and 30 more per level until level 7, so level 7 and above all give 510. Only
    /// launches, paddle bounces and Multi set this speed; wall and brick bounces keep the ball's
    /// current one.
    /// </summary>
    public double BallSpeed => 330 + 30 * Math.Min(6, Level - 1);
    public bool HasFire => Look.Skin == Skin.Dragon;
    public bool FireReady => HasFire && FireCharge >= FireFull;
    public override string? PowerHint => HasFire
        ? "Dragon power: break 20 bricks to charge, then press F to breathe fire up through a column." : null;

    /// <summary>
    /// PaddleX is kept, so the new ball sits wherever the paddle was left.
    /// </summary>
    public override void SetUp()
    {
        Lives = 3;
        Level = 1;
        Clock = 0;
        Flash = 0;
        HurtAge = 1;
        FireCharge = 0;
        FireAge = 1;
        WideTime = 0;
        lostAt = 0;
        Shards = new();
        Popups = new();
        BuildWall();
    }

    /// <summary>
    /// Six rows of ten; from level 2 on the top rows turn tough, one more row each level.
    /// </summary>
    void BuildWall()
    {
        Bricks = new();
        // The ten columns with 4-pixel gaps span 596, so left centres the wall: with an arena 640
        // wide, left is 22.
        double width = 56, height = 20, left = (Arena.Width - Columns * (width + 4) + 4) / 2;
        for (int row = 0; row < 6; row++)
            for (int column = 0; column < Columns; column++)
            {
                // Level 1 has no tough rows, level 3 has rows 0 and 1, and from level 7 on all six
                // rows are tough.
                bool tough = row < Level - 1;
                Bricks.Add(new Brick
                {
                    Rect = new Rect(left + column * (width + 4), Ceiling + 30 + row * (height + 4), width, height),
                    Row = row,
                    Tough = tough,
                    Hits = tough ? 2 : 1,
                });
            }
        Powers = new();
        // A new wall always restarts with one ball stuck to the paddle, dropping any extra balls
        // and falling powers.
        Balls = new() { new Ball() };
        Stuck = true;
        PlaceStuckBall();
        CurrentBanner = new Banner("Level " + Level, 0);
    }

    /// <summary>
    /// Centres the ball over the paddle with a 2-pixel gap above its top.
    /// </summary>
    void PlaceStuckBall() => Balls[0].Position = new Point(PaddleX, PaddleY - BallRadius - 2);

    public override void KeyDown(GameKey key)
    {
        if (key == GameKey.Space) Launch();
        else if (key == GameKey.Letter('f')) BreatheFire();
    }

    public override void Press(Point point) => Launch();

    void Launch()
    {
        if (!Stuck || GameLost) return;
        Stuck = false;
        // Straight up plus a random turn of up to 0.3 radians either way.
        double angle = -Math.PI / 2 + (Rng.NextDouble() - 0.5) * 0.6;
        Balls[0].Velocity = new Vector(Math.Cos(angle), Math.Sin(angle)) * BallSpeed;
        SoundPlayer.Shared.Play(GameSound.Boing);
    }

    /// <summary>Burns every brick whose span covers the paddle's centre.</summary>
    void BreatheFire()
    {
        if (!FireReady || GameLost) return;
        FireCharge = 0;
        FireAge = 0;
        FireX = PaddleX;
        // Breaks every brick reaching within 12 of FireX, so a 24-pixel band through the whole
        // wall, and each burned brick adds score through Break.
        foreach (var brick in Bricks.Where(b => b.Rect.Left <= FireX + 12 && b.Rect.Right >= FireX - 12).ToList())
            Break(brick);
        Flash = 0.6;
        SoundPlayer.Shared.Play(GameSound.Whack);
    }

    /// <summary>
    /// Timers and effects run first, so they keep animating while the run is lost or the ball is
    /// stuck.
    /// </summary>
    public override void Update(double dt)
    {
        Clock += dt;
        PaddleAge += dt;
        HurtAge += dt;
        FireAge += dt;
        // Flash fades at 2 per second: the 1 set by a lost life is gone in half a second.
        Flash = Math.Max(0, Flash - dt * 2);
        WideTime = Math.Max(0, WideTime - dt);
        if (CurrentBanner is { } banner)
            CurrentBanner = banner.Age > 1.4 ? null : banner with { Age = banner.Age + dt };
        foreach (var shard in Shards)
        {
            shard.Age += dt;
            shard.Velocity += new Vector(0, 600 * dt);
            shard.Position += shard.Velocity * dt;
        }
        Shards.RemoveAll(s => s.Age >= 0.8);
        foreach (var popup in Popups)
        {
            popup.Age += dt;
            popup.Position += new Vector(0, -30 * dt);
        }
        Popups.RemoveAll(p => p.Age > 1);
        // Once lost, the paddle and ball stop moving, and the run finishes after one more second.
        if (GameLost)
        {
            if (Clock - lostAt > 1)
            {
                SoundPlayer.Shared.Play(GameSound.Lose);
                Finish();
            }
            return;
        }

        MovePaddle(dt);
        if (Stuck)
        {
            PlaceStuckBall();
            return;
        }
        foreach (var ball in Balls.ToList()) MoveBall(ball, dt);
        // A ball counts as lost only once its top edge passes the arena bottom.
        Balls.RemoveAll(b => b.Position.Y - BallRadius > Arena.Height);
        // A life goes only when the last ball is gone, so extra balls from Multi are free to lose.
        if (Balls.Count == 0) LoseLife();
        MovePowers(dt);
        if (Bricks.Count == 0)
        {
            Level++;
            // Level is raised first, so clearing level 1 scores 100.
            Score += 50 * Level;
            SoundPlayer.Shared.Play(GameSound.Win);
            BuildWall();
        }
    }

    void MovePaddle(double dt)
    {
        double half = PaddleWidth / 2;
        // Held arrow keys move the paddle 520 per second and win over the pointer; with neither,
        // the paddle jumps to the pointer's x.
        if (Held.Contains(GameKey.Left)) PaddleX -= 520 * dt;
        else if (Held.Contains(GameKey.Right)) PaddleX += 520 * dt;
        else if (Pointer is { } pointer) PaddleX = pointer.X;
        // Clamping by half the width keeps the whole paddle, wide or not, inside the arena.
        PaddleX = Math.Clamp(PaddleX, half, Arena.Width - half);
    }

    /// <summary>
    /// Moves first, then corrects the new position against the side walls, the ceiling, the paddle
    /// and at most one brick, in that order.
    /// </summary>
    void MoveBall(Ball ball, double dt)
    {
        ball.Trail.Add(ball.Position);
        if (ball.Trail.Count > 4) ball.Trail.RemoveAt(0);
        ball.Spin += ball.Velocity.X * dt * 2;
        var p = ball.Position + ball.Velocity * dt;
        var v = ball.Velocity;
        if (p.X < BallRadius || p.X > Arena.Width - BallRadius)
        {
            v = new Vector(-v.X, v.Y);
            p = new Point(Math.Clamp(p.X, BallRadius, Arena.Width - BallRadius), p.Y);
        }
        if (p.Y < Ceiling + BallRadius)
        {
            // Taking the absolute value sends the ball down even if it was already moving down, so
            // it cannot stick to the ceiling.
            v = new Vector(v.X, Math.Abs(v.Y));
            p = new Point(p.X, Ceiling + BallRadius);
        }
        // The paddle sends the ball back up at an angle set by where it landed: the centre
        // straight up, the ends up to 60 degrees off.
        var paddle = new Rect(PaddleX - PaddleWidth / 2, PaddleY, PaddleWidth, PaddleHeight);
        // Only a falling ball bounces, so one rising through the paddle from below is left alone;
        // the ball may overhang either end by its radius.
        if (v.Y > 0 && p.Y + BallRadius >= paddle.Top && p.Y < paddle.Bottom
            && p.X >= paddle.Left - BallRadius && p.X <= paddle.Right + BallRadius)
        {
            double offset = Math.Clamp((p.X - PaddleX) / (PaddleWidth / 2), -1, 1);
            // An offset of 0.5 turns the shot 30 degrees right of straight up; the ends give 60.
            double angle = -Math.PI / 2 + offset * Math.PI / 3;
            v = new Vector(Math.Cos(angle), Math.Sin(angle)) * BallSpeed;
            p = new Point(p.X, paddle.Top - BallRadius);
            PaddleAge = 0;
            SoundPlayer.Shared.Play(GameSound.Boing);
        }
        var box = new Rect(p.X - BallRadius, p.Y - BallRadius, BallRadius * 2, BallRadius * 2);
        // Only the first brick found is hit in a step, even when the ball touches two.
        if (Bricks.FirstOrDefault(b => b.Rect.Intersects(box)) is { } hit)
        {
            // Bounce off the side the ball overlaps least.
            var overlap = hit.Rect.Intersect(box);
            // An overlap 3 wide and 12 tall means a side hit and flips x; a wider than tall
            // overlap flips y.
            v = overlap.Width < overlap.Height ? new Vector(-v.X, v.Y) : new Vector(v.X, -v.Y);
            hit.Hits--;
            if (hit.Hits <= 0) Break(hit);
            else
            {
                Flash = 0.2;
                SoundPlayer.Shared.Play(GameSound.Thud);
            }
        }
        ball.Position = p;
        ball.Velocity = v;
    }

    void Break(Brick brick)
    {
        Bricks.Remove(brick);
        // Score scales with level: a tough brick at level 3 gives 60.
        int points = (brick.Tough ? 20 : 10) * Level;
        Score += points;
        // Only the dragon skin charges fire, and the count stops at FireFull.
        if (HasFire && FireCharge < FireFull) FireCharge++;
        var center = brick.Rect.Center;
        for (int i = 0; i < 6; i++)
            Shards.Add(new Shard
            {
                Position = center,
                Velocity = new Vector(Rng.Next(-120, 121), Rng.Next(-200, 0)),
                Size = 4,
                Row = brick.Row,
            });
        Popups.Add(new Popup { Text = "+" + points, Position = center });
        // One broken brick in ten drops a power, with Wide and Multi equally likely.
        if (Rng.NextDouble() < 0.1)
            Powers.Add(new Power { Kind = Rng.Next(2) == 0 ? PowerKind.Wide : PowerKind.Multi, Position = center });
        SoundPlayer.Shared.Play(GameSound.Pop);
    }

    void MovePowers(double dt)
    {
        var paddle = new Rect(PaddleX - PaddleWidth / 2, PaddleY, PaddleWidth, PaddleHeight);
        foreach (var power in Powers.ToList())
        {
            power.Age += dt;
            power.Position += new Vector(0, 120 * dt);
            // A power is caught when its centre enters the paddle grown by 6 on every side.
            if (paddle.Inflate(6).Contains(power.Position))
            {
                Powers.Remove(power);
                Catch(power.Kind);
            }
        }
        Powers.RemoveAll(p => p.Position.Y > Arena.Height + 20);
    }

    /// <summary>Wide widens the paddle for 15 s; Multi splits every ball into three.</summary>
    void Catch(PowerKind kind)
    {
        SoundPlayer.Shared.Play(GameSound.Powerup);
        Popups.Add(new Popup { Text = kind == PowerKind.Wide ? "Wide" : "Multi", Position = new Point(PaddleX, PaddleY - 30), Big = true });
        if (kind == PowerKind.Wide)
        {
            WideTime = 15;
            return;
        }
        // The original balls stay and each gains two copies turned 0.4 radians either way, so one
        // ball becomes three and three become nine. Looping over a copy keeps the new balls from
        // being split too.
        foreach (var ball in Balls.ToList())
            foreach (var turn in new[] { -0.4, 0.4 })
            {
                double angle = Math.Atan2(ball.Velocity.Y, ball.Velocity.X) + turn;
                Balls.Add(new Ball { Position = ball.Position, Velocity = new Vector(Math.Cos(angle), Math.Sin(angle)) * BallSpeed });
            }
    }

    /// <summary>
    /// Losing a life also cancels Wide and drops falling powers.
    /// </summary>
    void LoseLife()
    {
        Lives--;
        HurtAge = 0;
        Flash = 1;
        WideTime = 0;
        Powers.Clear();
        SoundPlayer.Shared.Play(GameSound.Hit);
        if (GameLost)
        {
            lostAt = Clock;
            // On the last life this ball has no velocity and is not stuck; Update returns early
            // while the run is lost, so it stays still 40 above the paddle.
            Balls = new() { new Ball { Position = new Point(PaddleX, PaddleY - 40) } };
            return;
        }
        Balls = new() { new Ball() };
        Stuck = true;
        PlaceStuckBall();
    }
}

/// <summary>Colours and pixel rows for the brick breaker.</summary>
internal static class BreakoutArt
{
    public static readonly Color SystemRed = ColorExtensions.Rgb(1, 0.23, 0.19);

    static readonly Color[] Rows = [
        ColorExtensions.Hex(0xE5534B), ColorExtensions.Hex(0xF0883E), ColorExtensions.Hex(0xE9B23A),
        ColorExtensions.Hex(0x57AB5A), ColorExtensions.Hex(0x4F9BE0), ColorExtensions.Hex(0x986EE2),
    ];

    /// <summary>
    /// Wraps any row number, negatives included: row 7 gives the second colour and row -1 the last.
    /// </summary>
    public static Color Row(int row) => Rows[((row % Rows.Length) + Rows.Length) % Rows.Length];

    /// <summary>
    /// Seven rows of seven characters; Dizzy below has the same outline with its middle rows
    /// changed.
    /// </summary>
    public static readonly string[] Ball = [
        "..BBB..",
        ".BBBBB.",
        "BEBBBEB",
        "BBBBBBB",
        "BcBBBcB",
        ".BBBBB.",
        "..BBB..",
    ];

    public static readonly string[] Dizzy = [
        "..BBB..",
        ".BBBBB.",
        "BEBBBEB",
        "BBEBEBB",
        "BEBBBEB",
        ".BBBBB.",
        "..BBB..",
    ];

    /// <summary>
    /// The Wide and Multi icons are both nine characters by five rows, and Stopwatch is six by six.
    /// </summary>
    public static readonly string[] Wide = [
        "KKKKKKKKK",
        "KYYYYYYYK",
        "KWYYYYYWK",
        "KYYYYYYYK",
        "KKKKKKKKK",
    ];

    public static readonly string[] Multi = [
        ".KKK.KKK.",
        "KPPPKPPPK",
        "KPWPKPWPK",
        "KPPPKPPPK",
        ".KKK.KKK.",
    ];

    public static readonly string[] Stopwatch = [
        "..KK..",
        ".KKKK.",
        "KWWKWK",
        "KWWKWK",
        "KWWWWK",
        ".KKKK.",
    ];
}
