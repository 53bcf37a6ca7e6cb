/*
 * Runs the kart race: three laps of a stadium track (two straights joined by half circles) against
 * two rival buddies. The track is measured by arc length s from the bottom left corner; CenterPoint
 * and Tangent turn s into a point and a heading, and Project turns a point back into s. After a
 * three second countdown, Up drives the player's kart and Left and Right steer it; off the asphalt
 * it slows and kicks up grass. Rivals follow the centre line in their own lanes. Blue pads boost
 * whoever crosses them. Progress is unwrapped arc length from the start line, so laps count only
 * forwards. Once a rival finishes the player has 15 seconds left, or the race ends out of time.
 * KartBoard draws the layers through KartDrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class KartSession : GameSession
{
    public sealed class Kart
    {
        public Point Position;
        public double Heading;
        public double Speed;
        /// <summary>Arc length driven past the start line, laps included.</summary>
        public double Progress;
        public double Lane;
        public double Pace;
        public int Paint;
        public Look Look;
        public double BoostUntil = -1;
        public double? FinishTime;
    }

    public readonly record struct Pad(double S, double Offset);

    public sealed class Dust
    {
        public Point Position;
        public double Age;
        public bool Grass;
    }

    public readonly int Laps = 3;
    public readonly double HalfWidth = 28;
    public readonly double LeftX = 170;
    public readonly double Straight = 300;
    public readonly double CenterY = 220;
    public readonly double Radius = 145;
    public const double CutoffTime = 15;

    public Random Rng { get; set; } = new();
    public List<Kart> Karts { get; private set; } = new();
    public List<Dust> DustPuffs { get; private set; } = new();
    public List<Pad> Pads { get; }
    public Geometry TrackLine { get; }
    public double KartClock { get; private set; }
    public double Countdown { get; private set; } = 3.5;
    public double RaceTime { get; private set; }
    public double LapBanner { get; private set; } = 10;
    public double? Cutoff { get; private set; }
    public bool Finished { get; private set; }
    public bool Dnf { get; private set; }
    double finishedFor;
    int shownLap = 1;

    public KartSession(MiniGame game) : base(game)
    {
        Pads = new List<Pad>
        {
            new(Straight * 0.8, 0),
            new(Straight * 1.5 + Math.PI * Radius, -12),
            new(Straight * 1.5 + Math.PI * Radius + 90, 12),
        };
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(CenterPoint(0), false);
            for (double s = 4; s < Length; s += 4) context.LineTo(CenterPoint(s));
            context.EndFigure(true);
        }
        TrackLine = geometry;
    }

    public double Length => 2 * Straight + 2 * Math.PI * Radius;
    public double StartS => Straight / 2;
    public Kart Player => Karts[0];
    public int CurrentLap => Math.Clamp((int)(Player.Progress / Length) + 1, 1, Laps);

    public override bool ShowsScore => false;
    public override string OverTitle => Dnf ? "Out of time" : Place == 1 ? "You win" : Ordinal(Place) + " place";
    public override string OverDetail => Dnf ? null : $"{RaceTime:F1} s";
    public override Control Board() => new KartBoard(this);

    /// <summary>The player's place: one more than the karts ahead of it.</summary>
    public int Place => 1 + Karts.Skip(1).Count(k => Player.FinishTime is { } mine
        ? k.FinishTime is { } theirs && theirs < mine
        : k.FinishTime is not null || k.Progress > Player.Progress);

    public string Ordinal(int place) => place switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => place + "th" };

    public Point CenterPoint(double s)
    {
        s = ((s % Length) + Length) % Length;
        double arc = Math.PI * Radius;
        if (s < Straight) return new Point(LeftX + s, CenterY + Radius);
        if (s < Straight + arc)
        {
            double a = (s - Straight) / Radius;
            return new Point(LeftX + Straight + Radius * Math.Sin(a), CenterY + Radius * Math.Cos(a));
        }
        if (s < 2 * Straight + arc) return new Point(LeftX + Straight - (s - Straight - arc), CenterY - Radius);
        double b = (s - 2 * Straight - arc) / Radius;
        return new Point(LeftX - Radius * Math.Sin(b), CenterY - Radius * Math.Cos(b));
    }

    /// <summary>The direction of travel at s, in radians, with y pointing down the screen.</summary>
    public double Tangent(double s)
    {
        s = ((s % Length) + Length) % Length;
        double arc = Math.PI * Radius;
        if (s < Straight) return 0;
        if (s < Straight + arc) return -(s - Straight) / Radius;
        if (s < 2 * Straight + arc) return Math.PI;
        return Math.PI - (s - 2 * Straight - arc) / Radius;
    }

    /// <summary>The arc length of the centre line point nearest to a point, and the distance to it.</summary>
    public (double S, double Off) Project(Point p)
    {
        double arc = Math.PI * Radius;
        if (p.X > LeftX + Straight)
        {
            double dx = p.X - LeftX - Straight, dy = p.Y - CenterY;
            return (Straight + Math.Atan2(dx, dy) * Radius, Math.Abs(Math.Sqrt(dx * dx + dy * dy) - Radius));
        }
        if (p.X < LeftX)
        {
            double dx = p.X - LeftX, dy = p.Y - CenterY;
            return (2 * Straight + arc + Math.Atan2(-dx, -dy) * Radius, Math.Abs(Math.Sqrt(dx * dx + dy * dy) - Radius));
        }
        return p.Y > CenterY
            ? (p.X - LeftX, Math.Abs(p.Y - CenterY - Radius))
            : (Straight + arc + LeftX + Straight - p.X, Math.Abs(p.Y - CenterY + Radius));
    }

    Point Offset(double s, double lane)
    {
        double t = Tangent(s);
        // The left-hand normal of the heading, so a positive lane sits to the outside.
        return CenterPoint(s) + new Vector(-Math.Sin(t), Math.Cos(t)) * lane;
    }

    public Rect PadRect(Pad pad)
    {
        var at = Offset(pad.S, pad.Offset);
        return new Rect(at.X - 14, at.Y - 9, 28, 18);
    }

    public override void SetUp()
    {
        var rivals = SkinExtensions.ShopCases.Where(s => s != Look.Skin).OrderBy(_ => Rng.Next()).Take(2).ToList();
        Karts = new List<Kart>();
        double[] lanes = [0, -14, 14];
        for (int i = 0; i < 3; i++)
        {
            // The player starts level with the line, the rivals a little behind it.
            double s = StartS - i * 16;
            Karts.Add(new Kart
            {
                Position = Offset(s, lanes[i]),
                Heading = Tangent(s),
                Progress = s - StartS,
                Lane = lanes[i],
                Pace = i == 0 ? 0 : 150 + Rng.NextDouble() * 20,
                Paint = i,
                Look = i == 0 ? Look : new Look { Skin = rivals[i - 1] },
            });
        }
        DustPuffs = new();
        KartClock = 0;
        Countdown = 3.5;
        RaceTime = 0;
        LapBanner = 10;
        Cutoff = null;
        Finished = false;
        Dnf = false;
        finishedFor = 0;
        shownLap = 1;
    }

    public override void Update(double dt)
    {
        KartClock += dt;
        LapBanner += dt;
        foreach (var puff in DustPuffs) puff.Age += dt;
        DustPuffs.RemoveAll(p => p.Age >= 0.5);
        if (Countdown > -0.4)
        {
            double before = Countdown;
            Countdown -= dt;
            if (Math.Ceiling(before - 0.5) != Math.Ceiling(Countdown - 0.5) && Countdown > 0)
                SoundPlayer.Shared.Play(Countdown > 0.5 ? GameSound.Countdown : GameSound.Go);
            if (Countdown > 0) return;
        }
        if (Finished)
        {
            finishedFor += dt;
            if (finishedFor > 2.5) Finish();
            return;
        }
        RaceTime += dt;
        DrivePlayer(dt);
        for (int i = 1; i < Karts.Count; i++) DriveRival(Karts[i], dt);
        if (Cutoff is { } left)
        {
            Cutoff = left - dt;
            if (Cutoff <= 0) End(dnf: true);
        }
        else if (Karts.Skip(1).Any(k => k.FinishTime is not null)) Cutoff = CutoffTime;
    }

    void DrivePlayer(double dt)
    {
        var kart = Player;
        var (s, off) = Project(kart.Position);
        bool grass = off > HalfWidth;
        bool boosting = KartClock < kart.BoostUntil;
        double top = boosting ? 260 : grass ? 80 : 190;
        if (Held.Contains(GameKey.Up)) kart.Speed = Math.Min(top, kart.Speed + 240 * dt);
        else kart.Speed = Math.Max(0, kart.Speed - 160 * dt);
        if (kart.Speed > top) kart.Speed = Math.Max(top, kart.Speed - 400 * dt);
        double steer = (Held.Contains(GameKey.Right) ? 1 : 0) - (Held.Contains(GameKey.Left) ? 1 : 0);
        kart.Heading += steer * 2.8 * dt * Math.Min(1, kart.Speed / 60);
        kart.Position += new Vector(Math.Cos(kart.Heading), Math.Sin(kart.Heading)) * kart.Speed * dt;
        kart.Position = new Point(Math.Clamp(kart.Position.X, 8, Arena.Width - 8), Math.Clamp(kart.Position.Y, 8, Arena.Height - 8));
        // Progress takes the shortest way round from the last s, so driving backwards undoes it.
        double now = Project(kart.Position).S;
        double step = now - s;
        if (step > Length / 2) step -= Length;
        if (step < -Length / 2) step += Length;
        kart.Progress += step;
        if (grass && kart.Speed > 40 || boosting) Puff(kart, grass);
        CheckPads(kart);
        if (CurrentLap > shownLap)
        {
            shownLap = CurrentLap;
            LapBanner = 0;
            SoundPlayer.Shared.Play(GameSound.Point);
        }
        if (kart.Progress >= Laps * Length)
        {
            kart.FinishTime = RaceTime;
            End(dnf: false);
        }
    }

    void DriveRival(Kart kart, double dt)
    {
        if (kart.FinishTime is not null) return;
        bool boosting = KartClock < kart.BoostUntil;
        kart.Speed = boosting ? kart.Pace * 1.35 : kart.Pace;
        kart.Progress += kart.Speed * dt;
        double s = StartS + kart.Progress;
        kart.Position = Offset(s, kart.Lane);
        kart.Heading = Tangent(s);
        if (boosting) Puff(kart, false);
        CheckPads(kart);
        if (kart.Progress >= Laps * Length) kart.FinishTime = RaceTime;
    }

    void CheckPads(Kart kart)
    {
        if (KartClock < kart.BoostUntil) return;
        if (Pads.Any(p => PadRect(p).Inflate(6).Contains(kart.Position)))
        {
            kart.BoostUntil = KartClock + 1.2;
            if (kart == Player) SoundPlayer.Shared.Play(GameSound.Powerup);
        }
    }

    void Puff(Kart kart, bool grass)
    {
        if (Rng.NextDouble() > 0.4) return;
        var behind = kart.Position - new Vector(Math.Cos(kart.Heading), Math.Sin(kart.Heading)) * 14;
        DustPuffs.Add(new Dust { Position = behind + new Vector(Rng.Next(-4, 5), Rng.Next(-4, 5)), Grass = grass });
    }

    /// <summary>
    /// Scores 120 a place above last plus two a second under 90 s; out of time scores nothing.
    /// </summary>
    void End(bool dnf)
    {
        Finished = true;
        Dnf = dnf;
        Cutoff = null;
        if (dnf)
        {
            SoundPlayer.Shared.Play(GameSound.Lose);
            return;
        }
        Score = (4 - Place) * 120 + (int)Math.Max(0, 90 - RaceTime) * 2;
        if (Place == 1) Earned.Add(Achievement.SpeedRacer);
        SoundPlayer.Shared.Play(Place == 1 ? GameSound.Win : GameSound.Coin);
    }

    public BuddyPose Pose(int index)
    {
        var pose = new BuddyPose { Mouth = MouthStyle.Small };
        if (Finished && index == 0)
        {
            bool won = !Dnf && Place == 1;
            pose.Eyes = won ? EyeStyle.Happy : EyeStyle.Sad;
            pose.Mouth = won ? MouthStyle.Big : MouthStyle.Wavy;
            pose.Arms = won ? ArmStyle.Up : ArmStyle.Rest;
            return pose;
        }
        if (KartClock < Karts[index].BoostUntil)
        {
            pose.Eyes = EyeStyle.Squint;
            pose.Mouth = MouthStyle.Big;
        }
        pose.LookX = Math.Cos(Karts[index].Heading) > 0.3 ? 1 : Math.Cos(Karts[index].Heading) < -0.3 ? -1 : 0;
        return pose;
    }
}

/// <summary>The kart race, drawn in KartDrawing's layer order.</summary>
internal sealed class KartBoard(KartSession session) : PixelControl
{
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        var size = session.Arena;
        KartDrawing.Scenery(context, session, size);
        KartDrawing.Dust(context, session);
        KartDrawing.Karts(context, session);
        KartDrawing.Hud(context, session);
        KartDrawing.CountdownChip(context, session, size);
        KartDrawing.LapBannerText(context, session, size);
        KartDrawing.FinishCard(context, session, size);
    }
}
