/*
 * Wraps a skin or an outfit as one drawable item and reads its key, title, rarity and machine from
 * the wrapped value; the rarity's tier is what CapsuleMachine.Draw groups the pool by. As records,
 * two items wrapping equal values compare equal, which the owned-set lookup in Draw relies on.
 */
namespace FenneFen;

/// <summary>
/// Something a capsule can hand out: a skin or an outfit.
/// </summary>
public abstract record CapsuleItem
{
	/// <summary>
	/// A stable key for the item, prefixed by its kind.
	/// </summary>
	public string Id => this switch
	{
		SkinItem skin => "skin." + skin.Skin.RawValue,
		OutfitItem outfit => "outfit." + outfit.Outfit.RawValue,
		_ => "",
	};

	/// <summary>
	/// The name shown to the player.
	/// </summary>
	public string Title => this switch
	{
		SkinItem skin => skin.Skin.Title,
		OutfitItem outfit => outfit.Outfit.Title,
		_ => "",
	};

	/// <summary>
	/// Any subtype other than the two nested ones counts as Common, and the Tier mapping below
	/// sends any rarity past Epic to Legendary.
	/// </summary>
	public Rarity Rarity => this switch
	{
		SkinItem skin => skin.Skin.Rarity,
		OutfitItem outfit => outfit.Outfit.Rarity,
		_ => Rarity.Common,
	};

	/// <summary>
	/// The capsule tier the item's rarity belongs to.
	/// </summary>
	public CapsuleTier Tier => this.Rarity switch
	{
		Rarity.Common => CapsuleTier.Common,
		Rarity.Rare => CapsuleTier.Rare,
		Rarity.Epic => CapsuleTier.Epic,
		_ => CapsuleTier.Legendary,
	};

	/// <summary>
	/// Which machine carries the item: skins come from the critters one, everything else from accessories.
	/// </summary>
	public LimitedMachine Machine => this is SkinItem ? LimitedMachine.Critters : LimitedMachine.Accessories;

	public bool IsSkin => this is SkinItem;

	public sealed record SkinItem(Skin Skin) : CapsuleItem;

	public sealed record OutfitItem(Outfit Outfit) : CapsuleItem;
}
