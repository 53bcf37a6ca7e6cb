/*
 * Stacks the upgrade window's content top to bottom: the hero built from the current pet name and
 * the done callback, a rule, the perk grid, and the free-use caption when the saved tier is
 * Standard. Enter's action is forwarded from the hero.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The upgrade window's content: the hero with the plans first, then a rule, then the perk
/// grid, and for free users a line on what stays free.
/// </summary>
public sealed class PremiumUpgradeView : HubPanel
{
    private readonly Action onDone;

    public PremiumUpgradeView(Action onDone)
    {
        this.onDone = onDone;
        Width = PremiumUpgrade.Width;
        Build();
    }

    /// <summary>The hero this window opens on.</summary>
    public PremiumHero Hero { get; private set; } = null!;

    /// <summary>What Enter takes.</summary>
    public Action? DefaultAction => Hero?.DefaultAction;

    protected override void Build()
    {
        // Clearing first lets Build run again and replace the whole layout instead of appending to
        // it.
        Children.Clear();
        Background = new SolidColorBrush(Arcade.Paper);
        var body = new StackPanel { Orientation = Orientation.Vertical, Spacing = 16, Margin = new Thickness(24, 32, 24, 24) };
        // A new hero on each build, so DefaultAction always follows the latest one.
        Hero = new PremiumHero(PetName.Current, onDone);
        body.Children.Add(Hero);

        body.Children.Add(new PixelRule());

        body.Children.Add(new PremiumFeatureGrid());

        if (AppSettings.Shared.PremiumTier == PremiumTier.Free)
        {
            body.Children.Add(HubKit.Caption(PremiumUpgrade.FreeLine));
        }

        Children.Add(body);
    }
}
