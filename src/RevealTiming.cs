namespace FenneFen;

/// <summary>One reel-window shake in an item's reveal, as fractions of the whole reveal.</summary>
public readonly record struct RevealShake(double Start, double End, double Amp);

/// <summary>When each part of one item's reveal lands. Lands are in this order: land, crack, pop, settle, end.</summary>
/// <param name="Land">When the reel stops on the item.</param>
/// <param name="Shakes">The reel-window impacts, in order. The last is the reveal's longest tremor.</param>
/// <param name="Crack">When the item stops throbbing on its own.</param>
/// <param name="Pop">When the closing flash lands, and the last of the card's fades.</param>
/// <param name="Settle">When the tick reaches it.</param>
/// <param name="End">When the whole show is over: the machine stops animating and the controls return.</param>
/// <param name="DropStart">When the debris appears: falling, or flying up, opaque.</param>
public sealed record RevealTiming(double Land, RevealShake[] Shakes, double Crack, double Pop, double Settle, double End, double DropStart)
{
    /// <summary>1.6 for a common, 1.8 for a rare, 2.8 for an epic and 4.4 for a legendary, which holds after the settle so
    /// the grade can be read.</summary>
    public static RevealTiming Of(CapsuleTier tier) => tier switch
    {
        CapsuleTier.Common => new(0.34, [new RevealShake(0.50, 0.78, 2)],
                                0.70, 0.86, 1.14, 1.6, 0),
        CapsuleTier.Rare => new(0.34, [new RevealShake(0.50, 0.92, 2)],
                                0.78, 0.98, 1.26, 1.8, 0),
        CapsuleTier.Epic => new(0.40, [new RevealShake(0.56, 0.90, 2), new RevealShake(1.00, 1.46, 4)],
                                1.10, 1.56, 1.90, 2.8, 0),
        _ => new(1.20, [new RevealShake(1.36, 1.62, 2), new RevealShake(1.82, 2.12, 4), new RevealShake(2.32, 2.78, 6)],
                 1.90, 2.92, 3.30, 4.4, 0.5),
    };
}
