/*
 * Declares four game categories and the identifiers of every minigame, each numbered from zero in
 * declaration order.
 */
namespace FenneFen;

public enum GameKind { Desktop, Arcade, Brain, Cozy }

public enum MiniGame
{
    Fetch, Treats, Whack, HideSeek, Laser, Tag, Pinball, Bubbles, DanceOff,
    Jump, Flappy, Stack, Snake, Breakout, Asteroids, Climb, Kart, Fishing, Simon,
    Memory, Shells, Trivia, TwentyQuestions, Scramble, Paint, Rps, Goodnight
}
