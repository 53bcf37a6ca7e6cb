/*
 * Notice shown when no event is running: a message and a left-aligned secondary button, exposed as
 * Button, that calls onInventory when pressed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenneFen;

public sealed class CapsuleClosedView : StackPanel
{
    public PixelLabelButton Button { get; }

    public CapsuleClosedView(Action onInventory)
    {
        Orientation = Orientation.Vertical;
        Spacing = 10;
        Children.Add(new PixelText("No event right now. Past event items are in Inventory.", 1.5, null, 380, HorizontalAlignment.Left));
        Button = new PixelLabelButton("Go to Inventory", PixelButtonKind.Secondary, 1.5, null, onInventory)
        { HorizontalAlignment = HorizontalAlignment.Left };
        Children.Add(Button);
    }
}
