/*
 * Builds the per-reply rating form as a bordered panel whose tag buttons, small print and action
 * buttons all come from one ReplyFeedbackDraft. Every edit writes straight into that draft and
 * then calls Refresh, whether it is typing a note, toggling a tag or flipping the chat toggle.
 * Refresh throws away the tag and button rows and rebuilds them from the draft's current state.
 * Closing and submitting are not handled here: both go out through the act callback, and submit
 * hands over the same draft object the form has been editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The "Rate reply" form that opens under one reply: a set of tags, an optional
/// note, and whether to include the chat. The structured sibling of
/// <see cref="FeedbackScreen"/>, which covers the whole chat.</summary>
public sealed class ReplyFeedbackForm : Border
{
    private readonly ChatTheme theme;
    private readonly int chatCount;
    private readonly Action<ReplyAction> act;
    /// <summary>
    /// Edited in place, so a caller that passes its own draft sees every change, and building a new
    /// form with that draft shows the earlier tags, note and toggle again.
    /// </summary>
    private readonly ReplyFeedbackDraft draft;
    private readonly WrapPanel tags;
    private readonly TextBlock smallPrint;
    private readonly StackPanel buttons;

    public ReplyFeedbackForm(int chatCount, ChatTheme theme, Action<ReplyAction> act,
                             ReplyFeedbackDraft? draft = null)
    {
        this.theme = theme;
        this.chatCount = chatCount;
        this.act = act;
        this.draft = draft ?? new();

        Padding = new(10);
        Margin = new(0, 2, 32, 0);
        CornerRadius = new(10);
        Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.04));
        BorderBrush = ChatTheme.Brush(theme.Rule);
        BorderThickness = new(1);

        Note = new TextBox
        {
            Text = this.draft.Note,
            PlaceholderText = "Add a note (optional)",
            PlaceholderForeground = ChatTheme.Brush(ChatTheme.Secondary),
            FontFamily = ChatFonts.System,
            FontSize = 13,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinLines = 1, MaxLines = 4, MinHeight = 0,
            Padding = new(8, 5),
            CornerRadius = new(6),
            Background = ChatTheme.Brush(ChatTheme.Primary.Opacity(0.05)),
            BorderBrush = ChatTheme.Brush(theme.Rule),
            BorderThickness = new(1),
            Foreground = ChatTheme.Brush(ChatTheme.Label),
        };
        AutomationProperties.SetName(Note, "Note");
        FeedbackParts.ClampNote(Note);

        // Subscribed after the initial Text is set, so it only runs on later edits, by which time
        // tags, smallPrint and buttons exist for Refresh to use.
        Note.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty) return;
            this.draft.Note = Note.Text ?? "";
            Refresh();
        };

        tags = new() { ItemSpacing = 6, LineSpacing = 6 };
        smallPrint = FeedbackParts.SmallPrint("");
        buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };

        var heading = new TextBlock
        {
            Text = "What went wrong?", FontFamily = ChatFonts.System, FontSize = 13,
            FontWeight = FontWeight.SemiBold, Foreground = ChatTheme.Brush(ChatTheme.Label),
        };
        AutomationProperties.SetHeadingLevel(heading, 2);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(heading);
        stack.Children.Add(tags);
        stack.Children.Add(Note);
        stack.Children.Add(FeedbackParts.ChatToggle(chatCount, this.draft.IncludeChat,
            on => { this.draft.IncludeChat = on; Refresh(); }));
        stack.Children.Add(smallPrint);
        stack.Children.Add(buttons);

        Child = stack;
        // The first Refresh fills the tag and button rows, which the stack above still holds
        // empty.
        Refresh();
    }

    public TextBox Note { get; }
    public ReplyFeedbackDraft Draft => draft;
    /// <summary>
    /// Refresh replaces these buttons on every change, so a reference taken from here goes stale
    /// after the next tag click or keystroke.
    /// </summary>
    public IEnumerable<FeedbackButton> TagButtons => tags.Children.OfType<FeedbackButton>();

    /// <summary>
    /// Refresh adds the primary button second, so it is always the last child.
    /// </summary>
    public FeedbackButton? PrimaryButton =>
        buttons.Children.OfType<FeedbackButton>().LastOrDefault();

    private void Refresh()
    {
        tags.Children.Clear();
        foreach (var tag in FeedbackNames.AllTags)
            tags.Children.Add(FeedbackButton.ForTag(tag, draft.Tags.Contains(tag), theme, () =>
            {
                // Toggles membership: Remove returns false when the tag was not selected, and only
                // then is the tag added.
                if (!draft.Tags.Remove(tag)) draft.Tags.Add(tag);
                Refresh();
            }));

        // The draft's NeedsEmail picks both this text and the primary button's label, which keeps
        // the two in step.
        smallPrint.Text = draft.NeedsEmail
            ? "Opens an email to support@petcompanion.example. Nothing is sent until you send it there."
            : "Sends only the rating and the tags you pick. No text.";

        buttons.Children.Clear();
        buttons.Children.Add(FeedbackButton.Quiet("Not now", () => act(new ReplyAction.CloseForm())));
        buttons.Children.Add(FeedbackButton.Primary(
            draft.NeedsEmail ? "Write email" : "Send",
            draft.CanSubmit, theme, () => act(new ReplyAction.Submit(draft))));
    }
}
