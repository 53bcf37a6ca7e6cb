/*
 * Declares only enums, the trophy identifiers and the six groups trophies can be sorted under,
 * with no logic attached.
 */
namespace FenneFen;

/// <summary>
/// The collectible trophy list.
/// </summary>
public enum Achievement
{
    /// <summary>
    /// Members are numbered by position from zero, so inserting or reordering one changes the value
    /// of every member after it.
    /// </summary>
    HundredPats, ThousandPats, ThousandClicks, TenThousandClicks,
    Boom, BoomTen, BoomFifty, FirstThrow, Liftoff, Hugged, FrequentFlyer,
    FirstChat, Chatterbox, ShowAndTell, NightOwl,
    FirstGame, TenGames, FiftyGames, ArcadeLegend, Sampler, AllGames, StreakThree, StreakWeek, Jackpot,
    Serpent, Python, Marathon, Ultramarathon,
    GoldenArm, SweetTooth, Photographic, CleanSweep, MemoryPro, Champion,
    TriviaAce, MindReader, SweetDreams, TowerTop, SpeedRacer,
    HundredCoins, ThousandCoins, TenThousandCoins, Tycoon, NestEgg, BigSpender,
    FirstOutfit, FullLook, Fashionista, Wardrobe, ClosetComplete, RareFind, LegendFind, MythicFind, AllSkins,
    TenTreats, FiftyTreats, TasteTester, WellFed, Fisher, MasterAngler, Artist, Overachiever
}

public enum AchievementGroup
{
    Fennefen,
    Chat,
    Games,
    Coins,
    Care,
    Collections
}
