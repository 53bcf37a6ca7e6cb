/*
 * Maps every trophy to the small picture drawn for it. The picture is either pixel rows repeated a
 * number of times side by side, or the critter drawn in a given pose. TrophyArt holds the
 * hand-drawn row arrays as static fields. Each string in an array is one pixel row, and each
 * character is one pixel. The Badge property picks one of these by trophy, or one of the icon,
 * outfit, treat or coin rows defined elsewhere. Badges built from the same TrophyArt field hold
 * the same array instance, because arrays are passed by reference, so a change to one array's
 * contents would show on every badge that uses it.
 */
namespace FenneFen;

/// <summary>A pixel picture for one achievement badge.</summary>
public abstract record AchievementBadge
{
    /// <summary>Pixel rows, drawn the given number of times side by side.</summary>
    public sealed record Art(string[] Rows, int Copies) : AchievementBadge;

    /// <summary>The critter itself, drawn in the given pose.</summary>
    public sealed record Critter(BuddyPose Pose) : AchievementBadge;
}

/// <summary>Hand-drawn pictures for badges that have no pixel icon or treat of their
/// own.</summary>
public static partial class TrophyArt
{
    /// <summary>A round outline crossed by a diagonal stroke.</summary>
    public static readonly string[] Invisible =
    [
        "........R",
        ".......R.",
        "..BBB.R..",
        ".B...R.B.",
        "B...R...B",
        ".B.R...B.",
        "..R.BBB..",
        ".R.......",
        "R........",
    ];

    /// <summary>A filled shape crossed by the same diagonal stroke as
    /// <see cref="Invisible"/>.</summary>
    public static readonly string[] HiddenScreen =
    [
        "..........R",
        ".........R.",
        ".BBBBB..R.B",
        "BBBBBB.R.BB",
        "BBBBB.R.BBB",
        "BBBB.R..BBB",
        "BBB.R.B.BBB",
        "BB.R.BB..BB",
        "..R.BB....B",
        ".R.........",
        "R..........",
    ];

    /// <summary>A speech bubble with dots in it — the chat badges.</summary>
    public static readonly string[] Bubble =
    [
        ".KKKKKKKK.",
        "KWWWWWWWWK",
        "KWtWWtWWtK",
        "KWWWWWWWWK",
        ".KKKKKKKK.",
        "..KK......",
        "..K.......",
    ];

    /// <summary>A handheld game controller — the badges for playing games.</summary>
    public static readonly string[] Controller =
    [
        "..KKKKKKKK..",
        ".KMMMMMMMMK.",
        "KMKMMMMMRMMK",
        "KKKKMMMRMRMK",
        "KMKMMMMMRMMK",
        "KMMKKKKKKMMK",
        ".KK......KK.",
    ];

    /// <summary>A puffy cloud — the throwing badges.</summary>
    public static readonly string[] Cloud =
    [
        "..GG....",
        ".GGGGGG.",
        "GGGGGGGG",
        "GGGGGGGM",
        ".MMMMMM.",
    ];

    /// <summary>A trophy cup: gold with amber edges, on a base strip.</summary>
    public static readonly string[] Trophy =
    [
        "YYYYYYYYY",
        "Y.YWYYO.Y",
        "Y.YWYYO.Y",
        ".YYWYYOY.",
        "..YYYYO..",
        "...YYO...",
        "....Y....",
        "..YYYYO..",
        ".OOOOOOO.",
    ];

    /// <summary>A ribbon medal: two ribbon tails over a gold medal.</summary>
    public static readonly string[] Medal =
    [
        "RR...tt",
        ".RR.tt.",
        "..RRt..",
        "..YYY..",
        ".YWYYO.",
        ".YYYYO.",
        "..OOO..",
    ];

    /// <summary>A wall calendar with small squares — the streak badges.</summary>
    public static readonly string[] Calendar =
    [
        ".K....K.",
        "rRRRRRRr",
        "MWWWWWWM",
        "MWKWKWKM",
        "MWWWWWWM",
        "MWKWtWWM",
        "MMMMMMMM",
    ];

    /// <summary>A crescent moon — the bedtime badges.</summary>
    public static readonly string[] Moon =
    [
        "..YYYY..",
        ".YYW....",
        "YYY...W.",
        "YYY.....",
        "YYY.....",
        ".YYY....",
        "..YYYY..",
    ];

    /// <summary>A computer screen on a stand.</summary>
    public static readonly string[] Screen =
    [
        "KKKKKKKKK",
        "KttttttWK",
        "KtttttttK",
        "KtWtttttK",
        "KKKKKKKKK",
        "...KKK...",
        "..KKKKK..",
    ];
}

/// <summary>
/// Holds the C# extension block that gives Achievement its Badge property. The class has no state
/// of its own. Everything the property returns is built on each read from static row arrays and
/// freshly constructed poses.
/// </summary>
public static class AchievementBadgeExtensions
{
    /// <summary>
    /// Extension members declared in this block read as members of the Achievement value itself, so
    /// callers write achievement.Badge. The switch tests its arms top to bottom and takes the first
    /// match. Arms joined with "or" share one picture. Copies often climbs with the milestone's
    /// size: Boom gives 1 burst, BoomTen 2 and BoomFifty 3, and TenThousandClicks jumps straight
    /// from 1 sparkle to 3. A new Art or Critter record is created on every read. Art equality
    /// compares the row array by reference plus Copies, so two reads of HundredPats compare equal
    /// if PixelIcon.Heart.Rows returns the same array both times. Critter poses set only some
    /// properties in their initializers, and the rest keep BuddyPose's defaults. For example,
    /// Hugged sets Eyes, Mouth and Blush but leaves Arms unset. The final discard arm catches any
    /// value not named above, including an integer cast to Achievement that matches no member. That
    /// case yields Art(TrophyArt.Trophy, 2), so the switch never throws for want of a match.
    /// </summary>
    extension(Achievement achievement)
    {
        /// <summary>The picture a trophy wears: something matching what it is about, or
        /// two trophy cups when there is nothing better.</summary>
        public AchievementBadge Badge => achievement switch
        {
            // Care's numbers reuse the tool icons they count.
            Achievement.HundredPats => new AchievementBadge.Art(PixelIcon.Heart.Rows, 1),
            Achievement.ThousandPats => new AchievementBadge.Art(PixelIcon.Heart.Rows, 2),
            Achievement.ThousandClicks => new AchievementBadge.Art(PixelIcon.Sparkle.Rows, 1),
            Achievement.TenThousandClicks => new AchievementBadge.Art(PixelIcon.Sparkle.Rows, 3),
            Achievement.Boom => new AchievementBadge.Art(PixelIcon.Burst.Rows, 1),
            Achievement.BoomTen => new AchievementBadge.Art(PixelIcon.Burst.Rows, 2),
            Achievement.BoomFifty => new AchievementBadge.Art(PixelIcon.Burst.Rows, 3),

            // Places and people get shapes of their own.
            Achievement.FirstThrow => new AchievementBadge.Art(TrophyArt.Cloud, 1),
            Achievement.Liftoff => new AchievementBadge.Critter(
                new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Big, Arms = ArmStyle.Up }),
            Achievement.Hugged => new AchievementBadge.Critter(
                new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile, Blush = true }),
            Achievement.FrequentFlyer => new AchievementBadge.Art(TrophyArt.Cloud, 2),
            Achievement.FirstChat => new AchievementBadge.Art(TrophyArt.Bubble, 1),
            Achievement.Chatterbox => new AchievementBadge.Art(TrophyArt.Bubble, 2),
            Achievement.ShowAndTell => new AchievementBadge.Critter(
                new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile }),
            Achievement.NightOwl or Achievement.SweetDreams => new AchievementBadge.Art(TrophyArt.Moon, 1),

            // Games and trophies.
            Achievement.FirstGame => new AchievementBadge.Art(TrophyArt.Controller, 1),
            Achievement.TenGames => new AchievementBadge.Art(TrophyArt.Controller, 2),
            Achievement.FiftyGames => new AchievementBadge.Art(TrophyArt.Controller, 3),
            Achievement.ArcadeLegend or
            Achievement.Python or Achievement.Ultramarathon or Achievement.GoldenArm or
            Achievement.TowerTop or Achievement.SpeedRacer or Achievement.Tycoon
                => new AchievementBadge.Art(TrophyArt.Trophy, 1),
            Achievement.Sampler => new AchievementBadge.Art(PixelIcon.Star.Rows, 2),
            Achievement.AllGames or Achievement.Photographic => new AchievementBadge.Art(PixelIcon.Star.Rows, 3),

            // Day streaks share a calendar.
            Achievement.StreakThree => new AchievementBadge.Art(TrophyArt.Calendar, 1),
            Achievement.StreakWeek => new AchievementBadge.Art(TrophyArt.Calendar, 2),

            // The biggest coin badges show three coins.
            Achievement.Jackpot or Achievement.TenThousandCoins or Achievement.BigSpender
                => new AchievementBadge.Art(CoinArt.Rows, 3),

            // Game wins show a medal.
            Achievement.Serpent or Achievement.Marathon or Achievement.CleanSweep or
            Achievement.Champion or Achievement.TriviaAce
                => new AchievementBadge.Art(TrophyArt.Medal, 1),

            Achievement.SweetTooth => new AchievementBadge.Art(Treat.Cake.Rows, 1),
            Achievement.MemoryPro => new AchievementBadge.Art(PixelIcon.Star.Rows, 1),
            Achievement.MindReader => new AchievementBadge.Art(TrophyArt.Bubble, 1),
            Achievement.HundredCoins => new AchievementBadge.Art(CoinArt.Rows, 1),
            Achievement.ThousandCoins or Achievement.NestEgg => new AchievementBadge.Art(CoinArt.Rows, 2),

            // Dressing up: the outfits and the dressed critter.
            Achievement.FirstOutfit => new AchievementBadge.Art(Outfit.Bow.IconRows, 1),
            Achievement.FullLook => new AchievementBadge.Art(Outfit.Sunglasses.IconRows, 1),
            Achievement.Fashionista => new AchievementBadge.Art(Outfit.PartyHat.IconRows, 1),
            Achievement.Wardrobe => new AchievementBadge.Art(Outfit.TopHat.IconRows, 1),
            Achievement.ClosetComplete => new AchievementBadge.Art(Outfit.Crown.IconRows, 1),
            Achievement.RareFind => new AchievementBadge.Art(Outfit.HeartGlasses.IconRows, 1),
            Achievement.LegendFind => new AchievementBadge.Art(Outfit.UnicornHorn.IconRows, 1),
            Achievement.MythicFind => new AchievementBadge.Art(Outfit.CosmicCrown.IconRows, 1),
            Achievement.AllSkins => new AchievementBadge.Critter(
                new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Big, Arms = ArmStyle.Up }),

            // Treats: cookies, fish, the critter being fed.
            Achievement.TenTreats => new AchievementBadge.Art(Treat.Cookie.Rows, 1),
            Achievement.FiftyTreats => new AchievementBadge.Art(Treat.Cookie.Rows, 3),
            Achievement.TasteTester => new AchievementBadge.Art(Treat.Apple.Rows, 1),
            Achievement.WellFed => new AchievementBadge.Critter(
                new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Big, Blush = true }),
            Achievement.Fisher => new AchievementBadge.Art(Treat.Fish.Rows, 1),
            Achievement.MasterAngler => new AchievementBadge.Art(Treat.Fish.Rows, 3),
            Achievement.Artist => new AchievementBadge.Art(Outfit.Beret.IconRows, 1),

            _ => new AchievementBadge.Art(TrophyArt.Trophy, 2),
        };
    }
}
