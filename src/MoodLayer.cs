/*
 * Layers a mood over a pose that a mode has already built, editing the pose in place through ref.
 * Apply picks the Happy or Sad branch by tier, and each branch then picks a per-mode or per-act
 * adjuster. Those adjusters damp or exaggerate motion, swap eye and mouth styles, and set blush,
 * lift and tear rows. Time comes from the context: Beat is seconds into a mood beat, and Elapsed
 * is seconds into the current mode or act. BeatNeedsSmooth and the two BeatEffectShows functions
 * tell the caller which frames the beat visibly changes. The class holds no mutable state of its
 * own, only constants and two fixed mode lists.
 */
namespace FenneFen;

/// <summary>How a critter's mood changes its motion and expression, applied on top of the pose
/// each mode already produced.</summary>
public static class MoodLayer
{
    /// <summary>
    /// Besides any beat timing, this value sets the sad carry swing in SadHeld: 3.2 - 1.4 × s, so
    /// the argument drops from 3.2 at s = 0 to 1.8 at s = 1.
    /// </summary>
    public const double BeatLength = 1.4;
    /// <summary>
    /// HappyAct also uses this as the lift threshold for the Hop grin: a lift above 0.05 cells
    /// shows the big mouth.
    /// </summary>
    public const double BeatStep = 0.05;

    /// <summary>Seconds between a critter's mood beats, by mood tier.</summary>
    public static (double Min, double Max) BeatGap(MoodTier tier) => tier switch
    {
        MoodTier.Happy => (6, 11),
        MoodTier.Sad => (7, 13),
        _ => (30, 60),
    };

    /// <summary>Whether this frame needs smoothing: always off a beat or when the pose moves,
    /// otherwise only while the mood's beat effect shows.</summary>
    public static bool BeatNeedsSmooth(MoodContext c, BuddyPose pose)
    {
        // With no beat running, smoothing is always wanted; the pattern also binds b for the tier
        // checks below.
        if (c.Beat is not double b) return true;
        // Any lift, rotation, stretch or offset away from rest already needs smoothing, so the
        // beat windows only have to cover frames whose pose is at rest.
        if (pose.LiftCells != 0 || pose.Rotation != 0 || pose.ScaleX != 1 || pose.ScaleY != 1
            || pose.OffsetX != 0 || pose.OffsetY != 0) return true;
        // On a beat with a pose at rest, smoothing depends on the tier's own window; tiers other
        // than Happy and Sad never need it here.
        return c.Tier switch
        {
            MoodTier.Happy => HappyBeatEffectShows(c, b),
            MoodTier.Sad => SadBeatEffectShows(c, b),
            _ => false,
        };
    }
    /// <summary>
    /// Reads the desktop setting on each access; the adjusters below use the ReduceMotion value
    /// carried in the context instead.
    /// </summary>
    public static bool ReduceMotion => Desktop.Current.ReduceMotion;

    /// <summary>
    /// Only the Happy and Sad tiers touch the pose; any other tier leaves the mode's pose exactly
    /// as built.
    /// </summary>
    public static void Apply(ref BuddyPose pose, MoodContext context)
    {
        switch (context.Tier)
        {
            case MoodTier.Happy: Happy(ref pose, context); break;
            case MoodTier.Sad: Sad(ref pose, context); break;
        }
    }

    // Scales a resting motion about rest.
    public static void ScaleMotion(ref BuddyPose pose, double factor)
    {
        // Lift, offsets and rotation rest at zero, so they are multiplied directly; the four scale
        // factors rest at 1, so only their distance from 1 is scaled.
        pose.LiftCells *= factor;
        pose.OffsetX *= factor;
        pose.OffsetY *= factor;
        pose.Rotation *= factor;
        // Example: ScaleY 1.1 with factor 0.5 gives 1 + 0.1 × 0.5 = 1.05, while factor 1.3 gives
        // 1.13; a factor above 1 exaggerates the motion.
        pose.ScaleX = 1 + (pose.ScaleX - 1) * factor;
        pose.ScaleY = 1 + (pose.ScaleY - 1) * factor;
        pose.SquashX = 1 + (pose.SquashX - 1) * factor;
        pose.SquashY = 1 + (pose.SquashY - 1) * factor;
    }

    /// <summary>
    /// Modes without a case keep the mode's pose. Impact is only damped to 85%, and Acting changes
    /// nothing unless the context names an act.
    /// </summary>
    public static void Happy(ref BuddyPose pose, MoodContext c)
    {
        switch (c.Mode)
        {
            case BuddyMode.Idle: HappyIdle(ref pose, c); break;
            case BuddyMode.Sleeping: HappySleep(ref pose, c); break;
            case BuddyMode.Thinking: HappyThinking(ref pose, c); break;
            case BuddyMode.Talking: HappyTalking(ref pose, c); break;
            case BuddyMode.Waking: HappyWaking(ref pose, c); break;
            case BuddyMode.Dragged: HappyDragged(ref pose, c); break;
            case BuddyMode.Thrown: HappyThrown(ref pose, c); break;
            case BuddyMode.Impact: ScaleMotion(ref pose, 0.85); break;
            case BuddyMode.Hurt: HappyHurt(ref pose, c); break;
            case BuddyMode.Dropped: HappyDropped(ref pose, c); break;
            case BuddyMode.Shocked: HappyShocked(ref pose, c); break;
            case BuddyMode.Booped: HappyBoop(ref pose, c); break;
            case BuddyMode.Spinning: HappySpin(ref pose, c); break;
            case BuddyMode.Greeting: HappyGreeting(ref pose, c); break;
            case BuddyMode.Patted: HappyPat(ref pose, c); break;
            case BuddyMode.Annoyed: HappyAnnoyed(ref pose, c); break;
            case BuddyMode.Held: HappyHeld(ref pose, c); break;
            case BuddyMode.Acting:
                if (c.Act is { } act) HappyAct(ref pose, act, c);
                break;
        }
    }

    /// <summary>
    /// Shine is added only to plain open eyes, so happy, closed or squinting eyes are left as they
    /// are.
    /// </summary>
    static void Brighten(ref BuddyPose pose) { if (pose.Eyes == EyeStyle.Open) pose.EyeShine = true; }

    static void Cheer(ref BuddyPose pose)
    {
        // Only blank, small or wavy mouths turn into a smile; a frown or a big mouth is kept.
        if (pose.Mouth is MouthStyle.None or MouthStyle.Small or MouthStyle.Wavy) pose.Mouth = MouthStyle.Smile;
    }

    // A bell over [0, length]: zero at both ends and outside, height at the middle.
    static double Arc(double t, double length, double height) =>
        t > 0 && t < length ? 4 * (t / length) * (1 - t / length) * height : 0;

    // A half sine over [0, length]: rises and falls back to zero.
    static double Envelope(double t, double length) =>
        t > 0 && t < length ? Math.Sin(t / length * Math.PI) : 0;

    /// <summary>
    /// The smile, blush and shine are set on every idle frame; the beat animation below runs on top
    /// of them.
    /// </summary>
    static void HappyIdle(ref BuddyPose pose, MoodContext c)
    {
        pose.Mouth = MouthStyle.Smile;
        pose.Blush = c.HappyGlow;
        Brighten(ref pose);
        // Returns after the face is set, so reduced motion still gets the smile and blush, just
        // without the hop, twirl or beam.
        if (c.Beat is not { } b || c.HappyBeatKind is not { } kind || c.ReduceMotion) return;

        switch (kind)
        {
            case 0: // the hop, then a springy settle after the landing
                // The arc peaks at b = 0.18 with 0.9 cells; at b = 0.09 it gives 4 × 0.25 × 0.75 ×
                // 0.9 ≈ 0.68.
                double lift = Arc(b, 0.36, 0.9);
                pose.LiftCells = lift;
                // Limbs change only above 0.1 cell, so the mode's arms and legs stay near takeoff
                // and landing.
                if (lift > 0.1) { pose.Arms = ArmStyle.Up; pose.Legs = LegStyle.Dangle; }
                if (b >= 0.36 && b < 0.6)
                {
                    // A damped cosine: at landing ease = 0 and settle = 1, giving ScaleY 0.92 and
                    // ScaleX 1.05; by ease ≈ 0.24, exp(-2.4) has shrunk it to about a tenth.
                    double ease = b - 0.36, settle = Math.Cos(ease * 26) * Math.Exp(-ease * 10);
                    pose.ScaleY = 1 - 0.08 * settle; pose.ScaleX = 1 + 0.05 * settle;
                }
                break;
            case 1: // the twirl, arms waving one at a time
                // The pattern binds twirl only while the half sine over 1.05 s is positive, so
                // nothing changes outside the twirl.
                if (Envelope(b, 1.05) is > 0 and var twirl)
                {
                    // The sine repeats every 0.7 s. At b = 0.175 it is 1, while the envelope is
                    // sin(π/6) = 0.5, so the rotation is 2.5.
                    pose.Rotation = Math.Sin(b * Math.PI / 0.35) * 5 * twirl;
                    pose.Eyes = EyeStyle.Happy;
                    pose.Blush = true;
                    // The ±0.3 thresholds leave a gap around each zero crossing where neither arm
                    // is raised, so the arms alternate rather than overlap.
                    pose.RaiseLeft = Math.Sin(b * Math.PI / 0.35) > 0.3;
                    pose.RaiseRight = Math.Sin(b * Math.PI / 0.35) < -0.3;
                }
                break;
            default: // beaming: happy eyes, a big grin easing to a smile, a small swell
                // The grin shows from 0.15 to 0.45, then a smile until 1. The swell envelope runs
                // from 0.15 to 0.65 and peaks at b = 0.4 with ScaleY 1.04.
                if (b > 0.15 && b < 1)
                {
                    pose.Eyes = EyeStyle.Happy; pose.Blush = true;
                    pose.Mouth = b < 0.45 ? MouthStyle.Big : MouthStyle.Smile;
                    pose.ScaleY = 1 + 0.04 * Envelope(b - 0.15, 0.5);
                }
                break;
        }
    }

    /// <summary>
    /// These windows matter only for frames with a pose at rest, since BeatNeedsSmooth already
    /// returns true for any motion. Modes not named here never show a happy beat effect.
    /// </summary>
    public static bool HappyBeatEffectShows(MoodContext c, double beat) =>
        c.Mode switch
        {
            BuddyMode.Thinking => beat > 0.2 && beat < 1.1,
            BuddyMode.Idle or BuddyMode.Talking => c.HappyBeatKind switch
            {
                0 => beat > 0.3 && beat < 1.32, // hop and landing settle
                1 => beat > 0.1 && beat < 1.2, // twirl
                _ => beat > 0.15 && beat < 1.05, // beaming
            },
            _ => false,
        };

    static void HappySleep(ref BuddyPose pose, MoodContext c)
    {
        // A smile shows only above a third of full strength; weaker moods sleep with a flat mouth.
        pose.Mouth = c.Strength > 0.33 ? MouthStyle.Smile : MouthStyle.Flat;
        pose.Blush = c.HappyGlow;
    }

    static void HappyThinking(ref BuddyPose pose, MoodContext c)
    {
        Brighten(ref pose);
        if (c.Beat is not { } b) return;
        // The hop peaks at 0.35 cells at b = 0.2, just as the small mouth begins, and is back to
        // zero by 0.4.
        pose.LiftCells = Arc(b, 0.4, 0.35);
        if (b is > 0.2 and < 1.1) pose.Mouth = MouthStyle.Small;
    }

    static void HappyTalking(ref BuddyPose pose, MoodContext c)
    {
        Brighten(ref pose);
        pose.Blush = c.HappyGlow;
        if (pose.Mouth == MouthStyle.Small) pose.Mouth = MouthStyle.Smile;
        // This assigns rather than adds, so on a beat it replaces any lift the talking mode
        // produced.
        if (c.Beat is { } b) pose.LiftCells = Arc(b, 0.4, 0.35); // a hop on the beat
    }

    static void HappyWaking(ref BuddyPose pose, MoodContext c)
    {
        // Checked in order: a wavy mouth gets a calmer, damped wake; a stretch only gets happy
        // eyes; any other wake is brightened and exaggerated to 130%.
        if (pose.Mouth == MouthStyle.Wavy) { pose.Mouth = MouthStyle.Small; ScaleMotion(ref pose, 0.6); return; }
        if (pose.Stretch) { pose.Eyes = EyeStyle.Happy; return; }
        Brighten(ref pose);
        pose.Mouth = MouthStyle.Smile;
        ScaleMotion(ref pose, 1.3);
    }

    static void HappyDragged(ref BuddyPose pose, MoodContext c)
    {
        pose.Blush = true;
        // A squinting drag gets happy eyes and keeps its mouth; any other drag keeps its eyes and
        // gets a smile.
        if (pose.Eyes == EyeStyle.Squint) pose.Eyes = EyeStyle.Happy; else pose.Mouth = MouthStyle.Smile;
    }

    static void HappyThrown(ref BuddyPose pose, MoodContext c)
    {
        pose.Blush = true;
        // Surprise turns happy only when no bump is shown.
        if (pose.Eyes == EyeStyle.Surprised && pose.Bump == null) pose.Eyes = EyeStyle.Happy;
    }

    static void HappyHurt(ref BuddyPose pose, MoodContext c)
    {
        ScaleMotion(ref pose, 0.75);
        // For the first 1.1 s the damped hurt face stays; after that the critter recovers to
        // bright open eyes.
        if (c.Elapsed > 1.1)
        {
            pose.Eyes = EyeStyle.Open; pose.EyeShine = true;
            pose.Mouth = MouthStyle.Small;
        }
    }

    static void HappyDropped(ref BuddyPose pose, MoodContext c)
    {
        ScaleMotion(ref pose, 1.2);
        // The first 0.2 s keep the mode's own face; only the exaggerated motion applies then.
        if (c.Elapsed > 0.2) { Brighten(ref pose); Cheer(ref pose); }
    }

    static void HappyShocked(ref BuddyPose pose, MoodContext c)
    {
        // The shock face stays for half a second before the smile takes over.
        if (c.Elapsed > 0.5) { pose.Mouth = MouthStyle.Smile; pose.Blush = c.HappyGlow; }
    }

    static void HappyBoop(ref BuddyPose pose, MoodContext c)
    {
        Brighten(ref pose);
        Cheer(ref pose);
        pose.Blush = true;
        // The sine goes from 0 at the boop up to 1 at 0.15 s and back to 0 at 0.3 s, adding at
        // most 0.6 cells to the mode's lift.
        if (c.Elapsed < 0.3) pose.LiftCells += Math.Sin(c.Elapsed / 0.3 * Math.PI) * 0.6; // up then back to rest
    }

    static void HappySpin(ref BuddyPose pose, MoodContext c)
    {
        pose.LiftCells *= 1.12;
        if (pose.Eyes == EyeStyle.Squint) pose.Eyes = EyeStyle.Happy;
    }

    static void HappyGreeting(ref BuddyPose pose, MoodContext c)
    {
        pose.LiftCells *= 1.3;
        Brighten(ref pose);
        if (pose.Eyes == EyeStyle.Happy && pose.Mouth == MouthStyle.Smile && c.HappyGlow) pose.Mouth = MouthStyle.Big;
    }

    static void HappyPat(ref BuddyPose pose, MoodContext c)
    {
        pose.Rotation *= 1.15;
        // The hop follows the clock (Now), not the pat's start. Its sine repeats about every 0.9
        // s, and the negative half is clamped to zero, so lift is added only on half of each
        // cycle, up to 0.25 cells.
        pose.LiftCells += Math.Max(0, Math.Sin(c.Now * 7)) * 0.25; // a small hop each stroke
    }

    static void HappyAnnoyed(ref BuddyPose pose, MoodContext c)
    {
        // Above level 3 the mood does not soften the annoyance at all.
        if (c.AnnoyLevel > 3) return;
        if (pose.Mouth == MouthStyle.Frown) pose.Mouth = c.AnnoyLevel <= 2 ? MouthStyle.Small : MouthStyle.Wavy;
        // This damping stacks with the moves below; at level 2, a Sigh gives 0.85 × 0.7 ≈ 0.6 of
        // the motion.
        if (c.AnnoyLevel <= 2) ScaleMotion(ref pose, 0.85);
        switch (c.AnnoyMove)
        {
            case AnnoyMove.Sigh:
                ScaleMotion(ref pose, 0.7); pose.Mouth = MouthStyle.Small;
                break;
            case AnnoyMove.HeadShake or AnnoyMove.TapFoot:
                if (pose.Mouth == MouthStyle.Wavy) pose.Mouth = MouthStyle.Small;
                break;
            case AnnoyMove.EyeRoll:
                if (c.Elapsed >= 0.55) pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Small;
                break;
            case AnnoyMove.Pout:
                // Only the stretch is exaggerated, by 25%; lift, offsets and rotation are kept.
                pose.ScaleX = 1 + (pose.ScaleX - 1) * 1.25; pose.ScaleY = 1 + (pose.ScaleY - 1) * 1.25;
                break;
            case AnnoyMove.Glare or AnnoyMove.SideEye or AnnoyMove.ChinUp:
                pose.Blush = true; break;
            case AnnoyMove.Grumble:
                if (pose.Mouth == MouthStyle.Frown) pose.Mouth = MouthStyle.Small;
                break;
        }
        // At the lowest level, once the move is over, a happy critter settles to a squint.
        if (c.AnnoyLevel <= 1 && c.AnnoyMove is { } move && c.Elapsed > move.MinimumTime + 0.45 && pose.Eyes != EyeStyle.Hidden)
        { pose.Eyes = EyeStyle.Squint; pose.Mouth = MouthStyle.Small; pose.Blush = true; }
    }

    static void HappyHeld(ref BuddyPose pose, MoodContext c)
    {
        // With no hold style, the held pose only gets shine on open eyes.
        switch (c.HoldStyle)
        {
            case null: Brighten(ref pose); break;
            case HoldStyle.Charge:
                pose.Blush = true;
                if (pose.Mouth == MouthStyle.Wavy) pose.Mouth = MouthStyle.Small;
                // Checked after the wavy fix, so closed eyes with arms up end on a smile either
                // way.
                if (pose.Eyes == EyeStyle.Closed && pose.Arms == ArmStyle.Up) pose.Mouth = MouthStyle.Smile;
                break;
            case HoldStyle.Carry:
                pose.Blush = true;
                if (pose.Mouth == MouthStyle.Small) pose.Mouth = MouthStyle.Smile;
                Brighten(ref pose);
                break;
            case HoldStyle.Squirm:
                switch (pose.Eyes)
                {
                    case EyeStyle.Open or EyeStyle.Surprised:
                        // The first 0.3 s keep surprised eyes before they turn happy.
                        pose.Eyes = c.Elapsed < 0.3 ? EyeStyle.Surprised : EyeStyle.Happy; pose.Mouth = MouthStyle.Smile; break;
                    case EyeStyle.Squint:
                        pose.Eyes = EyeStyle.Happy; pose.Mouth = MouthStyle.Big; pose.Blush = true; break;
                    default:
                        pose.Mouth = MouthStyle.Small; pose.Blush = true; break;
                }
                break;
        }
    }

    static void HappyAct(ref BuddyPose pose, BuddyAct act, MoodContext c)
    {
        // t is seconds into the act; it drives the timed face swaps below.
        double t = c.Elapsed;
        switch (act)
        {
            case BuddyAct.Giggle:
                pose.Rotation *= 1.3;
                pose.Mouth = t < 0.3 ? MouthStyle.Big : MouthStyle.Smile;
                break;
            case BuddyAct.Hop:
                ScaleMotion(ref pose, 1.25);
                // The grin shows only while the scaled hop is above BeatStep (0.05 cells), so a
                // critter on the ground keeps the act's mouth.
                if (pose.LiftCells > BeatStep) pose.Mouth = MouthStyle.Big;
                break;
            case BuddyAct.Wink:
                ScaleMotion(ref pose, 1.2);
                // The scaled lift is overwritten here, so only the other scaled motion stays, plus
                // a small hop peaking at 0.35 cells at t = 0.15.
                pose.LiftCells = Arc(t, 0.3, 0.35);
                break;
            case BuddyAct.Stretch:
                if (pose.Mouth == MouthStyle.Small) pose.Mouth = MouthStyle.Smile;
                Brighten(ref pose);
                break;
            case BuddyAct.Yawn:
                if (t >= 1.2)
                {
                    // From 1.2 s the yawn resolves: the eyes stay closed until 1.45 s, then turn
                    // happy, and the body shift is cleared.
                    pose.Eyes = t < 1.45 ? EyeStyle.Closed : EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                    pose.BodyShift = 0;
                }
                break;
            case BuddyAct.LookAround:
                Brighten(ref pose);
                Cheer(ref pose);
                break;
            case BuddyAct.Hum:
                pose.Rotation *= 1.3;
                // The integer slot flips every 0.33 s, so closed eyes turn happy in the odd slots
                // (0.33–0.66, 0.99–1.32, …) and blink in time.
                if (pose.Eyes == EyeStyle.Closed && (int)(t / 0.33) % 2 == 1)
                    pose.Eyes = EyeStyle.Happy;
                break;
            case BuddyAct.Dance:
                pose.LiftCells *= 1.5;
                pose.Rotation *= 1.2;
                pose.OffsetX *= 1.2;
                break;
            case BuddyAct.Sneeze:
                // After 0.86 s the sneeze is over: a squint until 1.05 s, then happy eyes, with a
                // smile throughout.
                if (t >= 0.86) { pose.Eyes = t < 1.05 ? EyeStyle.Squint : EyeStyle.Happy; pose.Mouth = MouthStyle.Smile; }
                break;
            case BuddyAct.Bounce:
                pose.LiftCells *= 1.25;
                break;
            case BuddyAct.Nod:
                pose.Blush = true;
                break;
            case BuddyAct.Shrug:
                pose.Mouth = MouthStyle.Smile;
                Brighten(ref pose);
                break;
            case BuddyAct.Cheese:
                pose.LiftCells *= 1.3;
                break;
            case BuddyAct.Appear:
                ScaleMotion(ref pose, 1.1);
                if (t > 0.18) { pose.Mouth = MouthStyle.Smile; pose.Blush = c.HappyGlow; }
                break;
            case BuddyAct.Reform:
                if (pose.Mouth == MouthStyle.Wavy) pose.Mouth = MouthStyle.Small;
                else { Brighten(ref pose); pose.Mouth = MouthStyle.Smile; }
                break;
            case BuddyAct.Boing:
                pose.LiftCells *= 1.25;
                break;
            case BuddyAct.Flip:
                // The arms go high only between 0.62 and 0.9 s into the flip.
                if (t > 0.62 && t < 0.9) pose.Arms = ArmStyle.High;
                break;
            case BuddyAct.Snuggle:
                pose.Rotation *= 1.25;
                break;
        }
    }

    /// <summary>The sad layer, scaled by the mood's strength: damped motion, slumped arms, a frown
    /// and drooping eyes, and tears at the higher strengths.</summary>
    public static void Sad(ref BuddyPose pose, MoodContext c)
    {
        // Strength is clamped to [0, 1] so every threshold and damping below stays in range; 1.4
        // becomes 1 and -0.2 becomes 0.
        double s = Math.Max(0, Math.Min(1, c.Strength));
        switch (c.Mode)
        {
            case BuddyMode.Idle: SadIdle(ref pose, c, s); break;
            case BuddyMode.Sleeping: SadSleep(ref pose, s); break;
            case BuddyMode.Thinking or BuddyMode.Talking: SadChat(ref pose, c, s); break;
            case BuddyMode.Waking: ScaleMotion(ref pose, SadDamp(s)); SlumpArms(ref pose, s); SadFace(ref pose, s); break;
            // Acting with no act named matches no case and leaves the pose unchanged.
            case BuddyMode.Acting when c.Act is { } act: SadAct(ref pose, act, c, s); break;
            case BuddyMode.Annoyed: SadAnnoyed(ref pose, c, s); break;
            case BuddyMode.Held: SadHeld(ref pose, c, s); break;
            case BuddyMode.Dragged or BuddyMode.Thrown: SadFlight(ref pose, c, s); break;
            case BuddyMode.Impact or BuddyMode.Hurt: SadHurt(ref pose, c, s); break;
            case BuddyMode.Dropped or BuddyMode.Shocked or BuddyMode.Booped: SadJolt(ref pose, c, s); break;
            // Only the lift is damped here; rotation, offsets and stretch keep their full size.
            case BuddyMode.Spinning or BuddyMode.Greeting: pose.LiftCells *= SadDamp(s); SlumpArms(ref pose, s); SadFace(ref pose, s); Hush(ref pose, s); break;
            // Patting keeps its blush and uses a higher smile threshold of 0.5, and from 0.75
            // shows one steady left tear row.
            case BuddyMode.Patted: ScaleMotion(ref pose, SadDamp(s)); if (pose.Mouth == MouthStyle.Big) pose.Mouth = MouthStyle.Smile; SadFace(ref pose, s, 0.5, keepBlush: true); if (s >= 0.75) pose.TearLeft = 1; break;
        }
    }

    /// <summary>How many tear rows fit below the eyes: one to three, fewer the lower the gaze.</summary>
    public static int SadTearRows(BuddyPose pose) =>
        Math.Max(1, Math.Min(3, 3 - pose.LookY));

    /// <summary>
    /// The 0.35 strength floor matches SadIdle's tear threshold, and 0.95 is where the left tear's
    /// growth window closes.
    /// </summary>
    public static bool SadBeatEffectShows(MoodContext c, double beat) =>
        c.Mode == BuddyMode.Idle && !c.ReduceMotion && c.Strength >= 0.35 && beat > 0.1 && beat < 0.95;

    /// <summary>
    /// At s = 0.5 the factor is 0.8.
    /// </summary>
    static double SadDamp(double s) => 1 - 0.4 * s; // motion down to 60% at full strength

    /// <summary>The shared sad face: open eyes turn sad, happy eyes close, a smile shrinks,
    /// the blush fades unless kept, and the eye shine goes.</summary>
    static void SadFace(ref BuddyPose pose, double s, double smileFrom = 0.3, bool keepBlush = false)
    {
        // Open eyes always turn sad, at any strength, but happy eyes close only from s = 0.5.
        pose.Eyes = pose.Eyes switch { EyeStyle.Open => EyeStyle.Sad, EyeStyle.Happy when s >= 0.5 => EyeStyle.Closed, var e => e };
        // Callers can raise the threshold for the smile, as Patted does with 0.5.
        if (pose.Mouth == MouthStyle.Smile && s >= smileFrom) pose.Mouth = MouthStyle.Small;
        if (s >= 0.5 && !keepBlush) pose.Blush = false;
        // Eye shine goes at every strength, even s = 0.
        pose.EyeShine = false;
    }

    /// <summary>
    /// At s = 0.5 or more a big mouth shrinks to small; other mouths are kept.
    /// </summary>
    static void Hush(ref BuddyPose pose, double s) { if (s >= 0.5 && pose.Mouth == MouthStyle.Big) pose.Mouth = MouthStyle.Small; }
    /// <summary>
    /// From 0.6, high arms drop to Up; other arm styles are kept.
    /// </summary>
    static void SlumpArms(ref BuddyPose pose, double s) { if (s >= 0.6 && pose.Arms == ArmStyle.High) pose.Arms = ArmStyle.Up; }

    /// <summary>
    /// A negative or NaN time gives null (no tear), and a still critter gets a steady single row.
    /// Otherwise rows count up from 0 to rows in steps, then one step shows nothing, and the cycle
    /// repeats. For example, step 0.2 and rows 3 give a 1 s cycle: t = 0.5 shows 2 rows, and t =
    /// 0.85 falls on the empty step.
    /// </summary>
    static int? Trickle(double t, double step, int rows, bool still) =>
        !(t >= 0) ? null : still ? 1 : (int)(t / step) % (rows + 2) is var c && c <= rows ? c : (int?)null;

    // A sigh on the beat: a body shift and a shut blink on the exhale.
    static void Sigh(ref BuddyPose pose, double beat)
    {
        // The body shifts for 0.6 s of the beat, and the blink sits inside that window from 0.2 to
        // 0.55.
        if (beat is >= 0.1 and < 0.7) pose.BodyShift = 1;
        // Only sad eyes blink shut, so eyes set by the mode to other styles are left as they are.
        if (beat is >= 0.2 and < 0.55 && pose.Eyes == EyeStyle.Sad) pose.Eyes = EyeStyle.Closed;
    }

    static void SadIdle(ref BuddyPose pose, MoodContext c, double s)
    {
        // Setting the frown before SadFace means SadFace's smile rule never applies in idle.
        pose.Mouth = MouthStyle.Frown;
        SadFace(ref pose, s);
        // The frown and sad eyes hold even without a beat or with reduced motion; only the sigh
        // and tears need the beat.
        if (c.Beat is not { } b || c.ReduceMotion) return;
        Sigh(ref pose, b);
        // Tear rows depend on the gaze height: LookY 0 gives 3 rows, LookY 1 gives 2, and LookY 2
        // or more gives 1.
        int maxRows = SadTearRows(pose);
        // One row every 0.16 s from b = 0.3; at b = 0.62, (0.32 / 0.16) gives 2 rows, capped by
        // maxRows.
        if (s >= 0.35 && b is >= 0.3 and < 0.95)
            pose.TearLeft = Math.Min(maxRows, (int)((b - 0.3) / 0.16)); // grows row by row over the beat
        // The right tear needs a stronger mood, starts 0.15 s later and lasts until b = 1.
        if (s >= 0.75 && b is >= 0.45 and < 1)
            pose.TearRight = Math.Min(maxRows, (int)((b - 0.45) / 0.16));
    }

    /// <summary>
    /// SadFace is not called, so the sleeping eyes are never changed.
    /// </summary>
    static void SadSleep(ref BuddyPose pose, double s)
    {
        if (s >= 0.5) pose.Mouth = MouthStyle.Frown;
        if (s >= 0.75) pose.TearLeft = 1;
    }

    static void SadChat(ref BuddyPose pose, MoodContext c, double s)
    {
        // Only thinking frowns outright; talking keeps its mouth apart from the Big-to-Small swap.
        if (c.Mode == BuddyMode.Thinking && s >= 0.5) pose.Mouth = MouthStyle.Frown;
        if (s >= 0.6 && pose.Mouth == MouthStyle.Big) pose.Mouth = MouthStyle.Small;
        SadFace(ref pose, s);
        if (c.Beat is { } b && !c.ReduceMotion) Sigh(ref pose, b);
    }

    /// <summary>
    /// Cases that return skip the trailing SadFace and Hush. Appear is the only case with no
    /// damping, though it still gets the sad face.
    /// </summary>
    static void SadAct(ref BuddyPose pose, BuddyAct act, MoodContext c, double s)
    {
        double f = SadDamp(s), t = c.Elapsed;
        switch (act)
        {
            case BuddyAct.Flip:
                pose.LiftCells *= f;
                break;
            case BuddyAct.Hop:
                // Hop is damped harder than the others: half the motion at s = 1 rather than 60%.
                ScaleMotion(ref pose, 1 - 0.5 * s);
                if (s >= 0.6 && pose.Eyes == EyeStyle.Surprised) pose.Eyes = EyeStyle.Sad;
                break;
            case BuddyAct.Stretch:
                ScaleMotion(ref pose, f); SlumpArms(ref pose, s);
                break;
            case BuddyAct.Yawn:
                ScaleMotion(ref pose, f);
                // At t = 1.5, (0.3 / 0.15) gives 2 rows, which is also the cap.
                if (s >= 0.4 && t > 1.2) pose.TearLeft = Math.Min(2, (int)((t - 1.2) / 0.15));
                SadFace(ref pose, s);
                // Returns before Hush, so a big yawn mouth stays big.
                return;
            case BuddyAct.Sneeze:
                ScaleMotion(ref pose, f);
                if (s >= 0.4 && t > 0.86) pose.TearRight = Math.Min(2, (int)((t - 0.86) / 0.15));
                SadFace(ref pose, s);
                return;
            case BuddyAct.Hum:
                ScaleMotion(ref pose, f);
                // A humming smile disappears rather than shrinking.
                if (s >= 0.3 && pose.Mouth == MouthStyle.Smile) pose.Mouth = MouthStyle.None;
                break;
            case BuddyAct.LookAround:
            case BuddyAct.Shrug:
            case BuddyAct.Reform:
                ScaleMotion(ref pose, f);
                // From s = 0.5, small or wavy mouths turn into a frown.
                if (s >= 0.5 && pose.Mouth is MouthStyle.Small or MouthStyle.Wavy) pose.Mouth = MouthStyle.Frown;
                break;
            case BuddyAct.Snuggle:
                ScaleMotion(ref pose, f);
                SadFace(ref pose, s, keepBlush: true);
                return;
            case BuddyAct.Appear:
                break;
            default:
                ScaleMotion(ref pose, f);
                break;
        }
        SadFace(ref pose, s);
        Hush(ref pose, s);
    }

    static void SadAnnoyed(ref BuddyPose pose, MoodContext c, double s)
    {
        // Every move except TurnAway is damped, down to 70% at s = 1.
        if (c.AnnoyMove.GetValueOrDefault() != AnnoyMove.TurnAway) ScaleMotion(ref pose, 1 - 0.3 * s);
        // At the lower levels, with eyes visible, a blank mouth always frowns, and a small or wavy
        // one frowns from s = 0.5.
        if (c.AnnoyLevel <= 2 && pose.Eyes != EyeStyle.Hidden) switch (pose.Mouth)
        {
            case MouthStyle.None: pose.Mouth = MouthStyle.Frown; break;
            case MouthStyle.Small or MouthStyle.Wavy: if (s >= 0.5) pose.Mouth = MouthStyle.Frown; break;
        }
        // At level 3 and up, with strong sadness and shut, squinting or angry eyes, a tear
        // trickles in 0.2 s steps up to 2 rows.
        if (c.AnnoyLevel >= 3 && s >= 0.6 && pose.Eyes is EyeStyle.Closed or EyeStyle.Squint or EyeStyle.Angry)
            pose.TearLeft = Trickle(c.Elapsed, 0.2, 2, c.ReduceMotion);
    }

    static void SadHeld(ref BuddyPose pose, MoodContext c, double s)
    {
        // f damps the held motion; t times the tear trickle and the carry swing.
        double f = SadDamp(s), t = c.Elapsed;
        switch (c.HoldStyle)
        {
            // Charge keeps its full motion and mouth; only open eyes turn sad and the shine goes.
            case HoldStyle.Charge:
                if (pose.Eyes == EyeStyle.Open) pose.Eyes = EyeStyle.Sad;
                pose.EyeShine = false;
                return;
            case HoldStyle.Carry:
                pose.LiftCells *= f;
                // The second argument goes from 3.2 at s = 0 to 1.8 at s = 1. The third is true
                // when the damped lift is at least 0.9 × f.
                pose.LegSwing = BuddyEngine.CarrySwing(t, 3.2 - BeatLength * s, pose.LiftCells >= 0.9 * f);
                SadFace(ref pose, s);
                return;
            case HoldStyle.Squirm:
                pose.Rotation *= 1 - 0.3 * s;
                switch (pose.Mouth)
                {
                    // A wavy squirm turns to a frown, and from s = 0.4 a tear trickles in 0.3 s
                    // steps up to 2 rows.
                    case MouthStyle.Wavy: pose.Mouth = MouthStyle.Frown; if (s >= 0.4) pose.TearLeft = Trickle(t, 0.3, 2, c.ReduceMotion); break;
                    // From s = 0.6, a big mouth sets both tears to zero rows.
                    case MouthStyle.Big: if (s >= 0.6) { pose.TearLeft = 0; pose.TearRight = 0; } break;
                    case MouthStyle.Small: pose.Mouth = MouthStyle.Frown; break;
                }
                SadFace(ref pose, s);
                return;
        }
        // A hold with no style, or a style not handled above, falls through to plain damping with
        // the sad face.
        ScaleMotion(ref pose, f);
        SadFace(ref pose, s);
        Hush(ref pose, s);
    }

    static void SadFlight(ref BuddyPose pose, MoodContext c, double s)
    {
        // A throw with high arms only slumps the arms and saddens the face; it returns before the
        // leg swing reset.
        if (c.Mode == BuddyMode.Thrown && pose.Arms == ArmStyle.High)
        { SlumpArms(ref pose, s); SadFace(ref pose, s); Hush(ref pose, s); return; }
        // From s = 0.6 the legs stop swinging.
        if (s >= 0.6) pose.LegSwing = 0;
        if (c.Mode == BuddyMode.Dragged)
        {
            // While dragged, surprise calms to open eyes and a frown; SadFace below then turns
            // those eyes sad.
            if (pose.Eyes == EyeStyle.Surprised && s >= 0.5) { pose.Eyes = EyeStyle.Open; pose.Mouth = MouthStyle.Frown; }
            else if (pose.Eyes == EyeStyle.Squint && s >= 0.6) { pose.TearLeft = 0; pose.TearRight = 0; }
        }
        SadFace(ref pose, s);
    }

    static void SadHurt(ref BuddyPose pose, MoodContext c, double s)
    {
        // Impact keeps its full motion and face; from s = 0.5 both tears are set to zero rows.
        if (c.Mode == BuddyMode.Impact) { if (s >= 0.5) { pose.TearLeft = 0; pose.TearRight = 0; } return; }
        pose.Rotation *= SadDamp(s);
        if (pose.Mouth == MouthStyle.Wavy) pose.Mouth = MouthStyle.Frown;
        // Example: at Elapsed 0.7, run is 0.4, so the left tear shows 2 rows, while the right gets
        // 0.1, which is 0 rows.
        double run = c.Elapsed - 0.3; // the right tear lags the left
        // Before 0.3 s, run is negative, so Trickle gives null and no tear shows yet.
        if (s >= 0.3) pose.TearLeft = Trickle(run, 0.2, 3, c.ReduceMotion);
        if (s >= 0.7) pose.TearRight = Trickle(run - 0.3, 0.2, 3, c.ReduceMotion);
    }

    static void SadJolt(ref BuddyPose pose, MoodContext c, double s)
    {
        ScaleMotion(ref pose, SadDamp(s));
        // Shock is not slumped; after half a second, a surprised face at s = 0.5 or more calms to
        // open eyes and a small mouth.
        if (c.Mode == BuddyMode.Shocked)
        { if (c.Elapsed > 0.5 && s >= 0.5 && pose.Eyes == EyeStyle.Surprised) { pose.Eyes = EyeStyle.Open; pose.Mouth = MouthStyle.Small; } }
        else
        { SlumpArms(ref pose, s); if (s >= 0.5 && pose.Mouth == MouthStyle.Small) pose.Mouth = MouthStyle.Frown; }
        SadFace(ref pose, s);
        Hush(ref pose, s);
    }

    /// <summary>
    /// The three beat modes plus Sleeping.
    /// </summary>
    public static readonly BuddyMode[] RestfulModes = [BuddyMode.Idle, BuddyMode.Sleeping, BuddyMode.Talking, BuddyMode.Thinking];

    /// <summary>
    /// The same three modes HappyBeatEffectShows gives windows for.
    /// </summary>
    public static readonly BuddyMode[] BeatModes = [BuddyMode.Idle, BuddyMode.Talking, BuddyMode.Thinking];
}
