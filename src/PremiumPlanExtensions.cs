/*
 * Maps each premium plan to its tier, title, monthly price, chat allowance and store id. Every
 * value is chosen by a switch that names Premium, and any other plan falls to the Lite values.
 * Choose only passes the plan to payments; ChooseIn is what writes the tier into the settings.
 */
using System.Linq;

namespace FenneFen;

/// <summary>What a plan costs and what it buys.</summary>
public static class PremiumPlanExtensions
{
    public static PremiumPlan[] AllCases => System.Enum.GetValues<PremiumPlan>();

    extension(PremiumPlan plan)
    {
        public string RawValue => PortKit.RawName(plan);

        public string Id => plan.RawValue;

        // Any plan other than Premium maps to the Lite tier.
        public PremiumTier Tier => plan switch
        {
            PremiumPlan.Premium => PremiumTier.Premium,
            _ => PremiumTier.Lite,
        };

        public string Title => plan switch
        {
            PremiumPlan.Premium => "Premium",
            _ => "Premium Lite",
        };

        public int Cents => plan switch
        {
            PremiumPlan.Premium => 799,   // $7.99
            _ => 199,                     // $1.99
        };

        public string PriceText => StoreProductExtensions.Dollars(plan.Cents);
        // Premium reads "$7.99 a month"; any other plan reads "$1.99 a month".
        public string MonthlyText => plan.PriceText + " a month";

        public string ChatLine => plan switch
        {
            PremiumPlan.Premium => "Unlimited chat",
            _ => "20 chats a day",
        };

        /// <summary>The store's identifier for the plan.</summary>
        public string ProductId => plan switch
        {
            PremiumPlan.Premium => "com.fennefen.app.premium.monthly",
            _ => "com.fennefen.app.premium.lite.monthly",
        };
    }

    /// <summary>The plan a tier is on, null for a free account.</summary>
    public static PremiumPlan? Current(PremiumTier tier) => AllCases
        .Cast<PremiumPlan?>().FirstOrDefault(p => p!.Value.Tier == tier);

    /// <summary>Ask payments to move the device onto the plan. The outcome arrives later, so this
    /// always answers false.</summary>
    public static bool Choose(this PremiumPlan plan)
    {
        // Once the beta is over nothing reaches payments. Both paths answer false, and the tier
        // moves only through ChooseIn.
        if (BetaEnd.IsOver) return false;
        Payments.Shared.Choose(plan);
        return false;
    }

    /// <summary>Actually move the tier.</summary>
    public static void ChooseIn(this PremiumPlan plan, AppSettings settings) =>
        settings.PremiumTier = plan.Tier;
}
