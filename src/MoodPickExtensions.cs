/*
 * Maps each mood pick to the title, mood level and face that the viewer's picker shows, and
 * converts picks to and from raw names through PortKit. The Title, Mood and Pose switches name
 * only Happy and Neutral, and every other value gets the sad title, the 0.05 level and the sad
 * face.
 */
using System.Collections.Immutable;

namespace FenneFen;

public static class MoodPickExtensions
{
    extension(MoodPick pick)
    {
        public string RawValue => PortKit.RawName(pick);

        public string Id => pick.RawValue;

        // Enum.GetValues lists members in ascending order of their underlying values, so this
        // order follows the enum's numbering rather than its names.
        public static MoodPick[] AllCases => Enum.GetValues<MoodPick>();

        public static MoodPick? FromRaw(string raw) => PortKit.FromRawName<MoodPick>(raw);

        /// <summary>What the viewer's picker calls it.</summary>
        public string Title => pick switch
        {
            MoodPick.Happy => "Happy",
            MoodPick.Neutral => "Neutral",
            _ => "Sad",
        };

        /// <summary>The mood level the viewer shows for it.</summary>
        public double Mood => pick switch
        {
            MoodPick.Happy => 0.95,
            MoodPick.Neutral => 0.5,
            _ => 0.05,
        };

        /// <summary>The face the viewer draws — the buddy's own faces.</summary>
        public BuddyPose Pose => pick switch
        {
            MoodPick.Happy => new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile, Blush = true },
            MoodPick.Neutral => new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Small },
            _ => new BuddyPose { Eyes = EyeStyle.Sad, Mouth = MouthStyle.Frown, Brows = BrowStyle.Sad },
        };
    }
}
