/*
 * Runs a one-button flying game. Input calls Flap, which sets a fixed upward speed. Each frame
 * Update moves the clouds and particles, applies gravity, scrolls and scores pipes, spawns new
 * pipes by distance, and ends with a collision test that switches the session into its crash
 * phase. Difficulty values are worked out from Score on every read rather than stored. The scene
 * reads the public properties to draw. SetUp resets the bird, pipes and timers before a round, and
 * after a crash Update plays out the fall for 0.75 seconds before calling Finish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// Flap through gaps in the pipes. One tap gives the bird a clean upward
/// kick; gravity does the rest.
public sealed class FlappySession : GameSession
{
    /// <summary>
    /// Y of the ground surface: the bird's box touching it counts as a crash, and the falling bird
    /// is held 14 above it.
    /// </summary>
    public readonly double Ground = 396;
    public readonly double BirdX = 160;
    /// <summary>
    /// Pixel size handed to the buddy drawer when the scene renders the bird.
    /// </summary>
    public readonly double SpriteCell = 3;
    public readonly double PipeWidth = 62;

    public double BirdY { get; private set; } = 200;
    public double Vy { get; private set; }
    public bool Started { get; private set; }
    public bool Crashed { get; private set; }
    public double Scroll { get; private set; }
    /// <summary>
    /// Set to 1 on a crash and reduced by 2.5 per second, so it reaches 0 after 0.4 s; the scene
    /// scales its shake and white overlay by it.
    /// </summary>
    public double Flash { get; private set; }
    public double IdleTime { get; private set; }
    /// <summary>
    /// Starts at 1 so the flap pose, shown while this is under 0.14, does not appear before the
    /// first flap.
    /// </summary>
    public double FlapAge { get; private set; } = 1;
    public List<Pipe> Pipes { get; private set; } = [];
    public List<Puff> Puffs { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    public List<Cloud> Clouds { get; private set; } = [];
    /// <summary>
    /// Internal and settable, so a seeded Random can be swapped in to make cloud and pipe layouts
    /// repeatable.
    /// </summary>
    internal Random Rng { get; set; } = Random.Shared;
    /// <summary>
    /// Distance left to scroll before the next pipe spawns; it only counts down during active
    /// flight.
    /// </summary>
    private double nextPipe;
    private double deathTime;
    /// <summary>
    /// Highest multiple of ten already announced, so each speed banner appears once per round.
    /// </summary>
    private int speedLevel;

    public FlappySession(MiniGame game) : base(game) { }

    public override string OverTitle => "Bonk";
    public override bool BoardShowsScore => true;
    public override Control Board() => new Scene(this);

    // MARK: Difficulty

    /// 0 at the start, 1 once the pace has peaked.
    public double Ramp => Math.Min(1, Score / 60.0);
    /// <summary>
    /// Pixels per second of scroll. For example, Score 30 gives Ramp 0.5 and a speed of 195; from
    /// score 60 the speed stays at 230.
    /// </summary>
    public double Speed => 160 + 70 * Ramp;
    /// <summary>
    /// Fades from 1 at score 0 to 0 at score 10, widening the early gaps and limiting early drift.
    /// </summary>
    public double WarmUp => Math.Max(0, 1 - Score / 10.0);
    /// <summary>
    /// The gap is 150 at the start, 132 at score 10 and 104 from score 60.
    /// </summary>
    public double GapSize => 132 + 18 * WarmUp - 28 * Ramp;
    /// <summary>
    /// Scroll distance between pipe spawns, shrinking from 235 to 215 as Ramp rises.
    /// </summary>
    public double PipeSpacing => 235 - 20 * Ramp;

    /// How far one pipe's opening may shift from the last, given the flight
    /// distance between pipes.
    public double Drift => 70 - 25 * WarmUp + 40 * Ramp;

    /// Tilt of the bird: a spin after a crash, a gentle rock while waiting,
    /// and nose up or down with its vertical speed in flight.
    public double Rotation
    {
        get
        {
            // Spins at 540 degrees per second and stops at a full turn after about 0.67 s.
            if (Crashed) return Math.Min(360, deathTime * 540);
            if (!Started) return Math.Sin(IdleTime * 3) * 4;
            // For example, a flap's -390 gives -42.9, which is clamped to -28; the top fall speed
            // of 620 gives 68.2, so the 80 cap is never reached in flight.
            return Math.Max(-28, Math.Min(80, Vy * 0.11));
        }
    }

    private double Uniform(double low, double high) => low + Rng.NextDouble() * (high - low);

    // MARK: Lifecycle

    public override void Prepare()
    {
        // Clouds persist across rounds: they are only created when the list is empty, so the call
        // in SetUp does not reshuffle them.
        if (Clouds.Count > 0) return;
        // Six clouds about 120 apart, each nudged right by up to 50.
        Clouds = Enumerable.Range(0, 6).Select(index => new Cloud
        {
            X = index * 120 + Uniform(0, 50),
            Y = Uniform(30, 190),
            Scale = Uniform(2.5, 4.5),
        }).ToList();
    }

    public override void SetUp()
    {
        Prepare();
        BirdY = 200;
        Vy = 0;
        Started = false;
        Crashed = false;
        Pipes = [];
        Puffs = [];
        Popups = [];
        FlapAge = 1;
        Flash = 0;
        IdleTime = 0;
        deathTime = 0;
        speedLevel = 0;
        Scroll = 0;
        // The first pipe spawns after 120 px of flight, because the countdown only runs once the
        // bird has started.
        nextPipe = 120;
    }

    public override void KeyDown(GameKey key)
    {
        // Only Space and Up flap; any other key is ignored.
        if (key.Kind is GameKeyKind.Space or GameKeyKind.Up) Flap();
    }

    /// <summary>
    /// Any press flaps, wherever it lands.
    /// </summary>
    public override void Press(Point point) => Flap();

    private void Flap()
    {
        // Input is ignored after a crash; the first accepted flap also starts the run.
        if (Crashed) return;
        Started = true;
        // The velocity is replaced, not added to, so every flap gives the same kick however fast
        // the bird was falling.
        Vy = -390;
        FlapAge = 0;
        SoundPlayer.Shared.Play(GameSound.Flap);
        // Five puffs leave from behind the bird: angles of 1.9 to 3.4 radians point left, and the
        // vertical part is scaled by 0.6 and pushed 40 downward.
        for (var puff = 0; puff < 5; puff++)
        {
            var angle = Uniform(1.9, 3.4);
            var speed = Uniform(40, 110);
            Puffs.Add(new Puff
            {
                Position = new Point(BirdX - 14, BirdY + 8),
                Velocity = new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed * 0.6 + 40),
                Age = 0,
                Life = Uniform(0.35, 0.6),
                Size = Uniform(3, 6),
            });
        }
    }

    public override void Update(double dt)
    {
        var delta = dt;
        IdleTime += dt;
        FlapAge += dt;
        Flash = Math.Max(0, Flash - dt * 2.5);
        // Scroll freezes on a crash, which stops the hills and ground tufts, while the clouds keep
        // drifting.
        if (!Crashed) Scroll += Speed * delta;

        foreach (var cloud in Clouds)
        {
            cloud.X -= Speed * delta * 0.18 * (cloud.Scale / 4.0);
            // A cloud that leaves the left edge wraps back in 10 to 120 past the right edge.
            if (cloud.X < -60) cloud.X = Arena.Width + Uniform(10, 120);
        }
        UpdateParticles(dt);

        // Crash phase: the bird falls under gravity 1500 up to a speed of 700, rests 14 above the
        // ground, and after 0.75 s the Lose sound plays and Finish is called.
        if (Crashed)
        {
            deathTime += dt;
            Vy = Math.Min(700, Vy + 1500 * delta);
            BirdY = Math.Min(Ground - 14, BirdY + Vy * delta);
            if (deathTime > 0.75)
            {
                SoundPlayer.Shared.Play(GameSound.Lose);
                Finish();
            }
            return;
        }

        // Until the first flap the bird bobs 8 above and below 200, and pipes neither move nor
        // spawn.
        if (!Started)
        {
            BirdY = 200 + Math.Sin(IdleTime * 3) * 8;
            return;
        }

        // Gravity of 1350 with a fall speed cap of 620; after a flap of -390 the bird stops rising
        // after about 0.29 s.
        Vy = Math.Min(620, Vy + 1350 * delta);
        BirdY += Vy * delta;
        // Hitting the top only pins the bird and cancels its upward speed; it is not a crash.
        if (BirdY < 14)
        {
            BirdY = 14;
            Vy = Math.Max(Vy, 0);
        }

        // While the bird overlaps a pipe horizontally, the smallest distance between the bird's
        // top or bottom edge and the opening's edges is kept in Clearance.
        foreach (var pipe in Pipes)
        {
            pipe.X -= Speed * delta;
            var rect = BirdRect;
            if (rect.Right > pipe.X && rect.Left < pipe.X + PipeWidth)
            {
                var clearance = Math.Min(rect.Top - (pipe.GapY - pipe.Gap / 2), pipe.GapY + pipe.Gap / 2 - rect.Bottom);
                pipe.Clearance = Math.Min(pipe.Clearance, clearance);
            }
            // A pipe scores once its right edge is 10 px behind BirdX; a recorded clearance under
            // 6 earns the "Close" popup and an extra tick.
            if (!pipe.Passed && pipe.X + PipeWidth < BirdX - 10)
            {
                pipe.Passed = true;
                Score += 1;
                SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Score % 8));
                var close = pipe.Clearance < 6;
                Popups.Add(new Popup
                {
                    Position = new Point(BirdX, Math.Max(30, BirdY - 30)),
                    Age = 0,
                    Text = close ? "Close +1" : "+1",
                });
                if (close) SoundPlayer.Shared.Play(GameSound.Tick);
                // Banners fire at scores 10, 20, and so on up to 60; the 60 banner reads "Top
                // speed" because Ramp peaks there.
                if (Score % 10 == 0 && Score <= 60 && Score / 10 > speedLevel)
                {
                    speedLevel = Score / 10;
                    Popups.Add(new Popup
                    {
                        Position = new Point(Arena.Width / 2, 120),
                        Age = 0,
                        Text = Score >= 60 ? "Top speed" : "Faster",
                        Big = true,
                    });
                }
            }
        }
        // A pipe is dropped once it is 20 px past fully offscreen, that is X below -82.
        Pipes.RemoveAll(pipe => pipe.X < -PipeWidth - 20);

        // Spawning is driven by distance, not time, so pipe spacing in pixels holds as speed
        // rises; any overshoot below zero is discarded when the countdown is reset.
        nextPipe -= Speed * delta;
        if (nextPipe <= 0) SpawnPipe();
        // Collision is tested after the move, so a hit crashes on the same frame.
        if (Collided()) Crash();
    }

    private void UpdateParticles(double dt)
    {
        var delta = dt;
        foreach (var puff in Puffs)
        {
            puff.Age += dt;
            puff.Position = new Point(
                puff.Position.X + puff.Velocity.X * delta - Speed * delta * 0.5,
                puff.Position.Y + puff.Velocity.Y * delta);
        }
        // Puffs drift left at half the scroll speed, on top of their own velocity, and are removed
        // when Age reaches Life.
        Puffs.RemoveAll(puff => puff.Age >= puff.Life);
        foreach (var popup in Popups) popup.Age += dt;
        // Small popups last 0.8 s and big banners 1.4 s.
        Popups.RemoveAll(popup => popup.Age > (popup.Big ? 1.4 : 0.8));
    }

    private void SpawnPipe()
    {
        var g = GapSize;
        var inset = 50.0;
        // Each opening is placed within drift of the previous pipe's base, or of 210 for the first
        // pipe.
        var last = Pipes.Count > 0 ? Pipes[^1].BaseY : 210;

        // From a score of 20, sometimes give the opening a sway so it drifts
        // up and down as it scrolls.
        var sweep = Score >= 20 && Rng.NextDouble() < 0.25;
        // Each swaying pipe, whether the new one or the previous one, cuts the allowed drift by
        // 26, never below 30.
        var extra = ((sweep ? 1 : 0) + (Pipes.Count > 0 && Pipes[^1].Sway != null ? 1 : 0)) * 26;
        var drift = Math.Max(30, Drift - extra);
        // Keeps the opening at least 50 from the top and the ground, with 26 more room for sway.
        // For example, a gap of 150 gives lo 125, so the base lies between 125 and 271.
        var lo = inset + g / 2 + (sweep ? 26 : 0);
        var low = Math.Max(lo, last - drift);
        var high = Math.Min(Ground - lo, last + drift);
        // If clamping empties the range, the base settles at low.
        var baseY = Uniform(low, Math.Max(low, high));
        Pipes.Add(new Pipe
        {
            X = Arena.Width + 10,
            BaseY = baseY,
            Gap = g,
            Sway = sweep ? Rng.NextDouble() * 2 * Math.PI : null,
        });
        nextPipe = PipeSpacing;
    }

    /// <summary>
    /// The bird's hitbox is 30 wide and runs from 10 above to 12 below BirdY.
    /// </summary>
    public Rect BirdRect => new(BirdX - 15, BirdY - 10, 30, 22);
    /// <summary>
    /// The top pipe starts at -20 so it extends past the top edge; the bottom pipe reaches down to
    /// Ground.
    /// </summary>
    public Rect TopRect(Pipe pipe) => new(pipe.X, -20, PipeWidth, pipe.GapY - pipe.Gap / 2 + 20);
    public Rect BottomRect(Pipe pipe) => new(pipe.X, pipe.GapY + pipe.Gap / 2, PipeWidth, Ground - (pipe.GapY + pipe.Gap / 2));

    private bool Collided()
    {
        var rect = BirdRect;
        if (rect.Bottom >= Ground) return true;
        return Pipes.Any(pipe => TopRect(pipe).Intersects(rect) || BottomRect(pipe).Intersects(rect));
    }

    private void Crash()
    {
        Crashed = true;
        Flash = 1;
        // The bird is pulled back above the ground, then bounces up at -240 before the crash fall.
        BirdY = Math.Min(BirdY, Ground - 14);
        Vy = -240;
        SoundPlayer.Shared.Play(GameSound.Hit);
        // Ten puffs burst in all directions, each with a fixed 0.6 s life.
        for (var puff = 0; puff < 10; puff++)
        {
            var angle = Uniform(0, 2 * Math.PI);
            var speed = Uniform(60, 160);
            Puffs.Add(new Puff
            {
                Position = new Point(BirdX, BirdY),
                Velocity = new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                Age = 0,
                Life = 0.6,
                Size = Uniform(3, 6),
            });
        }
    }

    /// <summary>
    /// The cases are checked in order: crashed, waiting, flapped in the last 0.14 s, falling faster
    /// than 380, then cruising.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose { Legs = LegStyle.Dangle };
        if (Crashed)
        {
            pose.Eyes = EyeStyle.Dizzy;
            pose.Mouth = MouthStyle.Wavy;
            pose.Bump = WallSide.Top;
            return pose;
        }
        if (!Started)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Smile;
            // The raised arm swaps every 0.25 s while waiting.
            pose.RaiseLeft = (int)(IdleTime * 4) % 2 == 0;
            pose.RaiseRight = !pose.RaiseLeft;
            return pose;
        }
        if (FlapAge < 0.14)
        {
            pose.Arms = ArmStyle.High;
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = 1;
        }
        else if (Vy > 380)
        {
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Small;
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = -1;
        }
        else
        {
            pose.Eyes = EyeStyle.Open;
            pose.LookX = 1;
            pose.Mouth = MouthStyle.Smile;
        }
        return pose;
    }

    public sealed class Pipe
    {
        public double X;
        public double BaseY;
        public double Gap;
        public bool Passed;
        public double? Sway;
        /// <summary>
        /// A swaying opening moves 26 up and down as the pipe scrolls, one full cycle per about 377
        /// px of X.
        /// </summary>
        public double GapY => Sway == null ? BaseY : BaseY + Math.Sin(X / 60 + (double)Sway) * 26;
        /// <summary>
        /// Starts at the largest double so that the first overlap in Update always sets it.
        /// </summary>
        public double Clearance = double.MaxValue;
    }

    public sealed class Puff
    {
        public Point Position;
        public Vector Velocity;
        public double Age;
        public double Life;
        public double Size;
    }

    public sealed class Popup
    {
        public Point Position;
        public double Age;
        public bool Big;
        public string Text = "";
    }

    public sealed class Cloud
    {
        public double X;
        public double Y;
        public double Scale;
    }
}
