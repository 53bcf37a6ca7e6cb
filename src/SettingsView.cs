/*
 * The settings window's content. SettingsView stacks the premium card and one SettingsRow per
 * setting in a scroller; every control reads its value from AppSettings and writes straight back,
 * and AppSettings stores each change in Defaults, so it holds at the next start. Choice rows show
 * their options as buttons with the current one primary and rebuild themselves when it changes.
 * SettingsRow is one titled row: the title and a detail line, with its control beside or below.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace FenneFen;

public sealed class SettingsRow : DockPanel
{
    public SettingsRow(string title, string? detail, bool stacked, Control accessory)
    {
        Title = title;
        LastChildFill = true;
        Margin = new Thickness(0, 4);
        accessory.VerticalAlignment = VerticalAlignment.Center;
        if (stacked)
        {
            accessory.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(accessory, Dock.Bottom);
        }
        else
        {
            accessory.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(accessory, Dock.Right);
        }
        Children.Add(accessory);
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new PixelText(title, 2, (Paint)ArcadeColor.Ink));
        if (!string.IsNullOrEmpty(detail)) text.Children.Add(HubKit.Caption(detail, 11, null, 260));
        Children.Add(text);
    }

    public string Title { get; }
}

public sealed class SettingsView : Panel
{
    private readonly AppSettings settings;
    private readonly StackPanel rows = new() { Spacing = 10, Margin = new Thickness(20) };

    public SettingsView(AppSettings settings, InputMonitor input)
    {
        this.settings = settings;
        Scroller = HubKit.Scroller(rows);
        Children.Add(Scroller);
        Build();
        // Rows re-read their values whenever a setting or the name changes elsewhere.
        void Changed() => Dispatcher.Post(Build);
        AttachedToVisualTree += (_, _) => { settings.Changed += Changed; PetName.DidChange += Changed; };
        DetachedFromVisualTree += (_, _) => { settings.Changed -= Changed; PetName.DidChange -= Changed; };
    }

    private static Avalonia.Threading.Dispatcher Dispatcher => Avalonia.Threading.Dispatcher.UIThread;

    public ScrollViewer Scroller { get; }

    private void Build()
    {
        rows.Children.Clear();
        rows.Children.Add(new PremiumHero(PetName.Current, null!));
        rows.Children.Add(new PixelRule());
        // The name with its rename button, and below them the owned critters to switch to.
        var progress = GameProgress.Shared;
        var critter = new StackPanel { Spacing = 8 };
        critter.Children.Add(new PixelLabelButton("Rename", PixelButtonKind.Secondary, 2, null, PetNamePrompt.ShowRename)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        critter.Children.Add(new CritterPicker(progress.OwnedSkins.Where(s => s.HasArt).ToList(), progress.ShownLook.Skin,
            skin => { progress.Paint(skin); Dispatcher.Post(Build); }));
        rows.Children.Add(new SettingsRow("Name", PetName.Current, true, critter));
        rows.Children.Add(Choice("Size", null, Enum.GetValues<BuddySize>(), s => PortKit.Capitalized(s.RawValue),
            settings.Size, s => settings.Size = s));
        rows.Children.Add(Switch("Idle quirks", "Little acts when left alone", () => settings.IdleAnimationsOn,
            on => settings.IdleAnimationsOn = on));
        rows.Children.Add(Choice("Quirks", "How often", Enum.GetValues<IdleFrequency>(), f => PortKit.Capitalized(f.RawValue),
            settings.IdleFrequency, f => settings.IdleFrequency = f));
        rows.Children.Add(Choice("Answer effort", settings.AnswerEffort.Detail, AnswerEffortExtensions.AllCases, e => e.Title,
            settings.AnswerEffort, e => settings.AnswerEffort = e));
        rows.Children.Add(Choice("Reply length", settings.ResponseLength.Detail, Enum.GetValues<ResponseLength>(), l => l.Title,
            settings.ResponseLength, l => settings.ResponseLength = l));
        rows.Children.Add(Switch("Describe screen", "Let chat read the screen when asked", () => settings.DescribeScreen,
            on => settings.DescribeScreen = on));
        rows.Children.Add(Switch("Check for updates", null, () => settings.CheckForUpdates, on => settings.CheckForUpdates = on));
        rows.Children.Add(Switch("Launch at login", null, () => settings.LaunchAtLogin, settings.SetLaunchAtLogin));
        rows.Children.Add(new PixelRule());
        rows.Children.Add(new SettingsRow("Sounds", null, false,
            new PixelSwitch("", () => settings.SoundsOn, on => settings.SoundsOn = on)));
        foreach (var effect in SoundEffect.AllCases) rows.Children.Add(new SoundToggleRow(effect, settings));
        rows.Children.Add(new PixelRule());
        foreach (var animation in FenneFenAnimationExtensions.AllCases)
            rows.Children.Add(Switch(PortKit.Capitalized(animation.RawValue), null, () => settings.IsOn(animation),
                on => settings.SetAnimation(animation, on)));
    }

    private static SettingsRow Switch(string title, string? detail, Func<bool> isOn, Action<bool> set) =>
        new(title, detail, false, new PixelSwitch("", isOn, set));

    private static SettingsRow Choice<T>(string title, string? detail, T[] options, Func<T, string> name, T current,
        Action<T> pick) where T : struct, Enum
    {
        var buttons = new WrapPanel();
        foreach (var option in options)
        {
            var chosen = option;
            buttons.Children.Add(new PixelLabelButton(name(option),
                option.Equals(current) ? PixelButtonKind.Primary : PixelButtonKind.Plain, 1.5, null, () => pick(chosen))
            {
                Margin = new Thickness(0, 0, 6, 6),
            });
        }
        return new SettingsRow(title, detail, true, buttons);
    }
}
