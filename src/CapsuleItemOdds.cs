/*
 * Holds one skin or accessory's draw chance alongside counts left and owned; nothing here computes
 * them.
 */
namespace FenneFen;

/// <summary>
/// The odds of drawing one skin or accessory, with how many are left and how many are owned.
/// </summary>
public readonly record struct CapsuleItemOdds(double Chance, int Left, int Owned)
{
	public double Chance { get; init; } = Chance;

	public int Left { get; init; } = Left;

	public int Owned { get; init; } = Owned;
}
