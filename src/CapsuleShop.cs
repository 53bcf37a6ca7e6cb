/*
 * Runs the capsule shop's pulls and keeps its state in Defaults: per-machine pity bars, the day
 * the daily draw was taken, unused gift draws and the ids of events already gifted. A pull goes
 * through the public Draw, which drops double clicks by Uptime, then the rng overload, which
 * checks Event and Block and loops Pay, CapsuleMachine.Draw, SetPity and Apply once per capsule.
 * Apply credits duplicate refunds to the real coins at once, but Draw also records them in
 * heldRefunds, so ShownCoins stays lower until ReleaseRefund or ReleaseRefunds runs after each
 * reveal. Changes reach views through Notify.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>The capsule shop. It owns persisted per-machine pity, today's daily draw, the one-time event gift and the
/// held refunds, and it charges and credits the game's coins for each pull.</summary>
public sealed class CapsuleShop : Observable
{
    /// <summary>A machine's full pity bars: a pull counter per rare tier.</summary>
    private readonly Dictionary<LimitedMachine, CapsulePity> pity = new();
    /// <summary>
    /// Every change to pity, FreeDay, GiftDraws or gifted events is written here as soon as it
    /// happens.
    /// </summary>
    private readonly Defaults defaults;
    /// <summary>
    /// Kept as a function so each use reads the current GameProgress.
    /// </summary>
    private readonly Func<GameProgress> progress;

    /// <summary>Events already gifted, so the same event cannot pay a second gift.</summary>
    private readonly HashSet<string> giftedEvents;

    /// <summary>
    /// Coins per paid pull; Block multiplies it by the count, so a Batch of 10 needs 1500.
    /// </summary>
    public const int Price = 150;

    /// <summary>Gifted once per event, worth more than a daily draw.</summary>
    public const int LaunchGiftDraws = 3;

    /// <summary>The size of a multi-pull.</summary>
    public const int Batch = 10;

    /// <summary>Uptime at the last draw that paid out, so a double-click cannot reach two pulls.</summary>
    private double lastDrawAt = double.NegativeInfinity;

    /// <summary>Refund totals kept back from the balance until their reveal lands; see <see cref="ShownCoins"/>.</summary>
    private Dictionary<Guid, int> heldRefunds = new();

    /// <summary>The shop the whole app shares.</summary>
    public static CapsuleShop Shared => SharedInstance.Value;

    /// <summary>When the daily draw was last taken.</summary>
    public DateTimeOffset? FreeDay { get; private set; }

    /// <summary>Unused opening/event gift draws.</summary>
    public int GiftDraws { get; private set; }

    /// <summary>The clock the machines read. Overridable for tests.</summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>The zone the schedule is read in.</summary>
    public Func<TimeZoneInfo> Zone { get; set; } = () => TimeZoneInfo.Local;

    /// <summary>Drops the cached time zones and refreshes every view after the clock or zone changed.</summary>
    public void TimeChanged()
    {
        TimeZoneInfo.ClearCachedData();
        // Passes null rather than one name, since a clock or zone change can shift Event,
        // DailyDrawReady, FreeDraws and FreeLabel together.
        Notify(null);
    }

    /// <summary>The event on, or null between them.</summary>
    public CapsuleEvent? Event => CapsuleEvent.Live(Now(), Zone());

    /// <summary>
    /// Read on each Odds call, so the odds table follows the current tier.
    /// </summary>
    public Func<PremiumTier> Plan { get; set; }

    /// <summary>Real time since the game started this launch.</summary>
    public Func<double> Uptime { get; set; } = () => GameSession.Uptime;

    /// <summary>
    /// In the same units as Uptime; a second Draw inside this window after a paying one returns an
    /// empty list.
    /// </summary>
    public Func<double> DoubleClickInterval { get; set; } = () => HubKit.DoubleClickInterval;

    /// <summary>Whether a reveal is running.</summary>
    public bool Revealing
    {
        get => revealing;
        set => SetField(ref revealing, value);
    }

    private bool revealing;

    internal CapsuleShop(Defaults defaults, Func<GameProgress> progress, Func<PremiumTier> plan)
    {
        this.defaults = defaults;
        this.progress = progress;
        Plan = plan;

        // The old shared counters are copied into every machine's own keys and then removed, so
        // this migration runs only on the first launch that finds them.
        if (defaults.Has("capsules.sinceEpic") || defaults.Has("capsules.sinceLegendary"))
        {
            foreach (var c in LimitedMachineExtensions.AllCases)
            {
                defaults.Set(Key.SinceEpic(c), defaults.Int("capsules.sinceEpic"));
                defaults.Set(Key.SinceLegendary(c), defaults.Int("capsules.sinceLegendary"));
            }
            defaults.Remove("capsules.sinceEpic");
            defaults.Remove("capsules.sinceLegendary");
        }
        foreach (var c in LimitedMachineExtensions.AllCases)
            pity[c] = new CapsulePity(defaults.Int(Key.SinceEpic(c)), defaults.Int(Key.SinceLegendary(c)));
        // An obsolete key is deleted and never read.
        if (defaults.Has(Key.OldPremiumMonthEvents))
            defaults.Remove(Key.OldPremiumMonthEvents);
        // The day is stored as fractional Unix seconds; 1.5 becomes 1500 milliseconds after
        // scaling and rounding.
        FreeDay = defaults.Has(Key.FreeDay)
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(defaults.Double(Key.FreeDay) * 1000))
            : null;
        GiftDraws = defaults.Int(Key.GiftDraws);
        giftedEvents = defaults.Strings("capsules.giftedEvents").ToHashSet();
    }

    /// <summary>Refunds held back from the shown balance until their reveal lands, by result.</summary>
    public IReadOnlyDictionary<Guid, int> HeldRefunds => heldRefunds;

    public IReadOnlySet<string> GiftedEvents => giftedEvents;

    private GameProgress Progress => progress();

    /// <summary>Whether today's free daily draw is still unused.</summary>
    public Boolean DailyDrawReady
    {
        get
        {
            if (Event is null)
                return false;

            // A daily draw that was never taken is ready.
            if (FreeDay is not { } day)
                return true;

            var zone = Zone();
            // This is ready only when the current day is strictly later than the recorded one, so
            // a second pull on the same day finds it false.
            return CapsuleEvent.Day(Now(), zone) > CapsuleEvent.Day(day, zone);
        }
    }

    /// <summary>
    /// The daily counts as one on top of the gifts: a ready daily with 3 gifts gives 4.
    /// </summary>
    public int FreeDraws => Event is not null ? (DailyDrawReady ? 1 : 0) + GiftDraws : 0;

    /// <summary>
    /// The daily is offered before a gift draw, the same order Pay consumes them in.
    /// </summary>
    public CapsuleFreeDraw? NextFree
        => Event is null ? null
            : DailyDrawReady ? CapsuleFreeDraw.Daily
            : GiftDraws > 0 ? CapsuleFreeDraw.Gift
            : null;

    public String? FreeLabel => NextFree switch
    {
        CapsuleFreeDraw.Daily => "Free daily",
        CapsuleFreeDraw.Gift => $"{GiftDraws} free left",
        _ => null,
    };

    /// <summary>
    /// The method is idempotent per event id: the first call during an event adds LaunchGiftDraws
    /// and records the id, and later calls return at once.
    /// </summary>
    public void OpenGiftIfNeeded()
    {
        var ev = Event;
        if (ev is null || giftedEvents.Contains(ev.Id))
            return;

        giftedEvents.Add(ev.Id);
        GiftDraws += LaunchGiftDraws;
        // The ids are saved in ordinal order, so the stored list is the same for the same set.
        defaults.Set("capsules.giftedEvents", giftedEvents.OrderBy(e => e, StringComparer.Ordinal));
        defaults.Set(Key.GiftDraws, GiftDraws);
        Notify(nameof(GiftDraws));
    }

    /// <summary>
    /// The constructor fills every machine in AllCases, so the default is returned only for a
    /// machine outside that list.
    /// </summary>
    public CapsulePity Pity(LimitedMachine machine) => pity.GetValueOrDefault(machine);

    /// <summary>
    /// Items other than skins and outfits never count as owned.
    /// </summary>
    public bool Owns(CapsuleItem item) => item switch
    {
        CapsuleItem.SkinItem s => Progress.OwnedSkins.Contains(s.Skin),
        CapsuleItem.OutfitItem o => Progress.OwnedOutfits.Contains(o.Outfit),
        _ => false,
    };

    public HashSet<CapsuleItem> Owned(CapsuleEvent capsuleEvent) => [.. capsuleEvent.Items.Where(Owns)];
    public HashSet<CapsuleItem> Owned(CapsuleEvent capsuleEvent, LimitedMachine machine)
        => [.. capsuleEvent.ItemsIn(machine).Where(Owns)];

    /// <summary>
    /// All returns true when the machine holds no items, so an empty machine counts as complete.
    /// </summary>
    public bool IsComplete(CapsuleEvent capsuleEvent, LimitedMachine machine)
        => capsuleEvent.ItemsIn(machine).All(Owns);

    public CapsuleOdds Odds(LimitedMachine machine, CapsuleEvent capsuleEvent)
        => CapsuleOdds.Table(Plan(), capsuleEvent.TiersIn(machine));

    /// <summary>One item's share, for the detail view.</summary>
    public CapsuleItemOdds ItemOdds(LimitedMachine machine, CapsuleTier tier, CapsuleEvent capsuleEvent)
    {
        var chance = Odds(machine, capsuleEvent).Chance(tier);
        var items = capsuleEvent.ItemsIn(machine, tier);
        var owned = items.Count(Owns);
        // The tier's chance is split evenly: 0.06 over 3 items gives 0.02 each. An empty tier
        // gives 0 instead of dividing by zero, and the last two values are the unowned and owned
        // counts.
        return new CapsuleItemOdds(items.Length == 0 ? 0 : chance / items.Length, items.Length - owned, owned);
    }

    /// <summary>Why this pull cannot happen, or null when it can.</summary>
    public CapsuleBlock Block(LimitedMachine machine, int count)
    {
        if (Event is null)
            return new CapsuleBlock.NoEvent();

        // A single pull pays nothing while a free one is waiting, so a thin wallet cannot strand the daily.
        if (count == 1 && NextFree is not null)
            return null;

        var need = Price * count;
        var have = Progress.Coins;
        // For 10 pulls with 1200 coins, this returns NeedsCoins(1500, 1200).
        return have < need ? new CapsuleBlock.NeedsCoins(need, have) : null;
    }

    public List<CapsuleResult> Draw(LimitedMachine machine, int count)
    {
        var now = Uptime();
        // A doubled pull click would start a second pull on top of the first — discard it.
        if (now - lastDrawAt < DoubleClickInterval())
            return [];

        var results = Draw(machine, count, new SystemCapsuleRandom());
        // The window starts only after a draw that returned results, so a blocked attempt does not
        // lock out the next click.
        if (results.Count > 0)
            lastDrawAt = now;
        return results;
    }

    /// <summary>
    /// Takes the random source as a parameter so a chosen ICapsuleRandom can drive the results.
    /// </summary>
    public List<CapsuleResult> Draw(LimitedMachine machine, int count, ICapsuleRandom rng)
    {
        if (Event is not { } ev || Block(machine, count) is not null)
            return [];

        var odds = Odds(machine, ev);

        var results = new List<CapsuleResult>();
        for (var i = 0; i < count; i++)
        {
            // If a payment fails, the loop stops and returns the pulls already made.
            if (!Pay(single: count == 1))
                break;

            // The bar is copied, updated by ref and written back each time, so the next pull in a
            // batch sees the new counts. Owned is rebuilt after Apply, so an item granted earlier
            // in the batch counts as a duplicate.
            var bar = Pity(machine);
            var result = CapsuleMachine.Draw(ev.ItemsIn(machine), Owned(ev, machine), ref bar, odds, rng);
            SetPity(bar, machine);
            Apply(result);
            results.Add(result);
        }

        // This replaces the held set rather than merging into it, so refunds still held from an
        // earlier draw stop being held here. Results without a refund are not kept.
        heldRefunds = results.Where(r => r.Refund > 0).ToDictionary(r => r.Id, r => r.Refund);
        Notify(nameof(HeldRefunds));

        return results;
    }

    /// <summary>The balance as every view reads it, with refunds still held back from a reveal.</summary>
    public int ShownCoins => Math.Max(0, Progress.Coins - heldRefunds.Values.Sum());

    /// <summary>Releases a refund into the shown balance once its own reveal lands.</summary>
    public void ReleaseRefund(Guid id)
    {
        // An unknown or already released id changes nothing and notifies no one.
        if (!heldRefunds.Remove(id))
            return;

        Notify(nameof(HeldRefunds));
    }

    /// <summary>Releases every held refund at once.</summary>
    public void ReleaseRefunds()
    {
        if (heldRefunds.Count == 0)
            return;

        // A new dictionary is assigned, so HeldRefunds now returns an empty map.
        heldRefunds = new Dictionary<Guid, int>();
        Notify(nameof(HeldRefunds));
    }

    private bool Pay(bool single)
    {
        // A single pull uses the daily first, then a gift draw, and only then coins.
        if (single && DailyDrawReady)
        {
            FreeDay = Now();
            defaults.Set(Key.FreeDay, FreeDay.Value.ToUnixTimeMilliseconds() / 1000.0);
            return true;
        }
        if (single && GiftDraws > 0)
        {
            GiftDraws -= 1;
            defaults.Set(Key.GiftDraws, GiftDraws);
            return true;
        }

        // A false result here ends the pull loop in Draw.
        return Progress.SpendCoins(Price);
    }

    private void Apply(CapsuleResult result)
    {
        // The refund goes into the real balance at once; only ShownCoins holds it back.
        if (result.Refund > 0)
            Progress.RefundCoins(result.Refund);

        if (!result.IsNew)
            return;

        switch (result.Item)
        {
            case CapsuleItem.SkinItem s:
                // The item is granted without putting it on.
                Progress.Grant(s.Skin, equip: false);
                break;
            case CapsuleItem.OutfitItem o:
                Progress.Grant(o.Outfit, equip: false);
                break;
        }
    }

    /// <summary>
    /// Keeps the in-memory bar and both persisted counters in step.
    /// </summary>
    private void SetPity(CapsulePity next, LimitedMachine machine)
    {
        pity[machine] = next;
        defaults.Set(Key.SinceEpic(machine), next.SinceEpic);
        defaults.Set(Key.SinceLegendary(machine), next.SinceLegendary);
    }

    /// <summary>
    /// Lazy creates the shared shop on first access of Shared.
    /// </summary>
    private static readonly Lazy<CapsuleShop> SharedInstance = new(
        () => new CapsuleShop(Defaults.Standard, () => GameProgress.Shared, () => AppSettings.Shared.PremiumTier));

    internal static class Key
    {
        public static string SinceEpic(LimitedMachine machine) => $"capsules.{machine.RawValue}.sinceEpic";
        public static string SinceLegendary(LimitedMachine machine) => $"capsules.{machine.RawValue}.sinceLegendary";
        /// <summary>
        /// These old keys have the same strings as the literals the constructor migrates and
        /// removes.
        /// </summary>
        public const string OldSinceEpic = "capsules.sinceEpic";
        public const string OldSinceLegendary = "capsules.sinceLegendary";
        public const string OldPremiumMonthEvents = "capsules.premiumMonthEvents";
        public const string FreeDay = "capsules.freeDay";
        public const string GiftDraws = "capsules.giftDraws";
        public const string GiftedEvents = "capsules.giftedEvents";
    }
}
