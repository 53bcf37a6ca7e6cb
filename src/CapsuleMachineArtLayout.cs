/*
 * Lays out the capsule machine art on a 40 by 42 cell grid. Twelve capsules each pair a Shells
 * tier with the Spots entry at the same index, and four sparkles sit beside them. During the
 * one-unit intro Place drops the capsules in turn, lowest row first, to rest three rows below
 * their spots.
 */
using System;
using System.Linq;

namespace FenneFen;

public static class CapsuleMachineArtLayout
{
    public const int Columns = 40;
    public const int Rows = 42;
    public const double IntroLength = 1.0;

    // One tier per spot, so a capsule of every rarity shows at once.
    public static readonly CapsuleTier[] Shells = {
        CapsuleTier.Common, CapsuleTier.Rare, CapsuleTier.Common, CapsuleTier.Epic, CapsuleTier.Common,
        CapsuleTier.Rare, CapsuleTier.Legendary, CapsuleTier.Common, CapsuleTier.Rare, CapsuleTier.Common,
        CapsuleTier.Epic, CapsuleTier.Common
    };

    public static readonly (int, int)[] Spots = {
        (13, 15), (19, 14), (25, 15), (10, 9), (16, 9), (22, 8), (28, 9), (13, 4), (19, 3), (25, 4),
        (31, 14), (7, 14)
    };

    public static readonly (int, int)[] Sparkles = { (2, 4), (36, 2), (37, 20), (1, 26) };

    /// <summary>
    /// Rows largest first, then columns, giving 0, 2, 11, 1, 10, 3, 4, 6, 5, 7, 9, 8.
    /// </summary>
    static readonly int[] FillOrder = Enumerable
        .Range(0, Spots.Length)
        .OrderBy(i => -Spots[i].Item2)
        .ThenBy(i => Spots[i].Item1)
        .ToArray();

    /// <summary>Where capsule `index` sits (or where it is still dropping) at intro progress `intro`, or null while it waits its turn.</summary>
    public static (int col, int row)? Place(int index, double intro)
    {
        var (col, row) = Spots[index];
        var fall = (col, row + 3);
        if (intro >= IntroLength) return fall;
        // Each later place in FillOrder starts 0.06 later, so the last starts at 0.66 and rests by
        // 0.98.
        var t = intro - 0.06 * Array.IndexOf(FillOrder, index);
        if (t < 0) return null;
        if (t < 0.24)
        {
            // The column slides linearly from 18 and the row eases down from 1 by p squared: index
            // 0 at intro 0.12 sits at 16, 5.
            var p = t / 0.24;
            var across = 18.0 + (fall.Item1 - 18.0) * p;
            var down = 1.0 + (fall.Item2 - 1.0) * p * p;
            return ((int)Math.Round(across, MidpointRounding.AwayFromZero), (int)Math.Round(down, MidpointRounding.AwayFromZero));
        }
        // After landing it sits one row high until 0.32, then rests.
        return t < 0.32 ? (fall.Item1, fall.Item2 - 1) : fall;
    }
}
