/*
 * Shows the whole-chat feedback step, with a free-text note, a chat toggle, and Cancel or Write
 * email. A DockPanel pins the heading at the top and the toggle, small print and buttons at the
 * bottom, so the note field takes the height in between. The button row is rebuilt whenever the
 * note text or the toggle changes, because both decide whether Write email is enabled. The field's
 * border colour is recomputed on focus changes. Write email calls submit with the note and the
 * toggle state, and Cancel calls the cancel callback.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The feedback step: a note, whether to include the chat, and Cancel or
/// Write email.</summary>
public sealed class FeedbackScreen : Border
{
    public TextBox Note { get; }
    /// <summary>
    /// The same delegate the Cancel button invokes.
    /// </summary>
    public System.Action Cancel { get; }

    private readonly ChatTheme theme;
    private readonly System.Action<string, bool> submit;
    private readonly StackPanel buttons;
    private readonly global::Avalonia.Controls.Border field;
    /// <summary>
    /// Set from the toggle's callback, and read by both CanSend and the submit lambda, so it is
    /// updated before RefreshButtons runs.
    /// </summary>
    private bool includeChat;

    public FeedbackScreen(int chatCount, ChatTheme theme, System.Action cancel,
                          System.Action<string, bool> submit, string note = "", bool includeChat = false)
    {
        this.theme = theme;
        this.submit = submit;
        this.includeChat = includeChat;
        Cancel = cancel;
        Padding = new(16, 14);

        Background = ChatTheme.Brush(ChatTheme.WindowBackground);
        CornerRadius = new(0, 0, 16, 16);

        Note = new TextBox
        {
            Text = note,
            PlaceholderText = "What happened?",
            PlaceholderForeground = ChatTheme.Brush(ChatTheme.Secondary),
            FontFamily = ChatFonts.System,
            FontSize = 13,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            // No own background or border - the field wraps it. Transparent, not default:
            // the TextBox draws its own theme field otherwise.
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            Foreground = ChatTheme.Brush(ChatTheme.Label),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(Note, "What happened");

        FeedbackParts.ClampNote(Note);

        // Wraps the note to give it the background and border it lacks; RefreshField changes only
        // this border's brush.
        field = new()
        {
            Padding = new(6), CornerRadius = new(6),
            Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.05)),
            BorderThickness = new(1),
            Child = Note,
        };

        // Re-enable Send the moment the note has something in it.
        Note.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) RefreshButtons();
        };

        // Both focus events recompute the border, so it is tinted while the note has focus and
        // goes back to the rule colour when focus leaves.
        Note.GotFocus += (_, _) => RefreshField();
        Note.LostFocus += (_, _) => RefreshField();

        var buttonsStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        buttons = buttonsStack;
        // Runs after buttons is assigned above; the text handler only fires on later edits, so it
        // never finds the row unset.
        RefreshButtons();

        var heading = new TextBlock
        {
            Text = "Send feedback", FontFamily = ChatFonts.System, FontSize = 15,
            FontWeight = FontWeight.SemiBold, Foreground = ChatTheme.Brush(ChatTheme.Label),
        };
        AutomationProperties.SetHeadingLevel(heading, 1);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(heading);
        stack.Children.Add(FeedbackParts.SmallPrint($"Tell us what went wrong or what you'd like {PetName.Current} to do better."));

        // The bottom band: the toggle, the fine print, and then the buttons.
        var bandStack = new StackPanel { Spacing = 10, Margin = new(0, 10, 0, 0) };
        bandStack.Children.Add(FeedbackParts.ChatToggle(chatCount, includeChat,
            on => { this.includeChat = on; RefreshButtons(); }));
        bandStack.Children.Add(FeedbackParts.SmallPrint(
            "It opens as an email to support@petcompanion.example, so you can read it before it's sent. Screenshots are never included."));
        bandStack.Children.Add(buttons);
        field.Margin = new(0, 10, 0, 0);

        // Order matters: with LastChildFill, the field, added last, takes whatever height the top
        // and bottom panels leave.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(stack, Dock.Top);
        DockPanel.SetDock(bandStack, Dock.Bottom);
        dock.Children.Add(stack);
        dock.Children.Add(bandStack);
        dock.Children.Add(field);
        Child = dock;
        // Sets the starting border colour, since no focus event has fired yet.
        RefreshField();
    }

    private void RefreshField() =>
        field.BorderBrush = ChatTheme.Brush(Note.IsFocused
            ? theme.Tint.Opacity(0.55)
            : theme.Rule);

    /// <summary>Cancel and Write email, right-aligned. Write email is disabled until
    /// there is something to send.</summary>
    private void RefreshButtons()
    {
        buttons.Children.Clear();
        buttons.Children.Add(FeedbackButton.Quiet("Cancel", Cancel));
        // The note is passed untrimmed; only the enabled check trims it.
        buttons.Children.Add(FeedbackButton.Primary("Write email", CanSend, theme,
            () => submit(Note.Text ?? "", includeChat)));
    }

    /// <summary>Whether there is anything to send - a note to write or a chat to include.</summary>
    public bool CanSend => (Note.Text ?? "").Trim().Length > 0 || includeChat;

    /// <summary>The Write email button, i.e. the last one built.</summary>
    public FeedbackButton? PrimaryButton =>
        buttons.Children.OfType<FeedbackButton>().LastOrDefault();
}
