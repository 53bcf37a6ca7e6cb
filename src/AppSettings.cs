/*
 * Keeps the companion's user settings in memory and mirrors each change into a Defaults store, so
 * the constructor can rebuild them on the next run. The constructor reads every key once. It
 * migrates older layouts (the single sleep toggle, the paid-or-not boolean, a pre-tier gift) and
 * settles the Premium tier before loading the Premium-only flags. After that, each public setter
 * updates its field, writes its key and raises a notification through Notify. The tier governs two
 * flags, hiding from screen sharing and invisibility, whose stored values can outlive it. BetaEnd
 * decides from a build flag and a replaceable clock whether a beta build's end notice is still
 * due.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>Where user settings live: stored in Defaults, read back when the app starts.</summary>
public sealed class AppSettings : Observable
{
    /// <summary>
    /// The backing store every setter writes through; the shared instance uses Defaults.Standard,
    /// while the internal constructor accepts any store.
    /// </summary>
    private readonly Defaults defaults;

    /// <summary>
    /// Holds switched-off animations rather than switched-on ones, so an empty set means everything
    /// plays and an animation missing from the stored list counts as on.
    /// </summary>
    private HashSet<FenneFenAnimation> disabledAnimations;
    private bool soundsOn;
    private double soundVolume;
    /// <summary>
    /// Same shape as disabledAnimations: listed effects are off, and the constructor seeds it from
    /// each effect's DefaultOn when nothing is stored.
    /// </summary>
    private HashSet<SoundEffect> disabledSounds;
    private PremiumTier premiumTier;
    /// <summary>
    /// Cached copy of premiumTier.IsPaid, kept in step by the constructor and the PremiumTier
    /// setter.
    /// </summary>
    private bool isPremium;
    private bool hideFromScreenShare;
    private bool critterInvisible;
    private IdleFrequency idleFrequency;
    private BuddySize size;
    private ResponseLength responseLength;
    private AnswerEffort answerEffort;
    private bool describeScreen;
    private bool checkForUpdates;
    private bool launchAtLogin;
    private bool loginItemNeedsApproval;
    /// <summary>
    /// Running totals, read from the store at startup and rewritten by AddPat, AddClick and
    /// AddExplosion.
    /// </summary>
    private int patCount;
    private int clickCount;
    private int explosionCount;

    /// <summary>
    /// Lazy defers building the shared settings, and every store read in the constructor, until
    /// Shared is first used; in its default mode the factory runs once even if threads race.
    /// </summary>
    private static readonly Lazy<AppSettings> SharedInstance = new(() => new AppSettings(Defaults.Standard));

    /// <summary>Shared by the menu tray, the panel, and the animation veto.</summary>
    public static AppSettings Shared => SharedInstance.Value;

    /// <summary>What the panel writes: animations currently switched off.</summary>
    public IReadOnlySet<FenneFenAnimation> DisabledAnimations
    {
        get => this.disabledAnimations;
        private set
        {
            // Copies the incoming set so the field never shares a set with the caller;
            // SetAnimation and SetAllAnimations both hand over sets of their own.
            var copy = new HashSet<FenneFenAnimation>();
            foreach (var item in value) copy.Add(item);
            this.disabledAnimations = copy;
            // Stored as raw strings in ordinal order, so the same set always writes the same list
            // whatever order the hash set enumerates in.
            this.defaults.Set(
                Key.DisabledAnimations,
                this.disabledAnimations.Select(a => a.RawValue).Order(StringComparer.Ordinal));
            this.Notify(nameof(this.DisabledAnimations));
        }
    }

    /// <summary>
    /// Reads the Sleep entry of the disabled set, the same entry the constructor seeds from the
    /// older sleepWhenIdle key.
    /// </summary>
    public bool SleepWhenIdle => this.IsOn(FenneFenAnimation.Sleep);

    public bool AllAnimationsOn => this.disabledAnimations.Count == 0;

    public bool IsOn(FenneFenAnimation animation) => !this.disabledAnimations.Contains(animation);

    /// <summary>
    /// Works on a copy and assigns it back so the DisabledAnimations setter runs, which stores and
    /// notifies; it does so even when the animation was already in the wanted state.
    /// </summary>
    public void SetAnimation(FenneFenAnimation animation, bool on)
    {
        var set = new HashSet<FenneFenAnimation>(this.disabledAnimations);
        if (on) set.Remove(animation);
        else set.Add(animation);
        this.DisabledAnimations = set;
    }

    /// <summary>
    /// Switching all off disables every case in AllCases; switching all on stores an empty list,
    /// which the constructor reads back as present and empty rather than falling back to the old
    /// sleep key.
    /// </summary>
    public void SetAllAnimations(bool on) => this.DisabledAnimations = on ? new HashSet<FenneFenAnimation>() : FenneFenAnimationExtensions.AllCases.ToHashSet();

    /// <summary>What the panel writes.</summary>
    public bool SoundsOn
    {
        get => this.soundsOn;
        set
        {
            this.soundsOn = value;
            this.defaults.Set(Key.SoundsOn, value);
            this.Notify(nameof(this.SoundsOn));
        }
    }

    /// <summary>What the panel writes.</summary>
    public double SoundVolume
    {
        get => this.soundVolume;
        set
        {
            this.soundVolume = value;
            // Stored as given; the constructor uses 0.6 only when the key is absent.
            this.defaults.Set(Key.SoundVolume, value);
            this.Notify(nameof(this.SoundVolume));
        }
    }

    /// <summary>What the panel writes: effects switched off.</summary>
    public IReadOnlySet<SoundEffect> DisabledSounds
    {
        get => this.disabledSounds;
        private set
        {
            var copy = new HashSet<SoundEffect>();
            foreach (var item in value) copy.Add(item);
            this.disabledSounds = copy;
            // Same ordinal-sorted raw-string form the constructor writes when it applies the snore
            // default.
            this.defaults.Set(
                Key.DisabledSounds,
                this.disabledSounds.Select(s => s.RawValue).Order(StringComparer.Ordinal));
            this.Notify(nameof(this.DisabledSounds));
        }
    }

    public bool IsSoundOn(SoundEffect effect) => !this.disabledSounds.Contains(effect);

    public void SetSound(SoundEffect effect, bool on)
    {
        // Mirrors SetAnimation: copy, edit, then assign back through the setter that stores and
        // notifies.
        var set = new HashSet<SoundEffect>(this.disabledSounds);
        if (on) set.Remove(effect);
        else set.Add(effect);
        this.DisabledSounds = set;
    }

    public PremiumTier PremiumTier
    {
        get => this.premiumTier;
        set
        {
            // Notifies before the early return, so listeners hear every assignment, but the store
            // and the dependent flags are touched only on a real change.
            var oldValue = this.premiumTier;
            this.premiumTier = value;
            this.Notify(nameof(this.PremiumTier));
            if (this.premiumTier == oldValue) return;
            // The old bool keeps writing, so older builds still read a paid user as paid.
            this.defaults.Set(Key.Premium, this.premiumTier.IsPaid);
            this.defaults.Set(Key.PremiumTier, this.premiumTier.RawValue);
            if (this.IsPremium != this.premiumTier.IsPaid) this.IsPremium = this.premiumTier.IsPaid;
            // When the tier drops below Premium while a flag is still on, that flag's setter also
            // writes false to the store, erasing the kept choice; LapseTo avoids this path.
            if (this.premiumTier != PremiumTier.Premium && this.HideFromScreenShare) this.HideFromScreenShare = false;
            if (this.premiumTier != PremiumTier.Premium && this.CritterInvisible) this.CritterInvisible = false;
            if (this.premiumTier == PremiumTier.Premium && !this.HideFromScreenShare)
            {
                // Returning to Premium restores a flag only from its stored value, so a choice
                // kept across a lapse comes back on; ForgetKeptChoices is what erases that value.
                if (this.defaults.Bool(Key.HideFromScreenShare, false)) this.HideFromScreenShare = true;
            }

            if (this.premiumTier == PremiumTier.Premium && !this.CritterInvisible)
            {
                if (this.defaults.Bool(Key.CritterInvisible, false)) this.CritterInvisible = true;
            }
        }
    }

    /// <summary>This build ends no beta here; always false.</summary>
    public bool EndBetaIfOver()
    {
        return false;
    }

    /// <summary>Drops to the given tier, switching the Premium-only choices off first without storing that.</summary>
    public void LapseTo(PremiumTier tier)
    {
        // Writing the fields directly bypasses the setters, so the stored true values stay; the
        // notifications keep views in step even though nothing is written.
        this.hideFromScreenShare = false;
        this.critterInvisible = false;
        this.Notify(nameof(this.HideFromScreenShare));
        this.Notify(nameof(this.CritterInvisible));
        // Runs after the fields are cleared, so the tier setter finds both flags already off and
        // does not write false over the kept choices.
        this.PremiumTier = tier;
    }

    /// <summary>Lost access while staying free: the on bits go, so returning does not give them back; the off bits stay as written.</summary>
    public void ForgetKeptChoices()
    {
        // Only acts outside Premium; each key is written only when it holds true, so a stored
        // false or a missing key is left alone.
        if (this.premiumTier == PremiumTier.Premium) return;
        if (this.defaults.Bool(Key.HideFromScreenShare, false)) this.defaults.Set(Key.HideFromScreenShare, false);
        if (this.defaults.Bool(Key.CritterInvisible, false)) this.defaults.Set(Key.CritterInvisible, false);
    }

    public bool IsPremium
    {
        get => this.isPremium;
        // Private: only the constructor and the PremiumTier setter change it, so it cannot drift
        // from the tier.
        private set
        {
            this.isPremium = value;
            this.Notify(nameof(this.IsPremium));
        }
    }

    /// <summary>What the panel writes: the bubbles hide from screen sharing.</summary>
    public bool HideFromScreenShare
    {
        get => this.hideFromScreenShare;
        set
        {
            // Unlike CritterInvisible, this setter accepts and stores true outside Premium;
            // readers that must respect the tier use HidesFromScreenShare.
            this.hideFromScreenShare = value;
            this.defaults.Set(Key.HideFromScreenShare, value);
            this.Notify(nameof(this.HideFromScreenShare));
        }
    }

    /// <summary>Premium only: the critter is kept out of sight.</summary>
    public bool CritterInvisible
    {
        get => this.critterInvisible;
        set
        {
            this.critterInvisible = value;
            // A write that slipped past the menu is turned back off.
            if (this.critterInvisible && !this.CanMakeCritterInvisible) this.critterInvisible = false;
            // The store gets the corrected value, so a refused true is recorded as false rather
            // than as the attempted write.
            this.defaults.Set(Key.CritterInvisible, this.critterInvisible);
            this.Notify(nameof(this.CritterInvisible));
        }
    }

    public bool CanMakeCritterInvisible => this.premiumTier == PremiumTier.Premium;

    /// <summary>Premium only.</summary>
    public bool CanHideFromScreenShare => this.premiumTier == PremiumTier.Premium;

    /// <summary>Premium only, and switched on.</summary>
    public bool HidesFromScreenShare => this.CanHideFromScreenShare && this.HideFromScreenShare;

    public IdleFrequency IdleFrequency
    {
        get => this.idleFrequency;
        set
        {
            this.idleFrequency = value;
            // Stored by raw string; a missing or unrecognised string reads back as Sometimes at
            // startup.
            this.defaults.Set(Key.IdleFrequency, value.RawValue);
            this.Notify(nameof(this.IdleFrequency));
        }
    }

    public bool IdleAnimationsOn
    {
        get => this.IsOn(FenneFenAnimation.Quirks);
        // Backed by the Quirks entry of the disabled-animations set, not by IdleFrequency, so
        // switching it stores the whole animation list.
        set => this.SetAnimation(FenneFenAnimation.Quirks, value);
    }

    public BuddySize Size
    {
        get => this.size;
        set
        {
            this.size = value;
            // Read back at startup with Medium used both when the key is missing and when its
            // string matches no size.
            this.defaults.Set(Key.Size, value.RawValue);
            this.Notify(nameof(this.Size));
        }
    }

    public ResponseLength ResponseLength
    {
        get => this.responseLength;
        set
        {
            this.responseLength = value;
            // A missing or unknown stored string reads back as Balanced at startup.
            this.defaults.Set(Key.ResponseLength, value.RawValue);
            this.Notify(nameof(this.ResponseLength));
        }
    }

    public AnswerEffort AnswerEffort
    {
        get => this.answerEffort;
        set
        {
            this.answerEffort = value;
            // A missing or unknown stored string reads back as Medium at startup.
            this.defaults.Set(Key.AnswerEffort, this.answerEffort.RawValue);
            this.Notify(nameof(this.AnswerEffort));
        }
    }

    /// <summary>What the panel writes: let Talk describe your screen.</summary>
    public bool DescribeScreen
    {
        get => this.describeScreen;
        set
        {
            this.describeScreen = value;
            this.defaults.Set(Key.DescribeScreen, value);
            this.Notify(nameof(this.DescribeScreen));
        }
    }

    /// <summary>What the panel writes: check for a newer version.</summary>
    public bool CheckForUpdates
    {
        get => this.checkForUpdates;
        set
        {
            this.checkForUpdates = value;
            this.defaults.Set(Key.CheckForUpdates, value);
            this.Notify(nameof(this.CheckForUpdates));
        }
    }

    public bool LaunchAtLogin
    {
        get => this.launchAtLogin;
        // Private and never written to the store: the system's login item is the record, read
        // through RefreshLoginItem and changed through SetLaunchAtLogin.
        private set
        {
            this.launchAtLogin = value;
            this.Notify(nameof(this.LaunchAtLogin));
        }
    }

    /// <summary>Whether the login item still needs approval; cleared on every refresh.</summary>
    public bool LoginItemNeedsApproval
    {
        get => this.loginItemNeedsApproval;
        private set
        {
            this.loginItemNeedsApproval = value;
            this.Notify(nameof(this.LoginItemNeedsApproval));
        }
    }

    public int PatCount
    {
        get => this.patCount;
        private set
        {
            this.patCount = value;
            this.Notify(nameof(this.PatCount));
        }
    }

    public int ClickCount
    {
        get => this.clickCount;
        private set
        {
            this.clickCount = value;
            this.Notify(nameof(this.ClickCount));
        }
    }

    public int ExplosionCount
    {
        get => this.explosionCount;
        private set
        {
            this.explosionCount = value;
            this.Notify(nameof(this.ExplosionCount));
        }
    }

    internal AppSettings(Defaults defaults)
    {
        // Assigned first because the snore step below writes through this.defaults, while the
        // other reads use the parameter, which is the same store.
        this.defaults = defaults;

        if (defaults.Has(Key.DisabledAnimations))
        {
            // Raw strings that no longer match an animation come back from FromRaw as null and are
            // dropped by OfType, so a removed case does not break loading.
            this.disabledAnimations = [.. defaults.Strings(Key.DisabledAnimations).Select(FenneFenAnimationExtensions.FromRaw).OfType<FenneFenAnimation>()];
        }
        else
        {
            // The old toggle still counts: turning it off before the move keeps Sleep off.
            this.disabledAnimations = defaults.Bool(Key.SleepWhenIdle, true) ? [] : [FenneFenAnimation.Sleep];
        }

        this.soundsOn = defaults.Bool(Key.SoundsOn, true);
        this.soundVolume = defaults.Double(Key.SoundVolume, 0.6);

        if (defaults.Has(Key.DisabledSounds))
        {
            this.disabledSounds = [.. defaults.Strings(Key.DisabledSounds).Select(SoundEffectExtensions.FromRaw).OfType<SoundEffect>()];
        }
        else
        {
            // With no stored list, effects whose DefaultOn is false start disabled; nothing is
            // written here.
            this.disabledSounds = [.. SoundEffect.AllCases.Where(e => !e.DefaultOn)];
        }

        // Snoring joined the off-by-default effects later: it is switched off once for everyone, and a choice made since then sticks.
        if (!defaults.Bool(Key.SnoreDefaultApplied, false))
        {
            // Runs at most once per store: writing both the list and the flag means a later
            // SetSound(Snore, true) persists, because the flag keeps this block from running
            // again.
            this.disabledSounds.Add(SoundEffect.Snore);
            this.defaults.Set(Key.DisabledSounds, this.disabledSounds.Select(s => s.RawValue).Order(StringComparer.Ordinal));
            this.defaults.Set(Key.SnoreDefaultApplied, true);
        }

        // Two fallbacks: a missing key is replaced by Medium's raw value before parsing, and a
        // string FromRaw rejects becomes Medium afterwards.
        this.size = BuddySizeExtensions.FromRaw(defaults.String(Key.Size) ?? BuddySize.Medium.RawValue) ?? BuddySize.Medium;
        this.idleFrequency = IdleFrequencyExtensions.FromRaw(defaults.String(Key.IdleFrequency) ?? "") ?? IdleFrequency.Sometimes;
        // With free unlocks the stored tier counts; otherwise the entitlement's trusted tier does.
        var tier = BetaEnd.UnlocksFree
            ? PremiumTierExtensions.Stored(defaults.Bool(Key.Premium, false), defaults.String(Key.PremiumTier))
            : Entitlement.TrustedTier(defaults, DateTimeOffset.UtcNow);
        // A gift from before tiers is dropped, and the tier written afresh.
        if (defaults.Has(Key.OldGiftUntil))
        {
            // Both gift keys are removed when OldGiftUntil exists, and the tier just computed is
            // stored in both its boolean and raw forms.
            defaults.Remove(Key.OldGiftUntil);
            defaults.Remove(Key.OldGiftPrior);
            defaults.Set(Key.Premium, tier.IsPaid);
            defaults.Set(Key.PremiumTier, tier.RawValue);
        }

        // The fields are set directly, not through setters, so startup raises no notifications and
        // writes only the keys chosen below.
        this.premiumTier = tier;
        this.isPremium = tier.IsPaid;
        // Separates a lapsed entitlement from a plain free user: after a lapse the stored
        // Premium-only choices are kept for a return, otherwise they are written false.
        // UnlocksFree is false here, so Entitlement.Lapsed decides.
        var lockedOut = !BetaEnd.UnlocksFree && Entitlement.Lapsed(defaults, tier);
        // Both flags load as true only on Premium, whatever the store holds.
        this.hideFromScreenShare = tier == PremiumTier.Premium && defaults.Bool(Key.HideFromScreenShare, false);
        if (tier != PremiumTier.Premium && !lockedOut) defaults.Set(Key.HideFromScreenShare, false);
        this.critterInvisible = tier == PremiumTier.Premium && defaults.Bool(Key.CritterInvisible, false);
        if (tier != PremiumTier.Premium && !lockedOut) defaults.Set(Key.CritterInvisible, false);
        this.patCount = defaults.Int(Key.PatCount, 0);
        this.clickCount = defaults.Int(Key.ClickCount, 0);
        this.explosionCount = defaults.Int(Key.ExplosionCount, 0);
        this.responseLength = ResponseLengthExtensions.FromRaw(defaults.String(Key.ResponseLength) ?? "") ?? ResponseLength.Balanced;
        this.answerEffort = AnswerEffortExtensions.FromRaw(defaults.String(Key.AnswerEffort) ?? "") ?? AnswerEffort.Medium;
        this.describeScreen = defaults.Bool(Key.DescribeScreen, true);
        this.checkForUpdates = defaults.Bool(Key.CheckForUpdates, true);
        // Starts false so RefreshLoginItem below sees a difference whenever the system reports the
        // item on, and raises LaunchAtLogin accordingly.
        this.launchAtLogin = false;
        this.RefreshLoginItem();
    }

    /// <summary>
    /// Re-reads the login-item state from the system: it can change under us, and a freshly built menu can be outdated.
    /// </summary>
    public void RefreshLoginItem()
    {
        // Desktop.Current reports the system's login item; the notification fires only when it
        // differs from the cached field.
        var state = Desktop.Current.LaunchAtLogin;
        if (this.launchAtLogin != state) this.LaunchAtLogin = state;
        // Notifies only when the flag was set before clearing it.
        if (this.loginItemNeedsApproval) this.LoginItemNeedsApproval = false;
    }

    /// <summary>Registers or unregisters the login item, failing quietly.</summary>
    public void SetLaunchAtLogin(bool enabled)
    {
        // Errors are logged and swallowed; the refresh after it still runs, so LaunchAtLogin shows
        // what the system actually holds rather than the requested value.
        try
        {
            Desktop.Current.LaunchAtLogin = enabled;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("FenneFen login item change failed: " + error.Message);
        }

        this.RefreshLoginItem();
    }

    public void AddPat()
    {
        // Incrementing through the property notifies, and the field is stored before
        // GameProgress.Shared.CheckStats runs, so the store already holds the new count by then;
        // AddClick and AddExplosion keep the same order.
        this.PatCount += 1;
        this.defaults.Set(Key.PatCount, this.patCount);
        GameProgress.Shared.CheckStats();
    }

    public void AddClick()
    {
        this.ClickCount += 1;
        this.defaults.Set(Key.ClickCount, this.clickCount);
        GameProgress.Shared.CheckStats();
    }

    public void AddExplosion()
    {
        this.ExplosionCount += 1;
        this.defaults.Set(Key.ExplosionCount, this.explosionCount);
        GameProgress.Shared.CheckStats();
    }

    /// <summary>The keys every part of the app reads back unchanged.</summary>
    internal static class Key
    {
        /// <summary>
        /// Stored key names: renaming one orphans values saved under the old name, which then load
        /// as defaults. SleepWhenIdle is only read, as the fallback when DisabledAnimations is
        /// absent.
        /// </summary>
        public const string SleepWhenIdle = "sleepWhenIdle";
        public const string DisabledAnimations = "disabledAnimations";
        public const string SoundsOn = "soundsOn";
        public const string SoundVolume = "soundVolume";
        public const string DisabledSounds = "disabledSounds";
        /// <summary>
        /// Marks that the one-time snore default has been applied.
        /// </summary>
        public const string SnoreDefaultApplied = "snoreDefaultApplied";
        public const string Size = "buddySize";
        public const string IdleFrequency = "idleFrequency";
        public const string PatCount = "patCount";
        public const string ClickCount = "clickCount";
        public const string ExplosionCount = "explosionCount";
        // The old paid-or-not boolean, still written for older builds.
        public const string Premium = "premiumUnlocked";
        // Which tier; written alongside Premium above.
        public const string PremiumTier = "premiumTier";
        // An old gift; startup removes it.
        public const string OldGiftUntil = "premiumGiftUntil";
        public const string OldGiftPrior = "premiumGiftPrior";
        /// <summary>
        /// The chat keys carry a prefix the others lack; they are used exactly as written.
        /// </summary>
        public const string ResponseLength = "chat.responseLength";
        public const string AnswerEffort = "chat.answerEffort";
        public const string DescribeScreen = "chat.describeScreen";
        public const string CheckForUpdates = "checkForUpdates";
        // Whether the buddy hides from screens being shared. Premium only, but kept across a
        // lapse so coming back does not mean switching it on again.
        public const string HideFromScreenShare = "hideFromScreenShare";
        // Premium only; kept across a lapse the same way.
        public const string CritterInvisible = "critterInvisible";
    }
}

/// <summary>The beta's end: once it is over, a beta build says so once.</summary>
public static class BetaEnd
{
    /// <summary>Set once the end notice has been shown.</summary>
    public const string ShownKey = "betaEndNoticeShown";

    public const string Line = "The beta ended Dec 5. Update FenneFen to keep going.";

    /// <summary>
    /// Reads ShownKey from Defaults.Standard, not from the store an AppSettings was built with.
    /// </summary>
    public static bool NoticePending => IsOver && !Defaults.Standard.Bool(ShownKey, false);

    /// <summary>
    /// Call after showing Notice so NoticePending turns false on this and later runs.
    /// </summary>
    public static void NoticeShown() => Defaults.Standard.Set(ShownKey, true);

    /// <summary>When the beta ends, local time.</summary>
    public static readonly DateTimeOffset EndsAt = new(new DateTime(2026, 12, 5, 0, 0, 0, DateTimeKind.Local));

    /// <summary>
    /// Defaults to false, which keeps IsOver false and UntilEnd null until it is set.
    /// </summary>
    public static bool IsBetaBuild { get; set; }

    /// <summary>The clock, replaceable.</summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>
    /// Inclusive at EndsAt: the exact instant already counts as over; a non-beta build is never
    /// over.
    /// </summary>
    public static bool IsOverAt(bool betaBuild, DateTimeOffset date) =>
        betaBuild && date >= EndsAt;

    /// <summary>Whether this is a beta build past EndsAt.</summary>
    public static bool IsOver => IsOverAt(IsBetaBuild, Now());

    /// <summary>Whether Premium unlocks for free; never in this build.</summary>
    public static bool UnlocksFree => false;

    /// <summary>The notice shown once the beta is over.</summary>
    public static PopupNotice Notice => new(
        "Beta over",
        "Thanks for testing!",
        Line,
        null);

    /// <summary>How long until the beta ends, when that is under 20 days; nothing outside a beta build.</summary>
    public static TimeSpan? UntilEnd()
    {
        if (IsBetaBuild)
        {
            // The added second shifts both ends: with 19 days 23:59:59 left, remaining is exactly
            // 20 days and gives null; at the end instant remaining is one second and is returned;
            // one second past, it is zero and gives null.
            var remaining = EndsAt - Now() + TimeSpan.FromSeconds(1);
            return remaining > TimeSpan.Zero && remaining < TimeSpan.FromDays(20) ? remaining : null;
        }
        return null;
    }
}
