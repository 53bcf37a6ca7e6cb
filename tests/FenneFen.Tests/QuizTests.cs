/*
 * Tests trivia parsing and play, using a TestBackend that streams a canned JSON reply, so no real
 * chat service is involved.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class QuizTests
{
    /// <summary>
    /// Builds a reply with prose before the JSON, containing count questions whose answer index is
    /// n % 4; for example question 3 answers 3 and question 4 answers 0.
    /// </summary>
    private static string Questions(int count) => "Sure! {\"questions\":[" + string.Join(",", Enumerable.Range(1, count).Select(n =>
        $"{{\"question\":\"Q{n}?\",\"choices\":[\"a{n}\",\"b{n}\",\"c{n}\",\"d{n}\"],\"answer\":{n % 4},\"fact\":\"F{n}.\"}}")) + "]}";

    [Fact]
    public void TriviaKeepsOnlyWellFormedQuestions()
    {
        // Seven valid questions come back as five.
        Assert.Equal(5, TriviaSession.Parse(Questions(7)).Count);
        // Duplicate choices, only three choices and an answer index of 4 are each rejected, so
        // only the last question, "Ok", is kept.
        var broken = "{\"questions\":[{\"question\":\"Q\",\"choices\":[\"a\",\"a\",\"b\",\"c\"],\"answer\":0},"
            + "{\"question\":\"Q\",\"choices\":[\"a\",\"b\",\"c\"],\"answer\":0},"
            + "{\"question\":\"Q\",\"choices\":[\"a\",\"b\",\"c\",\"d\"],\"answer\":4},"
            + "{\"question\":\"Ok\",\"choices\":[\"a\",\"b\",\"c\",\"d\"],\"answer\":3}]}";
        Assert.Equal("Ok", Assert.Single(TriviaSession.Parse(broken)).Text);
        Assert.Empty(TriviaSession.Parse("no json here"));
    }

    [AvaloniaFact]
    public void FiveRightAnswersScoreFiveAndEarnTriviaAce()
    {
        var session = new TriviaSession(MiniGame.Trivia) { MakeBackend = () => new TestBackend(Questions(5)) };
        session.Begin();
        session.Pick("Animals");
        // Pump runs the dispatcher until the streamed questions arrive and the stage becomes
        // Asking.
        Assert.True(TestApp.Pump(() => session.Stage is TriviaSession.TriviaStage.Asking));
        for (int i = 0; i < 5; i++)
        {
            session.Answer(session.Current!.Answer);
            Assert.IsType<TriviaSession.TriviaStage.Revealed>(session.Stage);
            session.Next();
        }
        Assert.Equal(GamePhase.Over, session.Phase);
        Assert.Equal(5, session.Score);
        Assert.Contains(Achievement.TriviaAce, session.Earned);
    }

    [AvaloniaFact]
    public void TriviaTimeoutRevealsWithoutAChoiceAndAVoidRefundsOneWrongPick()
    {
        var session = new TriviaSession(MiniGame.Trivia) { MakeBackend = () => new TestBackend(Questions(5)) };
        session.Begin();
        session.Pick("Space");
        Assert.True(TestApp.Pump(() => session.Stage is TriviaSession.TriviaStage.Asking));
        // A single update longer than AnswerTime times out the question, which is revealed with
        // Choice -1.
        session.Update(session.AnswerTime + 1);
        Assert.Equal(-1, Assert.IsType<TriviaSession.TriviaStage.Revealed>(session.Stage).Choice);
        // Voiding a question that had no answer leaves Correct at 0.
        session.VoidQuestion();
        Assert.Equal(0, session.Correct);
        session.Next();
        // (Answer + 1) % 4 is always wrong, for example 3 becomes 0; voiding it refunds it as
        // correct, and a second void of the same question adds nothing more.
        session.Answer((session.Current!.Answer + 1) % 4);
        session.VoidQuestion();
        session.VoidQuestion();
        Assert.Equal(1, session.Correct);
    }
}
