/*
 * Holds the response-length and effort menu card's detail line, which shows the hovered choice's
 * text or falls back to the current length.
 */
namespace FenneFen;

using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// <summary>The menu card for choosing a response length and an answer effort. Its detail
/// line describes whichever choice is hovered, or the current length.</summary>
public sealed class LengthMenuCard : PixelPanelBox
{
    private readonly TextBlock detail;
    private readonly ResponseLength length;
    private ResponseLength? hoveredLength;
    private AnswerEffort? hoveredEffort;

    /// <summary>
    /// Two segmented rows, length then effort, the detail line and a feedback link. Hovering a
    /// segment updates the detail and reports the hovered pair, so a rebuilt card keeps it.
    /// </summary>
    public LengthMenuCard(ResponseLength length, AnswerEffort effort, ResponseLength? hoveredLength,
        AnswerEffort? hoveredEffort, Action<ResponseLength> pickLength, Action<AnswerEffort> pickEffort,
        Action<ResponseLength?, AnswerEffort?> hovered, Action sendFeedback)
        : base(null, ArcadeColor.Paper, ArcadeColor.Outline, animated: true, raised: true)
    {
        this.length = length;
        this.hoveredLength = hoveredLength;
        this.hoveredEffort = hoveredEffort;
        detail = new TextBlock
        {
            FontFamily = ChatFonts.System,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ChatTheme.Brush(ChatTheme.Secondary),
        };
        var stack = new StackPanel { Spacing = 6, Width = 280 };
        stack.Children.Add(SectionTitle("Answer length"));
        stack.Children.Add(new MenuSegments<ResponseLength>(Enum.GetValues<ResponseLength>(), l => l.Title, length, pickLength, l =>
        {
            this.hoveredLength = l;
            UpdateDetail();
            hovered(this.hoveredLength, this.hoveredEffort);
        }));
        stack.Children.Add(SectionTitle("Answer effort"));
        stack.Children.Add(new MenuSegments<AnswerEffort>(AnswerEffortExtensions.AllCases, e => e.Title, effort, pickEffort, e =>
        {
            this.hoveredEffort = e;
            UpdateDetail();
            hovered(this.hoveredLength, this.hoveredEffort);
        }));
        stack.Children.Add(detail);
        SendFeedbackButton = new PlainButton(new TextBlock
        {
            Text = "Send feedback",
            FontFamily = ChatFonts.System,
            FontSize = 11,
            Foreground = ChatTheme.Brush(Arcade.Tint),
        }, sendFeedback);
        stack.Children.Add(SendFeedbackButton);
        Child = stack;
        UpdateDetail();
    }

    /// <summary>
    /// Reports an empty string when the block's text is null, so callers never get null.
    /// </summary>
    public string Detail => detail.Text ?? "";
    public PlainButton SendFeedbackButton { get; }

    private static PixelText SectionTitle(string text)
    {
        return new PixelText(
                text,
                1.5,
                ArcadeColor.InkSoft,
                horizontalAlignment: HorizontalAlignment.Left
            ) { Margin = new Thickness(2, 0, 0, 0) };
    }

    /// <summary>Shows the hovered length's detail, else the hovered effort's, else the
    /// current length's.</summary>
    private void UpdateDetail()
    {
        detail.Text = hoveredLength?.Detail ?? hoveredEffort?.Detail ?? length.Detail;
    }
}
