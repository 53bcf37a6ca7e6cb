/*
 * Bundles everything one animation sample of the buddy carries into a single value type the render
 * loop can pass around: pose and mode, seconds into each running effect, the trail and hearts,
 * annoyance and act state, and mood. Every property is settable, so a frame is filled in field by
 * field. Equality is written out so that lists compare by content, and the hash agrees with it.
 */
using Avalonia;

namespace FenneFen;

/// <summary>One animation sample of the buddy. A struct — same field set as the Swift
/// `BuddyFrame`, but no per-frame heap allocation for the render loop to chew on.</summary>
public record struct BuddyFrame
{
    public BuddyFrame() { }

    /// <summary>
    /// These initializers run only through new BuddyFrame() or an object initializer.
    /// default(BuddyFrame) and fresh array slots skip them, which leaves reference-typed members
    /// such as Trail, Hearts and AnnoyWord null, and Equals needs Trail and Hearts to be non-null.
    /// </summary>
    public BuddyPose Pose { get; set; } = new();
    public BuddyMode Mode { get; set; } = BuddyMode.Idle;
    /// <summary>Seconds since app start; drives walk/wave/spin/wobble cycles.</summary>
    public double Time { get; set; }
    /// <summary>Seconds since the last shock. Drives the brief static-electricity snap,
    /// separate from Mode so the base face still reads through.</summary>
    public double ShockElapsed { get; set; }
    /// <summary>Recent foreground positions, oldest → newest; empty when still.</summary>
    public List<Size> Trail { get; set; } = [];
    /// <summary>Side of the screen being reeled off — the face tenses toward it.</summary>
    public WallSide? HurtSide { get; set; }
    /// <summary>Seconds into a wall reel. Ramps to full tension.</summary>
    public double HurtElapsed { get; set; }
    /// <summary>
    /// Lists are reference types, so copying the frame copies only the reference. A copy and its
    /// source share one Hearts list, and one Trail, so a change made through either shows in both.
    /// </summary>
    public List<Heart> Hearts { get; set; } = [];
    public int AnnoyLevel { get; set; }
    public double PokeElapsed { get; set; }
    public AnnoyMove AnnoyMove { get; set; } = AnnoyMove.Glare;
    public string AnnoyWord { get; set; } = "";
    public int AnnoyLook { get; set; } = 1;
    public double MoveElapsed { get; set; }
    public double ExplodeElapsed { get; set; }
    public int ExplodeSeed { get; set; }
    /// <summary>The cell to face (column, in <c>GridLayout.Velocity</c> direction units) when
    /// <see cref="Pose"/> is <c>Notice</c> — the buddy is aware of screenies off that way in
    /// the grid. Null for any other pose: the face is that direction's own gesture anyway.</summary>
    public double? Cell { get; set; }
    /// <summary>The playful act in progress, or null for none — see <c>ActInterpreter.TimeFrac</c>.</summary>
    public BuddyAct? Act { get; set; }
    /// <summary>Seconds into <see cref="Act"/>; 0 at its start. Ignored while it is null.</summary>
    public double ActElapsed { get; set; }
    public HoldStyle? HoldStyle { get; set; }
    /// <summary>Seconds into a watched grab/throw in <see cref="BuddyMode.Hold"/> — drives its
    /// once-per-hold slam. Ignored outside a held grab/throw.</summary>
    public double HoldElapsed { get; set; }
    /// <summary>Amber throb during a click-flurry teaching beat. 0 = off, 1 = fully lit.</summary>
    public double Glow { get; set; }
    /// <summary>Seconds since the throw released — a launch/impact animation window; null when
    /// nothing is playing, which keeps a steady-state drag or settle free of a launch rebuild every frame.</summary>
    public double? LaunchElapsed { get; set; }
    public MoodContext MoodContext { get; set; } = MoodContext.Neutral;

    /// <summary>
    /// Default record equality would compare Trail and Hearts by reference. SequenceEqual compares
    /// their elements in order instead, so two frames holding separate lists with the same contents
    /// are equal.
    /// </summary>
    public bool Equals(BuddyFrame other) =>
        Pose == other.Pose && Mode == other.Mode && Time == other.Time &&
        ShockElapsed == other.ShockElapsed && Trail.SequenceEqual(other.Trail) &&
        HurtSide == other.HurtSide && HurtElapsed == other.HurtElapsed &&
        Hearts.SequenceEqual(other.Hearts) && AnnoyLevel == other.AnnoyLevel &&
        PokeElapsed == other.PokeElapsed && AnnoyMove == other.AnnoyMove &&
        AnnoyWord == other.AnnoyWord && AnnoyLook == other.AnnoyLook &&
        MoveElapsed == other.MoveElapsed && ExplodeElapsed == other.ExplodeElapsed &&
        ExplodeSeed == other.ExplodeSeed && Cell == other.Cell && Act == other.Act &&
        ActElapsed == other.ActElapsed && HoldStyle == other.HoldStyle &&
        HoldElapsed == other.HoldElapsed && Glow == other.Glow &&
        LaunchElapsed == other.LaunchElapsed && MoodContext == other.MoodContext;
    /// <summary>
    /// Hashes only eight fields, the most HashCode.Combine takes, and hashes the lists by Count
    /// rather than content. Frames that are equal under Equals have element-equal lists and
    /// therefore equal counts, so the hash stays consistent. Frames that differ only in unhashed
    /// fields simply collide.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Pose, Mode, Time, Trail.Count, Hearts.Count, AnnoyLevel, Act, MoodContext);
}
