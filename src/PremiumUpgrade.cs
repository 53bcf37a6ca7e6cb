/*
 * Builds the perk lines for the upgrade window and manages the single window instance. Counts and
 * the skin and outfit lists are computed from MiniGame, Skin and Outfit each time they are read,
 * and Features assembles its lines from them. Perks then picks lines for one plan in
 * PlanPerkOrder, drops the two Premium-only lines for other plans and retitles chat and luck. Show
 * and Close share the static window field: Show reuses an open window or builds a view and window,
 * and Close clears the field before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// What Premium unlocks, and the upgrade window that shows it.
/// </summary>
public static class PremiumUpgrade
{
    /// <summary>
    /// The open upgrade window, or null; set by Show, cleared by Close or by the window's Closed
    /// handler.
    /// </summary>
    private static Window? window;

    /// <summary>Width of the upgrade window.</summary>
    public const double Width = 460d;

    public const string PlansNote = "Both plans are monthly. Cancel anytime.";

    /// <summary>
    /// One plan line: the monthly price and what the plan gives for chat.
    /// </summary>
    public static string PlanLine(PremiumPlan plan) => $"{plan.MonthlyText}. {plan.ChatLine}.";

    public static Window? Window => window;

    /// <summary>Fires each time the window is shown or brought forward.</summary>
    public static event Action? Shown;

    // Derived from the lists themselves, so a perk added to a list can never
    // come out of the pitch wrong.

    public static int GameCount => MiniGameExtensions.AllCases.Length;
    public static int PremiumGameCount => MiniGameExtensions.AllCases.Count(g => !g.IsFree);
    /// <summary>
    /// Free games are the remainder: with 10 games of which 3 are not free, PremiumGameCount is 3
    /// and FreeGameCount 7.
    /// </summary>
    public static int FreeGameCount => GameCount - PremiumGameCount;

    public static Skin[] PremiumSkins =>
        SkinExtensions.ShopCases.Where(s => s.IsPremiumOnly).ToArray();

    public static Outfit[] PremiumOutfits =>
        OutfitExtensions.AllCases.Where(o => o.IsPremiumOnly).ToArray();

    /// <summary>+50%.</summary>
    public static int CoinBoostPercent => (int)Math.Round(50d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The premium skins, priciest first.
    /// </summary>
    public static Skin[] ShowcaseSkins =>
        PremiumSkins.OrderByDescending(s => s.Price).ToArray();

    /// <summary>The priciest premium hat, if there is one.</summary>
    public static Outfit? ShowcaseHat =>
        PremiumOutfits.Where(o => o.Slot == OutfitSlot.Head)
            .OrderByDescending(o => o.Price).Cast<Outfit?>().FirstOrDefault();

    /// <summary>What using it without Premium still works out to, in plain words.</summary>
    public static string FreeLine =>
        $"Free: the pet, 3 chats a day, {FreeGameCount} games and the outfit shop.";

    /// <summary>Every perk line, in the order they are defined.</summary>
    public static List<PremiumFeature> Features
    {
        get
        {
            // Up to the two priciest premium skins; the Critters caption names them only when two
            // exist, otherwise it falls back to a generic line.
            var skinTitles = ShowcaseSkins.Take(2).Select(s => s.Title).ToArray();
            // Priciest premium outfit of any slot, unlike ShowcaseHat which keeps head outfits
            // only; when there is none the Outfits icon uses Outfit.Crown.
            var topOutfit = PremiumOutfits.OrderByDescending(o => o.Price).Cast<Outfit?>().FirstOrDefault();
            // A new list is built on every read, so changes to the game, skin and outfit lists
            // show up the next time it is read.
            return
            [
                new(PremiumFeature.PerkKind.Moods, new AchievementBadge.Art(PixelIcon.Heart.Rows, 1),
                    "Moods", "Its mood follows its belly"),
                new(PremiumFeature.PerkKind.Chat, new AchievementBadge.Art(TrophyArt.Bubble, 1),
                    "Unlimited chat", "No limit. Lite gets 20 a day"),
                new(PremiumFeature.PerkKind.Games, new AchievementBadge.Art(TrophyArt.Controller, 1),
                    $"All {GameCount} games", $"Unlocks {GameCount - FreeGameCount} more games"),
                new(PremiumFeature.PerkKind.Feed, new AchievementBadge.Art(Treat.Cake.Rows, 1),
                    "Feed", "Give it treats to fill its belly"),
                new(PremiumFeature.PerkKind.Critters,
                    new AchievementBadge.Critter(new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile }),
                    $"{PremiumSkins.Length} critters",
                    skinTitles.Length == 2 ? $"{skinTitles[0]}, {skinTitles[1]} and more" : "More animals to switch to",
                    ShowcaseSkins.Cast<Skin?>().FirstOrDefault()),
                new(PremiumFeature.PerkKind.Outfits, new AchievementBadge.Art((topOutfit ?? Outfit.Crown).IconRows, 1),
                    $"{PremiumOutfits.Length} outfits", "Extra hats and accessories"),
                new(PremiumFeature.PerkKind.Coins, new AchievementBadge.Art(CoinArt.Rows, 2),
                    $"+{CoinBoostPercent}% coins", "Every game pays out more"),
                new(PremiumFeature.PerkKind.Luck, new AchievementBadge.Art(TrophyArt.Capsule, 1),
                    "Luckier draws",
                    $"+{CapsuleRules.BoostPercent(PremiumTier.Premium)}% Rare, Epic & Legendary. Lite gets +{CapsuleRules.BoostPercent(PremiumTier.Lite)}%"),
                new(PremiumFeature.PerkKind.HideOnShare, new AchievementBadge.Art(TrophyArt.HiddenScreen, 1),
                    "Hide on screen share", "Premium only. Hidden in apps that respect Windows capture privacy"),
                new(PremiumFeature.PerkKind.Invisible, new AchievementBadge.Art(TrophyArt.Invisible, 1),
                    "Toggle invisible critter", "Premium only. Hide it, chat still works"),
            ];
        }
    }

    /// <summary>
    /// The perk lines one plan grants, in <see cref="PlanPerkOrder"/>, with the chat and luck
    /// titles saying what that plan gives.
    /// </summary>
    public static List<PremiumFeature> Perks(PremiumPlan plan)
    {
        // Read once, since each read of Features rebuilds the whole list.
        var features = Features;
        var perks = new List<PremiumFeature>();
        foreach (var perk in PlanPerkOrder)
        {
            // Hide on share and invisible are granted only by the Premium plan, so other plans
            // never list them.
            if ((perk == PremiumFeature.PerkKind.HideOnShare || perk == PremiumFeature.PerkKind.Invisible)
                && plan != PremiumPlan.Premium)
            {
                continue;
            }

            var feature = features.FirstOrDefault(f => f.Perk == perk);
            if (feature is null)
            {
                // A kind in PlanPerkOrder with no matching line in Features is skipped rather than
                // failing.
                continue;
            }

            if (perk == PremiumFeature.PerkKind.Chat)
            {
                // The with expression makes a changed copy of the record, leaving the looked-up
                // line untouched.
                feature = feature with { Title = plan.ChatLine };
            }
            if (perk == PremiumFeature.PerkKind.Luck)
            {
                // The luck boost is looked up for the plan's own tier, so each plan shows its own
                // percentage.
                feature = feature with { Title = $"Luckier draws +{CapsuleRules.BoostPercent(plan.Tier)}%" };
            }
            perks.Add(feature);
        }
        return perks;
    }

    public static void Show()
    {
        // An open window is shown and activated instead of building a second one; Shown fires in
        // both branches.
        if (window is not null)
        {
            window.Show();
            window.Activate();
            Shown?.Invoke();
            return;
        }

        var view = new PremiumUpgradeView(Close);
        var panel = new PremiumUpgradeWindow(view);
        // The check keeps a newer value in the field: if Close or another Show has already
        // replaced it, this handler leaves it alone.
        panel.Closed += (_, _) =>
        {
            if (window == panel)
            {
                window = null;
            }
        };
        window = panel;
        panel.Show();
        Shown?.Invoke();
    }

    public static void Close()
    {
        // The field is cleared before closing, so the Closed handler finds a different value and
        // does nothing; with no window open this does nothing at all.
        var current = window;
        window = null;
        current?.Close();
    }

    /// <summary>
    /// Sets the order Perks emits lines in, separate from the order Features builds them.
    /// </summary>
    public static readonly PremiumFeature.PerkKind[] PlanPerkOrder =
    [
        PremiumFeature.PerkKind.Chat,
        PremiumFeature.PerkKind.HideOnShare,
        PremiumFeature.PerkKind.Invisible,
        PremiumFeature.PerkKind.Moods,
        PremiumFeature.PerkKind.Feed,
        PremiumFeature.PerkKind.Games,
        PremiumFeature.PerkKind.Critters,
        PremiumFeature.PerkKind.Outfits,
        PremiumFeature.PerkKind.Coins,
        PremiumFeature.PerkKind.Luck,
    ];
}

/// <summary>
/// The upgrade window.
/// </summary>
public sealed class PremiumUpgradeWindow : Window
{
    /// <summary>
    /// Fixed width from PremiumUpgrade.Width, height sized to its content, always on top and kept
    /// out of the taskbar.
    /// </summary>
    public PremiumUpgradeWindow(PremiumUpgradeView view)
    {
        View = view;
        Title = "FenneFen Premium";
        Width = PremiumUpgrade.Width;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = view;
        // Painted once now, then again whenever the theme or the shared game progress changes.
        Paint();
        ArcadeTheme.Changed += Paint;
        GameProgress.Shared.Changed += Paint;
        // Unsubscribing on close stops the theme and progress events from repainting, and holding
        // onto, a closed window.
        Closed += (_, _) =>
        {
            ArcadeTheme.Changed -= Paint;
            GameProgress.Shared.Changed -= Paint;
        };
    }

    public PremiumUpgradeView View { get; }

    private void Paint() => Background = new SolidColorBrush(Arcade.Paper);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A key already handled by a child control is left alone.
        if (e.Handled)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Goes through PremiumUpgrade.Close so the shared window field is cleared along with
            // the window.
            PremiumUpgrade.Close();
            e.Handled = true;
            return;
        }

        // Enter takes the offered plan.
        if (e.Key == Key.Enter && View.DefaultAction is { } offer)
        {
            offer();
            e.Handled = true;
        }
    }
}
