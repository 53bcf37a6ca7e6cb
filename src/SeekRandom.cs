/*
 * Next, Unit, Range and Pick all advance one shared state, so the same seed replays the same
 * sequence.
 */
using Avalonia.Media;

namespace FenneFen;

// Deterministic xorshift64 random source.
internal struct SeekRandom
{
    ulong state;

    /// <summary>
    /// A zero state would stay zero under these shifts, so seed 0 is replaced by a fixed nonzero
    /// value.
    /// </summary>
    public SeekRandom(ulong seed) => state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    public ulong Next()
    {
        state ^= state << 13;
        state ^= state >> 7;
        state ^= state << 17;
        return state;
    }

    public double Unit() => Next() % 1_000_000UL / 1_000_000.0;

    public double Range(double low, double high) => high <= low ? low : low + ((high - low) * Unit());

    public int Pick(int count) => count <= 0 ? 0 : (int)(Next() % (ulong)count);
}
