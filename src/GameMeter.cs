#nullable enable

namespace FenneFen;

/// <summary>A mini-game's level and note.</summary>
public readonly record struct GameMeter(int? Level, string? Note);
