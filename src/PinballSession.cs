/*
 * Runs one game of critter pinball as a state machine over PinballStage. Press on the critter
 * starts Pulling, Drag and Update stretch it from Anchor, and Release turns the pull into an
 * opposite velocity and starts Rolling. Each Update expires popups and sparks, respawns and drifts
 * targets, then ends the game once endAt has passed, or else advances the current stage. Roll
 * sub-steps the motion through edge, window and target collisions until the critter slows to a
 * stop. Shot and Heat, derived from Flicks and Stage, scale target size, respawn delay and drift
 * speed, so the arena escalates as flicks are spent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Critter Pinball: stretch and flick the critter into targets, five flicks per game plus earned bonus flicks.</summary>
public sealed class PinballSession : GameSession
{
    public const int FlicksPerGame = 5;
    public const int TargetCount = 5;
    /// <summary>
    /// Caps the combo multiplier: from the eighth hit in one flick onward each hit scores as if the
    /// combo were 8.
    /// </summary>
    public const int TopCombo = 8;
    public const int LitBonus = 3;
    public const int GreatScore = 2000;
    public const int MaxBonusFlicks = 2;
    /// <summary>
    /// A flick that ends with at least this combo earns a bonus flick, up to MaxBonusFlicks per
    /// game.
    /// </summary>
    public const int ExtraFlickCombo = 4;

    public enum PinballStage { Aiming, Pulling, Rolling }

    /// <summary>
    /// RespawnAt non-null means the target was hit and is hidden until that time; Born starts a 0.3
    /// s window in which a fresh target can't be hit, and Drift is its velocity per second, default
    /// when it stands still.
    /// </summary>
    public record struct Target(Point Center, double Born, double? RespawnAt, double Hue, Vector Drift = default);

    public record struct Spark(Point Point, Vector Velocity, double Time, Color Color);

    public readonly record struct Popup(string Text, Point Point, double Time, int Combo);

    private Point position;
    private Vector velocity;
    /// <summary>
    /// Time at which Update finishes the game; set once the last flick stops, and it also blocks
    /// new presses.
    /// </summary>
    private double? endAt;
    /// <summary>
    /// Indexes of windows the critter overlapped at launch, which BounceWindows lets it pass
    /// through until it has moved clear of each one.
    /// </summary>
    private HashSet<int> ignored = new();
    /// <summary>
    /// Time of the last thud sound, so that bounces within 0.06 s of each other play only one thud.
    /// </summary>
    private double lastBounce = -10;

    public PinballStage Stage { get; private set; }
    public Random Rng { get; set; } = new();
    public Point Position => position;
    public Vector Velocity => velocity;
    public Point Anchor { get; private set; }
    public double Spin { get; private set; }
    public List<Target> Targets { get; private set; } = new();
    public List<Spark> Sparks { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();
    public Dictionary<int, double> Glows { get; private set; } = new();
    public double DizzyUntil { get; private set; } = -1;
    public Dictionary<WallSide, double> EdgeFlash { get; private set; } = new();
    public string ShoutText { get; private set; } = "";
    public double ShoutTime { get; private set; } = -10;
    public int Flicks { get; private set; }
    public int Combo { get; private set; }
    public int BestCombo { get; private set; }
    public int? Lit { get; private set; }
    public int LitHits { get; private set; }
    public int BonusFlicks { get; private set; }
    public int TotalFlicks => FlicksPerGame + BonusFlicks;

    /// <summary>
    /// While Aiming the shown flick is the next one (Flicks + 1); while Rolling, Flicks has already
    /// counted it, and Math.Min keeps the number from passing TotalFlicks.
    /// </summary>
    public override string Status => Stage == PinballStage.Rolling && Combo > 0
        ? $"Flick {Math.Min(Flicks + (Stage != PinballStage.Rolling ? 1 : 0), TotalFlicks)}/{TotalFlicks}  ·  Combo x{Combo}"
        : $"Flick {Math.Min(Flicks + (Stage != PinballStage.Rolling ? 1 : 0), TotalFlicks)}/{TotalFlicks}";
    public override string OverTitle => Score < GreatScore ? "Out of flicks" : "Great flicking";

    public override string? OverDetail
    {
        get
        {
            var parts = new List<string>();
            if (BestCombo >= 2) parts.Add($"Best combo x{BestCombo}");
            if (LitHits > 0) parts.Add($"{LitHits} lit target{(LitHits == 1 ? "" : "s")}");
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public override Control Board() => new PinballBoard(this);

    public double Top => 76;
    public double Radius => Cell * 6;
    public bool IsDizzy => Elapsed < DizzyUntil;
    public Vector Pull => new Vector(position.X - Anchor.X, position.Y - Anchor.Y);
    public bool IsEnding => endAt.HasValue;
    /// <summary>Escalation shot index (0-4), the aiming flick the pull is about to play.</summary>
    public int Shot => Math.Min(FlicksPerGame - 1, Math.Max(0, Stage == PinballStage.Rolling ? Flicks - 1 : Flicks));
    /// <summary>0 at the first shot, 1 at the last: how hot the arena has got.</summary>
    public double Heat => Shot / (double)(FlicksPerGame - 1);
    /// <summary>
    /// Shrinks from 5 cells at Heat 0 to 3 cells at Heat 1, held between 16 and 32 px; with Cell 6
    /// that is 30 px on the first shot and 18 px on the last.
    /// </summary>
    public double TargetRadius => Math.Min(32, Math.Max(16, Cell * (5.0 - 2.0 * Heat)));
    public double RespawnDelay => 0.7 + 0.8 * Heat;
    /// <summary>
    /// Targets stand still for shots 0 and 1, then drift at 5, 10 and 15 cells per second on shots
    /// 2, 3 and 4.
    /// </summary>
    public double DriftSpeed => Shot < 2 ? 0 : Cell * (Shot - 1) * 5;
    public double MaxPull => Cell * 24;

    public PinballSession(MiniGame game) : base(game) { }

    private Point StartPoint()
    {
        // Clamps the start point so the critter sits at least two cells inside the arena edges; y
        // is lifted seven cells above FenneFenStart and kept below the Top band.
        double x = Math.Min(Math.Max(FenneFenStart.X, Radius + Cell * 2), Arena.Width - Radius - Cell * 2);
        double y = Math.Min(Math.Max(FenneFenStart.Y - Cell * 7, Top + Radius + Cell * 2), Arena.Height - Radius - Cell * 2);
        return new Point(x, y);
    }

    public override void Prepare()
    {
        if (Phase != GamePhase.Setup) return;
        position = StartPoint();
        if (Targets.Count == 0)
        {
            for (int i = 0; i < TargetCount; i++) Targets.Add(new Target(new Point(Arena.Width * (i + 1) / 6.0, Arena.Height * 0.4), -1, null, i / (double)TargetCount));
            for (int i = 0; i < Targets.Count; i++) Targets[i] = Targets[i] with { Center = FreeSpot() };
        }
    }

    public override void SetUp()
    {
        // Position is reset before the targets are placed, because FreeSpot keeps new targets away
        // from the critter's current position.
        position = StartPoint();
        velocity = default;
        Spin = 0;
        Stage = PinballStage.Aiming;
        Flicks = 0;
        BonusFlicks = 0;
        Combo = 0;
        BestCombo = 0;
        Sparks = new List<Spark>();
        Popups = new List<Popup>();
        Glows = new Dictionary<int, double>();
        EdgeFlash = new Dictionary<WallSide, double>();
        DizzyUntil = -1;
        ignored = new HashSet<int>();
        endAt = null;
        lastBounce = -10;
        ShoutText = "";
        ShoutTime = -10;
        LitHits = 0;
        // A fresh list is filled one target at a time, so each FreeSpot call keeps away only from
        // the targets already added.
        Targets = new List<Target>();
        for (int i = 0; i < TargetCount; i++)
        {
            var center = FreeSpot();
            Targets.Add(new Target(center, -1, null, i / (double)TargetCount));
        }
        Lit = Rng.Next(TargetCount);
    }

    private void Relight(int after)
    {
        // Picks a new lit target other than the one just hit, preferring targets that are not
        // waiting to respawn; with only one target Lit becomes null.
        var unlit = Enumerable.Range(0, Targets.Count).Where(i => i != after && !Targets[i].RespawnAt.HasValue).ToList();
        if (unlit.Count > 0) Lit = DeskRandom.Pick(Rng, unlit);
        else
        {
            var others = Enumerable.Range(0, Targets.Count).Where(i => i != after).ToList();
            Lit = others.Count > 0 ? DeskRandom.Pick(Rng, others) : null;
        }
    }

    private Vector NewDrift()
    {
        double speed = DriftSpeed;
        if (speed <= 0) return default;
        double angle = DeskRandom.Range(Rng, 0, Math.PI * 2);
        return new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed);
    }

    private void Announce()
    {
        string[] words = { "", "Smaller targets", "Targets on the move", "Faster targets", "Last flick" };
        if (Shot >= words.Length || words[Shot].Length == 0) return;
        // "Last flick" is shown only when the coming flick really is the last, since Shot stays at
        // 4 through any bonus flicks.
        if (Shot == words.Length - 1 && Flicks + 1 < TotalFlicks) return;
        ShoutText = words[Shot];
        ShoutTime = Elapsed;
        SoundPlayer.Shared.Play(GameSound.Go);
        // Every target gets a new random drift at the current DriftSpeed, so the escalation takes
        // effect on targets already on the board.
        for (int i = 0; i < Targets.Count; i++) Targets[i] = Targets[i] with { Drift = NewDrift() };
    }

    private Point FreeSpot()
    {
        double clearance = TargetRadius + Cell * 6;
        var fallback = new Point(Arena.Width / 2, (Top + Arena.Height) / 2);
        // Relaxes its rules by attempt: windows are avoided for the first 60 tries, keeping 18
        // cells from the critter for the first 70, and keeping 16 cells from live targets for the
        // first 75. From attempt 75 on, every candidate passes, so fallback is always a real
        // candidate and an unblocked one is returned at once.
        for (int attempt = 0; attempt < 80; attempt++)
        {
            var candidate = new Point(
                DeskRandom.Range(Rng, clearance, Math.Max(clearance + 1, Arena.Width - clearance)),
                DeskRandom.Range(Rng, Top + clearance, Math.Max(Top + clearance + 1, Arena.Height - clearance)));
            bool blocked = Enumerable.Any(WindowRects, rect => rect.Inflate(TargetRadius + Cell * 3).Contains(candidate));
            if (blocked && attempt < 60) continue;
            if (DeskPx.Hypot(candidate.X - position.X, candidate.Y - position.Y) < Cell * 18 && attempt < 70) continue;
            if (Targets.Any(t => !t.RespawnAt.HasValue && DeskPx.Hypot(t.Center.X - candidate.X, t.Center.Y - candidate.Y) < Cell * 16) && attempt < 75) continue;
            fallback = candidate;
            if (!blocked) return candidate;
        }
        return fallback;
    }

    public override void Press(Point point)
    {
        if (Stage != PinballStage.Aiming || endAt != null) return;
        // The critter's hit box is widened by four cells on each side so the press need not land
        // exactly on the sprite.
        var critter = BuddySprite.HitBox(position, Cell).Inflate(Cell * 4);
        if (!critter.Contains(point)) return;
        Stage = PinballStage.Pulling;
        // Anchor is the rest point the pull is measured from; Release flings the critter away from
        // it.
        Anchor = position;
        SoundPlayer.Shared.Play(GameSound.Select);
    }

    public override void Drag(Point point)
    {
        if (Stage != PinballStage.Pulling) return;
        Stretch(point);
    }

    private void Stretch(Point point)
    {
        double dx = point.X - Anchor.X, dy = point.Y - Anchor.Y;
        double length = DeskPx.Hypot(dx, dy);
        // Scales the pull back along its direction to MaxPull, then keeps the critter inside the
        // arena, which may shorten the pull further.
        if (length > MaxPull) { dx *= MaxPull / length; dy *= MaxPull / length; }
        double x = Math.Min(Math.Max(Anchor.X + dx, Radius), Arena.Width - Radius);
        double y = Math.Min(Math.Max(Anchor.Y + dy, Top + Radius), Arena.Height - Radius);
        position = new Point(x, y);
    }

    public override void Release(Point point)
    {
        if (Stage != PinballStage.Pulling) return;
        Stretch(point);
        var pull = Pull;
        double length = DeskPx.Hypot(pull.X, pull.Y);
        // A pull of three cells or less is treated as a cancel: the critter snaps back and no
        // flick is used.
        if (length <= Cell * 3) { position = Anchor; Stage = PinballStage.Aiming; return; }
        // Speed grows linearly with pull length; in a 1920x1080 arena the full-pull speed is
        // max(1500, 1080 * 2.4) = 2592 px/s, so a half pull gives 1296 px/s.
        double speed = Math.Max(1500, Math.Min(Arena.Width, Arena.Height) * 2.4) * (length / MaxPull);
        velocity = new Vector(-pull.X / length * speed, -pull.Y / length * speed);
        Stage = PinballStage.Rolling;
        Flicks += 1;
        Combo = 0;
        // Windows the critter already overlaps at launch are ignored, so the flick is not pushed
        // out of or trapped in them.
        ignored = new HashSet<int>(Enumerable.Range(0, WindowRects.Count).Where(i => Overlaps(WindowRects[i])));
        SoundPlayer.Shared.Play(GameSound.Boing);
        SoundPlayer.Shared.Play(SoundEffect.Whoosh);
    }

    private bool Overlaps(Rect rect)
    {
        // Clamps the centre to the rectangle to find its nearest point; the circle overlaps if
        // that point is closer than Radius.
        double nx = Math.Min(Math.Max(position.X, rect.Left), rect.Right);
        double ny = Math.Min(Math.Max(position.Y, rect.Top), rect.Bottom);
        return DeskPx.Hypot(position.X - nx, position.Y - ny) < Radius;
    }

    public override void Update(double dt)
    {
        double step = dt;
        Popups.RemoveAll(p => Elapsed - p.Time > 1.1);
        UpdateSparks(step);
        RespawnTargets();
        DriftTargets(step);
        // The end check runs after the visual updates, so sparks, popups and targets keep moving
        // during the 1.4 s before Finish.
        if (endAt is double at && Elapsed >= at)
        {
            SoundPlayer.Shared.Play(Score >= GreatScore ? GameSound.Great : GameSound.Fireworks);
            Finish();
            return;
        }
        switch (Stage)
        {
            case PinballStage.Aiming:
                // After a stop the spin left over from rolling decays while dizzy; once dizziness
                // ends it snaps to 0.
                Spin = IsDizzy ? Spin * Math.Exp(-4 * dt) : 0;
                break;
            case PinballStage.Pulling:
                // Re-stretches toward the current pointer each frame, so the pull stays current
                // even between Drag events.
                if (Pointer is { } p) Stretch(p);
                break;
            case PinballStage.Rolling:
                Roll(step);
                break;
        }
    }

    private void Roll(double step)
    {
        double distance = DeskPx.Hypot(velocity.X, velocity.Y) * step;
        // Splits the frame into 3 to 12 sub-steps of about half a radius of travel each, so fast
        // flicks do not skip over targets or window edges; for example, 2000 px/s over 1/60 s is
        // 33 px, which with Radius 24 gives ceil(33 / 12) = 3 steps.
        int parts = Math.Min(12, Math.Max(3, (int)Math.Ceiling(distance / Math.Max(1, Radius * 0.5))));
        double sub = step / parts;
        for (int p = 0; p < parts; p++)
        {
            position = new Point(position.X + velocity.X * sub, position.Y + velocity.Y * sub);
            BounceEdges();
            BounceWindows();
            HitTargets();
        }
        double speed = DeskPx.Hypot(velocity.X, velocity.Y);
        // Slows the critter by exponential drag plus a constant six cells per second of friction,
        // keeping the direction and never going below zero.
        double next = Math.Max(0, speed * Math.Exp(-1.1 * step) - Cell * 6 * step);
        if (speed > 0) velocity = new Vector(velocity.X * next / speed, velocity.Y * next / speed);
        Spin += next * step * 0.9;
        // Below five cells per second the flick is over: the critter stops and turns dizzy for 1.5
        // s.
        if (next < Cell * 5)
        {
            velocity = default;
            Stage = PinballStage.Aiming;
            // Spin only grows while rolling, so after the modulo it lies in 0-360, and this maps
            // it to -180..180 for the dizzy unwind.
            Spin %= 360;
            if (Spin > 180) Spin -= 360;
            DizzyUntil = Elapsed + 1.5;
            SoundPlayer.Shared.Play(SoundEffect.Bonk);
            if (Combo >= 3) Popups.Add(new Popup($"Combo x{Combo}", new Point(position.X, position.Y - Cell * 12), Elapsed, Combo));
            if (Combo >= ExtraFlickCombo && BonusFlicks < MaxBonusFlicks)
            {
                BonusFlicks += 1;
                ShoutText = "Extra flick";
                ShoutTime = Elapsed;
                SoundPlayer.Shared.Play(GameSound.Win);
            }
            else if (Flicks < TotalFlicks) Announce();
            // Runs after any bonus flick has raised TotalFlicks, so earning one on the last flick
            // keeps the game going.
            if (Flicks >= TotalFlicks) endAt = Elapsed + 1.4;
        }
    }

    private void BounceEdges()
    {
        double x = position.X, y = position.Y, vx = velocity.X, vy = velocity.Y;
        // Each edge clamps the centre back inside and sets the velocity to point inward at 90%
        // speed; Math.Abs keeps a repeat contact in a later sub-step from flipping the velocity
        // back out.
        if (x < Radius) { x = Radius; vx = Math.Abs(vx) * 0.9; Bump(WallSide.Left); }
        else if (x > Arena.Width - Radius) { x = Arena.Width - Radius; vx = -Math.Abs(vx) * 0.9; Bump(WallSide.Right); }
        if (y < Top + Radius) { y = Top + Radius; vy = Math.Abs(vy) * 0.9; Bump(WallSide.Top); }
        else if (y > Arena.Height - Radius) { y = Arena.Height - Radius; vy = -Math.Abs(vy) * 0.9; Bump(WallSide.Bottom); }
        position = new Point(x, y);
        velocity = new Vector(vx, vy);
    }

    private void Bump(WallSide side)
    {
        EdgeFlash[side] = Elapsed;
        BounceSound();
    }

    private void BounceSound()
    {
        if (Elapsed - lastBounce <= 0.06) return;
        lastBounce = Elapsed;
        SoundPlayer.Shared.Play(GameSound.Thud);
    }

    private void BounceWindows()
    {
        for (int i = 0; i < WindowRects.Count; i++)
        {
            var rect = WindowRects[i];
            double nx = Math.Min(Math.Max(position.X, rect.Left), rect.Right);
            double ny = Math.Min(Math.Max(position.Y, rect.Top), rect.Bottom);
            double dx = position.X - nx, dy = position.Y - ny;
            double gap = DeskPx.Hypot(dx, dy);
            // An ignored window stops being ignored once the critter is a full radius away from
            // it, so it blocks the critter from then on.
            if (ignored.Contains(i))
            {
                if (gap >= Radius) ignored.Remove(i);
                continue;
            }
            if (gap >= Radius) continue;
            Vector normal;
            // The normal points from the rectangle's nearest point to the centre; if the centre is
            // inside the rectangle, the side it is closest to is used instead.
            if (gap > 0.001) normal = new Vector(dx / gap, dy / gap);
            else
            {
                double[] sides = { position.X - rect.Left, rect.Right - position.X, position.Y - rect.Top, rect.Bottom - position.Y };
                double lowest = sides.Min();
                normal = lowest == sides[0] ? new Vector(-1, 0) : lowest == sides[1] ? new Vector(1, 0) : lowest == sides[2] ? new Vector(0, -1) : new Vector(0, 1);
            }
            double push = Radius - gap;
            position = new Point(position.X + normal.X * push, position.Y + normal.Y * push);
            double into = velocity.X * normal.X + velocity.Y * normal.Y;
            // Reflects only velocity heading into the window, at 93% speed, so a critter already
            // moving away after the push-out is not bounced back in.
            if (into < 0)
            {
                velocity = new Vector((velocity.X - 2 * into * normal.X) * 0.93, (velocity.Y - 2 * into * normal.Y) * 0.93);
                Glows[i] = Elapsed;
                BounceSound();
                SoundPlayer.Shared.Play(GameSound.Boing, 1);
            }
        }
    }

    private void HitTargets()
    {
        for (int i = 0; i < Targets.Count; i++)
        {
            var target = Targets[i];
            // Skips hidden targets and those born within the last 0.3 s, so a fresh respawn can't
            // be hit in the frame it appears.
            if (target.RespawnAt.HasValue || Elapsed - target.Born <= 0.3) continue;
            if (DeskPx.Hypot(position.X - target.Center.X, position.Y - target.Center.Y) >= Radius + TargetRadius) continue;
            Combo += 1;
            BestCombo = Math.Max(BestCombo, Combo);
            bool wasLit = Lit == i;
            // Points are 100 times the capped combo, tripled on the lit target: the fourth hit of
            // a flick on a lit target scores 100 * 4 * 3 = 1200, and a tenth unlit hit scores 100
            // * 8 = 800.
            int pts = 100 * Math.Min(Combo, TopCombo) * (wasLit ? LitBonus : 1);
            Score += pts;
            string word = wasLit ? $"Lit +{pts}" : Combo > 1 ? $"+{pts} x{Combo}" : $"+{pts}";
            // A lit hit's popup carries a combo of at least 3.
            Popups.Add(new Popup(word, new Point(target.Center.X, target.Center.Y - TargetRadius - Cell * 3), Elapsed, wasLit ? Math.Max(3, Combo) : Combo));
            if (wasLit)
            {
                LitHits += 1;
                Relight(i);
                SoundPlayer.Shared.Play(GameSound.Correct);
            }
            SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Combo + 1));
            if (Combo >= 3) SoundPlayer.Shared.Play(GameSound.Note, Math.Min(7, Combo));
            var burst = wasLit ? Arcade.Gold : DeskPx.TargetColor(target.Hue);
            // Sixteen sparks burst evenly around the circle, and every third one is white.
            for (int k = 0; k < 16; k++)
            {
                double angle = k / 16.0 * Math.PI * 2;
                double speed = DeskRandom.Range(Rng, 150, 340) * Math.Max(0.8, Cell / 6);
                Sparks.Add(new Spark(target.Center, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed), Elapsed, k % 3 == 0 ? Colors.White : burst));
            }
            // Hiding the target until RespawnAt keeps it from scoring again in later sub-steps of
            // the same flick.
            Targets[i] = target with { RespawnAt = Elapsed + RespawnDelay };
        }
    }

    private void DriftTargets(double step)
    {
        double clearance = TargetRadius + Cell * 6;
        for (int i = 0; i < Targets.Count; i++)
        {
            var target = Targets[i];
            if (target.RespawnAt.HasValue || target.Drift == default) continue;
            double cx = target.Center.X + target.Drift.X * step;
            double cy = target.Center.Y + target.Drift.Y * step;
            var drift = target.Drift;
            // Each arena edge clamps the target and makes that drift component point back inward.
            if (cx < clearance) { cx = clearance; drift = drift.WithX(Math.Abs(drift.X)); }
            if (cx > Arena.Width - clearance) { cx = Arena.Width - clearance; drift = drift.WithX(-Math.Abs(drift.X)); }
            if (cy < Top + clearance) { cy = Top + clearance; drift = drift.WithY(Math.Abs(drift.Y)); }
            if (cy > Arena.Height - clearance) { cy = Arena.Height - clearance; drift = drift.WithY(-Math.Abs(drift.Y)); }
            target.Center = new Point(cx, cy);
            target.Drift = drift;
            double margin = TargetRadius + Cell * 3;
            foreach (var rect in WindowRects)
            {
                var expanded = rect.Inflate(margin);
                // Acts only when this move carried the centre into the window's margin; Targets[i]
                // still holds the previous centre, so the move is undone and one drift component
                // flips.
                if (!expanded.Contains(target.Center) || expanded.Contains(Targets[i].Center)) continue;
                target.Center = Targets[i].Center;
                // If the old centre was within the window's horizontal span, the target came in
                // from above or below and the vertical drift flips; otherwise the horizontal one
                // does.
                bool horizontal = Targets[i].Center.X > expanded.Left && Targets[i].Center.X < expanded.Right;
                target.Drift = horizontal ? target.Drift.WithY(-target.Drift.Y) : target.Drift.WithX(-target.Drift.X);
            }
            Targets[i] = target;
        }
    }

    private void RespawnTargets()
    {
        for (int i = 0; i < Targets.Count; i++)
            if (Targets[i].RespawnAt is double at && Elapsed >= at)
            {
                var center = FreeSpot();
                // Setting Born to now starts the 0.3 s no-hit window, and the new drift follows
                // the current Heat.
                Targets[i] = Targets[i] with { RespawnAt = null, Center = center, Born = Elapsed, Drift = NewDrift() };
            }
    }

    private void UpdateSparks(double step)
    {
        Sparks.RemoveAll(s => Elapsed - s.Time > 0.6);
        for (int i = 0; i < Sparks.Count; i++)
        {
            var spark = Sparks[i];
            // Sparks lose 7% of their speed on each update and move with the damped velocity.
            var velocity = spark.Velocity * 0.93;
            Sparks[i] = spark with { Velocity = velocity, Point = new Point(spark.Point.X + velocity.X * step, spark.Point.Y + velocity.Y * step) };
        }
    }

    /// <summary>
    /// Places a target visible and still, with no pending respawn.
    /// </summary>
    public void PlaceTarget(int index, Point center, double born = -1) => Targets[index] = Targets[index] with { Center = center, Born = born, RespawnAt = null, Drift = default };
    public void LightTarget(int? index) => Lit = index;

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Phase == GamePhase.Setup) { pose.Mouth = MouthStyle.Smile; return pose; }
        switch (Stage)
        {
            case PinballStage.Pulling:
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Small;
                pose.Arms = ArmStyle.Up;
                var p = Pull;
                // The critter looks opposite to the pull, toward where the flick will send it,
                // with a one-cell dead zone.
                pose.LookX = p.X > Cell ? -1 : p.X < -Cell ? 1 : 0;
                pose.LookY = p.Y > Cell ? -1 : p.Y < -Cell ? 1 : 0;
                break;
            case PinballStage.Rolling:
                pose.Eyes = Combo > 0 ? EyeStyle.Sparkle : EyeStyle.X;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.Up;
                pose.Legs = LegStyle.Dangle;
                // Alternates the leg swing every tenth of a second of Elapsed.
                pose.LegSwing = (int)(Elapsed * 10) % 2 == 0 ? 1 : -1;
                break;
            case PinballStage.Aiming:
                if (Phase == GamePhase.Over) { pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Smile; }
                else if (IsDizzy) { pose.Eyes = EyeStyle.Dizzy; pose.Mouth = MouthStyle.Wavy; }
                else { pose.Eyes = EyeStyle.Open; pose.Mouth = MouthStyle.Smile; pose.RaiseRight = (int)(Elapsed * 2) % 2 == 0; }
                break;
        }
        return pose;
    }
}
