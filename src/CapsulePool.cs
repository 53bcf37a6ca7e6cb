/*
 * Builds the event's prize list as a vertical stack: the banner with the overall owned count, then
 * one boxed row per tier for the machine, in reverse of the order TiersIn returns. Each row shows
 * the tier title, its owned/total chip and one tile per item. Ownership is read from
 * CapsuleShop.Shared at build time, so a change in ownership needs a new CapsulePool. Tiles
 * records every tile's item, owned flag and label in the order they were built.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

public sealed class CapsulePool : StackPanel
{
    public CapsuleBanner Banner { get; }
    /// <summary>
    /// Filled while the constructor runs, row by row and item by item; name is the same text set as
    /// the tile's tooltip and accessible name.
    /// </summary>
    public List<(CapsuleItem item, bool owned, string name)> Tiles { get; } = new();

    public CapsulePool(CapsuleEvent capsuleEvent, LimitedMachine machine)
    {
        var shop = CapsuleShop.Shared;
        Orientation = Orientation.Vertical;
        Spacing = 8;

        // The total counts every item the machine has across all tiers, while the owned count is
        // the size of the shop's list for this event and machine.
        Banner = new CapsuleBanner(capsuleEvent, shop.Owned(capsuleEvent, machine).Count, capsuleEvent.ItemsIn(machine).Length, shop.Now(), shop.Zone());
        Children.Add(Banner);

        // Reversed, so the tier TiersIn yields last is shown first.
        foreach (var tier in capsuleEvent.TiersIn(machine).Reverse())
        {
            Children.Add(Row(capsuleEvent, machine, tier));
        }
    }

    Control Row(CapsuleEvent capsuleEvent, LimitedMachine machine, CapsuleTier tier)
    {
        var shop = CapsuleShop.Shared;
        var items = capsuleEvent.ItemsIn(machine, tier);
        // Counts the items for which shop.Owns returns true.
        var owned = items.Count(shop.Owns);

        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new PixelText(tier.Title, 1.5, CapsuleInk.Text(tier), null, HorizontalAlignment.Left) { VerticalAlignment = VerticalAlignment.Center },
                new PixelPanelBox(
                    new PixelText($"{owned}/{items.Length}", 1, Colors.White, null, HorizontalAlignment.Left),
                    CapsuleInk.Base(tier), CapsuleInk.Deep(tier),
                    false, false, 1)
                {
                    Padding = new Thickness(4, 3),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

        var tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        foreach (var item in items)
        {
            tiles.Children.Add(Tile(capsuleEvent, item, tier));
        }

        return new PixelPanelBox(
            new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Children = { label, tiles } },
            CapsuleInk.Tint(tier),
            ArcadeColor.Outline,
            false, false, 2)
        {
            Padding = new Thickness(8)
        };
    }

    Control Tile(CapsuleEvent capsuleEvent, CapsuleItem item, CapsuleTier tier)
    {
        var owned = CapsuleShop.Shared.Owns(item);
        // Fixed 46×42 cell; the panel, sprite and check mark are layered on top of one another.
        var tile = new Panel { Width = 46, Height = 42 };
        // Owned tiles get a paper fill with the tier's deep outline; missing ones keep the tier
        // tint with the light outline.
        tile.Children.Add(new PixelPanel
        {
            Fill = owned ? ArcadeColor.Paper : CapsuleInk.Tint(tier),
            Outline = owned ? CapsuleInk.Deep(tier) : CapsuleInk.Light(tier),
            Bevel = false, Px = 1.5
        });
        // Missing items still show their look, dimmed to 30%; the look is built from the item and
        // the skin currently shown.
        tile.Children.Add(new BuddySpriteView(
            new BuddyPose(),
            1.5,
            capsuleEvent.LookFor(item, GameProgress.Shared.ShownLook.Skin),
            0)
        { Opacity = owned ? 1 : 0.3, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        if (owned)
        {
            tile.Children.Add(new PixelText("✓", 1, CapsuleInk.Text(tier), null, HorizontalAlignment.Left)
            { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(3) });
        }

        // An unowned item is labelled with its title followed by ", not yet".
        var name = owned ? item.Title : item.Title + ", not yet";
        ToolTip.SetTip(tile, name);
        Avalonia.Automation.AutomationProperties.SetName(tile, name);
        Tiles.Add((item, owned, name));
        return tile;
    }
}
