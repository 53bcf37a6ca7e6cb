/*
 * Maps each GuideStep to the words the tour shows: a title, a main line, an optional note, the
 * button labels and the step counter. Title and Line fall back to an empty string, and Note to
 * null, for any step their switches don't list. Spoken joins the title, line and note with ". "
 * and drops a missing note through OfType, so a step without a note yields only two parts; for
 * Offer it returns null. The Arcade note derives its counts from MiniGameExtensions: if AllCases
 * held 8 games with 3 free, it would read "3 games are free. The other 5 come with Premium." The
 * callout view reads all of these on every build, so editing a string changes both what is drawn
 * and what screen readers hear.
 */
namespace FenneFen;

using System.Linq;

/// What the guide says, as data rather than views, so the words can be
/// checked without building a window.
public static class GuideCopy
{
    /// The label on the button that turns a step's offer down.
    public const string NotNow = "Not now";

    /// The title above each step.
    public static string Title(GuideStep step, string petName) => step switch
    {
        GuideStep.Hello => $"Hi, I'm {petName}",
        GuideStep.Chat => "Right-click me",
        GuideStep.NewChat => "New chat",
        GuideStep.Effort => "Pick how I answer",
        GuideStep.Camera => "Tap the camera",
        GuideStep.Settings => "Open Settings",
        GuideStep.SettingsCritter => "Name and critter",
        GuideStep.SettingsChat => "Chat",
        GuideStep.SettingsSounds => "Sounds",
        GuideStep.SettingsPremium => "Premium",
        GuideStep.Arcade => "Open the Arcade",
        GuideStep.Shop => "Open the Shop",
        GuideStep.Critters => "Critters",
        GuideStep.Feed => "Open Feed",
        GuideStep.Trophies => "Open Achievements",
        GuideStep.Finish => "That's the tour",
        _ => "",
    };

    /// What the step says. These name real labels in the app
    /// (SettingsWindow.GroupTitle headings and the TabControl tabs) so the
    /// user can find the same places again by themselves.
    public static string Line(GuideStep step) => step switch
    {
        GuideStep.Hello =>
            "I live on your desktop. Rub the pointer over my head to pat me, " +
            "or drag me and let go to throw me.",
        GuideStep.Chat => "That opens our chat. Ctrl+click works too.",
        GuideStep.NewChat =>
            "The pencil clears this chat and starts a fresh one.",
        GuideStep.Effort =>
            "Click here to pick short or long answers, and how hard I think: " +
            "Low, Medium or High.",
        GuideStep.Camera =>
            "It takes a picture of your screen, so you can ask me about " +
            "what's on it.",
        GuideStep.Settings =>
            "Click the gear. Settings is where you change me.",
        GuideStep.SettingsCritter =>
            "Rename me, switch to another critter you own, or change my size.",
        GuideStep.SettingsChat =>
            "Answer length and effort live here too. High effort thinks hardest.",
        GuideStep.SettingsSounds =>
            "Turn my sounds off, set the volume, or mute single sounds.",
        GuideStep.SettingsPremium =>
            "The monthly plans and what each one unlocks. Packs in the Arcade " +
            "are one-time buys.",
        GuideStep.Arcade =>
            "Click the controller. Every game you play earns coins.",
        GuideStep.Shop =>
            "Click Shop up top. Coins buy outfits there, and its Limited tab " +
            "has prize draws at 150 coins each.",
        GuideStep.Critters =>
            "The Shop's Critters tab has other animals for me to be.",
        GuideStep.Feed =>
            "Click Feed for treats and my belly meter.",
        GuideStep.Trophies =>
            "They unlock as we play. Click Achievements to see them all.",
        GuideStep.Finish =>
            "Right-click me any time. How to Play in the system tray covers " +
            "the rest.",
        _ => "",
    };

    /// A small aside under the main line. Not every step has one.
    public static string? Note(GuideStep step) => step switch
    {
        GuideStep.Hello => "Click me too much and I get grumpy.",
        GuideStep.Chat => "Free chat has 3 answers a day.",
        GuideStep.NewChat => "It lights up once we've talked.",
        GuideStep.Effort => "Close the menu when you're done.",
        GuideStep.Camera => "I only look when you tap it.",
        GuideStep.Settings => "My system tray icon has Settings too.",
        GuideStep.SettingsPremium => "Settings closes when we move on.",
        GuideStep.Arcade =>
            $"{FreeGames} games are free. The other " +
            $"{MiniGameExtensions.AllCases.Length - FreeGames} come with Premium.",
        GuideStep.Shop => "While an event is on, one draw a day is free.",
        GuideStep.Critters => "Some cost coins, and some come with Premium.",
        GuideStep.Feed => "Feed comes with Premium.",
        GuideStep.Finish =>
            "By using chat, you agree to the Terms and Privacy. AI chat may " +
            "not be suitable for some minors.",
        _ => null,
    };

    /// How many games need no Premium, counted from the list rather than
    /// written out, so it can't drift when a game is added.
    public static int FreeGames =>
        MiniGameExtensions.AllCases.Count(g => g.IsFree);

    /// Title, line and note as one block, for screen readers. The counter
    /// isn't in it: announcing "3/17" every step lasts longer than the sentence.
    public static string? Spoken(GuideStep step, string petName) =>
        step == GuideStep.Offer ? null
        : string.Join(". ", new[] { Title(step, petName), Line(step).TrimEnd('.'), Note(step) }
            .OfType<string>());

    /// What the two buttons say.
    public static string Action(GuideButton button) => button switch
    {
        GuideButton.Next => "Next",
        GuideButton.Done => "Done",
        _ => "",
    };

    /// The position on each step, for the "3/16" above them.
    public static (int, int) Counter(GuideStep step)
    {
        // Tour is the ordered list the counter is measured against, so its length is the total
        // shown on every step, and reordering it renumbers the steps.
        var all = GuideStep.Tour;
        // IndexOf is zero-based, hence the +1: a step at index 2 of a 17-step tour gives (3, 17).
        // A step that isn't in Tour gets -1, which Max lifts to 0, so it reads as step 1.
        return (System.Math.Max(0, System.Array.IndexOf(all, step)) + 1, all.Length);
    }
}
