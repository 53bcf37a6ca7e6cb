/*
 * Catalogues the shelf's games. Each MiniGame maps to a GameKind group and has a free or unlock
 * status, display texts, an icon name, a group tint and a score unit, plus the numbers that turn a
 * finished score into coins. Texts that use PetName.Current rebuild from it on every read, so they
 * follow the critter's current name. Coins combines CoinsPerPoint, PointsPerCoin and MaxCoins.
 * Games filters AllCases by Kind to fill one shelf row.
 */
using System.Linq;
using Avalonia.Media;

namespace FenneFen;

// The mini-games on the shelf.
public enum MiniGame
{
    // On your desktop
    Fetch, Treats, Whack, HideSeek, Laser, Tag,
    Pinball, Bubbles, DanceOff,
    // Classic arcade
    Jump, Flappy, Stack, Snake, Breakout, Asteroids, Climb, Kart, Fishing,
    // Brain and puzzle
    Simon, Memory, Shells, Trivia, TwentyQuestions, Scramble, Paint, Rps,
    // Cozy
    Goodnight
}

public static class MiniGameExtensions
{
    extension(MiniGame game)
    {
        // The text form comes from PortKit, and Id is the same text, so anything saved under
        // either name matches.
        public string RawValue => PortKit.RawName(game);
        public string Id => game.RawValue;
    }

    /// <summary>
    /// Values come in declaration order. Games keeps this order when it filters, so reordering the
    /// enum reorders the shelf rows.
    /// </summary>
    public static MiniGame[] AllCases => (MiniGame[])System.Enum.GetValues(typeof(MiniGame));
    public static MiniGame? FromRaw(string raw) => PortKit.FromRawName<MiniGame>(raw);

    extension(MiniGame game)
    {
        // Rps appears in no arm, so it falls to the default and comes out as Cozy, as does
        // Goodnight.
        public GameKind Kind => game switch
        {
            MiniGame.Fetch or MiniGame.Treats or MiniGame.Whack or MiniGame.HideSeek or MiniGame.Laser
                or MiniGame.Tag or MiniGame.Pinball or MiniGame.Bubbles or MiniGame.DanceOff => GameKind.Desktop,
            MiniGame.Jump or MiniGame.Flappy or MiniGame.Stack or MiniGame.Snake or MiniGame.Breakout
                or MiniGame.Asteroids or MiniGame.Climb or MiniGame.Kart or MiniGame.Fishing => GameKind.Arcade,
            MiniGame.Simon or MiniGame.Memory or MiniGame.Shells or MiniGame.Trivia or MiniGame.TwentyQuestions
                or MiniGame.Scramble or MiniGame.Paint => GameKind.Brain,
            _ => GameKind.Cozy
        };

        // Built on Kind, so any regrouping above changes this too.
        public bool IsDesktop => game.Kind == GameKind.Desktop;

        // Free on a fresh install. Everything else needs premium.
        public bool IsFree => game is MiniGame.Fetch or MiniGame.Treats or MiniGame.Jump
            or MiniGame.Snake or MiniGame.Memory or MiniGame.Rps;

        // Reads AppSettings.Shared on every access, so the answer follows the current premium
        // setting rather than a stored copy.
        public bool IsUnlocked => game.IsFree || AppSettings.Shared.IsPremium;
    }

    // "Whack-a-Critter", or the critter's own name if it fits the title.
    public static string WhackTitle(string name)
        => "Whack-a-" + (new System.Globalization.StringInfo(name).LengthInTextElements <= 9 ? name : "Critter");

    extension(MiniGame game)
    {
        // The Whack title is rebuilt from the pet's name on each read. A name of up to 9 text
        // elements replaces "Critter", so "Pip" gives "Whack-a-Pip", while a 10-element name keeps
        // "Whack-a-Critter". Text elements count user-perceived characters, so an emoji counts as
        // one.
        public string Title => game switch
        {
            MiniGame.Fetch => "Fetch",
            MiniGame.Treats => "Catch the Treats",
            MiniGame.Whack => WhackTitle(PetName.Current),
            MiniGame.HideSeek => "Hide and Seek",
            MiniGame.Laser => "Laser Pointer",
            MiniGame.Tag => "Tag",
            MiniGame.Pinball => "Window Pinball",
            MiniGame.Bubbles => "Bubble Pop",
            MiniGame.DanceOff => "Dance Off",
            MiniGame.Jump => "Cactus Hop",
            MiniGame.Flappy => "Flappy Gills",
            MiniGame.Stack => "Tower Stack",
            MiniGame.Snake => "Baby Conga",
            MiniGame.Breakout => "Breakout",
            MiniGame.Asteroids => "Asteroid Dodge",
            MiniGame.Climb => "Doodle Climb",
            MiniGame.Kart => "Kart Rally",
            MiniGame.Fishing => "Fishing",
            MiniGame.Simon => "Simon Says",
            MiniGame.Memory => "Memory Match",
            MiniGame.Shells => "Shell Game",
            MiniGame.Trivia => "Trivia",
            MiniGame.TwentyQuestions => "20 Questions",
            MiniGame.Scramble => "Word Scramble",
            MiniGame.Paint => "Paint by Numbers",
            MiniGame.Rps => "Rock Paper Scissors",
            _ => "Say Goodnight"
        };

        // Most blurbs splice in PetName.Current each time, so a rename shows on the next read with
        // nothing to refresh.
        public string Blurb => game switch
        {
            MiniGame.Fetch => "Flick the ball and " + PetName.Current + " runs to bring it back",
            MiniGame.Treats => "Move " + PetName.Current + " to catch falling snacks, dodge the bombs",
            MiniGame.Whack => "Click each " + PetName.Current + " before it ducks back down",
            MiniGame.HideSeek => PetName.Current + " hides behind your windows",
            MiniGame.Laser => "Your cursor is a laser dot. Lead " + PetName.Current + " through the rings",
            MiniGame.Tag => PetName.Current + " runs from your cursor",
            MiniGame.Pinball => "Flick " + PetName.Current + " off your windows and hit the targets",
            MiniGame.Bubbles => "Pop " + PetName.Current + "'s bubbles before they float away",
            MiniGame.DanceOff => "Hit the arrows in time as " + PetName.Current + " dances",
            MiniGame.Jump => "Hop over cacti, bugs, and error messages",
            MiniGame.Flappy => "Tap to flap through the pipes",
            MiniGame.Stack => "Drop blocks to build the tallest tower",
            MiniGame.Snake => "Collect babies that follow " + PetName.Current + " in a line",
            MiniGame.Breakout => PetName.Current + " is the ball. Smash every brick",
            MiniGame.Asteroids => "Float through space dodging rocks",
            MiniGame.Climb => "Bounce from platform to platform, higher and higher",
            MiniGame.Kart => "Race two rival buddies around the track",
            MiniGame.Fishing => "Cast, wait, and reel in all 30 pixel fish",
            MiniGame.Simon => "Repeat " + PetName.Current + "'s color pattern as it grows",
            MiniGame.Memory => "Flip cards to match " + PetName.Current + "'s faces",
            MiniGame.Shells => "Keep your eye on the cup with the treat",
            MiniGame.Trivia => PetName.Current + " quizzes you on any topic you pick",
            MiniGame.TwentyQuestions => "Think of something. " + PetName.Current + " guesses it",
            MiniGame.Scramble => "Unscramble words before " + PetName.Current + " falls asleep",
            MiniGame.Paint => "Fill in pixel art of " + PetName.Current + " in outfits",
            MiniGame.Rps => "Best of five against a very dramatic " + PetName.Current,
            _ => "Breathe slowly with " + PetName.Current + " and wind down"
        };

        // The figures in these help texts, such as golden worth 5, a 3x target or 4 targets for an
        // extra flick, are fixed text here and change only when edited by hand.
        public string HowTo => game switch
        {
            MiniGame.Fetch => "Drag and fling the ball. Farther throws score more, and it leaps for catches on its own.",
            MiniGame.Treats => "Move your mouse left and right. One bomb ends the run. Sparkly treats are worth more.",
            MiniGame.Whack => "Click " + PetName.Current + " each time it pops up. Golden ones are worth 5. Skip the bombs.",
            MiniGame.HideSeek => PetName.Current + " hides behind your windows, the taskbar and the screen corners. Move close and it giggles. Click it when you spot it.",
            MiniGame.Laser => "Keep the dot close and sweep " + PetName.Current + " through the rings. Too far away and it runs around confused.",
            MiniGame.Tag => "Click " + PetName.Current + " to tag it. It gets faster every round. When it squats with a \"!\", it is about to dash.",
            MiniGame.Pinball => "Drag " + PetName.Current + " back and let go. The gold target pays 3 times. Hit 4 targets in one roll for an extra flick.",
            MiniGame.Bubbles => "Click bubbles to pop them. Pop fast for combos.",
            MiniGame.DanceOff => "Press the arrow keys as the arrows reach the line.",
            MiniGame.Jump => "Press Space or click to jump. Hold for a bigger jump. Hold Down to duck under floating errors.",
            MiniGame.Flappy => "Press Space or click to flap.",
            MiniGame.Stack => "Press Space or click to drop the block.",
            MiniGame.Snake => "Steer with the arrow keys.",
            MiniGame.Breakout => "Move the paddle with your mouse or the arrow keys.",
            MiniGame.Asteroids => "Steer with the arrow keys or your mouse.",
            MiniGame.Climb => "Move with the left and right arrows or your mouse.",
            MiniGame.Kart => "Up to drive, left and right to steer. Arrow pads boost you. Three laps.",
            MiniGame.Fishing => "Hold and let go to cast. Long casts find rarer fish. When the float splashes, click, then hold to keep the fish in the green.",
            MiniGame.Simon => "Watch the pattern, then click the colors in order before the bar runs out.",
            MiniGame.Memory => "Memorize the cards while they show, then find every pair before the clock runs out.",
            MiniGame.Shells => "Watch the cups shuffle, then pick the treat before the bar runs out. Some swaps are fake.",
            MiniGame.Trivia => "Pick a topic, then answer five questions.",
            MiniGame.TwentyQuestions => "Think of a thing, then answer " + PetName.Current + "'s questions.",
            MiniGame.Scramble => "Type the word and press Enter. Longer words buy more time, and stuck letters get a gold hint.",
            MiniGame.Paint => "Pick a color number, then click or drag over the matching squares. Wrong clicks cost neatness.",
            MiniGame.Rps => "Pick rock, paper, or scissors. Watch its paw twitch for a hint, but it bluffs. First to three.",
            _ => "Breathe in as " + PetName.Current + " grows, out as it shrinks."
        };

        // Icon names handed over as plain strings, the same scheme GameKind.Symbol uses for the
        // rows.
        public string Symbol => game switch
        {
            MiniGame.Fetch => "baseball.fill",
            MiniGame.Treats => "birthday.cake.fill",
            MiniGame.Whack => "hammer.fill",
            MiniGame.HideSeek => "eye.slash.fill",
            MiniGame.Laser => "light.max",
            MiniGame.Tag => "hand.raised.fill",
            MiniGame.Pinball => "circle.circle.fill",
            MiniGame.Bubbles => "bubbles.and.sparkles.fill",
            MiniGame.DanceOff => "figure.dance",
            MiniGame.Jump => "figure.run",
            MiniGame.Flappy => "bird.fill",
            MiniGame.Stack => "square.stack.3d.up.fill",
            MiniGame.Snake => "point.topleft.down.to.point.bottomright.curvepath.fill",
            MiniGame.Breakout => "square.grid.3x2.fill",
            MiniGame.Asteroids => "moon.fill",
            MiniGame.Climb => "arrow.up.to.line",
            MiniGame.Kart => "car.fill",
            MiniGame.Fishing => "fish.fill",
            MiniGame.Simon => "circle.grid.2x2.fill",
            MiniGame.Memory => "rectangle.on.rectangle.angled",
            MiniGame.Shells => "cup.and.saucer.fill",
            MiniGame.Trivia => "questionmark.bubble.fill",
            MiniGame.TwentyQuestions => "lightbulb.fill",
            MiniGame.Scramble => "textformat.abc",
            MiniGame.Paint => "paintbrush.pointed.fill",
            MiniGame.Rps => "scissors",
            _ => "moon.zzz.fill"
        };

        // The tint comes from the group, not the game, so every game in a row shares one colour,
        // and Rps takes the Cozy tint through Kind.
        public Color Tint => game.Kind switch
        {
            GameKind.Desktop => ColorExtensions.Hex(0x5B7FA6),
            GameKind.Arcade => ColorExtensions.Hex(0x4F8F6E),
            GameKind.Brain => ColorExtensions.Hex(0x3F7F86),
            _ => ColorExtensions.Hex(0xB0707C)
        };

        // What a run counts in. Distances get "m", stacks get floors and so on.
        public string ScoreUnit => game switch
        {
            MiniGame.Jump or MiniGame.Climb => "m",
            MiniGame.Stack => "floors",
            MiniGame.Flappy => "pipes",
            MiniGame.Simon => "rounds",
            MiniGame.Fishing => "fish points",
            _ => "points"
        };
    }

    // ScoreUnit with its "s" dropped for a single point, so a 1 run reads as 1 point.
    public static string ScoreUnitFor(this MiniGame game, int score)
        => score == 1 && game.ScoreUnit.EndsWith('s') ? game.ScoreUnit[..^1] : game.ScoreUnit;

    /// <summary>
    /// Paint, TwentyQuestions and Goodnight are not listed below, so they get the default of 1
    /// point per coin. At Bubbles' 400, a 2000-point run is worth 5 coins before the cap.
    /// </summary>
    extension(MiniGame game)
    {
        // How many points (after CoinsPerPoint) make one coin.
        public int PointsPerCoin => game switch
        {
            MiniGame.Jump => 40,
            MiniGame.Climb => 16,
            MiniGame.Fetch => 120,
            MiniGame.Pinball => 140,
            MiniGame.DanceOff => 2000,
            MiniGame.Bubbles => 400,
            MiniGame.Breakout => 75,
            MiniGame.Asteroids => 80,
            MiniGame.Laser => 16,
            MiniGame.Whack or MiniGame.Treats => 7,
            MiniGame.Tag => 5,
            MiniGame.HideSeek => 4,
            MiniGame.Stack or MiniGame.Snake => 3,
            MiniGame.Flappy => 2,
            MiniGame.Simon => 1,
            MiniGame.Kart => 38,
            MiniGame.Fishing => 5,
            MiniGame.Memory => 19,
            MiniGame.Shells => 70,
            MiniGame.Scramble => 22,
            MiniGame.Trivia => 1,
            MiniGame.Rps => 2,
            _ => 1
        };

        // What each point of score is multiplied by before it is divided by PointsPerCoin.
        public int CoinsPerPoint => game switch
        {
            MiniGame.Trivia => 5,
            MiniGame.Snake or MiniGame.Simon or MiniGame.Paint => 2,
            _ => 1
        };

        // Coins clamps its result to this cap. Jump, Fishing and Scramble are not listed and fall
        // to 60. Coins uses integer division and pays 1 coin for any score above 0. Snake at 10
        // points gives 10 × 2 / 3 = 6 coins. Bubbles at 150 points computes 0 and is raised to 1.
        // Breakout at 10000 points computes 133 and is capped at 90. Trivia at 3 points gives 3 ×
        // 5 / 1 = 15, under its cap of 25.
        public int MaxCoins => game switch
        {
            MiniGame.Goodnight => 7,
            MiniGame.Fetch or MiniGame.Whack or MiniGame.Tag => 28,
            MiniGame.HideSeek or MiniGame.Pinball => 30,
            MiniGame.Stack or MiniGame.Trivia => 25,
            MiniGame.Laser or MiniGame.Bubbles or MiniGame.DanceOff => 37,
            MiniGame.Snake or MiniGame.Simon => 40,
            MiniGame.Flappy or MiniGame.Climb or MiniGame.Shells => 45,
            MiniGame.Treats or MiniGame.Asteroids or MiniGame.Memory => 55,
            MiniGame.Breakout => 90,
            MiniGame.Kart => 10,
            MiniGame.TwentyQuestions => 12,
            MiniGame.Rps => 6,
            MiniGame.Paint => 20,
            _ => 60
        };
    }

    // Coins a finished run pays: score times CoinsPerPoint over PointsPerCoin,
    // at least 1 and at most MaxCoins, 0 coins for a 0 score.
    public static int Coins(this MiniGame game, int score)
        => score <= 0 ? 0
            : System.Math.Min(game.MaxCoins, System.Math.Max(1, score * game.CoinsPerPoint / System.Math.Max(1, game.PointsPerCoin)));

    // A fresh session that plays the game.
    public static GameSession MakeSession(this MiniGame game) => game switch
    {
        MiniGame.Fetch => new FetchSession(game),
        MiniGame.Treats => new TreatsSession(game),
        MiniGame.Whack => new WhackSession(game),
        MiniGame.HideSeek => new HideSeekSession(game),
        MiniGame.Laser => new LaserSession(game),
        MiniGame.Tag => new TagSession(game),
        MiniGame.Pinball => new PinballSession(game),
        MiniGame.Bubbles => new BubblesSession(game),
        MiniGame.DanceOff => new DanceOffSession(game),
        MiniGame.Jump => new JumpSession(game),
        MiniGame.Flappy => new FlappySession(game),
        MiniGame.Stack => new StackSession(game),
        MiniGame.Snake => new SnakeSession(game),
        MiniGame.Breakout => new BreakoutSession(game),
        MiniGame.Asteroids => new AsteroidsSession(game),
        MiniGame.Climb => new ClimbSession(game),
        MiniGame.Kart => new KartSession(game),
        MiniGame.Fishing => new FishingSession(game),
        MiniGame.Simon => new SimonSession(game),
        MiniGame.Memory => new MemorySession(game),
        MiniGame.Shells => new ShellsSession(game),
        MiniGame.Trivia => new TriviaSession(game),
        MiniGame.TwentyQuestions => new TwentyQuestionsSession(game),
        MiniGame.Scramble => new ScrambleSession(game),
        MiniGame.Paint => new PaintSession(game),
        MiniGame.Rps => new RPSSession(game),
        _ => new GoodnightSession(game)
    };

    // All the games of one kind, in the order they are listed.
    public static MiniGame[] Games(this GameKind kind) => AllCases.Where(g => g.Kind == kind).ToArray();
}
