/*
 * Turns a mood value into a happy, neutral or sad tier with a strength, reading a clamped
 * debugMood override when the environment is not quiet and one is stored, otherwise the shared
 * game progress mood.
 */
namespace FenneFen;

public static class MoodTierExtensions
{
    public static double HappyFrom => 0.7;

    public static double SadBelow => 0.25;

    public static (MoodTier, double) Reading(double mood)
    {
        if (mood >= HappyFrom)
            return (MoodTier.Happy, Math.Min(1.0, (mood - HappyFrom) / (1 - HappyFrom)));

        if (mood < SadBelow)
            return (MoodTier.Sad, Math.Min(1.0, (SadBelow - mood) / SadBelow));

        return (MoodTier.Neutral, 0);
    }

    public static (MoodTier, double) Current() => Reading(CurrentMood);

    private static double CurrentMood
    {
        get
        {
            if (!AppEnvironment.IsQuiet && Defaults.Standard.Has("debugMood"))
            {
                return Math.Clamp(Defaults.Standard.Double("debugMood", 0.0), 0.0, 1.0);
            }
            return GameProgress.Shared.Mood;
        }
    }
}
