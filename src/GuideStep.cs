/*
 * Defines the walkthrough's stops as an enum whose declared order is the flow, and derives
 * everything else from that order through extension members. The static members, read as
 * GuideStep.Tour and so on, build the step sets. The instance members map a step to its phase, its
 * console spot, hub tab or settings row, and the trigger that arms it. Next walks the Tour array
 * by index, and NotNow repeats Next while the result lies in the set that the current step's Not
 * now skips.
 */
namespace FenneFen;

/// <summary>One spot in the guided walkthrough. Enum order is flow order.</summary>
public enum GuideStep
{
    /// <summary>
    /// Hello is value 0, so a default GuideStep, such as GuideModel's unset step field, starts
    /// here.
    /// </summary>
    Hello,
    Chat,

    // Console — the composer, then everything on its right.
    NewChat,
    Effort,
    Settings,
    Arcade,

    // Settings — the opened panel's rows.
    SettingsCritter,
    SettingsChat,
    SettingsSounds,
    SettingsPremium,

    // Arcade — the hub's tabs.
    Shop,
    Critters,
    Feed,
    Trophies,

    /// <summary>The Welcome-After-All exit. Never part of the tour.</summary>
    Offer,

    // After the tabs.
    Camera,
    Finish,
}

public static class GuideStepExtensions
{
    /// <summary>
    /// Static extension members: they read as members of the enum type itself.
    /// </summary>
    extension(GuideStep)
    {
        // Includes Offer; Enum.GetValues builds a fresh array on each read, so changing it affects
        // no other caller.
        public static GuideStep[] AllCases => Enum.GetValues<GuideStep>();

        /// <summary>Every step but the Welcome-After-All exit, in flow order.</summary>
        public static GuideStep[] Tour => Enum.GetValues<GuideStep>().Where(s => s != GuideStep.Offer).ToArray();

        public static GuideStep FirstChat => GuideStep.NewChat;

        // The intro, where the critter says hello.
        public static GuideStep BuddyArrives => GuideStep.Hello;

        public static GuideStep[] InsideSettings =>
            [GuideStep.SettingsCritter, GuideStep.SettingsChat, GuideStep.SettingsSounds, GuideStep.SettingsPremium];

        public static GuideStep[] InsideArcade =>
            [GuideStep.Shop, GuideStep.Critters, GuideStep.Feed, GuideStep.Trophies];

        // Camera is listed here even though it is declared after the hub tabs, so a skip from Chat
        // reaches past Trophies as well.
        public static GuideStep[] InsideChat =>
            [GuideStep.NewChat, GuideStep.Effort, GuideStep.Camera, GuideStep.Settings,
                .. GuideStep.InsideSettings, GuideStep.Arcade, .. GuideStep.InsideArcade];

        /// <summary>The stop after the whole Settings tour.</summary>
        public static GuideStep? AfterSettings => GuideStep.InsideSettings[^1].Next;
    }

    /// <summary>
    /// Instance extension members, read as step.Phase, step.Next and so on.
    /// </summary>
    extension(GuideStep step)
    {
        // By this table Camera falls in the Chat phase, while Offer and Finish land in Rest.
        public GuidePhase Phase => step switch
        {
            GuideStep.Hello or GuideStep.Chat => GuidePhase.Pet,
            GuideStep.NewChat or GuideStep.Effort or GuideStep.Camera or GuideStep.Settings or GuideStep.Arcade => GuidePhase.Chat,
            GuideStep.SettingsCritter or GuideStep.SettingsChat or GuideStep.SettingsSounds or GuideStep.SettingsPremium => GuidePhase.Settings,
            GuideStep.Shop or GuideStep.Critters or GuideStep.Feed or GuideStep.Trophies => GuidePhase.Arcade,
            _ => GuidePhase.Rest,
        };

        // Only the four console stops have a spot; Effort maps to the Length spot.
        public ChatSpot? Spot => step switch
        {
            GuideStep.NewChat => ChatSpot.NewChat,
            GuideStep.Effort => ChatSpot.Length,
            GuideStep.Settings => ChatSpot.Settings,
            GuideStep.Arcade => ChatSpot.Arcade,
            _ => null,
        };

        /// <summary>The tab a step points at, for steps that point into the hub.</summary>
        public HubTab? Tab => step switch
        {
            GuideStep.Shop or GuideStep.Critters => HubTab.Shop,
            GuideStep.Feed => HubTab.Pet,
            GuideStep.Trophies => HubTab.Trophies,
            _ => null,
        };

        /// <summary>The settings-panel row a step points at, for steps that point into the panel.</summary>
        public GuideSettingsRow? SettingsRow => step switch
        {
            GuideStep.SettingsCritter => GuideSettingsRow.Critter,
            GuideStep.SettingsChat => GuideSettingsRow.Effort,
            GuideStep.SettingsSounds => GuideSettingsRow.Sounds,
            GuideStep.SettingsPremium => GuideSettingsRow.Premium,
            _ => null,
        };

        /// <summary>The signal that arms the step.</summary>
        public GuideTrigger Trigger => step switch
        {
            GuideStep.Chat => GuideTrigger.ChatOpens,
            GuideStep.NewChat => GuideTrigger.NewChat,
            GuideStep.Effort => GuideTrigger.LengthMenu,
            GuideStep.Camera => GuideTrigger.Camera,
            GuideStep.Settings => GuideTrigger.SettingsOpens,
            GuideStep.Arcade => GuideTrigger.ArcadeOpens,
            GuideStep.Shop => GuideTrigger.ForTab(HubTab.Shop),
            GuideStep.Feed => GuideTrigger.ForTab(HubTab.Pet),
            GuideStep.Trophies => GuideTrigger.ForTab(HubTab.Trophies),
            _ => GuideTrigger.Next,
        };

        /// <returns>The steps a Not now from this step passes over.</returns>
        public GuideStep[] SkippedByNotNow => step switch
        {
            GuideStep.Chat => GuideStep.InsideChat,
            GuideStep.Settings => GuideStep.InsideSettings,
            GuideStep.Arcade => GuideStep.InsideArcade,
            _ => [],
        };

        /// <summary>The next stop of the tour, or null at its end.</summary>
        public GuideStep? Next
        {
            get
            {
                // Offer isn't in Tour, so IndexOf gives -1 for it and Next is null; Finish is last
                // and also yields null.
                var all = GuideStep.Tour;
                var i = Array.IndexOf(all, step);
                return i >= 0 && i + 1 < all.Length ? all[i + 1] : null;
            }
        }

        /// <summary>The stop after a tour abandoned at this step: the next one
        /// that <see cref="SkippedByNotNow"/> doesn't pass over.</summary>
        public GuideStep? NotNow
        {
            get
            {
                var even = step.SkippedByNotNow;
                // Worked from Chat: every later step up to Trophies is in InsideChat,
                // Trophies.Next is Camera, which is also skipped, and Camera.Next is Finish, so
                // NotNow from Chat returns Finish. A step that skips nothing gets plain Next.
                var i = step.Next;
                while (i is { } n && even.Contains(n)) i = n.Next;
                // Null when the walk runs off the end of the tour.
                return i;
            }
        }
    }
}
