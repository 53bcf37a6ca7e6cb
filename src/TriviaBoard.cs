/*
 * Shows the trivia game as a panel whose one child view is rebuilt from the session's current
 * stage, while lighter updates go to a few controls it keeps references to. Refresh is the single
 * update path: the session's PropertyChanged, theme changes and attaching to the visual tree all
 * call it. Refresh builds a key from the stage and session data and calls Rebuild only when that
 * key differs from the one last shown. It then updates the timer bar, the Quiz me button, the
 * topic text and the focus request. Rebuild chooses a view builder by stage; Quiz composes Header,
 * Answers (one AnswerButton per choice) and, once a choice exists, Reveal.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The trivia game screen: topic picker, loading, failure and question views, rebuilt whenever
/// the session's stage changes.
/// </summary>
public sealed class TriviaBoard : Panel
{
    /// <summary>
    /// All game state is read from the session; the board itself caches only the last key and focus
    /// token it acted on.
    /// </summary>
    readonly TriviaSession session;
    /// <summary>Holds the playing interface; hidden while no game is being played.</summary>
    readonly Panel content = new() { Margin = new Thickness(20) };

    /// <summary>
    /// Created once and reused across rebuilds, so its text and callbacks survive stage changes;
    /// Rebuild detaches it before a new picker adds it again.
    /// </summary>
    readonly QuizField topicField;
    /// <summary>
    /// The key of the view now on screen; Refresh rebuilds whenever a freshly built key differs
    /// from it.
    /// </summary>
    string shownKey = "";
    /// <summary>
    /// The last session FocusToken handled, so each new token triggers at most one focus request.
    /// </summary>
    int shownFocus;

    // Per-question controls the ticking refresh writes to. Null whenever their stage is not on screen.
    // The Quiz me button, enabled only while a custom topic has been typed.
    PixelBar? clock;
    PixelLabelButton? quizMe;

    public TriviaBoard(TriviaSession session)
    {
        this.session = session;
        Width = session.Arena.Width;
        Height = session.Arena.Height;
        ClipToBounds = true;
        // The text callback writes CustomTopic and calls MarkChanged only when the text actually
        // differs. Refresh copies the session value back into the field only when they differ.
        // Together these two checks stop an edit from bouncing between the field and the session.
        topicField = new QuizField(
            "Or type any topic, like \"cats in history\"",
            text => { if (session.CustomTopic != text) { session.CustomTopic = text; session.MarkChanged(); } },
            session.SubmitCustom);
        Background = PixelPaint.Brush(Arcade.Paper);
        Children.Add(content);
        // Every session property change lands here; the key comparison keeps most of them to the
        // cheap per-tick updates.
        session.PropertyChanged += (_, _) => Refresh();
        // Restyle is subscribed only while the board is attached, and the background is read again
        // on attach, so a theme change made while detached still shows.
        AttachedToVisualTree += (_, _) =>
        {
            Background = PixelPaint.Brush(Arcade.Paper);
            ArcadeTheme.Changed += Restyle;
            Refresh();
        };
        DetachedFromVisualTree += (_, _) => ArcadeTheme.Changed -= Restyle;
        // Builds the first view immediately, before the board is attached anywhere.
        Refresh();
    }

    /// <summary>Keyboard focus for the open topic box, grabbed once a beat after the picker shows.</summary>
    public QuizField TopicField => topicField;

    void Restyle()
    {
        Background = PixelPaint.Brush(Arcade.Paper);
        shownKey = ""; // Refresh keeps a question on screen; the colours it drew it with are not the live ones
        // The topic field outlives rebuilds, so it needs its own recolour rather than being
        // recreated.
        topicField.Recolor();
        Refresh();
    }

    // Rebuild whenever the stage's identity or data changes, not on every ask. Retry availability is part of the key too: a failure that can be retried keeps its message, so the message alone would leave the Retry button off the screen.
    string Key()
        => string.Join("\u0001",
            session.Stage switch
            {
                TriviaSession.TriviaStage.Failed f => "failed:" + f.Message,
                TriviaSession.TriviaStage.Revealed r => "revealed:" + r.Choice,
                _ => session.Stage.GetType().Name,
            },
            session.Phase, session.Index, session.Correct, session.VoidedIndex, session.CanRetry, session.Questions.Count, session.Topic, session.IsUnavailable);

    void Refresh()
    {
        // The playing interface is hidden by opacity rather than removed, so the built view stays
        // in place.
        content.Opacity = session.Phase == GamePhase.Playing ? 1 : 0;
        var key = Key();
        if (key != shownKey)
        {
            shownKey = key;
            Rebuild();
        }
        if (clock is not null)
        {
            // The bar shows the remaining fraction of the answer time. For example, 7 of 20
            // seconds gives 0.35; that is not above 0.35, so the bar turns red.
            var left = session.TimeLeft / session.AnswerTime;
            clock.Fill = (Paint)(left > 0.35 ? ArcadeColor.Ink : ArcadeColor.Red);
            clock.Value = left;
        }
        // Only spaces are trimmed, so a topic of nothing but spaces keeps Quiz me disabled.
        if (quizMe is not null) quizMe.IsEnabled = session.CustomTopic.Trim(' ').Length > 0;
        if (topicField.Text != session.CustomTopic) topicField.Text = session.CustomTopic;
        // A new token is consumed even when the picker is not showing; in that case no focus
        // happens.
        if (session.FocusToken != shownFocus)
        {
            shownFocus = session.FocusToken;
            if (session.Stage is TriviaSession.TriviaStage.Picking) topicField.FocusSoon();
        }
        InvalidateVisual();
    }

    void Rebuild()
    {
        // Order matters here. The shared field leaves its old parent, and the per-question
        // references are cleared, before any builder runs. Without this, Refresh could keep
        // writing to a timer bar that is no longer on screen.
        topicField.Detach();
        clock = null;
        quizMe = null;
        content.Children.Clear();
        // Any stage not named here, including asking, gets the question view with no choice made.
        Control view = session.Stage switch
        {
            TriviaSession.TriviaStage.Picking => Picker(),
            TriviaSession.TriviaStage.Loading => Loading(),
            TriviaSession.TriviaStage.Failed f => Failure(f.Message),
            TriviaSession.TriviaStage.Revealed r => Quiz(r.Choice),
            _ => Quiz(null),
        };
        content.Children.Add(view);
    }

    QuizBuddy Buddy(double cell) => new(session, cell, session.Pose, session.Hop);

    /// <summary>
    /// With a width, the label is set 32 narrower than that width; Quiz passes 490, giving 458.
    /// Without a width, the label is capped at 420.
    /// </summary>
    static Control Bubble(string text, double? width = null)
    {
        var label = QuizText.Body(text, 15, FontWeight.Medium, (Paint)ArcadeColor.Ink);
        if (width is double w) label.Width = w - 32;
        else label.MaxWidth = 420;
        return new PixelBubble(label, (Paint)ArcadeColor.BevelLight) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>What you see before a game starts: who's asking, the quick topics, and a box for your own.</summary>
    Control Picker()
    {
        var stack = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center };

        var hello = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        hello.Children.Add(Buddy(4));
        hello.Children.Add(Bubble("Pick a topic and I'll write five questions."));
        stack.Children.Add(hello);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        // Chips fill the grid four per row; the sixth chip (i = 5) lands in column 1 of row 1.
        for (var i = 0; i < TriviaSession.Chips.Length; i++)
        {
            var title = TriviaSession.Chips[i];
            // The "Surprise me" chip is labelled Random, but Pick still receives the original
            // title.
            var chip = new PixelButton(
                new PixelText(title == "Surprise me" ? "Random" : title, 2, (Paint)ArcadeColor.Ink)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4),
                },
                PixelButtonKind.Plain,
                PixelButtonTone.Normal,
                2,
                () => session.Pick(title))
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = title, // Test automation finds a chip by what it picks, not its display wording.
            };
            Grid.SetColumn(chip, i % 4);
            Grid.SetRow(chip, i / 4);
            grid.Children.Add(chip);
        }
        stack.Children.Add(grid);

        var box = new DockPanel { LastChildFill = true };
        // Kept in a field so Refresh can enable it as the topic text changes. The field's own
        // submit callback calls the same SubmitCustom.
        quizMe = new PixelLabelButton("Quiz me", PixelButtonKind.Primary, 2, null, session.SubmitCustom)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(quizMe, Dock.Right);
        box.Children.Add(quizMe);
        // Added last so that, with LastChildFill, the text box takes whatever width the button
        // leaves.
        box.Children.Add(topicField);
        stack.Children.Add(box);

        return stack;
    }

    Control Loading()
    {
        var stack = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var buddy = Buddy(6);
        // The figure is sized to the buddy, so the bubble's top-right alignment and its 52-right,
        // 16-up shift place it relative to the pet.
        var figure = new Panel { Width = buddy.Width, Height = buddy.Height, HorizontalAlignment = HorizontalAlignment.Center };
        figure.Children.Add(buddy);
        var bubble = new PixelBubble(new ThinkingDots(), (Paint)ArcadeColor.BevelLight, Edge.Bottom)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new TranslateTransform(52, -16),
        };
        figure.Children.Add(bubble);
        stack.Children.Add(figure);
        stack.Children.Add(new PixelText($"{PetName.Current} is writing questions about {session.Topic}…", 2, (Paint)ArcadeColor.Ink, 520, HorizontalAlignment.Center)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new PixelText("This takes a few seconds", 1.5, (Paint)ArcadeColor.InkSoft)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new PixelLabelButton("◂ Other topic", PixelButtonKind.Secondary, 2, null, session.BackToTopics)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return stack;
    }

    Control Failure(string message)
    {
        var stack = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var buddy = new Panel();
        buddy.Children.Add(Buddy(5));
        buddy.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(buddy);
        var text = QuizText.Body(message, 13, FontWeight.Medium, (Paint)ArcadeColor.Ink, TextAlignment.Center);
        text.MaxWidth = 420;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(text);
        // When the service is unavailable, neither button appears and only the message shows.
        // Retry is offered only when the session allows it.
        if (!session.IsUnavailable)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Children.Add(new PixelLabelButton("◂ Other topic", PixelButtonKind.Secondary, 2, null, session.BackToTopics));
            if (session.CanRetry) row.Children.Add(new PixelLabelButton("Retry", PixelButtonKind.Primary, 2, null, session.Retry));
            stack.Children.Add(row);
        }
        return stack;
    }

    Control Quiz(int? chosen)
    {
        var question = session.Current;
        // With no current question, an empty panel stands in rather than a partial view.
        if (question is null) return new Panel();

        var stack = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
        stack.Children.Add(Header());

        var ask = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var buddy = Buddy(4);
        buddy.VerticalAlignment = VerticalAlignment.Center;
        ask.Children.Add(buddy);
        ask.Children.Add(Bubble(question.Text, 490));
        stack.Children.Add(ask);

        stack.Children.Add(Answers(question, chosen));
        // The reveal row appears only once a choice, or a timeout, has been recorded.
        if (chosen is int c) stack.Children.Add(Reveal(question, c));
        return stack;
    }

    Control Header()
    {
        var bar = new DockPanel { LastChildFill = false };
        var topic = new PixelText($"{session.ShortTopic}  ·  {session.Difficulty}", 1.5, (Paint)ArcadeColor.InkSoft, 300)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(topic, Dock.Left);
        bar.Children.Add(topic);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // The timer exists only while asking. Otherwise a spacer of the same size keeps the score
        // text from shifting.
        if (session.Stage is TriviaSession.TriviaStage.Asking)
        {
            var left = session.TimeLeft / session.AnswerTime;
            clock = new PixelBar(left, (Paint)(left > 0.35 ? ArcadeColor.Ink : ArcadeColor.Red))
            {
                Width = 100,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            right.Children.Add(clock);
        }
        else right.Children.Add(new Panel { Width = 100, Height = 12 });
        right.Children.Add(new PixelText($"{session.Correct} correct", 1.5, (Paint)ArcadeColor.InkSoft) { VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        return bar;
    }

    Control Answers(TriviaSession.Question question, int? chosen)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        // Choices fill two columns; choice 3 lands in column 1 of row 1.
        for (var i = 0; i < question.Choices.Length; i++)
        {
            var button = AnswerButton(question, i, chosen);
            Grid.SetColumn(button, i % 2);
            Grid.SetRow(button, i / 2);
            grid.Children.Add(button);
        }
        return grid;
    }

    Control AnswerButton(TriviaSession.Question question, int choice, int? chosen)
    {
        string[] letters = ["A", "B", "C", "D"];
        var letter = letters[choice];
        var correct = choice == question.Answer;
        var mine = chosen is int c2 && choice == c2;
        var judged = chosen is not null;
        // Before an answer, every button is Normal. After one, the correct choice is Good, the
        // player's wrong pick is Bad and the rest are Muted. For example, with answer 2 and pick
        // 1, B is Bad and C is Good. A negative chosen value marks only the correct one.
        var tone = judged
            ? correct ? PixelButtonTone.Good : mine ? PixelButtonTone.Bad : PixelButtonTone.Muted
            : PixelButtonTone.Normal;
        var marked = tone is PixelButtonTone.Good or PixelButtonTone.Bad;

        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(12, 0), Height = 50 };
        var tag = new PixelText(letter, 2, (Paint)(marked ? ArcadeColor.Panel : ArcadeColor.InkSoft))
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        DockPanel.SetDock(tag, Dock.Left);
        row.Children.Add(tag);
        if (judged && (correct || mine))
        {
            var mark = new PixelText(correct ? "✓" : "x", 2, (Paint)ArcadeColor.OnAccent)
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(mark, Dock.Right);
            row.Children.Add(mark);
        }
        var label = QuizText.Body(question.Choices[choice], 13, FontWeight.Medium, (Paint)(marked ? ArcadeColor.Panel : ArcadeColor.Ink));
        label.MaxLines = 2;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        // Once judged, the button stops taking hits, so a second click cannot reach Answer.
        return new PixelButton(row, PixelButtonKind.Choice, tone, 2, () => session.Answer(choice))
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = !judged,
            Tag = choice, // stable hooks for test automation
        };
    }

    Control Reveal(TriviaSession.Question question, int chosen)
    {
        var got = chosen == question.Answer;
        // Decides whether the forward button leads to the results or to the next question.
        var isLast = session.Index + 1 >= session.Questions.Count;

        var view = new StackPanel { Spacing = 8 };
        view.Children.Add(new PixelRule(null, true, 2));

        var line = new DockPanel { LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        buttons.VerticalAlignment = VerticalAlignment.Center;
        // Voiding is offered only for a real wrong pick not yet voided. Timeouts carry a negative
        // choice and are excluded.
        if (!got && chosen >= 0 && !session.Voided)
        {
            buttons.Children.Add(new PixelLabelButton("Bad question?", PixelButtonKind.Danger, 2, null, session.VoidQuestion)
            {
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        buttons.Children.Add(new PixelLabelButton(isLast ? "Results" : "Next ▸", PixelButtonKind.Primary, 2, null, session.Next)
        {
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(buttons, Dock.Right);
        line.Children.Add(buttons);

        var voided = session.VoidedIndex == session.Index;
        // Checks run in order, so a correct answer reads Correct even if the question was voided,
        // and a timeout outranks a refund.
        var verdict = got ? "Correct" : chosen < 0 ? "Time's up" : voided ? "Point refunded" : "Not quite";
        var fact = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        // Both a correct answer and a refunded point are shown in green.
        fact.Children.Add(new PixelText(verdict, 2, (Paint)(got || voided ? ArcadeColor.Emerald : ArcadeColor.Red)));
        // Questions with an empty fact show only the verdict.
        if (question.Fact.Length > 0)
        {
            var text = QuizText.Body(question.Fact, 13, FontWeight.Regular, (Paint)ArcadeColor.Ink);
            text.MaxLines = 3;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            fact.Children.Add(text);
        }
        line.Children.Add(fact);
        view.Children.Add(line);
        return view;
    }
}
