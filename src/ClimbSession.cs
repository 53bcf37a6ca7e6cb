/*
 * Runs one climbing round in world coordinates where Y grows downward, so going up means lower Y,
 * and Camera is the Y at the top of the view. Update moves the platforms and effects first. While
 * the round is live it then steers, checks the rainbow pickup, applies gravity, lands, scores,
 * raises the camera and calls Generate; once falling it only runs the fall until Finish. Generate
 * adds platforms above the view and drops those far below it, sharing highest and lastMainX with
 * Reset. The board reads the public lists and properties, and Pose turns the same state into the
 * character's look.
 */
using Avalonia;

namespace FenneFen;

public sealed class ClimbSession : GameSession
{
    public enum Kind { Normal, Moving, Breaking, Spring }
    public sealed class Platform
    {
        public double X, Y, Width;
        public Kind Kind;
        public double Vx;
        public bool Broken;
        /// <summary>
        /// Downward speed of a broken platform; UpdatePlatforms raises it by 600 per second each
        /// second.
        /// </summary>
        public double Fall;
        /// <summary>
        /// Seconds since something landed on this platform; Land zeroes it and UpdatePlatforms adds
        /// dt every frame.
        /// </summary>
        public double BounceAge = 9;
    }
    public struct Puff { public Point Position; public Vector Velocity; public double Age, Life; public int Color; }
    public struct Popup { public Point Position; public double Age; public string Text; }
    public readonly record struct Cloud(double Y, double X, double Scale);

    public const double SpriteCell = 3;
    public const double StartY = 410;
    public const double JumpSpeed = 720;
    public const double SpringSpeed = 1180;
    public const double Gravity = 1500;

    public System.Random Rng { get; set; } = System.Random.Shared;
    public double X { get; private set; } = 320;
    public double FeetY { get; private set; } = StartY;
    public double Vx { get; private set; }
    public double Vy { get; private set; }
    public double Camera { get; private set; }
    public List<Platform> Platforms { get; private set; } = [];
    public List<Puff> Puffs { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    public List<Cloud> Clouds { get; private set; } = [];
    public double Best { get; private set; } = StartY;
    public double ClockTime { get; private set; }
    /// <summary>
    /// Both start at 9 so Pose, which checks for under 0.6 and 0.12 seconds, sees no recent spring
    /// or landing at the start.
    /// </summary>
    public double SpringAge { get; private set; } = 9;
    public double LandAge { get; private set; } = 9;
    public bool Falling { get; private set; }
    public double Facing { get; private set; } = 1;
    /// <summary>
    /// highest is the Y of the topmost main platform made so far; fallTime counts seconds since the
    /// fall began, and Finish runs after 0.7.
    /// </summary>
    double highest = StartY, fallTime;
    /// <summary>
    /// Last multiple of 100 score already announced with a popup.
    /// </summary>
    int milestone;
    public int RainbowJumps { get; private set; } = 1;
    /// <summary>
    /// Mouse steering only starts once the pointer X differs from lastPointerX, so a pointer left
    /// resting does not pull the character.
    /// </summary>
    double? lastPointerX;
    bool mouseSteers;
    /// <summary>
    /// Centre X of the last main platform; the next one is placed within 220 of it.
    /// </summary>
    double lastMainX = 320;
    public double RainbowAge { get; private set; } = 9;
    public Point? RainbowPickup { get; private set; }
    public double RainbowFrom { get; private set; }
    /// <summary>
    /// Height that must be reached before Generate may place a new rainbow pickup.
    /// </summary>
    double pickupAfter;

    public ClimbSession(MiniGame game) : base(game) { }
    double Rand(double low, double high) => low + Rng.NextDouble() * (high - low);

    /// <summary>
    /// Zero for the first 3 seconds, then 10 plus 0.5 per extra second, capped at 72; at Elapsed 13
    /// it is 15, and it reaches 72 at 127 seconds.
    /// </summary>
    public double Creep => Elapsed <= 3 ? 0 : Math.Min(72, 10 + (Elapsed - 3) * 0.5);
    /// <summary>
    /// True while dropping with the camera creeping and the feet within 60 of the view's bottom
    /// edge.
    /// </summary>
    public bool Danger => !Falling && Creep > 0 && Vy > 0 && FeetY - Camera > Arena.Height - 60;

    public sealed override string OverTitle => "Whoops";
    public sealed override bool BoardShowsScore => true;
    public sealed override Avalonia.Controls.Control Board() => new ClimbBoard(this);
    public double HeightClimbed => StartY - Best;

    public sealed override void Prepare()
    {
        // Resets only when there are no platforms, so an existing layout is kept.
        if (Platforms.Count == 0) Reset();
    }

    void Reset()
    {
        // Vy starts at minus JumpSpeed, so the round opens with the character already rising.
        X = 320; FeetY = StartY; Vx = 0; Vy = -JumpSpeed; Camera = 0;
        Best = StartY; highest = StartY; lastMainX = 320; Facing = 1;
        SpringAge = 9; LandAge = 9; Falling = false; fallTime = 0; milestone = 0;
        RainbowJumps = 1; RainbowPickup = null; RainbowAge = 9; pickupAfter = 0;
        Puffs = []; Popups = [];
        // Full-width floor at StartY.
        Platforms = [new Platform { X = 0, Y = StartY, Width = 640, Kind = Kind.Normal }];
        // Twelve clouds spaced 260 apart upward from Y 300, each raised by up to 120 more, at X 0
        // to 600 and scale 2.5 to 4.5.
        Clouds = Enumerable.Range(0, 12).Select(index => new Cloud(300 - index * 260 - Rand(0, 120), Rand(0, 600), Rand(2.5, 4.5))).ToList();
        Generate();
    }

    public bool HasRainbow => Look.Skin == Skin.Unicorn;
    public sealed override string? PowerHint => HasRainbow ? "Unicorn power: press F in midair for one rainbow jump. Grab a rainbow to get it back." : null;

    public override void KeyDown(GameKey key)
    {
        if (key == GameKey.Letter('f')) RainbowJump();
    }

    void RainbowJump()
    {
        // Needs the unicorn skin, a stored charge and a live round; the jump is 1.15 × 720 = 828
        // upward.
        if (!HasRainbow || RainbowJumps <= 0 || Falling) return;
        RainbowJumps = 0;
        RainbowAge = 0;
        RainbowFrom = FeetY;
        Vy = -JumpSpeed * 1.15;
        // A new pickup can appear only after another 4000 units of height.
        pickupAfter = HeightClimbed + 4000;
        Popups.Add(new Popup { Position = new Point(X, FeetY - 50), Age = 0, Text = "Rainbow jump" });
        SoundPlayer.Shared.Play(GameSound.Boing);
        // Four bursts of four puffs; each burst sinks faster (30, 55, 80, 105) and uses colour 3
        // through 6.
        for (var burst = 0; burst < 4; burst++)
            for (var index = 0; index < 4; index++)
                Puffs.Add(new Puff
                {
                    Position = new Point(X + Rand(-14, 14), FeetY),
                    Velocity = new Vector(Rand(-50, 50), 30 + burst * 25),
                    Age = 0, Life = 0.7, Color = 3 + burst
                });
    }

    public sealed override void SetUp()
    {
        Reset();
        ClockTime = 0;
        mouseSteers = false;
        // Records where the pointer is now, so a pointer that has not moved does not steer at the
        // start.
        lastPointerX = Pointer?.X;
    }

    void Generate()
    {
        // Keeps adding until the top platform is at least 120 above the view's top edge.
        while (highest > Camera - 120)
        {
            var height = StartY - highest;
            // Gaps widen with height from 52–82 toward caps of 100 and 128; at height 900 they are
            // 62 to about 94.9.
            var minGap = 52 + Math.Min(48, height / 90);
            var maxGap = 82 + Math.Min(46, height / 70);
            highest -= Rand(minGap, maxGap);
            // Chance of a moving platform grows to 0.45 at height 2250.
            var chance = Math.Min(0.45, height / 5000);
            var roll = Rng.NextDouble();
            // The lowest 7% of rolls give springs only above height 300; below it they fall into
            // the moving band.
            var kind = roll < 0.07 && height > 300 ? Kind.Spring : roll < 0.07 + chance ? Kind.Moving : Kind.Normal;
            // Width shrinks from 76 to a floor of 56 at height 8000.
            var width = Math.Max(56, 76 - height / 400);
            var speed = Rand(50, 90 + Math.Min(90, height / 80));
            var offset = Rand(-220, 220);
            var halfWidth = width / 2 + 10;
            var right = Arena.Width - halfWidth;
            var from = lastMainX + offset;
            // Mirrors an offset that would leave the arena, then clamps; with lastMainX 100,
            // offset −150 and halfWidth 48, from becomes 250.
            if (from < halfWidth || from > right) from = lastMainX - offset;
            from = Math.Min(right, Math.Max(halfWidth, from));
            lastMainX = from;
            Platforms.Add(new Platform
            {
                X = from - width / 2, Y = highest, Width = width, Kind = kind,
                Vx = kind == Kind.Moving ? (Rng.Next(2) == 0 ? speed : -speed) : 0
            });
            // Places a pickup 40 above a normal platform only when the rainbow is spent, no pickup
            // is out and the height reaches pickupAfter.
            if (HasRainbow && RainbowJumps == 0 && RainbowPickup is null && kind == Kind.Normal && height >= pickupAfter)
                RainbowPickup = new Point(from, highest - 40);
            // Sometimes adds a breaking platform 20 to 40 below the main one, with chance 0.1 plus
            // height/8000 capped at 0.35.
            if (Rng.NextDouble() < Math.Min(0.35, 0.1 + height / 8000))
                Platforms.Add(new Platform
                {
                    X = Rand(10, 560), Y = highest + Rand(20, 40),
                    Width = 64, Kind = Kind.Breaking, Vx = 0
                });
        }
        // Drops platforms more than 60 below the view's bottom edge.
        Platforms.RemoveAll(platform => platform.Y > Camera + Arena.Height + 60);
    }

    public sealed override void Update(double dt)
    {
        ClockTime += dt;
        SpringAge += dt; LandAge += dt;
        UpdatePlatforms(dt);
        UpdateEffects(dt);
        // While falling, steering, pickups, landing and the camera are skipped; the round ends 0.7
        // seconds later.
        if (Falling)
        {
            fallTime += dt;
            Vy += Gravity * dt;
            FeetY += Vy * dt;
            if (fallTime > 0.7) Finish();
            return;
        }
        Steer(dt);
        RainbowAge += dt;
        // Collects the pickup within 30 units of a point 20 above the feet.
        if (RainbowPickup is { } pickup
            && Math.Sqrt(Math.Pow(pickup.X - X, 2) + Math.Pow(pickup.Y - (FeetY - 20), 2)) < 30)
        {
            RainbowPickup = null; RainbowJumps = 1;
            Popups.Add(new Popup { Position = new Point(X, FeetY - 50), Age = 0, Text = "Rainbow ready" });
            SoundPlayer.Shared.Play(GameSound.Correct);
        }
        else if (RainbowPickup is { } overPickup && overPickup.Y > Camera + Arena.Height + 60)
            RainbowPickup = null;
        var previous = FeetY;
        // Only downward speed is capped, at 900; rainbow and spring speeds upward pass unchanged.
        Vy = Math.Min(900, Vy + Gravity * dt);
        FeetY += Vy * dt;
        // Landing is tested only while moving down, so platforms are passed through from below.
        if (Vy > 0) Land(previous);
        if (FeetY < Best)
        {
            Best = FeetY;
            // One point per 20 units; at 4100 units Score is 205, reached is 2 and the popup reads
            // 200 m.
            Score = (int)(HeightClimbed / 20);
            int reached = Score / 100;
            if (reached > milestone)
            {
                milestone = reached;
                // The milestone number, capped at 7, is passed to Play with the sound.
                SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, milestone));
                Popups.Add(new Popup { Position = new Point(X, FeetY - 60), Age = 0, Text = Formatted(milestone * 100) + " m" });
            }
        }
        // The view rises by Creep, and below keeps the feet at least 190 below its top edge.
        Camera -= Creep * dt;
        var wanted = FeetY - 190;
        if (wanted < Camera) Camera = wanted;
        Generate();
        // Falling starts once the feet are 40 below the view's bottom edge.
        if (FeetY - Camera > Arena.Height + 40)
        {
            Falling = true;
            Vy = 200;
            SoundPlayer.Shared.Play(GameSound.Lose);
        }
    }

    void Steer(double step)
    {
        // Left gives −1 and Right gives +1, so holding both cancels out.
        var tilt = (Held.Contains(GameKey.Left) ? -1 : 0) + (Held.Contains(GameKey.Right) ? 1 : 0);
        if (tilt != 0)
        {
            // Keys accelerate at 2600 per second each second, capped at 380 either way.
            Vx += tilt * 2600 * step;
            Vx = Math.Max(-380, Math.Min(380, Vx));
            // Keys take over; the pointer X is stored so the mouse resumes only when it moves.
            lastPointerX = Pointer?.X;
            mouseSteers = false;
        }
        else if (Pointer is { } point && (mouseSteers || point.X != lastPointerX))
        {
            mouseSteers = true;
            lastPointerX = point.X;
            // Target speed is seven times the distance to the pointer, capped at 420; a pointer 50
            // to the right gives 350, and at 1/60 s Vx closes 20% of the gap.
            var goal = Math.Max(-420, Math.Min(420, (point.X - X) * 7));
            Vx += (goal - Vx) * Math.Min(1, 12 * step);
        }
        else Vx *= Math.Exp(-7 * step);
        // Facing changes only above speed 20, so slight drift does not flip it.
        if (Math.Abs(Vx) > 20) Facing = Vx > 0 ? 1 : -1;
        X += Vx * step;
        // Going 24 past one edge moves the character to 24 past the other, a shift of width plus
        // 48.
        if (X < -24) X += Arena.Width + 48;
        else if (X > Arena.Width + 24) X -= Arena.Width + 48;
    }

    void Land(double previous)
    {
        foreach (var platform in Platforms)
        {
            if (platform.Broken) continue;
            // Lands when the feet cross the platform top this frame, with 2 units of slack above
            // and 14 units of reach on each side.
            if (previous <= platform.Y + 2 && FeetY >= platform.Y && X > platform.X - 14 && X < platform.X + platform.Width + 14)
            {
                // Breaking platforms crumble and do not stop the fall; continue lets another
                // platform in the list still catch the character this frame.
                if (platform.Kind == Kind.Breaking)
                {
                    platform.Broken = true;
                    SoundPlayer.Shared.Play(GameSound.Whack);
                    for (var index = 0; index < 8; index++)
                        Puffs.Add(new Puff
                        {
                            Position = new Point(platform.X + Rand(0, platform.Width), platform.Y + 4),
                            Velocity = new Vector(Rand(-60, 60), Rand(-40, 60)),
                            Age = 0, Life = 0.6, Color = 2
                        });
                    continue;
                }
                FeetY = platform.Y;
                platform.BounceAge = 0;
                LandAge = 0;
                if (platform.Kind == Kind.Spring)
                {
                    Vy = -SpringSpeed;
                    SpringAge = 0;
                    SoundPlayer.Shared.Play(GameSound.Boing);
                    Popups.Add(new Popup { Position = new Point(X, FeetY - 50), Age = 0, Text = "Boing" });
                }
                else
                {
                    Vy = -JumpSpeed;
                    SoundPlayer.Shared.Play(GameSound.Jump);
                }
                foreach (var direction in new double[] { -1, 1 })
                    for (var index = 0; index < 3; index++)
                        Puffs.Add(new Puff
                        {
                            Position = new Point(X + direction * 10, platform.Y),
                            Velocity = new Vector(direction * Rand(30, 80), Rand(-30, -5)),
                            Age = 0, Life = 0.4, Color = 0
                        });
                // Stops at the first platform that catches, so one landing happens per frame.
                return;
            }
        }
    }

    void UpdatePlatforms(double dt)
    {
        foreach (var platform in Platforms)
        {
            platform.BounceAge += dt;
            if (platform.Kind == Kind.Moving)
            {
                platform.X += platform.Vx * dt;
                // Moving platforms turn around 6 units from either edge.
                if (platform.X < 6) { platform.X = 6; platform.Vx = Math.Abs(platform.Vx); }
                else if (platform.X + platform.Width > Arena.Width - 6)
                { platform.X = Arena.Width - 6 - platform.Width; platform.Vx = -Math.Abs(platform.Vx); }
            }
            if (platform.Broken)
            {
                platform.Fall += 600 * dt;
                platform.Y += platform.Fall * dt;
            }
        }
    }

    void UpdateEffects(double dt)
    {
        // Puff is a struct, so each one is copied, changed and written back.
        for (var index = 0; index < Puffs.Count; index++)
        {
            var puff = Puffs[index];
            puff.Age += dt;
            // Puffs sink with a gravity of 200.
            puff.Velocity = new Vector(puff.Velocity.X, puff.Velocity.Y + 200 * dt);
            puff.Position = new Point(puff.Position.X + puff.Velocity.X * dt, puff.Position.Y + puff.Velocity.Y * dt);
            Puffs[index] = puff;
        }
        Puffs.RemoveAll(puff => puff.Age >= puff.Life);
        for (var index = 0; index < Popups.Count; index++)
        {
            var popup = Popups[index];
            popup.Age += dt;
            Popups[index] = popup;
        }
        Popups.RemoveAll(popup => popup.Age > 1);
    }

    /// <summary>
    /// States are checked in order: falling, round not live, spring within 0.6 s, rising faster
    /// than 200, falling faster than 500, then idle.
    /// </summary>
    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Falling)
        {
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Wavy;
            pose.Arms = ArmStyle.High;
            pose.Legs = LegStyle.Dangle;
            // The legs swap sides every twelfth of a second.
            pose.LegSwing = (int)(ClockTime * 12) % 2 == 0 ? 1 : -1;
            return pose;
        }
        if (Phase != GamePhase.Playing)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Smile;
            return pose;
        }
        pose.LookX = Facing > 0 ? 1 : -1;
        if (SpringAge < 0.6)
        {
            pose.Arms = ArmStyle.High;
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = 1;
        }
        else if (Vy < -200)
        {
            pose.Arms = ArmStyle.Up;
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Smile;
            // Legs stay planked for 0.12 s after landing, and the body dips with arms resting for
            // the first 0.08 s.
            pose.Legs = LandAge < 0.12 ? LegStyle.Plank : LegStyle.Dangle;
            if (LandAge < 0.08)
            {
                pose.BodyShift = 1;
                pose.Arms = ArmStyle.Rest;
            }
        }
        else if (Vy > 500)
        {
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Small;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = -1;
            pose.RaiseLeft = true;
            pose.RaiseRight = true;
        }
        else
        {
            pose.Legs = LegStyle.Dangle;
            pose.Mouth = MouthStyle.Small;
        }
        return pose;
    }
}
