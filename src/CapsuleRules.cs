/*
 * Keeps the capsule tab's rules as static functions that return numbers or text. They cover the
 * hit-stop clock for high tiers, why a draw is blocked, the premium boost wording, overall odds
 * tables, and odds printed as percentages or 1 in N. Only Overall keeps state, a static cache
 * keyed by the odds' chances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenneFen;

/// <summary>The Capsule tab's decisions as pure functions, so the rules are checked without a window.</summary>
public static class CapsuleRules
{
    /// <summary>Seconds the reveal freezes at the crack for an epic or legendary tier.</summary>
    public const double HitStop = 0.07;

    /// <summary>
    /// The clock a reveal that has cracked keeps reading: frozen at the crack
    /// for an epic or legendary tier, for HitStop, then resumed into the burst.
    /// Below Epic, or with no tier, it reads straight through.
    /// </summary>
    public static double Held(double t, CapsuleTier? tier)
        => tier >= CapsuleTier.Epic && t >= RevealTiming.Of(tier.Value).Pop
            ? Math.Max(RevealTiming.Of(tier.Value).Pop, t - HitStop)
            : t;

    /// <summary>Why a machine's single or batch draw cannot happen, or null when it can.</summary>
    public static string Reason(CapsuleBlock block1, int batch, CapsuleBlock blockBatch)
    {
        // A coin block on the single draw wins over the batch message; a single block of any other
        // kind isn't reported, and a batch of 1 or less gives no message.
        if (block1 is CapsuleBlock.NeedsCoins one) return $"A draw needs {GameSession.Formatted(one.Cost)} coins.";
        return batch <= 1 || blockBatch is not CapsuleBlock.NeedsCoins many ? null
            : $"Draw {batch} needs {GameSession.Formatted(many.Cost)} coins. You have {GameSession.Formatted(many.Have)}.";
    }

    /// <summary>The plan's odds multiplier as text: a whole number without decimals, any other in its shortest invariant form.</summary>
    public static string BoostFactor(PremiumTier plan)
    {
        double b = CapsuleOdds.Boost(plan);
        // A boost of 2.0 prints as 2 and one of 1.5 as 1.5.
        return b == Math.Round(b) ? ((int)b).ToString(CultureInfo.InvariantCulture) : b.ToString(CultureInfo.InvariantCulture);
    }

    // The three plans, in order.
    public static readonly PremiumTier[] Plans = { PremiumTier.Free, PremiumTier.Lite, PremiumTier.Premium };

    static readonly Dictionary<string, Dictionary<CapsuleTier, double>> OverallCache = new();

    /// <summary>The overall table for these odds, computed once per distinct set of chances.</summary>
    public static Dictionary<CapsuleTier, double> Overall(CapsuleOdds odds)
    {
        // Sorting by tier and using the round-trip R format makes equal odds build the same key in
        // any dictionary order, while any change in a chance builds a new one.
        var key = string.Join(",", odds.Chances.OrderBy(p => p.Key).Select(p => $"{p.Key.RawValue}:{p.Value.ToString("R", CultureInfo.InvariantCulture)}"));
        // A hit returns the stored dictionary itself, so every caller gets the same instance;
        // entries are added on each miss and never removed.
        if (OverallCache.TryGetValue(key, out var cached)) return cached;
        var value = CapsuleMachine.Overall(odds);
        OverallCache[key] = value;
        return value;
    }

    /// <summary>The plan comparison line, with the actual boosts from the odds.</summary>
    public static string CompareNote(PremiumTier plan)
    {
        string premium = $"Premium: {BoostPercent(PremiumTier.Premium)}% better odds on Rare, Epic and Legendary.";
        // Free quotes Premium then Lite, Lite quotes its own boost then Premium, and Premium or
        // any other plan only the Premium line.
        return plan switch
        {
            PremiumTier.Free => $"{premium} Lite: {BoostPercent(PremiumTier.Lite)}% better. Common takes what is left, so it shrinks.",
            PremiumTier.Lite => $"Lite: {BoostPercent(PremiumTier.Lite)}% better odds on Rare, Epic and Legendary. {premium}",
            _ => $"You have Premium: {BoostPercent(PremiumTier.Premium)}% better odds on Rare, Epic and Legendary. Common takes what is left, so it shrinks.",
        };
    }

    /// <summary>The boost line with the actual boost from the odds, or null on the free plan.</summary>
    public static string BoostLine(PremiumTier plan) => plan switch
    {
        PremiumTier.Lite => $"Lite: {BoostPercent(PremiumTier.Lite)}% better odds on Rare, Epic and Legendary",
        PremiumTier.Premium => $"Premium: {BoostPercent(PremiumTier.Premium)}% better odds on Rare, Epic and Legendary",
        _ => null,
    };

    /// <summary>
    /// A boost of 1.25 gives 25; the midpoint rounds away from zero, so 1.125 gives 13.
    /// </summary>
    public static int BoostPercent(PremiumTier plan) => (int)Math.Round((CapsuleOdds.Boost(plan) - 1) * 100, MidpointRounding.AwayFromZero);

    /// <summary>The "1 in N" denominator the machine faces quote, or null beyond one in five, where it stops reading as rare.</summary>
    public static string OneIn(double chance) =>
        chance > 0 && chance < 0.2 ? $"1 in {(int)Math.Round(1.0 / chance, MidpointRounding.AwayFromZero)}" : null;

    /// <summary>Two decimals, trailing zeros dropped, the odds the machine prints; or a fixed number of decimals when given.</summary>
    public static string Percent(double value, int? digits = null)
    {
        double percent = value * 100;
        // With digits 1, 0.125 gives 12.5%, with no trimming.
        if (digits is int withDecimals) return percent.ToString("F" + withDecimals, CultureInfo.InvariantCulture) + "%";
        string text = percent.ToString("F2", CultureInfo.InvariantCulture);
        while (text.EndsWith('0')) text = text[..^1];
        if (text.EndsWith('.')) text = text[..^1];
        return text + "%";
    }
}
