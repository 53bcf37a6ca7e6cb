/*
 * Declares minigame vocabulary: three round phases, the kinds of key input, and the sound cue
 * names.
 */
namespace FenneFen;

public enum GamePhase { Ready, Playing, Over }

public enum GameSound
{
    Coin, Point, Jump, Flap, Hit, Lose, Win, Tick, Select, Countdown, Go, Splash, Reel, Munch,
    Buy, Achievement, Bubble, Whack, Note, Beat, Wrong, Correct, Thud, BreatheIn, BreatheOut,
    Boing, Engine, Hover
}
