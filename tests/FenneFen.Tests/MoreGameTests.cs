/*
 * Drives mini-game sessions by hand: each test builds a session, calls Begin, then feeds presses
 * directly or advances simulated time through StepUntil, and checks score, lives, phase and parser
 * results. StepUntil raises Elapsed before each Update, so a session that reads Elapsed sees the
 * same clock as the step it is given. The Twenty Questions and Scramble checks call the parsing
 * and word helpers without stepping any time.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class MoreGameTests
{
    /// <summary>
    /// Advances the session in fixed steps until done holds or limit seconds of simulated time have
    /// passed, which with the defaults is about 1500 steps of 0.02 s.
    /// </summary>
    private static bool StepUntil(GameSession session, Func<bool> done, double limit = 30, double dt = 0.02)
    {
        for (double t = 0; t < limit; t += dt)
        {
            if (done()) return true;
            // Elapsed is moved before Update, so the update already runs at the new time.
            session.Elapsed += dt;
            session.Update(dt);
        }
        // One last check catches a condition that the final update reached.
        return done();
    }

    [AvaloniaFact]
    public void ShellsPaysForTheCookieCupAndEndsAfterThreeMisses()
    {
        // A seeded Random makes the cup shuffle the same on every run.
        var session = new ShellsSession(MiniGame.Shells) { Rng = new Random(7) };
        session.Begin();
        Assert.True(StepUntil(session, () => session.CurrentStage == ShellsSession.Stage.Choosing));
        // Presses 50 units above the table line at the cookie cup's x position, which the test
        // expects to count as picking that cup.
        session.Press(new Avalonia.Point(session.CupX(session.CookieCup), session.TableY - 50));
        Assert.True(session.Correct);
        Assert.True(session.Score > 0);
        // After the one right pick, three wrong picks must use up every life, so Lives is 0 right
        // after the third.
        for (int miss = 0; miss < 3; miss++)
        {
            Assert.True(StepUntil(session, () => session.CurrentStage == ShellsSession.Stage.Choosing || session.Phase == GamePhase.Over));
            // Takes the lowest-numbered cup without the cookie: cup 0, or cup 1 when the cookie is
            // under cup 0.
            var wrong = Enumerable.Range(0, session.CupCount).First(c => c != session.CookieCup);
            session.Press(new Avalonia.Point(session.CupX(wrong), session.TableY - 50));
            Assert.False(session.Correct);
        }
        Assert.Equal(0, session.Lives);
        // The Over phase can arrive after the last miss, so time is stepped until it does.
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over));
    }

    [AvaloniaFact]
    public void FlappyFlapsUpAndAFallToTheGroundEndsTheRun()
    {
        var session = new FlappySession(MiniGame.Flappy);
        session.Begin();
        // A press at the default point counts as a flap: it starts the run and gives a negative,
        // upward vertical speed.
        session.Press(default);
        Assert.True(session.Started && session.Vy < 0);
        // With no further flaps the bird is expected to crash within 5 simulated seconds and reach
        // Over within 2 more, having passed nothing, so the score is 0.
        Assert.True(StepUntil(session, () => session.Crashed, 5));
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
        Assert.Equal(0, session.Score);
    }

    [Fact]
    public void TwentyQuestionsReadsQuestionsAndGuessesButNotProse()
    {
        // Parse returns the text plus a flag that is true for a guess; the type is matched
        // regardless of case, and prose may come before the JSON.
        Assert.Equal(("Is it alive?", false), TwentyQuestionsSession.Parse("{\"type\":\"question\",\"text\":\"Is it alive?\"}"));
        Assert.Equal(("Is it a cat?", true), TwentyQuestionsSession.Parse("Sure: {\"type\":\"Guess\",\"text\":\"Is it a cat?\"}"));
        // The same bare question with no JSON is read as a guess when called with 16 and as a
        // question when called with 3.
        Assert.Equal(("Is it a bear?", true), TwentyQuestionsSession.Parse("Is it a bear?", 16));
        Assert.Equal(("Is it a bear?", false), TwentyQuestionsSession.Parse("Is it a bear?", 3));
        // A plain statement with no JSON yields null.
        Assert.Null(TwentyQuestionsSession.Parse("I like bears."));
        // A repeat is found regardless of case and of the trailing question mark.
        Assert.True(TwentyQuestionsSession.IsRepeat("Is it ALIVE?", [new("is it alive", "Yes", false)]));
    }

    [AvaloniaFact]
    public void ScrambleTakesTheWordItselfAndRefusesOtherLetters()
    {
        var session = new ScrambleSession(MiniGame.Scramble);
        session.Begin();
        var word = session.Word;
        // The word itself is accepted, but a same-length string of other letters and the word with
        // one extra letter are both refused.
        Assert.True(session.Accepts(word));
        Assert.False(session.Accepts(new string('Q', word.Length)));
        Assert.False(session.Accepts(word + "S"));
    }
}
