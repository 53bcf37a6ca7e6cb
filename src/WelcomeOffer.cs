/*
 * Tracks the one-time half-price welcome offer in saved flags and presents it in a window. Three
 * keys in Defaults.Standard record whether the offer was shown, whether it was used, and which
 * plan was claimed. IsAvailable and IsReady combine these flags with the premium tier and the
 * payment entitlement. OfferCents halves the price with integer division, so 999 cents becomes
 * 499. WelcomeOfferWindow hosts the card and reports the outcome through Done at most once,
 * whether the user claims, declines, presses Escape or closes the window.
 */
namespace FenneFen;

using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

/// The one-time welcome offer: the first month of [Plan] at half price.
/// Shown once and then marked, so it never comes back.
public static class WelcomeOffer
{
    const string ShownKey = "welcomeOffer.shown";
    const string UsedKey = "welcomeOffer.used";
    const string PlanKey = "welcomeOffer.plan";

    public const string Note =
        "A one-time welcome offer. It shows only now and won't come back.";

    /// The plan the offer is for.
    public static readonly PremiumPlan Plan = default;

    /// Where the offer's flags are kept.
    static Defaults Saved => Defaults.Standard;

    /// True once the window has been shown. The window is one-time, so this
    /// is never cleared.
    public static bool IsShown => Saved.Bool(ShownKey, false);

    /// True once the user has Premium, through this offer or any other way.
    /// Never cleared, so the offer never fires again.
    public static bool IsUsed => Saved.Bool(UsedKey, false);

    /// The plan saved under PlanKey, or null when none matches.
    public static PremiumPlan? ClaimedPlan =>
        PremiumPlanExtensions.AllCases
            .Cast<PremiumPlan?>()
            .FirstOrDefault(p => p!.Value.RawValue == Saved.String(PlanKey));

    /// True while the beta runs, the offer is neither shown nor used, the
    /// user has no paid tier, and payments aren't switched off.
    public static bool IsAvailable =>
        !BetaEnd.IsOver && !IsShown && !IsUsed && !AppSettings.Shared.PremiumTier.IsPaid
        // No entitlement yet counts as payments on here.
        && (Payments.Shared.Entitlement?.PaymentsEnabled ?? true);

    /// True once the offer may actually be shown: available, and a loaded
    /// entitlement says payments are on.
    public static bool IsReady =>
        IsAvailable && (Payments.Shared.Entitlement?.PaymentsEnabled ?? false);

    /// Marks the offer shown, for good.
    public static void MarkShown() => Saved.Set(ShownKey, true);

    /// Half the plan's monthly price, in cents.
    public static int OfferCents => Plan.Cents / 2;

    /// The offer's first-month price, for the card and the welcome line.
    public static string OfferPriceText => StoreProductExtensions.Dollars(OfferCents);

    /// The offer price for the first month, then the plan's monthly price.
    public static string OfferLine =>
        OfferPriceText + " first month, then " + Plan.PriceText + "/month";

    /// Opens checkout for the one-time offer and marks it shown. True only
    /// when the user bought it; false otherwise, or when they already have a
    /// paid tier or used the offer.
    public static async Task<bool> ClaimCheckout()
    {
        // Returns before marking, so a user who already has a paid tier or has used the offer
        // leaves the shown flag untouched.
        if (IsUsed || AppSettings.Shared.PremiumTier.IsPaid)
            return false;
        // Marked before checkout opens, so a cancelled or failed checkout still keeps the offer
        // from showing again.
        MarkShown();
        return await Payments.Shared.OpenCheckout(Plan.ProductId, "welcome");
    }

    /// Sets UsedKey the moment the user has the premium entitlement, whether
    /// they bought through this offer or any other way, so the offer can't be
    /// claimed afterwards.
    public static void NoteEntitlement(bool welcomeUsed, PremiumTier tier)
    {
        // Nothing is recorded unless the welcome was used or the tier is paid; for example,
        // (false, a free tier) changes nothing.
        if (!welcomeUsed && !tier.IsPaid)
            return;
        // Once used, the flags are already set and aren't written again.
        if (IsUsed)
            return;
        Saved.Set(UsedKey, true);
        // The shown flag is set too, so IsAvailable goes false even if the window never appeared.
        Saved.Set(ShownKey, true);
    }

    /// There is no local claim; the offer goes through [ClaimCheckout].
    /// Always false.
    public static bool Claim() => false;
}

/// The one-time welcome window, painted in the Arcade palette.
public sealed class WelcomeOfferWindow : Window
{
    /// <summary>
    /// Guards Done so Finish and the Closed handler between them report only once.
    /// </summary>
    bool finished;

    public WelcomeOfferWindow()
    {
        Title = "Welcome to FenneFen";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The first callback carries the chosen plan, and the second declines with null; both end
        // in Finish.
        Card = new WelcomeOfferCard(plan => Finish(plan),
            () => Finish(null));

        // The card scrolls vertically when the screen is too short for it.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(24, 32, 24, 24),
                Child = Card,
            },
        };
        // Painted once before subscribing so the window opens with the current palette.
        Paint();
        ArcadeTheme.Changed += Paint;
        // The thumbnails and headline are GameProgress's pet art, so a
        // mid-offer pet switch has to repaint them too.
        GameProgress.Shared.Changed += Paint;

        // Closing from the title bar never passes through Finish, so the unfinished case reports
        // null here. The handlers are removed because the shared sources outlive the window.
        Closed += (_, _) =>
        {
            ArcadeTheme.Changed -= Paint;
            GameProgress.Shared.Changed -= Paint;
            if (!finished)
            {
                finished = true;
                Done?.Invoke(null);
            }
        };
    }

    public WelcomeOfferCard Card { get; }
    public event Action<PremiumPlan?>? Done;

    /// Centres the window on a work area, capping its height to fit.
    public void CenterOn(PixelRect workArea, double scale)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The title bar is the frame height minus the client height, or 0 while FrameSize isn't
        // known yet.
        double titleBar = FrameSize is { } f ? Math.Max(0, f.Height - ClientSize.Height) : 0;
        // Converts the work area from pixels to layout units before subtracting: 1080 px at scale
        // 1.5 is 720, and with a 30-unit title bar MaxHeight is 690.
        MaxHeight = workArea.Height / scale - titleBar;
        int pw = (int)Math.Round(Width * scale);
        // Uses the laid-out height capped at MaxHeight, or 420 before any layout. A 500-unit
        // window plus a 30-unit bar at 1.5 gives 795 px.
        int ph = (int)Math.Round(
            ((Bounds.Height > 0 ? Math.Min(Bounds.Height, MaxHeight) : 420) + titleBar) * scale);
        // At scale 1.5 the 540-wide window is 810 px, so on a 1920-px work area at X 0 it lands at
        // X 555. The Y clamp keeps a tall window from starting above the work area.
        Position = new PixelPoint(
            workArea.X + (workArea.Width - pw) / 2,
            Math.Max(workArea.Y, workArea.Y + (workArea.Height - ph) / 2));
    }

    void Paint() => Background = new SolidColorBrush(Arcade.Paper);

    void Finish(PremiumPlan? plan)
    {
        // A second call, for example from a key press after a click, is ignored.
        if (finished)
            return;
        finished = true;
        Done?.Invoke(plan);
        // Close raises Closed, but finished is already set, so Done doesn't fire again.
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by a focused control, such as a button taking Enter, are left to
        // that control.
        if (e.Handled)
            return;
        if (e.Key == Key.Escape)
        {
            Finish(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter goes through the card's own claim, so its result comes back through the card's
            // callback and then Finish.
            Card.Claim();
            e.Handled = true;
        }
    }
}
