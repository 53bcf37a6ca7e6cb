/*
 * Runs the welcome tour. Attaching the buddy controller starts GuideWindows. ShowIfNeeded and Show
 * open a tour, and Ended lets a finished tour clear itself and schedule the launch gift. The seen
 * flag lives in Defaults.Standard under SeenKey, and Tour holds one tour at a time.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The welcome walkthrough. <see cref="GuideWindows"/> decides when the first tour after launch is due.
/// </summary>
public static class WelcomeGuide
{
    /// <summary>Set once the first tour has been shown.</summary>
    public const string SeenKey = "guideSeen";

    private static BuddyController? buddy;

    /// <summary>Current only while a tour is on screen; replacing one calls <see cref="WelcomeTour.End"/>.</summary>
    public static WelcomeTour? Tour { get; private set; }

    public static bool IsSeen => Defaults.Standard.Bool(SeenKey, false);

    public static void Attach(BuddyController controller)
    {
        buddy = controller;
        GuideWindows.Start();
    }

    /// <summary>
    /// The first tour, due at most once ever.
    /// </summary>
    public static void ShowIfNeeded()
    {
        if (IsSeen) { return; }
        Show();
    }

    /// <summary>A manual entry point. The first tour also keeps the one-time promise.</summary>
    public static void Show()
    {
        // Read before SeenKey is set below, so it is true only for the first tour ever shown, and
        // only that tour may carry the welcome offer.
        bool fromLaunchQueue = !IsSeen;
        // Marked seen even when no buddy is attached and nothing is shown.
        Defaults.Standard.Set(SeenKey, true);
        // Any earlier tour is ended before the new one takes its place.
        Tour?.End();
        if (buddy is not { } pet)
        {
            return;
        }
        if (!pet.IsShown)
        {
            pet.Show();
        }
        var tour = new WelcomeTour(
            pet,
            new ChatControllerProbe(pet.Chat),
            new ArcadeWindowProbe(Games),
            new SettingsWindowProbe(SettingsWindow),
            hasOffer: fromLaunchQueue && WelcomeOffer.IsAvailable);
        Tour = tour;
        tour.Start();
    }

    /// <summary>Tears any tour down.</summary>
    public static void Close() => Tour?.End();

    /// <summary>
    /// The one Escape route. It acts only when the current tour takes Escape, skipping that turn exactly as
    /// its Skip button would; otherwise returns false so the caller keeps the key.
    /// </summary>
    public static bool HandleEscape()
    {
        if (Tour is not { TakesEscape: true } tour)
        {
            return false;
        }
        tour.Skip();
        return true;
    }

    internal static void Ended(WelcomeTour finished)
    {
        // A replaced tour that finishes late neither clears the current one nor schedules another
        // gift.
        if (Tour != finished)
        {
            return;
        }
        Tour = null;
        buddy?.ScheduleLaunchGift(1.5);
    }

    /// <summary>Settings as the tour addresses it, resolved through the shell's delegate.</summary>
    public static Func<Window?> SettingsWindow { get; set; } = () => ShellApp.Delegate?.SettingsWindow;
    /// <summary>
    /// Settable, so the tour's targets can be swapped; by default both resolve lazily through the
    /// shell delegate and may be null.
    /// </summary>
    public static Func<GamesController?> Games { get; set; } = () => ShellApp.Delegate?.Games;
}
