/*
 * Counts the answers given today for the daily-limited tiers and combines that count with the
 * server's own remaining number. RecordAnswer adds one to a counter stored next to today's date
 * string. Sync stores the server's remaining count together with its day and tier. Remaining takes
 * the smaller of the local estimate and that server count, and uses the server count only while
 * both day and tier still match. Defaults and Now are settable properties, so the store and the
 * clock can be replaced.
 */
namespace FenneFen;

/// <summary>
/// Free and Lite are limited per day. The count lives in preferences; the day is
/// a string so it stays correct across restarts and midnight.
/// </summary>
public static class ChatAllowance
{
    public const int FreeLimit = 3;
    public const int LiteLimit = 20;

    public static int? Limit(PremiumTier tier) => tier switch
    {
        PremiumTier.Free => FreeLimit,
        PremiumTier.Lite => LiteLimit,
        _ => null  // Other tiers are unlimited
    };

    /// <summary>
    /// Demo builds are never limited, whatever the tier.
    /// </summary>
    public static bool IsLimited(PremiumTier tier) =>
        !ChatBackends.IsDemo && Limit(tier) != null;

    public static int Used => UsedIn(null);

    public static int UsedIn(Defaults? defaults)
    {
        var store = defaults ?? Defaults;
        // A count stored under an earlier day reads as 0, so a new day starts fresh without
        // anything being cleared.
        return store.String(DayKey) == Today ? store.Int(CountKey, 0) : 0;
    }

    public static int Remaining(PremiumTier tier) => Remaining(tier, null);

    public static int Remaining(PremiumTier tier, Defaults? defaults)
    {
        var store = defaults ?? Defaults;
        // A tier with no limit falls back to FreeLimit here; for Lite with 5 used the estimate is
        // 20 − 5 = 15.
        var anEstimate = Math.Max(0, (Limit(tier) ?? FreeLimit) - UsedIn(store));
        // The server's word from the last answer today, while it applies to this
        // person's tier; our own count only ever makes it smaller.
        if (store.String(ServerDayKey) == ServerToday
            && store.String(ServerTierKey) == tier.RawValue
            && store.Has(ServerLeftKey))
        {
            // With an estimate of 15, a server value of 12 gives 12 and a value of 18 gives 15; a
            // negative server value counts as 0.
            return Math.Min(anEstimate, Math.Max(0, store.Int(ServerLeftKey, 0)));
        }
        return anEstimate;
    }

    /// The server's account, paired with when and for whom: an old day, or another
    /// tier, makes its number unusable.
    public static void Sync(int remaining, PremiumTier tier, string? day = null, Defaults? defaults = null)
    {
        // Unlimited tiers store nothing, so an earlier server count is left as it was.
        if (Limit(tier) == null)
        {
            return;
        }
        var store = defaults ?? Defaults;
        store.Set(ServerDayKey, day ?? ServerToday);
        store.Set(ServerTierKey, tier.RawValue);
        store.Set(ServerLeftKey, Math.Max(0, remaining));
    }

    public static string ServerToday => Today;

    public static void RecordAnswer() => RecordAnswer(null);

    public static void RecordAnswer(Defaults? defaults)
    {
        var store = defaults ?? Defaults;
        // Counting from UsedIn means the first answer of a new day stores 1 under the new day
        // instead of adding to yesterday's count.
        var count = UsedIn(store) + 1;
        store.Set(DayKey, Today);
        store.Set(CountKey, count);
    }

    private static string Today
    {
        get
        {
            var now = Now();
            // A zero-padded local date, so comparing the strings for equality compares calendar
            // days.
            return $"{now.Year:0000}-{now.Month:00}-{now.Day:00}";
        }
    }

    public static Defaults Defaults { get; set; } = Defaults.Standard;
    public static Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public const string CountKey = "chatAnswersCount";
    public const string DayKey = "chatAnswersDay";
    public const string ServerLeftKey = "chatServerLeft";
    public const string ServerDayKey = "chatServerDay";
    public const string ServerTierKey = "chatServerTier";
}
