/*
 * Runs rock-paper-scissors, first to three, as a state machine over Stage: Pick waits for the
 * player's hand while the pet's paw twitches a tell, Count calls "Rock, Paper, Scissors, Shoot!"
 * one word per 0.36 s beat, Reveal shows both hands and the round's outcome, and Finale holds the
 * last reveal before Finish. The pet plans its hand before the pick; its tell is honest unless it
 * bluffs, and it bluffs more as its focus rises with each round it loses.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneFen;

public sealed class RPSSession : GameSession
{
    public enum Hand { Rock, Paper, Scissors }
    public enum Stage { Pick, Count, Reveal, Finale }
    public enum Outcome { Win, Lose, Tie }

    /// <summary>A star burst bit from a won round, drawn for 1.3 s after Born.</summary>
    public readonly record struct Star(Point Point, Color Color, double Born);

    public const int WinsNeeded = 3;
    const double Beat = 0.36;
    static readonly string[] Calls = ["Rock", "Paper", "Scissors", "Shoot!"];

    public RPSSession(MiniGame game) : base(game) { }

    public Random Rng { get; set; } = new();
    public Stage CurrentStage { get; private set; } = Stage.Pick;
    public double StageTime { get; private set; }
    public double Since => Elapsed - StageTime;
    public int PlayerWins { get; private set; }
    public int FenneFenWins { get; private set; }
    public int RoundNumber { get; private set; }
    /// <summary>Rounds the pet has lost in a row, up to five; each one makes a bluff likelier.</summary>
    public int FocusLevel { get; private set; }
    public Hand? PlayerHand { get; private set; }
    public Hand FenneFenHand { get; private set; }
    /// <summary>The hand the pet's paw hints at while the player picks.</summary>
    public Hand Tell { get; private set; }
    public Outcome RoundOutcome { get; private set; } = Outcome.Tie;
    public double ScreenShake { get; private set; }
    public List<Star> Stars { get; private set; } = new();
    public string Reaction { get; private set; } = "";

    public override bool ShowsScore => false;
    public override string OverTitle => PlayerWins >= WinsNeeded ? "You win" : PetName.Current + " wins";
    public override string OverDetail => $"{PlayerWins} to {FenneFenWins}";
    public override Control Board() => new RPSGameView(this);

    /// <summary>The callout word of the current beat while counting, otherwise null.</summary>
    public string? Callout => CurrentStage == Stage.Count
        ? Calls[Math.Min(Calls.Length - 1, (int)(Since / Beat))] : null;

    /// <summary>Rock beats scissors, scissors beat paper, paper beats rock.</summary>
    public static Outcome Judge(Hand player, Hand pet) =>
        player == pet ? Outcome.Tie
            : ((int)player + 2) % 3 == (int)pet ? Outcome.Win : Outcome.Lose;

    public override void SetUp()
    {
        PlayerWins = 0;
        FenneFenWins = 0;
        RoundNumber = 0;
        FocusLevel = 0;
        ScreenShake = 0;
        Stars = new List<Star>();
        Reaction = "";
        StartRound();
    }

    void Enter(Stage next)
    {
        CurrentStage = next;
        StageTime = Elapsed;
    }

    void StartRound()
    {
        PlayerHand = null;
        FenneFenHand = (Hand)Rng.Next(3);
        // Honest three times in four at zero focus, falling a tenth per focus level.
        bool honest = Rng.NextDouble() < 0.75 - 0.1 * FocusLevel;
        Tell = honest ? FenneFenHand : (Hand)(((int)FenneFenHand + 1 + Rng.Next(2)) % 3);
        Enter(Stage.Pick);
    }

    /// <summary>Takes the player's hand while picking; any other time it is ignored.</summary>
    public void Choose(Hand hand)
    {
        if (Phase != GamePhase.Playing || CurrentStage != Stage.Pick) return;
        PlayerHand = hand;
        Reaction = "";
        SoundPlayer.Shared.Play(GameSound.Select);
        Enter(Stage.Count);
    }

    public override void KeyDown(GameKey key)
    {
        if (key == GameKey.Left || key == GameKey.Letter('1') || key == GameKey.Letter('r')) Choose(Hand.Rock);
        else if (key == GameKey.Up || key == GameKey.Letter('2') || key == GameKey.Letter('p')) Choose(Hand.Paper);
        else if (key == GameKey.Right || key == GameKey.Letter('3') || key == GameKey.Letter('s')) Choose(Hand.Scissors);
    }

    public override void Press(Point point)
    {
        for (int i = 0; i < 3; i++)
            if (RPSLayout.ChoiceRect(i).Contains(point)) Choose((Hand)i);
    }

    public override void Update(double dt)
    {
        ScreenShake = Math.Max(0, ScreenShake - dt * 40);
        switch (CurrentStage)
        {
            case Stage.Count when Since >= Beat * Calls.Length:
                Reveal();
                break;
            case Stage.Reveal when Since >= 1.6:
                StartRound();
                break;
            case Stage.Finale when Since >= 1.8:
                Finish();
                break;
        }
    }

    void Reveal()
    {
        RoundNumber++;
        RoundOutcome = Judge(PlayerHand ?? Hand.Rock, FenneFenHand);
        switch (RoundOutcome)
        {
            case Outcome.Win:
                PlayerWins++;
                Score += 3;
                FocusLevel = Math.Min(5, FocusLevel + 1);
                Reaction = "Nooo! Not like this!";
                for (int i = 0; i < 12; i++)
                    Stars.Add(new Star(new Point(RPSLayout.PlayerHandCenter.X + Rng.Next(-60, 61),
                        RPSLayout.PlayerHandCenter.Y + Rng.Next(-60, 61)), Arcade.Gold, Elapsed));
                SoundPlayer.Shared.Play(GameSound.Coin);
                break;
            case Outcome.Lose:
                FenneFenWins++;
                FocusLevel = 0;
                ScreenShake = 10;
                Reaction = "Ha! Mine!";
                SoundPlayer.Shared.Play(GameSound.Lose);
                break;
            default:
                Reaction = "Again!";
                break;
        }
        if (PlayerWins < WinsNeeded && FenneFenWins < WinsNeeded)
        {
            Enter(Stage.Reveal);
            return;
        }
        // Winning the match is worth five more.
        if (PlayerWins >= WinsNeeded) Score += 5;
        Reaction = PlayerWins >= WinsNeeded ? "You got me. Rematch?" : "Undefeated!";
        Enter(Stage.Finale);
    }

    public BuddyPose Pose()
    {
        var pose = new BuddyPose { LookX = -1 };
        bool revealed = CurrentStage is Stage.Reveal or Stage.Finale;
        if (revealed && RoundOutcome == Outcome.Lose)
        {
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Arms = ArmStyle.Up;
        }
        else if (revealed && RoundOutcome == Outcome.Win)
        {
            pose.Eyes = EyeStyle.Sad;
            pose.Mouth = MouthStyle.Wavy;
        }
        else
        {
            pose.Eyes = CurrentStage == Stage.Count ? EyeStyle.Squint : EyeStyle.Open;
            pose.Mouth = MouthStyle.Small;
            pose.RaiseRight = CurrentStage == Stage.Count && (int)(Since / Beat * 2) % 2 == 0;
        }
        return pose;
    }
}
