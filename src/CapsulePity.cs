/*
 * Two dry-streak counters: a draw reads them through Forced before rolling and advances them
 * through Record once the tier is known, which is the order RollTier and Overall both follow.
 */
namespace FenneFen;

/// <summary>
/// How far since the last guaranteed drop, per tier. A guaranteed tier resets its own counter, and the rarer tiers still count every draw behind it.
/// </summary>
public record struct CapsulePity(int SinceEpic = 0, int SinceLegendary = 0)
{
	/// <summary>
	/// Window sizes in draws, which Overall also uses as the 10 by 50 grid of pity states it walks.
	/// </summary>
	public const int EpicWithin = 10;
	public const int LegendaryWithin = 50;

	/// <summary>
	/// Draws since the last epic, or better.
	/// </summary>
	public int SinceEpic { get; set; } = SinceEpic;

	/// <summary>
	/// Draws since the last legendary.
	/// </summary>
	public int SinceLegendary { get; set; } = SinceLegendary;

	/// <summary>
	/// The tier the next draw is forced to, or <c>null</c> if none is due.
	/// </summary>
	public readonly CapsuleTier? Forced
	{
		get
		{
			// Legendary is checked first so it wins when both are due; a counter of 49 means 49
			// dry draws, so the 50th is forced, and the 10th for epic.
			if (SinceLegendary >= LegendaryWithin - 1) return CapsuleTier.Legendary;
			if (SinceEpic >= EpicWithin - 1) return CapsuleTier.Epic;
			return null;
		}
	}

	/// <summary>
	/// Draws left until the next guaranteed epic, or better. <c>1</c> means the next one is forced.
	/// </summary>
	public readonly int EpicWithinNow => EpicWithin - this.SinceEpic;

	/// <summary>
	/// Draws left until the next guaranteed legendary. <c>1</c> means the next one is forced.
	/// </summary>
	public readonly int LegendaryWithinNow => LegendaryWithin - this.SinceLegendary;

	/// <summary>
	/// Push the dry-streaks forward by one draw, which lands on <paramref name="tier"/>.
	/// </summary>
	public void Record(CapsuleTier tier)
	{
		switch (tier)
		{
			case CapsuleTier.Epic: this.SinceEpic = 0; ++this.SinceLegendary; break;
			case CapsuleTier.Legendary: this.SinceEpic = 0; this.SinceLegendary = 0; break;
			// Any tier other than Epic or Legendary is a dry draw for both guarantees.
			default: ++this.SinceEpic; ++this.SinceLegendary; break;
		}
	}
}
