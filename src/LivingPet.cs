/*
 * Declares the vocabulary that describes the on-screen pet: modes, idle acts, reactions, sizes,
 * annoyance moves, sound effects, pointer reasons and help topics. It also holds explosion timing
 * constants and one interface, IBuddyFrameLink, which is the only contract here.
 */
using Avalonia;

namespace FenneFen;

public enum BuddyMode
{
    Idle, Sleeping, Waking, Dragged, Dropped, Shocked, Annoyed, Booped, Spinning, Greeting,
    Thrown, Impact, Hurt, Thinking, Talking, Patted, Acting, Exploding, Held
}

public enum BuddyReaction { Perk, Hop, Giggle, Love, No }

public enum BuddySize { Small, Medium, Large }

public enum BuddyLinkRate { Gentle, Normal, Fast }

/// <summary>
/// Implementers let callers change Rate at any time and end the link with Stop. The interface fixes
/// no behaviour after Stop.
/// </summary>
public interface IBuddyFrameLink
{
    BuddyLinkRate Rate { get; set; }
    void Stop();
}

public enum FenneFenAnimation
{
    Boop, Grumpy, Hearts, Hold, Spin, Greet, Bonk, Squish, Fidget, Chat, Sleep, Startle,
    Resize, Variety, Quirks, Watch, Reactions, Explode
}

public enum SoundEffect
{
    Boop, Grumpy, Hearts, Spin, Greet, Whoosh, Bonk, Squish, Startle, Snore, Babble, Send,
    Blink, Grow, Shrink, Giggle, Yawn, Sneeze, Hum, Camera, Pop, Stomp, Steam, Explode,
    Rebuild, Squeeze, Launch, Games
}

public static class ExplosionTiming
{
    /// <summary>
    /// C# inlines const values into the code that reads them, so a change takes effect only where
    /// that code is rebuilt.
    /// </summary>
    public const double GatherStart = 1.5;
    public const double GatherLength = 0.8;
    public const double GatherStagger = 0.3;
}

public enum PoseAnchor { Center, Top, Bottom, Left, Right }

public enum PointerReason
{
    TapMove, GlobalMove, LocalMove, TrackingArea, Show, Step, Size, Screens, MouseUp, FellThrough
}

public enum HoldStyle { Charge, Carry, Squirm, Bashful }

public enum HoldRelease { None, Launch }

public enum IdleFrequency { Rarely, Sometimes, Often }

/// <summary>
/// MoodPick and MoodTier list the same three members in the same order, so a cast between them
/// keeps the meaning. For example, (MoodTier)MoodPick.Sad is 2, which is MoodTier.Sad; reordering
/// either enum breaks that.
/// </summary>
public enum MoodPick { Happy, Neutral, Sad }

public enum MoodTier { Happy, Neutral, Sad }

public enum WallSide { Left, Right, Top, Bottom }

public enum Edge { Leading, Trailing, Top, Bottom }

public enum ProgressEvent { Thrown, Launched, Hugged, Chatted }

public static class BuddySizeExtensions
{
    extension(BuddySize size)
    {
        public string RawValue => size.RawName();

        /// <summary>Screen points per sprite cell: the 18 by 14 grid is 54 by 42 when Small.</summary>
        public double Cell => size switch
        {
            BuddySize.Small => 3,
            BuddySize.Medium => 5,
            _ => 8,
        };
    }

    public static BuddySize? FromRaw(string? raw) => PortKit.FromRawName<BuddySize>(raw);
}

public static class IdleFrequencyExtensions
{
    extension(IdleFrequency frequency)
    {
        public string RawValue => frequency.RawName();

        /// <summary>Seconds from one idle quirk to the next, drawn between the two bounds.</summary>
        public (double Lower, double Upper) Gap => frequency switch
        {
            IdleFrequency.Rarely => (90, 180),
            IdleFrequency.Sometimes => (40, 90),
            _ => (15, 40),
        };

        /// <summary>Seconds without any activity before a quirk may play.</summary>
        public double QuietTime => frequency switch
        {
            IdleFrequency.Rarely => 60,
            IdleFrequency.Sometimes => 30,
            _ => 10,
        };
    }

    public static IdleFrequency? FromRaw(string? raw) => PortKit.FromRawName<IdleFrequency>(raw);
}

public static class FenneFenAnimationExtensions
{
    extension(FenneFenAnimation animation)
    {
        public string RawValue => animation.RawName();
    }

    public static FenneFenAnimation[] AllCases => Enum.GetValues<FenneFenAnimation>();

    public static FenneFenAnimation? FromRaw(string? raw) => PortKit.FromRawName<FenneFenAnimation>(raw);
}
