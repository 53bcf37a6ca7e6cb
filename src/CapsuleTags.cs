/*
 * Two ready-made pill tags, a gold "NEW!" and a Common-tier colored "Duplicate!", both drawn at
 * the given pixel size.
 */
using Avalonia;
using Avalonia.Layout;

namespace FenneFen;

public sealed class CapsuleNewTag : PixelPanelBox
{
    public CapsuleNewTag(double px = 1.5) : base(
        new PixelText("NEW!", px, CapsuleInk.GoldInk, null, HorizontalAlignment.Left),
        CapsuleInk.Coin, CapsuleInk.GoldInk, false, false, px)
    {
        // Padding scales with px, three px across and two down: 4.5 by 3 at the default 1.5.
        Padding = new Thickness(px * 3, px * 2);
    }
}

public sealed class CapsuleDuplicateTag : PixelPanelBox
{
    public CapsuleDuplicateTag(double px = 1.5) : base(
        new PixelText("Duplicate!", px, Avalonia.Media.Colors.White, null, HorizontalAlignment.Left),
        CapsuleInk.Base(CapsuleTier.Common), CapsuleInk.Deep(CapsuleTier.Common), false, false, px)
    {
        Padding = new Thickness(px * 3, px * 2);
    }
}
