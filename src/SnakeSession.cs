/*
 * Runs one round of a grid snake game. Keys queue turns, and Update adds dt over Interval to
 * Progress and calls Advance once for each whole step. Advance moves the head, checks it against
 * the walls, the body and solid bushes, and calls Eat when the head lands on Food. Eat raises
 * Score and the pending growth, spawns hearts and popups, grows bushes up to BushTarget and places
 * a new berry. Previous keeps the body as it was before the last step, so SmoothPoint can draw
 * each segment partway between ticks. After a crash, Update only ages the effects and DeathAge,
 * then calls Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Axolotl;
using AxolotlArt;

namespace FenneFen;

/// <summary>
/// Axo goes exploring.  The pixel work lives in SnakePixels.cs so this file stays about what matters:
/// the direction queue (which lets you plot up to three turns inside one tick), the growth bank, the poof.
/// </summary>
public sealed class SnakeSession : GameSession
{
    public readonly record struct Cell(int X, int Y);

    public enum Heading { Up, Down, Left, Right }

    public static int Dx(Heading heading) => heading switch
    {
        Heading.Left => -1,
        Heading.Right => 1,
        _ => 0,
    };

    public static int Dy(Heading heading) => heading switch
    {
        Heading.Up => -1,
        Heading.Down => 1,
        _ => 0,
    };

    /// <summary>
    /// True only for a reversing pair, because both offsets must negate: Up (0,-1) against Down
    /// (0,1) matches, while Left against Left or Left against Up does not.
    /// </summary>
    public static bool Opposite(Heading heading, Heading other) =>
        Dx(heading) == -Dx(other) && Dy(heading) == -Dy(other);

    public readonly double Tile = 20;
    public readonly int Columns = 32;
    public readonly int Rows = 22;
    /// <summary>
    /// Head first: Body[0] is the head and the last entry is the tail.
    /// </summary>
    public List<Cell> Body { get; private set; } = new();
    /// <summary>
    /// Index-aligned with Body after each step, so Previous[i] is the cell that Body[i] is sliding
    /// in from.
    /// </summary>
    public List<Cell> Previous { get; private set; } = new();
    public Heading Direction { get; private set; } = Heading.Right;
    public Cell Food { get; private set; } = new(20, 11);
    public double FoodAge { get; private set; }
    /// <summary>
    /// The fraction of the current step already elapsed; it stays below 1 once Update's loop has
    /// run.
    /// </summary>
    public double Progress { get; private set; }
    public bool Crashed { get; private set; }
    public double Clock { get; private set; }
    private List<Heading> queue = new();
    /// <summary>
    /// Segments still owed: each step taken while this is above zero keeps the tail instead of
    /// dropping it.
    /// </summary>
    private int growth;
    /// <summary>
    /// The highest speed tier already announced, so each "Faster" banner appears only once.
    /// </summary>
    private int speedTier;
    public int Growth => growth;
    public IReadOnlyList<Heading> Queue => queue;

    internal System.Nullable<Look> LookOverride { get; set; }
    public override Look Look => LookOverride ?? base.Look;
    public List<Heart> Hearts { get; private set; } = new();
    public List<Popup> Popups { get; private set; } = new();
    /// <summary>
    /// Starts high so the round opens long after any munch; Eat sets it back to 0.
    /// </summary>
    public double MunchAge { get; private set; } = 9;

    // The growths that dress the course.  Each one ages from the moment it sprouted, and once it
    // has sprouted the snake can no longer pass through it.
    public List<Cell> Bushes { get; private set; } = new();
    /// <summary>
    /// Parallel to Bushes: BushAges[i] is the age of Bushes[i], and the two lists only ever grow
    /// together.
    /// </summary>
    public List<double> BushAges { get; private set; } = new();
    /// <summary>
    /// The internal setter lets a fixed generator replace the shared one.
    /// </summary>
    internal Random Rng { get; set; } = Random.Shared;

    /// <summary>
    /// Counts owed segments as well, so a length of 18 with 2 still owed already shows "What a
    /// line".
    /// </summary>
    public override string OverTitle => Body.Count + growth < 20 ? "Oops" : "What a line";

    public SnakeSession(MiniGame game) : base(game) { }

    public override Control Board() => new SnakeBoard(this);

    /// <summary>Seconds per step.  “Faster” is a real thing now, and the course stops feeling like a screensaver.</summary>
    public double Interval => Math.Max(Fastest, 0.15 - Score * 0.0022);

    /// <summary>How many growths the course should have right now.  None until nine berries have gone in.</summary>
    public int BushTarget => Math.Min(8, Math.Max(0, (Score - 5) / 4));
    /// <summary>The quickest the course ever gets.</summary>
    public const double Fastest = 0.085;

    /// <summary>
    /// Resets only when there is no body yet, so calling Prepare again keeps a round in progress.
    /// </summary>
    public override void Prepare() { if (Body.Count == 0) Reset(); }

    private void Reset()
    {
        Body = new List<Cell> { new(9, 11), new(8, 11), new(7, 11) };
        // Each starting segment is shown one tile to the left of its cell, so the first frames
        // slide right as if the snake were already moving.
        Previous = new List<Cell> { new(8, 11), new(7, 11), new(6, 11) };
        Direction = Heading.Right; queue = new(); growth = 0; Hearts = new(); Popups = new();
        Progress = 0; Crashed = false; MunchAge = 9; DeathAge = 0;
        Bushes = new(); BushAges = new(); speedTier = 0;
        // Keeps the first berry off row 11, the row the snake starts on and is heading along.
        PlaceFood(11);
    }
    public override void SetUp()
    {
        Reset();
        // Clock is cleared only here and not in Reset.
        Clock = 0;
    }

    public override void KeyDown(GameKey key)
    {
        Heading? wish =
            key == GameKey.Up || key == GameKey.Letter('w') ? Heading.Up :
            key == GameKey.Down || key == GameKey.Letter('s') ? Heading.Down :
            key == GameKey.Left || key == GameKey.Letter('a') ? Heading.Left :
            key == GameKey.Right || key == GameKey.Letter('d') ? Heading.Right : null;
        if (wish is not Heading w) return;
        var last = queue.Count > 0 ? queue[^1] : Direction;
        // Checks against the last queued turn and not the current heading. While going Right, Up
        // then Left both queue, and each is applied on its own tick. Repeats, reversals and a
        // fourth turn are dropped.
        if (w == last || Opposite(w, last) || queue.Count >= 3) return;
        queue.Add(w);
    }

    public override void Update(double dt)
    {
        Clock += dt;
        FoodAge += dt;
        MunchAge += dt;
        UpdateEffects(dt);
        for (int i = 0; i < BushAges.Count; i++) BushAges[i] += dt;
        if (Crashed)
        {
            var before = DeathAge;
            DeathAge += dt;
            if (before < 0.3 && DeathAge >= 0.3) SoundPlayer.Shared.Play(GameSound.Lose);
            if (DeathAge > 0.8) Finish();
            return;
        }
        Progress += dt / Interval;
        // A long frame can run several steps. With Interval 0.1 and dt 0.25 from Progress 0, two
        // steps run and 0.5 carries over. The loop stops at a crash.
        while (Progress >= 1 && !Crashed) { Progress -= 1; Advance(); }
    }

    private void Advance()
    {
        if (queue.Count > 0)
        {
            Heading next = queue[0]; queue.RemoveAt(0);
            if (!Opposite(next, Direction)) Direction = next;
        }
        if (Body.Count == 0) return;
        Cell head = Body[0];
        Cell moved = new(head.X + Dx(Direction), head.Y + Dy(Direction));
        // Without pending growth, the tail leaves its cell this step, so the head may move into
        // it. While growing, the tail stays put and counts as body.
        var overlaps = growth > 0 ? Body : Body.Take(Body.Count - 1);
        if (moved.X < 0 || moved.Y < 0 || moved.X >= Columns || moved.Y >= Rows
            || overlaps.Contains(moved) || SolidBush(moved))
        {
            // The body is left unmoved, so the head stays in its last valid cell.
            Crashed = true; Progress = 0; Previous = new List<Cell>(Body);
            SoundPlayer.Shared.Play(GameSound.Hit);
            return;
        }
        // After the insert, Body[0] slides from the old head and each later segment slides from
        // its old cell into the cell ahead of it.
        Previous = new List<Cell>(Body);
        Body.Insert(0, moved);
        // The body grew by one, so Previous repeats its last cell. The kept tail then starts and
        // ends on the same cell and does not move.
        if (growth > 0) { growth--; Previous.Add(Previous.Count > 0 ? Previous[^1] : moved); }
        else Body.RemoveAt(Body.Count - 1);
        // Eat runs after the move, so growth from this berry lengthens the body on the following
        // steps.
        if (moved == Food) Eat();
    }

    private void Eat()
    {
        Score++; growth++; MunchAge = 0;
        if (Body.Count + growth >= 20) Earned.Add(Achievement.Serpent);
        SoundPlayer.Shared.Play(GameSound.Munch);
        // Every fifth berry plays the point sound with min(7, Score/5): Score 15 passes 3, and
        // from Score 35 the value stays at 7.
        if (Score % 5 == 0) SoundPlayer.Shared.Play(GameSound.Point, Math.Min(7, Score / 5));
        // Interval is read after Score++. The tier is 3 once the pace hits Fastest (Score 30), 2
        // from Score 20 and 1 from Score 10.
        int tier = Interval <= Fastest ? 3 : Score >= 20 ? 2 : Score >= 10 ? 1 : 0;
        if (tier > speedTier)
        {
            speedTier = tier;
            // Clears any earlier banner so only one big popup shows at a time.
            Popups.RemoveAll(p => p.Big);
            Popups.Add(new Popup { Position = new Point(Arena.Width / 2, 120), Age = 0,
                Text = tier == 3 ? "Top speed" : "Faster", Big = true });
        }
        // Read before PlaceFood moves the berry; this is also the head's cell now.
        var mouth = PointFor(Food);
        // Six hearts fly upward at 50 to 110 px/s with up to 60 px/s of sideways drift.
        for (int i = 0; i < 6; i++) Hearts.Add(new Heart
        {
            Position = mouth, Velocity = new Vector(Uniform(-60, 60), Uniform(-110, -50)), Age = 0
        });
        Popups.Add(new Popup { Position = new Point(mouth.X, Math.Max(24, mouth.Y - 16)), Age = 0,
            Text = Body.Count + growth == 20 ? "Length 20" : "+1" });
        // GrowBush returns false when no cell qualifies, so the loop can stop below the target.
        // Bushes grow before PlaceFood so the new berry avoids them.
        while (Bushes.Count < BushTarget && GrowBush()) { }
        PlaceFood();
    }

    private double Uniform(double low, double high) => low + Rng.NextDouble() * (high - low);

    /// <summary>
    /// Scans the inner cells only, skipping the outer ring, the body, bushes and the four side
    /// neighbours of every bush. If none are open, Food and FoodAge stay unchanged.
    /// </summary>
    private void PlaceFood(int? avoidRow = null)
    {
        var open = new List<Cell>();
        for (int y = 1; y < Rows - 1; y++)
        {
            if (y == avoidRow) continue;
            for (int x = 1; x < Columns - 1; x++)
            {
                Cell c = new(x, y);
                if (!Body.Contains(c) && !Bushes.Contains(c) && !NextToBush(c)) open.Add(c);
            }
        }
        if (open.Count > 0) { Food = open[Rng.Next(open.Count)]; FoodAge = 0; }
    }

    /// <summary>True once a bush on the cell is old enough to block the snake.  Newborns are still safe to run over.</summary>
    private bool SolidBush(Cell cell)
    {
        for (int i = 0; i < Bushes.Count; i++)
            if (Bushes[i] == cell && BushAges[i] >= SproutTime) return true;
        return false;
    }

    /// <summary>
    /// Manhattan distance of exactly 1: the four side neighbours only, not the diagonals and not
    /// the bush's own cell.
    /// </summary>
    private bool NextToBush(Cell cell) =>
        Bushes.Any(b => Math.Abs(b.X - cell.X) + Math.Abs(b.Y - cell.Y) == 1);

    /// <summary>Seconds a new bush spends as a baby — small green dots that are still safe to run over.</summary>
    public const double SproutTime = 0.45;

    private bool GrowBush()
    {
        if (Body.Count == 0) return false;
        Cell head = Body[0];
        // A new growth keeps at least seven tiles from the head, stays out of every lane the snake is
        // heading along (its current way and each queued turn), and keeps two tiles from other bushes.
        List<Heading> row = new() { Direction };
        row.AddRange(queue);

        List<Cell> open = new();
        // The loop bounds keep a two-tile margin from every edge.
        for (int y = 2; y < Rows - 2; y++)
            for (int x = 2; x < Columns - 2; x++)
            {
                Cell cell = new(x, y);
                bool clear = Math.Abs(cell.X - head.X) + Math.Abs(cell.Y - head.Y) >= 7;
                // For a horizontal way, this excludes cells on the head's row strictly ahead in
                // that direction: heading Right from (9,11) rules out every (x,11) with x > 9.
                // Queued turns are measured from the current head too.
                bool fair = !row.Any(way => Dx(way) != 0
                    ? cell.Y == head.Y && (cell.X - head.X) * Dx(way) > 0
                    : cell.X == head.X && (cell.Y - head.Y) * Dy(way) > 0);
                // Rules out the 5x5 square centred on each existing bush.
                bool room = !Bushes.Any(b => Math.Abs(b.X - cell.X) <= 2
                    && Math.Abs(b.Y - cell.Y) <= 2);
                if (clear && fair && room && !Body.Contains(cell) && cell != Food) open.Add(cell);
            }
        if (open.Count == 0) return false;
        // Starts at age 0, so the bush only blocks once SproutTime has passed.
        Bushes.Add(open[Rng.Next(open.Count)]); BushAges.Add(0);
        return true;
    }

    private void UpdateEffects(double dt)
    {
        double t = dt;
        // Gravity of 180 px/s² is added to the vertical speed first, and the updated speed then
        // moves the heart.
        foreach (var h in Hearts) { h.Age += dt; h.Velocity = new Vector(h.Velocity.X, h.Velocity.Y + 180 * t);
            h.Position = new Point(h.Position.X + h.Velocity.X * t, h.Position.Y + h.Velocity.Y * t); }
        // Hearts last 0.7 s; banner popups last 1.4 s and small ones 0.8 s.
        Hearts.RemoveAll(h => h.Age > 0.7);
        foreach (var p in Popups) p.Age += dt;
        Popups.RemoveAll(p => p.Age > (p.Big ? 1.4 : 0.8));
    }

    /// <summary>
    /// The centre of the tile: cell (3,2) at Tile 20 gives (70,50).
    /// </summary>
    public Point PointFor(Cell cell) => new(cell.X * Tile + Tile / 2, cell.Y * Tile + Tile / 2);
    // Between ticks the snake is drawn that far along its own path, from where it was to where it will
    // be.  Without this it teleports a whole tile every step — fine at the starting pace, ugly once
    // Interval drops toward the fastest value.
    public Point SmoothPoint(int index)
    {
        // index must be below Body.Count. Without a matching Previous entry, or after a crash, the
        // segment is drawn at its cell.
        var end = PointFor(Body[index]);
        if (index >= Previous.Count || Crashed) return end;
        var start = PointFor(Previous[index]);
        // Clamped so a Progress outside 0..1 never draws past either end.
        double f = Math.Min(1, Math.Max(0, Progress));
        return new Point(start.X + (end.X - start.X) * f, start.Y + (end.Y - start.Y) * f);
    }
    /// <summary>True while the snake is within two tiles of the berry — close enough to want its sprites.</summary>
    public bool NearFood
    {
        get
        {
            if (Body.Count == 0) return false;
            var h = Body[0];
            // Manhattan distance, so (10,5) against a berry at (11,6) counts as near.
            return Math.Abs(h.X - Food.X) + Math.Abs(h.Y - Food.Y) <= 2;
        }
    }
    /// <summary>
    /// Seconds since the crash; Reset sets it back to 0.
    /// </summary>
    public double DeathAge { get; private set; }
    /// <summary>
    /// Mutable so UpdateEffects can age and move each one in place.
    /// </summary>
    public sealed class Heart { public Point Position; public Vector Velocity; public double Age; }
    public sealed class Popup { public string Text = ""; public Point Position; public double Age; public bool Big; }
    /// <summary>Test hook: place the berry somewhere specific so the paint and the eating can be checked directly.</summary>
    internal void PlaceFoodForTest(Cell cell) => Food = cell;
}
