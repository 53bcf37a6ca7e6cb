/*
 * Rolls a tier under pity, picks uniformly among the pool entries of that tier, and turns the pick
 * into a result with a refund for duplicates; Overall runs the same tier rules over every pity
 * state to get long-run odds. The roll and the pick read one stream in that order, so a seeded
 * SplitMix64 replays both.
 */
namespace FenneFen;

/// <summary>
/// One turn of a capsule — which tier it lands on, and which item within it.
/// </summary>
public static class CapsuleMachine
{
	/// <summary>
	/// Which tier a draw lands on right now: the forced one if the pity is due, otherwise a roll against the odds.
	/// </summary>
	public static CapsuleTier RollTier(ref CapsulePity pity, CapsuleOdds odds, ICapsuleRandom rng)
	{
		var tiers = odds.Tiers;
		var forced = pity.Forced;
		if (forced is { } f && f.Resolve(tiers, true) is { } resolved)
		{
			// The higher of the resolved and forced tiers is recorded, so a guarantee resolved to
			// a lower tier still resets the counters as the forced one would; if Resolve gives
			// nothing, the draw rolls normally.
			pity.Record(resolved > f ? resolved : f);
			return resolved;
		}

		var roll = CapsuleRandom.Unit(rng);
		var cumulative = 0.0;

		// If rounding leaves the roll past the last step, the draw falls back to the capsule's first tier.
		var landed = tiers.Length != 0 ? tiers[0] : CapsuleTier.Common;

		// Walk every tier, last case first, skipping those the capsule doesn't run.
		var strike = CapsuleTier.AllCases;
		// Chances stack from the last case backward: if the last case has 0.02 and the one before
		// it 0.08, a roll of 0.05 misses the first (0.05 ≥ 0.02) and lands on the second (0.05 <
		// 0.10).
		for (var i = strike.Length - 1; i >= 0; --i)
		{
			var tier = strike[i];
			if (odds.Chance(tier) <= 0) continue;

			cumulative += odds.Chance(tier);

			if (roll < cumulative)
			{
				landed = tier;
				break;
			}
		}

		pity.Record(landed);
		return landed;
	}

	/// <summary>
	/// The tier the machine lands on, and which entry of the pool it points at.
	/// <para/>
	/// The index is <c>null</c> only for a capsule that runs nothing in the tier it rolled.
	/// </summary>
	public static (CapsuleTier Tier, int? Index) DrawIndex(IReadOnlyList<CapsuleTier> pool, ref CapsulePity pity, CapsuleOdds odds, ICapsuleRandom rng)
	{
		var tier = RollTier(ref pity, odds, rng);

		var at = new List<int>();
		for (var i = 0; i < pool.Count; ++i)
			if (pool[i] == tier) at.Add(i);

		// An empty match list makes PickIndex return null, which becomes a null index rather than
		// a pool position.
		return (tier, CapsuleRandom.PickIndex(at.Count, rng) is { } chosen ? at[chosen] : null);
	}

	/// <summary>
	/// Roll the dice and hand the player an item — or break a duplicate down to its tokens.
	/// </summary>
	public static CapsuleResult Draw(IReadOnlyList<CapsuleItem> pool, IReadOnlySet<CapsuleItem> owned, ref CapsulePity pity, CapsuleOdds odds, ICapsuleRandom rng)
	{
		var (tier, index) = DrawIndex(pool.Select(i => i.Tier).ToArray(), ref pity, odds, rng);

		var item = index is { } chosen ? pool[chosen] : null;
		var isNew = item is not null && !owned.Contains(item);
		return new(tier, item!, isNew, isNew ? 0 : tier.DuplicateRefund);
	}

	/// <summary>
	/// The odds each tier lands overall, across every draw, with pity taken into account.
	/// <para/>
	/// Pity is a counter, so this walks the whole state space rather than sampling it.
	/// </summary>
	public static Dictionary<CapsuleTier, double> Overall(CapsuleOdds odds)
	{
		// Flattens the counters row by row, e.g. SinceEpic 3 and SinceLegendary 7 give 7 × 10 + 3
		// = 73.
		static int Index(CapsulePity pity) => (pity.SinceLegendary * CapsulePity.EpicWithin) + pity.SinceEpic;

		var states = CapsulePity.EpicWithin * CapsulePity.LegendaryWithin;
		var strike = odds.Tiers;

		// Push the spread over pity states forward a fixed number of passes so it settles; the landings of the last pass are the overall odds.
		var settled = new double[states];
		settled[0] = 1;

		var landing = new Dictionary<CapsuleTier, double>();

		for (var pass = 0; pass < 800; ++pass)
		{
			var next = new double[states];
			// landing is rebuilt every pass, starting from fresh counters at state 0, so only the
			// last pass's sums are returned.
			landing = new();

			for (var legendaries = 0; legendaries < CapsulePity.LegendaryWithin; ++legendaries)
				for (var epics = 0; epics < CapsulePity.EpicWithin; ++epics)
				{
					var pity = new CapsulePity(epics, legendaries);
					var chance = settled[Index(pity)];
					if (chance <= 0) continue;

					// A due guarantee is one certain outcome; otherwise each tier the capsule runs
					// splits the state's weight by its chance.
					List<(CapsuleTier Lands, CapsuleTier Strikes, double Chance)> outcomes = pity.Forced is { } f && f.Resolve(strike, true) is { } forced
						? [(forced, forced > f ? forced : f, 1.0)]
						: strike.Select(t => (Lands: t, Strikes: t, Chance: odds.Chance(t))).ToList();

					foreach (var (lands, strikes, chance2) in outcomes)
					{
						if (chance2 <= 0) continue;

						var after = pity;
						after.Record(strikes);
						next[Index(after)] += chance * chance2;
						landing[lands] = landing.GetValueOrDefault(lands) + (chance * chance2);
					}
				}

			settled = next;
		}

		return landing;
	}
}
