/*
 * Builds the premium panel in three parts: a header and plan buttons that depend on the tier, a
 * showcase of critters, and a feature grid. PremiumHero does all of its work once, in its
 * constructor. Build reads the tier from AppSettings.Shared and the busy and error state from
 * Payments.Shared, so the controls reflect that state as it was at construction. Every button
 * PremiumHero makes is recorded in Buttons, and DefaultAction is set to the action that Return
 * should trigger. PremiumShowcase and PremiumFeatureGrid each read the player's shown look and the
 * data in PremiumUpgrade when they are constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The Premium header and plan choices, built in code: a headline and
/// subline that follow the current tier, the plan or manage buttons, and
/// the billing notes.
/// </summary>
public sealed class PremiumHero : StackPanel
{
    /// <summary>
    /// Only the Free headline reads this.
    /// </summary>
    private readonly string name;
    /// <summary>
    /// May be null, in which case no Done button is built and the Free tier's Premium row is not
    /// made the default.
    /// </summary>
    private readonly Action onDone;

    /// <summary>Every button this panel has built.</summary>
    public List<PixelButton> Buttons { get; } = [];

    /// <summary>The action Return should trigger: the preferred plan or Done, or null.</summary>
    public Action DefaultAction { get; private set; }

    /// <summary>
    /// Both fields are assigned before Build runs, because Headline reads name and Build branches
    /// on onDone.
    /// </summary>
    public PremiumHero(string name, Action onDone)
    {
        this.name = name;
        this.onDone = onDone;
        Orientation = Orientation.Vertical;
        Spacing = 12;
        Build();
    }

    /// <summary>
    /// This is read fresh on every access, so Headline, Subline and Build's switch each consult the
    /// shared settings.
    /// </summary>
    private static PremiumTier Tier => AppSettings.Shared.PremiumTier;

    // ---- nouns ----------------------------------------------------------

    public string Headline => Tier switch
    {
        PremiumTier.Free => $"Give {name} its whole personality",
        PremiumTier.Lite => "You have Premium Lite",
        _ => "You have Premium",
    };

    /// <summary>
    /// This is null for Free, and Build then adds no caption.
    /// </summary>
    public string Subline => Tier switch
    {
        PremiumTier.Free => null,
        PremiumTier.Lite => "Everything below except the two marked Premium only, with 20 chats a day instead of unlimited.",
        _ => "Everything below is yours.",
    };

    // ---- construction ----------------------------------------------------

    private void Build()
    {
        // The showcase is docked right and added before the words, so the words, as the last
        // child, fill the remaining width.
        var header = new DockPanel();
        var look = GameProgress.Shared.ShownLook;
        var showcase = new PremiumShowcase(look.Skin)
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12, 0, 0, 0),
        };
        DockPanel.SetDock(showcase, Dock.Right);
        header.Children.Add(showcase);
        var words = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        words.Children.Add(new PixelText("FenneFen Premium", 1.5, ArcadeColor.InkSoft, null, HorizontalAlignment.Left));
        words.Children.Add(new PixelText(Headline, 2, null, 220, HorizontalAlignment.Left));
        if (Subline != null)
        {
            words.Children.Add(HubKit.Caption(Subline, 13));
        }
        header.Children.Add(words);
        Children.Add(header);

        var tiles = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        // Free gets two plan rows. Lite gets an upgrade row plus Done and manage buttons. Premium,
        // and any other tier value, gets only Done and manage buttons.
        switch (Tier)
        {
            case PremiumTier.Free:
                // The Premium row becomes the default action only when onDone exists, and it is
                // sized to "Get Premium Lite" so that both plan buttons are the same width.
                tiles.Children.Add(PlanRow(PremiumPlan.Premium, "Get Premium",
                    "Get Premium Lite", PixelButtonKind.Primary, onDone != null));
                // Both buttons are sized to the longer label so they match.
                tiles.Children.Add(PlanRow(PremiumPlan.Lite, "Get Premium Lite",
                    "Get Premium Lite", PixelButtonKind.Plain, false));
                break;
            case PremiumTier.Lite:
                // With sizedAs null, this button is sized to its own title and is never the
                // default. If onDone exists, DefaultAction is set to onDone below.
                tiles.Children.Add(PlanRow(PremiumPlan.Premium, "Upgrade to Premium",
                    null, PixelButtonKind.Primary, false));
                var upkeep = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                if (onDone != null)
                {
                    upkeep.Children.Add(Button("Done", null, PixelButtonKind.Plain, onDone));
                    DefaultAction = onDone;
                }
                // ManageButton returns null when payments cannot be managed, so this row can end
                // up empty.
                var off = ManageButton("Turn Off Premium Lite");
                if (off != null)
                {
                    upkeep.Children.Add(off);
                }
                tiles.Children.Add(upkeep);
                break;
            default:
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                if (onDone != null)
                {
                    row.Children.Add(Button("Done", null, PixelButtonKind.Primary, onDone));
                    DefaultAction = onDone;
                }
                var manage = ManageButton("Turn Off Premium");
                if (manage != null)
                {
                    row.Children.Add(manage);
                }
                tiles.Children.Add(row);
                break;
        }
        var note = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        // The keys are every plan's product id plus "portal", which are the same keys that PlanRow
        // and ManageButton pass to IsBusy. Any text returned is shown as a problem line.
        var problem = Payments.Shared.Text([.. PremiumPlanExtensions.AllCases.Select(p => p.ProductId), "portal"]);
        if (problem != null)
        {
            note.Children.Add(Problem(problem));
        }
        // Billing notes appear only for Free and Lite.
        if (Tier != PremiumTier.Premium)
        {
            note.Children.Add(HubKit.Caption("Both plans are monthly. Cancel anytime.", 11));
            note.Children.Add(HubKit.Caption(Payments.NoteLine, 11));
        }
        tiles.Children.Add(note);
        Children.Add(tiles);
    }

    /// <summary>
    /// This is a caption at size 11 in Arcade.Ink, made semi-bold.
    /// </summary>
    public static TextBlock Problem(string text) => new Func<TextBlock>(() => { var t = HubKit.Caption(text, 11, Arcade.Ink); t.FontWeight = FontWeight.SemiBold; return t; })();

    private PixelButton ManageButton(string testingTitle)
    {
        var payments = Payments.Shared;
        if (!payments.CanManage)
        {
            return null;
        }
        // While the portal request is busy the label reads "Opening...", and sizedAs keeps the
        // width of "Manage Subscription".
        var button = Button(payments.IsBusy("portal") ? "Opening..." : "Manage Subscription",
            "Manage Subscription", PixelButtonKind.Plain, () => payments.OpenPortal());
        // Busy being non-null disables the button while any payment request is in progress, not
        // only the portal one.
        button.IsEnabled = payments.Busy == null;
        return button;
    }

    // One plan's button with its price line beside it.
    private Control PlanRow(PremiumPlan plan, string title, string sizedAs, PixelButtonKind kind, bool isDefault)
    {
        var payments = Payments.Shared;
        // One delegate serves both the button and DefaultAction, so Return does the same as a
        // click.
        Action action = () => plan.Choose();
        if (isDefault)
        {
            DefaultAction = action;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // When sizedAs is null the title sizes the button, as with "Upgrade to Premium".
        var button = Button(payments.IsBusy(plan.ProductId) ? "Opening..." : title, sizedAs ?? title, kind, action);
        // Like the manage button, this is disabled while any request is busy.
        button.IsEnabled = payments.Busy == null;
        row.Children.Add(button);
        // The plan's price line, from PremiumUpgrade.PlanLine, sits vertically centred to the
        // right of the button.
        row.Children.Add(HubKit.VCenter(HubKit.Caption(PremiumUpgrade.PlanLine(plan), 13, Arcade.Ink)));
        return row;
    }

    /// <summary>
    /// sizedAs is laid out invisibly beneath the title, so the button keeps
    /// that width when its title changes.
    /// </summary>
    private PixelButton Button(string title, string sizedAs, PixelButtonKind kind, Action action)
    {
        // A Panel overlays its children, so the transparent sizer fixes the width and the visible
        // title is centred on top of it.
        var label = new Panel();
        if (sizedAs != null)
        {
            label.Children.Add(new PixelText(sizedAs, 1.5, Colors.Transparent, null, HorizontalAlignment.Left) { HorizontalAlignment = HorizontalAlignment.Center });
        }
        label.Children.Add(new PixelText(title, 1.5, kind == PixelButtonKind.Primary ? ArcadeColor.Invert : ArcadeColor.Cream, null, HorizontalAlignment.Left) { HorizontalAlignment = HorizontalAlignment.Center });
        var button = new PixelButton(label, kind, PixelButtonTone.Normal, 1.5, action);
        // The automation name follows the shown title, so it reads "Opening..." while the request
        // is busy.
        AutomationProperties.SetName(button, title);
        Buttons.Add(button);
        return button;
    }
}

/// <summary>
/// The player's critter in the showcase hat, flanked by up to two premium
/// skins of other species.
/// </summary>
public sealed class PremiumShowcase : StackPanel
{
    public Skin[] Sides { get; }

    public PremiumShowcase(Skin skin)
    {
        // Skins of the player's species are skipped and the first two that remain are taken in
        // ShowcaseSkins order, so there can be zero, one or two sides.
        Sides = PremiumUpgrade.ShowcaseSkins.Where(s => s.Species != skin.Species).Take(2).ToArray();
        BuddyPose pose = new() { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile };
        Orientation = Orientation.Horizontal;
        Spacing = 0;
        if (Sides.Length > 0)
        {
            // Side critters are drawn at scale 2, and the player's hatted critter between them at
            // scale 3.
            Children.Add(new BuddySpriteView(pose, 2, new Look { Skin = Sides[0] }) { VerticalAlignment = VerticalAlignment.Bottom });
        }
        Children.Add(new BuddySpriteView(pose, 3, new Look { Skin = skin, Hat = PremiumUpgrade.ShowcaseHat }) { VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 18, 0, 0) });
        if (Sides.Length > 1)
        {
            Children.Add(new BuddySpriteView(pose, 2, new Look { Skin = Sides[1] }) { VerticalAlignment = VerticalAlignment.Bottom });
        }
        // With two sides titled A and B, the name ends "like the A and B".
        AutomationProperties.SetName(this, "Premium critters, like the " + string.Join(" and ", Sides.Select(s => s.Title)));
    }
}

/// <summary>
/// What Premium unlocks, as trophy tiles, two to a row.
/// </summary>
public sealed class PremiumFeatureGrid : Grid
{
    public PremiumFeatureGrid()
    {
        var features = PremiumUpgrade.Features;
        // There are two equal star columns with a 16-pixel gap column between them, so tiles use
        // columns 0 and 2.
        ColumnDefinitions = new ColumnDefinitions("*,16,*");
        // The row count rounds up, so five features give three content rows.
        int rows = (features.Count + 1) / 2;
        for (int r = 0; r < rows; r++)
        {
            // A 14-pixel spacer row precedes every content row after the first, so content row r
            // sits at grid row r*2.
            if (r > 0)
            {
                RowDefinitions.Add(new RowDefinition(14, GridUnitType.Pixel));
            }
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        // Features without their own skin fall back to the player's shown skin.
        var plain = GameProgress.Shared.ShownLook.Skin;
        for (int i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            StackPanel tile = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            tile.Children.Add(new TrophyIcon(feature.Badge, new(30, 24), feature.Skin ?? plain) { Width = 30, Height = 24, VerticalAlignment = VerticalAlignment.Top });
            StackPanel words = new() { Orientation = Orientation.Vertical, Spacing = 4 };
            words.Children.Add(new PixelText(feature.Title, 1.5, null, 150, HorizontalAlignment.Left));
            words.Children.Add(HubKit.Caption(feature.Caption, 11, null, 150));
            tile.Children.Add(words);
            AutomationProperties.SetName(tile, feature.Title + ". " + feature.Caption);
            // For example, i = 3 gives column 3 % 2 * 2 = 2 and row 3 / 2 * 2 = 2, which is the
            // second content row, after the spacer at row 1.
            SetColumn(tile, i % 2 * 2);
            SetRow(tile, i / 2 * 2);
            Children.Add(tile);
        }
    }
}
