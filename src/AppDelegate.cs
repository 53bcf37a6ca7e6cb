/*
 * Starts the pet companion and its controllers once the desktop app has launched, then serves the
 * tray menu and the settings window. ApplicationDidFinishLaunching creates the BuddyController if
 * none was injected and shows it. It then wires the games, chat, input, payment and reopen
 * callbacks to one another and builds the tray. MenuEntries describes the tray menu as data, and
 * Apply reconciles that data into a NativeMenu. Apply keeps one item per entry id in trayItems, so
 * rebuilds patch items in place. QueueTray folds bursts of change events into one posted
 * RefreshTray. OpenSettings and SettingsClosing share settingsClosing, settingsRestPosition and
 * settingsAnimation, so reopening during a fade-out cancels the pending hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// App delegate and the tray menu (AppDelegate.swift). AppDelegate owns everything the app keeps alive and wires the controllers together on launch.
/// </summary>
public sealed class AppDelegate
{
    private readonly AppSettings settings;
    private readonly InputMonitor input;
    private readonly GamesController games;
    /// <summary>
    /// Not readonly: when no pet is injected, ApplicationDidFinishLaunching creates one here.
    /// </summary>
    private BuddyController? buddy;

    /// <summary>
    /// Each null argument falls back to the shared settings or a fresh controller; buddy alone may
    /// stay null until launch fills it in.
    /// </summary>
    public AppDelegate(AppSettings? settings = null, InputMonitor? input = null, GamesController? games = null, BuddyController? buddy = null)
    {
        this.settings = settings ?? AppSettings.Shared;
        this.input = input ?? new InputMonitor();
        this.games = games ?? new GamesController();
        this.buddy = buddy;
    }

    public BuddyController? Buddy => buddy;

    public GamesController Games => games;

    public InputMonitor Input => input;

    /// <summary>The tray (status bar) icon and its menu.</summary>
    public TrayIcon? Tray => tray;

    public NativeMenu? TrayMenu => trayMenu;

    /// <summary>The settings window once it has been created (null before). Exposed so the manual harness can find it; the app opens it through the tray menu.</summary>
    public Window? SettingsWindow => settingsWindow;

    /// <summary>
    /// The pet is created and shown first, because most later steps capture it as pet.
    /// </summary>
    public void ApplicationDidFinishLaunching()
    {
        if (buddy == null)
        {
            buddy = new BuddyController();
        }

        BuddyController pet = buddy;
        pet.Show();

        // The sounds pay their cold-start cost now, off the input path.
        SoundPlayer.Shared.WarmUp();

        // The board reader warms up three seconds in, off the launch beat (BoardReader.swift).
        BuddyClock.After.Invoke(3, BoardReader.WarmUp);

        // Runs after buddy is assigned, so SetupStatusItem does subscribe to the pet's DidHide.
        SetupStatusItem();
        // Match the shield's content protection to the setting (ScreenShareShield.swift).
        ScreenShareShield.Shared.Start(null);
        WelcomeGuide.Attach(pet);

        // The pet, the arcade query and the settings callback are all handed to the games before
        // games.Start runs.
        games.Buddy = pet;
        pet.IsArcadeShowing = () => games.IsArcadeShowing;
        GamesController.ArcadeVisibilityChanged += pet.ArcadeVisibilityChanged;
        games.OnOpenSettings = OpenSettings;
        games.Start();

        PetNamePrompt.ShowIfNeeded();

        // The launch gift (LaunchOffer.swift).
        LaunchOffer.GrantLaunchGift(null);
        pet.ScheduleLaunchGift(3);

        Desktop.Current.RegisterUrlScheme("fennefen");
        // Reconcile login-item registration with the setting.
        Desktop.Current.RepairLaunchAtLogin();

        // The checkout returns to fennefen://… (Payments.swift).
        Payments.Shared.OnGift = () => pet.ScheduleLaunchGift(1);
        Payments.Shared.Start();

        WatchBetaEnd(pet);

        // If this launch carried a fennefen:// link, hand it to Payments.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.Args is { } launchArgs
            && Payments.ReturnLink(launchArgs) is { } returnLink)
        {
            Payments.Shared.HandleReturn(returnLink);
        }

        // Opening the arcade takes the settings window with it.
        AppNotifications.OpenArcade += tab =>
        {
            // With an explicit tab, the arcade is closed first and reopened on that tab; with no
            // tab, it opens on Games.
            CloseSettings();
            if (tab is { } t)
            {
                games.Arcade.Close();
                games.OpenArcade(t);
            }
            else
            {
                games.OpenArcade(HubTab.Games);
            }
        };
        AppNotifications.OpenSettings += OpenSettings;
        ShopLink.OpenArcade += tab => AppNotifications.PostOpenArcade(tab);

        // Enter goes to the spin engine only when neither the chat window holds the key nor the
        // games are active.
        input.OnEnter = () =>
        {
            // Enter spins only when neither the chat nor the games have it.
            if ((pet.Chat.IsKey) || games.IsActive)
            {
                return;
            }
            pet.Engine.Spin();
        };

        pet.Chat.Model.OnOpenSettings = OpenSettings;
        pet.Chat.Model.OnOpenShop = () => AppNotifications.PostOpenArcade(HubTab.Shop);
        pet.Chat.Model.OnGetPremium = PremiumUpgrade.Show;
        pet.Chat.Model.OnOpenGames = () =>
        {
            pet.Chat.Close();
            games.OpenArcade(HubTab.Games);
        };

        // Short-circuits in order (chat, then games, then the guide); the first handler that
        // returns true consumes Escape.
        input.OnEscape = () =>
            pet.Chat.HandleEscape()
            || games.HandleEscape()
            || WelcomeGuide.HandleEscape();
        // Both key handlers are assigned before monitoring starts.
        input.Start();

        // Release check (UpdateChecker.swift).
        UpdateChecker.Shared.Start();
        UpdateChecker.Shared.SettleSoon();

        // A second instance signals a reopen, possibly leaving a fennefen:// link for Payments (ReopenSignal.swift).
        ReopenSignal.Watch(() => { Reopen(); }, url => Payments.Shared.HandleReturn(url));
        // When another copy asks for a handover, this copy flushes its defaults and then quits.
        Handover.Watch(() => Handover.Yield(Defaults.Standard.FlushBeforeQuit, ShellApp.Quit));

        // One flush at quit (Defaults+Suite.swift).
        if (Avalonia.Application.Current?.ApplicationLifetime is IControlledApplicationLifetime lifetime)
        {
            lifetime.Exit += (_, _) => Defaults.Standard.FlushBeforeQuit();
        }
    }

    /// <summary>
    /// The second-instance handler (AppDelegate.swift): raise the arcade if the games are active, else Summon the pet. True means the games own the reopen.
    /// </summary>
    public bool Reopen()
    {
        // While the games are active, the arcade is raised only if its window is visible, yet true
        // is returned either way and the pet is not summoned.
        if (games.IsActive)
        {
            if (games.ArcadeWindow is { } arcade && arcade.IsVisible)
            {
                arcade.Activate();
            }

            return true;
        }

        buddy?.Summon();
        return false;
    }

    // MARK: - Tray

    public static string PatsTitle(int pats) => pats == 1 ? "1 pat so far" : $"{ShellText.Count(pats)} pats so far";

    /// <summary>
    /// Exactly 1 takes the singular; every other count, 0 included, goes through ShellText.Count
    /// with the plural, for example 0 gives "… clicks so far" and 1 gives "1 click so far".
    /// </summary>
    public static string ClicksTitle(int clicks) => clicks == 1 ? "1 click so far" : $"{ShellText.Count(clicks)} clicks so far";

    /// <summary>
    /// The tray menu as data (AppDelegate.swift: the NSMenu body). Stats read live; Settings and Quit carry their keyboard shortcuts.
    /// </summary>
    public IReadOnlyList<TrayEntry> MenuEntries()
    {
        // Entry ids are the keys of Apply's item cache, so they must be unique; this is why the
        // two separators carry the distinct ids "counters" and "quit".
        string name = PetName.Current;
        // Visible only when a pet exists, is shown and is not invisible; otherwise the item offers
        // "Show" instead of "Hide".
        bool visible = buddy is { } b && b.IsShown && !b.IsInvisible;

        return new[]
        {
            new TrayEntry("stats", PatsTitle(settings.PatCount), Enabled: false),
            new TrayEntry("clicks", ClicksTitle(settings.ClickCount), Enabled: false),
            TrayEntry.Separator("counters"),
            new TrayEntry("chat", $"Chat with {name}", Action: OpenChat),
            new TrayEntry("games", "Games", Submenu: games.MakeMenu),
            new TrayEntry("settings", "Settings…", Gesture: "Ctrl+,", Action: OpenSettings),
            new TrayEntry("rename", "Rename…", Action: PetNamePrompt.ShowRename),
            new TrayEntry("help", "How to Play…", Action: HelpWindow.Show),
            new TrayEntry("guide", "Show the Guide…", Action: WelcomeGuide.Show),
            new TrayEntry("reset", "Reset Position", Action: ResetPosition),
            new TrayEntry("visibility", visible ? $"Hide {name}" : $"Show {name}", Action: ToggleBuddy),
            new TrayEntry("mute", "Mute Sounds", Checked: !settings.SoundsOn, Action: ToggleMute),
            new TrayEntry("idle", "Idle Animations", Checked: settings.IdleAnimationsOn, Action: ToggleIdle),
            new TrayEntry("share", "Hide from Screen Sharing", Checked: settings.HidesFromScreenShare, Visible: settings.CanHideFromScreenShare, Action: ToggleScreenShare),
            TrayEntry.Separator("quit"),
            new TrayEntry("updates", "Check for Updates…", Visible: UpdateCheck.MayReachNetwork, Action: CheckForUpdates),
            new TrayEntry("feedback", "Send Feedback…", Action: Feedback.Open),
            new TrayEntry("quit", "Quit FenneFen", Gesture: "Ctrl+Q", Action: ShellApp.Quit),
        };
    }

    /// <summary>
    /// Does nothing outside beta builds.
    /// </summary>
    private void WatchBetaEnd(BuddyController pet)
    {
        if (!BetaEnd.IsBetaBuild)
        {
            return;
        }

        // On system resume, the end-of-beta check is re-run on the UI thread, and a launch gift is
        // scheduled if a notice is pending.
        Desktop.Current.SystemResumed += () => Dispatcher.UIThread.Post(() =>
        {
            AppSettings.Shared.EndBetaIfOver();
            if (BetaEnd.NoticePending)
            {
                pet.ScheduleLaunchGift(1);
            }
        });

        // The one-shot timer is armed only when UntilEnd returns a remaining span, and is kept in
        // betaEndTimer.
        if (BetaEnd.UntilEnd() is { } remaining)
        {
            betaEndTimer = DispatcherTimer.RunOnce(() =>
            {
                AppSettings.Shared.EndBetaIfOver();
                if (BetaEnd.NoticePending)
                {
                    pet.ScheduleLaunchGift(1);
                }
            }, remaining);
        }
    }

    // MARK: - Menu bar

    private void SetupStatusItem()
    {
        // Both NeedsUpdate and Opening rebuild from live state, so counts and checkmarks are
        // current whenever the menu is about to show.
        trayMenu = new NativeMenu();
        // NeedsUpdate fires before the menu is shown: rebuild it from the live state then, so the checkmarks and counts are current.
        trayMenu.NeedsUpdate += (_, _) => RefreshTray();
        trayMenu.Opening += (_, _) => RefreshTray();

        tray = new TrayIcon
        {
            Icon = MenuBarIcon.Make(MenuBarIcon.TaskbarIsLight()),
            ToolTipText = "FenneFen",
            Menu = trayMenu,
            IsVisible = true,
        };
        // Registering the icon and following theme changes both need a running Application;
        // without one, the tray is built but not registered.
        var app = Avalonia.Application.Current;
        if (app != null)
        {
            TrayIcon.SetIcons(app, new TrayIcons { tray });
            // Track a runtime theme change.
            if (app.PlatformSettings is { } settings)
            {
                // Each colour change re-reads the taskbar lightness and rebuilds the icon to
                // match.
                settings.ColorValuesChanged += (_, _) =>
                {
                    // The taskbar's lightness is re-read on each change.
                    if (tray != null)
                    {
                        tray.Icon = MenuBarIcon.Make(MenuBarIcon.TaskbarIsLight());
                    }
                };
            }
        }

        // Fills the menu once before any change listener is attached.
        RefreshTray();

        // These sources fire in clusters, so they queue a refresh rather than calling RefreshTray
        // directly.
        settings.Changed += QueueTray;
        GameProgress.Shared.Changed += QueueTray;
        PetName.DidChange += QueueTray;
        // The pet hiding itself changes the visibility item too.
        if (buddy != null)
        {
            buddy.DidHide += QueueTray;
        }
    }

    private bool trayQueued;

    /// <summary>Coalesce tray rebuilds: stat changes fire in clusters.</summary>
    private void QueueTray()
    {
        // trayQueued stays true from the post until the posted refresh runs. For example, three
        // change events in one burst produce a single RefreshTray.
        if (trayQueued)
        {
            return;
        }

        trayQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            trayQueued = false;
            RefreshTray();
        });
    }

    /// <summary>Patch the tray menu in place from MenuEntries.</summary>
    public void RefreshTray()
    {
        // Null until SetupStatusItem has run; before that, refreshes are ignored.
        if (trayMenu == null)
        {
            return;
        }

        Apply(trayMenu, MenuEntries(), trayItems);
    }

    private TrayIcon? tray;
    private NativeMenu? trayMenu;
    /// <summary>
    /// Maps each entry id to its menu item for the life of the app, so items keep their identity
    /// across refreshes.
    /// </summary>
    private readonly Dictionary<string, NativeMenuItemBase> trayItems = new();

    // MARK: - The menu, once

    /// <summary>
    /// A fresh menu built from the given entries.
    /// </summary>
    public static NativeMenu Build(IReadOnlyList<TrayEntry> entries)
    {
        // A throwaway cache means every item in the result is new and shares nothing with the
        // tray.
        var menu = new NativeMenu();
        Apply(menu, entries, new Dictionary<string, NativeMenuItemBase>());
        return menu;
    }

    /// <summary>
    /// Reconcile a menu against entries: a stable item per id, patched in place, so an open popup keeps its items and its highlight instead of flickering closed, and the stats strings update live.
    /// </summary>
    private static void Apply(NativeMenu menu, IReadOnlyList<TrayEntry> entries, Dictionary<string, NativeMenuItemBase> cache)
    {
        // On a cache miss, a separator or a plain item is created by the entry's kind; that kind
        // stays fixed for the id from then on.
        var ordered = new List<NativeMenuItemBase>();
        foreach (TrayEntry entry in entries)
        {
            if (!cache.TryGetValue(entry.Id, out NativeMenuItemBase? item))
            {
                item = entry.IsSeparator ? new NativeMenuItemSeparator() : new NativeMenuItem();
                cache[entry.Id] = item;
            }

            // Only non-separator items get titles, state and actions.
            if (item is NativeMenuItem native && !entry.IsSeparator)
            {
                Configure(native, entry);
            }

            ordered.Add(item);
        }

        // An identical list writes nothing: a per-second stats tick must not replace the children of an open native popup.
        if (!menu.Items.SequenceEqual(ordered))
        {
            menu.Items.Clear();
            foreach (NativeMenuItemBase item in ordered)
            {
                menu.Items.Add(item);
            }
        }
    }

    private static void Configure(NativeMenuItem item, TrayEntry entry)
    {
        // Each property is written only when it differs, so an unchanged entry touches nothing on
        // the native item.
        if (item.Header != entry.Title)
        {
            item.Header = entry.Title;
        }
        if (item.IsEnabled != entry.Enabled)
        {
            item.IsEnabled = entry.Enabled;
        }
        if (item.IsVisible != entry.Visible)
        {
            item.IsVisible = entry.Visible;
        }

        // An entry with no Checked value leaves the item's toggle type and check state as they
        // are.
        if (entry.Checked.HasValue)
        {
            bool on = entry.Checked.Value;
            item.ToggleType = MenuItemToggleType.CheckBox;
            if (item.IsChecked != on)
            {
                item.IsChecked = on;
            }
        }

        // The gesture is set only once, while the item has none; "Ctrl+," is rewritten to
        // Ctrl+OemComma before parsing.
        if (entry.Gesture is { } gesture && item.Gesture == null)
        {
            item.Gesture = KeyGesture.Parse(gesture.Replace("Ctrl+,", "Ctrl+OemComma"));
        }

        // A new ShellCommand wraps the action on each pass.
        if (entry.Action is { } action)
        {
            item.Command = new ShellCommand(action);
        }

        // The submenu is rebuilt from its builder on each pass, so it reflects current state.
        if (entry.Submenu is { } builder)
        {
            item.Menu = builder();
        }
    }

    // MARK: - Settings window

    public void OpenSettings()
    {
        // The window is created once and then reused; SettingsClosing hides it rather than letting
        // it close.
        if (settingsWindow == null)
        {
            var window = new Window
            {
                Title = "FenneFen Settings",
                Width = 460,
                Height = 720,
                CanResize = false,
                CanMaximize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                // The window's own paint: the same colour the Arcade uses, kept in step with the theme.
                Background = new SolidColorBrush(Arcade.PaperColor),
            };
            ArcadeTheme.Changed += () => window.Background = new SolidColorBrush(Arcade.PaperColor);
            window.Closing += SettingsClosing;
            // The window's own keyboard shortcuts (ShellApp.AddShortcuts).
            ShellApp.AddShortcuts(window);
            settingsWindow = window;
        }

        Window shown = settingsWindow;
        // Clearing settingsClosing and stopping the running fade means a close that is still in
        // flight never reaches its hide.
        settingsClosing = false;
        settingsAnimation?.Stop();
        settingsAnimation = null;
        // A window that is already fully shown is only brought forward, restored if minimized, and
        // activated, with no animation.
        if (shown.IsVisible && shown.Opacity > 0.99)
        {
            Desktop.Current.BringToCurrentDesktop(shown);
            if (shown.WindowState == WindowState.Minimized)
            {
                shown.WindowState = WindowState.Normal;
            }

            shown.Activate();
            return;
        }

        // Each show from the hidden state gets a fresh SettingsView.
        shown.Content = new SettingsView(settings, input);

        // Start transparent, back at the last resting position if there is one.
        shown.Opacity = 0;
        if (settingsRestPosition is { } restPos)
        {
            shown.Position = restPos;
        }

        shown.Show();
        shown.Activate();

        // Ends at the position saved by the last close, or wherever Show placed the window; the
        // saved position is consumed.
        PixelPoint final = settingsRestPosition ?? shown.Position;
        settingsRestPosition = null;
        // 16 units scaled to pixels; for example, at RenderScaling 1.5 the lift is 24 px.
        int lift = (int)Math.Round(16 * shown.RenderScaling);
        if (Desktop.Current.ReduceMotion)
        {
            shown.Position = final;
            shown.Opacity = 1;
            return;
        }

        // Fades in over 0.32 s while rising from lift pixels below final; at progress 0.5 with a
        // lift of 24, the offset is round(24 × 0.5) = 12 px.
        Animate(shown, 0.32, new SplineEasing(0.16, 1, 0.3, 1), progress =>
        {
            shown.Opacity = progress;
            shown.Position = new PixelPoint(final.X, final.Y + (int)Math.Round(lift * (1 - progress)));
        }, () => { });
    }

    private void SettingsClosing(object? sender, WindowClosingEventArgs e)
    {
        // A real quit tears the window down instead (SettingsWindow.swift).
        if (ShellApp.IsQuitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown
            || sender is not Window window)
        {
            return;
        }

        // Any other close is cancelled, and the window is faded and hidden but kept.
        e.Cancel = true;
        if (settingsClosing || window.Opacity < 0.99)
        {
            // Ignore stacked Escape and close requests while the first close still owns the fade.
            return;
        }

        // The current position becomes the rest position that the next OpenSettings returns to.
        PixelPoint final = window.Position;
        settingsRestPosition = final;
        settingsClosing = true;
        // For example, at RenderScaling 2 the window drops 20 px while fading out.
        int drop = (int)Math.Round(10 * window.RenderScaling);
        // Under ReduceMotion the duration is 0, so Animate applies the end state and runs done at
        // once.
        Animate(window, Desktop.Current.ReduceMotion ? 0 : 0.18, new SplineEasing(0.42, 0, 1, 1), progress =>
        {
            window.Opacity = 1 - progress;
            window.Position = new PixelPoint(final.X, final.Y + (int)Math.Round(drop * progress));
        }, () =>
        {
            // A reopen during the fade clears settingsClosing; the window then stays as it is.
            if (!settingsClosing)
            {
                return;
            }

            settingsClosing = false;
            window.Hide();
            // After hiding, the window is put back at final with full opacity, undoing the drop.
            window.Position = final;
            window.Opacity = 1;
        });
    }

    /// <summary>The ports' close verb.</summary>
    public void CloseSettings() => settingsWindow?.Close();

    private Window? settingsWindow;
    private bool settingsClosing;
    private PixelPoint? settingsRestPosition;
    /// <summary>
    /// The single timer shared by the open and close animations; starting one stops the other.
    /// </summary>
    private DispatcherTimer? settingsAnimation;
    private IDisposable? betaEndTimer;

    /// <summary>
    /// One timer stepping a window between two stops on its final resting values, rather than separate in and out effects that can be left half-baked by superseded close requests.
    /// </summary>
    private void Animate(Window window, double duration, Easing easing, Action<double> apply, Action done)
    {
        // A superseded timer is stopped before it finishes, so its done callback never runs.
        settingsAnimation?.Stop();
        if (duration <= 0)
        {
            apply(1);
            done();
            return;
        }

        // Progress comes from elapsed clock time, not from a tick count, so late ticks still end
        // on schedule. For example, with duration 0.32, at 0.16 s elapsed is 0.5 before easing.
        double began = ReferenceClock.Seconds;
        apply(0);
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60), DispatcherPriority.Render, (_, _) => { })
        {
        };
        timer.Tick += (_, _) =>
        {
            double elapsed = Math.Min(1, (ReferenceClock.Seconds - began) / duration);
            apply(easing.Ease(elapsed));
            if (elapsed >= 1)
            {
                timer.Stop();
                // Clears the shared field only if no newer animation has replaced this timer.
                if (settingsAnimation == timer)
                {
                    settingsAnimation = null;
                }

                done();
            }
        };
        settingsAnimation = timer;
        timer.Start();
    }

    private void OpenChat() => buddy?.OpenChat();

    private static void CheckForUpdates() => UpdateChecker.Shared.CheckNow();

    private void ResetPosition() => buddy?.ResetPosition();

    private void ToggleIdle() => settings.IdleAnimationsOn = !settings.IdleAnimationsOn;

    private void ToggleMute() => settings.SoundsOn = !settings.SoundsOn;

    private void ToggleScreenShare()
    {
        // Does nothing where hiding from screen sharing is unsupported.
        if (!settings.CanHideFromScreenShare)
        {
            return;
        }

        settings.HideFromScreenShare = !settings.HideFromScreenShare;
    }

    private void ToggleBuddy()
    {
        // When the pet is invisible, clearing that flag is the whole action, and the pet's own
        // toggle is skipped.
        if (settings.CritterInvisible)
        {
            // From the menu the toggle clears the invisibility first.
            settings.CritterInvisible = false;
            return;
        }

        buddy?.ToggleVisibility();
        // Queues a tray refresh so the Show/Hide label follows the new state.
        QueueTray();
    }
}
