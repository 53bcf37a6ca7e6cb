/*
 * Describes every store product from its enum value alone. Group, store id, price, coins, granted
 * skins and outfits, title and card text are each computed by a switch. Many of these members lean
 * on Skins and Outfits, which look the product's wire name up as a deluxe skin or outfit, so a
 * product's group, id and title follow from what it grants. Products and Product search the whole
 * enum for the on-sale items of a group or for a matching store id.
 */
using System.Linq;

namespace FenneFen;

public static class StoreGroupExtensions
{
    extension(StoreGroup group)
    {
        public static StoreGroup[] AllCases => System.Enum.GetValues<StoreGroup>();

        // Bundles and any group not named above share the last title.
        public string Title => group switch
        {
            StoreGroup.Coins => "Coin Packs",
            StoreGroup.Skins => "Deluxe Critters",
            StoreGroup.Outfits => "Deluxe Outfits",
            StoreGroup.Anime => "Premium Critters",
            StoreGroup.AnimeOutfits => "Premium Outfits",
            _ => "Bundles",
        };
    }
}

public static class StoreProductExtensions
{
    /// <summary>
    /// Formats with thousands separators under the invariant culture, so 3300 prints "3,300"
    /// whatever the player's locale.
    /// </summary>
    private static string F(int x) => x.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"A", "A and B", or "A, B and C".</summary>
    public static string BritishList(System.Collections.Generic.IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    public static StoreProduct[] AllCases => System.Enum.GetValues<StoreProduct>();

    /// <summary>Whether the store sells coin packs.</summary>
    public static bool SellsCoins => false;

    /// <summary>The enum for a wire name, or null for an unknown one.</summary>
    public static StoreProduct? FromRaw(string raw) => PortKit.FromRawName<StoreProduct>(raw);

    /// <summary>
    /// Each member below is recomputed on every read, and Skins and Outfits build a new array each
    /// time they are read.
    /// </summary>
    extension(StoreProduct product)
    {
        public string RawValue => PortKit.RawName(product);

        public string Id => product.RawValue;

        // Coin packs and the two bundles are fixed. Anything else is sorted by its first skin,
        // else its first outfit. An anime skin gives Anime and any other skin gives Skins. An
        // anime outfit gives AnimeOutfits, and every other case, including a product that grants
        // nothing, gives Outfits.
        public StoreGroup Group => product switch
        {
            StoreProduct.CoinsSmall or StoreProduct.CoinsMedium or StoreProduct.CoinsLarge => StoreGroup.Coins,
            StoreProduct.StarterBundle or StoreProduct.AnimePack => StoreGroup.Bundles,
            _ => product.Skins.Length > 0
                ? product.Skins[0].IsAnime ? StoreGroup.Anime : StoreGroup.Skins
                : product.Outfits.Length > 0 && product.Outfits[0].IsAnime ? StoreGroup.AnimeOutfits : StoreGroup.Outfits,
        };

        // Only coin packs are consumable, and Store.Grant records only non-consumables as
        // purchased, so coin packs can be bought again and again.
        public StoreKind Kind =>
            product.Group == StoreGroup.Coins ? StoreKind.Consumable : StoreKind.NonConsumable;

        /// <summary>The store's identifier for a product.</summary>
        public string ProductId => product switch
        {
            StoreProduct.CoinsSmall => "com.fennefen.app.coins.small",
            StoreProduct.CoinsMedium => "com.fennefen.app.coins.medium",
            StoreProduct.CoinsLarge => "com.fennefen.app.coins.large",
            StoreProduct.StarterBundle => "com.fennefen.app.bundle.starter",
            StoreProduct.AnimePack => "com.fennefen.app.bundle.anime",
            _ => product.Skins.Length > 0
                ? "com.fennefen.app.skin." + product.Skins[0].RawValue
                : "com.fennefen.app.outfit." + (product.Outfits.Length > 0
                    ? product.Outfits[0].RawValue : product.RawValue),
        };

        // Outside the five named products, a product granting a skin costs 199 and any other costs
        // 99, so a lone deluxe outfit is $0.99.
        public int Cents => product switch
        {
            StoreProduct.CoinsSmall => 99,     // $0.99
            StoreProduct.CoinsMedium => 299,   // $2.99
            StoreProduct.CoinsLarge => 499,    // $4.99
            StoreProduct.StarterBundle => 399, // $3.99
            StoreProduct.AnimePack => 499,     // $4.99
            _ => product.Skins.Length == 0 ? 99 : 199,
        };

        public string PriceText => Dollars(product.Cents);

        // The starter bundle carries the same 3,300 coins as the medium pack; everything else
        // carries none.
        public int Coins => product switch
        {
            StoreProduct.CoinsSmall => 1_000,
            StoreProduct.CoinsMedium or StoreProduct.StarterBundle => 3_300,
            StoreProduct.CoinsLarge => 6_000,
            _ => 0,
        };

        public Skin[] Skins
        {
            get
            {
                switch (product)
                {
                    case StoreProduct.StarterBundle: return [Skin.GalaxyAxolotl, Skin.NeonCat];
                    case StoreProduct.AnimePack: return [Skin.NinjaFox, Skin.MagicalGirlBunny, Skin.SamuraiCat, Skin.MechaPilotDog];
                    // Any other product grants a skin only when its wire name is also a skin's
                    // wire name and that skin is deluxe; otherwise the array is empty.
                    default: return SkinExtensions.FromRaw(product.RawValue) is Skin skin && skin.IsDeluxe ? [skin] : [];
                }
            }
        }

        // Same rule for outfits: the wire name must name a deluxe outfit, else nothing.
        public Outfit[] Outfits =>
            OutfitExtensions.FromRaw(product.RawValue) is Outfit outfit && outfit.IsDeluxe ? [outfit] : [];

        // A product with a skin takes the skin's title, then one with an outfit takes the
        // outfit's. A product with neither shows its raw wire name.
        public string Title => product switch
        {
            StoreProduct.CoinsSmall => "Small Coin Pack",
            StoreProduct.CoinsMedium => "Medium Coin Pack",
            StoreProduct.CoinsLarge => "Large Coin Pack",
            StoreProduct.StarterBundle => "Starter Bundle",
            StoreProduct.AnimePack => "Premium Pack",
            _ => product.Skins.Length > 0
                ? product.Skins[0].Title
                : product.Outfits.Length == 0 ? product.RawValue : product.Outfits[0].Title,
        };

        /// <summary>What the product holds, in words for its card.</summary>
        public string Contents
        {
            get
            {
                // Only skins are listed for bundles. The starter bundle reads as its two skin
                // titles joined by BritishList, then ", plus 3,300 coins". The premium pack has no
                // coins, so it reads "A, B, C and D" over its four skins.
                switch (product.Group)
                {
                    case StoreGroup.Coins:
                        return F(product.Coins) + " coins";
                    case StoreGroup.Bundles:
                        var names = BritishList(product.Skins.Select(s => s.Title).ToList());
                        return product.Coins > 0 ? names + ", plus " + F(product.Coins) + " coins" : names;
                    default:
                        return "Only sold here. Yours for good.";
                }
            }
        }

        /// <summary>What a bundle's pieces would cost bought one by one; any other product's own price.</summary>
        public int SeparateCents => product.Group != StoreGroup.Bundles
            ? product.Cents
            : product.Skins.Length * StoreProduct.GalaxyAxolotl.Cents
              + product.Outfits.Length * StoreProduct.GemCrown.Cents
              + (product.Coins > 0 ? StoreProduct.CoinsMedium.Cents : 0);

        // With SellsCoins false this is true only when Coins is zero. That hides the three coin
        // packs and also the starter bundle, with its 3,300 coins, from Products.
        public bool OnSale => SellsCoins || product.Coins == 0;
    }

    /// <summary>
    /// Integer division gives the dollars and the remainder is padded to two digits: 499 gives
    /// "$4.99" and 5 gives "$0.05".
    /// </summary>
    public static string Dollars(int cents) => $"${cents / 100}.{cents % 100:00}";

    /// <summary>The products of a group that are on sale.</summary>
    public static StoreProduct[] Products(this StoreGroup group) =>
        AllCases.Where(p => p.Group == group && p.OnSale).ToArray();

    /// <summary>The product for a store id string, if we sell it.</summary>
    public static StoreProduct? Product(string id) => AllCases.Cast<StoreProduct?>()
        .FirstOrDefault(p => p!.Value.ProductId == id);
}
