/*
 * Builds a segmented selector over any enum type, with one button per supplied value and the value
 * equal to current drawn as selected. Clicking a segment passes its value to choose. Pointer enter
 * and exit report the hovered value, or null, through hovered.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// A row of mutually-exclusive segments (the chat's length menu): the selected one reads as
/// pressed in, the rest stay flat until hovered.
/// </summary>
public sealed class MenuSegments<T> : PixelPanelBox where T : struct, Enum
{
    private sealed class Segment : PlainButton
    {
        private readonly bool selected;
        private bool down;

        /// <summary>The face is the Segment itself; the caller sets the label as its Child.</summary>
        public Segment(bool selected, Geometry? geometry, Action action) : base(new Panel(), action)
        {
            this.selected = selected;
            Clip = geometry;
            Paint();
        }

        protected override void HoverChanged() { Paint(); }
        protected override void OnPointerPressed(PointerPressedEventArgs e) { down = true; Paint(); base.OnPointerPressed(e); }
        protected override void OnPointerReleased(PointerReleasedEventArgs e) { down = false; Paint(); base.OnPointerReleased(e); }

        private void Paint()
        {
            // A selected segment stays filled with the accent and darkens while held. An
            // unselected one is transparent at rest, takes the accent at 16% opacity on hover and
            // at 32% while pressed, so press wins over hover.
            var tone = selected
                ? (down ? Arcade.AccentDeep : Arcade.Accent)
                : down ? Arcade.Accent.Opacity(0.32)
                : IsHovering ? Arcade.Accent.Opacity(0.16)
                : Colors.Transparent;
            Background = new SolidColorBrush(tone);
        }
    }

    public MenuSegments(IEnumerable<T> tabs, Func<T, string> label, T current, Action<T> choose, Action<T?> hovered)
    {
        // Holds the last hovered value for the whole row. It starts as current and is shared by
        // every segment's handlers, not kept per segment.
        T? lastHovered = current;
        var row = new Avalonia.Controls.Primitives.UniformGrid { Rows = 1 };
        foreach (var item in tabs)
        {
            PlainButton Plain()
            {
                var segment = new Segment(item.Equals(current), geometry: null, () => choose(item))
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Child = new TextBlock
                    {
                        Text = label(item),
                        Classes = { "uistrong" },
                        FontSize = Ui.S(9),
                        Foreground = PixelPaint.Brush(item.Equals(current) ? Arcade.OnAccent : Arcade.Ink),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                segment.PointerEntered += (_, __) => hovered(lastHovered = item);
                // Exit clears the shared value only if it still names this segment. If the pointer
                // moves from A onto B and B's enter has already set it to B, leaving A reports B
                // again instead of null.
                segment.PointerExited += (_, __) => { if (lastHovered is T c && c.Equals(item)) lastHovered = null; hovered(lastHovered); };
                return segment;
            }
            row.Children.Add(Plain());
        }
        Child = row;
    }
}
