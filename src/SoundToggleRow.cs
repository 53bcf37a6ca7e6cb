/*
 * Each row reads and writes one effect's setting through the shared AppSettings. The switch's
 * getter and setter lambdas go straight to IsSoundOn and SetSound for this effect, and the Play
 * button previews through SoundPlayer.Shared.
 */
namespace FenneFen;

/// <summary>
/// Settings row for one sound effect: a Play preview button beside the
/// effect's on/off switch. The switch is disabled while sounds are off.
/// </summary>
public sealed class SoundToggleRow : Avalonia.Controls.Decorator, ISyncable
{
    private readonly AppSettings settings;

    public SoundToggleRow(SoundEffect effect, AppSettings settings)
    {
        this.settings = settings;
        Sound = effect;
        PlayButton = new PixelLabelButton("Play", PixelButtonKind.Plain, scale: 1.5,
            action: () => SoundPlayer.Shared.Preview(effect));
        Avalonia.Controls.ToolTip.SetTip(PlayButton, "Play " + effect.Title);
        Switch = new PixelSwitch(effect.Title, () => settings.IsSoundOn(effect), on => settings.SetSound(effect, on))
        { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var controls = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        controls.Children.Add(PlayButton);
        controls.Children.Add(Switch);
        Child = new SettingsRow(effect.Title, effect.Detail, false, controls);
        // Sync runs once here so the switch's enabled state and position match the settings before
        // the row is first shown.
        Sync();
    }
    public SoundEffect Sound { get; }
    public PixelLabelButton PlayButton { get; }
    public PixelSwitch Switch { get; }

    /// <summary>
    /// Sync never changes the effect's own setting; it only follows the global SoundsOn flag and
    /// makes the switch re-read its getter.
    /// </summary>
    public void Sync()
    {
        Switch.IsEnabled = settings.SoundsOn;
        Switch.Sync();
    }
}
