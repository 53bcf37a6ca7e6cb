/*
 * Carries one draw's outcome from CapsuleMachine.Draw: the rolled tier, the item, and whether it
 * is new or what it refunds.
 */
namespace FenneFen;

/// <summary>
/// The outcome of one draw from a capsule.
/// </summary>
public sealed class CapsuleResult
{
	/// <summary>
	/// Identifies the result itself, so the same flagged result compares equal across re-reads.
	/// </summary>
	public Guid Id { get; } = Guid.NewGuid();

	/// <summary>
	/// Draw passes a null item when the pool has nothing in the rolled tier; that result is never
	/// new and carries the tier's duplicate refund.
	/// </summary>
	public CapsuleResult(CapsuleTier tier, CapsuleItem item, bool isNew, int refund)
	{
		this.Tier = tier;
		this.Item = item;
		this.IsNew = isNew;
		this.Refund = refund;
	}

	/// <summary>
	/// The tier the machine rolled for.
	/// </summary>
	public CapsuleTier Tier { get; }

	/// <summary>
	/// The item handed out, or <c>null</c> if the machine was rolled empty.
	/// </summary>
	public CapsuleItem? Item { get; }

	/// <summary>
	/// Whether this is the first copy the account owns.
	/// </summary>
	public bool IsNew { get; }

	/// <summary>
	/// The tokens a duplicate is broken down into, or <c>0</c> for a new item.
	/// </summary>
	public int Refund { get; }
}
