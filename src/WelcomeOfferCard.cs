/*
 * Builds the welcome-offer card's controls and routes its two buttons to checkout or to the
 * decline callback. Build reads LaunchOffer.IsLaunchMonth once and picks one of two layouts: a
 * Blaze hero followed by a price block, or a plain hero. It then appends the perk grid, the claim
 * and decline row, any payment problem text and the note. Payment state comes from Payments.Shared
 * at build time, so the claim label and enabled flag reflect that moment. A click starts an async
 * checkout, and the claim callback runs only when the checkout reports success. GoldBadge and
 * GoldButton draw the card's gold pill and button from the same palette.
 */
namespace FenneFen;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// The welcome offer: half off the first month of Premium. During launch month it also
/// offers Blaze, and only then says Blaze lasts forever.
/// </summary>
public sealed class WelcomeOfferCard : HubPanel
{
    /// <summary>
    /// Shared gold palette; GoldBadge and GoldButton read these when they render, so changing one
    /// recolours both.
    /// </summary>
    public static readonly global::Avalonia.Media.Color GoldLight = ColorExtensions.Hex(0xF7D77E);
    public static readonly global::Avalonia.Media.Color GoldDeep = ColorExtensions.Hex(0xB98620);
    public static readonly global::Avalonia.Media.Color OnGold = ColorExtensions.Hex(0x2A1F06);

    /// <summary>
    /// The constructor always stores non-null delegates here, so later code invokes them without
    /// null checks.
    /// </summary>
    private readonly Action<PremiumPlan> onClaimed;
    private readonly Action onDecline;

    public PixelButton ClaimButton { get; private set; } = null!;
    public PixelButton DeclineButton { get; private set; } = null!;

    /// <summary>Whether Blaze was on the line; otherwise the plain welcome.</summary>
    public bool ShowsLaunch { get; private set; }

    public WelcomeOfferCard(Action<PremiumPlan>? onClaimed = null, Action? onDecline = null)
    {
        // A missing callback becomes a no-op, so onClaimed(Plan) and the decline button can call
        // it unconditionally.
        this.onClaimed = onClaimed ?? (_ => { });
        this.onDecline = onDecline ?? (() => { });
        // Build must run after both callbacks are assigned: it hands onDecline to the decline
        // button as a value, so calling Build earlier would give the button a null action.
        Build();
    }

    /// <summary>
    /// Both the offer price texts and the product id used for busy and problem lookups come from
    /// this one plan.
    /// </summary>
    private static readonly PremiumPlan Plan = WelcomeOffer.Plan;

    /// <summary>The perks on the card, worded for one half-price month rather than a year.</summary>
    public static List<PremiumFeature> Perks
    {
        get
        {
            // Only perks listed in this table appear, in this table's order rather than the order
            // of Features.
            var features = PremiumUpgrade.Features;
            (PremiumFeature.PerkKind Perk, string Caption)[] wording =
            [
                (PremiumFeature.PerkKind.Chat, "Talk as much as you like"),
                (PremiumFeature.PerkKind.Games, PremiumUpgrade.PremiumGameCount + " more to play"),
                (
                    PremiumFeature.PerkKind.Critters,
                    features.FirstOrDefault(f => f.Perk == PremiumFeature.PerkKind.Critters)?.Caption
                        ?? "More animals to switch to"
                ),
                (PremiumFeature.PerkKind.Moods, "Its mood follows its belly"),
                (PremiumFeature.PerkKind.Coins, "Every game pays out more"),
                (
                    PremiumFeature.PerkKind.HideOnShare,
                    "Hidden in apps that respect Windows capture privacy"
                ),
            ];
            var list = new List<PremiumFeature>();
            // Each listed perk is kept only if Features has an entry for it, so the card can show
            // fewer than six perks.
            foreach (var (perk, text) in wording)
            {
                var source = features.FirstOrDefault(f => f.Perk == perk);
                if (source != null)
                {
                    // Badge, title and skin come from the feature, and only the caption is
                    // replaced; each get builds a fresh list.
                    list.Add(new PremiumFeature(perk, source.Badge, source.Title, text, source.Skin));
                }
            }
            return list;
        }
    }

    public static string LaunchTitle => "Blaze is yours forever";

    public static string LaunchLine =>
        "Get Premium during launch month and Blaze, the "
        + Rarity.Mythic.Title
        + " fire fox, joins you for good.";

    public static string LaunchDeadline => "Launch month ends " + LaunchOffer.EndsText + ". After that, Blaze is gone.";

    public static string ClaimTitle => "Get Premium for " + WelcomeOffer.OfferPriceText;

    public static string NoteText =>
        "A one-time welcome offer. It shows only now and won't come back. " + Payments.NoteLine;

    protected override void Build()
    {
        // Clearing first means a repeated Build replaces the card's contents instead of stacking a
        // second copy.
        Children.Clear();
        // Launch month is read once per Build, and ShowsLaunch records which layout was actually
        // built.
        var launch = LaunchOffer.IsLaunchMonth;
        ShowsLaunch = launch;

        var content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16d,
        };
        // The launch layout puts the price in a separate block under the Blaze hero, while the
        // plain Hero carries its own price row.
        if (launch)
        {
            content.Children.Add(BlazeHero());
            content.Children.Add(
                PriceBlock().Also(h => h.Margin = new Thickness(4d, 0d))
            );
        }
        else
        {
            content.Children.Add(Hero());
        }
        content.Children.Add(PerkGrid());

        var choices = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8d,
        };
        // The "*,Auto" columns let the claim button take the remaining width while the decline
        // button in column 1 keeps its natural size.
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12d,
        };
        var payments = Payments.Shared;
        // The label switches to "Opening..." only while this plan's product is busy.
        var title = new PixelText(
            payments.IsBusy(Plan.ProductId) ? "Opening..." : ClaimTitle,
            2d,
            OnGold,
            null,
            HorizontalAlignment.Left
        )
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Enabling checks whether any payment is busy, not just this product, and Claim repeats
        // the check at click time.
        ClaimButton = new GoldButton(title, 2d, () => Claim())
        {
            IsEnabled = payments.Busy == null,
        };
        // The spoken name spells out the offer, and it mentions keeping Blaze only in the launch
        // layout.
        AutomationProperties.SetName(
            ClaimButton,
            launch
            ? "Get Premium for " + WelcomeOffer.OfferPriceText + " for the first month, and keep Blaze"
            : "Get Premium for " + WelcomeOffer.OfferPriceText + " for the first month"
        );
        grid.Children.Add(ClaimButton);

        DeclineButton = new PixelButton(
            new PixelText("No thanks", 2d, ArcadeColor.Ink, null, HorizontalAlignment.Left),
            PixelButtonKind.Plain,
            PixelButtonTone.Normal,
            2d,
            onDecline
        );
        AutomationProperties.SetName(DeclineButton, "No thanks");
        Avalonia.Controls.Grid.SetColumn(DeclineButton, 1);
        grid.Children.Add(DeclineButton);
        choices.Children.Add(grid);
        // The problem line appears only when Payments has text for this product.
        if (payments.Text(Plan.ProductId) is string problem)
        {
            choices.Children.Add(PremiumHero.Problem(problem));
        }

        choices.Children.Add(HubKit.Caption(NoteText, 11d));
        content.Children.Add(choices);

        Children.Add(content);
    }

    /// <summary>
    /// Both heroes share this frame, which has slightly more padding at the bottom than at the top
    /// and sides.
    /// </summary>
    private static Control GoldPanel(Control child)
    {
        return new PixelPanelBox(child, ArcadeColor.PaperDeep, ArcadeColor.Gold, true, false, 2d)
        {
            Padding = new Thickness(16d, 16d, 16d, 18d),
        };
    }

    /// <summary>
    /// Builds the launch hero from the badge, title, Blaze line and deadline beside the Blaze
    /// showcase.
    /// </summary>
    private Control BlazeHero()
    {
        var copy = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8d,
            VerticalAlignment = VerticalAlignment.Center,
        }
        .Also(c =>
        {
            c.Children.Add(Badge("Launch month only"));
            c.Children.Add(
                new PixelText(LaunchTitle, 2.5, null, 280d, HorizontalAlignment.Left)
            );
            c.Children.Add(HubKit.Caption(LaunchLine, 13d, Arcade.Ink));
            c.Children.Add(
                HubKit.Caption(LaunchDeadline, 13d, GoldDeep).Also(t => t.FontWeight = FontWeight.SemiBold)
            );
        });

        // The showcase is docked left and added first, and the copy is added last so it fills the
        // remaining width.
        var layout = new DockPanel();

        var showcase = BlazeShowcase().Also(p =>
        {
            p.Margin = new Thickness(4d, 0d, 20d, 0d);
            p.VerticalAlignment = VerticalAlignment.Center;
        });
        DockPanel.SetDock(showcase, Dock.Left);
        layout.Children.Add(showcase);
        layout.Children.Add(copy);

        return GoldPanel(layout);
    }

    /// <summary>
    /// Shows Blaze's sprite at scale 6 with a happy face, with a plate underneath giving its name
    /// and the Mythic rarity in that rarity's colour.
    /// </summary>
    private static Control BlazeShowcase()
    {
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8d,
        }
        .Also(c =>
            c.Children.Add(
                new BuddySpriteView(
                    new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile },
                    6d,
                    new Look { Skin = LaunchOffer.Blaze }
                )
                {
                    Margin = new Thickness(0d, 36d, 0d, 0d),
                    HorizontalAlignment = HorizontalAlignment.Center,
                }
            )
        );
        var plate = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4d,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        plate.Children.Add(
            new PixelText(LaunchOffer.Blaze.Title, 2d, ArcadeColor.Ink, null, HorizontalAlignment.Left).Also(
                t => t.HorizontalAlignment = HorizontalAlignment.Center
            )
        );
        plate.Children.Add(
            new PixelText(
                    Rarity.Mythic.Title,
                    1.5,
                    Rarity.Mythic.Color,
                    null,
                    HorizontalAlignment.Left
                )
                .Also(t => t.HorizontalAlignment = HorizontalAlignment.Center)
        );
        column.Children.Add(plate);
        // The whole column gets one spoken name, so screen readers hear a single label instead of
        // the sprite and the plate separately.
        AutomationProperties.SetName(column, "Blaze, a " + Rarity.Mythic.Title + " launch critter");
        return column;
    }

    /// <summary>
    /// Used only in the launch layout. The price row sits beside the renewal detail, and both are
    /// bottom-aligned with a 4-pixel bottom margin so their text lines up.
    /// </summary>
    private static Control PriceBlock()
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8d,
        };
        stack.Children.Add(
            new PixelText("Plus 50% off your first month", 2d, null, 420d, HorizontalAlignment.Left)
        );
        var detail = HubKit
            .Caption("Then " + Plan.PriceText + "/month. Cancel anytime.", 13d)
            .Also(d =>
            {
                d.Margin = new Thickness(0d, 0d, 0d, 4d);
                d.VerticalAlignment = VerticalAlignment.Bottom;
            });
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12d,
        };
        row.Children.Add(PriceRow());
        row.Children.Add(detail);
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// Builds the plain hero from the badge, headline, price row and renewal line, all inside the
    /// gold frame.
    /// </summary>
    private static Control Hero()
    {
        var inner = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 12d,
        };
        inner.Children.Add(Badge("Welcome offer"));
        inner.Children.Add(
            new PixelText(
                "50% off your first month of Premium",
                2.5,
                null,
                420d,
                HorizontalAlignment.Left
            )
        );
        inner.Children.Add(PriceRow());
        inner.Children.Add(
            HubKit.Caption(
                "Then " + Plan.PriceText + "/month. Cancel anytime.",
                13d,
                Arcade.Ink
            )
        );
        return GoldPanel(inner);
    }

    /// <summary>
    /// The badge's spoken name is its own text.
    /// </summary>
    private static Control Badge(string text)
    {
        return new GoldBadge(
            new PixelText(
                text,
                1.5,
                OnGold,
                null,
                HorizontalAlignment.Left
            )
        )
        {
            Padding = new Thickness(6d, 4d),
            // The pill sits on its own text, not the whole card width.
            HorizontalAlignment = HorizontalAlignment.Left,
        }.Also(b => AutomationProperties.SetName(b, text));
    }

    /// <summary>
    /// Builds the price row: the regular price struck through, the offer price at scale 5, and a
    /// small "first month" note, all bottom-aligned.
    /// </summary>
    private static Control PriceRow()
    {
        var regular = new PixelText(Plan.PriceText, 2d, ArcadeColor.InkSoft, null, HorizontalAlignment.Left);
        // A Panel stacks its children on top of each other, so this 2-pixel bar sits across the
        // middle of the regular price. The -2 side margins extend it two pixels past each edge.
        var strike = new Border
        {
            Height = 2d,
            Margin = new Thickness(-2d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Arcade.InkSoft),
        };
        var struck = new Panel
        {
            Children = { regular, strike },
            Margin = new Thickness(0d, 0d, 0d, 4d),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // Screen readers hear "Usually" plus the price, since the strike line itself is not
        // spoken.
        AutomationProperties.SetName(struck, "Usually " + Plan.PriceText);

        var note = new PixelText(
                "first month",
                1.5,
                ArcadeColor.InkSoft
            )
        {
            Margin = new Thickness(0d, 0d, 0d, 4d),
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        row.Children.Add(struck);
        row.Children.Add(
            new PixelText(WelcomeOffer.OfferPriceText, 5d)
            {
                VerticalAlignment = VerticalAlignment.Bottom,
            }
        );
        row.Children.Add(note);
        return row;
    }

    private static Avalonia.Controls.Control PerkGrid()
    {
        var perks = Perks;
        // Perks go in columns 0 and 2, and column 1 is a fixed 16-pixel gap.
        var grid = new Avalonia.Controls.Grid
        {
            // Two columns of perks with a gap between them.
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            Margin = new Thickness(4d, 0d),
        };
        // Rounds up so an odd count gets a final half-filled row. For example, 5 perks give
        // (5+1)/2 = 3 rows, and 6 also give 3.
        var rows = (perks.Count + 1) / 2;
        for (var r = 0; r < rows; r++)
        {
            // A 12-pixel spacer row goes before every content row except the first, so content
            // rows land at indices 0, 2, 4 and so on.
            if (r > 0)
            {
                grid.RowDefinitions.Add(new RowDefinition(12d, GridUnitType.Pixel));
            }
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        // Perks without their own skin draw their icon with the critter's currently shown skin.
        var fallback = GameProgress.Shared.ShownLook.Skin;
        for (var i = 0; i < perks.Count; i++)
        {
            var perk = perks[i];
            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12d,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            cell.Children.Add(
                new TrophyIcon(
                    perk.Badge,
                    new Size(30d, 24d),
                    perk.Skin ?? fallback,
                    false
                ).Also(
                    t =>
                    {
                        t.Width = 30d;
                        t.Height = 24d;
                        t.VerticalAlignment = VerticalAlignment.Top;
                    }
                )
            );
            var words = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4d,
            };
            words.Children.Add(
                new PixelText(perk.Title, 1.5, null, 170d)
            );
            words.Children.Add(HubKit.Caption(perk.Caption, 11d, null, 170d));
            cell.Children.Add(words);
            AutomationProperties.SetName(cell, perk.Title + ". " + perk.Caption);
            // Columns 0 and 2 alternate, and rows skip the spacers. For example, perk i=3 goes to
            // column 3%2*2 = 2 and row 3/2*2 = 2.
            Avalonia.Controls.Grid.SetColumn(cell, i % 2 * 2);
            Avalonia.Controls.Grid.SetRow(cell, i / 2 * 2);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Starts the welcome checkout unless a payment is already under way. Always answers
    /// false; the card learns of a purchase through its claim callback.
    /// </summary>
    public bool Claim()
    {
        // Any payment in progress blocks a new checkout, even one for a different product.
        if (Payments.Shared.Busy != null)
        {
            return false;
        }
        // The checkout runs without being awaited, so Claim returns at once.
        _ = ClaimCheckout();
        return false;
    }

    /// <summary>
    /// The claim callback runs only when the welcome checkout reports true. A false result leaves
    /// the card as it is.
    /// </summary>
    private async Task ClaimCheckout()
    {
        if (await WelcomeOffer.ClaimCheckout())
        {
            onClaimed(Plan);
        }
    }
}

/// <summary>
/// A small stamped badge in gold, for the pills that set the welcome offer apart from the
/// ordinary premium panel.
/// </summary>
public sealed class GoldBadge : PixelDecorator
{
    public GoldBadge(Control child) => Child = child;

    /// <summary>
    /// Fills the badge's whole bounds as a pixel box at a pixel size of 1.5, using Arcade.Gold and
    /// the card's GoldDeep and GoldLight colours.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        PixelDrawing.DrawPixelBox(
            context,
            new Rect(Bounds.Size),
            1.5,
            Arcade.Gold,
            WelcomeOfferCard.GoldDeep,
            true,
            WelcomeOfferCard.GoldLight,
            WelcomeOfferCard.GoldDeep,
            false
        );
    }
}

/// <summary>
/// The gold claim button, a primary button drawn in gold that presses in.
/// </summary>
public sealed class GoldButton : PixelButton
{
    public GoldButton(Control content, double px, Action action)
        : base(content, PixelButtonKind.Primary, PixelButtonTone.Normal, px, action) { }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        // Pressing shifts the face down by 2×Px while its height stays size.Height − 2×Px. For
        // example, with Px 2 and height 40 the face is 36 high, its top at 0 when released and at
        // 4 when pressed.
        var inset = IsPressed ? Px : 0d;
        var face = new Rect(0d, inset + inset, size.Width, size.Height - Px - Px);

        PixelDrawing.DrawPixelBox(
            context,
            face,
            Px,
            Arcade.Gold,
            null,
            true,
            WelcomeOfferCard.GoldLight,
            WelcomeOfferCard.GoldDeep,
            !IsPressed
        );
    }
}
