/*
 * Builds one horizontal row for every seven critters and stacks the rows vertically. Each tile
 * shows the critter's sprite at scale 2 in a fixed 44 by 40 box. The tile matching the current
 * skin gets scribble eyes, a happy mouth and the white and rule colors. A pointer pick fires
 * onPick only when the release lands inside the tile. Every tile is also recorded in Tiles with an
 * Activate callback that picks it without any pointer input.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace FenneFen;

/// <summary>The critter chooser: a wrapping grid of the whole shop, seven
/// tiles to a row, current one flagged.</summary>
public sealed class CritterPicker : StackPanel
{
    public CritterPicker(IReadOnlyList<Skin> critters, Skin current, Action<Skin> onPick)
    {
        Spacing = 8;
        Tiles = [];
        // With 16 critters, start takes 0, 7 and 14, giving rows of 7, 7 and 2 tiles; an empty
        // list yields no rows at all.
        for (int start = 0; start < critters.Count; start += 7)
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            foreach (var c in critters.Skip(start).Take(7))
            {
                // The highlight uses == on Skin, so which tile is marked depends on how Skin
                // defines equality.
                bool on = c == current;
                var pose = new BuddyPose
                {
                    Eyes = on ? EyeStyle.Scribble : EyeStyle.Dot,
                    Mouth = on ? MouthStyle.Happy : MouthStyle.Open,
                };
                var art = new BuddySpriteView(pose, 2.0, new Look { Skin = c })
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                var tile = new PixelPanelBox(art,
                    on ? ArcadeColor.White : ArcadeColor.SystemLight,
                    on ? ArcadeColor.Rule : ArcadeColor.Bezel,
                    animated: true,
                    raised: false)
                {
                    Width = 44,
                    Height = 40,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Tag = c,
                    ClipToBounds = true,
                };
                ToolTip.SetTip(tile, c.Title);
                var picked = c;
                // A tile tap must not leak through the Control-click / right-click
                // handler and bring a context menu up on top of the picker.
                tile.PointerPressed += (_, e) => e.Handled = true;
                tile.PointerReleased += (_, e) =>
                {
                    // The release point is tested against the tile's own size in local
                    // coordinates, so pressing a tile and dragging off it before letting go does
                    // not pick anything.
                    if (new Avalonia.Rect(new Avalonia.Point(), tile.Bounds.Size).Contains(e.GetPosition(tile)))
                        onPick(picked);
                };
                // Activate calls onPick the same way a completed tap does, with the skin captured
                // for this tile.
                Tiles.Add((c, tile, () => onPick(picked)));
                row.Children.Add(tile);
            }
            Children.Add(row);
        }
    }
    public List<(Skin Skin, PixelPanelBox Tile, Action Activate)> Tiles { get; }
}
