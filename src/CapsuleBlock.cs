namespace FenneFen;

/// <summary>
/// Why a capsule can't be read right now.
/// </summary>
public abstract record CapsuleBlock
{
	/// <summary>
	/// No event is running for this capsule.
	/// </summary>
	public sealed record NoEvent : CapsuleBlock;

	/// <summary>
	/// The player is short for the read: <paramref name="Cost"/> is the price, <paramref name="Have"/> what the player has.
	/// </summary>
	public sealed record NeedsCoins(int Cost, int Have) : CapsuleBlock;
}
