/*
 * Stacks three layers in a Panel 118 px tall: the CapsuleBannerArt scene filling it, then the
 * event title, subtitle, time-left chip and owned/total chip at the top left, then a row of
 * critter sprites at the bottom right. The time text is computed once from the given now and zone
 * and is not refreshed afterwards; UntilLine exposes that same string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

public sealed class CapsuleBanner : Panel
{
    public string UntilLine { get; }

    public CapsuleBanner(CapsuleEvent capsuleEvent, int owned, int total, DateTimeOffset now, TimeZoneInfo zone)
    {
        Height = 118;
        UntilLine = capsuleEvent.UntilLine(now, zone);
        Children.Add(new CapsuleBannerArt());

        var night = CapsuleInk.Night[0];
        var text = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        text.Children.Add(new PixelText(capsuleEvent.Title, 3, CapsuleInk.ShellCream, null, HorizontalAlignment.Left, night));
        text.Children.Add(new PixelText(capsuleEvent.Subtitle, 1.5, CapsuleInk.CoinLight, null, HorizontalAlignment.Left, night));

        var time = new PixelPanelBox(
            new PixelText(UntilLine, 1.5, CapsuleInk.ShellCream, null, HorizontalAlignment.Left),
            CapsuleInk.Night[0], CapsuleInk.ShellCream.Opacity(0.5),
            false, false, 1.5)
        { Padding = new Thickness(6, 4) };
        // The progress chip inverts the time chip's colors, with night text on a cream box, e.g.
        // "7/20".
        var progress = new PixelPanelBox(
            new PixelText($"{owned}/{total}", 1.5, CapsuleInk.Night[0], null, HorizontalAlignment.Left),
            CapsuleInk.ShellCream, CapsuleInk.Night[0],
            false, false, 1.5)
        { Padding = new Thickness(6, 4) };

        // Panel overlays its children, so this margin and the top-left alignment keep the text
        // clear of the frame.
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Vertical, Spacing = 8,
            Margin = new Thickness(14, 22, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Children = { text, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { time, progress } } }
        });

        var critters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 10) };
        // One sprite per BannerCritters skin, each in a default pose at scale 1.5 and
        // bottom-aligned so sprites of different heights share a baseline.
        foreach (var skin in capsuleEvent.BannerCritters)
        {
            critters.Children.Add(new BuddySpriteView(new BuddyPose(), 1.5, new Look { Skin = skin }, 0) { VerticalAlignment = VerticalAlignment.Bottom });
        }

        Children.Add(critters);
    }
}
