namespace FenneFen;

using System;

/// <summary>
/// A way through to the shop's Premiums tab, so the caller and the hub don't have to
/// know about each other directly.
/// </summary>
public static class ShopLink
{
    /// <summary>Raised with the hub tab to show.</summary>
    public static event Action<HubTab>? OpenArcade;

    /// <summary>Asks for the hub to open on the Premiums tab.</summary>
    public static void OpenSpecials() => OpenArcade?.Invoke(HubTab.Premiums);
}
