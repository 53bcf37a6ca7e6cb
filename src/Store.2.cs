/*
 * Declares store catalogue groups and products, capsule draw options and tiers, premium plans and
 * tiers, treats, and the random source for capsule draws.
 */
namespace FenneFen;

public enum StoreGroup { Coins, Anime, AnimeOutfits, Skins, Outfits, Bundles }

public enum StoreKind { Consumable, NonConsumable }

public enum StoreProduct
{
    CoinsSmall, CoinsMedium, CoinsLarge, GalaxyAxolotl, NeonCat, CrystalPenguin, GoldenDragon,
    RainbowUnicorn, GhostBunny, GlitchFox, IceCreamBear, MagmaTurtle, PorcelainOwl, GemCrown,
    StarWizardHat, GlowHalo, PrismShades, AuroraScarf, NinjaFox, MagicalGirlBunny, SamuraiCat,
    MechaPilotDog, SpiritKitsune, ShonenHeroHamster, IdolChick, CloudDragon, OniTiger,
    TricksterRaccoon, CatEarHeadphones, SakuraHairpin, FoxMask, NinjaHeadband, SpiritWisps,
    StarterBundle, AnimePack
}

public enum CapsuleFreeDraw { Daily, Gift }

/// <summary>
/// CapsuleTier stops at Legendary, one step short of Rarity, which also has Mythic.
/// </summary>
public enum CapsuleTier { Common, Rare, Epic, Legendary }

public enum LimitedMachine { Critters, Accessories }

public enum PremiumPlan { Premium, Lite }

public enum PremiumTier { Free, Lite, Premium }

public static class PremiumTierExtensions
{
    extension(PremiumTier tier)
    {
        public string RawValue => tier.RawName();

        public bool IsPaid => tier != PremiumTier.Free;
    }

    public static PremiumTier? FromRaw(string? raw) => PortKit.FromRawName<PremiumTier>(raw);

    /// <summary>
    /// The tier kept in settings: the stored raw tier when it reads, else Premium for the older
    /// premium flag and Free without it.
    /// </summary>
    public static PremiumTier Stored(bool premium, string? raw) =>
        FromRaw(raw) ?? (premium ? PremiumTier.Premium : PremiumTier.Free);
}
