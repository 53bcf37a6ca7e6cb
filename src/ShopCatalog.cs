/*
 * Wraps outfits, skins and gear in one record hierarchy so shop code can read a key, title, price,
 * rarity, premium flag, slot and event title without checking the item's kind. Each property
 * switches on the concrete case and reads the wrapped value, with a default arm for any other
 * subclass. The filter and sort extensions pair each enum value with a display title and a
 * raw-name lookup through PortKit.
 */
namespace FenneFen;

using System;

/// <summary>A purchasable item — an outfit, skin, or gear piece.</summary>
public abstract record ShopItem
{
    /// <summary>
    /// These three nested records are the only cases the switches below name; any other subclass
    /// gets the default arms (empty strings, 0, Common, false, null).
    /// </summary>
    public sealed record OutfitItem(Outfit Outfit)    : ShopItem;
    public sealed record SkinItem(Skin Skin)          : ShopItem;
    public sealed record GearItem(CritterGear Gear)   : ShopItem;

    /// <summary>Owned-items key. Always built with the matching prefix.</summary>
    public string Id => this switch
    {
        OutfitItem o => "outfit." + o.Outfit.RawValue,
        SkinItem s   => "skin."   + s.Skin.RawValue,
        GearItem g   => "gear."   + g.Gear.Id,
        _            => "",
    };

    public string Title => this switch
    {
        OutfitItem o => o.Outfit.Title,
        SkinItem s   => s.Skin.Title,
        GearItem g   => g.Gear.Title,
        _            => "",
    };

    /// <summary>
    /// A wrapper that is none of the three cases reports a price of 0.
    /// </summary>
    public int Price => this switch
    {
        OutfitItem o => o.Outfit.Price,
        SkinItem s   => s.Skin.Price,
        GearItem g   => g.Gear.Price,
        _            => 0,
    };

    public Rarity Rarity => this switch
    {
        OutfitItem o => o.Outfit.Rarity,
        SkinItem s   => s.Skin.Rarity,
        GearItem g   => g.Gear.Rarity,
        _            => Rarity.Common,
    };

    /// <summary>
    /// Gear has no arm here, so a GearItem is never premium-only, whatever its CritterGear holds.
    /// </summary>
    public bool IsPremiumOnly => this switch
    {
        OutfitItem o => o.Outfit.IsPremiumOnly,
        SkinItem s   => s.Skin.IsPremiumOnly,
        _            => false,
    };

    /// <summary>
    /// The equip-slot this item lives in, or <c>null</c> when it's wardrobe /
    /// app-wide — nothing for a skin to dress.
    /// </summary>
    public OutfitSlot? Slot => this switch
    {
        OutfitItem o => o.Outfit.Slot,
        GearItem g   => g.Gear.Slot,
        _            => null,
    };

    /// <summary>Event title this item belongs to, or <c>null</c> when it isn't event-bound.</summary>
    public string? EventTitle => this switch
    {
        SkinItem s   => CapsuleEvent.EventOf(s.Skin)?.Title ?? s.Skin.ExclusiveTitle,
        OutfitItem o => CapsuleEvent.EventOf(o.Outfit)?.Title,
        _            => null,
    };
}

public static class InventoryFilterExtensions
{
    /// <summary>
    /// Instance extension members, called on a value as filter.Title or filter.RawValue.
    /// </summary>
    extension(InventoryFilter filter)
    {
        public string RawValue => PortKit.RawName(filter);

        // Only four values get their own label; every other filter value shows "Events".
        public string Title => filter switch
        {
            InventoryFilter.All       => "All",
            InventoryFilter.Critters  => "Critters",
            InventoryFilter.Head      => "Head",
            InventoryFilter.Face      => "Face",
            _                         => "Events",
        };
    }

    /// <summary>
    /// Static extension members on the type itself, called as InventoryFilter.AllCases and
    /// InventoryFilter.FromRaw(raw).
    /// </summary>
    extension(InventoryFilter)
    {
        // Enum.GetValues returns the values sorted by their underlying number, not by declaration
        // order.
        public static InventoryFilter[] AllCases => Enum.GetValues<InventoryFilter>();

        public static InventoryFilter? FromRaw(string raw) => PortKit.FromRawName<InventoryFilter>(raw);
    }
}

public static class InventorySortExtensions
{
    extension(InventorySort sort)
    {
        public string RawValue => PortKit.RawName(sort);

        // Rarity and Newest get their own labels, and every other sort value shows "Oldest".
        public string Title => sort switch
        {
            InventorySort.Rarity => "Rarity",
            InventorySort.Newest => "Newest",
            _                    => "Oldest",
        };
    }

    extension(InventorySort)
    {
        public static InventorySort[] AllCases => Enum.GetValues<InventorySort>();

        public static InventorySort? FromRaw(string raw) => PortKit.FromRawName<InventorySort>(raw);
    }
}
