/*
 * The chance of each tier a capsule runs. The rare tiers have fixed base chances that a paid plan
 * multiplies by its boost; the lowest tier the capsule runs takes what is left, so it shrinks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>A machine's odds table: the tiers it runs, lowest first, and the chance of each.</summary>
public sealed record CapsuleOdds(CapsuleTier[] Tiers, Dictionary<CapsuleTier, double> Chances)
{
    /// <summary>Base chances of the rare tiers on the free plan.</summary>
    static readonly Dictionary<CapsuleTier, double> Base = new()
    {
        [CapsuleTier.Rare] = 0.24,
        [CapsuleTier.Epic] = 0.06,
        [CapsuleTier.Legendary] = 0.015,
    };

    /// <summary>How much a plan multiplies the rare tiers' chances.</summary>
    public static double Boost(PremiumTier plan) => plan switch
    {
        PremiumTier.Premium => 1.5,
        PremiumTier.Lite => 1.25,
        _ => 1,
    };

    /// <summary>The table for a plan over the tiers a capsule runs.</summary>
    public static CapsuleOdds Table(PremiumTier plan, CapsuleTier[] tiers)
    {
        var sorted = tiers.Distinct().Order().ToArray();
        var chances = new Dictionary<CapsuleTier, double>();
        foreach (var tier in sorted.Skip(1))
            chances[tier] = Base.GetValueOrDefault(tier) * Boost(plan);
        if (sorted.Length > 0)
            chances[sorted[0]] = Math.Max(0, 1 - chances.Values.Sum());
        return new CapsuleOdds(sorted, chances);
    }

    /// <summary>The tier's chance, 0 for a tier the capsule doesn't run.</summary>
    public double Chance(CapsuleTier tier) => Chances.GetValueOrDefault(tier);
}
