/*
 * Gives each shop intent the label for an inspected item's main button: Buy, Wear, Take Off,
 * Switch, and "Current" for any other value.
 */
namespace FenneFen;

/// <summary>Button labels for what the main button on an inspected item does.</summary>
public static class ShopIntentExtensions
{
    extension(ShopIntent intent)
    {
        public string Title => intent switch
        {
            ShopIntent.Buy     => "Buy",
            ShopIntent.Wear    => "Wear",
            ShopIntent.TakeOff => "Take Off",
            ShopIntent.Become  => "Switch",
            _                  => "Current",
        };
    }
}
