using System.Collections.Immutable;

namespace FenneFen;

/// <summary>A game play as the game's own screen closed — what the player saw on it.</summary>
public readonly record struct GameResult(
    MiniGame Game,
    int Score,
    int Best,
    bool IsNewBest,
    int Coins,
    int Bonus,
    List<Achievement> Unlocked);
