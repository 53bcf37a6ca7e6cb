/*
 * Exposes each GameSound's raw text name as a property and turns raw text back into a GameSound
 * through PortKit.
 */
using System.Diagnostics.CodeAnalysis;

namespace FenneFen;

public static class GameSoundExtensions
{
    extension(GameSound sound)
    {
        public string RawValue => sound.RawName();
    }

    /// <summary>Null when <paramref name="raw"/> matches no case.</summary>
    public static GameSound? FromRaw(string? raw) => PortKit.FromRawName<GameSound>(raw);
}
