/*
 * Describes what arms a guide step as a small value type: a kind plus, for hub tabs only, which
 * tab. Steps map to these through GuideStep.Trigger.
 */
namespace FenneFen;

/// <summary>Which signal arms a guide step. Steps with no interaction behind
/// them are <see cref="Next"/>.</summary>
public enum GuideTriggerKind
{
    Next,
    /// <summary>
    /// The only kind that carries a HubTab; every other factory leaves Tab null.
    /// </summary>
    Tab,
    ChatOpens,
    NewChat,
    LengthMenu,
    Camera,
    SettingsOpens,
    ArcadeOpens,
}

/// <summary>A signal plus its detail (<see cref="Tab"/> — which tab).</summary>
public readonly record struct GuideTrigger(GuideTriggerKind Kind, HubTab? Tab = null)
{
    public static GuideTrigger Next => new(GuideTriggerKind.Next);
    public static GuideTrigger ChatOpens => new(GuideTriggerKind.ChatOpens);
    public static GuideTrigger NewChat => new(GuideTriggerKind.NewChat);
    public static GuideTrigger LengthMenu => new(GuideTriggerKind.LengthMenu);
    public static GuideTrigger Camera => new(GuideTriggerKind.Camera);
    public static GuideTrigger SettingsOpens => new(GuideTriggerKind.SettingsOpens);
    public static GuideTrigger ArcadeOpens => new(GuideTriggerKind.ArcadeOpens);
    /// <summary>
    /// Record struct equality compares both Kind and Tab, so ForTab(HubTab.Pet) equals any other
    /// trigger built the same way, and differs from ForTab(HubTab.Shop).
    /// </summary>
    public static GuideTrigger ForTab(HubTab tab) => new(GuideTriggerKind.Tab, tab);
}
