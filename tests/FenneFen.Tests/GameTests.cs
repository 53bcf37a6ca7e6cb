/*
 * Plays GameSession subclasses through hand-driven updates. Step splits the given seconds over
 * frames and moves Elapsed before each Update. One test opens every MiniGame through ArcadeModel
 * and renders its board in a headless window. The rest check the rules of rock-paper-scissors, the
 * runner, Breakout and the kart race by setting positions, progress or input directly.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class GameTests
{
    /// <summary>Moves the session's clock on and runs one update, as the loop would.</summary>
    private static void Step(GameSession session, double seconds, int frames = 1)
    {
        // Splitting the time into frames keeps each update short; for example, Step(session, 1,
        // 10) runs ten updates of 0.1 s.
        for (int i = 0; i < frames; i++)
        {
            session.Elapsed += seconds / frames;
            session.Update(seconds / frames);
        }
    }

    [AvaloniaFact]
    public void EveryGameOfTheArcadeMakesItsSessionAndBoard()
    {
        var model = new ArcadeModel();
        foreach (var game in MiniGameExtensions.AllCases)
        {
            // Opening a game must create a session for that game whose Board can be shown and
            // rendered. Close must clear Session afterwards.
            model.Open(game);
            Assert.Equal(game, model.Session!.Game);
            var window = new Avalonia.Controls.Window { Width = 480, Height = 360, Content = model.Session.Board() };
            window.Show();
            Assert.NotNull(window.CaptureRenderedFrame());
            window.Close();
        }
        model.Close();
        Assert.Null(model.Session);
    }

    [AvaloniaFact]
    public void RockPaperScissorsIsFirstToThreeAndAMatchWinScoresTheChampionBar()
    {
        Assert.Equal(RPSSession.Outcome.Win, RPSSession.Judge(RPSSession.Hand.Rock, RPSSession.Hand.Scissors));
        Assert.Equal(RPSSession.Outcome.Lose, RPSSession.Judge(RPSSession.Hand.Rock, RPSSession.Hand.Paper));
        Assert.Equal(RPSSession.Outcome.Tie, RPSSession.Judge(RPSSession.Hand.Paper, RPSSession.Hand.Paper));
        var session = new RPSSession(MiniGame.Rps) { Rng = new Random(4) };
        session.Begin();
        for (int round = 0; round < 3; round++)
        {
            Assert.Equal(RPSSession.Stage.Pick, session.CurrentStage);
            // Plays the hand one step after FenneFen's in enum order, mod 3. The test relies on
            // that hand winning, so three rounds give three wins.
            session.Choose((RPSSession.Hand)(((int)session.FenneFenHand + 1) % 3));
            // The two steps must carry each round back to Pick, which the next pass checks.
            Step(session, 1.5);
            Step(session, 1.7);
        }
        Assert.Equal(3, session.PlayerWins);
        Step(session, 2);
        Assert.Equal(GamePhase.Over, session.Phase);
        // Winning the match must score at least 11.
        Assert.True(session.Score >= 11);
    }

    [AvaloniaFact]
    public void TheRunnerJumpsCountsMetresAndCrashesIntoACactus()
    {
        var session = new JumpSession(MiniGame.Jump);
        session.Begin();
        Step(session, 1, 10);
        // Ten updates of 0.1 s in one second must give a Score of 30.
        Assert.Equal(30, session.Score);
        session.Press(default);
        // A press starts a jump, so RunnerY is above 0 after 0.1 s and back to 0 after another
        // second.
        Step(session, 0.1);
        Assert.True(session.RunnerY > 0);
        Step(session, 1, 20);
        Assert.Equal(0, session.RunnerY);
        session.Obstacles.Clear();
        // A cactus 10 units behind the runner's x overlaps it, so one update must crash the
        // runner.
        session.Obstacles.Add(new JumpSession.Obstacle { Kind = JumpSession.Kind.Cactus, X = session.RunnerX - 10 });
        Step(session, 0.01);
        Assert.True(session.Crashed);
        Step(session, 1);
        Assert.Equal(GamePhase.Over, session.Phase);
    }

    [AvaloniaFact]
    public void BreakoutScoresABrokenBrickAndEndsWhenTheLastBallIsLost()
    {
        var session = new BreakoutSession(MiniGame.Breakout);
        session.Begin();
        Assert.True(session.Stuck);
        session.Press(default);
        Assert.False(session.Stuck);
        var brick = session.Bricks[^1];
        var ball = session.Balls[0];
        // The ball starts 9 units below the last brick and moves up at 300. One 0.02 s update
        // moves it 6 units and must break the brick.
        ball.Position = new Avalonia.Point(brick.Rect.Center.X, brick.Rect.Bottom + 9);
        ball.Velocity = new Avalonia.Vector(0, -300);
        Step(session, 0.02);
        Assert.Equal(59, session.Bricks.Count);
        Assert.Equal(10, session.Score);
        // Each life relaunches the ball and drops it downward near the bottom. One update must
        // lose it and take a life, and the third loss sets GameLost.
        for (int life = 3; life > 0; life--)
        {
            session.Press(default);
            session.Balls[0].Position = new Avalonia.Point(320, 470);
            session.Balls[0].Velocity = new Avalonia.Vector(0, 300);
            Step(session, 0.02);
            Assert.Equal(life - 1, session.Lives);
        }
        Assert.True(session.GameLost);
        Step(session, 1.2);
        Assert.Equal(GamePhase.Over, session.Phase);
    }

    [AvaloniaFact]
    public void KartTrackRoundTripsAndTheRaceEndsOutOfTimeAfterARivalFinishes()
    {
        var session = new KartSession(MiniGame.Kart);
        // Every 37 units along the track, projecting a centre-line point must return the same
        // distance and zero offset, to 3 places.
        for (double s = 0; s < session.Length; s += 37)
        {
            var (back, off) = session.Project(session.CenterPoint(s));
            Assert.Equal(s, back, 3);
            Assert.Equal(0, off, 3);
        }
        session.Begin();
        Step(session, 3.6);
        // Setting a rival's progress to the full race distance makes it finish and must start
        // Cutoff.
        session.Karts[1].Progress = session.Laps * session.Length;
        Step(session, 0.1);
        Assert.NotNull(session.Cutoff);
        // Sixteen one-second updates outlast the cutoff. The unfinished player is marked Dnf and
        // scores 0.
        Step(session, 16, 16);
        Assert.True(session.Finished && session.Dnf);
        Step(session, 3);
        Assert.Equal(GamePhase.Over, session.Phase);
        Assert.Equal(0, session.Score);
    }

    [AvaloniaFact]
    public void KartWinnerFinishesFirstAndEarnsSpeedRacer()
    {
        var session = new KartSession(MiniGame.Kart);
        session.Begin();
        Step(session, 3.6);
        // The player is 2 units short of the line at speed 150 with Up held. One 0.1 s update
        // covers about 15 units, so the player finishes first and earns SpeedRacer.
        session.Player.Progress = session.Laps * session.Length - 2;
        session.Player.Speed = 150;
        session.Held.Add(GameKey.Up);
        Step(session, 0.1);
        Assert.True(session.Finished);
        Assert.Equal(1, session.Place);
        Assert.Contains(Achievement.SpeedRacer, session.Earned);
    }
}
