/*
 * Builds a card of the ten-capsule reveal: the item's sprite, when it has a look, over a card in
 * its tier's colours, with the new and duplicate tags hidden until Update shows one.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenneFen;

public sealed partial class CapsuleTenCard
{
    public CapsuleTenCard(CapsuleResult result, Look? look)
    {
        Result = result;
        Width = TenTiming.Card.Width;
        Height = TenTiming.Card.Height;
        Children.Add(new PixelPanel { Fill = CapsuleInk.Tint(result.Tier), Outline = CapsuleInk.Deep(result.Tier), Px = 2 });
        if (look is { } shown)
        {
            sprite = new BuddySpriteView(new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Big }, 2, shown)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Children.Add(sprite);
        }
        tagNew = new CapsuleNewTag { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        tagDuplicate = new CapsuleDuplicateTag { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        Children.Add(tagNew);
        Children.Add(tagDuplicate);
    }
}
