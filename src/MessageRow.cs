/*
 * Renders one chat message as a row. The role picks between the user body and the assistant body.
 * The assistant body checks, in order, for a context marker, an upgrade prompt, a notice, an empty
 * reply and a normal reply, and the first match decides the shape. When both reply actions and an
 * action callback are supplied, the row also adds a ReplyActionBar, and when the form is open a
 * ReplyFeedbackForm below it. Taps on the bubble's own buttons go out through perform; bar and
 * form events go through act.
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

/// <summary>
/// One message: a rounded bubble for the user, a shaded bubble for the model, a divider
/// for a context marker, and a banner for a notice.
/// </summary>
public sealed class MessageRow : Panel
{
    public ReplyActionBar? ActionBar { get; }
    public ReplyFeedbackForm? Form { get; }
    public ChatMessage Message { get; }
    public bool CanRetry { get; }

    public MessageRow(
        ChatMessage message,
        bool canRetry,
        bool showsUpgrade,
        ChatTheme theme,
        Action<ChatAction> perform,
        ReplyActions? actions = null,
        int chatCount = 0,
        Action<ReplyAction>? act = null,
        ReplyFeedbackDraft? draft = null
    )
    {
        Message = message;
        CanRetry = canRetry;
        Control body = message.Role == ChatRole.User
            ? UserBody(message, theme)
            : AssistantBody(message, canRetry, showsUpgrade, theme, perform);
        // Both actions and act must be non-null for the bar to appear; if either is missing, only
        // the body is added and ActionBar and Form stay null.
        if (actions == null || act == null)
        {
            Children.Add(body);
        }
        else
        {
            // An open form keeps its bar's revealed state even once the pointer has
            // drifted off it.
            var bar = new ReplyActionBar(actions, actions.Prominent || (actions.Rating != null) || (actions.FormOpen), theme, act);
            var stack = new StackPanel { Spacing = 2, Children = { body, bar } };
            // The form is built only when FormOpen is set, and it sits below the bar. It receives
            // chatCount and any saved draft so its contents can be restored.
            if (actions.FormOpen)
            {
                Form = new ReplyFeedbackForm(chatCount, theme, act, draft);
                stack.Children.Add(Form);
            }
            ActionBar = bar;
            Children.Add(stack);
            // Whole-row hover: any pointer entering the row, on top of the body or
            // anywhere else in its own bounds, reveals the bar.
            PointerEntered += (_, _) => bar.Hovering = true;
            // Leaving the row clears the hover flag; the bar's other reveal conditions were passed
            // to its constructor separately.
            PointerExited += (_, _) => bar.Hovering = false;
        }
    }

    private static Control UserBody(ChatMessage message, ChatTheme theme)
    {
        var stack = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(48, 0, 0, 0),
        };

        // Exactly one image gets a full thumbnail with the default 210×140 bounds; several go into
        // the two-column grid. Only when no image bytes are present does the HadScreenshots count
        // produce a text caption.
        if (message.Images.Count == 1)
        {
            stack.Children.Add(new ScreenshotThumbnail(message.Images[0]));
        }
        else if (message.Images.Count > 1)
        {
            stack.Children.Add(new ScreenshotGrid(message.Images));
        }
        else if (message.HadScreenshots > 0)
        {
            // Without the images themselves, a caption stands where the thumbnail would be.
            var caption = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    new ChatIcon(ChatIconKind.Photo, 12, ChatTheme.Secondary)
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = message.HadScreenshots == 1
                            ? "Screenshot"
                            : $"{message.HadScreenshots} screenshots",
                        FontFamily = ChatFonts.System,
                        FontSize = 11,
                        Foreground = ChatTheme.Brush(ChatTheme.Secondary),
                    },
                },
            };
            stack.Children.Add(caption);
        }
        // The text bubble is added only for non-empty text. With CornerRadius ordered top-left,
        // top-right, bottom-right, bottom-left, its tight 5 px corner is at the bottom right, on
        // the user's side.
        if (message.Text.Length > 0)
        {
            stack.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(16, 16, 5, 16),
                Background = ChatTheme.Brush(theme.Accent),
                Child = new SelectableTextBlock
                {
                    Text = message.Text,
                    FontFamily = ChatFonts.System,
                    FontSize = 13,
                    Foreground = ChatTheme.Brush(theme.OnAccent),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        // A message with no text, no images and a HadScreenshots of zero yields an empty stack.
        return stack;
    }

    /// <summary>
    /// The mirror of the user bubble: left-aligned, with a 32 px right margin and the tight corner
    /// at the bottom left.
    /// </summary>
    private static Border AssistantBubble(Control child)
    {
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 32, 0),
            CornerRadius = new CornerRadius(16, 16, 16, 5),
            Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.07)),
            Child = child,
        };
    }

    private static Control AssistantBody(ChatMessage message, bool canRetry, bool showsUpgrade, ChatTheme theme, Action<ChatAction> perform)
    {
        // A marker ignores every other field and renders as a divider with its text centered
        // between two rules.
        if (message.IsMarker)
        {
            var line = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 1,
                Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.1)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Text = message.Text,
                FontFamily = ChatFonts.System,
                FontSize = 10.5,
                FontWeight = FontWeight.Medium,
                Foreground = ChatTheme.Brush(ChatTheme.Secondary),
                Margin = new Thickness(8, 0),
            };
            // A rule on both sides of the label.
            var rowMarker = new Border
            {
                Height = 1,
                Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.1)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The two equal star columns split the leftover width evenly, which keeps the Auto
            // label column centered. The first rule has no column set, so it lands in column 0.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Margin = new Thickness(0, 4),
            };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(rowMarker, 2);
            grid.Children.Add(line);
            grid.Children.Add(label);
            grid.Children.Add(rowMarker);
            return grid;
        }

        // This check comes before the notice check, so a message whose action is GetPremium always
        // renders as this bubble, even if it is also a notice.
        if (message.Action == ChatAction.GetPremium)
        {
            var stack = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(12, 8),
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = message.Text,
                        FontFamily = ChatFonts.System,
                        FontSize = 13,
                        Foreground = ChatTheme.Brush(ChatTheme.Label),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            };
            // Without showsUpgrade the text still appears, just without the button.
            if (showsUpgrade)
            {
                stack.Children.Add(new PixelLabelButton(
                        "Get Premium",
                        PixelButtonKind.Primary,
                        1.5,
                        null,
                        () => perform(ChatAction.GetPremium)
                    )
                { HorizontalAlignment = HorizontalAlignment.Left });
            }
            return AssistantBubble(stack);
        }
        // A notice banner. Its action, if any, is offered as a button; a retry only when
        // the exchange can still be retried.
        if (message.IsNotice)
        {
            // Retry is offered only when canRetry is true, while any other action passes through
            // unchanged. A Retry on a message that can no longer be retried leaves the banner with
            // no button.
            var action = message.Action is ChatAction noticeAction && (noticeAction != ChatAction.Retry || canRetry)
                ? message.Action
                : null;
            var body = new StackPanel { Spacing = 8, Children = { new SelectableTextBlock
            {
                Text = message.Text,
                FontFamily = ChatFonts.System,
                FontSize = 12,
                Foreground = ChatTheme.Brush(ChatTheme.Secondary),
                TextWrapping = TextWrapping.Wrap,
            } } };
            if (action != null)
            {
                var act = action.Value;
                // Retry is labeled "Try again", and any other action that reaches here is labeled
                // "Open Windows Settings".
                var button = new Button
                {
                    Content = act == ChatAction.Retry ? "Try again" : "Open Windows Settings",
                    FontFamily = ChatFonts.System,
                    FontSize = 11,
                    Padding = new Thickness(8, 2),
                    MinHeight = 0,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                button.Click += (_, _) => perform(act);
                body.Children.Add(button);
            }
            var inner = new DockPanel { LastChildFill = true };
            var glyph = new ChatIcon(ChatIconKind.ExclamationCircle, 13, theme.Tint)
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 6, 0),
            };
            DockPanel.SetDock(glyph, Dock.Left);
            inner.Children.Add(glyph);
            inner.Children.Add(body);
            var banner = new Border
            {
                Padding = new Thickness(10, 8),
                CornerRadius = new CornerRadius(10),
                Background = ChatTheme.Brush(theme.Tint.Opacity(0.08)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = inner,
            };
            return banner;
        }
        // Markers, upgrade prompts and notices are all handled above, so only a plain assistant
        // reply with empty text shows the typing dots.
        if (message.Text.Length == 0)
        {
            // Nothing sent yet: the three-dot wave, standing in for words not yet there.
            return AssistantBubble(new TypingIndicator());
        }

        var replyStack = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(12, 8),
            Children =
            {
                new MarkdownBlocks(message.Text),
            },
        };
        // A stopped reply keeps whatever partial text arrived and adds a small "Stopped" note
        // below it.
        if (message.Stopped)
        {
            replyStack.Children.Add(new TextBlock
            {
                Text = "Stopped",
                FontFamily = ChatFonts.System,
                FontSize = 11,
                Foreground = ChatTheme.Brush(ChatTheme.Secondary),
            });
        }
        return AssistantBubble(replyStack);
    }
}
