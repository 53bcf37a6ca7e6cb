/*
 * Drives each arcade mini-game session headlessly through its rules and asserts score, counters
 * and phase. Each test builds one session, calls Begin, then mixes direct input calls (Press,
 * Release, KeyDown, Choose) or injected pieces with StepUntil. StepUntil stands in for the frame
 * loop by adding to Elapsed before each Update. Sessions that draw random layouts get a seeded
 * Random so every run sees the same board. Most tests end by stepping until Phase reaches
 * GamePhase.Over, so each game's ending path runs too.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenneFen.Tests;

public class ArcadeRuleTests
{
    /// <summary>
    /// Advances the session in dt steps until done holds or about limit seconds of game time have
    /// passed, and returns whether done was met. The condition is checked before each step, so a
    /// condition that is already true costs no update. With limit 1 and dt 0.01 it allows roughly a
    /// hundred updates. The final done() call counts a condition that the last update made true.
    /// </summary>
    private static bool StepUntil(GameSession session, Func<bool> done, double limit = 30, double dt = 0.02)
    {
        // t only counts the time budget. Floating-point accumulation can make the number of steps
        // differ by one from limit / dt.
        for (double t = 0; t < limit; t += dt)
        {
            if (done()) return true;
            // Elapsed is moved before Update, in the same order as GameTests.Step, so Update reads
            // the new time.
            session.Elapsed += dt;
            session.Update(dt);
        }
        return done();
    }

    [AvaloniaFact]
    public void BubblesPopForPointsAndTwentyEscapesEndTheRound()
    {
        var session = new BubblesSession(MiniGame.Bubbles) { Rng = new Random(2) };
        session.Begin();
        // A bubble centred on the point pressed next. Its expected worth is read from PointsFor
        // before the press, so the score check follows the session's own rule.
        var small = new BubblesSession.Bubble(new Point(300, 200), 0, 0, session.Cell * 3, false, 0.5, 0, -1);
        session.AddBubble(small);
        int worth = session.PointsFor(small);
        session.Press(new Point(300, 200));
        Assert.Equal(worth, session.Score);
        Assert.Equal(1, session.Popped);
        // Pressing an empty corner hits nothing, and that alone must reset Combo to zero.
        session.Press(new Point(5, 5));
        Assert.Equal(0, session.Combo);
        // MaxMisses bubbles are placed above the top edge. One short update must count every one
        // of them as a miss and end the round at once.
        for (int i = 0; i < BubblesSession.MaxMisses; i++)
            session.AddBubble(new BubblesSession.Bubble(new Point(300, -100), 0, 0, 10, false, 0.5, 0, -1));
        session.Elapsed += 0.01;
        session.Update(0.01);
        Assert.Equal(BubblesSession.MaxMisses, session.Misses);
        Assert.Equal(GamePhase.Over, session.Phase);
    }

    [AvaloniaFact]
    public void TheSnakeTurnsButNeverReversesEatsABerryAndCrashesIntoTheWall()
    {
        var session = new SnakeSession(MiniGame.Snake);
        session.Begin();
        // Left is expected to be dropped rather than queued. This is the reversal the test name
        // rules out.
        session.KeyDown(GameKey.Left);
        Assert.Empty(session.Queue);
        var food = session.Food;
        // Turns vertically first, toward the berry's row.
        session.KeyDown(food.Y < 11 ? GameKey.Up : GameKey.Down);
        // Each pass moves the head one cell: StepUntil runs until the head's cell changes,
        // allowing 1 s in 0.01 s steps. Once the head is on the berry's row, still moving
        // vertically with nothing queued, it turns toward the berry's column.
        while (session.Score == 0 && !session.Crashed)
        {
            var head = session.Body[0];
            if (head.Y == food.Y && session.Queue.Count == 0 && session.Direction is SnakeSession.Heading.Up or SnakeSession.Heading.Down)
                session.KeyDown(food.X < head.X ? GameKey.Left : GameKey.Right);
            StepUntil(session, () => session.Body[0] != head, 1, 0.01);
        }
        Assert.Equal(1, session.Score);
        Assert.Equal(1, session.Growth);
        // No further turns are given, so the snake keeps going until it crashes. Phase must then
        // reach Over within 2 more seconds.
        Assert.True(StepUntil(session, () => session.Crashed));
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
    }

    [AvaloniaFact]
    public void AStackedSlabIsTrimmedToTheOverlapAndAMissTopplesTheTower()
    {
        var session = new StackSession(MiniGame.Stack);
        session.Begin();
        var top = session.Slabs[^1];
        // Waits until the moving slab is at least 40 units past the top slab's centre, so the kept
        // part should be top.Width minus that offset. For example, a width of 200 and an offset of
        // 41 leave a slab 159 wide.
        Assert.True(StepUntil(session, () => session.Moving.Center >= top.Center + 40, 5, 0.005));
        double offset = session.Moving.Center - top.Center;
        // The press position is ignored here, so default is passed.
        session.Press(default);
        // The drop lands over later updates rather than inside Press, hence the wait for a second
        // slab.
        Assert.True(StepUntil(session, () => session.Slabs.Count == 2, 1, 0.005));
        Assert.Equal(top.Width - offset, session.Slabs[^1].Width, 3);
        Assert.Equal(1, session.Score);
        // The second press is made only after the new slab is older than 0.25 s. The test expects
        // that press to miss, set Missed and leave the tower at two slabs.
        Assert.True(StepUntil(session, () => session.SpawnAge > 0.25, 1, 0.005));
        session.Press(default);
        Assert.True(StepUntil(session, () => session.Missed, 1, 0.005));
        Assert.Equal(2, session.Slabs.Count);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
    }

    [AvaloniaFact]
    public void AWhackedHeadScoresAGoldenFiveADecoyCostsThreeAndTimeEndsTheRound()
    {
        var session = new WhackSession(MiniGame.Whack) { Rng = new Random(3) };
        session.Begin();
        // Removes the moles spawned by Begin so that only the injected ones can be hit.
        session.Moles.Clear();
        var golden = new WhackSession.Mole(2, true, false, WhackSession.MoleStage.Up, 1, 0, 5, 0);
        session.AddMole(golden);
        // Pressing the golden mole's centre is expected to score 5 and count one bonk.
        session.Press(session.CenterOf(golden));
        Assert.Equal(5, session.Score);
        Assert.Equal(1, session.Bonks);
        // Moves the clock on a second before the decoy press, so the two presses happen at
        // different times.
        session.Elapsed += 1;
        var decoy = new WhackSession.Mole(5, false, true, WhackSession.MoleStage.Up, 1, 0, 5, 0);
        session.AddMole(decoy);
        // The decoy takes 3 off the score (5 − 3 = 2) and resets Combo.
        session.Press(session.CenterOf(decoy));
        Assert.Equal(2, session.Score);
        Assert.Equal(0, session.Combo);
        // The round lasts Duration seconds, so one second beyond it must reach Over.
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, WhackSession.Duration + 1, 0.05));
    }

    [AvaloniaFact]
    public void AMemoryMissCostsClockTimeAndAClearedBoardDealsTheNextLevel()
    {
        var session = new MemorySession(MiniGame.Memory) { Rng = new Random(5) };
        session.Begin();
        // Cards are pressed only after the opening peek ends.
        Assert.True(StepUntil(session, () => !session.Peeking, 5));
        double clock = session.ClockLeft;
        // Picks a card whose face differs from card 0, so the two presses below are a sure
        // mismatch.
        int other = session.Cards.FindIndex(c => c.Face != session.Cards[0].Face);
        session.Press(session.CardRect(0).Center);
        session.Press(session.CardRect(other).Center);
        Assert.Equal(1, session.Misses);
        // The miss must take MissCost off ClockLeft at once, compared to 3 decimal places.
        Assert.Equal(clock - session.MissCost, session.ClockLeft, 3);
        // The mismatched pair must turn back down within 2 s. The flipping loop below depends on
        // card 0 being face down again.
        Assert.True(StepUntil(session, () => !session.Cards[0].Up, 2));
        // Flips both cards of each face in turn through Flip by index, matching every pair without
        // going through Press.
        for (int face = 0; face < MemorySession.PairCount; face++)
            foreach (var index in Enumerable.Range(0, session.Cards.Count).Where(i => session.Cards[i].Face == face).ToList())
                session.Flip(index);
        Assert.Equal(MemorySession.PairCount, session.Pairs);
        // Matching all pairs must yield more than a flat 10 points per pair.
        Assert.True(session.Score > 10 * MemorySession.PairCount);
        // A cleared board must deal level 2 within 2 s.
        Assert.True(StepUntil(session, () => session.Level == 2, 2));
    }

    [AvaloniaFact]
    public void SimonGrowsThePatternByOneAndAWrongPadEndsTheGame()
    {
        var session = new SimonSession(MiniGame.Simon) { Rng = new Random(6) };
        session.Begin();
        // Waits for the playback to hand control to Input before pressing.
        Assert.True(StepUntil(session, () => session.CurrentStage == SimonSession.Stage.Input, 5));
        // Pressing the centre of the first pad in the sequence scores 1. After the next playback
        // the sequence must have grown to 2.
        session.Press(session.PadRect(session.Sequence[0]).Center);
        Assert.Equal(1, session.Score);
        Assert.True(StepUntil(session, () => session.CurrentStage == SimonSession.Stage.Input, 5));
        Assert.Equal(2, session.Sequence.Count);
        // (first + 1) % 4 is always a different one of the four pads, so this press is always
        // wrong.
        session.Press(session.PadRect((session.Sequence[0] + 1) % 4).Center);
        Assert.Equal(SimonSession.Stage.Wrong, session.CurrentStage);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
        // The wrong press adds nothing, so the score stays at the one correct round.
        Assert.Equal(1, session.Score);
    }

    [AvaloniaFact]
    public void TheClimberScoresHeightBouncesOnTheFloorAndFallsWithoutPlatforms()
    {
        var session = new ClimbSession(MiniGame.Climb) { Rng = new Random(8) };
        session.Begin();
        // Runs 1.2 s with no input; the condition is never true, so the result is ignored. The
        // climber must not be falling after bouncing off the floor.
        StepUntil(session, () => false, 1.2, 0.01);
        Assert.False(session.Falling);
        // Score is HeightClimbed divided by 20 and truncated. For example, 57 units of height give
        // 2.
        Assert.Equal((int)(session.HeightClimbed / 20), session.Score);
        Assert.True(session.Score > 0);
        // With every platform removed, nothing can catch the climber, so it must start falling.
        session.Platforms.Clear();
        Assert.True(StepUntil(session, () => session.Falling, 5, 0.01));
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2, 0.01));
    }

    [AvaloniaFact]
    public void APaintedPictureEndsWithANeatnessScoreThatSmudgesLower()
    {
        var session = new PaintSession(MiniGame.Paint);
        session.Begin();
        // Choosing the first colour from the picker must move the stage to Painting.
        session.Press(session.PickerRect(0).Center);
        Assert.Equal(PaintSession.Stage.Painting, session.CurrentStage);
        var cells = session.Picture.Cells;
        // Takes the first two numbered cells whose number differs from the selected colour.
        // Painting them must leave them unpainted, and they are the two slips behind NeatScore(2).
        var wrong = Enumerable.Range(0, cells.Length).Where(i => cells[i] is int n && n != session.Selected).Take(2).ToList();
        foreach (var index in wrong) session.PaintCell(index);
        Assert.False(session.Painted[wrong[0]]);
        // Selects each colour in turn and paints every cell with that number. The 'is int' filter
        // above and this equality skip cells that hold no number.
        for (int number = 0; number < session.Picture.Colors.Length; number++)
        {
            session.Choose(number);
            for (int index = 0; index < cells.Length; index++)
                if (cells[index] == number) session.PaintCell(index);
        }
        Assert.Equal(PaintSession.Stage.Done, session.CurrentStage);
        // The two wrong taps are the only slips, so the final score equals NeatScore(2).
        Assert.Equal(PaintSession.NeatScore(2), session.Score);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 4));
    }

    [AvaloniaFact]
    public void FetchScoresEachReturnedThrowIgnoresADropAndEndsAfterEightThrows()
    {
        var session = new FetchSession(MiniGame.Fetch) { Rng = new Random(9) };
        session.Begin();
        var ball = session.Ball;
        // Pressing and releasing at the same point 0.05 s later is a drop. It must not count as a
        // throw: the stage is Dropping and ThrowIndex stays 0.
        session.Press(ball);
        session.Elapsed += 0.05;
        session.Release(ball);
        Assert.Equal(FetchSession.FetchStage.Dropping, session.Stage);
        Assert.Equal(0, session.ThrowIndex);
        // Each throw waits for Waiting, then drags 40 units right and 40 up in 0.05 s. The ball
        // must be Flying, and ThrowIndex must reach the toss number, with at least 40 points per
        // throw so far.
        for (int toss = 1; toss <= FetchSession.ThrowsPerGame; toss++)
        {
            Assert.True(StepUntil(session, () => session.Stage == FetchSession.FetchStage.Waiting, 20));
            ball = session.Ball;
            session.Press(ball);
            session.Elapsed += 0.05;
            session.Release(new Point(ball.X + 40, ball.Y - 40));
            Assert.Equal(FetchSession.FetchStage.Flying, session.Stage);
            Assert.True(StepUntil(session, () => session.ThrowIndex == toss, 20));
            Assert.True(session.Score >= 40 * toss);
        }
        // After ThrowsPerGame throws the session must end on its own.
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 20));
    }

    [AvaloniaFact]
    public void ACaughtTreatScoresItsValueAndACaughtBombTakesTheOnlyLife()
    {
        var session = new TreatsSession(MiniGame.Treats) { Rng = new Random(10) };
        session.Begin();
        // Removes the items spawned by Begin so that only the injected items can be caught.
        session.Items.Clear();
        // slot is a height worked out from Floor and Cell. The items below start one unit above it
        // at the buddy's x, so the next update is expected to catch them.
        double slot = session.Floor - session.Cell * 13;
        session.AddItem(new TreatsSession.Item(session.BuddyX, slot - 1, 200, 0, 0, new TreatsSession.Kind(TreatsSession.KindTag.Treat, Treat.Fish)));
        session.Elapsed += 0.02;
        session.Update(0.02);
        // The caught fish scores exactly its Value, and Caught counts one.
        Assert.Equal(TreatsSession.Value(Treat.Fish), session.Score);
        Assert.Equal(1, session.Caught);
        session.Items.Clear();
        // A bomb and a fish reach the buddy in the same update. The bomb must take the only life
        // and end the game, while the fish adds nothing to the score.
        session.AddItem(new TreatsSession.Item(session.BuddyX, slot - 1, 200, 0, 0, new TreatsSession.Kind(TreatsSession.KindTag.Bomb)));
        session.AddItem(new TreatsSession.Item(session.BuddyX, slot - 1, 200, 0, 0, new TreatsSession.Kind(TreatsSession.KindTag.Treat, Treat.Fish)));
        session.Elapsed += 0.02;
        session.Update(0.02);
        Assert.Equal(0, session.Lives);
        Assert.True(session.IsOver);
        Assert.Equal(TreatsSession.Value(Treat.Fish), session.Score);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
    }

    [AvaloniaFact]
    public void LaserRingsPayMoreInAChainAndAnExpiredRingBreaksIt()
    {
        var session = new LaserSession(MiniGame.Laser) { Rng = new Random(11) };
        session.Begin();
        // A ring placed on the dot's own position is collected within 0.1 s. The first ring pays
        // 10, and a second one in the chain lifts the total to 25.
        session.PlaceRing(session.Position);
        StepUntil(session, () => session.Rings == 1, 0.1, 0.01);
        Assert.Equal(10, session.Score);
        session.PlaceRing(session.Position);
        StepUntil(session, () => session.Rings == 2, 0.1, 0.01);
        Assert.Equal(25, session.Score);
        Assert.Equal(2, session.Chain);
        // Picks a point on the far side of the dot in both x and y, so the ring expires before it
        // is reached.
        var far = new Point(session.Position.X < 320 ? 600 : 40, session.Position.Y < 240 ? 420 : 100);
        session.PlaceRing(far);
        Assert.True(StepUntil(session, () => session.Expired == 1, 10));
        // An expired ring must reset Chain to zero.
        Assert.Equal(0, session.Chain);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, LaserSession.Duration + 1, 0.05));
    }

    [AvaloniaFact]
    public void ATagScoresByTheRoundAWhiffLocksOutAndTimeEndsTheChase()
    {
        var session = new TagSession(MiniGame.Tag) { Rng = new Random(12) };
        session.Begin();
        // Tapping the target's position is expected to score 2 and move Round to 2.
        session.Press(session.Position);
        Assert.Equal(2, session.Score);
        Assert.Equal(2, session.Round);
        // A second tap right away must not add a tag; Tags stays at 1 until IsFree comes back.
        session.Press(session.Position);
        Assert.Equal(1, session.Tags);
        Assert.True(StepUntil(session, () => session.IsFree, 3));
        // Taps 300 units to the side, choosing left or right so x stays at most 600. The tap
        // misses and counts one whiff.
        session.Press(new Point(session.Position.X + 300 > 600 ? session.Position.X - 300 : session.Position.X + 300, session.Position.Y));
        Assert.Equal(1, session.Whiffs);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, TagSession.Duration + 1, 0.05));
    }

    [AvaloniaFact]
    public void ADanceStepOnTheBeatIsPerfectAndAnUnplayedNoteIsAMiss()
    {
        var session = new DanceOffSession(MiniGame.DanceOff);
        session.Begin();
        var first = session.Notes[0];
        // Steps until the first note's time, then presses that note's lane key: lane 0 is Left, 1
        // Down, 2 Up and any other lane Right.
        Assert.True(StepUntil(session, () => session.Elapsed >= first.Time, 10, 0.01));
        session.KeyDown(first.Lane switch { 0 => GameKey.Left, 1 => GameKey.Down, 2 => GameKey.Up, _ => GameKey.Right });
        Assert.Equal(1, session.Perfects);
        // A step on the beat counts as a perfect worth 300.
        Assert.Equal(300, session.Score);
        var next = session.Notes.First(n => !n.Judged);
        // Waits until the next unjudged note is past its GoodWindow plus 0.02 s. The note must
        // then be judged a miss and Combo reset.
        Assert.True(StepUntil(session, () => session.Elapsed > next.Time + session.GoodWindow + 0.02, 10, 0.01));
        Assert.True(session.Misses >= 1);
        Assert.Equal(0, session.Combo);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, session.SongLength + 1, 0.05));
    }

    [AvaloniaFact]
    public void APinballFlickScoresTheTargetItHitsAShortPullIsCancelledAndFiveFlicksEndTheGame()
    {
        var session = new PinballSession(MiniGame.Pinball) { Rng = new Random(13) };
        session.Begin();
        var start = session.Position;
        session.Press(start);
        // A 5-unit pull must be cancelled: no flick is counted and the stage stays Aiming.
        session.Release(new Point(start.X + 5, start.Y));
        Assert.Equal(0, session.Flicks);
        Assert.Equal(PinballSession.PinballStage.Aiming, session.Stage);
        // Moves the first target 80 units straight above the ball and stops its drift, so a
        // straight full pull hits it.
        session.Targets[0] = session.Targets[0] with { Center = new Point(start.X, start.Y - 80), Drift = default };
        session.Press(start);
        session.Release(new Point(start.X, start.Y + session.MaxPull));
        Assert.True(StepUntil(session, () => session.Stage == PinballSession.PinballStage.Aiming, 10));
        Assert.True(session.Score >= 100);
        // Keeps taking full straight pulls, at most 10, until IsEnding. Each flick waits for the
        // stage to return to Aiming.
        for (int flick = 0; flick < 10 && !session.IsEnding; flick++)
        {
            session.Press(session.Position);
            session.Release(new Point(session.Position.X, session.Position.Y + session.MaxPull));
            Assert.True(StepUntil(session, () => session.Stage == PinballSession.PinballStage.Aiming, 10));
        }
        Assert.True(session.Flicks >= PinballSession.FlicksPerGame);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
    }

    [AvaloniaFact]
    public void FindingThePetScoresTheTimeLeftAMissCostsASecondAndTenRoundsEndTheGame()
    {
        var session = new HideSeekSession(MiniGame.HideSeek) { Rng = new Random(14) };
        session.Begin();
        // Waits until a hiding spot is set and the curtain is gone before pressing.
        Assert.True(StepUntil(session, () => session.CurrentSpot != null && session.CurtainTime == null, 3));
        var spot = session.CurrentSpot!.Value;
        double left = session.TimeLeft;
        // Presses toward the corner opposite the spot, which must cost one miss and MissPenalty
        // seconds.
        session.Press(new Point(spot.Hit.Center.X < 320 ? 620 : 20, spot.Hit.Center.Y < 240 ? 470 : 90));
        Assert.Equal(1, session.Misses);
        Assert.Equal(left - HideSeekSession.MissPenalty, session.TimeLeft, 3);
        session.Press(spot.Hit.Center);
        Assert.Equal(1, session.Found);
        Assert.Equal((int)session.TimeLeft + 1 + 3, session.Score);
        // The later rounds get no presses, yet the game must still end within 150 s with Found
        // unchanged.
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 150, 0.05));
        Assert.Equal(1, session.Found);
    }

    [AvaloniaFact]
    public void AsteroidsScoresTimeSurvivedAndARockHitEndsTheFlight()
    {
        var session = new AsteroidsSession(MiniGame.Asteroids) { Rng = new Random(15) };
        session.Begin();
        // The condition clears every rock on each step, so nothing can hit the ship while Survived
        // climbs to 2.
        Assert.True(StepUntil(session, () => { session.Rocks.Clear(); return session.Survived >= 2; }, 3));
        // Score is Survived × 10, truncated, plus StarPoints. For example, 2.01 s with no stars
        // gives 20.
        Assert.Equal((int)(session.Survived * 10) + session.StarPoints, session.Score);
        // A rock centred on the ship must crash it within one update.
        session.Rocks.Add(new AsteroidsSession.Rock { Position = session.Position, Radius = 20, Shape = [], Art = [] });
        session.Elapsed += 0.02;
        session.Update(0.02);
        Assert.True(session.Crashed);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 2));
    }

    [AvaloniaFact]
    public void AFishIsCaughtByKeepingItInTheZoneAndAnUnansweredBiteGetsAway()
    {
        var session = new FishingSession(MiniGame.Fishing) { Rng = new Random(16) };
        session.Begin();
        session.Press(default);
        // Holding for 0.5 s before release casts the line.
        StepUntil(session, () => false, 0.5);
        session.Release(default);
        Assert.Equal(FishingSession.Stage.Casting, session.CurrentStage);
        Assert.True(StepUntil(session, () => session.CurrentStage == FishingSession.Stage.Bite, 30));
        // Answering the bite with a press and release moves the stage to Reeling.
        session.Press(default);
        session.Release(default);
        // The condition acts as the player: it holds Space while FishY is past the zone's midpoint
        // and lets go otherwise, until the stage leaves Reeling.
        Assert.True(StepUntil(session, () =>
        {
            if (session.FishY > session.ZoneY + session.ZoneSize / 2) session.Held.Add(GameKey.Space);
            else session.Held.Remove(GameKey.Space);
            return session.CurrentStage != FishingSession.Stage.Reeling;
        }, 60));
        Assert.Equal(FishingSession.Stage.Caught, session.CurrentStage);
        Assert.Equal(1, session.Catches);
        Assert.True(session.Score > 0);
        // Releases Space so that nothing is held for the second cast.
        session.Held.Clear();
        Assert.True(StepUntil(session, () => session.CurrentStage == FishingSession.Stage.Idle, 5));
        session.Press(default);
        session.Release(default);
        // The second bite gets no answer, so it must become Escaped within 2 s and leave Catches
        // at 1.
        Assert.True(StepUntil(session, () => session.CurrentStage == FishingSession.Stage.Bite, 30));
        Assert.True(StepUntil(session, () => session.CurrentStage == FishingSession.Stage.Escaped, 2));
        Assert.Equal(1, session.Catches);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, 200, 0.05));
    }

    [AvaloniaFact]
    public void GoodnightWalksThroughFiveBreathsAndEndsAsleep()
    {
        var session = new GoodnightSession(MiniGame.Goodnight);
        session.Begin();
        Assert.Equal(GoodnightSession.Step.Settle, session.CurrentStep);
        // Each check is made one second into a step; StepUntil's result is ignored in these calls.
        StepUntil(session, () => session.Elapsed >= GoodnightSession.Lead + 1, 10, 0.05);
        Assert.Equal(GoodnightSession.Step.Inhale, session.CurrentStep);
        StepUntil(session, () => session.Elapsed >= GoodnightSession.Lead + GoodnightSession.Inhales[0] + 1, 10, 0.05);
        Assert.Equal(GoodnightSession.Step.Hold, session.CurrentStep);
        // One second before the second breath starts, the first cycle must still be in Exhale with
        // Cycle 0.
        StepUntil(session, () => session.Elapsed >= GoodnightSession.Starts[1] - 1, 20, 0.05);
        Assert.Equal(GoodnightSession.Step.Exhale, session.CurrentStep);
        Assert.Equal(0, session.Cycle);
        // After BreathingEnd the step is Sleep while Phase stays Playing. Over comes only within
        // Ending + 1 s.
        StepUntil(session, () => session.Elapsed >= GoodnightSession.BreathingEnd + 1, 100, 0.05);
        Assert.Equal(GoodnightSession.Step.Sleep, session.CurrentStep);
        Assert.Equal(GamePhase.Playing, session.Phase);
        Assert.True(StepUntil(session, () => session.Phase == GamePhase.Over, GoodnightSession.Ending + 1, 0.05));
    }
}
