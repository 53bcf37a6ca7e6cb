/*
 * Avalonia controls for reply feedback. PixelGlyph draws icons from character grids as filled
 * squares. FeedbackButton wraps content in a rounded Border whose background a callback recomputes
 * on hover. ReplyActionBar lays out copy, up and down icon buttons that report ReplyAction values
 * to its callback, and FeedbackParts supplies the chat checkbox, small print and note clamp for
 * the forms. The bar reads the rating only in its constructor and does not update it itself.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// A pixel glyph: each row is '#' (drawn in the glyph's color) or '+' (drawn in its fill, if
/// one is set); anything else is transparent.
public sealed class PixelGlyph : Control
{
    private readonly string[] rows;
    /// <summary>
    /// Side length of one grid cell in layout units.
    /// </summary>
    private readonly double px;
    private readonly Color color;
    private readonly Color? fill;

    public PixelGlyph(string[] rows, Color color, Color? fill = null, double px = 1.5)
    {
        this.rows = rows;
        this.px = px;
        this.color = color;
        this.fill = fill;
        // Size comes from the widest row, so shorter rows simply leave their right side empty.
        // ThumbUp, 10 by 10 at 1.5, gives 15 by 15.
        Width = rows.Max(row => row.Length) * px;
        Height = rows.Length * px;
        // The glyph takes no pointer input, so clicks and hover reach the enclosing button.
        IsHitTestVisible = false;
    }

    public static readonly string[] CopyRows =
    [
        "...######", "...#++++#", "...#++++#", "######++#", "#++++#++#", "#++++####",
        "#++++#...", "#++++#...", "######...",
    ];

    public static readonly string[] ThumbUp =
    [
        ".....#....", "....#+#...", "....#+#...", "...#++####", "##.#+++++#", "##.#++++##",
        "##.#+++++#", "##.#++++##", "##.#+++++#", "##..#####.",
    ];

    /// <summary>
    /// The same rows in reverse order: a vertical flip of ThumbUp.
    /// </summary>
    public static readonly string[] ThumbDown = ThumbUp.Reverse().ToArray();

    public static readonly string[] Check =
    [
        "........#", ".......##", "......##.", "#....##..", "##..##...", ".####....", "..##.....",
    ];

    public override void Render(DrawingContext context)
    {
        // Brushes are built on each render from the fixed colors.
        var pixel = new SolidColorBrush(color);
        IBrush? fill = this.fill is { } value ? new SolidColorBrush(value) : null;
        for (var y = 0; y < rows.Length; y++)
        {
            for (var x = 0; x < rows[y].Length; x++)
            {
                var rect = new Rect(x * px, y * px, px, px);
                // A '+' cell stays transparent when no fill was given, as do '.' and any other
                // character.
                if (rows[y][x] == '#') context.FillRectangle(pixel, rect);
                else if (rows[y][x] == '+' && fill != null) context.FillRectangle(fill, rect);
            }
        }
    }
}

/// A low-chrome rounded button (radius 6) whose background follows the hover state.
public sealed class FeedbackButton : PlainButton
{
    private readonly Border box;
    private readonly Func<bool, IBrush> background;

    public FeedbackButton(Control content, Thickness padding,
        Func<bool, IBrush> background, Action action) : base(new Border(), action)
    {
        this.background = background;
        // The base control receives the new Border as its Child; the cast recovers it to set
        // chrome and content.
        box = (Border)Child!;
        box.CornerRadius = new(6);
        box.Padding = padding;
        box.Child = content;
        // Starts in the non-hovered state until HoverChanged runs.
        box.Background = background(false);
        // Disabled buttons are not dimmed, so Primary's neutral fill is the only disabled look.
        DimWhenDisabled = false;
    }

    /// The chrome box: callers add their border here.
    public Border Box => box;

    /// <summary>
    /// Recomputes the background from the callback each time the hover state flips.
    /// </summary>
    protected override void HoverChanged() => box.Background = background(IsHovering);

    /// Send now: accent fill when enabled, a neutral fill when not.
    public static FeedbackButton Primary(string title, bool enabled, ChatTheme theme, Action action)
    {
        // The enabled state is fixed at creation, and the fill ignores hover, so a change in
        // enablement needs a new button.
        var button = new FeedbackButton(
            new TextBlock
            {
                Text = title,
                FontFamily = ChatFonts.System,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = ChatTheme.Brush(enabled ? theme.OnAccent : ChatTheme.Secondary),
            },
            new(10, 5),
            _ => ChatTheme.Brush(enabled ? theme.Accent : ChatTheme.Secondary.Opacity(0.2)),
            action) { IsEnabled = enabled };
        // The accessible name matches the visible label.
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// Cancel and Not now: no fill until hovered, secondary label color.
    public static FeedbackButton Quiet(string title, Action action)
    {
        var button = new FeedbackButton(
            new TextBlock
            {
                Text = title,
                FontFamily = ChatFonts.System,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Foreground = ChatTheme.Brush(ChatTheme.Secondary),
            },
            new(8, 5), hovering => ChatTheme.Brush(ChatTheme.Primary.Opacity(hovering ? 0.08 : 0)),
            action);
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// A problem tag chip: accent when selected, the theme's rule as border when not.
    public static FeedbackButton ForTag(FeedbackTag tag, bool selected, ChatTheme theme, Action toggle)
    {
        // Selected chips ignore hover; unselected ones go from 0.06 to 0.1 opacity under the
        // pointer.
        var button = new FeedbackButton(
            new TextBlock
            {
                Text = tag.Title,
                FontFamily = ChatFonts.System,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Foreground = ChatTheme.Brush(selected ? theme.OnAccent : ChatTheme.Primary),
            },
            new(8, 4),
            hovering => ChatTheme.Brush(selected
                ? theme.Accent
                : ChatTheme.Primary.Opacity(hovering ? 0.1 : 0.06)),
            toggle);
        // A transparent border keeps the 1-unit thickness when selected, so the chip's size does
        // not change between states.
        button.Box.BorderBrush = ChatTheme.Brush(selected ? Colors.Transparent : theme.Rule);
        button.Box.BorderThickness = new(1);
        AutomationProperties.SetName(button, tag.Title);
        return button;
    }
}

/// A message's bottom row: Copy, Good, Bad — pixel-grid icons with the theme tint for the
/// selected rating, and a short check feedback on copy. Visible when shown, hovered, or
/// while the copy check is up.
public sealed class ReplyActionBar : StackPanel
{
    private readonly ChatTheme theme;
    private readonly Action<ReplyAction> act;
    /// <summary>
    /// Fixed at construction; hover and the copy check can only add visibility on top of it.
    /// </summary>
    private readonly bool visible;

    private bool hovering;
    /// <summary>
    /// Non-null exactly while the check icon is shown; Copied and Refresh read it.
    /// </summary>
    private DispatcherTimer? copiedTimer;

    public ReplyActionBar(ReplyActions actions, bool visible, ChatTheme theme,
        Action<ReplyAction> act)
    {
        this.theme = theme;
        this.act = act;
        this.visible = visible;
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        Margin = new(4, 0, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Left;
        // Copy goes through ShowCopied, which sends the action and swaps in the check icon.
        CopyButton = IconButton(
            new PixelGlyph(PixelGlyph.CopyRows, ChatTheme.Secondary),
            "Copy", ShowCopied);
        UpButton = IconButton(
            Thumb(PixelGlyph.ThumbUp, actions.Rating == ReplyRating.Up),
            "Good answer", () => act(new ReplyAction.Rate(ReplyRating.Up)));
        DownButton = IconButton(
            Thumb(PixelGlyph.ThumbDown, actions.Rating == ReplyRating.Down),
            "Bad answer", () => act(new ReplyAction.Rate(ReplyRating.Down)));
        Children.Add(CopyButton);
        Children.Add(UpButton);
        Children.Add(DownButton);
        // Sets the initial opacity from the constructor's visible flag.
        Refresh();
    }

    public bool Hovering
    {
        get => hovering;
        set
        {
            hovering = value;
            Refresh();
        }
    }

    /// <summary>
    /// Hiding uses opacity, so the bar keeps its layout space and rows do not shift when it
    /// appears.
    /// </summary>
    private void Refresh() => Opacity = visible || hovering || copiedTimer != null ? 1 : 0;

    public FeedbackButton CopyButton { get; }
    public FeedbackButton UpButton { get; }
    public FeedbackButton DownButton { get; }
    public bool Copied => copiedTimer != null;

    /// <summary>
    /// A selected thumb is tinted with a translucent inner fill; an unselected one is an outline in
    /// the secondary color.
    /// </summary>
    private PixelGlyph Thumb(string[] rows, bool selected) => new(rows,
        selected ? theme.Tint : ChatTheme.Secondary,
        selected ? theme.Tint.Opacity(0.35) : null);

    private static FeedbackButton IconButton(PixelGlyph glyph, string label, Action action)
    {
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // A fixed 24 by 22 cell keeps icons of different grid sizes aligned.
        var panel = new Panel { Width = 24, Height = 22 };
        panel.Children.Add(glyph);
        var button = new FeedbackButton(panel, new(0),
            hovering => ChatTheme.Brush(ChatTheme.Primary.Opacity(hovering ? 0.08 : 0)), action);
        ToolTip.SetTip(button, label);
        // Delay in milliseconds.
        ToolTip.SetShowDelay(button, 400);
        AutomationProperties.SetName(button, label);
        return button;
    }

    private void ShowCopied()
    {
        act(new ReplyAction.Copy());
        // Stops an earlier timer so a repeated copy restarts the 1.2 second countdown instead of
        // reverting early.
        copiedTimer?.Stop();
        ((Panel)CopyButton.Box.Child!).Children[0] = new PixelGlyph(PixelGlyph.Check, theme.Tint)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip and accessible name switch to the confirmation until the timer fires.
        ToolTip.SetTip(CopyButton, "Copied");
        AutomationProperties.SetName(CopyButton, "Copied");
        // A new timer each copy; only the one stored in copiedTimer is live.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        timer.Tick += (_, _) =>
        {
            // One-shot: the tick runs once and then restores the copy icon, tooltip and name.
            timer.Stop();
            // Cleared before Refresh so the bar can fade back to hidden if it is neither shown nor
            // hovered.
            copiedTimer = null;
            ((Panel)CopyButton.Box.Child!).Children[0] = new PixelGlyph(
                PixelGlyph.CopyRows, ChatTheme.Secondary)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(CopyButton, "Copy");
            AutomationProperties.SetName(CopyButton, "Copy");
            Refresh();
        };
        // Stored before Refresh so the bar stays visible while the check is up.
        copiedTimer = timer;
        Refresh();
        timer.Start();
    }
}

/// Shared pieces of the feedback forms.
public static class FeedbackParts
{
    /// The include-this-chat row, disabled when there is no message to include.
    public static CheckBox ChatToggle(int count, bool isOn, Action<bool> changed)
    {
        // Singular text for one message; with zero messages the box is disabled.
        var toggle = new CheckBox
        {
            Content = new TextBlock
            {
                Text = count == 1 ? "Include this chat (1 message)" : $"Include this chat ({count} messages)",
                FontFamily = ChatFonts.System,
                FontSize = 11,
                Foreground = ChatTheme.Brush(ChatTheme.Label),
            },
            IsChecked = isOn,
            IsEnabled = count > 0,
            MinHeight = 0,
            Padding = new(4, 0, 0, 0),
        };
        // An indeterminate state counts as off.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// The form's small print.
    public static TextBlock SmallPrint(string text) => new()
    {
        Text = text,
        FontFamily = ChatFonts.System,
        FontSize = 11,
        Foreground = ChatTheme.Brush(ChatTheme.Secondary),
        TextWrapping = TextWrapping.Wrap,
    };

    /// The shared clamp: keeps the box's text within the note limit whenever it changes.
    public static void ClampNote(TextBox box)
    {
        // Each call attaches another handler to the box; nothing detaches it.
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty) return;
            var text = box.Text ?? "";
            var clamped = ReplyFeedback.Clamped(text);
            // Writing back raises the change again, but the clamped text is then unchanged, so it
            // stops after one round.
            if (clamped != text) box.Text = clamped;
        };
    }
}
