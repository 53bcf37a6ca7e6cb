/*
 * Grants two launch gift skins and tracks their pop-up notices. Each grant is guarded by a granted
 * flag in Defaults, set before the skin is added. A notice flag is set only when that call
 * actually added the skin. The UI checks HasGiftNotice, calls GiftNoticeShown to clear a flag,
 * then reads GiftNotice for the content, which still knows what was cleared. Now and Progress can
 * be replaced for tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenneFen;

/// <summary>The two launch gifts, each granted at most once: Shade for an install during the launch
/// offer, Blaze for a Premium subscription first paid before the offer ended.</summary>
public static class LaunchOffer
{
    public const string ShadeGrantedKey = "launchShadeGranted";
    public const string ShadeNoticeKey = "launchShadeNoticePending";
    public const string BlazeGrantedKey = "launchBlazeGranted";
    public const string BlazeNoticeKey = "launchBlazeNoticePending";

    private static Skin? delivering;
    /// <summary>
    /// Records what GiftNoticeShown last cleared, so GiftNotice still knows it once the flag is
    /// gone.
    /// </summary>
    private static bool deliveringBetaEnd;

    public static readonly Skin Blaze = Skin.Blaze;
    public static readonly Skin Shade = Skin.Shade;

    /// <summary>The last moment of the launch offer, local time.</summary>
    public static readonly DateTimeOffset EndsAt =
        new(new DateTime(2027, 2, 1, 23, 59, 59, DateTimeKind.Local));

    /// <summary>The clock, injectable for tests.</summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>Where the owned skins live, injectable for tests.</summary>
    public static Func<GameProgress> Progress { get; set; } = () => GameProgress.Shared;

    public static bool IsLaunchMonth => IsLaunchMonthAt(Now());

    /// <summary>
    /// Inclusive: a moment exactly at EndsAt still counts as launch month.
    /// </summary>
    public static bool IsLaunchMonthAt(DateTimeOffset date) => date <= EndsAt;

    public static string EndsText =>
        EndsAt.LocalDateTime.ToString("MMM d", CultureInfo.CurrentCulture);

    /// <summary>True when this call added Blaze to the owned skins.</summary>
    public static bool GrantBlaze(bool equip = false)
    {
        // True only when Blaze was absent before and present after, so granting an owned skin
        // returns false.
        bool wasNew = !OwnsBlaze;
        Progress.Invoke().Grant(Blaze, equip);
        return wasNew && OwnsBlaze;
    }

    public static bool OwnsBlaze => Progress.Invoke().OwnedSkins.Contains(Blaze);

    /// <summary>Premium now, and first paid no later than the end of the offer.</summary>
    public static bool BlazeEligible(PremiumTier tier, DateTimeOffset? firstPaidAt) =>
        tier == PremiumTier.Premium && firstPaidAt is { } paid && paid <= EndsAt;

    /// <summary>Grants Blaze once to an eligible subscriber and marks its notice pending. Asking again
    /// is a safe no-op.</summary>
    public static bool GrantPaidBlaze(PremiumTier tier, DateTimeOffset? firstPaidAt, Defaults? defaults = null)
    {
        Defaults d = defaults ?? Defaults.Standard;
        // The granted flag is set before the grant, so when the skin is already owned the gift is
        // still marked done and no notice is left pending.
        if (!BlazeEligible(tier, firstPaidAt) || d.Bool(BlazeGrantedKey, false)) return false;
        d.Set(BlazeGrantedKey, true);
        if (!GrantBlaze()) return false;
        d.Set(BlazeNoticeKey, true);
        return true;
    }

    /// <summary>Always refuses in this build.</summary>
    public static bool DebugGrantBlaze() => false;

    public static bool OwnsShade => Progress.Invoke().OwnedSkins.Contains(Shade);

    public static bool GrantShade(bool equip = false)
    {
        bool wasNew = !OwnsShade;
        Progress.Invoke().Grant(Shade, equip);
        return wasNew && OwnsShade;
    }

    /// <summary>True when this call is the grant. Safe to call every launch.</summary>
    public static bool GrantLaunchGift(Defaults? defaults = null)
    {
        Defaults d = defaults ?? Defaults.Standard;
        // Same order as GrantPaidBlaze, with the offer window in place of eligibility.
        if (!IsLaunchMonth || d.Bool(ShadeGrantedKey, false)) return false;
        d.Set(ShadeGrantedKey, true);
        if (!GrantShade()) return false;
        d.Set(ShadeNoticeKey, true);
        return true;
    }

    /// <summary>Which gift is waiting to be shown, if any.</summary>
    public static Skin? PendingGift
    {
        get
        {
            Defaults d = Defaults.Standard;
            // Shade is checked first, so with both pending, Shade's notice goes out first and
            // Blaze's on the next round.
            if (d.Bool(ShadeNoticeKey, false)) return Shade;
            if (d.Bool(BlazeNoticeKey, false)) return Blaze;
            return null;
        }
    }

    /// <summary>A gift notice or the beta-end notice is waiting.</summary>
    public static bool HasGiftNotice => PendingGift != null || BetaEnd.NoticePending;

    /// <summary>Clears the pending flag WITHOUT granting: a shown notice stays shown. With no gift
    /// pending, the beta-end notice is the one delivered.</summary>
    public static void GiftNoticeShown()
    {
        // The beta-end notice is delivered only when no gift notice is pending.
        deliveringBetaEnd = PendingGift == null && BetaEnd.NoticePending;
        if (deliveringBetaEnd) { BetaEnd.NoticeShown(); return; }
        delivering = PendingGift;
        // Removes Blaze's notice flag when Blaze is being delivered, otherwise Shade's.
        Defaults.Standard.Remove(delivering == Blaze ? BlazeNoticeKey : ShadeNoticeKey);
    }

    /// <summary>The notice being delivered: the beta-end notice, Blaze's, or Shade's.</summary>
    public static PopupNotice GiftNotice =>
        deliveringBetaEnd ? BetaEnd.Notice
        : ((delivering ?? PendingGift) == Blaze ? BlazeNotice : ShadeNotice);

    /// <summary>
    /// EndsText formats the offer's end as a short month and day in the current culture.
    /// </summary>
    public static PopupNotice ShadeNotice =>
        new("New critter", Shade.Title + " joined you!",
            $"A launch gift, only until {EndsText}. Switch to {Shade.Title} in Settings.", Shade);

    public static PopupNotice BlazeNotice =>
        new("New critter", Blaze.Title + " joined you!",
            "Thanks for joining Premium in launch month. Switch to " + Blaze.Title + " in Settings.", Blaze);

    /// <summary>Always refuses in this build.</summary>
    public static bool DebugGrantShade() => false;
}
