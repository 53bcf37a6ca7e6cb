/*
 * Constant tables read by the pet's behaviour: annoyance moves grouped by levels 1 to 5, each
 * move's minimum play time, the phrases for each level, the tricks with their durations and the
 * idle subset, and the record for a floating heart. Moves and Words both treat a level below 1 as
 * level 1 and a level above 5 as level 5. Every lookup is a switch over constants, so the tables
 * share no state and can be called in any order.
 */
using System;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Members are declared in level order, and each group matches the pool that Moves returns for that
/// level.
/// </summary>
public enum AnnoyMove
{
    // level 1 — little things
    Glare, SideEye, Sigh, EyeRoll, ChinUp, Flinch,
    // level 2 — grumbling
    Huff, HeadShake, Pout, TapFoot, TurnAway, Grumble, Swat,
    // level 3 — more annoyed
    Stomp, ShakeFist, PuffUp, DoubleStomp, Lunge, Flail,
    // level 4 — hopping mad
    Tantrum, Steam, FistsUp, JumpRage, ShakeAll, Pound, Seethe,
    // level 5 — fully loaded
    Swell, Quake, Brace
}

public static class AnnoyMoveExtensions
{
    /// <summary>
    /// Static extension members on the enum type itself, read as AnnoyMove.MaxLevel and
    /// AnnoyMove.AllCases.
    /// </summary>
    extension(AnnoyMove)
    {
        // This is the last level that Moves and Words treat as distinct; any higher level falls
        // into their default arms.
        public static int MaxLevel => 5;

        // Every move, in enum order.
        public static AnnoyMove[] AllCases => Enum.GetValues<AnnoyMove>();
    }

    // The moves of one level; level 1 and below give the level-1 moves, 5 and above the level-5 ones.
    public static AnnoyMove[] Moves(int level)
    {
        // Each call builds a new array, so a caller that shuffles or edits the result does not
        // affect later calls.
        AnnoyMove[] pool =
            level switch
            {
                <= 1 => [AnnoyMove.Glare, AnnoyMove.SideEye, AnnoyMove.Sigh,
                    AnnoyMove.EyeRoll, AnnoyMove.ChinUp, AnnoyMove.Flinch],
                2 => [AnnoyMove.Huff, AnnoyMove.HeadShake, AnnoyMove.Pout,
                    AnnoyMove.TapFoot, AnnoyMove.TurnAway, AnnoyMove.Grumble, AnnoyMove.Swat],
                3 => [AnnoyMove.Stomp, AnnoyMove.ShakeFist, AnnoyMove.PuffUp,
                    AnnoyMove.DoubleStomp, AnnoyMove.Lunge, AnnoyMove.Flail],
                4 => [AnnoyMove.Tantrum, AnnoyMove.Steam, AnnoyMove.FistsUp,
                    AnnoyMove.JumpRage, AnnoyMove.ShakeAll, AnnoyMove.Pound, AnnoyMove.Seethe],
                _ => [AnnoyMove.Swell, AnnoyMove.Quake, AnnoyMove.Brace],
            };
        return pool;
    }

    /// <summary>
    /// Instance extension members, read as move.MinimumTime. For example, Sigh gives 0.7 and Glare
    /// falls through to 0.45, and no move goes above 0.75.
    /// </summary>
    extension(AnnoyMove move)
    {
        // The minimum time, in seconds, the move plays for.
        public double MinimumTime
            => move switch
            {
                AnnoyMove.Stomp => 0.55,
                AnnoyMove.PuffUp => 0.75,
                AnnoyMove.Sigh => 0.7,
                AnnoyMove.HeadShake or AnnoyMove.Pout => 0.6,
                AnnoyMove.Tantrum or AnnoyMove.Steam => 0.65,
                AnnoyMove.EyeRoll or AnnoyMove.TurnAway or AnnoyMove.DoubleStomp or AnnoyMove.Seethe => 0.75,
                AnnoyMove.ChinUp or AnnoyMove.Grumble or AnnoyMove.Flail or AnnoyMove.ShakeAll
                    or AnnoyMove.Swell or AnnoyMove.Quake or AnnoyMove.Brace => 0.6,
                AnnoyMove.Lunge or AnnoyMove.JumpRage or AnnoyMove.Pound => 0.65,
                AnnoyMove.Swat => 0.5,
                _ => 0.45  // Glare SideEye Flinch Huff TapFoot ShakeFist FistsUp
            };
    }

    // The words the buddy may say at each annoyance level.
    public static string[] Words(int level)
        => level switch
        {
            <= 1 => [""],  // level 1 says nothing
            2 => ["hmph", "ugh", "tsk", "really?", "mm.", "pfft", "seriously?"],
            3 => ["stop it!", "quit it!", "rude!", "hey!", "enough!", "cut it out!", "ow!"],
            4 => ["HEY!!", "GRR!!", "STOP!!", "ARGH!!", "!!!", "ENOUGH!!"],
            _ => ["!!!!", "GRRRR!!", "THAT'S IT", "I'M GONNA...", "..."]  // level 5 and above
        };
}

// The buddy's tricks; Quirks are the ones picked while idle.
public enum BuddyAct
{
    /// <summary>
    /// Every act gets an explicit duration below; only the seven from Stretch to Bounce are in the
    /// idle pool.
    /// </summary>
    Giggle, Hop, Wink, Stretch, Yawn, LookAround, Hum, Dance, Sneeze, Bounce,
    Nod, Shrug, Cheese, Appear, Reform, Boing, Flip, Snuggle,
    Happy = Hop
}

public static class BuddyActExtensions
{
    /// <summary>
    /// Read as BuddyAct.AllCases, this lists all eighteen acts in declaration order.
    /// </summary>
    extension(BuddyAct)
    {
        public static BuddyAct[] AllCases => Enum.GetValues<BuddyAct>();
    }

    // The idle pool — the gentle everyday tricks.
    public static BuddyAct[] Quirks => [
        BuddyAct.Stretch, BuddyAct.Yawn, BuddyAct.LookAround, BuddyAct.Hum, BuddyAct.Dance, BuddyAct.Sneeze,
        BuddyAct.Bounce
    ];

    /// <summary>
    /// Duration names seventeen acts; Snuggle and integers cast to BuddyAct outside the declared
    /// members take its 0.85 default. Hum is the longest at 2.6 seconds.
    /// </summary>
    extension(BuddyAct act)
    {
        // Duration in seconds.
        public double Duration
            => act switch
            {
                BuddyAct.Giggle => 0.60,
                BuddyAct.Hop => 0.50,
                BuddyAct.Wink => 0.60,
                BuddyAct.Stretch => 1.50,
                BuddyAct.Yawn => 1.70,
                BuddyAct.LookAround => 2.20,
                BuddyAct.Hum => 2.60,
                BuddyAct.Dance => 2.30,
                BuddyAct.Sneeze => 1.35,
                BuddyAct.Bounce => 1.10,
                BuddyAct.Nod => 0.80,
                BuddyAct.Shrug => 1.20,
                BuddyAct.Cheese => 1.10,
                BuddyAct.Appear => 0.55,
                BuddyAct.Reform => 1.00,
                BuddyAct.Boing => 0.65,
                BuddyAct.Flip => 1.00,
                _ => 0.85
            };

        // Builds a fresh Quirks array and scans it, so Hum gives true while Flip and Giggle give
        // false.
        public bool IsQuirk => Quirks.Contains(act);
    }
}

// One floating heart: when it was born, how long it lives, where it starts and how it moves.
public readonly record struct Heart(int Id, double Born, double Life,
    double X, double Y, double Rise, double Drift, double Size, double Phase, bool Small);
