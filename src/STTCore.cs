/*
 * Builds the chat's screenshot and typing visuals from Avalonia controls. TypingIndicator redraws
 * itself on a timer for as long as it is in the visual tree, and its dot motion comes from the
 * pure Phase function. AttachmentChip turns the composer's pending shots into thumbnails with
 * remove buttons and reports each removal back through the callback it is given.
 * ScreenshotThumbnail decodes raw image bytes into a frame sized to the picture's own aspect
 * ratio. ScreenshotGrid lays those thumbnails out two to a row.
 */
namespace FenneFen;

using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

/// <summary>A three-dot wave shown while a message is waiting for its first character.</summary>
public sealed class TypingIndicator : Control
{
    /// <summary>
    /// Exists only while the control is attached; the detach handler stops it and sets it back to
    /// null, so a detached indicator does no redraw work.
    /// </summary>
    private DispatcherTimer? timer;

    public TypingIndicator()
    {
        Width = 50;
        Height = 28;
        // A new timer is made on every attach, so the indicator starts animating again if it is
        // removed and added back. Each tick, about 30 per second at render priority, only
        // invalidates, and Render reads the clock itself.
        AttachedToVisualTree += (_, _) =>
        {
            timer = new DispatcherTimer(
                interval: TimeSpan.FromSeconds(1.0 / 30.0),
                priority: DispatcherPriority.Render,
                (_, _) => InvalidateVisual()
            );
            timer!.Start();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Stopping before dropping the reference halts the ticks; otherwise the timer would
            // keep invalidating a control that is no longer shown.
            timer?.Stop();
            timer = null;
        };
    }

    /// <summary>Pure so it can be tested: each dot oscillates on a shared 1.1s cycle,
    /// offset by a fixed lag.</summary>
    public static double Phase(double t, int index)
    {
        // The sine is shifted from -1..1 into 0..1, and each index lags by 0.9 radians. At t = 0,
        // dot 0 gives (sin 0 + 1) / 2 = 0.5 and dot 1 gives (sin(-0.9) + 1) / 2 ≈ 0.11, so the
        // dots peak one after another.
        return (Math.Sin((t * 2 * Math.PI) / 1.1 - index * 0.9) + 1) / 2;
    }

    public override void Render(DrawingContext context)
    {
        // Phase maps to opacity 0.35..1.0 and to a lift of up to 2.5 px above y = 11. The dots are
        // 6 px wide at x = 12, 22 and 32, so the last one ends at 38, inside the 50 px width.
        double t = ReferenceClock.Seconds;
        for (int i = 0; i < 3; i++)
        {
            double phase = Phase(t, i);
            var brush = ChatTheme.Brush(
                ChatTheme.Secondary.Opacity(0.35 + 0.65 * phase)
            );
            context.DrawEllipse(
                brush,
                null,
                new Rect(12 + i * 10, 11 - 2.5 * phase, 6, 6)
            );
        }
    }
}

// MARK: - Screenshot views

/// <summary>
/// The composer's pending-screenshot chip: a row of screenshot thumbnails, each with its
/// own remove X floating at its top-right, followed by a title and a subtitle.
/// </summary>
public sealed class AttachmentChip : Border
{
    public IReadOnlyList<ScreenShot> Shots { get; }
    public IReadOnlyList<CircleButton> RemoveButtons { get; }

    public AttachmentChip(IReadOnlyList<ScreenShot> shots, ChatTheme theme, Action<Guid> remove)
    {
        Shots = shots;
        CornerRadius = new CornerRadius(11);
        Background = ChatTheme.Brush(theme.Tint.Opacity(0.08));
        BorderBrush = ChatTheme.Brush(theme.Tint.Opacity(0.25));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(6, 8, 8, 6);

        // With three or more shots the chip uses 44×28 thumbnails and 6 px spacing instead of
        // 54×34 and 8 px, which keeps the row narrower.
        bool dense = shots.Count > 2;
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = dense ? 6 : 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var buttons = new List<CircleButton>();
        for (int i = 0; i < shots.Count; i++)
        {
            var shot = shots[i];
            var thumb = new Border
            {
                Width = dense ? 44 : 54,
                Height = dense ? 28 : 34,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                BorderBrush = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.12)),
                BorderThickness = new Thickness(1),
                Child = new Image { Source = shot.Preview, Stretch = Stretch.UniformToFill },
            };
            // shot is declared inside the loop, so each handler captures its own screenshot and
            // passes that shot's Id to remove. The chip itself never changes Shots.
            var x = new CircleButton(16)
                {
                    Fill = ChatTheme.WindowBackground,
                    Content = new ChatIcon(ChatIconKind.XMark, 8, ChatTheme.Secondary),
                    Padding = new Thickness(3),
                    Background = Brushes.Transparent,
                };
            x.Click += () => remove(shot.Id);
            string label = shots.Count == 1 ? "Remove screenshot" : "Remove this screenshot";
            ToolTip.SetTip(x, label);
            // The accessible name is numbered from 1 in display order, while the tooltip only
            // changes wording between one shot and several.
            AutomationProperties.SetName(x, $"Remove screenshot {i + 1}");
            // The 22 px badge is pinned top-right with negative margins of 9 px, so the X hangs
            // past the thumbnail's corner. Its ring border has hit testing turned off, so clicks
            // pass through to the button beneath.
            var badge = new Panel
            {
                Width = 22,
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -9, -9, 0),
                Children =
                {
                    x,
                    new Border
                    {
                        Width = 16,
                        Height = 16,
                        CornerRadius = new CornerRadius(8),
                        BorderBrush = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.18)),
                        BorderThickness = new Thickness(1),
                        IsHitTestVisible = false,
                    },
                },
            };
            stack.Children.Add(new Panel { Children = { thumb, badge } });
            // RemoveButtons is filled in the same order as Shots, so index i in one matches index
            // i in the other.
            buttons.Add(x);
        }
        RemoveButtons = buttons;

        // One shot names the pet; four or more gives "That's the most"; two or three give "Sent in
        // order". An empty list would produce "0 screenshots" with "Sent in order", because 0 is
        // neither 1 nor at least 4.
        string title = shots.Count == 1 ? "Screenshot attached" : $"{shots.Count} screenshots";
        string subtitle = shots.Count == 1
            ? $"{PetName.Current} will see this with your message"
            : shots.Count >= 4 ? "That's the most" : "Sent in order";
        var labels = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontFamily = ChatFonts.System,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = ChatTheme.Brush(ChatTheme.Label),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                },
                new TextBlock
                {
                    Text = subtitle,
                    FontFamily = ChatFonts.System,
                    FontSize = 10.5,
                    Foreground = ChatTheme.Brush(ChatTheme.Secondary),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                },
            },
        };

        var inner = new DockPanel { LastChildFill = true };
        // The thumbnail row is docked left at its natural width. The labels take what remains and
        // trim with an ellipsis when space runs out.
        DockPanel.SetDock(stack, Dock.Left);
        inner.Children.Add(stack);
        inner.Children.Add(labels);
        Child = inner;
    }
}

/// <summary>
/// A finished screenshot, shown as a small rounded rectangle at its own aspect ratio, not
/// stretched across the whole bubble.
/// </summary>
public sealed class ScreenshotThumbnail : Border
{
    public ScreenshotThumbnail(byte[] data, double maxWidth = 210, double maxHeight = 140,
        double cornerRadius = 12)
    {
        Bitmap? bitmap = null;
        // Any decode exception, like a decoded image with a zero dimension, leaves the control
        // hidden and without a child, so a bad byte array takes up no space.
        try
        {
            using var stream = new MemoryStream(data);
            bitmap = new Bitmap(stream);
        }
        catch (Exception)
        {
            bitmap = null;
        }
        if (bitmap == null || bitmap.Size.Width <= 0 || bitmap.Size.Height <= 0)
        {
            IsVisible = false;
            return;
        }

        // The frame takes the image's own shape within the bounds, so filling it keeps
        // the whole picture undistorted.
        double aspect = bitmap.Size.Width / bitmap.Size.Height;
        // The width is capped by both bounds, and the height follows from the aspect ratio. With a
        // 1600×900 image, the aspect is about 1.78 and 140 × 1.78 ≈ 249, so the width is 210 and
        // the height about 118. With 900×1600, the width is 140 × 0.5625 = 78.75 and the height is
        // 140.
        double fitWidth = Math.Min(maxWidth, maxHeight * aspect);
        Width = fitWidth;
        Height = fitWidth / aspect;
        CornerRadius = new CornerRadius(cornerRadius);
        ClipToBounds = true;
        BorderBrush = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.12));
        BorderThickness = new Thickness(1);
        Child = new Image { Source = bitmap, Stretch = Stretch.Fill };
        HorizontalAlignment = HorizontalAlignment.Right;
    }
}

/// <summary>Two screenshots on each grid row.</summary>
public sealed class ScreenshotGrid : StackPanel
{
    public ScreenshotGrid(IReadOnlyList<byte[]> images)
    {
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Right;
        // Steps through the images two at a time. Five images give rows of 2, 2 and 1, with the
        // last row right-aligned like the others.
        for (int start = 0; start < images.Count; start += 2)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            for (int i = start; i < Math.Min(start + 2, images.Count); i++)
                row.Children.Add(new ScreenshotThumbnail(images[i], 112, 72, 6));
            Children.Add(row);
        }
    }
}
