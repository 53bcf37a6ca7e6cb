/*
 * Static events let views ask the window owner to open the arcade or settings without holding a
 * reference to it. Posting runs the subscribers on the poster's thread.
 */
namespace FenneFen;

// Requests that cross from a view to whoever owns the window. Posting with no
// subscriber does nothing.
public static class AppNotifications
{
    // The arcade menu, opened from a bubble. The shell decides whether the one window
    // can show it; posting does not change which view is open.
    public static event Action<HubTab?>? OpenArcade;

    // The settings window, for the same reason.
    public static event Action? OpenSettings;

    public static void PostOpenArcade(HubTab? tab = null) => OpenArcade?.Invoke(tab);

    public static void PostOpenSettings() => OpenSettings?.Invoke();
}
