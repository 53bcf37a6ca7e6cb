/*
 * Builds clickable shelf cells for a shop grid. HoverTile turns pointer enter, leave, press and
 * release into a hover flag, Hovered and Click events, and a call to the subclass's HoverChanged
 * whenever hover flips. ShopSlot and SpecialSlot each stack a 70 by 62 well above a 12-high price
 * band and, on most tiles, a 5-high bar or spacer, all in a 70-wide column, then set a screen
 * reader name. The well holds a TileFace plate, a preview on top of it and an optional corner
 * mark. Each slot gives its TileFace a closure over IsHovered and repaints it from HoverChanged,
 * so the plate reads hover at draw time instead of storing it. Ownership, selection and prices are
 * taken once in the constructor, and nothing here changes them afterwards.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FenneFen.Views;
using FenneFen.Widgets;

namespace FenneFen;

/// <summary>
/// A hover-aware box with a transparent background, so the whole cell takes
/// the pointer. It reports enter and leave, and raises Click when a left press
/// on it is released inside it.
/// </summary>
public abstract class HoverTile : Panel
{
    /// <summary>
    /// Set only by a left press on this tile and cleared by release or lost capture, so a release
    /// that began elsewhere never clicks.
    /// </summary>
    private bool pressed;
    /// <summary>
    /// Read through IsHovered, and through that by each slot's face closure when the face renders.
    /// </summary>
    private bool inside;

    protected HoverTile()
    {
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public bool IsHovered => inside;
    /// <summary>Raised on both enter and leave.</summary>
    public event Action<bool>? Hovered;
    /// <summary>Raised on the release that ends a press on the tile.</summary>
    public event Action? Click;

    /// <summary>Raises Click directly, without a pointer press and release.</summary>
    public void PerformClick() => Click?.Invoke();

    /// <summary>
    /// Called after the hover flag changes and before Hovered fires, so an override already sees
    /// the new IsHovered.
    /// </summary>
    protected abstract void HoverChanged();

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // Set before HoverChanged so the repaint it triggers draws the lifted plate.
        inside = true;
        HoverChanged();
        Hovered?.Invoke(true);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        inside = false;
        HoverChanged();
        Hovered?.Invoke(false);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Right and middle presses return here unhandled, so they start no click.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        pressed = true;
        // Capture keeps the release routed to this tile even after the pointer leaves it, so the
        // press always ends here and pressed is reset.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!pressed) return;
        pressed = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        // The release point is tested in the tile's own coordinates. On a tile 70 wide, a release
        // at x 75 after dragging off clears the press but raises no Click.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this))) Click?.Invoke();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // When capture is lost without a release, clearing pressed stops a later release from
        // counting as the end of the old press.
        pressed = false;
    }
}

/// <summary>
/// The plate behind a shelf cell: a darker card while hovered, selected or
/// owned, a tint border while selected, and the rarity as a thin bar at the base.
/// </summary>
public sealed class TileFace : PixelControl
{
    /// <summary>Reports whether the owning tile is hovered.</summary>
    public Func<bool>? Hover { get; set; }
    public bool Selected { get; set; }
    public bool Owned { get; set; }
    public Color? Bar { get; set; }

    public override void Render(DrawingContext context)
    {
        // Hover is only read when the face renders, so the plate changes only after the host
        // invalidates it; a null Hover counts as not hovered.
        bool lifted = Hover?.Invoke() == true || Selected || Owned;
        PixelPanel.Draw(context, Bounds.Size,
                        lifted ? ArcadeColor.Slate800 : ArcadeColor.White,
                        Selected ? ArcadeColor.Tint : ArcadeColor.Slate600,
                        !Selected);
        // With Bar null, as SpecialSlot leaves it, no strip is drawn. On a 70 by 62 face the strip
        // spans x 4 to 66 and y 56 to 58, inset 4 px from the sides and the bottom.
        if (Bar is { } bar)
            context.FillRectangle(PixelPaint.Brush(bar),
                                  new Rect(4, Bounds.Height - 4 - 2, Bounds.Width - 8, 2));
    }
}

/// <summary>
/// One shelf cell: a buddy standing on the face, a rarity bar every item wears,
/// and price, lock, or progress across the base. What a hover does is the
/// host's business.
/// </summary>
public sealed class ShopSlot : HoverTile
{
    /// <summary>
    /// Kept so HoverChanged can repaint just the plate.
    /// </summary>
    private readonly TileFace face;
    public string? Label { get; }
    public bool Compact { get; }

    public ShopSlot(ShopItem item, Look look, int coins,
                    bool owned, bool active, bool selected, bool locked,
                    string? label = null, bool compact = false)
    {
        Label = label;
        Compact = compact;
        Item = item;
        Owned = owned;
        Active = active;
        Selected = selected;
        Locked = locked;
        // The face gets a closure rather than the current value, so it follows every later hover
        // change.
        face = new TileFace
        {
            Hover = () => IsHovered,
            Selected = selected,
            Owned = owned,
            Bar = item.Rarity.Color,
        };

        var well = new Panel { Width = 70, Height = 62 };
        well.Children.Add(face);
        well.Children.Add(new BuddySpriteView(new BuddyPose(), 2.5, look)
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Active comes first, so an active premium-only item shows the check and no premium mark.
        if (active)
        {
            // A check marks the item currently worn.
            well.Children.Add(new PixelText("✓", 1.5, ArcadeColor.Tint)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5)
            });
        }
        else if (item.IsPremiumOnly)
        {
            // Items that cannot be bought with coins carry the premium mark.
            well.Children.Add(new PremiumMark(1.5)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6)
            });
        }

        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4, Width = 70 };
        stack.Children.Add(well);
        // The label band holds a lock, a label, nothing, or the price; a compact
        // unlocked tile without a label leaves it out.
        if (!(Compact && !locked) || label is not null)
        {
            // Locked wins over owned. An owned tile shows its label or an empty panel, and only an
            // unowned, unlocked tile shows the price. The price is gold when the coins cover it
            // (120 against 100) and grey when they fall short (80 against 100).
            Control footnote;
            if (locked) footnote = new PixelLock(null, 1.5);
            else footnote = owned && label is not null
                          ? new PixelText(label, 1, ArcadeColor.InkSoft)
                          : owned ? new Panel()
                          : new PixelCoins(item.Price, 1.5,
                                           foreground: coins >= item.Price ? ArcadeColor.Butter : ArcadeColor.Slate500);
            footnote.HorizontalAlignment = HorizontalAlignment.Center;
            footnote.VerticalAlignment = VerticalAlignment.Center;
            // 12, the label band, whatever sits in it, so an owned tile and a
            // priced one leave the face at the same height.
            stack.Children.Add(new Panel { Height = 12, Children = { footnote } });

            // Worked example: 30 coins toward an Epic price of 120 fills a quarter of the bar. An
            // owned, locked or affordable item gets no bar, and neither does one below Epic.
            if (!owned && !locked && coins < item.Price && item.Rarity >= Rarity.Epic)
            {
                // Rarer items still out of reach show how close the coins are.
                stack.Children.Add(new PixelBar(
                    (double)coins / item.Price, item.Rarity.Color)
                {
                    Width = 54, Height = 5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
                // Assigned only here in the constructor, so it reflects the coins passed in at
                // build time.
                ShowsProgress = true;
            }
            else if (!Compact) stack.Children.Add(new Panel { Height = 5 });
                // An even pitch either way, so a short row and a full one sit
                // on the same line.
        }

        Children.Add(stack);
        // The name is only the title, so price, lock and ownership are not part of it, unlike
        // SpecialSlot's name.
        AutomationProperties.SetName(this, item.Title);
    }

    public ShopItem Item { get; }
    public bool Owned { get; }
    public bool Active { get; }
    public bool Selected { get; }
    public bool Locked { get; }
    /// <summary>True when this tile shows a progress bar toward its price.</summary>
    public bool ShowsProgress { get; }

    /// <summary>
    /// Only the plate depends on hover, so only the face is repainted.
    /// </summary>
    protected override void HoverChanged() => face.InvalidateVisual();
}

/// <summary>A store product on the shelf, standing on the same plate as the
/// wear and priced in the same place.</summary>
public sealed class SpecialSlot : HoverTile
{
    private readonly TileFace face;

    public SpecialSlot(StoreProduct product, Look look, bool owned, bool selected)
    {
        Product = product;
        Owned = owned;
        Selected = selected;
        // Bar is left unset, so a product plate has no rarity strip.
        face = new TileFace
        {
            Hover = () => IsHovered,
            Selected = selected,
            Owned = owned,
        };

        var well = new Panel { Width = 70, Height = 62 };
        well.Children.Add(face);
        well.Children.Add(Preview(product, look));
        // Here the check marks ownership, whereas on ShopSlot it marks the item being worn.
        if (owned)
        {
            well.Children.Add(new PixelText("✓", 1.5, ArcadeColor.Tint)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5)
            });
        }

        // An owned product leaves the price band empty.
        Control footnote = owned
            ? new Panel()
            : new PixelText(product.PriceText, 1.5)
              { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4, Width = 70 };
        stack.Children.Add(well);
        stack.Children.Add(new Panel { Height = 12, Children = { footnote } });
        // No progress bar exists here, so the spacer always fills the bar row.
        stack.Children.Add(new Panel { Height = 5 }); // the same pitch every tile keeps
        Children.Add(stack);

        // Coin packs are named by their Contents and other groups by their Title. Either is
        // followed by ", owned" or by the price text.
        AutomationProperties.SetName(this, (product.Group == StoreGroup.Coins
                    ? product.Contents : product.Title)
                + ", " + (owned ? "owned" : product.PriceText));
    }

    public StoreProduct Product { get; }
    public bool Owned { get; }
    public bool Selected { get; }

    protected override void HoverChanged() => face.InvalidateVisual();

    /// <summary>What stands on the plate: coins stacked, a bundle's wear in
    /// pairs, and otherwise the buddy itself.</summary>
    private static Control Preview(StoreProduct product, Look look)
    {
        switch (product.Group)
        {
            case StoreGroup.Coins:
                // Small gets one pile, Medium two, and any other coin product three.
                int piles = product == StoreProduct.CoinsMedium ? 2
                          : product == StoreProduct.CoinsSmall ? 1 : 3;
                // The negative spacing overlaps neighbouring coins by 6 px.
                var pile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6,
                                            HorizontalAlignment = HorizontalAlignment.Center };
                for (int i = 0; i < piles; i++)
                    pile.Children.Add(new PixelArtView(CoinArt.Rows, 3));
                var column = new StackPanel { Orientation = Orientation.Vertical, Spacing = 5,
                                              HorizontalAlignment = HorizontalAlignment.Center,
                                              VerticalAlignment = VerticalAlignment.Center };
                column.Children.Add(pile);
                // The amount under the piles is product.Coins passed through
                // GameSession.Formatted.
                column.Children.Add(new PixelText(GameSession.Formatted(product.Coins), 1.5,
                                                  ArcadeColor.InkSoft)
                { HorizontalAlignment = HorizontalAlignment.Center });
                return column;

            case StoreGroup.Bundles:
                var skins = product.Skins;
                var layout = new StackPanel { Orientation = Orientation.Vertical,
                                              HorizontalAlignment = HorizontalAlignment.Center,
                                              VerticalAlignment = VerticalAlignment.Center };
                // Rows round up, so 3 skins make 2 rows, pairs (0,1) and then (2). No skins make 0
                // rows and an empty layout with the lower 8 px margin.
                int rows = (skins.Length + 1) / 2;
                for (int i = 0; i < skins.Length; i += 2)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal,
                                               HorizontalAlignment = HorizontalAlignment.Center };
                    // Two to a row at 1.5, so a pair fits inside the cell.
                    for (int j = i; j < int.Min(i + 2, skins.Length); j++)
                        row.Children.Add(new BuddySpriteView(new BuddyPose(), 1.5,
                                                             new Look { Skin = skins[j] }));
                    layout.Children.Add(row);
                }
                // A single row sits lower in the cell than two.
                layout.Margin = new Thickness(0, rows > 1 ? 2 : 8, 0, 0);
                return layout;

            // This uses the same scale, margin and alignment as the sprite in ShopSlot, so
            // products and wear stand at the same height on the plate.
            default:
                // Any other product shows the buddy at shelf size.
                return new BuddySpriteView(new BuddyPose(), 2.5, look)
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
        }
    }
}
