/*
 * Holds one frame of the buddy's body as a value-type record. Discrete grid choices such as eyes,
 * mouth, arms, legs, brows and tears sit beside continuous transforms for scale, squash, rotation,
 * offset and lift. Property initialisers give each member its neutral value, but
 * default(BuddyPose) skips them and leaves every factor at 0. CellPose copies the pose and resets
 * only the transforms, so two poses that differ only there yield equal cell poses under the
 * member-wise equality of a record struct.
 */
namespace FenneFen;

/// <summary>
/// The buddy's declarative body pose. The app describes WHAT the whole
/// body is doing this frame (jumping, walking, sleeping, a wave, a bump into a
/// wall, an angry glare) as one combination of eyes/mouth/arms/legs.
///
/// It also carries continuous transforms beyond the body language: scale and
/// asymmetric squash &amp; stretch (each grown from a chosen anchor), a rotation
/// pivoting about a chosen point, and sub-cell translation, plus face extras —
/// eyebrows, a shine highlight and tears.
///
/// Everything has a NEUTRAL default (no transform, scale and squash factors 1,
/// other numeric fields 0, legs Stand).
/// </summary>
public record struct BuddyPose
{
    public BuddyPose() { }

    /// <summary>Cells the whole body shifts from its resting spot.</summary>
    public int BodyShift { get; set; }

    /// <summary>Draw the body one cell taller this pass.</summary>
    public bool Stretch { get; set; }

    /// <summary>The eye style currently on the buddy.</summary>
    public EyeStyle Eyes { get; set; } = EyeStyle.Open;

    /// <summary>Horizontal gaze nudge of the pupils, in cells
    /// (-1 / 0 / 1): look around without changing the eye style.</summary>
    public int LookX { get; set; }

    /// <summary>Vertical gaze nudge of the pupils (-1 / 0 / 1).</summary>
    public int LookY { get; set; }

    /// <summary>The mouth style currently on the buddy.</summary>
    public MouthStyle Mouth { get; set; } = MouthStyle.None;

    /// <summary>The arm arrangement currently on the buddy.</summary>
    public ArmStyle Arms { get; set; } = ArmStyle.Rest;

    /// <summary>Raise the left arm to a wave pose.</summary>
    public bool RaiseLeft { get; set; }

    /// <summary>Raise the right arm to a wave pose.</summary>
    public bool RaiseRight { get; set; }

    /// <summary>A bump into a wall on the given side. Null off the wall.</summary>
    public WallSide? Bump { get; set; }

    /// <summary>The leg shape.</summary>
    public LegStyle Legs { get; set; } = LegStyle.Stand;

    /// <summary>One-cell leg stagger for a walk cycle (-1 left leg out / 1 right
    /// leg out / 0 even).</summary>
    public int LegSwing { get; set; }

    /// <summary>Blush marks under the eyes.</summary>
    public bool Blush { get; set; }

    /// <summary>Angry puffs by the ears.</summary>
    public bool Fume { get; set; }

    /// <summary>Continuous horizontal scale factor (1 = normal) — use
    /// <see cref="SquashX"/>/<see cref="SquashY"/> for asymmetric per-axis
    /// squash &amp; stretch instead.</summary>
    public double ScaleX { get; set; } = 1d;

    /// <summary>Continuous vertical scale factor (1 = normal).</summary>
    public double ScaleY { get; set; } = 1d;

    /// <summary>Rotation about <see cref="RotationAnchor"/>, in degrees.
    /// Small values wobble; large ones tumble.</summary>
    public double Rotation { get; set; }

    /// <summary>Where <see cref="Rotation"/> pivots — defaults to the bottom
    /// (feet-planted).</summary>
    public PoseAnchor RotationAnchor { get; set; } = PoseAnchor.Bottom;

    /// <summary>Where <see cref="ScaleX"/>/<see cref="ScaleY"/> grow FROM —
    /// defaults to the bottom (feet-planted).</summary>
    public PoseAnchor ScaleAnchor { get; set; } = PoseAnchor.Bottom;

    /// <summary>Continuous horizontal sub-cell translation.</summary>
    public double OffsetX { get; set; }

    /// <summary>Continuous vertical sub-cell translation.</summary>
    public double OffsetY { get; set; }

    /// <summary>Extra lift of the body above its resting spot, in cells.
    /// 0 (the default) changes nothing.</summary>
    public double LiftCells { get; set; }

    /// <summary>Asymmetric horizontal squash &amp; stretch factor grown from
    /// <see cref="SquashAnchor"/> (1 = normal). Independent of <see cref="ScaleX"/>.</summary>
    public double SquashX { get; set; } = 1d;

    /// <summary>Asymmetric vertical squash &amp; stretch factor grown from
    /// <see cref="SquashAnchor"/> (1 = normal).</summary>
    public double SquashY { get; set; } = 1d;

    /// <summary>Where <see cref="SquashX"/>/<see cref="SquashY"/> grow from —
    /// defaults to the center, a true both-axis squash &amp; stretch.</summary>
    public PoseAnchor SquashAnchor { get; set; } = PoseAnchor.Center;

    /// <summary>Eyebrows over the eyes.</summary>
    public BrowStyle Brows { get; set; } = BrowStyle.None;

    /// <summary>A shine highlight in the eyes.</summary>
    public bool EyeShine { get; set; }

    /// <summary>A tear on the left cheek, by cell step (<c>null</c> = none).</summary>
    public int? TearLeft { get; set; }

    /// <summary>A tear on the right cheek, by cell step (<c>null</c> = none).</summary>
    public int? TearRight { get; set; }

    /// <summary>The cell-grid half of this pose — every member EXCEPT the
    /// continuous canvas transforms (scale, rotation, lift, the per-axis
    /// squash &amp; offset block), which are reset to their neutral values.</summary>
    public readonly BuddyPose CellPose
    {
        // The getter is readonly, so it cannot assign to this; it works on a local copy instead
        // and leaves the caller's pose untouched.
        get
        {
            // Struct assignment copies every member, so each grid member not reset below
            // (BodyShift, Stretch, Eyes, LookX, Legs, LegSwing, Blush, Brows, the tears and the
            // rest) passes through unchanged.
            BuddyPose p = this;
            // Scale factors go back to 1, not 0: 1 leaves the size as it is, while 0 would
            // collapse the body to nothing.
            p.ScaleX = 1d;
            p.ScaleY = 1d;
            p.Rotation = 0d;
            // Anchors are reset as well, even though they move nothing at neutral scale and
            // rotation; otherwise a pose with Rotation 0 but RotationAnchor Center would not equal
            // the default cell pose.
            p.RotationAnchor = PoseAnchor.Bottom;
            p.ScaleAnchor = PoseAnchor.Bottom;
            // Offsets and lift return to 0, their default of no movement.
            p.OffsetX = 0d;
            p.OffsetY = 0d;
            p.LiftCells = 0d;
            // Squash returns to factor 1 and to the Center anchor, matching its initialiser rather
            // than the Bottom anchor that scale and rotation use.
            p.SquashX = 1d;
            p.SquashY = 1d;
            p.SquashAnchor = PoseAnchor.Center;
            // For example, a pose with ScaleY 0.8, Rotation 10 and Blush true comes back with
            // ScaleY 1, Rotation 0 and Blush still true.
            return p;
        }
    }

}
