/*
 * Fetches the user's purchase state from the payments service, adopts it into settings and the
 * store, and opens checkout or portal links in the browser. Start hooks window activation and
 * system resume, so BecameActive re-fetches while a link opened under 30 minutes ago or once the
 * last fetch is 6 hours old. HandleReturn re-fetches for a return link. Refresh shares one running
 * Fetch among overlapping callers; Fetch saves the reply and hands it to Apply, which sets the
 * tier and grants each add-on once through ApplyPurchases. Busy and Notice carry the running
 * action's id and its last message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// Keeps the small local record of checkout state, exactly-once purchase handling and the kept
/// local tier.
/// </summary>
public sealed class Payments : Observable
{
    public sealed record PaymentNotice(string Id, string Text);

    /// <summary>
    /// Defaults keys owned by this class; Key.Applied holds an ordinally sorted string array of
    /// purchase ids already granted.
    /// </summary>
    static class Key
    {
        public const string Applied = "payments.appliedPurchases";
        public const string CheckoutOpenedAt = "payments.checkoutOpenedAt";
    }

    public const string Scheme = "fennefen";
    public const string ReturnHost = "purchased";
    public const string WelcomeOffer = "welcome";
    /// <summary>
    /// In seconds: for 1800 (30 minutes) after a link opens, every activation re-fetches;
    /// StaleAfter is 21600 (6 hours), the age past which saved state is re-fetched anyway;
    /// WakeDelay waits 10 seconds after a system resume.
    /// </summary>
    public const double ReturnWindow = 60 * 30;
    public const double StaleAfter = 60 * 60 * 6;
    public const double WakeDelay = 10;

    public const string PortalID = "portal";
    public const string RestoreID = "restore";
    public const string CheckoutLine = "Secure checkout with Stripe.";
    public const string TestingLine = "Testing: unlocks without payment.";
    public const string BusyTitle = "Opening...";
    public const string OffMessage = "Checkout isn't open yet. Try again soon.";
    public const string OfflineMessage = "Couldn't reach checkout. Check your connection and try again.";
    public const string BrokenMessage = "Checkout didn't start. Try again in a moment.";
    public const string NoCustomerMessage = "No subscription found for this PC yet.";
    public const string SlowDownMessage = "That was a lot of tries. Wait a minute, then try again.";
    public const string RestoredMessage = "Purchases are up to date.";
    public const string RestoreFailedMessage = "Couldn't reach FenneFen. Try again soon.";

    static readonly Lazy<Payments> SharedInstance = new(() => new Payments());

    public static Payments Shared => SharedInstance.Value;
    public static bool IsLive => true;
    public static string NoteLine => IsLive ? CheckoutLine : (BetaEnd.IsOver ? "The beta ended Dec 5. Update FenneFen to keep going." : TestingLine);

    /// <summary>The transport entry point (`PaymentsClient.Live` by default; tests substitute).</summary>
    public PaymentsClient.Transport Transport { get; set; } = PaymentsClient.Live;
    /// <summary>Supplies the per-install id.</summary>
    public Func<string> InstallID { get; set; } = () => ProxyChatBackend.InstallID();
    /// <summary>Opens a checkout link in the browser; true when it worked.</summary>
    public Func<string, bool> Opener { get; set; } = url => Desktop.IsOpenableUrl(url) && Desktop.Current.OpenUrl(url);
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>Runs an action after a delay (the wake re-check).</summary>
    public Action<double, Action> After { get; set; } = (seconds, action) =>
        DispatcherTimer.RunOnce(action, TimeSpan.FromSeconds(seconds), default);

    readonly Defaults defaults;
    readonly AppSettings settings;
    readonly Store store;

    /// <summary>
    /// Id of the action in progress, or null when idle; Choose, Buy, OpenCheckout, OpenPortal and
    /// Restore all return early while it is set, so only one runs at a time.
    /// </summary>
    string busy;
    public string Busy { get => busy; private set { if (busy == value) { return; } busy = value; Notify(nameof(Busy)); } }
    PaymentNotice notice;
    public PaymentNotice Notice { get => notice; private set { if (notice == value) { return; } notice = value; Notify(nameof(Notice)); } }

    /// <summary>The last block taken from the payments service, trusted across launches.</summary>
    Entitlement entitlement;
    public Entitlement Entitlement { get => entitlement; private set { entitlement = value; Notify(nameof(Entitlement)); } }

    AppSettings Settings => settings ?? AppSettings.Shared;
    Store StoreShared => store ?? Store.Shared;
    /// <summary>
    /// A new client on each access, built with the current InstallID and Transport, so substituted
    /// delegates take effect at once.
    /// </summary>
    PaymentsClient Client => new(InstallID()) { Send = Transport };

    public Payments(Defaults defaults = null, AppSettings settings = null, Store store = null)
    {
        this.defaults = defaults ?? Defaults.Standard;
        this.settings = settings;
        this.store = store;
        this.entitlement = Entitlement.Cached(this.defaults);
    }

    /// <summary>Epoch seconds, the shape the defaults file keeps.</summary>
    static double Stamp(DateTimeOffset date) => date.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Reverses Stamp: 1.5 stored seconds become 1500 milliseconds; a missing key gives null rather
    /// than the epoch.
    /// </summary>
    DateTimeOffset? Date(string key) =>
        defaults.Has(key) ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(defaults.Double(key) * 1000)) : null;

    public DateTimeOffset? FetchedAt => Entitlement.FetchedAt(defaults);
    public DateTimeOffset? CheckoutOpenedAt => Date(Key.CheckoutOpenedAt);
    public IReadOnlySet<string> AppliedPurchases => defaults.Strings(Key.Applied).ToHashSet();
    /// <summary>True when the settings page's "Manage subscription" works (someone has paid).</summary>
    public bool CanManage => entitlement?.HasCustomer == true;

    public bool IsBusy(string id) => busy == id;
    public string Text(string id) => notice?.Id == id ? notice.Text : null;
    public string Text(IEnumerable<string> ids) => notice is { } n && ids.Contains(n.Id) ? n.Text : null;

    /// <summary>The fennefen: link a launch was started from, if any.</summary>
    public static string ReturnLink(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    // ---------- Returning from checkout ----------

    public bool IsStarted => activeWatch != null;
    IDisposable activeWatch;

    /// <summary>Watches for a click into the window and resume, so returning from the browser
    /// re-checks on its own.</summary>
    public void Start()
    {
        // A second Start returns here, so the handlers are never registered twice.
        if (!IsLive || activeWatch != null)
        {
            return;
        }
        // A class handler fires for every window, so activating any window of the app runs
        // BecameActive; the returned handle is kept in activeWatch, which IsStarted checks.
        activeWatch = Avalonia.Controls.WindowBase.IsActiveProperty.Changed.AddClassHandler<WindowBase>((window, _) =>
        {
            if (window.IsActive)
            {
                BecameActive();
            }
        });
        // After a resume the re-check waits WakeDelay seconds, run through After, which uses a
        // one-shot dispatcher timer by default.
        Desktop.Current.SystemResumed += () => After(WakeDelay, BecameActive);
        Refresh();
    }

    /// <summary>
    /// True when FetchedAt is null, once the last fetch is at least 21600 seconds old, or when the
    /// age is negative because the clock now reads earlier than the stamp.
    /// </summary>
    public bool IsStale => FetchedAt is not { } fetched || (Now() - fetched).TotalSeconds is var age && (age >= StaleAfter || age < 0);

    public void BecameActive()
    {
        if (!IsLive)
        {
            return;
        }
        // Example: a link stamped 1200 seconds ago is inside the 1800-second window, so this
        // activation re-fetches; at 1800 seconds or later only a stale fetch triggers one.
        if (CheckoutOpenedAt is { } opened && (Now() - opened).TotalSeconds < ReturnWindow)
        {
            Refresh();
        }
        else if (IsStale)
        {
            Refresh();
        }
    }

    public bool HandleReturn(string url)
    {
        // Only an absolute link with this scheme and host counts; false tells the caller the link
        // is not a purchase return.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link) || !string.Equals(link.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(link.Host, ReturnHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!IsLive)
        {
            return true;
        }
        Refresh();
        return true;
    }

    // ---------- Fetch the state of purchases ----------

    public async Task<bool> Refresh()
    {
        // A call made while a fetch is running waits on that same task instead of starting
        // another.
        var inFlight = refreshing;
        if (inFlight != null)
        {
            return await inFlight;
        }
        var task = Fetch();
        refreshing = task;
        try
        {
            return await task;
        }
        finally
        {
            // Cleared only if no newer task replaced it, so the next call starts a fresh fetch.
            if (ReferenceEquals(refreshing, task))
            {
                refreshing = null;
            }
        }
    }

    Task<bool> refreshing;

    async Task<bool> Fetch()
    {
        (Entitlement block, byte[] body) fresh;
        // Any failure of the request lands in catch; nothing is written to defaults and false is
        // returned.
        try
        {
            fresh = await Client.Entitlement();
        }
        catch
        {
            // Entitlement.TrustedTier computes a tier from the saved defaults at the current time;
            // when settings hold a different tier, LapseTo is used if Entitlement.Lapsed reports a
            // lapse, otherwise the tier is assigned directly.
            var trusted = Entitlement.TrustedTier(defaults, Now());
            if (IsLive && Settings.PremiumTier != trusted)
            {
                if (Entitlement.Lapsed(defaults, trusted))
                {
                    Settings.LapseTo(trusted);
                }
                else
                {
                    Settings.PremiumTier = trusted;
                }
            }
            return false;
        }
        // The raw reply is saved as UTF-8 text alongside the fetch time in epoch seconds, before
        // Apply runs.
        defaults.Set("payments.entitlement", Encoding.UTF8.GetString(fresh.body));
        defaults.Set("payments.fetchedAt", Stamp(Now()));
        Entitlement = fresh.block;
        Apply(fresh.block);
        return true;
    }

    /// <summary>Adopt verified purchase state.</summary>
    public void Apply(Entitlement fresh)
    {
        var settings = Settings;
        var wasPaid = settings.PremiumTier.IsPaid;
        if (IsLive && settings.PremiumTier != fresh.Tier)
        {
            settings.PremiumTier = fresh.Tier;
        }
        if (IsLive)
        {
            settings.ForgetKeptChoices();
        }
        var newlyGranted = ApplyPurchases(fresh.Purchases);
        FenneFen.WelcomeOffer.NoteEntitlement(fresh.WelcomeUsed, fresh.Tier);
        var gift = LaunchOffer.GrantPaidBlaze(fresh.Tier, fresh.FirstPaidAt);
        // The purchase sound plays at most once per Apply: when any add-on was newly granted, or
        // the tier went from unpaid (read into wasPaid before the change) to paid.
        if (newlyGranted.Count > 0 || (!wasPaid && fresh.Tier.IsPaid))
        {
            SoundPlayer.Shared.Play(GameSound.Buy);
        }
        if (gift)
        {
            OnGift?.Invoke();
        }
    }

    public Action OnGift { get; set; }

    /// <summary>Grant each verified add-on once.</summary>
    public List<StoreProduct> ApplyPurchases(IReadOnlyList<Entitlement.Purchase> purchases)
    {
        // Example: purchases a, a, b with a already in the applied set grant only b, and single is
        // then true.
        var applied = defaults.Strings(Key.Applied).ToHashSet();
        var granted = new List<(string id, StoreProduct product)>();
        foreach (var purchase in purchases)
        {
            // Skips ids already applied or already picked in this batch; a purchase whose product
            // id maps to no product is neither granted nor recorded, so a later fetch sees it
            // again.
            if (!applied.Contains(purchase.Id) && !granted.Any(g => g.id == purchase.Id) &&
                StoreProductExtensions.Product(purchase.Product) is { } product)
            {
                granted.Add((purchase.Id, product));
            }
        }
        var single = granted.Count == 1;
        foreach (var (id, product) in granted)
        {
            StoreShared.Grant(product, single);
            applied.Add(id);
            // Saved after each grant, so if a later grant fails the earlier ones stay recorded and
            // are not granted again.
            defaults.Set(Key.Applied, applied.OrderBy(s => s, StringComparer.Ordinal).ToArray());
        }
        return granted.Select(g => g.product).ToList();
    }

    // ---------- Checkout handoff ----------

    /// <summary>Start a checkout for the chosen plan.</summary>
    public void Choose(PremiumPlan plan)
    {
        // Choose and Buy drop the task; success or failure shows up through Busy and Notice.
        if (busy != null)
        {
            return;
        }
        _ = OpenCheckout(plan.ProductId);
    }

    public void Buy(StoreProduct product)
    {
        if (busy != null)
        {
            return;
        }
        _ = OpenCheckout(product.ProductId);
    }

    public async Task<bool> OpenCheckout(string product, string offer = null)
    {
        if (busy != null)
        {
            return false;
        }
        // Busy holds the product id while the link is fetched and is reset in finally on every
        // path; the previous notice is cleared first, and a failure message is tagged with this id
        // so Text shows it beside that product only.
        Busy = product;
        Notice = null;
        try
        {
            var link = await Client.Checkout(product, offer);
            return Open(link.Url, product);
        }
        catch (Exception error)
        {
            Notice = new PaymentNotice(product, Message(error));
            return false;
        }
        finally
        {
            Busy = null;
        }
    }

    public async Task<bool> OpenPortal()
    {
        if (busy != null)
        {
            return false;
        }
        Busy = PortalID;
        Notice = null;
        try
        {
            var link = await Client.Portal();
            return Open(link.Url, PortalID);
        }
        catch (Exception error)
        {
            Notice = new PaymentNotice(PortalID, Message(error));
            // With no customer on record, the entitlement is re-fetched so CanManage reflects the
            // service's latest answer.
            if (error is PaymentsClient.FailureException { Failure: PaymentsClient.Failure.NoCustomer })
            {
                await Refresh();
            }
            return false;
        }
        finally
        {
            Busy = null;
        }
    }

    public async Task Restore()
    {
        if (busy != null)
        {
            return;
        }
        Busy = RestoreID;
        Notice = null;
        try
        {
            // The local store restore runs whether or not the fetch worked; the notice reports
            // only the fetch result.
            var refreshed = IsLive ? await Refresh() : true;
            StoreShared.Restore();
            Notice = new PaymentNotice(RestoreID, refreshed ? RestoredMessage : RestoreFailedMessage);
        }
        finally
        {
            Busy = null;
        }
    }

    internal bool Open(Uri url, string id)
    {
        // Refuses any link that PaymentsClient.IsStripeLink rejects or that the opener could not
        // open, leaving BrokenMessage under the given id.
        if (!PaymentsClient.IsStripeLink(url) || !Opener(url.OriginalString))
        {
            Notice = new PaymentNotice(id, BrokenMessage);
            return false;
        }
        // Portal links are stamped too; this stamp starts the 1800-second window BecameActive
        // uses.
        defaults.Set(Key.CheckoutOpenedAt, Stamp(Now()));
        return true;
    }

    /// <summary>The single notice shown for a failure.</summary>
    public static string Message(Exception error)
    {
        // NotConfigured and PaymentsOff share one message; any other failure kind or exception
        // type gives BrokenMessage.
        return error is PaymentsClient.FailureException f
            ? f.Failure switch
            {
                PaymentsClient.Failure.NotConfigured or PaymentsClient.Failure.PaymentsOff => OffMessage,
                PaymentsClient.Failure.Offline => OfflineMessage,
                PaymentsClient.Failure.NoCustomer => NoCustomerMessage,
                PaymentsClient.Failure.SlowDown => SlowDownMessage,
                _ => BrokenMessage,
            }
            : BrokenMessage;
    }
}

/// <summary>
/// Stands in for the critter window, remembering whether a game asked it to hide.
/// </summary>
public sealed class PendingCritterWindow : ICritterWindow
{
    public Avalonia.PixelRect HitRectOnScreen { get; set; }
    /// <summary>
    /// Only records the request; nothing is hidden on screen.
    /// </summary>
    public bool Hidden { get; private set; }
    public void HideForGame() => Hidden = true;
    public void ShowAfterGame() => Hidden = false;
}
