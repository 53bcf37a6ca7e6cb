/*
 * Tests capsule buying, odds and the reveal animation. Fixed returns one constant value, so each
 * draw is the same on every run.
 */
using Xunit;

namespace FenneFen.Tests;

public class ShopTests
{
    private static string Temp(string name) => Path.Combine(AppEnvironment.DataDirectory, name + "-" + Guid.NewGuid() + ".json");

    private sealed class Fixed(ulong value) : ICapsuleRandom
    {
        public ulong Next() => value;
    }

    [Fact]
    public void ACapsuleIsBoughtWithCoinsAndItsItemIsOwnedButNotWithTooFewCoins()
    {
        var defaults = new Defaults(Temp("shop"));
        var settings = new AppSettings(defaults);
        var progress = new GameProgress(defaults, settings);
        // The clock is pinned to a moment inside an event, so shop.Event is set.
        var shop = new CapsuleShop(defaults, () => progress, () => PremiumTier.Free)
        {
            Now = () => new DateTimeOffset(2026, 12, 20, 12, 0, 0, TimeSpan.Zero),
        };
        Assert.NotNull(shop.Event);
        // The daily free pull comes first.
        shop.Draw(LimitedMachine.Critters, 1, new Fixed(12345));
        // Once the free pull is used, another pull is blocked for lack of coins and a draw returns
        // nothing.
        Assert.IsType<CapsuleBlock.NeedsCoins>(shop.Block(LimitedMachine.Critters, 1));
        Assert.Empty(shop.Draw(LimitedMachine.Critters, 1, new Fixed(1)));
        // Exactly one price's worth of coins pays for one draw.
        progress.AddCoins(CapsuleShop.Price);
        var result = Assert.Single(shop.Draw(LimitedMachine.Critters, 1, new Fixed(987654321)));
        Assert.True(shop.Owns(result.Item!));
        // The coins left after paying are at most the refund that the draw gave.
        Assert.True(progress.Coins <= result.Refund);
        var odds = shop.Odds(LimitedMachine.Critters, shop.Event!);
        // The chances of all tiers add up to 1, to 6 decimal places.
        Assert.Equal(1.0, odds.Tiers.Sum(odds.Chance), 6);
    }
}

public class RevealTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task TheRevealPlaysThroughAShopRebuildAndOffersDrawAgain()
    {
        var ev = CapsuleEvent.All.First();
        var result = new CapsuleResult(CapsuleTier.Rare, ev.ItemsIn(LimitedMachine.Critters).First(), true, 0);
        var reveal = new CapsuleReveal([result], ev, LimitedMachine.Critters, () => { }, () => { });
        var window = new Avalonia.Controls.Window { Content = reveal };
        window.Show();
        // Waits until the animation passes T = 1, then rebuilds with the same results; T must not
        // go back, and the reveal must still finish.
        await TestApp.Wait(() => reveal.T > 1, 3);
        reveal.SetResults([result], ev, LimitedMachine.Critters);
        Assert.True(reveal.T > 1);
        Assert.True(await TestApp.Wait(() => reveal.Finished, 5));
        window.Close();
    }
}
