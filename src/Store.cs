/*
 * Keeps the set of bought product ids, loaded from defaults when built and written back each time
 * a non-consumable is granted. It turns products into coins, skins and outfits on the player's
 * progress. Purchase only hands a product to payments; Grant is the step that changes progress and
 * the purchased set. Restore re-grants the skins and outfits of recorded purchases without
 * equipping them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>The store: what the player has bought and what buying hands over.</summary>
public sealed class Store : Observable
{
    public const bool IsTesting = false;

    /// <summary>The app's one store, over the real progress and defaults.</summary>
    public static Store Shared => SharedInstance.Value;
    /// <summary>
    /// Built on first read, over the standard defaults and the shared progress.
    /// </summary>
    private static readonly Lazy<Store> SharedInstance = new(() => new Store(Defaults.Standard, () => GameProgress.Shared));

    private const string PurchasedKey = "store.purchased";
    private readonly Defaults defaults;
    /// <summary>
    /// Each method calls this afresh rather than keeping a progress object, so the store works on
    /// whatever progress the delegate returns at that moment.
    /// </summary>
    private readonly Func<GameProgress> progress;
    private readonly HashSet<string> purchased;

    internal Store(Defaults defaults, Func<GameProgress> progress)
    {
        this.defaults = defaults;
        this.progress = progress;
        purchased = defaults.Strings(PurchasedKey).ToHashSet();
    }

    public IReadOnlySet<string> Purchased => purchased;

    /// <summary>Whether the player owns a product. Coins never count as owned; a bundle is owned
    /// once it was bought; anything else once the player has every piece it grants.</summary>
    public bool Owns(StoreProduct product)
    {
        var p = progress();
        // Coins never count as owned, so they stay buyable. Because All over an empty array is
        // true, a non-bundle product granting no skins and no outfits counts as owned.
        return product.Group switch
        {
            StoreGroup.Coins => false,
            StoreGroup.Bundles => purchased.Contains(product.ProductId),
            _ => product.Skins.All(p.OwnedSkins.Contains) && product.Outfits.All(p.OwnedOutfits.Contains),
        };
    }

    /// <summary>The pieces of a product the player already has.</summary>
    public List<string> AlreadyOwned(StoreProduct product)
    {
        var p = progress();
        return product.Skins.Where(p.OwnedSkins.Contains).Select(s => s.Title)
            .Concat(product.Outfits.Where(p.OwnedOutfits.Contains).Select(o => o.Title))
            .ToList();
    }

    /// <summary>Hands the product to payments unless it is owned or the beta is over. The outcome
    /// arrives later, so this always answers false.</summary>
    public bool Purchase(StoreProduct product)
    {
        // Both paths answer false; ownership changes only when Grant runs.
        if (Owns(product) || BetaEnd.IsOver) return false;
        Payments.Shared.Buy(product);
        return false;
    }

    /// <summary>Put a bought product in the player's hands; non-consumables are remembered as
    /// purchased.</summary>
    public void Grant(StoreProduct product, bool equip = true)
    {
        var p = progress();
        p.AddBoughtCoins(product.Coins);
        var skins = product.Skins;
        // With equip set, only the first skin is equipped, so a bundle puts on one of its skins,
        // while every outfit receives the flag.
        for (var i = 0; i < skins.Length; i++) p.Grant(skins[i], equip && i == 0);
        foreach (var o in product.Outfits) p.Grant(o, equip);
        if (product.Kind == StoreKind.NonConsumable)
        {
            purchased.Add(product.ProductId);
            // HashSet.Add ignores a repeat id. Writing the set ordinally sorted keeps the stored
            // order independent of hash-set order.
            defaults.Set(PurchasedKey, purchased.OrderBy(p => p, StringComparer.Ordinal));
            Notify(nameof(Purchased));
        }
    }

    /// <summary>Grant again, unequipped, every piece of the purchased non-consumables.</summary>
    public void Restore()
    {
        var p = progress();
        // No coins are handed back here, neither coin packs nor the coins inside bundles.
        foreach (var product in StoreProductExtensions.AllCases.Where(p => p.Kind == StoreKind.NonConsumable && purchased.Contains(p.ProductId)))
        {
            foreach (var skin in product.Skins) p.Grant(skin, false);
            foreach (var outfit in product.Outfits) p.Grant(outfit, false);
        }
    }
}
