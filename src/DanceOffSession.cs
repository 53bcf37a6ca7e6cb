/*
 * Runs one round of a four-lane rhythm game. SetUp times every beat from the section tempos, then
 * builds a randomized chart from eight-beat phrases; both read ModeIndex and Rng, so those must be
 * set first. Each Update steps the beat counter to play count-in and melody tones, turns overdue
 * notes into misses and finishes after the last beat, while KeyDown judges the nearest note in the
 * pressed lane. Hit and Miss share the combo, counters, score and popup state that the board, Pose
 * and Lean read to draw and pose the dancer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// Dance-Off: press the lane when the note reaches the hit marker.
/// </summary>
public sealed class DanceOffSession : GameSession
{
    public enum Judgement { Perfect, Good, Miss }

    public DanceOffSession(MiniGame game) : base(game) { }

    /// <summary>
    /// Time is when the note should be pressed, in elapsed seconds, and Approach is how long it
    /// travels. Judged is set once the note is hit or missed; since this is a struct held in a
    /// list, changes are written back as a with-copy.
    /// </summary>
    public record struct Note(double Time, int Lane, double Approach, bool Judged = false);
    public readonly record struct Popup(Judgement Judgement, int Lane, double Time);
    /// <summary>
    /// Time is when the spark was made; UpdateSparks drops it 0.45 s later.
    /// </summary>
    public record struct Spark(Point Point, Vector Velocity, double Time, Color Color);

    /// <summary>
    /// Beats per minute for each of the four sections, in order.
    /// </summary>
    public static readonly double[] BaseTempos = { 104, 114, 124, 136 };

    /// <summary>Seconds a note takes to slide from the spawn point to the hit marker.</summary>
    public static readonly double[] BaseApproaches = { 1.70, 1.50, 1.32, 1.18 };

    /// <summary>
    /// These arrays are indexed by ModeIndex: Easy, Normal, Hard.
    /// </summary>
    public static readonly double[] TempoScale = { 0.82, 1.0, 1.10 };
    public static readonly double[] ApproachScale = { 1.35, 1.0, 0.85 };
    public static readonly double[] PerfectWindows = { 0.080, 0.060, 0.050 };
    public static readonly double[] GoodWindows = { 0.170, 0.130, 0.110 };
    public static readonly double[] ScoreScale = { 0.7, 1.0, 1.3 };

    /// <summary>One tone per lane, played on a hit.</summary>
    public static readonly int[] LaneNotes = { 0, 2, 4, 7 };

    /// <summary>The tune played across the song, one tone per beat.</summary>
    public static readonly int[] Melody = { 0, 4, 2, 4, 5, 4, 2, 0 };

    /// <summary>Beats 0-3 are the count-in; the song is beats 4-115.</summary>
    public const int LeadIn = 4;

    /// <summary>
    /// The song splits into Sections of 28 beats each, the same 28 beats BuildChart keeps per
    /// section.
    /// </summary>
    public const int SongBeats = 112;
    public const int Sections = 4;

    /// <summary>
    /// One planned beat: the lanes pressed on the beat (none, one or two) and an optional lane half
    /// a beat later.
    /// </summary>
    private readonly record struct Beat(int[] Lanes, int? Offbeat);

    public override string[] Modes => new[] { "Easy", "Normal", "Hard" };

    /// <summary>Four steady tempos scaled by the picked mode.</summary>
    public double[] Tempos => BaseTempos.Select(tempo => tempo * TempoScale[ModeIndex]).ToArray();

    /// <summary>Perfect and Good windows in seconds for the picked mode.</summary>
    public double PerfectWindow => PerfectWindows[ModeIndex];

    public double GoodWindow => GoodWindows[ModeIndex];

    /// <summary>Which of the four sections a beat belongs to (0-3).</summary>
    public static int SectionOfBeat(int beat)
    {
        int song = beat - LeadIn;
        // Count-in beats count as section 0 and anything past the song stays in section 3.
        // Example: beat 32 is song beat 28, and 28 * 4 / 112 = 1.
        return song < 0 ? 0 : Math.Min(Sections - 1, song * Sections / SongBeats);
    }

    /// <summary>
    /// Seconds per beat. Example: Normal section 0 runs at 104 bpm, so 60 / 104 ≈ 0.577 s.
    /// </summary>
    public double LengthOfBeat(int beat) => 60.0 / Tempos[SectionOfBeat(beat)];

    /// <summary>
    /// Must be assigned before SetUp, which draws the whole chart from it.
    /// </summary>
    public Random Rng { get; set; } = new();
    public List<double> BeatTimes { get; private set; } = null!;
    public List<Note> Notes { get; private set; } = null!;
    public List<Popup> Popups { get; private set; } = null!;
    public List<Spark> Sparks { get; private set; } = null!;
    public int Combo { get; private set; }
    public int BestCombo { get; private set; }
    public int Perfects { get; private set; }
    public int Goods { get; private set; }
    public int Misses { get; private set; }

    /// <summary>Lane to elapsed time the key was last pressed, for the receptors.</summary>
    public Dictionary<int, double> Pressed { get; private set; } = new();

    /// <summary>The critter's dance move.</summary>
    public int? DanceLane { get; private set; }
    public double DanceTime { get; private set; }
    public Popup? LastJudgement { get; private set; }
    public int SectionShown { get; private set; }

    /// <summary>When the section callout appeared, for its flash.</summary>
    public double ShoutTime { get; private set; }

    private int lastBeat;

    /// <summary>
    /// Fills BeatTimes with the start of every beat plus one closing entry: 116 beats give 117
    /// times, the last being the song's end.
    /// </summary>
    private void TimeBeats()
    {
        var times = new List<double> { 0 };
        for (int beat = 0; beat < LeadIn + SongBeats; beat++)
        {
            times.Add(times[beat] + LengthOfBeat(beat));
        }
        BeatTimes = times;
    }

    public override string Status
    {
        get
        {
            // Counts down the time left, never below zero.
            double clock = Math.Max(0, SongLength - Elapsed);
            string mult = Multiplier > 1 ? $"  ·  Score x{Multiplier}" : "";
            return Clock(clock) + mult;
        }
    }

    public override string OverTitle => Grade switch
    {
        "S" => "Top dancer",
        "A" => "Great moves",
        "B" => "Nice moves",
        _ => "Keep practicing",
    };

    public override string OverDetail =>
        $"{Modes[ModeIndex]} · grade {Grade} · {Perfects} perfect · best combo {BestCombo}";

    /// <summary>Time to the final beat, plus a moment to enjoy the last call.</summary>
    public double SongLength => (BeatTimes.Count == 0 ? 0 : BeatTimes[BeatTimes.Count - 1]) + 1.2;

    /// <summary>Every ten in a row adds one to the score multiplier, up to x4.</summary>
    public int Multiplier => 1 + Math.Min(3, Combo / 10);

    /// <summary>
    /// lastBeat is -1 until the first Update, so this reads 0 at the start.
    /// </summary>
    public int CurrentBeat => Math.Max(0, lastBeat);

    public double BeatPhase
    {
        get
        {
            // Clamped to the last real beat so the index and its length stay valid once the
            // closing time has passed; the fraction is held between 0 and 1.
            int beat = Math.Min(CurrentBeat, BeatTimes.Count - 2);
            double start = BeatTimes[beat];
            return Math.Min(1, Math.Max(0, (Elapsed - start) / LengthOfBeat(beat)));
        }
    }

    public double Accuracy
    {
        get
        {
            int total = Perfects + Goods + Misses;
            if (total <= 0)
            {
                return 0;
            }
            // A good is half a press, for grading.
            return (Perfects + Goods * 0.5) / total;
        }
    }

    /// <summary>
    /// S also needs three misses or fewer; otherwise high accuracy falls through to A. Example: 94
    /// perfect, 2 good and 4 misses give (94 + 1) / 100 = 0.95, yet grade A.
    /// </summary>
    public string Grade => Accuracy switch
    {
        >= 0.92 when Misses <= 3 => "S",
        >= 0.80 => "A",
        >= 0.60 => "B",
        _ => "C",
    };

    public double BigCell => Cell * 2;

    /// <summary>
    /// At least 54 pixels wide, however small Cell is.
    /// </summary>
    public double LaneWidth => Math.Max(54, Cell * 12);
    public double ColumnCenterX => Arena.Width / 2;

    /// <summary>The floor: the critter stands here, feet a little inside the playfield.</summary>
    public double FloorY => Arena.Height - Cell * 3;

    /// <summary>The spotlight ring the notes are judged at.</summary>
    public double HitY => FloorY - BigCell * 14 - Cell * 6;

    /// <summary>The high spawn point, where a note starts down its column.</summary>
    public double SpawnY => 96;

    /// <summary>Centre x of a lane: four equal columns around the centre line.</summary>
    public double LaneX(int lane) => ColumnCenterX + (lane - 1.5) * LaneWidth;

    /// <summary>Screen y of a note: it spawns at the top of its column and rides it straight down to the ring.</summary>
    public double NoteY(Note note)
    {
        // progress is 1 a full Approach before the note's time and 0 at it, so y runs from SpawnY
        // to HitY and keeps going below the ring once late. Example: Approach 1.5 s with 0.75 s
        // left gives 0.5, halfway.
        double progress = (note.Time - Elapsed) / note.Approach;
        return HitY - (HitY - SpawnY) * progress;
    }

    public override void SetUp()
    {
        // BeatTimes must exist before BuildChart, which takes note times from it.
        TimeBeats();
        Notes = BuildChart();
        Popups = new List<Popup>();
        Sparks = new List<Spark>();
        Combo = 0;
        BestCombo = 0;
        Perfects = 0;
        Goods = 0;
        Misses = 0;
        Pressed = new Dictionary<int, double>();
        DanceLane = null;
        // -10 places the last dance move and callout far in the past so neither counts as recent.
        DanceTime = -10;
        LastJudgement = null;
        SectionShown = 0;
        ShoutTime = -10;
        // -1 lets the first Update step onto beat 0 and play the first count-in tone.
        lastBeat = -1;
    }

    private List<Note> BuildChart()
    {
        // lane is shared by every Step call, so the chart walks on from lane to lane across
        // phrases and sections.
        int lane = Rng.Next(4);
        int[] moves = { 1, 1, 2, 3 };

        int Step()
        {
            // Each move in the array is 1, 2 or 3 lanes, so a step taken from it changes lane; 1
            // is listed twice.
            lane = (lane + DeskRandom.Pick(Rng, moves)) % 4;
            return lane;
        }

        List<Beat> Phrase(int section)
        {
            // mix picks the pattern style per section: Easy uses 0, 0, 1, 1, Normal 0, 1, 2, 3 and
            // Hard 1, 2, 3, 3.
            int mix = ModeIndex == 0 ? Math.Min(1, section / 2) // Easy stays simpler every section
                : ModeIndex == 2 ? Math.Min(3, section + 1)     // Hard never starts simple
                : section;
            var beats = new List<Beat>();
            for (int i = 0; i < 8; i++)
            {
                switch (mix)
                {
                    case 0: // simple: every other beat, sometimes one more
                        beats.Add(new Beat(i % 2 == 0 || DeskRandom.Unit(Rng) < 0.25
                            ? [Step()] : Array.Empty<int>(), null));
                        break;
                    case 1: // quarters only
                        beats.Add(new Beat([Step()], null));
                        break;
                    case 2: // quarters with a step in the offbeats
                        int on = Step();
                        beats.Add(new Beat([on], i % 2 == 1 && DeskRandom.Unit(Rng) < 0.4 ? Step() : null));
                        break;
                    default: // mostly offbeats, the odd double press
                        int at = Step();
                        // A double press pairs a lane with the opposite one, and only on phrase
                        // beats 0 and 4.
                        int[] lanes = i % 4 == 0 && DeskRandom.Unit(Rng) < 0.5 ? [at, (at + 2) % 4] : [at];
                        beats.Add(new Beat(lanes, DeskRandom.Unit(Rng) < 0.55 ? Step() : null));
                        break;
                }
            }
            return beats;
        }

        List<Beat> Vary(List<Beat> source)
        {
            // New Beats replace the picked ones rather than editing their arrays, so the first
            // phrase stays unchanged where the plan reuses it.
            var result = new List<Beat>(source);
            // Shift the lanes of two beats that have presses.
            int[] melodic = Enumerable.Range(0, result.Count).Where(i => result[i].Lanes.Length > 0).ToArray();
            Rng.Shuffle(melodic);
            foreach (int at in melodic.Take(2))
            {
                // Every lane of the beat, offbeat included, moves by the same amount, so a double
                // press stays two lanes apart.
                int shift = Rng.Next(1, 4);
                Beat old = result[at];
                result[at] = new Beat(
                    old.Lanes.Select(lane => (lane + shift) % 4).ToArray(),
                    old.Offbeat is int off ? (off + shift) % 4 : null);
            }
            return result;
        }

        const int PhraseBeats = 28; // beats kept per section
        var plan = new List<Beat>();
        for (int section = 0; section < Sections; section++)
        {
            List<Beat> first = Phrase(section);
            List<Beat> second = Vary(first);
            // Each section plays the phrase twice and its variation twice, 32 beats cut to 28, so
            // four sections fill the 112 song beats exactly.
            plan.AddRange(first.Concat(first).Concat(second).Concat(second).Take(PhraseBeats));
        }

        var notes = new List<Note>();
        for (int index = 0; index < plan.Count; index++)
        {
            Beat beat = plan[index];
            // Chart beats begin after the count-in.
            int beatNumber = index + LeadIn;
            double time = BeatTimes[beatNumber];
            double offsetLength = LengthOfBeat(beatNumber) / 2;
            // Faster sections give notes less time to approach.
            double approach = BaseApproaches[SectionOfBeat(beatNumber)] * ApproachScale[ModeIndex];
            foreach (int noteLane in beat.Lanes)
            {
                notes.Add(new Note(time, noteLane, approach));
            }
            // The song's final beat gets no offbeat note.
            if (beat.Offbeat is int off && index < PhraseBeats * Sections - 1)
            {
                notes.Add(new Note(time + offsetLength, off, approach));
            }
        }
        // Sorted by time so KeyDown can stop scanning once notes lie far ahead; OrderBy is stable,
        // so notes sharing a time keep their order.
        return notes.OrderBy(note => note.Time).ToList();
    }

    public override void Update(double dt)
    {
        // Judgement popups last 0.6 s.
        Popups.RemoveAll(p => Elapsed - p.Time > 0.6);
        UpdateSparks(dt);

        bool advanced = false;
        // A long frame can pass several beats; the loop catches up, but the tones below play once,
        // for the last beat reached.
        while (lastBeat + 1 < BeatTimes.Count && Elapsed >= BeatTimes[lastBeat + 1])
        {
            lastBeat++;
            advanced = true;
        }
        // The bound skips the closing entry of BeatTimes, which ends the song rather than starting
        // a beat.
        if (advanced && lastBeat < LeadIn + SongBeats)
        {
            if (lastBeat < LeadIn)
            {
                SoundPlayer.Shared.Play(GameSound.Countdown);
            }
            else
            {
                int song = lastBeat - LeadIn;
                SoundPlayer.Shared.Play(GameSound.Note, Melody[song % Melody.Length]);
                // Every fourth song beat adds an accent.
                if (song % 4 == 0)
                {
                    SoundPlayer.Shared.Play(GameSound.Beat);
                }
            }
            int section = SectionOfBeat(lastBeat);
            // SectionShown starts at 0, so only sections 1 to 3 get a callout.
            if (section > SectionShown)
            {
                SectionShown = section;
                ShoutTime = Elapsed;
                SoundPlayer.Shared.Play(GameSound.Go);
            }
        }

        // A note still unpressed once the press window has closed is a miss.
        for (int i = 0; i < Notes.Count; i++)
        {
            Note note = Notes[i];
            // Example: on Normal the window is 0.13 s, so a note due at 10.00 s is missed on the
            // first Update after 10.13 s.
            if (!note.Judged && Elapsed - note.Time > GoodWindow)
            {
                Notes[i] = note with { Judged = true };
                Miss(note.Lane);
            }
        }

        // The round ends 1.2 s after the last beat time, with Win or Sad picked from the final
        // grade.
        if (Elapsed >= SongLength)
        {
            SoundPlayer.Shared.Play(Grade == "C" ? GameSound.Sad : GameSound.Win);
            Finish();
        }
    }

    public override void KeyDown(GameKey key)
    {
        int lane = key.Kind switch
        {
            GameKeyKind.Left => 0,
            GameKeyKind.Down => 1,
            GameKeyKind.Up => 2,
            GameKeyKind.Right => 3,
            _ => -1,
        };
        if (lane < 0)
        {
            return;
        }
        // Recorded before the search, so a press with no note nearby still lights the receptor.
        Pressed[lane] = Elapsed;

        // The nearest unjudged note in that lane.
        int? best = null;
        double bestOffset = double.MaxValue;
        for (int i = 0; i < Notes.Count; i++)
        {
            Note note = Notes[i];
            if (note.Lane != lane || note.Judged)
            {
                continue;
            }
            double offset = Math.Abs(note.Time - Elapsed);
            if (offset < bestOffset)
            {
                bestOffset = offset;
                best = i;
            }
            // Notes are sorted by time, so once a note more than 0.4 s ahead has been checked,
            // later ones can only be farther away.
            if (note.Time - Elapsed > 0.4)
            {
                break;
            }
        }

        // A press more than 0.18 s from every note is ignored: no miss and no combo break.
        if (best is not int index || bestOffset > 0.18)
        {
            return;
        }
        Notes[index] = Notes[index] with { Judged = true };
        if (bestOffset <= PerfectWindow)
        {
            Hit(lane, Judgement.Perfect);
        }
        else if (bestOffset <= GoodWindow)
        {
            Hit(lane, Judgement.Good);
        }
        else
        {
            // Between GoodWindow and 0.18 s the note is used up as a miss. Example: Hard's good
            // window is 0.11 s, so a press 0.15 s off is a miss.
            Miss(lane);
        }
    }

    private void Hit(int lane, Judgement judgement)
    {
        // Multiplier reads the combo after this increment. Example: the tenth hit in a row on Hard
        // scores 300 * 2 * 1.3 = 780 for a perfect.
        Combo++;
        BestCombo = Math.Max(BestCombo, Combo);
        if (judgement == Judgement.Perfect)
        {
            Perfects++;
            Score += (int)Math.Round(300 * Multiplier * ScoreScale[ModeIndex], MidpointRounding.AwayFromZero);
        }
        else
        {
            Goods++;
            Score += (int)Math.Round(100 * Multiplier * ScoreScale[ModeIndex], MidpointRounding.AwayFromZero);
        }
        DanceLane = lane;
        DanceTime = Elapsed;
        var popup = new Popup(judgement, lane, Elapsed);
        Popups.Add(popup);
        LastJudgement = popup;
        SoundPlayer.Shared.Play(GameSound.Note, LaneNotes[lane]);
        Point origin = new(LaneX(lane), HitY);
        // Sparks spread evenly round a circle, and every third one is white.
        int count = judgement == Judgement.Perfect ? 12 : 6;
        Color burst = DanceArt.LaneColor(lane);
        for (int i = 0; i < count; i++)
        {
            double angle = i / (double)count * 2 * Math.PI;
            // Speed scales with Cell but never below 0.8 times the base range.
            double speed = DeskRandom.Range(Rng, 120, 260) * Math.Max(0.8, Cell / 6);
            Sparks.Add(new Spark(origin, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                Elapsed, i % 3 == 0 ? Colors.White : burst));
        }
    }

    private void Miss(int lane)
    {
        Misses++;
        // Checked before the reset, so breaking a combo of ten or more plays a different sound.
        SoundPlayer.Shared.Play(Combo >= 10 ? GameSound.Oops : GameSound.Pop);
        Combo = 0;
        var popup = new Popup(Judgement.Miss, lane, Elapsed);
        Popups.Add(popup);
        LastJudgement = popup;
    }

    private void UpdateSparks(double step)
    {
        // Sparks live 0.45 s.
        Sparks.RemoveAll(s => Elapsed - s.Time > 0.45);
        for (int i = 0; i < Sparks.Count; i++)
        {
            Spark spark = Sparks[i];
            // Speed drops by 8% on each call, so how fast sparks slow depends on how often Update
            // runs.
            Vector speed = spark.Velocity * 0.92;
            Sparks[i] = spark with
            {
                Point = new Point(spark.Point.X + speed.X * step, spark.Point.Y + speed.Y * step),
                Velocity = speed,
            };
        }
    }

    public override Control Board() => new DanceOffBoard(this);

    public BuddyPose Pose()
    {
        var pose = new BuddyPose();
        if (Phase != GamePhase.Playing)
        {
            pose.Mouth = MouthStyle.Smile;
            pose.Eyes = Phase == GamePhase.Over ? EyeStyle.Happy : EyeStyle.Open;
            pose.RaiseRight = Phase == GamePhase.Over;
            return pose;
        }
        // The body dips during the first quarter of each beat.
        bool down = BeatPhase < 0.25;
        pose.BodyShift = down ? 1 : 0;
        pose.Mouth = Combo >= 10 ? MouthStyle.Laugh : MouthStyle.Smile;
        pose.Eyes = Combo >= 20 ? EyeStyle.Happy : EyeStyle.Open;
        // A hit overrides the bounce for 0.32 s with a move picked by lane.
        if (DanceLane is int lane && Elapsed - DanceTime < 0.32)
        {
            pose.BodyShift = 0;
            switch (lane)
            {
                case 0:
                    pose.RaiseLeft = true;
                    pose.LookX = -1;
                    break;
                case 1:
                    pose.BodyShift = 2;
                    pose.Eyes = EyeStyle.Closed;
                    break;
                case 2:
                    pose.Arms = ArmStyle.Up;
                    pose.Stretch = true;
                    pose.LookY = -1;
                    break;
                default:
                    pose.RaiseRight = true;
                    pose.LookX = 1;
                    break;
            }
            pose.Mouth = MouthStyle.Big;
            pose.Blush = Combo >= 5;
        }
        else if (LastJudgement is { Judgement: Judgement.Miss } miss && Elapsed - miss.Time < 0.4)
        {
            // Shown for 0.4 s after a miss, and only when no dance move is playing.
            pose.Eyes = EyeStyle.Squint;
            pose.Mouth = MouthStyle.Wavy;
        }
        return pose;
    }

    /// <summary>The tilt the whole dancer takes: it leans toward the lane it just hit and on each beat.</summary>
    public double Lean
    {
        get
        {
            if (DanceLane is int lane && Elapsed - DanceTime < 0.32)
            {
                // The outer lanes lean -8 or 8; the inner lanes stay upright.
                return lane switch { 0 => -8, 3 => 8, _ => 0 };
            }
            // Outside a move it sways: the sine crosses zero at every beat and swings the other
            // way each beat, peaking at 4 mid-beat.
            return Phase == GamePhase.Playing ? Math.Sin((CurrentBeat + BeatPhase) * Math.PI) * 4 : 0;
        }
    }
}
