/*
 * Extension members on Species. Gear returns fixed arrays for four species, looks up the rest in
 * CritterGear.More and gives an empty array when none is found.
 */
using System;
using System.Linq;

namespace FenneFen;

/// Which gear (hats, collars, accessories) fits each species, and each
/// species' rarity tier.
public static class SpeciesGearExtensions {
	extension(Species species) {
		public CritterGear[] Gear => species switch {
			Species.Cat => CritterGear.CatGear,
			Species.Dog => CritterGear.DogGear,
			Species.Bunny => CritterGear.BunnyGear,
			Species.Axolotl => CritterGear.AxolotlGear,
			_ => CritterGear.More.TryGetValue(species, out var pack) ? pack : Array.Empty<CritterGear>(),
		};

		/// The least Rarity value among the species' regular (non-Deluxe)
		/// skins; a species with no regular skins is Common.
		public Rarity Rarity {
			get {
				var regular = SkinExtensions.AllCases.Where(s => s.Species == species && !s.IsDeluxe)
					.Select(s => s.Rarity).ToList();
				// The type is fully qualified because the Rarity property shadows the type name
				// inside this extension.
				return regular.Count == 0 ? FenneFen.Rarity.Common : regular.Min();
			}
		}
	}
}
