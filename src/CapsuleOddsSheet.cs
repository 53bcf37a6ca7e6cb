/*
 * The odds sheet of a capsule machine: each tier the machine runs with its chance on the current
 * plan, its chance per item and how many are owned, the overall odds once pity is counted, the
 * pity guarantees and the plan's boost. Refresh rebuilds it from the shop as it is now.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenneFen;

public sealed class CapsuleOddsSheet : PixelPanelBox
{
    private readonly CapsuleEvent capsuleEvent;
    private readonly LimitedMachine machine;
    private readonly Action close;
    private readonly StackPanel column = new() { Orientation = Orientation.Vertical, Spacing = 8 };

    public CapsuleOddsSheet(CapsuleEvent capsuleEvent, LimitedMachine machine, Action close)
        : base(null, ArcadeColor.Paper, ArcadeColor.Outline, false, true, 2)
    {
        this.capsuleEvent = capsuleEvent;
        this.machine = machine;
        this.close = close;
        Child = column;
        Refresh();
    }

    public void Refresh()
    {
        var shop = CapsuleShop.Shared;
        var plan = shop.Plan();
        var odds = shop.Odds(machine, capsuleEvent);
        var overall = CapsuleRules.Overall(odds);
        column.Children.Clear();
        column.Children.Add(new PixelText($"{machine.Title} odds", 3, ArcadeColor.Ink));
        foreach (var tier in odds.Tiers.Reverse())
        {
            var item = shop.ItemOdds(machine, tier, capsuleEvent);
            var oneIn = CapsuleRules.OneIn(odds.Chance(tier));
            column.Children.Add(new PixelText(
                $"{tier.Title}: {CapsuleRules.Percent(odds.Chance(tier))}{(oneIn is null ? "" : $" ({oneIn})")}, "
                + $"{CapsuleRules.Percent(overall.GetValueOrDefault(tier))} with pity",
                2, CapsuleInk.Deep(tier)));
            column.Children.Add(new PixelText(
                $"{CapsuleRules.Percent(item.Chance)} each, {item.Owned} of {item.Owned + item.Left} owned",
                1.5, ArcadeColor.InkSoft));
        }
        var pity = shop.Pity(machine);
        column.Children.Add(new PixelText(
            $"Epic or better within {pity.EpicWithinNow} draws, Legendary within {pity.LegendaryWithinNow}.",
            1.5, ArcadeColor.Ink, 420));
        column.Children.Add(new PixelText(CapsuleRules.CompareNote(plan), 1.5, ArcadeColor.InkSoft, 420));
        column.Children.Add(new PixelLabelButton("Close", PixelButtonKind.Secondary, 2, null, close)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        });
    }
}
