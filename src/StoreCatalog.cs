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

public static class CapsuleTierExtensions
{
    extension(CapsuleTier tier)
    {
        public static CapsuleTier[] AllCases => Enum.GetValues<CapsuleTier>();

        public string RawValue => tier.RawName();

        public string Title => tier.ToString();

        /// <summary>Coins a duplicate of this tier pays back.</summary>
        public int DuplicateRefund => tier switch
        {
            CapsuleTier.Common => 20,
            CapsuleTier.Rare => 50,
            CapsuleTier.Epic => 120,
            _ => 300,
        };

        /// <summary>
        /// The tier a guarantee of this tier lands on among the tiers a capsule runs: itself when
        /// run, else the nearest above when orBetter, else the nearest below; null with none.
        /// </summary>
        public CapsuleTier? Resolve(IReadOnlyList<CapsuleTier> tiers, bool orBetter)
        {
            if (tiers.Contains(tier)) return tier;
            var above = tiers.Where(t => t > tier).Order().Cast<CapsuleTier?>().FirstOrDefault();
            var below = tiers.Where(t => t < tier).OrderDescending().Cast<CapsuleTier?>().FirstOrDefault();
            return orBetter ? above ?? below : below ?? above;
        }
    }
}

public static class LimitedMachineExtensions
{
    public static readonly LimitedMachine[] AllCases = Enum.GetValues<LimitedMachine>();

    public static LimitedMachine? FromRaw(string? raw) => PortKit.FromRawName<LimitedMachine>(raw);

    extension(LimitedMachine machine)
    {
        public static LimitedMachine[] AllCases => Enum.GetValues<LimitedMachine>();

        public string RawValue => machine.RawName();

        public string Title => machine.ToString();
    }
}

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
