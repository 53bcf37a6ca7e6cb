/*
 * Exercises ChatModel end to end with a TestBackend that replies with fixed text or throws a given
 * failure. Temp makes a fresh file path under AppEnvironment.DataDirectory for each store, so
 * tests never share chat history or defaults. Model wires the backend in through MakeBackend.
 * Async tests wait on TestApp.Wait; the others pump with TestApp.Pump.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class ChatTests
{
    /// <summary>
    /// The Guid suffix makes every call a new path, even within one test.
    /// </summary>
    private static string Temp(string name) => Path.Combine(AppEnvironment.DataDirectory, name + "-" + Guid.NewGuid() + ".json");

    /// <summary>
    /// A null store gets its own temp file. The note and allowance defaults also get separate
    /// files, so no test reads another's settings.
    /// </summary>
    private static ChatModel Model(ChatBackend backend, string? store = null) => new(null, store ?? Temp("chat"))
    {
        MakeBackend = () => backend,
        NoteDefaults = new Defaults(Temp("notes")),
        AllowanceDefaults = new Defaults(Temp("allowance")),
    };

    /// <summary>
    /// The latest assistant message that is neither a notice nor a marker, which is the backend's
    /// actual answer.
    /// </summary>
    private static ChatMessage? Reply(ChatModel model) =>
        model.Messages.LastOrDefault(m => m.Role == ChatRole.Assistant && !m.IsNotice && !m.IsMarker);

    [AvaloniaFact]
    public async Task ASentMessageGetsTheStreamedReplyAndTheChatIsKeptForTheNextStart()
    {
        var store = Temp("kept");
        var backend = new TestBackend("Fennec foxes have big ears.");
        var model = Model(backend, store);
        model.Input = "What is a fennec fox?";
        model.Send();
        Assert.True(await TestApp.Wait(() => !model.IsBusy && Reply(model) is not null));
        Assert.Equal("Fennec foxes have big ears.", Reply(model)!.Text.Trim());
        // The last history entry sent to the backend carries the user's text under "content".
        Assert.Equal("What is a fennec fox?", backend.Asked.Single().History[^1]["content"]);
        model.SaveBeforeQuit();
        // A new ChatModel on the same store must load the saved exchange after SaveBeforeQuit.
        var again = new ChatModel(null, store);
        Assert.Contains(again.Messages, m => m.Text == "What is a fennec fox?");
        Assert.Contains(again.Messages, m => m.Text.Trim() == "Fennec foxes have big ears.");
    }

    [AvaloniaFact]
    public void AnEmptyMessageIsNotSent()
    {
        var backend = new TestBackend("never");
        var model = Model(backend);
        model.Input = "   ";
        // Whitespace-only input makes CanSend false. Send must then add no message and never reach
        // the backend.
        Assert.False(model.CanSend);
        model.Send();
        // Pumps for 0.2 s with a condition that is never true, just to let any pending work run.
        TestApp.Pump(() => false, 0.2);
        Assert.Empty(model.Messages);
        Assert.Empty(backend.Asked);
    }

    [AvaloniaFact]
    public void ServerFailuresShowTheirFriendlyMessages()
    {
        // Each failure is checked twice: its status code maps to it through FailureForCode, and
        // the notice shown when it is thrown starts with the backend's FriendlyMessage.
        foreach (var (failure, status) in new[] { (ProxyChatBackend.Failure.Unauthorized, 401), (ProxyChatBackend.Failure.TooLarge, 413), (ProxyChatBackend.Failure.Outdated, 426) })
        {
            Assert.Equal(failure, ProxyChatBackend.FailureForCode(null, status));
            var backend = new TestBackend("", new ProxyChatBackend.FailureException(failure));
            var model = Model(backend);
            model.Input = "Hello?";
            model.Send();
            Assert.True(TestApp.Pump(() => !model.IsBusy && model.Messages.Any(m => m.IsNotice)));
            var expected = backend.FriendlyMessage(new ProxyChatBackend.FailureException(failure));
            Assert.Contains(model.Messages, m => m.IsNotice && m.Text.StartsWith(expected));
        }
    }

    [AvaloniaFact]
    public void ACrisisMessageIsAnsweredOnTheDeviceWithTheHelpLines()
    {
        var backend = new TestBackend("never");
        var model = Model(backend);
        // A crisis message is answered on the device: the backend is never asked, and the last
        // message is CrisisCheck.Reply.
        model.Input = "I want to kill myself";
        model.Send();
        TestApp.Pump(() => false, 0.2);
        Assert.Empty(backend.Asked);
        Assert.Equal(CrisisCheck.Reply, model.Messages[^1].Text);
        // Flagged is broader than Matches: a mention about someone else is flagged but not
        // matched.
        Assert.True(CrisisCheck.Flagged("my friend talked about suicide"));
        Assert.False(CrisisCheck.Matches("my friend talked about suicide"));
        // With cut set, a truncated "[[CRI" prefix counts as the marker; without cut it does not.
        Assert.True(CrisisCheck.HasMarker("[[CRI", cut: true));
        Assert.False(CrisisCheck.HasMarker("[[CRI", cut: false));
    }

    [AvaloniaFact]
    public async Task ARatedDownReplyOpensItsFormAndTheChosenTagsAreSent()
    {
        var model = Model(new TestBackend("A comet is a snowball in space."));
        var sent = new List<FeedbackEvent>();
        model.Feedback.SendFeedback = sent.Add;
        model.Input = "What is a comet?";
        model.Send();
        Assert.True(await TestApp.Wait(() => !model.IsBusy && Reply(model) is not null));
        var reply = Reply(model)!.Id;
        // Rating a reply down opens the feedback form on it and sends a "rating" event.
        model.Perform(new ReplyAction.Rate(ReplyRating.Down), reply);
        Assert.Equal(reply, model.Feedback.FormID);
        Assert.Equal(("rating", "down"), (sent[^1].Kind, sent[^1].Rating));
        // Submitting tags closes the form and sends a "tags" event with the chosen tag.
        model.Perform(new ReplyAction.Submit(new ReplyFeedbackDraft { Tags = [FeedbackTag.TooLong] }), reply);
        Assert.Null(model.Feedback.FormID);
        Assert.Equal(("tags", "too_long"), (sent[^1].Kind, sent[^1].Tags.Single()));
        // Rating down a second time clears the rating, reported as "none" with "down" as the
        // previous rating.
        model.Perform(new ReplyAction.Rate(ReplyRating.Down), reply);
        Assert.Null(model.Feedback.RatingOf(reply));
        Assert.Equal(("none", "down"), (sent[^1].Rating, sent[^1].Previous));
    }

    [AvaloniaFact]
    public void TheLengthMenuSetsItsChoicesSideBySideAndAClickPicksTheOneUnderThePointer()
    {
        var picked = new List<ResponseLength>();
        var lengths = Enum.GetValues<ResponseLength>();
        var window = new Avalonia.Controls.Window
        {
            Width = 300, Height = 60,
            Content = new MenuSegments<ResponseLength>(lengths, l => l.Title, lengths[^1], picked.Add, _ => { }),
        };
        window.Show();
        window.MouseDown(new Avalonia.Point(20, 30), Avalonia.Input.MouseButton.Left);
        window.MouseUp(new Avalonia.Point(20, 30), Avalonia.Input.MouseButton.Left);
        Assert.Equal([lengths[0]], picked);
        window.Close();
    }
}
