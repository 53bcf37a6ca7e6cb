/*
 * Adds C# extension members to Rarity: Id and RawValue both return the enum's integer, AllCases
 * lists every declared value, and Title and Color map each tier to its display name and colour.
 */
using System;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Ids, display names and colors for each rarity tier.</summary>
public static class RarityExtensions
{
    extension(Rarity rarity)
    {
        public int Id => (int)rarity;
        public int RawValue => (int)rarity;
        public static Rarity[] AllCases => Enum.GetValues<Rarity>();

        // Any value that is not matched, including an undefined integer cast to Rarity, falls to
        // the Mythic name, and likewise to the Mythic colour below.
        public string Title => rarity switch
        {
            Rarity.Common => "Common",
            Rarity.Rare => "Rare",
            Rarity.Epic => "Epic",
            Rarity.Legendary => "Legendary",
            _ => "Mythic"
        };

        public Color Color => rarity switch
        {
            Rarity.Common => Arcade.InkSoft,
            Rarity.Rare => ColorExtensions.Hex(0x4E9A4A),
            Rarity.Epic => ColorExtensions.Hex(0x8A5CC2),
            Rarity.Legendary => Arcade.Gold,
            _ => ColorExtensions.Hex(0x2E9AA0) // mythic
        };
    }
}
