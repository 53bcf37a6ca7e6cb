/*
 * Runs one round of the game in three stages: a picture is chosen by digit key, cells are painted
 * through Paint, PaintCell or Drag, and Complete launches confetti and sets the score before
 * Update hands over to Finish. Painted runs alongside the chosen picture's Cells and drives
 * Progress, Remaining and completion, while Smudges feeds NeatScore for the status line, titles
 * and final score. Layout members turn the picture's width and height into cell and swatch
 * rectangles, and Paint maps pointer positions back through the same geometry. Key presses, colour
 * choices and accepted paint taps call StartLoop, and Update calls StopLoop once every effect has
 * faded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The painting by numbers game, one picture at a time. A number sits in
/// each cell, a colour matches the number, and the player paints the page
/// picture.
/// </summary>
public sealed class PaintSession : GameSession
{
    /// <summary>
    /// Start moves Picking to Painting, and Complete moves Painting to Done.
    /// </summary>
    public enum Stage { Picking, Painting, Done }

    public sealed class Confetti
    {
        /// <summary>
        /// Moved by Update from Velocity each frame and dropped 3 seconds after Born.
        /// </summary>
        public Point Point;
        public Vector Velocity;
        public Color Color;
        public double Spin;
        /// <summary>
        /// Elapsed time at creation, which Update compares against to expire the piece.
        /// </summary>
        public double Born;
    }

    /// <summary>
    /// A short burst drawn at a painted cell's centre, removed 0.35 seconds after Born.
    /// </summary>
    public sealed class Pop
    {
        public Point Point;
        public Color Color;
        public double Born;
    }

    /// <summary>
    /// Settable, so the random source behind Uniform and the confetti colours can be replaced.
    /// </summary>
    internal Random Rng { get; set; } = Random.Shared;

    public Stage CurrentStage { get; private set; } = Stage.Picking;
    public int PictureIndex { get; private set; }
    public int Selected { get; private set; }
    public List<bool> Painted { get; private set; } = [];
    /// <summary>
    /// Maps a wrongly tapped cell index to the Elapsed time of its latest wrong tap; entries older
    /// than 0.45 seconds are dropped in Update.
    /// </summary>
    public Dictionary<int, double> Flashes { get; private set; } = [];
    public double DoneAt { get; private set; }
    public List<Confetti> ConfettiPieces { get; private set; } = [];
    public List<Pop> Pops { get; private set; } = [];
    /// <summary>
    /// Starts 10 seconds in the past, so Elapsed - PaintedAt is already well beyond the 0.3 second
    /// windows used by Settled and BuddyPose.
    /// </summary>
    public double PaintedAt { get; private set; } = -10;
    public List<PaintPicture> Pictures { get; private set; } = PaintPicture.All;
    // Each mistake is remembered as one cell and the colour aimed at it.
    // Repaints, and tapping the same cell with the same colour again,
    // never add another.
    public HashSet<int> Smudges { get; private set; } = [];
    private double lastWrongSound = -10;
    private double lastPaintSound = -10;

    public readonly Point PickerOrigin = new Point(42, 64);
    public readonly Size PickerTile = new Size(132, 168);
    public readonly double PickerGap = 10;
    public readonly Rect BackRect = new Rect(412, 16, 120, 32);
    public IReadOnlyList<string> PickerTitles { get { return Pictures.Select(picture => picture.Title).ToList(); } }

    /// <summary>
    /// Drops to the smaller text size if any one title is longer than 32 characters.
    /// </summary>
    public double PickerTitlePx { get { return PickerTitles.Any(title => title.Length > 32) ? 1.5 : 2.0; } }

    public PaintSession(MiniGame game) : base(game) { }

    /// <summary>
    /// Maps NextDouble's [0, 1) range linearly onto [low, high); for example, Uniform(220, 520)
    /// with 0.5 gives 370.
    /// </summary>
    private double Uniform(double low, double high)
    {
        return low + Rng.NextDouble() * (high - low);
    }

    /// <summary>
    /// The picture cards stand in rows of four from PickerOrigin, PickerGap apart.
    /// </summary>
    public Rect PickerRect(int index) => new(
        PickerOrigin.X + index % 4 * (PickerTile.Width + PickerGap),
        PickerOrigin.Y + index / 4 * (PickerTile.Height + PickerGap),
        PickerTile.Width, PickerTile.Height);

    private int? HoverTarget => TargetAt(Pointer);

    /// <summary>
    /// What a point is over: a picture card while picking, and while painting the back button (-1)
    /// or a swatch number. Null over anything else.
    /// </summary>
    private int? TargetAt(Point? pointer)
    {
        if (pointer is not { } point) return null;
        if (CurrentStage == Stage.Picking)
            return Enumerable.Range(0, Pictures.Count).Where(index => PickerRect(index).Contains(point)).Cast<int?>().FirstOrDefault();
        if (CurrentStage != Stage.Painting) return null;
        if (BackRect.Contains(point)) return -1;
        return Enumerable.Range(0, Picture.Colors.Length).Where(number => SwatchRect(number).Contains(point)).Cast<int?>().FirstOrDefault();
    }

    /// <summary>
    /// A tap picks a picture, goes back to the pictures, picks a colour, or starts a stroke on the
    /// grid.
    /// </summary>
    public override void Press(Point point)
    {
        StartLoop();
        if (CurrentStage == Stage.Picking)
        {
            if (TargetAt(point) is { } picture) Start(picture);
            return;
        }
        if (CurrentStage != Stage.Painting) return;
        switch (TargetAt(point))
        {
            case -1:
                CurrentStage = Stage.Picking;
                Painted = new List<bool>();
                SoundPlayer.Shared.Play(GameSound.Select, 0);
                break;
            case { } number:
                Choose(number);
                break;
            default:
                dragging = true;
                Paint(point);
                break;
        }
        MarkChanged();
    }

    private int? hovered;

    public void PointerHover(Point? point)
    {
        Pointer = point;
        int? now = HoverTarget;
        // Redraws only when the pointer moves onto a different target, not on every movement
        // within the same one.
        if (now != hovered)
        {
            hovered = now;
            MarkChanged();
        }
    }

    private bool Settled
    {
        get
        {
            // Done is excluded, so the loop keeps running through the celebration until Update
            // calls Finish.
            return CurrentStage != Stage.Done && ConfettiPieces.Count == 0 && Pops.Count == 0
                && Flashes.Count == 0 && Elapsed - PaintedAt > 0.3;
        }
    }

    public override string Status
    {
        get
        {
            if (CurrentStage != Stage.Picking) return $"Neatness {NeatScore(Smudges.Count)}/10";
            return null;
        }
    }

    public override string OverTitle
    {
        get
        {
            var score = NeatScore(Smudges.Count);
            // Only 0 or 1 smudges reach 10, and 7 or more smudges fall below 7.
            if (score >= 10) return "Masterpiece";
            if (score < 7) return "Messy but proud";
            return "Nice painting";
        }
    }

    public override bool BoardShowsScore { get { return true; } }

    public override string OverDetail
    {
        get
        {
            var smudges = Smudges.Count != 0
                ? $"{Smudges.Count} smudge{(Smudges.Count == 1 ? "" : "s")}"
                : "no smudges";
            return $"{Picture.Title}, {smudges}, neatness {NeatScore(Smudges.Count)}/10";
        }
    }

    public static int NeatScore(int smudges)
    {
        // Integer division costs one point per two smudges, with a floor of 2. For example, 3
        // smudges gives 10 - 1 = 9, and 16 or more gives 2.
        return Math.Max(2, 10 - smudges / 2);
    }

    public override Control Board()
    {
        return new PerfectPaintView(this);
    }

    public PaintPicture Picture
    {
        // Clamps PictureIndex to the last picture, in case the gallery is shorter than the stored
        // index.
        get { return Pictures[Math.Min(PictureIndex, Pictures.Count - 1)]; }
    }

    public double Progress
    {
        get
        {
            var numbered = Picture.Cells.Count(c => c.HasValue);
            if (numbered <= 0) return 0;
            // Counts only numbered cells that are painted. For example, 10 painted out of 40
            // numbered gives 0.25.
            return Picture.Cells.Zip(Painted).Count(pair => pair.First.HasValue && pair.Second) / (double)numbered;
        }
    }

    public int Remaining(int number)
    {
        // Painted is empty while picking, so this returns 0 until Start fills it.
        return Picture.Cells.Zip(Painted).Count(pair => pair.First == number && !pair.Second);
    }

    public override void Prepare()
    {
        // Refreshes the gallery for the current look only before the game begins, and leaves a
        // round already under way untouched.
        if (Phase != GamePhase.Ready) return;
        Pictures = PaintPicture.Gallery(this.Look);
        CurrentStage = Stage.Picking;
    }

    public override void SetUp()
    {
        Pictures = PaintPicture.Gallery(this.Look);
        CurrentStage = Stage.Picking;
        PictureIndex = 0;
        Painted = new List<bool>();
        Selected = 0;
        ConfettiPieces = new List<Confetti>();
        Pops = new List<Pop>();
        Flashes = new Dictionary<int, double>();
        Smudges = new HashSet<int>();
        DoneAt = 0;
        PaintedAt = -10;
        lastWrongSound = -10;
        lastPaintSound = -10;
        dragging = false;
        hovered = null;
    }

    public double CellSize
    {
        // Pixel aligned cells.
        get { return Math.Floor(Math.Min(404.0 / Picture.Height, 360.0 / Picture.Width)); }
    }

    public Point GridOrigin
    {
        get
        {
            var cell = CellSize;
            var height = cell * Picture.Height;
            var width = cell * Picture.Width;
            // Centres the grid in a 360 wide area starting at x 20 and a 440 tall area. With 18
            // pixel cells on a 20 by 20 picture, the origin is (20, 40).
            return new Point(20 + (360 - width) / 2.0, (440 - height) / 2.0);
        }
    }

    public Rect CellRect(int index)
    {
        var cell = CellSize;
        var origin = GridOrigin;
        var column = index % Picture.Width;
        var row = index / Picture.Width;
        return new Rect(origin.X + column * cell, origin.Y + row * cell, cell, cell);
    }

    public Rect SwatchRect(int number)
    {
        var colors = Picture.Colors.Length;
        // Swatches are at most 54 high and are centred in a 300 high column from y 72. Eight
        // colours give 37.5 each starting at 72, and four give 54 each starting at 114.
        var swatch = Math.Min(54.0, 300.0 / Math.Max(1, colors));
        var top = 72 + (300 - swatch * colors) / 2.0;
        return new Rect(412, top + number * swatch, 208, swatch - 6);
    }

    private void Start(int index)
    {
        PictureIndex = index;
        // Unnumbered cells start painted, so Painted.All can detect completion without special
        // cases.
        Painted = Picture.Cells.Select(c => c == null).ToList();
        Selected = 0;
        Flashes = new Dictionary<int, double>();
        Pops = new List<Pop>();
        Smudges = new HashSet<int>();
        CurrentStage = Stage.Painting;
        SoundPlayer.Shared.Play(GameSound.Select, 0);
    }

    /// <summary>Dragging paints, like you would with a pen.</summary>
    public override void Drag(Point point)
    {
        // Only paints while the dragging flag is set, and passes stroke so a drag never smudges.
        if (CurrentStage != Stage.Painting || !dragging) return;
        Paint(point, stroke: true);
    }

    private bool dragging;

    public override void Release(Point point)
    {
        dragging = false;
        // Drag strokes do not switch colour themselves, so the exhausted colour is replaced here
        // once the stroke ends.
        if (CurrentStage == Stage.Painting && Remaining(Selected) == 0)
        {
            MoveToNextColor();
            MarkChanged();
        }
    }

    /// <summary>
    /// Once a colour runs out the crayon moves on by itself. Colours with
    /// nothing left to paint are skipped.
    /// </summary>
    private void MoveToNextColor()
    {
        // Picks the lowest numbered colour with cells left, not the one after the current colour,
        // and leaves Selected unchanged when nothing remains.
        for (var number = 0; number < Picture.Colors.Length; number += 1)
        {
            if (Remaining(number) > 0)
            {
                Selected = number;
                return;
            }
        }
    }

    public override void KeyDown(GameKey key)
    {
        if (key.Kind != GameKeyKind.Character || !char.IsDigit(key.Char)) return;
        var number = key.Char - '0';
        StartLoop();
        switch (CurrentStage)
        {
            case Stage.Picking:
                // Digits 1 to 9 map to zero-based indexes, and '0' fails the lower bound and is
                // ignored.
                if (number >= 1 && number <= Pictures.Count) Start(number - 1);
                break;
            case Stage.Painting:
                if (number >= 1 && number <= Picture.Colors.Length) Choose(number - 1);
                break;
        }
    }

    public void Choose(int number)
    {
        StartLoop();
        Selected = number;
        // Each colour number gets its own select tone, wrapping after 8.
        SoundPlayer.Shared.Play(GameSound.Select, number % 8);
    }

    public void Paint(Point point, bool stroke = false)
    {
        var origin = GridOrigin;
        var cell = CellSize;
        // Math.Floor rather than a cast, so points just left of or above the grid give -1 and are
        // rejected instead of truncating to cell 0.
        var column = (int)Math.Floor((point.X - origin.X) / cell);
        var row = (int)Math.Floor((point.Y - origin.Y) / cell);
        if (column < 0 || column >= Picture.Width || row < 0 || row >= Picture.Height) return;
        PaintCell(row * Picture.Width + column, stroke);
    }

    public void PaintCell(int index, bool stroke = false)
    {
        if (CurrentStage != Stage.Painting || index < 0 || index >= Painted.Count) return;
        // Unnumbered and already painted cells ignore taps, so they can never smudge.
        if (Picture.Cells[index] is not int colorNumber || Painted[index]) return;
        // Dragging keeps the same colour going. Moving to another cell of a
        // different colour stops the stroke rather than bridging across it.
        if (colorNumber != Selected && stroke) return;

        StartLoop();
        if (colorNumber == Selected)
        {
            Painted[index] = true;
            PaintedAt = Elapsed;
            var where = CellRect(index);
            Pops.Add(new Pop { Point = where.Center, Color = Picture.Colors[colorNumber], Born = Elapsed });
            // A big sweep crosses many cells a frame. One tone per cell is a
            // mumble, so each stroke marches up a scale as it goes.
            if (Elapsed - lastPaintSound > 0.05)
            {
                lastPaintSound = Elapsed;
                // For example, colour 1 at Elapsed 2.0 plays tone (2 + 14) % 8 = 0. The tone rises
                // with time and is limited to one every 0.05 seconds.
                SoundPlayer.Shared.Play(GameSound.Point, (colorNumber * 2 + (int)(Elapsed * 7)) % 8);
            }

            if (Remaining(colorNumber) == 0)
            {
                SoundPlayer.Shared.Play(GameSound.Correct, 0);
                // Switching colour mid-stroke would break the drag's one-colour rule, so strokes
                // leave it to Release.
                if (!stroke) MoveToNextColor();
            }
            if (Painted.All(item => item)) Complete();
        }
        else
        {
            Flashes[index] = Elapsed;
            // Remembered per cell and colour, so repainting and going back
            // to the same wrong colour again never makes another mark, and
            // a tap or a drag across the same cell each count once.
            Smudges.Add(index * 64 + Selected);
            // Smudges are still recorded when taps come quickly, but the wrong sound plays at most
            // once every 0.25 seconds.
            var mistake = Elapsed - lastWrongSound > 0.25;
            if (mistake)
            {
                lastWrongSound = Elapsed;
                SoundPlayer.Shared.Play(GameSound.Wrong, 0);
            }
        }
    }

    private void Complete()
    {
        CurrentStage = Stage.Done;
        DoneAt = Elapsed;
        // Clearing dragging stops further Drag calls from painting once the picture is done.
        dragging = false;
        GameProgress.Shared.FinishPainting(Picture.Id);
        Score = NeatScore(Smudges.Count);
        SoundPlayer.Shared.Play(GameSound.Win, 0);
        // Confetti colours are the picture's own colours plus three fixed extras.
        var colors = Picture.Colors.Concat(new[] { Arcade.Accent, ColorExtensions.Hex(0xF0C24Au), ColorExtensions.Hex(0xF29186u) }).ToArray();
        for (var i = 0; i < 90; i += 1)
        {
            // Angles run from -0.85π to -0.15π, within 63 degrees of straight up, since screen y
            // grows downward.
            var upward = Uniform(-Math.PI * 0.85, -Math.PI * 0.15);
            var speed = Uniform(220, 520);
            ConfettiPieces.Add(new Confetti
            {
                Point = new Point(Uniform(120, 520), 440),
                Velocity = new Vector(Math.Cos(upward) * speed, Math.Sin(upward) * speed),
                Color = colors[Rng.Next(colors.Length)],
                Spin = Uniform(-10, 10),
                Born = Elapsed,
            });
        }
    }

    public override void Update(double dt)
    {
        foreach (var piece in ConfettiPieces)
        {
            piece.Point = new Point(piece.Point.X + piece.Velocity.X * dt, piece.Point.Y + piece.Velocity.Y * dt);
            // Horizontal speed decays by 0.8 per second, while 420 pixels per second squared of
            // gravity pulls pieces back down.
            piece.Velocity = new Vector(piece.Velocity.X * (1 - dt * 0.8), piece.Velocity.Y + 420 * dt);
        }
        ConfettiPieces.RemoveAll(p => Elapsed - p.Born > 3);
        Pops.RemoveAll(p => Elapsed - p.Born > 0.35);
        // Rebuilt as a new dictionary rather than edited while being enumerated.
        Flashes = Flashes.Where(pair => Elapsed - pair.Value < 0.45).ToDictionary(pair => pair.Key, pair => pair.Value);
        // After 2.8 seconds of celebration the remaining confetti is cleared and the round ends,
        // slightly before the 3 second confetti lifetime runs out.
        if (CurrentStage == Stage.Done && Elapsed - DoneAt > 2.8)
        {
            ConfettiPieces = new List<Confetti>();
            Finish();
        }
        else if (Settled) StopLoop();
    }

    public BuddyPose BuddyPose()
    {
        var pose = new BuddyPose();
        // Checked in priority order: finished, then a wrong tap in the last 0.4 seconds, then a
        // correct paint in the last 0.3 seconds, then idle.
        if (CurrentStage == Stage.Done)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Arms = ArmStyle.High;
            pose.Blush = true;
            // Alternates between -1 and 0 every eighth of a second, making the buddy bounce.
            pose.BodyShift = (int)(Elapsed * 8) % 2 == 0 ? -1 : 0;
        }
        else if (Flashes.Count > 0 && Elapsed - Flashes.Values.Max() < 0.4)
        {
            pose.Eyes = EyeStyle.Squint;
            pose.Mouth = MouthStyle.Wavy;
        }
        else if (Elapsed - PaintedAt < 0.3)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Smile;
            pose.RaiseRight = true;
        }
        else
        {
            pose.Mouth = MouthStyle.Smile;
            pose.LookX = -1;
        }
        return pose;
    }
}
