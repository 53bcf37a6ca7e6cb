/*
 * Runs a ten-round hide-and-seek session in which the pet hides at a spot on the screen and the
 * player clicks to find it. Prepare starts a one-time async read of the open page into Scan, and
 * SetUp captures that page, reseeds the spot generator, resets all counters and drops the curtain.
 * Update runs the curtain and calls StartRound once the curtain has covered the screen; StartRound
 * gathers candidates from the page, the window edges or the screen edges and ChooseSpot picks one.
 * While the pet hides, Update counts down and triggers giggles, and Press scores a find or charges
 * a miss. After a find or a timeout, the next curtain starts the following round or Finish ends
 * the game, and the read-only pose, wiggle and camo members turn this state into drawing values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace FenneFen;

/// <summary>
/// Hide and seek. Each round the pet hides behind a line of text or a picture on the page you
/// have open, beside one of your windows, or at a screen edge, and you click where it is before
/// time runs out. It giggles now and then, and sooner when your pointer is close. Rounds get
/// shorter over the ten. A find scores the whole seconds left plus one, up to +3 for a streak
/// and +3 for finding it within 2.5 seconds. A miss takes a second off what is left.
/// </summary>
public sealed class HideSeekSession : GameSession
{
    /// <summary>
    /// Besides the round count, this sets the win threshold at the end (Found of at least 4) and
    /// the divisor in RoundHeat.
    /// </summary>
    public const int Rounds = 10;
    /// <summary>
    /// The curtain timeline in seconds: it eases in over the first CurtainIn, stays closed until
    /// CurtainOut, then eases out by CurtainLength, so the round swap at CurtainIn happens while
    /// the screen is covered.
    /// </summary>
    public const double CurtainLength = 1.0;
    public const double CurtainIn = 0.25;
    public const double CurtainOut = 0.75;
    /// <summary>
    /// Each wrong click takes this off TimeLeft, but TimeLeft is floored at 0.05, so a miss alone
    /// never ends the round; the countdown in Update does.
    /// </summary>
    public const double MissPenalty = 1.0;

    /// <summary>
    /// Counts SetUp calls across all sessions and is mixed into the seed, so two games started in
    /// the same minute on the same layout still hide differently.
    /// </summary>
    static ulong games;

    /// <summary>
    /// Only Poof draws from this, for puff speeds; spot placement and choice use the seeded random
    /// field.
    /// </summary>
    public Random Rng { get; set; } = new();

    public int Round { get; private set; } = 1;

    /// Seconds left of the round, the pet gets away when it hits zero.
    public double TimeLeft { get; private set; } = Rounds;
    /// <summary>
    /// Set to 10 in SetUp, then recomputed by each StartRound, falling linearly from 10 seconds in
    /// round 1 to 5 in round 10.
    /// </summary>
    public double RoundLength { get; private set; } = 10;

    public SeekStage Stage { get; private set; } = SeekStage.Hiding;
    /// <summary>
    /// Reset on every stage change; it times the 1.15 s Found and Laughing stages and drives
    /// PopAmount.
    /// </summary>
    public double StageTime { get; private set; }
    /// <summary>
    /// Grows only in the Hiding stage outside the curtain; the giggle timing and the quick bonus
    /// are measured against it.
    /// </summary>
    public double HideTime { get; private set; }

    public int Found { get; private set; }

    public List<Puff> Puffs { get; private set; } = [];
    public List<Popup> Popups { get; private set; } = [];
    /// <summary>
    /// Starts at -10, well before the start of play, and is set to Elapsed on each wrong click
    /// together with MissPoint.
    /// </summary>
    public double MissTime { get; private set; } = -10;
    public Point MissPoint { get; private set; }

    public int Misses { get; private set; }
    /// <summary>
    /// A find adds one unless this round had a miss, in which case it drops to 0; a timeout also
    /// resets it.
    /// </summary>
    public int Streak { get; private set; }
    /// <summary>
    /// Counts finds made within 2.5 s of hiding.
    /// </summary>
    public int Quick { get; private set; }

    public double LastGiggle => lastGiggle;

    /// <summary>
    /// Null between rounds and until the first StartRound; Press ignores clicks while it is null.
    /// </summary>
    public Spot? CurrentSpot { get; private set; }

    /// How far the curtain between rounds has run, null when it is not running.
    public double? CurtainTime { get; private set; }
    /// <summary>
    /// One curtain cell, sized so 12 columns cover the width and 8 rows cover the height, plus 4%
    /// and rounded up; for 1920×1080 that is max(160, 135) × 1.04 = 166.4, so 167.
    /// </summary>
    public double CurtainCell => Math.Ceiling(Math.Max(Arena.Width / 12, Arena.Height / 8) * 1.04);
    public double CurtainBodyTop
    {
        get
        {
            // When the curtain is not running, its body sits at the bottom of the arena, out of
            // view.
            if (CurtainTime is not { } t) return Arena.Height;
            var c = CurtainCell;
            // hidden is 11 cells above the top; closed centres the 8 rows on screen; rest is one
            // cell below the bottom. With c = 167 and height 1080, closed is -(1336 - 1080) / 2 =
            // -128.
            var hidden = -c * 11;
            var closed = -(c * 8 - Arena.Height) / 2;
            var rest = Arena.Height + c;
            double y;
            // (t - CurtainOut) / CurtainIn reaches 1 exactly at CurtainLength, so the fall out
            // ends as the curtain stops.
            if (t < CurtainIn) y = hidden + (closed - hidden) * EaseOut(t / CurtainIn);
            else if (t < CurtainOut) y = closed;
            else y = closed + (rest - closed) * EaseIn((t - CurtainOut) / CurtainIn);
            // Snaps y to an even pixel: -128.7 halves to -64.35, rounds to -64, then doubles back
            // to -128.
            return Math.Round(y / 2, MidpointRounding.AwayFromZero) * 2;
        }
    }

    /// <summary>
    /// True means no round start is pending; CloseCurtain clears it and Update sets it again, so
    /// StartRound runs once per curtain pass.
    /// </summary>
    private bool curtainSwapped = true;

    /// <summary>
    /// Cubic ease that starts fast and settles, with input clamped to [0, 1]; 0.5 gives 1 - 0.125 =
    /// 0.875.
    /// </summary>
    public static double EaseOut(double t)
    {
        var x = Math.Min(1, Math.Max(0, t));
        return 1 - (1 - x) * (1 - x) * (1 - x);
    }

    /// <summary>
    /// Cubic ease that starts slowly, with input clamped to [0, 1]; 0.5 gives 0.125.
    /// </summary>
    public static double EaseIn(double t)
    {
        var x = Math.Min(1, Math.Max(0, t));
        return x * x * x;
    }

    public enum Edge { Top, Left, Right, Bottom }
    /// <summary>
    /// Set by a wrong click, so the next find in the round resets Streak to 0 instead of extending
    /// it; a find or a timeout clears it.
    /// </summary>
    private bool roundMissed;

    /// <summary>
    /// Hiding counts down; Found and Laughing each last 1.15 s before the next curtain.
    /// </summary>
    public enum SeekStage { Hiding, Found, Laughing }

    /// Where the pet can hide this round, in desktop pixels, with what it needs to draw it.
    public record struct Spot(Point Center, HideSeekSession.Edge Edge, Rect? Cover, double Tilt,
        Rect Hit, double Cell, Point Out, List<Rect> Front, Avalonia.Media.Color? Camo = null);

    /// <summary>
    /// Update drops puffs 0.6 s after their Time and popups 1.2 s after theirs, both measured on
    /// Elapsed.
    /// </summary>
    public readonly record struct Puff(Point Point, Vector Velocity, double Time);
    public readonly record struct Popup(string Text, Point Point, double Time);

    /// <summary>
    /// The page behind the game, read once for its hiding places.
    /// </summary>
    public ScanState Scan { get; set; } = new ScanState.Reading();
    /// <summary>
    /// Non-null once a read has started, so Prepare never starts a second one in the same session.
    /// </summary>
    Task? scanTask;
    /// <summary>
    /// CleanUp cancels this so a read that finishes later leaves Scan unchanged.
    /// </summary>
    CancellationTokenSource? scanCancel;

    public abstract record ScanState
    {
        public sealed record Reading : ScanState;
        public sealed record Ready(PageScan Page) : ScanState;
        public sealed record Unavailable(string Reason) : ScanState;
    }

    public HideSeekSession(MiniGame game) : base(game) { }

    /// The page read when the game was set up.
    PageScan? page;

    /// <summary>
    /// Null when no page had been read at SetUp; PageCell and Peek then use level 1 and CamoAmount
    /// is 0.
    /// </summary>
    public int? Level => page?.Difficulty;
    public override string Status => $"Round {Math.Min(Round, Rounds)}/{Rounds}";

    /// <summary>
    /// Titles step at 8 and 4 finds out of the ten rounds.
    /// </summary>
    public override string OverTitle =>
        Found >= 8 ? "Sharp eyes" : Found >= 4 ? "Found you" : $"{PetName.Current} hid well";

    public override string OverDetail
    {
        get
        {
            var found = $"You found {PetName.Current} {Found} of {Rounds} times";
            return Level is { } level ? $"{found} on difficulty {level}" : found;
        }
    }

    /// <summary>
    /// The final arm covers any ScanState that is none of the three records.
    /// </summary>
    public override GameMeter? Meter => Scan switch
    {
        ScanState.Reading => new GameMeter(null, "Looking at the page you have open for hiding spots, on your PC only"),
        ScanState.Ready r => new GameMeter(r.Page.Difficulty,
            $"{r.Page.App} · {Count(r.Page.Lines.Count, "line", "lines")} of text · {Count(r.Page.Objects.Count, "picture", "pictures")}"),
        ScanState.Unavailable u => new GameMeter(null, u.Reason),
        _ => null,
    };

    /// <summary>
    /// Count(1, "line", "lines") gives "1 line" and 0 gives "0 lines".
    /// </summary>
    static string Count(int value, string one, string many) => $"{value} {(value == 1 ? one : many)}";

    public override Control Board() => new HideSeekBoard(this);

    /// <summary>
    /// Height reserved for the top bar; spots, popups and visibility samples are kept below it,
    /// each with its own margin.
    /// </summary>
    public double Top => 76;

    /// 0 in the first round to 1 in the last, later rounds sink the pet further into cover.
    public double RoundHeat => (Math.Min(Round, Rounds) - 1) / (Rounds - 1.0);
    /// <summary>
    /// Time before unprompted giggles start: 10 × 0.4 = 4 s in round 1, and 5 × 0.55 = 2.75 s in
    /// round 10.
    /// </summary>
    public double HintDelay => RoundLength * (0.4 + 0.15 * RoundHeat);
    /// <summary>
    /// How far window and screen-edge spots shift into their cover: 0 in round 1, growing to 2.5
    /// cells in round 10.
    /// </summary>
    public double Sink => Cell * 2.5 * RoundHeat;

    /// Starts reading the page on the pet's screen, once, when play begins.
    public override void Prepare()
    {
        // Outside play nothing happens, and CurrentSpot is kept.
        if (Phase != GamePhase.Playing) return;
        CurrentSpot = null;
        // A read already running, or any finished result, is kept, so later calls only clear
        // CurrentSpot.
        if (scanTask != null || Scan is not ScanState.Reading) return;
        // Without a frame there is no page to read, so play falls back to the window and
        // screen-edge spots.
        if (ScreenFrame is not { } frame)
        {
            Scan = new ScanState.Unavailable(PetName.Current + " hides behind your windows");
            return;
        }
        scanCancel = new CancellationTokenSource();
        scanTask = ReadPage(frame, scanCancel.Token);
    }

    async Task ReadPage(Rect frame, CancellationToken token)
    {
        // Cancellation is checked before and after the await, so a result that arrives after
        // CleanUp is dropped and Scan stays Reading.
        if (token.IsCancellationRequested) return;
        var result = await PageScanner.Scan(frame);
        if (token.IsCancellationRequested) return;
        Scan = result.Page is { } scanned
            ? new ScanState.Ready(scanned)
            : new ScanState.Unavailable(result.Failure == PageScanFailure.NoBrowser
                ? "No browser on this screen, so " + PetName.Current + " hides behind your windows"
                : "Couldn't read the page, so " + PetName.Current + " hides behind your windows");
        // Signals the change after Scan is replaced, since this runs after an await and not from
        // Update.
        MarkChanged();
    }

    public override void CleanUp() => scanCancel?.Cancel();

    /// <summary>
    /// The cell size on a page, smaller on harder pages, rounded to half pixels and never under 2.
    /// </summary>
    double PageCell => Math.Max(2, Math.Round(Cell * (1 - (Level.GetValueOrDefault(1) - 1) * 0.05) * 2, MidpointRounding.AwayFromZero) / 2);

    /// <summary>
    /// Cells of the pet that show above cover: 8 at level 1 in round 1, 5.6 at level 1 in round 10;
    /// at level 10 in round 10 it is 3 × 0.7 = 2.1, lifted to the floor of 2.5.
    /// </summary>
    double Peek => Math.Max(2.5, (8 - ((Level.GetValueOrDefault(1) - 1) * 5.0 / (Rounds - 1))) * (1 - 0.3 * RoundHeat));

    /// <summary>
    /// The leftmost and rightmost columns and the top row of the pet's pixel art.
    /// </summary>
    static (double left, double right, double top) Body(Species species)
    {
        // Taken from a default pose; with no cells the fallback spans columns 0 to 17, matching
        // the 17 used as the last column in PageSpots.
        var cells = BuddySprite.Cells(new BuddyPose(), species);
        if (cells.Count == 0) return (0, 17, 0);
        return (cells.Min(c => c.X), cells.Max(c => c.X), cells.Min(c => c.Y));
    }

    /// Hiding places on the page: over lines of text, and over or beside pictures, wherever
    /// nothing else on the page is in the way.
    List<Spot> PageSpots(PageScan scanned)
    {
        var result = new List<Spot>();
        var body = Body(Look.Skin.Species);
        // No hit area may reach above this line, 28 px under the top bar.
        var ceiling = Top + 28;
        bool Clear(Rect hit, Rect cover)
        {
            // Shrinks the hit area by 2 px at each side and 1 px at top and bottom so neighbours
            // that only touch it do not block it; the cover itself is excluded.
            var probe = new Rect(hit.X + 2, hit.Y + 1, hit.Width - 4, hit.Height - 2);
            return !scanned.Objects.Any(o => o != cover && o.Intersects(probe))
                && !scanned.Lines.Any(l => l != cover && l.Intersects(probe));
        }

        // Stands the pet behind a box so Peek cells show above its top edge. It skips a box
        // narrower than the pet plus a cell each side, a hit area at or above the ceiling or page
        // top, or one that overlaps anything else on the page.
        void PeekOver(Rect box, double unit)
        {
            var size = BuddySprite.SizeFor(unit);
            var peek = Peek * unit;
            if (box.Width < size.Width + unit * 2) return;
            var cx = random.Range(box.Left + size.Width / 2 + unit, box.Right - size.Width / 2 - unit);
            // Top of the artwork, placed so the body's first row sits peek above the box.
            var center = box.Top - body.top * unit - peek;
            var hit = new Rect(cx - size.Width / 2, box.Top - peek, size.Width, peek);
            if (hit.Top <= Math.Max(ceiling, scanned.Area.Top) || !Clear(hit, box)) return;
            result.Add(new Spot(new Point(cx, center + size.Height / 2), Edge.Top, box, 0, hit, unit,
                new Point(cx, box.Top - size.Height / 2 - unit), new()));
        }

        // Peeking over a line of text, sized down to the line's height and to the room left
        // above it before the next block of text or picture.
        var step = 14 - body.top;
        var blocks = scanned.Lines.Concat(scanned.Objects).ToList();
        foreach (var line in scanned.Lines)
        {
            var width = line.Height - 1.5;
            var lineCell = Math.Min(Cell * 1.25, width / (step - Peek));
            // The full width of artwork columns 0 to 17.
            var span = 18 * lineCell;
            if (line.Width < span + lineCell * 2) continue;
            var center = random.Range(line.Left + span / 2 + lineCell, line.Right - span / 2 - lineCell);
            // A strip from the top of the screen down to the line, as wide as the pet; the lowest
            // bottom edge of any block above the line inside it bounds the room.
            var lane = new Rect(center - span / 2, 0, span, line.Top);
            var above = blocks.Where(b => b != line && b.Top < line.Top && b.Intersects(lane)).Select(b => b.Bottom).ToList();
            var from = above.Count > 0 ? above.Max() : 0;
            var fit = line.Top - Math.Max(Math.Max(from, ceiling), scanned.Area.Top) - 2;
            if (fit <= 0) continue;
            var reach = Math.Min(Peek, step * fit / (width + fit));
            // The cell is recomputed for the smaller peek, so the hidden rows still fill the line.
            var sized = Math.Min(Cell * 1.25, width / (step - reach));
            // Spots showing under 3 rows, or drawn with cells under 2.5 px, are dropped.
            if (reach < 3 || sized < 2.5) continue;
            var size = BuddySprite.SizeFor(sized);
            var peek = reach * sized;
            var hit = new Rect(center - size.Width / 2, line.Top - peek, size.Width, peek);
            // Top of the artwork; the spot's Center adds half its height.
            var platform = line.Top - body.top * sized - peek;
            result.Add(new Spot(new Point(center, platform + size.Height / 2), Edge.Top, line, 0, hit, sized,
                new Point(center, line.Top - size.Height / 2 - sized), new()));
        }

        var cell = PageCell;
        var artwork = BuddySprite.SizeFor(cell);
        // Pictures all use the same page cell, and this peek in pixels is shared by the over and
        // beside spots.
        var peekPixels = Peek * cell;
        foreach (var box in scanned.Objects)
        {
            // Peeks over only when the box is at least as tall as the part of the pet it has to
            // hide.
            if (box.Height >= artwork.Height - body.top * cell - peekPixels) PeekOver(box, cell);

            // Beside a picture tall enough for it, peeking round its left or right edge.
            if (box.Height < artwork.Height + cell * 2 || box.Width < artwork.Width) continue;
            // A random height inside the box, at least a cell from its top and bottom; spots whose
            // artwork top is at or above the ceiling are skipped.
            var py = random.Range(box.Top + artwork.Height / 2 + cell, box.Bottom - artwork.Height / 2 - cell);
            if (py - artwork.Height / 2 <= ceiling) continue;

            var hitL = new Rect(box.Left - peekPixels, py - artwork.Height / 2, peekPixels, artwork.Height);
            // Left edge of the artwork, placed so the body's leftmost column sits peekPixels left of
            // the box; it must stay on screen.
            var walkX = box.Left - body.left * cell - peekPixels;
            if (walkX > 0 && Clear(hitL, box))
                result.Add(new Spot(new Point(walkX + artwork.Width / 2, py), Edge.Left, box, -8, hitL, cell,
                    new Point(box.Left - artwork.Width / 2 - cell, py), new()));

            var hitR = new Rect(box.Right, py - artwork.Height / 2, peekPixels, artwork.Height);
            // Mirror of the left case, with 17 taken as the artwork's last column; the right edge
            // must stay inside the arena.
            var walkR = box.Right + (17 - body.right) * cell + peekPixels;
            if (walkR < Arena.Width && Clear(hitR, box))
                result.Add(new Spot(new Point(walkR - artwork.Width / 2, py), Edge.Right, box, 8, hitR, cell,
                    new Point(box.Right + artwork.Width / 2 + cell, py), new()));
        }

        return result;
    }

    /// A hiding place at the normal cell size, with the point the pet pops out to, kept on screen.
    Spot MakeSpot(Point center, Edge edge, Rect? cover, double tilt, Rect hit, List<Rect>? front = null) =>
        new(center, edge, cover, tilt, hit, Cell,
            edge switch
            {
                Edge.Top => new Point(center.X, center.Y - Cell * 6),
                Edge.Bottom => new Point(Math.Min(Math.Max(center.X, Cell * 10), Arena.Width - Cell * 10), Arena.Height - Cell * 8),
                Edge.Left => new Point(center.X - Cell * 9, center.Y),
                _ => new Point(center.X + Cell * 9, center.Y),
            },
            front ?? []);

    /// <summary>
    /// Seeded with 1 until SetUp reseeds it; every spot position and choice draws from it, so the
    /// same seed and inputs give the same hiding places.
    /// </summary>
    SeekRandom random = new(1);

    public override void SetUp()
    {
        games++;
        // Time of day, games played and the window layout seed where it hides.
        var today = (ulong)Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000 / 60);
        // Arena size and window count mix the window layout into the seed along with the minute
        // and the game count.
        var layout = (ulong)Arena.Width * 31 + (ulong)Arena.Height * 17 + (ulong)WindowRects.Count * 7;
        random = new(today * 0x9E3779B1 + games * 0x9E37 + layout);
        // The page is captured only here, so a read that finishes mid-game waits for the next
        // SetUp.
        page = Scan is ScanState.Ready r ? r.Page : null;

        Round = 1;
        Found = 0;
        Misses = 0;
        Streak = 0;
        Quick = 0;
        roundMissed = false;
        nearTime = 0;
        lastSpot = null;
        Puffs = [];
        Popups = [];
        MissTime = -10;
        CurrentSpot = null;
        Stage = SeekStage.Hiding;
        StageTime = 0;
        HideTime = 0;
        lastGiggle = 0;
        // Matches round 1's length; the first StartRound sets the same value.
        RoundLength = Rounds;
        TimeLeft = RoundLength;
        lastTick = (int)RoundLength;

        // The first round starts from Update once the curtain reaches CurtainIn, not here.
        CloseCurtain();
    }

    #region Curtain

    /// Drops the curtain over the screen, the next round starts once it has closed.
    void CloseCurtain()
    {
        CurtainTime = 0;
        curtainSwapped = false;
        SoundPlayer.Shared.PlayInGame(SoundEffect.Whoosh);
    }

    #endregion

    #region Hiding

    /// Reads the windows again, shortens the round and picks where the pet hides.
    void StartRound()
    {
        // Windows are read again each round, so spots follow windows moved between rounds.
        if (ScreenFrame is { } frame && DeskScreens.Find(frame) is { } desk)
            WindowRects = DesktopWindows.Rects(desk.WorkArea, desk.Scale, (Window?)null);
        nearTime = 0;
        // Round 1 gives 10 s, round 4 gives 10 - 15/9 ≈ 8.33 s, and round 10 gives 5 s.
        RoundLength = 10 - 5.0 * (Round - 1) / (Rounds - 1);
        TimeLeft = RoundLength;
        HideTime = 0;
        lastGiggle = 0;
        // Holding the whole seconds left means a tick only sounds when TimeLeft crosses into a
        // lower whole second, and Update sounds only 3, 2 and 1.
        lastTick = (int)RoundLength;
        Stage = SeekStage.Hiding;
        StageTime = 0;
        CurrentSpot = ChooseSpot();
    }

    /// The page's hiding places when it offers at least three, otherwise the edges of open
    /// windows and the screen's edges left in view, otherwise the screen's edges alone.
    List<Spot> Candidates()
    {
        if (page is { } scanned)
        {
            var pageSpots = PageSpots(scanned);
            if (pageSpots.Count >= 3) return pageSpots;
        }

        var options = new List<Spot>();
        // run is the room a top spot needs above a window; avail keeps spots 12 cells in from the
        // window's sides.
        var run = Cell * 8;
        var avail = Cell * 12;

        for (var wi = 0; wi < WindowRects.Count; wi++)
        {
            var win = WindowRects[wi];
            // Windows listed earlier in WindowRects are passed as the windows in front of this
            // one.
            var aboveWins = WindowRects.Take(wi).ToList();

            if (win.Top - run > Top && win.Width > avail * 2)
            {
                // Three random tries along the top edge, each kept only if Seen passes.
                for (var n = 0; n < 3; n++)
                {
                    var x = random.Range(win.Left + avail, win.Right - avail);
                    var center = new Point(x, win.Top + Sink);
                    // 14 cells wide and 5 cells tall above the window top, cut down by Sink as the
                    // pet sinks behind the window.
                    var hit = new Rect(x - Cell * 7, win.Top - Cell * 5 + Sink, Cell * 14, Cell * 5 - Sink);
                    if (Seen(hit, aboveWins)) options.Add(MakeSpot(center, Edge.Top, win, 0, hit, aboveWins));
                }
            }

            // Side spots stay 8 cells below both the window top and the top bar and 8 cells above
            // the window bottom.
            var lo = Math.Max(win.Top + Cell * 8, Top + Cell * 8);
            var hi = win.Bottom - Cell * 8;
            if (hi > lo)
            {
                // A side spot needs 10 cells of screen beside the window; the same rule applies on
                // the right.
                if (win.Left > Cell * 10)
                {
                    var y = random.Range(lo, hi);
                    var c = new Point(win.Left + Cell + Sink, y);
                    var hit = new Rect(win.Left - Cell * 8 + Sink, y - Cell * 5, Cell * 8 - Sink, Cell * 10);
                    if (Seen(hit, aboveWins)) options.Add(MakeSpot(c, Edge.Left, win, -10, hit, aboveWins));
                }

                if (win.Right < Arena.Width - Cell * 10)
                {
                    var y = random.Range(lo, hi);
                    var c = new Point(win.Right - Cell - Sink, y);
                    var hit = new Rect(win.Right, y - Cell * 5, Cell * 8 - Sink, Cell * 10);
                    if (Seen(hit, aboveWins)) options.Add(MakeSpot(c, Edge.Right, win, 10, hit, aboveWins));
                }
            }
        }

        // Screen-edge hideouts count where the windows leave them in view, drawn behind those windows.
        foreach (var option in ScreenSpots().Where(o => Seen(o.Hit, WindowRects)))
            options.Add(option with { Front = WindowRects.ToList() });
        // When nothing passes, screen-edge spots are returned regardless of windows; ScreenSpots
        // always yields eight.
        return options.Count > 0 ? options : ScreenSpots();
    }

    public Edge DockEdge
    {
        get
        {
            if (ScreenFrame is not { } frame) return Edge.Bottom;
            if (DeskScreens.Find(frame) is not { } desk) return Edge.Bottom;
            // A scale of zero or below is treated as 1 before converting the screen bounds to the
            // frame's units.
            var scale = desk.Scale <= 0 ? 1 : desk.Scale;
            var full = new Rect(desk.Bounds.X / scale, desk.Bounds.Y / scale,
                desk.Bounds.Width / scale, desk.Bounds.Height / scale);
            // A frame more than 8 px in from the screen's left edge gives Left; otherwise more
            // than 8 px in from the right gives Right.
            if (frame.Left - full.Left > 8) return Edge.Left;
            if (full.Right - frame.Right > 8) return Edge.Right;
            return Edge.Bottom;
        }
    }

    /// Hideouts around the screen's edges, more of them on the side the pet is docked at, and
    /// a bowl in each bottom corner. At a side edge the pet pops out toward the middle.
    List<Spot> ScreenSpots()
    {
        var options = new List<Spot>();
        var spread = Cell * 14;
        var pickFrame = DockEdge;

        // Four bottom spots when docked at the bottom, otherwise two; the docked side gets three
        // side spots instead of one.
        for (var n = 0; n < (pickFrame == Edge.Bottom ? 4 : 2); n++)
        {
            var x = random.Range(spread, Arena.Width - spread);
            var center = new Point(x, Arena.Height + Sink);
            var hit = new Rect(x - Cell * 7, Arena.Height - Cell * 5 + Sink, Cell * 14, Cell * 5 - Sink);
            options.Add(MakeSpot(center, Edge.Bottom, null, 0, hit));
        }

        var from = Top + Cell * 10;
        var to = Arena.Height - Cell * 10;
        foreach (var edge in new[] { Edge.Left, Edge.Right })
            for (var n = 0; n < (pickFrame == edge ? 3 : 1); n++)
            {
                var y = random.Range(from, to);
                // Side spots sit off screen by a cell plus Sink, and their Edge is flipped, so
                // MakeSpot sends Out 9 cells toward the middle.
                var center = new Point(edge == Edge.Left ? -Cell - Sink : Arena.Width + Cell + Sink, y);
                var hit = edge == Edge.Left
                    ? new Rect(0, y - Cell * 5, Cell * 8 - Sink, Cell * 10)
                    : new Rect(Arena.Width - Cell * 8 + Sink, y - Cell * 5, Cell * 8 - Sink, Cell * 10);
                options.Add(MakeSpot(center, edge == Edge.Left ? Edge.Right : Edge.Left, null, edge == Edge.Left ? 12 : -12, hit));
            }

        // Each bowl sits 3 cells in from a corner and 1.5 cells below the bottom, tilted 35°, and
        // its hit box is the 12 × 8 cell corner.
        var bowl = new Point(Cell * 3, Arena.Height + Cell * 1.5);
        options.Add(MakeSpot(bowl, Edge.Bottom, null, 35, new Rect(0, Arena.Height - Cell * 8, Cell * 12, Cell * 8)));
        var bowlR = new Point(Arena.Width - Cell * 3, Arena.Height + Cell * 1.5);
        options.Add(MakeSpot(bowlR, Edge.Bottom, null, -35, new Rect(Arena.Width - Cell * 12, Arena.Height - Cell * 8, Cell * 12, Cell * 8)));

        return options;
    }

    /// Whether a hiding place shows, sampled on a 6×4 grid. Points under the top bar, off the
    /// screen or under a window in front do not count, and 20 of the 24 have to.
    bool Seen(Rect rect, List<Rect> front)
    {
        // Zero-size or negative-size rectangles never count as seen.
        if (rect.Width <= 0 || rect.Height <= 0) return false;
        var seen = 0;
        for (var ix = 0; ix < 6; ix++)
            for (var iy = 0; iy < 4; iy++)
            {
                var point = new Point(rect.X + rect.Width * (ix + 0.5) / 6, rect.Y + rect.Height * (iy + 0.5) / 4);
                // Skipped points still count toward the 24, so a rectangle half off the side has
                // at most 12 countable points and fails.
                if (point.Y <= Top + 30 || point.X < 0 || point.X > Arena.Width) continue;
                if (!front.Any(cover => cover.Contains(point))) seen++;
            }
        return seen >= 20;
    }

    Spot? ChooseSpot()
    {
        var candidates = Candidates();
        if (candidates.Count == 0) return null;
        // Distances are divided by the screen diagonal; with no pointer, the centre stands in for
        // it.
        var span = DeskPx.Hypot(Arena.Width, Arena.Height);
        var pointer = Pointer ?? new Point(Arena.Width / 2, Arena.Height / 2);

        // Far from the pointer, behind cover and away from the last spot scores higher, and
        // one of the best three is taken.
        var scored = new List<(Spot spot, double score)>();
        foreach (var spot in candidates)
        {
            var p = spot.Hit.Center;
            // For example, half the diagonal away scores 0.3, plus 0 to 0.8 at random, plus
            // CurtainIn (0.25) for a spot with cover.
            var score = DeskPx.Hypot(p.X - pointer.X, p.Y - pointer.Y) / span * 0.6
                      + random.Range(0, 0.8) + (spot.Cover is null ? 0 : CurtainIn);
            // Spots within 40 cells of the previous round's spot lose a full point.
            if (lastSpot is { } last && DeskPx.Hypot(p.X - last.X, p.Y - last.Y) < Cell * 40) score -= 1;
            scored.Add((spot, score));
        }
        scored.Sort((a, b) => b.score.CompareTo(a.score));
        // Takes a random index among the top three, or fewer when there are fewer candidates.
        var chosen = scored[random.Pick(Math.Min(3, scored.Count))].spot;

        // Kept across rounds and cleared only in SetUp.
        lastSpot = chosen.Hit.Center;

        if (page is { } scanned)
        {
            // Only page games get a camo colour, sampled around the hit area.
            chosen = chosen with { Camo = scanned.ColorAround(chosen.Hit) };
        }
        return chosen;
    }

    Point? lastSpot;
    double nearTime;
    double lastGiggle;
    int lastTick;

    #endregion

    public override void Update(double dt)
    {
        StageTime += dt;

        Puffs.RemoveAll(p => Elapsed - p.Time > 0.6);
        Popups.RemoveAll(p => Elapsed - p.Time > 1.2);

        if (CurtainTime is { } t)
        {
            // While the curtain runs, the rest of Update is skipped, so the countdown and giggles
            // pause.
            var next = t + dt;
            // StartRound runs once, on the first frame at or past CurtainIn.
            if (next >= CurtainIn && !curtainSwapped)
            {
                curtainSwapped = true;
                StartRound();
            }
            CurtainTime = next >= CurtainLength ? null : next;
            return;
        }

        switch (Stage)
        {
            // The guard always matches; its only job is to add dt to HideTime, so HideTime
            // advances only in this stage.
            case SeekStage.Hiding when (HideTime += dt) is var _:
                TimeLeft -= dt;
                var ticks = (int)Math.Ceiling(TimeLeft);
                if (ticks < lastTick)
                {
                    lastTick = ticks;
                    if (ticks is <= 3 and > 0) SoundPlayer.Shared.Play(GameSound.Tick);
                }

                // nearTime builds while the pointer stays within 30 cells of the hit centre and
                // resets as soon as it leaves.
                if (CurrentSpot is { } spot && Pointer is { } p
                    && DeskPx.Hypot(p.X - spot.Hit.Center.X, p.Y - spot.Hit.Center.Y) < Cell * 30)
                    nearTime += dt;
                else nearTime = 0;

                // A prompted giggle needs 0.6 s near the spot and 1.6 s since the last one;
                // unprompted ones start at HintDelay and repeat every 2.5 s. Because lastGiggle
                // starts at 0, the first prompted one waits for HideTime 1.6.
                var found = nearTime >= 0.6 && HideTime - lastGiggle >= 1.6;
                if ((HideTime >= HintDelay && HideTime - lastGiggle >= 2.5) || found)
                {
                    lastGiggle = HideTime;
                    SoundPlayer.Shared.PlayInGame(SoundEffect.Giggle);
                }

                // A timeout ends the streak and starts the 1.15 s Laughing stage with a popup at
                // the pop-out point.
                if (TimeLeft <= 0)
                {
                    Streak = 0;
                    roundMissed = false;
                    TimeLeft = 0;
                    Stage = SeekStage.Laughing;
                    StageTime = 0;
                    SoundPlayer.Shared.PlayInGame(SoundEffect.Giggle);
                    SoundPlayer.Shared.Play(GameSound.Wrong);
                    if (CurrentSpot is { } missed)
                        Popups.Add(new Popup("Hee hee", PopPoint(missed), Elapsed));
                }
                break;

            // Both stages end the same way after 1.15 s.
            case SeekStage.Found when StageTime >= 1.15:
            case SeekStage.Laughing when StageTime >= 1.15:
                Round++;
                if (Round > Rounds)
                {
                    // Round is held at Rounds, so Status reads 10/10 after the game ends.
                    Round = Rounds;
                    // Integer math makes the bar Found >= 4.
                    SoundPlayer.Shared.Play(Found >= Rounds * 4 / 10 ? GameSound.Win : GameSound.Lose);
                    Finish();
                    break;
                }
                // Poof runs before CurrentSpot is cleared because it needs the spot's pop-out
                // point.
                Poof();
                CurrentSpot = null;
                CloseCurtain();
                break;
        }
    }

    /// <summary>
    /// Bursts 12 puffs evenly spaced 30° apart from the pop-out point, each at 10 to 22 cells of
    /// speed.
    /// </summary>
    void Poof()
    {
        if (CurrentSpot is not { } spot) return;
        var point = OutPoint(spot);
        for (var n = 0; n < 12; n++)
        {
            var angle = n / 12.0 * 2 * Math.PI;
            var distance = Cell * DeskRandom.Range(Rng, 10, 22);
            Puffs.Add(new Puff(point, new Vector(Math.Cos(angle) * distance, Math.Sin(angle) * distance), Elapsed));
        }
        SoundPlayer.Shared.PlayInGame(SoundEffect.Pop);
    }

    public override void Press(Point point)
    {
        // Clicks during the curtain, outside Hiding, or with no spot do nothing.
        if (CurtainTime is not null || Stage != SeekStage.Hiding || CurrentSpot is not { } spot) return;

        // The hit area is grown by 2 cells on every side before testing the click.
        if (spot.Hit.Inflate(Cell * 2).Contains(point))
        {
            // For example, TimeLeft 6.7, a third find in a row with no miss this round, and
            // HideTime 1.8 score 6 + 1 + 2 + 3 = 12, shown as "Quick +12 x3".
            Streak = roundMissed ? 0 : Streak + 1;
            roundMissed = false;
            var bonus = Math.Min(3, Math.Max(0, Streak - 1));
            var quick = HideTime < 2.5 ? 3 : 0;
            var points = (int)TimeLeft + 1 + bonus + quick;
            Found++;
            if (quick > 0) Quick++;
            Stage = SeekStage.Found;
            StageTime = 0;
            Score += points;
            var label = quick > 0 ? $"Quick +{points}" : $"Found +{points}";
            Popups.Add(new Popup(bonus > 0 ? $"{label} x{Streak}" : label, PopPoint(spot), Elapsed));
            SoundPlayer.Shared.Play(GameSound.Correct);
            SoundPlayer.Shared.PlayInGame(SoundEffect.Giggle);
        }
        else
        {
            MissTime = Elapsed;
            MissPoint = point;
            Misses++;
            roundMissed = true;
            // The 0.05 floor leaves the timeout to the countdown in Update.
            TimeLeft = Math.Max(0.05, TimeLeft - MissPenalty);
            // The popup stays 40 px from the sides and sits 6 cells above the click, but never
            // above Top + 30.
            Popups.Add(new Popup("-1s",
                new Point(Math.Min(Math.Max(point.X, 40), Arena.Width - 40), Math.Max(Top + 30, point.Y - Cell * 6)),
                Elapsed));
            SoundPlayer.Shared.Play(GameSound.Thud);
        }
    }

    /// How strongly the page's colours are blended into the pet: more on harder pages and in
    /// later rounds, none when it is not hiding on a page.
    public double CamoAmount
    {
        get
        {
            if (Level is not { } level) return 0;
            // Level 3 in round 10 gives 0.12 + 0.08 = 0.2, plus the 0.25 base, for 0.45; the cap
            // is 0.6.
            var grow = 0.06 * (level - 1) + 0.08 * RoundHeat;
            var amount = Math.Min(0.6, CurtainIn + grow);
            // A page's pattern is only what it is sitting on, so it fades as it pops out.
            return Stage != SeekStage.Hiding ? amount * Math.Max(0, 1 - PopAmount * 2) : amount;
        }
    }

    public Point PopPoint(Spot spot)
    {
        var point = OutPoint(spot);
        // X stays 90 px from the sides; y sits 11 of the spot's cells above the pop-out point, but
        // no higher than 4 cells below Top.
        return new Point(Math.Min(Math.Max(point.X, 90), Arena.Width - 90), Math.Max(Top + Cell * 4, point.Y - spot.Cell * 11));
    }

    /// Where the pet pops out, kept below the top bar.
    public Point OutPoint(Spot spot) => new(spot.Out.X, Math.Max(Top + spot.Cell * 10, spot.Out.Y));

    /// <summary>
    /// Eases from 0 to 1 over the first 0.3 s of Found or Laughing, and is 0 while hiding.
    /// </summary>
    public double PopAmount =>
        Stage == SeekStage.Hiding ? 0 : EaseOut(StageTime / 0.3);

    /// Giggling under cover, the cushion waggles where it is.
    public double Wiggle
    {
        get
        {
            // A lastGiggle of 0 means no giggle yet this round.
            if (Stage != SeekStage.Hiding || lastGiggle <= 0) return 0;
            var age = HideTime - lastGiggle;
            // A fast sine of up to 9 that decays to 0 over 0.8 s after each giggle.
            return age < 0.8 ? Math.Sin(age * 30) * 9 * (1 - age / 0.8) : 0;
        }
    }

    /// The pet pokes out a little while it giggles.
    public double PeekNudge
    {
        get
        {
            if (Stage != SeekStage.Hiding || lastGiggle <= 0) return 0;
            var age = HideTime - lastGiggle;
            // A half sine that rises to 1.5 of the spot's cells and falls back over 0.8 s.
            return age < 0.8 ? (CurrentSpot?.Cell ?? Cell) * 1.5 * Math.Sin(age / 0.8 * Math.PI) : 0;
        }
    }

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        switch (Stage)
        {
            case SeekStage.Found:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.Up;
                pose.Blush = true;
                break;

            case SeekStage.Laughing:
                // Toggles every 0.125 s, alternating the laughing frames.
                var flip = (int)(StageTime * 8) % 2 == 0;
                pose.Eyes = flip ? EyeStyle.Happy : EyeStyle.Closed;
                pose.Mouth = MouthStyle.Big;
                pose.RaiseLeft = true;
                pose.RaiseRight = flip;
                pose.BodyShift = flip ? 0 : 1;
                break;

            case SeekStage.Hiding:
                pose.Eyes = EyeStyle.Open;
                if (CurrentSpot is { } spot)
                {
                    switch (spot.Edge)
                    {
                        case Edge.Left: pose.LookX = -1; break;
                        case Edge.Right: pose.LookX = 1; break;
                        default: pose.LookY = -1; break;
                    }
                    // Within 45 cells, the eyes follow the pointer instead of the edge, with a
                    // dead zone of 4 cells left and right and from 8 above to 6 below; within 16
                    // cells they go wide.
                    if (Pointer is { } p &&
                        DeskPx.Hypot(p.X - spot.Center.X, p.Y - spot.Center.Y) is var dist && dist < Cell * 45)
                    {
                        pose.LookX = p.X > spot.Center.X + Cell * 4 ? 1 : p.X < spot.Center.X - Cell * 4 ? -1 : 0;
                        pose.LookY = p.Y < spot.Center.Y - Cell * 8 ? -1 : p.Y > spot.Center.Y + Cell * 6 ? 1 : 0;
                        if (dist < Cell * 16) pose.Eyes = EyeStyle.Surprised;
                    }
                }
                // The giggle face overrides the look for 0.8 s after each giggle.
                if (lastGiggle > 0 && HideTime - lastGiggle < 0.8)
                {
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                }
                // A blink for one tenth of a second every 3.7 s of hiding, including the first
                // tenth of a second.
                if ((int)(HideTime * 10) % 37 == 0) pose.Eyes = EyeStyle.Closed;
                break;
        }

        return pose;
    }
}
