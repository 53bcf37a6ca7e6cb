/*
 * Runs mini-games in one of two places: inside a single arcade window that is reused, or on a
 * panel laid over the work area of the screen where the pet stands. Arcade rows and menu items all
 * lead to Launch. Launch sends locked games to the upgrade screen and desktop games to
 * StartDesktop, and opens any other game in the arcade. Keys from either window tunnel through
 * Route into Handle, which chooses the session by focus. While a desktop game runs, a global
 * pointer watch keeps switching the panel's click-through, and a click shield stays up only while
 * a catch-all game is playing with the panel focused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace FenneFen;

public sealed class GamesController
{
    /// <summary>
    /// Shared with the arcade window. The constructor points its Launch and Upgrade back at this
    /// controller, so the window's own buttons come through here.
    /// </summary>
    public ArcadeModel Arcade { get; } = new ArcadeModel();
    /// <summary>
    /// Static, so listeners need no instance. It carries no data and is always posted to the UI
    /// thread, so handlers read IsArcadeShowing for the new state.
    /// </summary>
    public static event Action? ArcadeVisibilityChanged;
    /// <summary>
    /// Without a buddy StartDesktop does nothing, because the game is placed from the buddy's
    /// on-screen hit rectangle.
    /// </summary>
    public ICritterWindow? Buddy { get; set; }
    public Action? OnOpenSettings { get; set; }

    private ArcadeWindow? arcadeWindow;
    private DesktopGamePanel? desktopPanel;
    /// <summary>
    /// StartDesktop sets desktopPanel and desktopSession together, and EndDesktop clears both.
    /// </summary>
    private GameSession? desktopSession;
    /// <summary>
    /// Keeps OnDesktopPointer from being subscribed to the global pointer twice.
    /// </summary>
    private bool desktopWatching;
    /// <summary>
    /// Whether click-through may be turned on at all. It is decided when the pointer watch starts.
    /// </summary>
    private bool desktopMayPass;
    /// <summary>
    /// The click-through state last applied to the panel, so SetClickThrough is only called when it
    /// changes.
    /// </summary>
    private bool desktopPassing;
    /// <summary>
    /// The skin last applied, so RefreshTheme ignores property changes that leave the skin the
    /// same.
    /// </summary>
    private Skin? themeSkin;
    private readonly AppSettings settings = AppSettings.Shared;
    private readonly GameProgress progress = GameProgress.Shared;
    private readonly ClickShield shield = new ClickShield();
    private bool started;
    /// <summary>
    /// Starts at the enum default, Normal. It lets minimise and restore each act once per
    /// transition, not on every WindowState change.
    /// </summary>
    private WindowState lastState;
    /// <summary>
    /// Set only by Shutdown, so the Closing handler lets the close go ahead instead of hiding.
    /// </summary>
    private bool reallyClosing;
    public ArcadeWindow? ArcadeWindow => arcadeWindow;
    public DesktopGamePanel? DesktopPanel => desktopPanel;
    public GameSession? DesktopSession => desktopSession;
    public ClickShield Shield => shield;

    // True while a desktop game runs or the arcade window has focus.
    public bool IsActive => desktopSession != null || (arcadeWindow?.IsActive ?? false);

    // The arcade as the user sees it: its window visible. Hiding it (Escape,
    // minimise, switching tabs) only parks the same in-flight arcade session,
    // so the shortcut launchers treat it as not showing at all.
    public bool IsArcadeShowing =>
        arcadeWindow is { } window && window.IsVisible && window.WindowState != WindowState.Minimized;

    /// <summary>
    /// Posting instead of invoking runs listeners after the caller has finished its Hide, Show or
    /// state change.
    /// </summary>
    private static void AnnounceArcadeVisibility() =>
        Dispatcher.UIThread.Post(() => ArcadeVisibilityChanged?.Invoke());

    public GamesController()
    {
        Arcade.Launch = Launch;
        Arcade.Upgrade = ShowUpgrade;
    }

    public void Start()
    {
        // Later calls return here, so the property handlers below are never added twice.
        if (started) return;
        started = true;
        // Seeding the skin here means the first refresh only happens on a real change.
        themeSkin = progress.ShownLook.Skin;
        progress.PropertyChanged += (_, args) =>
        {
            // A null property name means every property changed, so it refreshes too.
            if (args.PropertyName is null or nameof(GameProgress.Look)) RefreshTheme();
        };
        settings.PropertyChanged += (_, args) =>
        {
            // A premium change can change which look is shown, so it goes through the same skin
            // comparison.
            if (args.PropertyName is null or nameof(AppSettings.IsPremium) or nameof(AppSettings.PremiumTier))
                RefreshTheme();
        };
    }

    // A change of skin re-makes the themed sprites, so live sessions repaint.
    private void RefreshTheme()
    {
        var skin = progress.ShownLook.Skin;
        if (skin == themeSkin) return;
        themeSkin = skin;
        Arcade.Refresh();
        Arcade.Session?.MarkChanged();
        desktopSession?.MarkChanged();
        ArcadeTheme.Refresh();
    }

    /// <summary>
    /// The desktop game wins while its panel is active or still visible. Otherwise the arcade
    /// session is chosen only when the arcade window has focus. A null result makes Handle return
    /// false.
    /// </summary>
    private GameSession? ActiveSession()
    {
        if (desktopSession is { } s && desktopPanel is { } panel &&
            (panel.IsActive || panel.IsVisible)) return s;
        if (arcadeWindow?.IsActive == true) return Arcade.Session;
        return null;
    }

    // Bare keys only — a chord is never a move. Raw press state, so up down
    // left right hold. True means the event is spoken for.
    public bool Handle(KeyEventArgs e, bool down, GameSession? session = null)
    {
        // Escape is left to the caller, so HandleEscape can step back instead.
        if (e.Key == Key.Escape) return false;
        // Control, Alt or Meta make the press a shortcut for the window. Shift is not in the mask,
        // so Shift with an arrow still reaches the game.
        if ((session ?? ActiveSession()) is not { } active ||
            (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return false;
        // A playing game that takes text gets no routed keys, so the focused control can type
        // them.
        if (active.WantsText && active.Phase == GamePhase.Playing) return false;
        if (GameKey.From(e) is not { } key) return true;   // a key the game does not use is still spoken for
        // The down flag separates press from release, so a held arrow keeps acting until its
        // key-up arrives.
        active.RouteKey(key, down);
        return true;
    }

    // Escape steps back: it ends a desktop game or closes the arcade's game.
    // False leaves the key to the window.
    public bool HandleEscape()
    {
        // A desktop game ends first, whichever window has focus.
        if (desktopSession != null)
        {
            StopDesktop();
            return true;
        }
        // Only when a focused arcade holds an open game. A bare arcade leaves Escape to the
        // window.
        if (arcadeWindow?.IsActive == true && Arcade.Session != null)
        {
            Arcade.Close();
            return true;
        }
        return false;
    }

    // Keys pressed on a window go to the session it names; Escape steps back first.
    private void Route(Window window, Func<GameSession?> session)
    {
        // Tunnel routing sees the key before any control inside the window, so a focused button
        // cannot swallow arrow keys.
        window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                if (HandleEscape()) e.Handled = true;
                return;
            }
            if (Handle(e, true, session())) e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Key-up skips the Escape branch, and Handle returns false for Escape anyway.
        window.AddHandler(InputElement.KeyUpEvent, (_, e) =>
        {
            if (Handle(e, false, session())) e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    public void OpenArcade(HubTab? tab = null)
    {
        // Example: with the window showing, OpenArcade(Shop) sets the tab, clears LastPlayed and
        // bumps ListKey, but leaves OpenKey unchanged. With the window hidden and no tab, both
        // keys are bumped.
        if (tab is { } t) Arcade.Tab = t;
        // A second open of a window already showing is not a second appearance.
        if (arcadeWindow?.IsVisible != true) Arcade.OpenKey += 1;
        // An explicit tab request wins; reopening the window on its own
        // brings back the tab you were last on.
        if (tab != null || arcadeWindow?.IsVisible != true)
        {
            Arcade.LastPlayed = null;
            Arcade.ListKey += 1;
        }
        // Built once and kept. Only Shutdown drops the reference.
        if (arcadeWindow == null)
        {
            var window = new ArcadeWindow(Arcade);
            // Routed here, not in the window, because only focus knows
            // whether a press belongs to the arcade or to a game's window.
            Route(window, () => window.IsActive ? Arcade.Session : null);
            // Closing hides rather than destroys: the window can hold a game mid-play.
            // Only shutdown tears it down.
            window.Closing += (_, e) =>
            {
                // Shutdown closes really. Every other close is cancelled and turned into a hide.
                if (reallyClosing || e.CloseReason is
                        WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown) return;
                e.Cancel = true;
                window.Hide();
                // Hiding ends the arcade's open game instead of leaving it paused.
                WindowWillClose();
            };
            window.Deactivated += (_, _) => WindowDidResignKey();
            window.Activated += (_, _) => WindowDidBecomeKey();
            // Hiding must announce itself too: a minimised arcade is not
            // showing, and the launch rows have no other way to learn that.
            window.PropertyChanged += (_, args) =>
            {
                // Only window-state changes matter here. Other property changes return at once.
                if (args.Property != Window.WindowStateProperty) return;
                var state = window.WindowState;
                if (state == WindowState.Minimized && lastState != WindowState.Minimized)
                {
                    Arcade.Session?.Pause();
                    AnnounceArcadeVisibility();
                }
                else if (state != WindowState.Minimized && lastState == WindowState.Minimized)
                {
                    Arcade.Session?.Resume();
                    AnnounceArcadeVisibility();
                }
                lastState = state;
            };
            arcadeWindow = window;
        }
        // Read before Show, so visibility is only announced when the window actually appears.
        var wasShowing = arcadeWindow.IsVisible;
        Desktop.Current.BringToCurrentDesktop(arcadeWindow);
        // Restoring from minimised before Show also lets the state handler resume the session and
        // announce.
        if (arcadeWindow.WindowState == WindowState.Minimized)
            arcadeWindow.WindowState = WindowState.Normal;
        arcadeWindow.Show();
        arcadeWindow.Activate();
        if (!wasShowing) AnnounceArcadeVisibility();
    }

    public void CloseArcadeWindow()
    {
        // Hide does not pass through the Closing handler, so WindowWillClose is called here
        // directly.
        if (arcadeWindow == null) return;
        arcadeWindow.Hide();
        WindowWillClose();
    }

    // The app is quitting: stop any desktop game and really close the arcade window.
    public void Shutdown()
    {
        // The desktop game stops first. The flag is set before Close so the Closing handler lets
        // it through.
        StopDesktop();
        reallyClosing = true;   // let the window actually close, not hide
        arcadeWindow?.Close();
        arcadeWindow = null;
    }

    public void ShowUpgrade() => PremiumUpgrade.Show();

    // Locked games show the upgrade; desktop games leave the arcade for the screen.
    public void Launch(MiniGame game)
    {
        // Unlock is checked again at launch time, whatever the caller saw earlier.
        if (!game.IsUnlocked)
        {
            ShowUpgrade();
            return;
        }
        if (game.IsDesktop)
        {
            // The arcade's game is closed and its window hidden, so the desktop panel gets focus.
            // Visibility is announced even if the window was already hidden.
            Arcade.Close();
            if (arcadeWindow?.IsVisible == true) arcadeWindow.Hide();
            AnnounceArcadeVisibility();
            StartDesktop(game);
            return;
        }
        // Opening an arcade game ends any desktop game, so Launch never leaves both running.
        StopDesktop();
        Arcade.Tab = HubTab.Games;
        OpenArcade();
        Arcade.Open(game);
    }

    private void WindowWillClose()
    {
        Arcade.Close();
        AnnounceArcadeVisibility();
    }

    // Focus moved elsewhere: let go of everything held, and pause a session.
    private void WindowDidResignKey()
    {
        // Keys are released first: their key-up would arrive at another window and leave moves
        // held.
        if (Arcade.Session is not { } session) return;
        session.ReleaseKeys();
        session.Pause();
    }

    private void WindowDidBecomeKey()
    {
        // Activation while still minimised does not resume. The restore transition handles that.
        if (arcadeWindow?.WindowState == WindowState.Minimized) return;
        Arcade.Session?.Resume();
    }

    // The sprite's screen and global centre, so the game lands where the
    // buddy stands — through any monitor layout.
    public static (DesktopScreen, PixelPoint) ScreenFor(PixelRect sprite)
    {
        // If the centre lies in no screen's bounds, for example in a gap between monitors,
        // ScreenAt supplies the screen.
        var center = sprite.Center;
        var screen = Desktop.Current.Screens().FirstOrDefault(s => s.Bounds.Contains(center),
            Desktop.Current.ScreenAt(center));
        return (screen, center);
    }

    // Where the buddy stands, in panel points: screen-local pixels over scale,
    // kept clear of the edges.
    public static Point FeetFor(PixelRect sprite, PixelRect frame, double scale)
    {
        // Example: frame at X 1920, 2880 pixels wide, scale 2 gives w 1440. A sprite centre at X
        // 4700 maps to 2780 / 2 = 1390, which is clamped to 1440 − 80 = 1360. The y value stays at
        // least 120 but may reach the bottom edge.
        var w = frame.Width / scale;
        var h = frame.Height / scale;
        var x = Math.Min(Math.Max((sprite.Center.X - frame.X) / scale, 80), w - 80);
        var y = Math.Min(Math.Max((sprite.Bottom - frame.Y) / scale, 120), h);
        return new Point(x, y);
    }

    private void StartDesktop(MiniGame game)
    {
        StopDesktop();
        if (Buddy is not { } buddy) return;
        var hit = buddy.HitRectOnScreen;
        var screen = ScreenFor(hit).Item1;
        var frame = screen.WorkArea;
        // A zero or negative screen scale would break every division below, so it falls back to 1.
        var scale = screen.Scale > 0 ? screen.Scale : 1.0;
        var session = game.MakeSession();
        // All session geometry is in points: pixels relative to the work area, divided by scale.
        session.Arena = new Size(frame.Width / scale, frame.Height / scale);
        session.Cell = settings.Size.Cell;
        session.FenneFenStart = FeetFor(hit, frame, scale);
        session.WindowRects = DesktopWindows.Rects(frame, scale);
        session.ScreenFrame = new Rect(frame.X / scale, frame.Y / scale,
            frame.Width / scale, frame.Height / scale);
        // The shield and click-through both depend on the phase. The panel may still be settling,
        // so it is checked again shortly after.
        session.OnPhaseChange = _ =>
        {
            UpdateShield();
            UpdateDesktopClicks();
            RecheckDesktopClicks();
        };
        // The global pointer in the same points the sprites and window
        // stamps are in.
        session.PointerProvider = () =>
        {
            var mouse = Desktop.Current.CursorPosition();
            return new Point((mouse.X - frame.X) / scale, (mouse.Y - frame.Y) / scale);
        };
        buddy.HideForGame();
        var panel = new DesktopGamePanel(frame, scale);
        panel.Host(new GameShell(session, desktop: true, onExit: StopDesktop));
        // The lambda returns null once a newer panel has replaced this one, so a stale window
        // routes no keys.
        Route(panel, () => desktopPanel == panel ? desktopSession : null);
        panel.Deactivated += (_, _) =>
        {
            if (desktopPanel != panel || desktopSession is not { } s) return;
            s.ReleaseKeys();
            s.Pause();
            UpdateShield();
        };
        panel.Activated += (_, _) =>
        {
            if (desktopPanel != panel) return;
            desktopSession?.Resume();
            UpdateShield();
        };
        // Any path that closes the panel, not only StopDesktop.
        panel.Closed += (_, _) =>
        {
            if (desktopPanel == panel) EndDesktop(panel, closed: true);
        };
        // Set before Show and Activate, because the Activated handler ignores any panel that is
        // not the current one.
        desktopPanel = panel;
        desktopSession = session;
        panel.Show();
        panel.Place();
        panel.Activate();
        panel.Screens.Changed += OnScreensChanged;
        // Fade.Run goes toward 1 here and toward 0 in EndDesktop.
        panel.Fade.Run(panel.Root, 1, 0.2);
        // Started last, since UpdateDesktopClicks returns early until the panel and session are
        // set.
        WatchDesktopClicks();
    }

    public bool DesktopPassesClicks => desktopPassing;

    public static bool DesktopCatches(DesktopGamePanel panel, GameSession session, PixelPoint point)
    {
        // While playing, the panel takes every click. Otherwise only spots where a control in Root
        // is hit-testable catch.
        if (session.Phase == GamePhase.Playing) return true;
        // Example: Frame.X 1920, scale 2, pointer at X 2120 gives 100 points into the panel.
        var inPanel = new Point((point.X - panel.Frame.X) / panel.Scale,
            (point.Y - panel.Frame.Y) / panel.Scale);
        if (!new Rect(panel.Bounds.Size).Contains(inPanel)) return false;
        var spot = panel.TranslatePoint(inPanel, panel.Root) ?? inPanel;
        return panel.Root.InputHitTest(spot) != null;
    }

    private void WatchDesktopClicks()
    {
        if (desktopWatching) return;
        desktopWatching = true;
        Desktop.Current.GlobalPointerMoved += OnDesktopPointer;
        // On Windows, click-through is allowed only if the pointer watch started. On other
        // platforms it is allowed regardless.
        desktopMayPass = Desktop.Current.StartPointerWatch() || !Desktop.Current.IsWindows;
        RecheckDesktopClicks();
    }

    // The game window may settle after Show, so pass-through is checked
    // again shortly after.
    private void RecheckDesktopClicks()
    {
        // One check runs once pending layout has been processed, and another runs 0.2 seconds
        // later.
        Dispatcher.UIThread.Post(UpdateDesktopClicks, DispatcherPriority.Background);
        DispatcherTimer.RunOnce(UpdateDesktopClicks, TimeSpan.FromSeconds(0.2));
    }

    private void StopDesktopClickWatch()
    {
        if (!desktopWatching) return;
        desktopWatching = false;
        Desktop.Current.GlobalPointerMoved -= OnDesktopPointer;
        Desktop.Current.StopPointerWatch();
        // Both flags reset, so the next watch starts from no pass-through.
        desktopMayPass = false;
        desktopPassing = false;
    }

    private void OnDesktopPointer(PixelPoint point) => UpdateDesktopClicks(point);

    private void UpdateDesktopClicks() => UpdateDesktopClicks(Desktop.Current.CursorPosition());

    // Clicks pass through the panel wherever the game would not catch them.
    private void UpdateDesktopClicks(PixelPoint point)
    {
        if (desktopPanel is not { } panel || desktopSession is not { } session) return;
        var pass = desktopMayPass && !DesktopCatches(panel, session, point);
        // Nothing changes, so the platform call is skipped.
        if (pass == desktopPassing) return;
        // Never switch to pass-through while the left button is held.
        if (pass && Desktop.Current.IsLeftButtonDown()) return;
        // While the button stays held, desktopPassing is unchanged, so the next move or recheck
        // tries again.
        desktopPassing = pass;
        Desktop.Current.SetClickThrough(panel, pass);
    }

    private void OnScreensChanged(object? sender, EventArgs e)
    {
        // The shield is raised over the screens, so a layout change drops it and rebuilds it if
        // still wanted.
        shield.Drop();
        UpdateShield();
    }

    public void UpdateShield()
    {
        // The shield is wanted only when all of these hold: a catch-all session, playing, not
        // paused, and a focused panel.
        if (desktopSession is not { } session || desktopPanel is not { } panel ||
            !session.CatchesAllClicks || session.Phase != GamePhase.Playing ||
            session.IsPaused || !panel.IsActive)
        {
            shield.Drop();
            return;
        }
        if (!shield.IsUp) shield.Raise(ClickShield.Screens, panel);
    }

    public void StopDesktop()
    {
        // The shield drops even when no panel remains.
        shield.Drop();
        if (desktopPanel is not { } panel) return;
        EndDesktop(panel, closed: false);
    }

    private void EndDesktop(DesktopGamePanel panel, bool closed)
    {
        shield.Drop();
        StopDesktopClickWatch();
        if (!closed) panel.Screens.Changed -= OnScreensChanged;
        // Cleared before ShutDown, so a phase change while shutting down does not rerun the shield
        // and click-through updates.
        if (desktopSession is { } session) session.OnPhaseChange = null;
        desktopSession?.ShutDown();
        // Cleared before the fade, so this panel's routes and focus handlers do nothing while it
        // fades out.
        desktopSession = null;
        desktopPanel = null;
        if (closed)
        {
            panel.Fade.Stop();
            panel.Content = null;
        }
        else
        {
            // After fading, Close raises Closed. desktopPanel no longer matches, so EndDesktop
            // does not run twice.
            panel.Fade.Run(panel.Root, 0, 0.18, () =>
            {
                panel.Close();
                panel.Content = null;
            });
        }
        Buddy?.ShowAfterGame();
    }

    // A separator and a title row for each kind of game, then its games, so a
    // game added to the library appears on its own.
    public NativeMenu MakeMenu()
    {
        // Built fresh on each call, so the coin line and lock icons show the state at build time.
        var menu = new NativeMenu();
        var open = new NativeMenuItem("Open Arcade…");
        open.Click += (_, _) => OpenArcade(HubTab.Games);
        menu.Items.Add(open);
        // Disabled items act as labels that cannot be clicked.
        menu.Items.Add(new NativeMenuItem(GameSession.Formatted(progress.Coins) + " coins") { IsEnabled = false });
        foreach (var kind in GameKindExtensions.AllCases)
        {
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(new NativeMenuItem(kind.Title) { IsEnabled = false });
            foreach (var game in kind.Games())
            {
                // The icon reflects the unlock state when the menu was built. The click checks the
                // live state.
                var unlocked = game.IsUnlocked;
                var item = new NativeMenuItem(game.Title);
                var chosen = game;
                item.Click += (_, _) =>
                {
                    if (chosen.IsUnlocked) Launch(chosen);
                    else ShowUpgrade();
                };
                if (!unlocked) item.Icon = MenuLock.Bitmap;
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new NativeMenuItemSeparator());
        foreach (var tab in new[] { HubTab.Shop, HubTab.Pet, HubTab.Trophies, HubTab.Premiums })
        {
            // The Pet tab is labelled as feeding the pet by its current name.
            var item = new NativeMenuItem(tab == HubTab.Pet ? "Feed " + PetName.Current + "…" : tab.Title + "…");
            var chosen = tab;
            item.Click += (_, _) =>
            {
                // The arcade's open game is closed first, so the chosen tab shows instead of a
                // game.
                Arcade.Close();
                OpenArcade(chosen);
            };
            menu.Items.Add(item);
        }
        return menu;
    }
}

// A small lock icon for locked games in the native menu.
public static class MenuLock
{
    private static WriteableBitmap? bitmap;
    /// <summary>
    /// Drawn on first read and cached for every later menu.
    /// </summary>
    public static Bitmap Bitmap => bitmap ??= Make();

    private static readonly string[] Rows =
    {
        ".###.",
        "#...#",
        "#####",
        "##.##",
        "##.##",
        "#####",
    };

    private static unsafe WriteableBitmap Make()
    {
        // Example: rows 5 wide and 6 high at scale 2 fill 10 by 12 pixels, so the offsets are (16
        // − 10) / 2 = 3 and (16 − 12) / 2 = 2.
        const int size = 16, scale = 2;
        var bitmap = new WriteableBitmap(new PixelSize(size, size),
            new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        var pixels = (uint*)buffer.Address;
        // Bgra8888 uses four bytes per pixel, so this is the row length in pixels, which may
        // exceed 16.
        var stride = buffer.RowBytes / 4;
        for (var i = 0; i < stride * size; i++) pixels[i] = 0;   // clear every row, including any end padding
        var offsetX = (size - Rows[0].Length * scale) / 2;
        var offsetY = (size - Rows.Length * scale) / 2;
        for (var row = 0; row < Rows.Length; row++)
        for (var col = 0; col < Rows[row].Length; col++)
        {
            if (Rows[row][col] != '#') continue;
            // Each '#' becomes a scale-by-scale block of pixels.
            for (var dy = 0; dy < scale; dy++)
            for (var dx = 0; dx < scale; dx++)
                pixels[(offsetY + row * scale + dy) * stride
                        + offsetX + col * scale + dx] = 0xFF55_5555;   // BGRA, dark grey
        }
        return bitmap;
    }
}
