/*
 * Declares minigame vocabulary: three round phases, the kinds of key input, and the sound cue
 * names.
 */
namespace FenneFen;

/// <summary>The names after Over are the sessions' words for the waiting phase before a round.</summary>
public enum GamePhase { Ready, Playing, Over, Idle = Ready, NotStarted = Ready, Intro = Ready, Prepare = Ready, Setup = Ready }

public enum GameSound
{
    Coin, Point, Jump, Flap, Hit, Lose, Win, Tick, Select, Countdown, Go, Splash, Reel, Munch,
    Buy, Achievement, Bubble, Whack, Note, Beat, Wrong, Correct, Thud, BreatheIn, BreatheOut,
    Boing, Engine, Hover,
    // The sessions' names for the cues above.
    Points = Point, Great = Correct, Oops = Wrong, Pop = Bubble, Sad = Lose, GameOver = Lose, TimeOut = Lose,
    Fanfare = Win, Fireworks = Win, Caught = Win, Powerup = Achievement, Fetch = Jump, Slam = Thud
}
