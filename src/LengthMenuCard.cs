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
