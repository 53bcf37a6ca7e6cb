/*
 * Runs one timed unscramble round. SetUp clears all state and draws the first word through
 * NextWord. KeyDown then sends letters, deletes, Return and Space to SetTyped, Submit and
 * ShuffleTiles, while Update drains the clock each frame. A correct Submit adds score and seconds,
 * spawns a popup and letter floaters, and draws a next word whose length band rises with Level.
 * Moments such as WordBorn, CheerAt, ShakeAt and AsleepAt are stored as Elapsed values, which
 * HintTiles and Pose compare against Elapsed to pick hints and the pet's face.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class ScrambleSession : GameSession
{
    /// <summary>
    /// StartTime is both the opening clock and the divisor in Sleepiness; MaxTime caps how far time
    /// bonuses can push TimeLeft.
    /// </summary>
    public const double StartTime = 30, MaxTime = 40;

    public string Word { get; private set; } = "FENNEFEN";
    public char[] Letters { get; private set; } = "FENNEFEN".ToCharArray();
    public string Typed { get; private set; } = "";
    public int Solved { get; private set; }
    public int Quick { get; private set; }
    public double TimeLeft { get; private set; } = StartTime;
    /// <summary>
    /// -10 places the moment well in the past, so windows measured as Elapsed minus a stamp start
    /// out closed.
    /// </summary>
    public double WordBorn { get; private set; } = -10;

    // Seconds won back per word: more for longer words, a little less as the
    // count climbs, and never under 2.
    public double TimeBonus => Math.Max(2, Math.Round((Word.Length * 0.9 - Solved * 0.1) * 2,
        MidpointRounding.AwayFromZero) / 2);

    /// <summary>
    /// Null while awake; once set, the clock stops draining, Submit, Skip, ShuffleTiles and KeyDown
    /// return early, and Update calls Finish after 2.2 seconds.
    /// </summary>
    public double? AsleepAt { get; private set; }
    public double ShakeAt { get; private set; } = -10;
    public double CheerAt { get; private set; } = -10;
    /// <summary>
    /// Incremented by SetUp, Submit, Skip and ShuffleTiles and never lowered, so only its changes
    /// carry meaning.
    /// </summary>
    public int FocusToken { get; private set; }
    public List<Popup> Popups { get; private set; } = new();
    public List<Floater> Floaters { get; private set; } = new();
    /// <summary>
    /// Stamped in Submit when a solve moves Level into a new step.
    /// </summary>
    public double LevelAt { get; private set; } = -10;

    // Tiles that give away the word's first letters once it has gone unsolved
    // for a while (0, 1 or 2 tiles).
    public List<int> HintTiles
    {
        get
        {
            // No hints before play starts or once the pet is asleep.
            if (Phase != GamePhase.Playing || AsleepAt != null)
                return new List<int>();

            double stuck = Elapsed - WordBorn;
            // A word unsolved for 10 seconds shows one tile; after 15 seconds it shows two.
            int count = stuck >= 14 ? 2 : stuck >= 8 ? 1 : 0;
            var tiles = new List<int>();

            foreach (char c in Word.Take(count))
            {
                for (int i = 0; i < Letters.Length; i++)
                {
                    // Each hint letter claims the first matching tile not already claimed, so a
                    // doubled first letter highlights two different tiles.
                    if (Letters[i] == c && !tiles.Contains(i))
                    {
                        tiles.Add(i);
                        break;
                    }
                }
            }

            return tiles;
        }
    }

    // What the board should say while the game is happening.
    public override string Status => $"{Solved} word{(Solved == 1 ? "" : "s")}";

    public override bool WantsText => AsleepAt == null;

    public override string OverTitle => "Zzz…";
    public override string OverDetail =>
        $"{PetName.Current} dozed off after {Solved} word{(Solved == 1 ? "" : "s")}";

    /// <summary>
    /// Filtered to 4–9 letters, which together cover every band that Lengths can ask for.
    /// </summary>
    public static readonly string[] Words = new[]
    {
        "APPLE", "BEACH", "BREAD", "CANDY", "CLOUD", "DREAM", "EAGLE", "FAIRY", "FROST", "GHOST",
        "GRAPE", "HAPPY", "HONEY", "JELLY", "KOALA", "LEMON", "MANGO", "MOUSE", "OCEAN", "PANDA",
        "PEACH", "PIANO", "PIZZA", "PLANT", "QUEEN", "RIVER", "ROBOT", "SMILE", "SNAKE", "STORM",
        "TIGER", "TOAST", "TRAIN", "WATER", "WHALE", "ZEBRA", "BAKE", "BEAR", "BIRD", "BOAT",
        "CAKE", "CAMP", "COOKIE", "DUCK", "FISH", "FROG", "GAME", "GIFT", "HOME", "KITE",
        "LAMP", "LEAF", "LION", "MILK", "MOON", "NEST", "PARK", "PINK", "RAIN", "ROSE",
        "SAND", "SHIP", "SNOW", "SOCK", "STAR", "SWIM", "TREE", "WAVE", "WIND", "WOLF",
        "BANANA", "BASKET", "BUTTER", "CASTLE", "CHERRY", "CIRCLE", "COFFEE", "DRAGON", "FLOWER",
        "FOREST", "GARDEN", "GUITAR", "HAMMER", "ISLAND", "JUNGLE", "KITTEN", "LADDER", "MARKET",
        "MONKEY", "ORANGE", "PENCIL", "PEPPER", "PLANET", "PUPPET", "PURPLE", "RABBIT", "ROCKET",
        "SILVER", "SPRING", "SUMMER", "TURTLE", "WINTER", "WIZARD", "YELLOW",
        "BALLOON", "BLANKET", "BREEZE", "CAMPING", "CARAMEL", "CRAYON", "CUPCAKE", "DOLPHIN",
        "GIRAFFE", "HARVEST", "HOLIDAY", "KINGDOM", "LANTERN", "MORNING", "MUFFIN", "NAPKIN",
        "OCTOPUS", "PANCAKE", "PENGUIN", "PICNIC", "POPCORN", "PUMPKIN", "RAINBOW", "SANDWICH",
        "SUNSHINE", "TEACUP", "TRUMPET", "UNICORN", "VOLCANO", "WAFFLE",
        "BIRTHDAY", "BLUEBIRD", "BUTTERFLY", "CAMPFIRE", "DINOSAUR", "ELEPHANT", "FIREFLY",
        "MOONBEAM", "NOTEBOOK", "PAJAMAS", "PINEAPPLE", "SNOWFLAKE", "STARFISH", "SWEATER",
        "TREASURE", "UMBRELLA", "BLOSSOM", "COMPASS", "CRICKET", "MEADOW", "PEBBLE", "PILLOW",
        "SPARKLE", "TEDDY", "VELVET", "WHISTLE",
        "MUSHROOM", "SNOWBALL", "SEASHELL", "KANGAROO", "HEDGEHOG", "BROCCOLI", "FLAMINGO",
        "LAVENDER", "MOUNTAIN", "BACKPACK", "HONEYBEE", "CHOCOLATE", "DANDELION", "TELESCOPE",
        "SUNFLOWER", "BLUEBERRY", "ADVENTURE", "CROCODILE", "WATERFALL", "SCARECROW",
    }.Where(w => w.Length is >= 4 and <= 9).ToArray();

    /// <summary>
    /// Words drawn lately, oldest first, kept to at most 40 so NextWord avoids repeats.
    /// </summary>
    private List<string> recent = new();

    /// <summary>
    /// Can be replaced with a seeded Random to make picks and shuffles repeatable.
    /// </summary>
    internal Random Rng { get; set; } = Random.Shared;

    public ScrambleSession(MiniGame game) : base(game) { }

    public override Control Board() => new ScrambleBoard(this);

    public override void Prepare()
    {
        // Only resets the showcase word before a game starts, so it can't overwrite a round in
        // progress.
        if (Phase != GamePhase.NotStarted) return;

        Word = "FENNEFEN";
        Letters = Word.ToCharArray();
        Typed = "";
        TimeLeft = StartTime;
    }

    public override void SetUp()
    {
        TimeLeft = StartTime;
        Solved = 0;
        Typed = "";
        Popups = new();
        Floaters = new();
        AsleepAt = null;
        // WordBorn is overwritten by NextWord just below; the others stay in the past until an
        // event stamps them.
        ShakeAt = CheerAt = LevelAt = WordBorn = -10;
        recent = new();
        Quick = 0;

        NextWord();
        FocusToken++;
    }

    // Harder as the rounds pile up: longer words, four-letter scraps left behind.

    public int Level => Solved < 3 ? 1 : Solved < 6 ? 2 : Solved < 10 ? 3 : Solved < 15 ? 4 : 5;

    /// <summary>
    /// For example, at Level 3 (6–9 words solved) words of 5 to 7 letters are drawn.
    /// </summary>
    public (int Min, int Max) Lengths => Level switch
    {
        1 => (4, 5),
        2 => (4, 6),
        3 => (5, 7),
        4 => (6, 8),
        _ => (7, 9),
    };

    private void Shuffle(char[] items)
    {
        for (int i = items.Length - 1; i > 0; i--)
        {
            // Fisher–Yates: picking j from 0..i inclusive gives every ordering an equal chance.
            int j = Rng.Next(i + 1);
            (items[i], items[j]) = (items[j], items[i]);
        }
    }

    private void NextWord()
    {
        var range = Lengths;
        var pool = Words.Where(w => w.Length >= range.Min && w.Length <= range.Max
                                    && !recent.Contains(w)).ToList();
        // Once every word in the band has been used lately, the history is cleared and the whole
        // band is open again.
        if (pool.Count == 0)
        {
            recent = new();
            pool = Words.Where(w => w.Length >= range.Min && w.Length <= range.Max).ToList();
        }

        // FENNEFEN is used only if the band still holds no word.
        Word = pool.Count > 0 ? pool[Rng.Next(pool.Count)] : "FENNEFEN";
        recent.Add(Word);
        if (recent.Count > 40) recent.RemoveAt(0);

        // Shuffle until it actually looks different, so a word never turns up as
        // itself. Only worth doing when there are letters to move about.
        char[] letters = Word.ToCharArray();
        do
        {
            Shuffle(letters);
        } while (new string(letters) == Word && Word.Distinct().Count() > 1);

        Letters = letters;
        // Restarts both the hint timer and the five-second quick window.
        WordBorn = Elapsed;
        Typed = "";
    }

    // MARK: Letters

    public void SetTyped(string value)
    {
        // Keeps only letters, upper-cased, and no more of them than the word is long.
        string cleaned = new(value.ToUpperInvariant().Where(char.IsLetter).Take(Word.Length).ToArray());
        // For a five-letter word, "ab1cdef" becomes "ABCDE"; unchanged text returns before any
        // sound or redraw.
        if (cleaned == Typed) return;

        // The tick only plays when text grew, with the second argument rising with length up to 7.
        if (cleaned.Length > Typed.Length)
            SoundPlayer.Shared.Play(GameSound.Tick, Math.Min(7, cleaned.Length));

        Typed = cleaned;
        MarkChanged();
    }

    // Which tiles are already on the line. Using a letter twice takes two copies.
    public bool[] UsedMask
    {
        get
        {
            // Each tile claims one unclaimed copy of its letter from the typed text. Tiles "PAPLE"
            // with "AP" typed give true, true, false, false, false.
            var pool = Typed.ToList();
            return Letters.Select(letter =>
            {
                int index = pool.IndexOf(letter);
                if (index < 0) return false;

                pool.RemoveAt(index);
                return true;
            }).ToArray();
        }
    }

    // MARK: Play

    public bool Accepts(string guess) =>
        guess.Length == Word.Length
        && (guess == Word
            || (guess.OrderBy(c => c).SequenceEqual(Word.OrderBy(c => c))
                && Desktop.Current.IsWord(guess.ToLowerInvariant())));

    /// <summary>
    /// Accepts lets any same-letters word the dictionary knows pass as well, so "LIMES" counts for
    /// "SMILE" if IsWord agrees.
    /// </summary>
    public void Submit()
    {
        if (Phase != GamePhase.Playing || AsleepAt != null) return;

        if (Accepts(Typed))
        {
            // Fast answers are worth a little more. A slow answer ends the streak.
            Quick = Elapsed - WordBorn < 5 ? Quick + 1 : 0;
            // A six-letter word on a streak of 2 scores 60 + 10 = 70.
            int bonus = Word.Length * 10 + 5 * Quick;
            // Read before Solved++ changes it. Six letters with 4 solved give (5.4 - 0.4) × 2 =
            // 10, halved to 5 seconds; five letters with none solved give 4.5.
            double timeBonus = TimeBonus;
            // Kept from before the solve so the comparison below can see a step up.
            int level = Level;

            Score += bonus;
            Solved++;
            TimeLeft = Math.Min(MaxTime, TimeLeft + timeBonus);

            // Whole seconds print as "5", halves as "4.5", with no culture-specific comma.
            string seconds = timeBonus == Math.Round(timeBonus)
                ? ((int)timeBonus).ToString(CultureInfo.InvariantCulture)
                : timeBonus.ToString("0.0", CultureInfo.InvariantCulture);
            // Replaces the list, so only the newest popup shows.
            Popups = new List<Popup>
            {
                new(Quick > 0 ? $"Quick x{Quick}  +{bonus}  +{seconds}s" : $"+{bonus}  +{seconds}s",
                    Arcade.Good, Elapsed),
            };

            if (Level != level)
            {
                LevelAt = Elapsed;
                SoundPlayer.Shared.Play(GameSound.Go);
            }

            CheerAt = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Correct);

            // Floaters start from the solved word's tile spots, before NextWord swaps the letters,
            // with a random drift between -60 and 60.
            for (int i = 0; i < Letters.Length; i++)
            {
                Floaters.Add(new Floater(Letters[i], ScrambleLayout.TileCenter(i, Letters.Length),
                    Elapsed, Rng.NextDouble() * 120 - 60));
            }

            NextWord();
        }
        else if (Typed.Length > 0)
        {
            // An empty line on Return does nothing beyond resetting focus.
            ShakeAt = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Wrong);
        }

        FocusToken++;
        MarkChanged();
    }

    public void Skip()
    {
        if (Phase != GamePhase.Playing || AsleepAt != null) return;

        // The floor keeps Skip itself from reaching zero, so the next Update runs the
        // falling-asleep step.
        TimeLeft = Math.Max(0.01, TimeLeft - 3);
        Quick = 0;

        Popups = new List<Popup> { new($"It was {Word}  -3s", Arcade.Bad, Elapsed) };
        SoundPlayer.Shared.Play(GameSound.Whack);

        NextWord();
        FocusToken++;
        MarkChanged();
    }

    public void ShuffleTiles()
    {
        if (Phase != GamePhase.Playing || AsleepAt != null) return;

        var letters = Letters.ToArray();
        Shuffle(letters);
        Letters = letters;

        SoundPlayer.Shared.Play(GameSound.Select);
        FocusToken++;
        MarkChanged();
    }

    public override void KeyDown(GameKey key)
    {
        if (AsleepAt != null) return;

        switch (key.Kind)
        {
            case GameKeyKind.Character when char.IsLetter(key.Char):
                SetTyped(Typed + key.Char);
                break;
            case GameKeyKind.Delete:
                // Drops the last letter, if there is one.
                SetTyped(Typed.Length == 0 ? "" : Typed[..^1]);
                break;
            case GameKeyKind.ReturnKey:
                Submit();
                break;
            case GameKeyKind.Space:
                ShuffleTiles();
                break;
        }
    }

    // MARK: Timeline

    public override void Update(double dt)
    {
        // Popups live 1.4 seconds and floaters 0.8, counted from their Born time.
        Popups.RemoveAll(p => Elapsed - p.Born > 1.4);
        Floaters.RemoveAll(f => Elapsed - f.Born > 0.8);

        if (AsleepAt.HasValue)
        {
            // Hold the doze on screen for a beat before the verdict appears.
            if (Elapsed - AsleepAt.Value > 2.2) Finish();
            return;
        }

        double before = TimeLeft;
        TimeLeft = Math.Max(0, TimeLeft - dt);

        // Ticks once per whole second crossed in the last five seconds, but not on the frame that
        // hits zero.
        if (TimeLeft <= 5 && Math.Floor(before) != Math.Floor(TimeLeft) && TimeLeft > 0)
            SoundPlayer.Shared.Play(GameSound.Tick);

        if (TimeLeft <= 0)
        {
            // Stamped once; from the next frame Update takes the branch above and counts toward
            // Finish.
            AsleepAt = Elapsed;
            SoundPlayer.Shared.Play(GameSound.Lose);
            MarkChanged();
        }
    }

    // How tired FenneFen looks, 0 (awake) to 1 (asleep).
    public double Sleepiness => AsleepAt.HasValue ? 1 : Math.Max(0, Math.Min(1, 1 - TimeLeft / StartTime));

    public BuddyPose Pose()
    {
        // Checked in order: asleep, then cheer for 0.7 seconds, then shake for 0.5, then
        // drowsiness by time left.
        var pose = new BuddyPose();

        if (AsleepAt.HasValue)
        {
            pose.Eyes = EyeStyle.Closed; pose.Mouth = MouthStyle.Small; pose.BodyShift = 1;
            pose.Blush = true;
            return pose;
        }

        if (Elapsed - CheerAt < 0.7)
        {
            pose.Eyes = EyeStyle.Surprised; pose.Mouth = MouthStyle.Big; pose.Arms = ArmStyle.Up;
            return pose;
        }

        if (Elapsed - ShakeAt < 0.5)
        {
            pose.Eyes = EyeStyle.Squint; pose.Mouth = MouthStyle.Frown;
            return pose;
        }

        // Gets drowsier as the clock runs down.
        pose.LookY = 1;
        if (TimeLeft > 12)
        {
            pose.Mouth = MouthStyle.Smile;
            // Blinks for 0.12 seconds out of every 3.1.
            if (Elapsed % 3.1 < 0.12) pose.Eyes = EyeStyle.Closed;
        }
        else if (TimeLeft > 8)
        {
            pose.Eyes = EyeStyle.Squint; pose.Mouth = Elapsed % 4 < 0.9 ? MouthStyle.Yawn : MouthStyle.HalfClosed;
        }
        else if (TimeLeft > 4)
        {
            pose.Eyes = Elapsed % 1.6 < 0.25 ? EyeStyle.Closed : EyeStyle.Half;
            pose.Mouth = MouthStyle.Small;
            // Sways between 0 and 1 about 1.2 times a second.
            pose.BodyShift = (int)(Elapsed * 1.2) % 2;
        }
        else
        {
            pose.Eyes = EyeStyle.Closed; pose.Mouth = MouthStyle.Small; pose.BodyShift = 1;
        }

        return pose;
    }

    /// <summary>
    /// Z's show once four seconds or less remain, matching the last pose tier.
    /// </summary>
    public bool ShowsZs => AsleepAt.HasValue || TimeLeft <= 4;

    public readonly record struct Popup(string Text, Color Color, double Born);

    public readonly record struct Floater(char Letter, Point Start, double Born, double Drift);
}
