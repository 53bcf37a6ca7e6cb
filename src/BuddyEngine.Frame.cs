/*
 * Builds the frame Tick publishes. MakeFrame poses the buddy for the resolved mode (the modes
 * without a pose helper of their own are posed here from their timestamps and styles), lays the
 * mood over that pose, blends it, carries the inertia of a mode change, adds the wall wobble, and
 * then copies the timers and effects the views draw from into a BuddyFrame.
 */
using System;
using System.Linq;

namespace FenneFen;

public sealed partial class BuddyEngine
{
    BuddyFrame MakeFrame(double now)
    {
        var blinking = now < blinkUntil;
        var pose = Mode switch
        {
            BuddyMode.Acting when act is { } current => ActPose(current, now - actTime, now, blinking),
            BuddyMode.Held => HoldPose(now - holdTime, now, blinking),
            BuddyMode.Exploding => explodePose,
            _ => new BuddyPose(),
        };
        switch (Mode)
        {
            case BuddyMode.Spinning: SpinPose(ref pose, now); break;
            case BuddyMode.Greeting: GreetPose(ref pose, now); break;
            case BuddyMode.Annoyed: AnnoyPose(ref pose, now); break;
            case BuddyMode.Acting or BuddyMode.Held or BuddyMode.Exploding: break;
            default: ModePose(ref pose, now, blinking); break;
        }

        var beat = now - moodBeatTime;
        var context = new MoodContext
        {
            Tier = moodTier,
            Strength = moodStrength,
            Mode = Mode,
            Act = Mode == BuddyMode.Acting ? act : null,
            AnnoyMove = Mode == BuddyMode.Annoyed ? annoyMove : null,
            AnnoyLevel = Mode == BuddyMode.Annoyed ? annoyLevel : 0,
            HoldStyle = isHeld ? holdStyle : null,
            Elapsed = MoodElapsed(now),
            Now = now,
            Blinking = blinking,
            Beat = moodTier != MoodTier.Neutral && !moodStill && beat < MoodLayer.BeatLength ? beat : null,
            ReduceMotion = MoodLayer.ReduceMotion,
        };
        MoodLayer.Apply(ref pose, context);
        SmoothPose(ref pose, now, BlendRate(now));
        ApplyInertia(ref pose, now);
        ApplyBounce(ref pose, now);

        return new BuddyFrame
        {
            Pose = pose,
            Mode = Mode,
            Time = now,
            ShockElapsed = now - shockTime,
            Trail = TrailOffsets.ToList(),
            HurtSide = Mode == BuddyMode.Hurt ? hurtSide : null,
            HurtElapsed = now - hurtTime,
            Hearts = hearts.ToList(),
            AnnoyLevel = Mode == BuddyMode.Annoyed ? annoyLevel : 0,
            PokeElapsed = now - pokeTime,
            AnnoyMove = annoyMove,
            AnnoyWord = annoyWord,
            AnnoyLook = annoyLook,
            MoveElapsed = now - moveTime,
            ExplodeElapsed = now - explodeTime,
            ExplodeSeed = explodeSeed,
            Cell = Growing(now),
            Act = Mode == BuddyMode.Acting ? act : null,
            ActElapsed = now - actTime,
            HoldStyle = isHeld ? holdStyle : null,
            HoldElapsed = now - holdTime,
            LaunchElapsed = isLaunching ? now - launchTime : null,
            MoodContext = context,
        };
    }

    /// <summary>Poses for the modes that have no helper of their own.</summary>
    void ModePose(ref BuddyPose pose, double now, bool blinking)
    {
        var open = blinking ? EyeStyle.Closed : EyeStyle.Open;
        switch (Mode)
        {
            case BuddyMode.Sleeping:
                // Slumped one row, breathing slowly.
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.Small;
                pose.BodyShift = 1;
                pose.Stretch = Breath(now, 4.2) == 1;
                break;
            case BuddyMode.Waking:
            {
                var e = now - wakeTime;
                pose.Mouth = MouthStyle.Small;
                if (wakeStyle == 0)
                {
                    // A big stretch with both arms up, then the eyes open.
                    pose.Arms = e < 0.7 ? ArmStyle.Up : ArmStyle.Rest;
                    pose.Stretch = e < 0.7;
                    pose.Eyes = e < 0.5 ? EyeStyle.Closed : e < 0.8 ? EyeStyle.Squint : EyeStyle.Open;
                }
                else
                {
                    // Blinks awake, glancing one way then the other.
                    pose.Eyes = (int)(e / 0.18) % 2 == 0 ? EyeStyle.Squint : EyeStyle.Open;
                    pose.LookX = e < 0.55 ? -1 : 1;
                }
                break;
            }
            case BuddyMode.Dragged:
                // Dangling, leaning against the way he is pulled.
                pose.Legs = LegStyle.Dangle;
                pose.Eyes = EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Small;
                pose.Arms = ArmStyle.Up;
                pose.Rotation = Math.Max(-20, Math.Min(20, -DragVelocity * 1.5));
                pose.LegSwing = DragVelocity > 1 ? -1 : DragVelocity < -1 ? 1 : 0;
                break;
            case BuddyMode.Dropped:
            {
                // Lands in a squash: style 0 a plain plop, 1 a launch landing, 2 flopping limp.
                var e = now - dropTime;
                SetScale(ref pose, Settle(e, dropStyle == 1 ? 0.25 : 0.14));
                pose.Eyes = dropStyle == 2 ? EyeStyle.Dizzy : dropStyle == 1 ? EyeStyle.Happy : e < 0.15 ? EyeStyle.Closed : open;
                pose.Mouth = dropStyle == 1 ? MouthStyle.Big : MouthStyle.Small;
                break;
            }
            case BuddyMode.Shocked:
            {
                var e = now - shockTime;
                pose.Eyes = EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Small;
                if (shockStyle == 0)
                {
                    // Jumps out of his skin, arms flung up.
                    pose.LiftCells = 1.5 * Math.Sin(Math.Min(1, e / 0.35) * Math.PI);
                    pose.Arms = ArmStyle.High;
                    pose.Legs = pose.LiftCells > 0.25 ? LegStyle.Dangle : LegStyle.Stand;
                }
                else
                {
                    // Stands bolt upright with a shiver.
                    pose.Stretch = true;
                    pose.OffsetX = e < 0.3 ? Math.Sin(e * 60) : 0;
                }
                break;
            }
            case BuddyMode.Booped:
            {
                var e = now - boopTime;
                if (boopMeh == 0)
                {
                    SetScale(ref pose, Settle(e, 0.12));
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                    break;
                }
                // A meh: an unimpressed shrug in one of four styles, stronger at meh 2.
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Wavy;
                pose.LookX = annoyLook;
                var k = Math.Sin(Math.Min(1, e / InertiaLength) * Math.PI) * boopMeh;
                switch (mehStyle)
                {
                    case 0: pose.RaiseLeft = pose.RaiseRight = k > 0.3; break;
                    case 1: pose.Rotation = -annoyLook * 3 * k; break;
                    case 2: pose.ScaleY = 1 - 0.04 * k; pose.ScaleX = 1 + 0.02 * k; break;
                    default: pose.LookY = 1; break;
                }
                break;
            }
            case BuddyMode.Thrown:
                pose.Legs = LegStyle.Dangle;
                pose.Arms = ArmStyle.High;
                pose.Eyes = isLaunching ? EyeStyle.Happy : EyeStyle.Surprised;
                pose.Mouth = MouthStyle.Big;
                pose.Rotation = spinAngle;
                break;
            case BuddyMode.Hurt:
            {
                // Dizzy after a bonk, wobbling less and less.
                var e = now - hurtTime;
                pose.Eyes = EyeStyle.Dizzy;
                pose.Mouth = MouthStyle.Wavy;
                pose.Bump = hurtSide;
                pose.Rotation = Math.Sin(e * 8) * 4 * Math.Max(0, 1 - e / HurtDuration);
                break;
            }
            case BuddyMode.Thinking:
                pose.LookX = (int)(now / 1.5) % 2 == 0 ? 1 : -1;
                pose.LookY = -1;
                pose.Mouth = MouthStyle.Wavy;
                pose.RaiseRight = true;
                pose.Eyes = open;
                break;
            case BuddyMode.Talking:
                pose.Mouth = ((int)(now * 7) % 3) switch { 0 => MouthStyle.Big, 1 => MouthStyle.Small, _ => MouthStyle.Smile };
                pose.Eyes = open;
                break;
            case BuddyMode.Patted:
                // One of three grins, tilting into the stroke.
                pose.Eyes = patFace == 1 ? EyeStyle.Closed : EyeStyle.Happy;
                pose.Mouth = patFace == 0 ? MouthStyle.Smile : MouthStyle.Big;
                pose.Blush = true;
                pose.Rotation = Math.Max(-1, Math.Min(1, tilt)) * 5;
                break;
            default:
                // Idle: breathing, blinking, glancing around or following the pointer.
                pose.Eyes = open;
                pose.Mouth = MouthStyle.Smile;
                pose.LookX = gazeX ?? (now < lookUntil ? lookDirection : 0);
                pose.LookY = gazeY;
                pose.Stretch = Breath(now, 2.8) == 1;
                break;
        }
    }
}
