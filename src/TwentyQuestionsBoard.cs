/*
 * Renders a twenty-questions session as an Avalonia view tree that is rebuilt only when a
 * composite key of the session's state changes. Session property changes and theme changes both go
 * through Refresh. Refresh compares the key, and calls Rebuild if it differs. Either way, it then
 * syncs the secret text box, the skip/tell label and the focus request without rebuilding. Rebuild
 * clears the content panel and picks one layout per stage, reusing the single secret field. The
 * tell button reference is only set while the give-up layout is shown.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

public sealed class TwentyQuestionsBoard : Panel
{
    /// <summary>
    /// Source of all displayed state; every button callback writes back into it, and its
    /// PropertyChanged event drives Refresh.
    /// </summary>
    private readonly TwentyQuestionsSession session;
    /// <summary>
    /// The only child cleared on each rebuild; the board itself keeps just this one panel.
    /// </summary>
    private readonly Panel content = new() { Margin = new Thickness(20) };
    /// <summary>
    /// Created once in the constructor and placed again by every give-up layout instead of being
    /// recreated per rebuild.
    /// </summary>
    private readonly QuizField secretField;
    /// <summary>
    /// Key of the tree currently shown. Key() always joins five parts with separators, so it never
    /// equals an empty string, and clearing this forces the next Refresh to rebuild.
    /// </summary>
    private string shownKey = "";
    /// <summary>
    /// Last FocusToken value acted on, so each new token is handled once.
    /// </summary>
    private int shownFocus;

    // The skip / tell button swaps its label as the typed secret changes.
    private PixelLabelButton? tell;

    public TwentyQuestionsBoard(TwentyQuestionsSession session)
    {
        this.session = session;
        // The board takes its fixed size from the session's arena and clips anything drawn past
        // it.
        Width = session.Arena.Width;
        Height = session.Arena.Height;
        ClipToBounds = true;
        Background = PixelPaint.Brush(Arcade.Paper);

        // The change callback writes to the session only when the text really differs, so echoing
        // the same text back causes no extra MarkChanged. The second callback triggers the same
        // RevealSecret as the tell button.
        secretField = new QuizField("What you were thinking of (optional)",
            text => { if (session.TypedSecret != text) { session.TypedSecret = text; session.MarkChanged(); } },
            () => session.RevealSecret()) { Width = 360 };

        Children.Add(content);

        // Any session change, including ones that do not alter the key, still reaches Refresh so
        // the text box, label and focus stay in sync.
        session.PropertyChanged += (_, _) => Refresh();
        AttachedToVisualTree += (_, _) =>
        {
            // The paper colour is re-read on attach because the theme may have changed while the
            // board was off screen and unsubscribed.
            Background = PixelPaint.Brush(Arcade.Paper);
            ArcadeTheme.Changed += Restyle;
            Refresh();
        };
        // Paired with the subscription above, so Restyle runs only while the board is in the
        // visual tree.
        DetachedFromVisualTree += (_, _) => ArcadeTheme.Changed -= Restyle;
        // Builds the first view at once, before the board is attached.
        Refresh();
    }

    public QuizField SecretField => secretField;

    private void Restyle()
    {
        Background = PixelPaint.Brush(Arcade.Paper);
        // The key alone would not change on a theme switch, so without this reset the old colours
        // would stay.
        shownKey = ""; // force a rebuild in the new colours.
        secretField.Recolor();
        Refresh();
    }

    // Changes whenever the buddy should *say* something new, not on every
    // settings write, or the question could be rewritten out from under the
    // player mid-read.
    private string Key()
    {
        // Failed, Asking and Guess include their text, so a new question or guess rebuilds even
        // when the other parts match. Every other stage contributes only its type name.
        var stage = session.Stage switch
        {
            TwentyQuestionsSession.QuestionStage.Failed failed => "failed:" + failed.Message,
            TwentyQuestionsSession.QuestionStage.Asking asking => "asking:" + asking.Text,
            TwentyQuestionsSession.QuestionStage.Guess guess => "guess:" + guess.Text,
            _ => session.Stage.GetType().Name,
        };
        // For example, asking "Is it alive?" while playing with 3 answers gives "asking:Is it
        // alive?", Playing, 3, False, False joined by U+0001. TypedSecret and FocusToken are left
        // out so typing never triggers a rebuild.
        return string.Join("\u0001", stage, session.Phase, session.History.Count, session.CanRetry, session.IsUnavailable);
    }

    private void Refresh()
    {
        // When the phase is not Playing, the content is still built but drawn fully transparent.
        content.Opacity = session.Phase == GamePhase.Playing ? 1.0 : 0.0;

        var key = Key();
        if (key != shownKey)
        {
            shownKey = key;
            Rebuild();
        }

        // Never rewrite the text box under someone who is typing in it.
        if (secretField.Text != session.TypedSecret)
        {
            secretField.Text = session.TypedSecret;
        }
        // Reaches the label by walking the tell button's child. This works only when that child is
        // a Panel whose first child is a PixelText; otherwise the label is left as is. tell is
        // null outside the give-up layout.
        if (tell?.Child is Panel panel && panel.Children is { Count: > 0 } &&
            panel.Children[0] is PixelText label)
        {
            // "Skip" while nothing is typed, "Tell" plus the pet's name once any text is present.
            var next = session.TypedSecret.Length == 0 ? "Skip" : "Tell " + PetName.Current;
            if (label.Text != next)
            {
                label.Text = next;
            }
        }

        // The token is recorded even outside the give-up stage, so an old request cannot later
        // move focus into the field.
        if (session.FocusToken != shownFocus)
        {
            shownFocus = session.FocusToken;
            if (session.Stage is TwentyQuestionsSession.QuestionStage.GiveUp)
            {
                secretField.FocusSoon();
            }
        }
    }

    private void Rebuild()
    {
        // The reused field is detached before the old tree is cleared. tell is reset so Refresh
        // stops updating a button from the discarded tree.
        secretField.Detach();
        tell = null;
        content.Children.Clear();

        // Loading and Won put a blank 50-high panel where the buttons would go. Failed shows a
        // standalone message without progress when the session is unavailable. The default arm
        // covers GiveUp and any other stage.
        Control view = session.Stage switch
        {
            TwentyQuestionsSession.QuestionStage.Intro => Intro(),
            TwentyQuestionsSession.QuestionStage.Loading => Playing(ThinkingBubble(), new Panel { Height = 50 }),
            TwentyQuestionsSession.QuestionStage.Failed failed => session.IsUnavailable
                ? Unavailable(failed.Message)
                : Playing(Speech(failed.Message), FailControls()),
            TwentyQuestionsSession.QuestionStage.Asking asking => Playing(Speech(asking.Text), AnswerControls()),
            TwentyQuestionsSession.QuestionStage.Guess guess => Playing(Speech(guess.Text, "My guess", highlight: true), GuessControls()),
            TwentyQuestionsSession.QuestionStage.Won => Playing(
                Speech("I knew it. Read your mind.", "Got it", highlight: true), new Panel { Height = 50 }),
            _ => GiveUp(),
        };

        content.Children.Add(view);
    }

    /// <summary>
    /// Cell sets the buddy's drawing scale (6 on centred screens, 5 beside a bubble); the pose
    /// comes from the session at build time.
    /// </summary>
    private QuizBuddy Buddy(double cell) => new(session, cell, session.Pose)
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static PixelButton Pill(string title, string key, PixelButtonTone tone, System.Action action)
    {
        // Good and Bad buttons get paper-coloured text; other tones use ink and soft ink.
        var dark = tone == PixelButtonTone.Good || tone == PixelButtonTone.Bad;
        var name = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        name.Children.Add(new PixelText(title, 2, dark ? ArcadeColor.Paper : ArcadeColor.Ink) { HorizontalAlignment = HorizontalAlignment.Center });
        name.Children.Add(new PixelText(key, 1.5, dark ? ArcadeColor.Paper : ArcadeColor.InkSoft) { HorizontalAlignment = HorizontalAlignment.Center });
        var content = new Panel { Height = 50 };
        content.Children.Add(name);

        // Tag carries the visible title; the key letter is drawn only as a small hint beneath it.
        return new PixelButton(content, PixelButtonKind.Choice, tone, scale: 2, action: action)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Tag = title,
        };
    }

    private Control Intro()
    {
        // The pet's name is read when the intro is built, so the text changes only on a rebuild.
        var blurb = QuizText.Body(
            "An animal, a food, a place, a famous person. Keep it to yourself. " + PetName.Current + " gets 20 yes or no questions to guess it.",
            13, FontWeight.Normal, ArcadeColor.InkSoft, TextAlignment.Center);
        blurb.MaxWidth = 460;
        blurb.HorizontalAlignment = HorizontalAlignment.Center;

        return new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Buddy(6),
                new PixelText("Think of anything at all", 3, ArcadeColor.Ink) { HorizontalAlignment = HorizontalAlignment.Center },
                blurb,
                new PixelLabelButton("I've got one", scale: 2, action: session.Begin20)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
    }

    private Control Unavailable(string message)
    {
        var text = QuizText.Body(message, 13, FontWeight.Medium, ArcadeColor.Ink, TextAlignment.Center);
        text.MaxWidth = 420;
        text.HorizontalAlignment = HorizontalAlignment.Center;

        return new StackPanel
        {
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Buddy(6),
                text,
            },
        };
    }

    // Progress, then the buddy with the question, then the answers.
    private Control Playing(Control bubble, Control controls)
    {
        var stack = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(ProgressBar());

        var scene = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Height = 150,
        };
        scene.Children.Add(Buddy(5));
        bubble.VerticalAlignment = VerticalAlignment.Center;
        scene.Children.Add(bubble);
        stack.Children.Add(scene);

        stack.Children.Add(controls);

        // History is appended only when at least one question has been answered.
        if (HistoryList() is { } history)
        {
            stack.Children.Add(history);
        }
        return stack;
    }

    private Control ProgressBar()
    {
        // Clamped so the count never passes 20. For example, TurnNumber 7 gives "Question 7 of 20"
        // and a bar at 0.35, while 23 gives 20 and a full bar.
        var asked = System.Math.Min(20, session.TurnNumber);
        var dock = new DockPanel { LastChildFill = true };

        var label = new PixelText($"Question {asked} of 20", 1.5, ArcadeColor.InkSoft)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        DockPanel.SetDock(label, Dock.Left);
        dock.Children.Add(label);

        // As the last child with LastChildFill, the bar takes all width the label leaves.
        dock.Children.Add(new PixelBar(asked / 20d, ArcadeColor.Ink) { Height = 12, VerticalAlignment = VerticalAlignment.Center });
        return dock;
    }

    private static Control Speech(string text, string? label = null, bool highlight = false)
    {
        var column = new StackPanel { Spacing = 8, Width = 420 };
        if (label is not null)
        {
            column.Children.Add(new PixelText(label, 1.5, ArcadeColor.InkSoft));
        }
        var body = QuizText.Body(text, 15, FontWeight.Medium, ArcadeColor.Ink);
        // Long text is capped at four lines with an ellipsis, so it stays inside the 150-high
        // scene row.
        body.MaxLines = 4;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        column.Children.Add(body);

        // Highlighted bubbles (guesses and the win) are gold; questions and errors are sky.
        return new PixelBubble(
            column,
            highlight ? ArcadeColor.Gold : ArcadeColor.Sky,
            Edge.Leading);
    }

    // A speech bubble with "…" in it, for when the buddy is thinking rather than
    // asking.
    private static Control ThinkingBubble()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 6),
        };
        row.Children.Add(new ThinkingDots(8) { VerticalAlignment = VerticalAlignment.Center });
        var text = QuizText.Body("Hmm, let me think…", 15, FontWeight.Medium, ArcadeColor.InkSoft);
        // No wrapping keeps the thinking row a single line next to the dots.
        text.TextWrapping = TextWrapping.NoWrap;
        text.Margin = new Thickness(4, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);

        return new PixelBubble(row, ArcadeColor.BevelLight, Edge.Leading);
    }

    private Control Row(params Control[] items)
    {
        // One equal star column per item. Four answer pills each get a quarter of the width, and
        // two guess pills get half each.
        var grid = new Grid { ColumnSpacing = 8, Height = 52 };
        for (var item = 0; item < items.Length; item++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(items[item], item);
            grid.Children.Add(items[item]);
        }
        return grid;
    }

    /// <summary>
    /// Answers go to the session as indexes 0 to 3 in the order Yes, No, Sort of, Don't know. This
    /// class binds no keys; the letters are labels only.
    /// </summary>
    private Control AnswerControls() => Row(
        Pill("Yes", "Y", PixelButtonTone.Good, () => session.Answer(0)),
        Pill("No", "N", PixelButtonTone.Bad, () => session.Answer(1)),
        Pill("Sort of", "S", PixelButtonTone.Normal, () => session.Answer(2)),
        Pill("Don't know", "D", PixelButtonTone.Normal, () => session.Answer(3)));

    private Control GuessControls() => Row(
        Pill("Correct", "Y", PixelButtonTone.Good, () => session.JudgeGuess(true)),
        Pill("Nope, keep going", "N", PixelButtonTone.Bad, () => session.JudgeGuess(false)));

    private Control FailControls()
    {
        // Retry appears only when the session allows it; otherwise the row is an empty 50-high
        // spacer.
        var row = new Panel { Height = 50 };
        if (session.CanRetry)
        {
            row.Children.Add(new PixelLabelButton(
                "Retry", PixelButtonKind.Primary, 2, 160, session.Retry)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return row;
    }

    // The last few questions, newest at the top, each with the answer it got.
    private Control? HistoryList()
    {
        // The index is paired before TakeLast, so the numbers reflect each turn's place in the
        // full history. With six turns, the rows show 6, 5, 4, 3.
        var last = session.History
            .Select((turn, index) => (turn, index))
            .TakeLast(4)
            .Reverse()
            .ToList();

        if (last.Count == 0)
        {
            // Null tells Playing to add no divider or list.
            return null;
        }

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new PixelRule(null, dotted: true));

        foreach (var (turn, index) in last)
        {
            var row = new DockPanel { LastChildFill = true };

            var number = new PixelText($"{index + 1}", 1.5, ArcadeColor.InkSoft)
            {
                Width = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            DockPanel.SetDock(number, Dock.Left);
            row.Children.Add(number);

            // The answer text is docked right before the question is added, so the question fills
            // what remains and trims with an ellipsis.
            var badge = new PixelText(turn.Answer, 1.5, ColorFor(turn.Answer))
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);

            var text = QuizText.Body(turn.Text, 13, FontWeight.Normal, ArcadeColor.Ink);
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);

            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Prefix match, ordinal and case-sensitive: "Yes" maps to Good, "No" to Bad, and anything
    /// else, such as "Sort of", to soft ink.
    /// </summary>
    public static ArcadeColor ColorFor(string answer) => answer switch
    {
        _ when answer.StartsWith("Yes", System.StringComparison.Ordinal) => ArcadeColor.Good,
        _ when answer.StartsWith("No", System.StringComparison.Ordinal) => ArcadeColor.Bad,
        _ => ArcadeColor.InkSoft,
    };

    /// <summary>
    /// The tell button is assigned inline while the tree is built, so later Refresh calls can
    /// relabel it as the secret is typed.
    /// </summary>
    private Control GiveUp() => new StackPanel
    {
        Spacing = 16,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            Buddy(6),
            new PixelText("I give up. What was it?", 3, ArcadeColor.Ink) { HorizontalAlignment = HorizontalAlignment.Center },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    secretField,
                    (tell = new PixelLabelButton(
                        session.TypedSecret.Length == 0 ? "Skip" : "Tell " + PetName.Current,
                        scale: 2,
                        action: session.RevealSecret)
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                    }),
                },
            },
        },
    };
}
