/*
 * Describes the badge catalog for the achievements listing: each badge's section, premium flag,
 * name, requirement text, target count, progress visibility and linked mini game, plus raw-name
 * conversions for badges, groups and progress events. The properties depend on one another: Detail
 * reads Goal and, for score badges, ScoreGame, while ShowsProgress reads Goal alone. Several goals
 * are counted from other catalogs (mini games, shop outfits and critters, treats, fish), so they
 * follow those lists rather than fixed numbers. Requirement text that names the pet reads
 * PetName.Current on every access, and large counts pass through F for invariant thousands
 * separators.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneFen;

/// <summary>
/// Gives each group its raw name, id and full case list, and the heading the listing places above
/// that group's badges.
/// </summary>
public static class AchievementGroupExtensions
{
    extension(AchievementGroup group)
    {
        public string RawValue => PortKit.RawName(group);

        public string Id => group.RawValue;

        public static AchievementGroup[] AllCases => Enum.GetValues<AchievementGroup>();

        public static AchievementGroup? FromRaw(string raw) => PortKit.FromRawName<AchievementGroup>(raw);

        /// <summary>The heading the case list shows above a group's badges.</summary>
        public string Title => group switch
        {
            AchievementGroup.Fennefen => "Your Critter",
            AchievementGroup.Chat => "Chat",
            AchievementGroup.Games => "Games",
            AchievementGroup.Coins => "Coins and Shop",
            AchievementGroup.Care => "Care",
            _ => "Collections",
        };
    }
}

/// <summary>
/// Progress events get only a raw name here, with no Id, case list or FromRaw lookup like badges
/// and groups have.
/// </summary>
public static class ProgressEventExtensions
{
    extension(ProgressEvent progressEvent)
    {
        public string RawValue => PortKit.RawName(progressEvent);
    }
}

/// <summary>How each badge is named, listed and graded — the viewer's achievements wing.</summary>
public static class AchievementExtensions
{
    /// <summary>One thousands separator, whatever the device locale says — the listing reads the same everywhere.</summary>
    private static string F(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Group, NeedsPremium, Title, Detail, Goal and ScoreGame each end in a discard, default or
    /// plain pattern test. A badge missing from one of their lists gets that property's fallback:
    /// Collections, not premium, Overachiever, an empty detail, no goal or no game.
    /// </summary>
    extension(Achievement achievement)
    {
        public string RawValue => PortKit.RawName(achievement);

        public string Id => achievement.RawValue;

        // The case list follows the enum's underlying values in ascending order, not the order of
        // the switches below.
        public static Achievement[] AllCases => Enum.GetValues<Achievement>();

        public static Achievement? FromRaw(string raw) => PortKit.FromRawName<Achievement>(raw);

        /// <summary>The section of the list a badge sits in.</summary>
        public AchievementGroup Group => achievement switch
        {
            Achievement.HundredPats or Achievement.ThousandPats or Achievement.ThousandClicks or Achievement.TenThousandClicks
                or Achievement.Boom or Achievement.BoomTen or Achievement.BoomFifty or Achievement.FirstThrow or Achievement.Liftoff
                or Achievement.Hugged or Achievement.FrequentFlyer => AchievementGroup.Fennefen,
            Achievement.FirstChat or Achievement.Chatterbox or Achievement.NightOwl => AchievementGroup.Chat,
            Achievement.FirstGame or Achievement.TenGames or Achievement.FiftyGames or Achievement.ArcadeLegend or Achievement.Sampler
                or Achievement.AllGames or Achievement.StreakThree or Achievement.StreakWeek or Achievement.Jackpot or Achievement.Serpent
                or Achievement.Python or Achievement.Marathon or Achievement.Ultramarathon or Achievement.GoldenArm
                or Achievement.SweetTooth or Achievement.Photographic or Achievement.CleanSweep or Achievement.MemoryPro
                or Achievement.Champion or Achievement.TriviaAce or Achievement.MindReader or Achievement.SweetDreams
                or Achievement.TowerTop or Achievement.SpeedRacer => AchievementGroup.Games,
            Achievement.ShowAndTell or Achievement.HundredCoins or Achievement.ThousandCoins or Achievement.TenThousandCoins or Achievement.Tycoon
                or Achievement.NestEgg or Achievement.BigSpender or Achievement.FirstOutfit or Achievement.FullLook
                or Achievement.Fashionista or Achievement.Wardrobe or Achievement.ClosetComplete or Achievement.RareFind
                or Achievement.LegendFind or Achievement.MythicFind or Achievement.AllSkins => AchievementGroup.Coins,
            Achievement.TenTreats or Achievement.FiftyTreats or Achievement.TasteTester or Achievement.WellFed => AchievementGroup.Care,
            _ => AchievementGroup.Collections,
        };

        /// <summary>The badges that need the premium tier.</summary>
        public bool NeedsPremium => achievement is
            Achievement.AllGames or Achievement.TriviaAce or Achievement.MindReader or Achievement.SweetDreams or Achievement.TowerTop or Achievement.SpeedRacer
            or Achievement.ClosetComplete or Achievement.AllSkins or Achievement.TenTreats or Achievement.FiftyTreats or Achievement.TasteTester or Achievement.WellFed
            or Achievement.Fisher or Achievement.MasterAngler or Achievement.Artist;

        // Titles are fixed text and never mention the pet's name. A badge without its own arm,
        // Overachiever included, takes the discard's text.
        public string Title => achievement switch
        {
            Achievement.HundredPats => "Good Critter",
            Achievement.ThousandPats => "Best Friends",
            Achievement.ThousandClicks => "Click Happy",
            Achievement.TenThousandClicks => "Woodpecker",
            Achievement.Boom => "Kaboom",
            Achievement.BoomTen => "Demolition Expert",
            Achievement.BoomFifty => "Chain Reaction",
            Achievement.FirstThrow => "Yeet",
            Achievement.Liftoff => "Liftoff",
            Achievement.Hugged => "Hug It Out",
            Achievement.FrequentFlyer => "Frequent Flyer",
            Achievement.FirstChat => "Small Talk",
            Achievement.Chatterbox => "Chatterbox",
            Achievement.ShowAndTell => "Show and Tell",
            Achievement.NightOwl => "Night Owl",
            Achievement.FirstGame => "Insert Coin",
            Achievement.TenGames => "Regular",
            Achievement.FiftyGames => "Arcade Rat",
            Achievement.ArcadeLegend => "Arcade Legend",
            Achievement.Sampler => "Sampler",
            Achievement.AllGames => "Tried Them All",
            Achievement.StreakThree => "Three in a Row",
            Achievement.StreakWeek => "Week Streak",
            Achievement.Jackpot => "Jackpot",
            Achievement.Serpent => "Long Line",
            Achievement.Python => "Python",
            Achievement.Ultramarathon => "Ultramarathon",
            Achievement.GoldenArm => "Golden Arm",
            Achievement.SweetTooth => "Sweet Tooth",
            Achievement.Photographic => "Photographic",
            Achievement.CleanSweep => "Clean Sweep",
            Achievement.Marathon => "Marathon",
            Achievement.MemoryPro => "Elephant Memory",
            Achievement.Champion => "Outguessed",
            Achievement.TriviaAce => "Trivia Ace",
            Achievement.MindReader => "Mind Reader",
            Achievement.SweetDreams => "Sweet Dreams",
            Achievement.TowerTop => "Skyscraper",
            Achievement.SpeedRacer => "Speed Racer",
            Achievement.HundredCoins => "Piggy Bank",
            Achievement.ThousandCoins => "Treasure Chest",
            Achievement.TenThousandCoins => "Dragon's Hoard",
            Achievement.Tycoon => "Tycoon",
            Achievement.NestEgg => "Nest Egg",
            Achievement.BigSpender => "Big Spender",
            Achievement.FirstOutfit => "Off the Rack",
            Achievement.FullLook => "Full Look",
            Achievement.Fashionista => "Fashionista",
            Achievement.Wardrobe => "Walk-in Closet",
            Achievement.ClosetComplete => "Closet Complete",
            Achievement.RareFind => "Rare Find",
            Achievement.LegendFind => "Gold Tier",
            Achievement.MythicFind => "Big Ticket",
            Achievement.AllSkins => "Zookeeper",
            Achievement.TenTreats => "Snack Time",
            Achievement.FiftyTreats => "Gourmand",
            Achievement.TasteTester => "Taste Tester",
            Achievement.WellFed => "Full Belly",
            Achievement.Fisher => "Gone Fishing",
            Achievement.MasterAngler => "Master Angler",
            Achievement.Artist => "Pixel Artist",
            _ => "Overachiever",
        };

        /// <summary>The line under the name — what earning it takes.</summary>
        public string Detail
        {
            // Builds the text in two passes: first a count-based phrase when the badge has a goal
            // and a matching case, otherwise a fixed phrase from the second switch.
            get
            {
                // Goal is worked out once per read. For Sampler, AllGames, ClosetComplete,
                // AllSkins, TasteTester and MasterAngler it counts another catalog each time.
                var goal = achievement.Goal;
                if (goal is { } amount)
                {
                    // A badge with a goal but no case here drops out of this switch and reaches
                    // the fixed text below. Boom has goal 1 and gets "Make <name> explode", and
                    // AllGames gets "Play every mini game at least once" without its count.
                    switch (achievement)
                    {
                        // F formats with invariant grouping, so ThousandPats reads "Pat <name>
                        // 1,000 times" on any device locale.
                        case Achievement.HundredPats or Achievement.ThousandPats:
                            return $"Pat {PetName.Current} {F(amount)} times";
                        case Achievement.ThousandClicks or Achievement.TenThousandClicks:
                            return $"Click {PetName.Current} {F(amount)} times";
                        case Achievement.BoomTen or Achievement.BoomFifty:
                            return $"Make {PetName.Current} explode {F(amount)} times";
                        case Achievement.FrequentFlyer:
                            return $"Throw or launch {PetName.Current} {F(amount)} times";
                        case Achievement.Chatterbox:
                            return $"Send {PetName.Current} {F(amount)} messages";
                        // ArcadeLegend's goal of 250 gives "Play 250 games". This case joins
                        // strings instead of interpolating, but the result has the same shape.
                        case Achievement.TenGames or Achievement.FiftyGames or Achievement.ArcadeLegend:
                            return "Play " + F(amount) + " games";
                        // The amount here is the number of mini games whose IsFree is true, so
                        // this text changes when that set changes.
                        case Achievement.Sampler:
                            // This count is interpolated without F, as are the streak, outfit,
                            // treat, fish, painting and Overachiever counts, so those print
                            // without a thousands separator.
                            return $"Play each of the {amount} free games";
                        case Achievement.StreakThree or Achievement.StreakWeek:
                            return $"Play on {amount} days in a row";
                        // Tycoon's goal of 100000 reads "Earn 100,000 coins in total".
                        case Achievement.HundredCoins or Achievement.ThousandCoins or Achievement.TenThousandCoins or Achievement.Tycoon:
                            return "Earn " + F(amount) + " coins in total";
                        case Achievement.NestEgg:
                            return "Save up " + F(amount) + " coins at once";
                        case Achievement.BigSpender:
                            return "Spend " + F(amount) + " coins";
                        case Achievement.Fashionista or Achievement.Wardrobe:
                            return $"Own {amount} outfits";
                        case Achievement.ClosetComplete:
                            // The amount is OutfitExtensions.ShopCases.Length, so the number in this text
                            // follows the shop's outfit list.
                            return $"Own all {amount} outfits";
                        case Achievement.TenTreats or Achievement.FiftyTreats:
                            return $"Feed {PetName.Current} {amount} treats";
                        case Achievement.Fisher:
                            return $"Catch {amount} different fish";
                        case Achievement.MasterAngler:
                            // The amount is FishCatalog.Count, so this number follows the fish
                            // catalog.
                            return $"Catch all {amount} fish";
                        case Achievement.Artist:
                            return $"Finish {amount} paintings";
                        // Overachiever has a goal of 25 and reads "Unlock 25 achievements". Its
                        // title comes from the Title discard, and its section from Group's
                        // default.
                        case Achievement.Overachiever:
                            return $"Unlock {amount} achievements";
                        case Achievement.Ultramarathon:
                            // Ultramarathon's goal of 1500 gives "Run 1,500 m in" followed by the
                            // Jump game's title. Marathon has no goal and gets its fixed 1,000 m
                            // text from the second switch.
                            return "Run " + F(amount) + " m in " + MiniGame.Jump.Title;
                        case Achievement.CleanSweep:
                            // This text is fixed and does not use CleanSweep's goal of 13.
                            // ShowsProgress also hides a count for this badge.
                            return "Beat " + PetName.Current + " 3 to 0 in Rock Paper Scissors";
                        // The when guard covers all four badges, so one whose ScoreGame were null
                        // would fall through to the second switch. As listed, Python maps to Snake
                        // and reads "Score 30 in" plus that game's title.
                        case Achievement.Python or Achievement.GoldenArm or Achievement.SweetTooth or Achievement.Photographic when achievement.ScoreGame is { } game:
                            return "Score " + F(amount) + " in " + game.Title;
                    }
                }
                // Reached by badges with no goal, or with a goal but no case above. These texts
                // use no count, so numbers such as Serpent's line of 20 or TowerTop's 20 floors
                // are written into the strings.
                switch (achievement)
                {
                    case Achievement.Boom:
                        return "Make " + PetName.Current + " explode";
                    case Achievement.FirstThrow:
                        return "Drag " + PetName.Current + " and fling it";
                    case Achievement.Liftoff:
                        return "Hold " + PetName.Current + " until it launches";
                    case Achievement.Hugged:
                        return "Hold " + PetName.Current + " until it hugs you back";
                    case Achievement.FirstChat:
                        return "Send " + PetName.Current + " a message";
                    case Achievement.ShowAndTell:
                        return "Buy a new critter from the Shop";
                    case Achievement.NightOwl:
                        return "Chat with " + PetName.Current + " between midnight and 4 a.m.";
                    case Achievement.FirstGame:
                        return "See a game through to the end";
                    case Achievement.AllGames:
                        return "Play every mini game at least once";
                    case Achievement.Jackpot:
                        return "Win the most coins a game can pay in one round";
                    case Achievement.Serpent:
                        return "Grow a conga line of 20 in " + MiniGame.Snake.Title;
                    case Achievement.Marathon:
                        return "Run 1,000 m in " + MiniGame.Jump.Title;
                    case Achievement.MemoryPro:
                        return "Clear a Memory Match board with no misses";
                    case Achievement.Champion:
                        return "Beat " + PetName.Current + " in a Rock Paper Scissors match";
                    case Achievement.TriviaAce:
                        return "Get 5 out of 5 in trivia";
                    case Achievement.MindReader:
                        return "Let " + PetName.Current + " guess your thing in 20 Questions";
                    case Achievement.SweetDreams:
                        return "Finish a goodnight breathing session";
                    case Achievement.TowerTop:
                        return "Stack 20 floors";
                    case Achievement.SpeedRacer:
                        return "Win a " + MiniGame.Kart.Title + " race";
                    case Achievement.FirstOutfit:
                        return "Buy " + PetName.Current + " something to wear";
                    case Achievement.FullLook:
                        return "Wear a hat and a face item together";
                    case Achievement.AllSkins:
                        return "Own every critter in the Shop";
                    case Achievement.RareFind:
                        return "Buy a Rare outfit or critter";
                    case Achievement.LegendFind:
                        return "Buy a Legendary outfit or critter";
                    case Achievement.MythicFind:
                        return "Buy a Mythic outfit or critter";
                    case Achievement.TasteTester:
                        return "Feed " + PetName.Current + " one of every treat";
                    case Achievement.WellFed:
                        return "Fill " + PetName.Current + "'s belly all the way";
                    // Badges with no arm in either switch get an empty detail.
                    default:
                        return "";
                }
            }
        }

        /// <summary>The count a badge asks for; null where it has none.</summary>
        public int? Goal => achievement switch
        {
            Achievement.Boom or Achievement.FirstThrow or Achievement.Liftoff or Achievement.Hugged or Achievement.FirstChat or Achievement.ShowAndTell or Achievement.FirstGame or Achievement.FirstOutfit => 1,
            Achievement.HundredPats => 100,
            Achievement.ThousandPats => 1000,
            Achievement.ThousandClicks => 1000,
            Achievement.TenThousandClicks => 10000,
            Achievement.BoomTen => 10,
            Achievement.BoomFifty => 50,
            Achievement.FrequentFlyer => 100,
            Achievement.Chatterbox => 100,
            Achievement.TenGames => 10,
            Achievement.FiftyGames => 50,
            Achievement.ArcadeLegend => 250,
            Achievement.Sampler => MiniGameExtensions.AllCases.Count(g => g.IsFree),
            Achievement.AllGames => MiniGameExtensions.AllCases.Length,
            Achievement.StreakThree => 3,
            Achievement.StreakWeek => 7,
            Achievement.HundredCoins => 100,
            Achievement.ThousandCoins => 1000,
            Achievement.TenThousandCoins => 10000,
            Achievement.Tycoon => 100000,
            Achievement.NestEgg => 1000,
            Achievement.BigSpender => 5000,
            Achievement.Fashionista => 5,
            Achievement.Wardrobe => 12,
            Achievement.ClosetComplete => OutfitExtensions.ShopCases.Length,
            Achievement.AllSkins => SkinExtensions.ShopCases.Length,
            Achievement.TenTreats => 10,
            Achievement.FiftyTreats => 50,
            Achievement.TasteTester => TreatExtensions.AllCases.Length,
            Achievement.Fisher => 10,
            Achievement.MasterAngler => FishCatalog.Count,
            Achievement.Artist => 3,
            Achievement.Overachiever => 25,
            Achievement.Python => 30,
            Achievement.Ultramarathon => 1500,
            Achievement.GoldenArm => 1600,
            Achievement.SweetTooth => 250,
            Achievement.Photographic => 1000,
            Achievement.CleanSweep => 13,
            _ => null,
        };

        /// <summary>Whether the listing shows a count toward the goal for this badge.</summary>
        public bool ShowsProgress
        {
            get
            {
                // The test "is not > 1" is true for a null goal and for a goal of 1 or less. So
                // Jackpot, which has no goal, and Boom, with goal 1, show no count, while
                // HundredPats, with goal 100, does.
                if (achievement.Goal is not > 1)
                {
                    return false;
                }
                // CleanSweep passes the goal check with 13 but is excluded here, so it shows no
                // count even though ScoreGame links it to Rps.
                return achievement != Achievement.CleanSweep;
            }
        }

        /// <summary>The mini game whose personal best the listing compares against the goal.</summary>
        public MiniGame? ScoreGame => achievement switch
        {
            Achievement.Python => MiniGame.Snake,
            Achievement.Ultramarathon => MiniGame.Jump,
            Achievement.GoldenArm => MiniGame.Fetch,
            Achievement.SweetTooth => MiniGame.Treats,
            Achievement.Photographic => MiniGame.Memory,
            Achievement.CleanSweep => MiniGame.Rps,
            _ => null,
        };
    }
}
