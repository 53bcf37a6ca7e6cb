/*
 * A mutable value record that bundles a mood reading with animation state; the explicit
 * parameterless constructor makes the property initializers run for new(), so a fresh context
 * starts neutral and idle.
 */
using System;
using System.Linq;

namespace FenneFen;

public record struct MoodContext
{
    public MoodContext()
    {
    }

    public MoodTier Tier { get; set; } = MoodTier.Neutral;
    public double Strength { get; set; } = 0;
    public BuddyMode Mode { get; set; } = BuddyMode.Idle;
    public BuddyAct? Act { get; set; } = null;
    public AnnoyMove? AnnoyMove { get; set; } = null;
    public int AnnoyLevel { get; set; } = 0;
    public HoldStyle? HoldStyle { get; set; } = null;
    public double Elapsed { get; set; } = 0;
    public double Now { get; set; } = 0;
    public bool Blinking { get; set; } = false;
    public double? Beat { get; set; } = null;
    public bool ReduceMotion { get; set; } = false;

    /// <summary>
    /// Sets the same values the initializers give, and the nullable fields stay null.
    /// </summary>
    public static MoodContext Neutral => new()
    {
        Tier = MoodTier.Neutral,
        Strength = 0,
        Mode = BuddyMode.Idle,
        Elapsed = 0,
        Now = 0,
    };

    /// <summary>
    /// True when the current mode is one of the mood layer's restful modes.
    /// </summary>
    public readonly bool Restful => MoodLayer.RestfulModes.Contains(Mode);
}
