/*
 * Builds a horizontal row of chips, one for each InventorySort value, and fills only the chip
 * equal to the starting selection. Each chip sits in a TapArea that passes its sort to the
 * supplied callback. The picker never changes Selection itself, since that property has no setter.
 * Choose finds the button for a sort and replays its tap, so it fires the same callback. A sort
 * value with no button makes First throw.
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
/// Row of sort options. Each option is its own tap target; <see cref="Choose"/> takes the
/// same path as a tap.
/// </summary>
public sealed class InventorySortPicker : PixelPanelBox
{
    /// <summary>The tappable options, in order, each with the sort it picks.</summary>
    public List<(InventorySort Sort, TapArea Tap)> Buttons { get; } = [];

    /// <param name="group">Which segmented control this is.</param>
    public InventorySortPicker(string group, InventorySort selection, Action<InventorySort> choose)
        : base(fill: ArcadeColor.PaperDeep)
    {
        Group = group;
        Selection = selection;
        Padding = new Thickness(2d);
        // Left alignment keeps the box only as wide as its chips instead of stretching it across
        // the parent.
        HorizontalAlignment = HorizontalAlignment.Left;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2d };
        foreach (var m in InventorySort.AllCases)
        {
            var selected = m == selection;
            // Each tap lambda captures its own copy of the sort, so every chip reports the value
            // it was built for.
            var chosen = m;

            var segment = new Border
            {
                Background = selected
                    ? PixelPaint.Brush(Arcade.Accent)
                    : Brushes.Transparent,
                Padding = new Thickness(6d, 4d),
                Child = new PixelText(m.Title, color: selected ? ArcadeColor.InkDark : ArcadeColor.Ink),
            };
            var button = new TapArea(segment, () => choose(chosen))
            {
                // Pad the tap area past the visible chip without shifting the layout.
                Padding = new Thickness(0, 4d),
                Margin = new Thickness(0, -4d),
            };
            // Screen readers get a lowercased label, e.g. Title "Newest" becomes "Sort by newest".
            AutomationProperties.SetName(button, "Sort by " + m.Title.ToLowerInvariant());
            // Buttons follows AllCases order, and Choose searches this list by sort.
            Buttons.Add((m, button));
            row.Children.Add(button);
        }
        Child = row;
    }

    public string    Group     { get; }
    public InventorySort Selection { get; }

    /// <summary>Trigger what tapping the option with this sort order does.</summary>
    public void Choose(InventorySort sort) => Buttons.First(b => b.Sort == sort).Tap.PerformClick();
}
