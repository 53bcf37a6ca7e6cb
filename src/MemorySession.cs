/*
 * Runs a timed pair-matching game on a four-by-four grid holding eight faces twice each, and holds
 * all the state that the control returned by Board reads. Update is called with the seconds since
 * the last frame. It advances card flips, sparks and popups, finishes any card slide, and then
 * either waits out a time-up, board-clear or peek phase or runs the clock, hides a missed pair and
 * starts swaps. Press and Flip turn pointer input into match logic that scores pairs, charges
 * misses against the clock and calls ClearBoard once every pair is found. Per-level difficulty
 * comes from computed properties keyed on Level.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

/// <summary>A six-board memory match hosted by the buddy. Eight pairs are shown for a moment and then
/// turn face down; a wrong pair costs seconds off the board's clock. From board two on, two hidden
/// cards trade places every few seconds while the clock runs, and each board's clock is shorter.
/// Clearing the sixth board ends the run in a total recall.</summary>
public sealed partial class MemorySession : GameSession
{
    public const int Columns = 4;
    public const int Rows = 4;
    public const int PairCount = 8;
    public const double Gap = 8.0;
    public const int FinalBoard = 6;
    public readonly Size CardSize = new(104, 96);
    /// <summary>
    /// Top-left corner of the card grid; it works out to (186, 16).
    /// </summary>
    public readonly Point GridOrigin = new(16 + 160 + 10, 16);
    public Random Rng { get; set; } = Random.Shared;
    public List<Card> Cards { get; private set; } = [];
    public int Level { get; private set; } = 1;
    /// <summary>
    /// PenaltyAt, MoodAt, MatchedAt and ShakeAt start at -10 so that any "Elapsed minus stamp" test
    /// reads as long past before the first event.
    /// </summary>
    public double PenaltyAt { get; private set; } = -10;
    public List<Spark> Sparks { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    public double MoodAt { get; private set; } = -10;
    public Mood CurrentMood { get; private set; } = Mood.Idle;
    public double? ClearedAt { get; private set; }
    public double? TimeUpAt { get; private set; }
    public Slide? CurrentSlide { get; private set; }
    public double? PeekUntil { get; private set; }
    /// <summary>
    /// Indexes of the face-up cards of the current unresolved try, holding at most two.
    /// </summary>
    private List<int> open = [];
    /// <summary>
    /// A click on a sliding cell is parked here and replayed by Update once the slide ends.
    /// </summary>
    private int? pendingFlip;
    /// <summary>
    /// Set after a wrong pair; when Elapsed reaches it, the two cards turn back face down.
    /// </summary>
    private double? hideAt;
    private double? nextSwapAt;
    public int Misses { get; private set; }
    public int BoardMisses { get; private set; }
    public int PerfectBoards { get; private set; }
    public int Pairs { get; private set; }
    public int Streak { get; private set; }
    public double ClockLeft { get; private set; }
    public double BoardTime { get; private set; }
    public bool Recalled { get; private set; }

    public MemorySession(MiniGame game) : base(game) { }

    public override string Status => PeekUntil != null ? "Memorize" : $"Misses {Misses}";

    public override string OverTitle => Recalled ? "Total recall" : "Out of time";

    public override string OverDetail
    {
        get
        {
            // A run that timed out never cleared its current board, so it counts one fewer. For
            // example, running out of time on board 3 reports 2 boards.
            var boards = Recalled ? Level : Level - 1;
            var misses = $"{Misses} miss{(Misses == 1 ? "" : "es")}";
            return boards == 0
                ? $"{Pairs} of {PairCount} pairs, {misses}"
                : $"{boards} board{(boards == 1 ? "" : "s")} cleared, {misses}";
        }
    }

    public override Control Board() => new MemoryBoard(this);

    public override void Prepare()
    {
        if (Phase != GamePhase.Idle) return;
        // Faces are index % 8, so the list reads 0..7 then 0..7 in order.
        Cards = Enumerable.Range(0, Columns * Rows).Select(index => new Card(index % PairCount)).ToList();
        Level = 1;
        ClockLeft = BoardClock;
    }

    public override void SetUp()
    {
        Level = 1;
        Streak = 0;
        Recalled = false;
        Misses = 0;
        PerfectBoards = 0;
        Sparks = [];
        Popups = [];
        CurrentMood = Mood.Idle;
        MoodAt = -10;
        PenaltyAt = -10;
        TimeUpAt = null;
        Deal();
    }

    /// <summary>
    /// Later boards lose 4 seconds each, down to a 28-second floor. For example, level 3 gives
    /// max(28, 40) = 40, and level 7 gives 28.
    /// </summary>
    public double BoardClock => Level switch
    {
        1 => 75.0,
        2 => 54.0,
        _ => Math.Max(28, 48 - (Level - 1) * 4.0)
    };

    /// <summary>
    /// Level 1 keeps a missed pair visible for 0.95 s, and level 4 onward reaches the 0.5 s floor.
    /// </summary>
    public double HideDelay => Math.Max(0.5, 0.95 - (Level - 1) * 0.15);
    /// <summary>
    /// Null on board 1, so no swap is ever scheduled there.
    /// </summary>
    public double? SwapEvery => Level switch
    {
        1 => null,
        2 => 7.0,
        3 => 5.5,
        4 => 4.5,
        5 => 4.0,
        _ => 3.5
    };

    public double SlideDuration => Level >= 4 ? 0.4 : 0.5;
    public double MissCost => Level >= 4 ? 2 : 1;
    /// <summary>
    /// Level 2 gives 2.0 − 0.4 = 1.6 s, and level 3 and later hit the 1.2 s floor.
    /// </summary>
    public double PeekTime => Level == 1 ? 2.6 : Math.Max(1.2, 2.0 - (Level - 1) * 0.4);
    public bool Peeking => PeekUntil != null;
    /// <summary>
    /// While any of these phases is active, Press and Flip ignore input.
    /// </summary>
    public bool Busy => ClearedAt != null || TimeUpAt != null || PeekUntil != null;

    /// <summary>
    /// A Fisher–Yates shuffle of a copy that draws from Rng, so the input is left unchanged.
    /// </summary>
    private List<T> Shuffled<T>(IEnumerable<T> items)
    {
        var list = items.ToList();
        for (var index = list.Count - 1; index > 0; index--)
        {
            var other = Rng.Next(index + 1);
            (list[index], list[other]) = (list[other], list[index]);
        }
        return list;
    }

    /// <summary>
    /// The cell of a card: rows of Columns cards from GridOrigin, Gap apart.
    /// </summary>
    public Rect CardRect(int index) => new(
        GridOrigin.X + index % Columns * (CardSize.Width + Gap),
        GridOrigin.Y + index / Columns * (CardSize.Height + Gap),
        CardSize.Width, CardSize.Height);

    /// <summary>
    /// Lays out a fresh shuffled board for the current Level with its full clock, and shows every
    /// face for PeekTime; the first swap comes SwapEvery after the peek.
    /// </summary>
    private void Deal()
    {
        Cards = Shuffled(Enumerable.Range(0, Columns * Rows).Select(index => new Card(index % PairCount)));
        open = [];
        pendingFlip = null;
        hideAt = null;
        CurrentSlide = null;
        ClearedAt = null;
        Pairs = 0;
        BoardMisses = 0;
        BoardTime = BoardClock;
        ClockLeft = BoardClock;
        PeekUntil = Elapsed + PeekTime;
        nextSwapAt = SwapEvery is { } every ? Elapsed + PeekTime + every : null;
        SoundPlayer.Shared.Play(GameSound.Select);
    }

    /// <summary>A card's drawing offset while it slides from its partner's cell into its own, with a
    /// slight arc; zero for every other card and once the slide ends.</summary>
    public Vector SlideOffset(int index)
    {
        if (CurrentSlide is not { } slide || (index != slide.A && index != slide.B)) return default;
        // The eased smoothstep keeps the slide from starting or ending abruptly. At t = 0.5 the
        // card sits halfway, and the arc peaks at 18 px. The two cards get opposite signs, so one
        // rises while the other dips.
        var t = Math.Min(1.0, Math.Max(0.0, Elapsed - slide.Start) / slide.Duration);
        var eased = t * t * (3 - 2 * t);
        var from = CardRect(index == slide.A ? slide.B : slide.A);
        var to = CardRect(index);
        var arc = Math.Sin(t * Math.PI) * (index == slide.A ? -18.0 : 18.0);
        return new Vector((from.X - to.X) * (1 - eased), (from.Y - to.Y) * (1 - eased) + arc);
    }

    public override void Update(double dt)
    {
        // Each card moves its Flip value 0..1 toward face up or face down in 0.2 s. All cards show
        // their faces during the peek and after time-up.
        foreach (var card in Cards)
        {
            var target = card.Up || card.Matched || TimeUpAt != null || PeekUntil != null ? 1.0 : 0.0;
            var step = dt / 0.2;
            if (card.Flip < target) card.Flip = Math.Min(target, card.Flip + step);
            else if (card.Flip > target) card.Flip = Math.Max(target, card.Flip - step);
        }
        for (var index = 0; index < Sparks.Count; index++)
        {
            var spark = Sparks[index];
            spark.Point = new Point(spark.Point.X + spark.Velocity.X * dt, spark.Point.Y + spark.Velocity.Y * dt);
            spark.Velocity = new Vector(spark.Velocity.X, spark.Velocity.Y + 300 * dt);
            // Spark is a struct and the list indexer returns a copy, so the changed value has to
            // be written back.
            Sparks[index] = spark;
        }
        Sparks.RemoveAll(spark => Elapsed - spark.Born > 0.8);
        Popups.RemoveAll(popup => Elapsed - popup.Born > 1.2);
        // A finished slide is resolved before the phase checks below, so a parked flip is replayed
        // even when the method returns early.
        if (CurrentSlide is { } slide && Elapsed - slide.Start >= slide.Duration)
        {
            CurrentSlide = null;
            if (pendingFlip is { } index)
            {
                pendingFlip = null;
                Flip(index);
            }
        }
        if (TimeUpAt is { } timeUp)
        {
            if (Elapsed - timeUp > 1.8) Finish();
            return;
        }
        if (ClearedAt is { } cleared)
        {
            // The last board holds its celebration longer before the run ends. Other boards
            // advance Level and deal again after 1.3 s.
            if (Elapsed - cleared > (Recalled ? 2.2 : 1.3))
            {
                if (Recalled) Finish();
                else
                {
                    Level++;
                    Deal();
                }
            }
            return;
        }
        // The clock and any swaps stay frozen until the peek ends.
        if (PeekUntil is { } peekedUntil)
        {
            if (Elapsed >= peekedUntil) PeekUntil = null;
            return;
        }
        if (hideAt is { } hideWhen && Elapsed >= hideWhen) HideOpen();
        if (CurrentMood != Mood.Idle && Elapsed - MoodAt > 1.1) CurrentMood = Mood.Idle;
        if (nextSwapAt is { } swapAt && Elapsed >= swapAt) SwapCards();
        var before = ClockLeft;
        ClockLeft = Math.Max(0, ClockLeft - dt);
        // Ticks once for each whole second crossed in the last five. For example, going from 4.02
        // to 3.98 changes the ceiling from 5 to 4.
        if (ClockLeft <= 5 && ClockLeft > 0 && (int)Math.Ceiling(before) != (int)Math.Ceiling(ClockLeft))
            SoundPlayer.Shared.Play(GameSound.Tick);
        if (ClockLeft <= 0) TimeUp();
    }

    private void SwapCards()
    {
        // The next swap is scheduled before the early exits below, so a skipped swap still keeps
        // the rhythm.
        nextSwapAt = SwapEvery is { } every ? Elapsed + every : null;
        if (CurrentSlide != null) return;
        var candidates = Enumerable.Range(0, Cards.Count)
            .Where(index => !Cards[index].Up && !Cards[index].Matched && !open.Contains(index)).ToList();
        // With fewer than eight hidden free cards, for example after five pairs are matched,
        // swapping stops.
        if (candidates.Count < 8) return;
        var pair = Shuffled(candidates).Take(2).ToArray();
        (Cards[pair[0]], Cards[pair[1]]) = (Cards[pair[1]], Cards[pair[0]]);
        CurrentSlide = new Slide(pair[0], pair[1], Elapsed, SlideDuration);
        SoundPlayer.Shared.Play(GameSound.Tick, 5);
    }

    private void TimeUp()
    {
        TimeUpAt = Elapsed;
        hideAt = null;
        // Open cards are not turned down here, because Update shows every face while TimeUpAt is
        // set.
        open = [];
        CurrentMood = Mood.Sad;
        MoodAt = Elapsed;
        SoundPlayer.Shared.Play(GameSound.Lose);
    }

    private void HideOpen()
    {
        foreach (var index in open) Cards[index].Up = false;
        open = [];
        hideAt = null;
    }

    public override void Press(Point point)
    {
        if (Busy) return;
        for (var index = 0; index < Cards.Count; index++)
        {
            if (CardRect(index).Contains(point))
            {
                Flip(index);
                return;
            }
        }
    }

    /// <summary>
    /// Used to decide whether a cell can be clicked. Unlike Flip, it returns false for sliding
    /// cells instead of deferring them.
    /// </summary>
    public bool CanFlip(int index) =>
        Phase == GamePhase.Playing && !Busy && index >= 0 && index < Cards.Count &&
        (CurrentSlide == null || (index != CurrentSlide.Value.A && index != CurrentSlide.Value.B)) &&
        !Cards[index].Up && !Cards[index].Matched;

    /// <summary>Turns a card face up, waiting out a slide that holds this cell so a card can never be
    /// read at one cell and flipped at another.</summary>
    public void Flip(int index)
    {
        if (Busy || index < 0 || index >= Cards.Count) return;
        if (CurrentSlide is { } slide && (index == slide.A || index == slide.B))
        {
            pendingFlip = index;
            return;
        }
        // A third click while a wrong pair is still showing hides that pair at once, then goes on
        // with the new card.
        if (hideAt != null) HideOpen();
        if (Cards[index].Up || Cards[index].Matched) return;
        Cards[index].Up = true;
        open.Add(index);
        SoundPlayer.Shared.Play(GameSound.Select, open.Count == 1 ? 2 : 4);
        if (open.Count != 2) return;
        var first = open[0];
        var second = open[1];
        if (Cards[first].Face == Cards[second].Face)
        {
            Cards[first].Matched = true;
            Cards[second].Matched = true;
            Cards[first].MatchedAt = Elapsed;
            Cards[second].MatchedAt = Elapsed;
            open = [];
            Pairs++;
            Streak++;
            // Each consecutive match adds 5. For example, on level 3 with a streak of 3 the gain
            // is 30 + 10 = 40.
            var gain = 10 * Level + 5 * (Streak - 1);
            Score += gain;
            CurrentMood = Mood.Happy;
            MoodAt = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Correct);
            foreach (var card in new[] { first, second })
            {
                var rect = CardRect(card);
                Burst(rect.Center);
            }
            var a = CardRect(first);
            var b = CardRect(second);
            var point = new Point((a.Center.X + b.Center.X) / 2, (a.Center.Y + b.Center.Y) / 2);
            // The last pair shows ClearBoard's popup instead of the per-pair one.
            if (Pairs == PairCount) ClearBoard(point);
            else Popups.Add(new Popup(Streak > 1 ? $"+{gain} x{Streak}" : $"+{gain}", point, Elapsed));
            return;
        }
        Streak = 0;
        Misses++;
        BoardMisses++;
        ClockLeft = Math.Max(0, ClockLeft - MissCost);
        PenaltyAt = Elapsed;
        CurrentMood = Mood.Sad;
        MoodAt = Elapsed;
        // The shake starts 0.2 s later, the time Update takes to finish a face-up flip.
        Cards[first].ShakeAt = Elapsed + 0.2;
        Cards[second].ShakeAt = Elapsed + 0.2;
        hideAt = Elapsed + HideDelay;
        SoundPlayer.Shared.Play(GameSound.Wrong);
    }

    private void ClearBoard(Point point)
    {
        Recalled = Level >= FinalBoard;
        // Whole seconds left are worth 2 each. For example, 12.7 s left on a perfect final board
        // scores 24 + 50 + 100 = 174.
        var spare = (int)ClockLeft * 2 + (BoardMisses == 0 ? 50 : 0) + (Recalled ? 100 : 0);
        Score += spare;
        if (BoardMisses == 0)
        {
            PerfectBoards++;
            Earned.Add(Achievement.MemoryPro);
        }
        ClearedAt = Elapsed;
        nextSwapAt = null;
        Popups.Add(new Popup(Recalled ? $"Total recall +{spare}" : BoardMisses == 0 ? $"Perfect +{spare}" : $"Cleared +{spare}", point, Elapsed));
        SoundPlayer.Shared.Play(GameSound.Win);
    }

    private void Burst(Point point)
    {
        // Ten sparks fly out at random angles with an extra upward push of 60. Update's gravity of
        // 300 pulls them down, and they are removed after 0.8 s.
        var palette = new[] { Arcade.Accent, Arcade.Good, Arcade.AccentDeep, ColorExtensions.Hex(0x3F7F86) };
        for (var index = 0; index < 10; index++)
        {
            var angle = Rng.NextDouble() * 2 * Math.PI;
            var speed = 80 + Rng.NextDouble() * 120;
            Sparks.Add(new Spark
            {
                Point = point,
                Velocity = new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed - 60),
                Color = palette[Rng.Next(palette.Length)],
                Born = Elapsed
            });
        }
    }

    /// <summary>The pose drawn for each card face (0..7).</summary>
    public static BuddyPose FacePose(int face) => face switch
    {
        0 => new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile },
        1 => new BuddyPose { Eyes = EyeStyle.Angry, Mouth = MouthStyle.Frown, Fume = true },
        2 => new BuddyPose { Eyes = EyeStyle.Closed, Mouth = MouthStyle.Small },
        3 => new BuddyPose { Eyes = EyeStyle.Surprised, Mouth = MouthStyle.Big },
        4 => new BuddyPose { Eyes = EyeStyle.Wink, Mouth = MouthStyle.Smile },
        5 => new BuddyPose { Eyes = EyeStyle.Dizzy, Mouth = MouthStyle.Wavy },
        6 => new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Big, Blush = true },
        _ => new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Frown }
    };

    /// <summary>
    /// The checks run in priority order: time-up, then peek, then cleared, then the short-lived
    /// mood.
    /// </summary>
    public BuddyPose HostPose()
    {
        var pose = new BuddyPose();
        if (TimeUpAt != null)
        {
            pose.Eyes = EyeStyle.Dizzy;
            pose.Mouth = MouthStyle.Wavy;
            return pose;
        }
        if (PeekUntil != null)
        {
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Small;
            pose.LookX = 1;
            return pose;
        }
        if (ClearedAt != null)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Arms = ArmStyle.Up;
            pose.Blush = true;
            // Bobs the body every eighth of a second during the celebration.
            pose.BodyShift = (int)(Elapsed * 8) % 2 == 0 ? -1 : 0;
            return pose;
        }
        switch (CurrentMood)
        {
            case Mood.Happy:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.Up;
                pose.BodyShift = Elapsed - MoodAt < 0.25 ? -1 : 0;
                break;
            case Mood.Sad:
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Frown;
                break;
            default:
                pose.Mouth = MouthStyle.Smile;
                pose.LookX = 1;
                // While idle, the buddy looks up or down toward the pointer's height and blinks
                // for 0.12 s out of every 3.4 s.
                if (Pointer is { } watching) pose.LookY = watching.Y < 150 ? -1 : watching.Y > 300 ? 1 : 0;
                if (Elapsed % 3.4 < 0.12) pose.Eyes = EyeStyle.Closed;
                break;
        }
        return pose;
    }

    public sealed class Card(int face)
    {
        public int Face { get; } = face;
        public bool Up { get; set; }
        public bool Matched { get; set; }
        /// <summary>
        /// Flip runs from 0 (face down) to 1 (face up) and is moved by Update.
        /// </summary>
        public double Flip { get; set; }
        public double MatchedAt { get; set; } = -10;
        public double ShakeAt { get; set; } = -10;
    }

    public enum Mood { Idle, Happy, Sad }
    public readonly record struct Popup(string Text, Point Point, double Born);
    public readonly record struct Slide(int A, int B, double Start, double Duration);
    public struct Spark
    {
        public Point Point;
        public Vector Velocity;
        public Color Color;
        public double Born;
    }
}
