/*
 * Keeps FenneFen's windows hidden from screen capture exactly while Wanted holds. Start attaches
 * to one AppSettings instance. Update then runs after each relevant property change and calls
 * Desktop only when the wanted state changes.
 */
namespace FenneFen;

// Whether FenneFen's own windows show up when the user shares their screen. While
// the setting is on and the tier is Premium, every FenneFen window is left out of
// screen capture.
public sealed class ScreenShareShield
{
    AppSettings? settings;
    /// <summary>
    /// Null until the first Update, so that first run always applies a value, even false.
    /// </summary>
    bool? shown;

    public static ScreenShareShield Shared { get; } = new();
    public bool IsOn { get; private set; }

    public static bool Wanted(AppSettings settings)
        => settings.HideFromScreenShare && settings.PremiumTier == PremiumTier.Premium;

    // Idempotent: only the first call starts observing the settings.
    public void Start(AppSettings? settings = null)
    {
        if (this.settings is not null)
        {
            return;
        }
        var observed = settings ?? AppSettings.Shared;
        this.settings = observed;
        observed.PropertyChanged += (_, args) =>
        {
            // A null property name, which signals that every property changed, also triggers a
            // check.
            if (args.PropertyName is nameof(AppSettings.HideFromScreenShare)
                or nameof(AppSettings.PremiumTier) or null)
            {
                Update();
            }
        };
        // Applies the current setting at once, not only on later changes.
        Update();
    }

    void Update()
    {
        if (settings is null)
        {
            return;
        }
        var wanted = Wanted(settings);
        if (shown == wanted)
        {
            return;
        }
        shown = wanted;
        Set(wanted);
    }

    void Set(bool on)
    {
        IsOn = on;
        Desktop.Current.HideAllFromCapture(on);
    }
}
