/*
 * Finds where guide targets in the chat, arcade and settings windows sit on screen, in physical
 * pixels, and raises change events when they may have moved. GuideWindows registers window class
 * handlers once through Start and fans them into one Changed event. The arcade and settings probes
 * listen to Changed and move their LayoutUpdated handler to the current window instance. Each
 * probe hooks lazily when a handler is first added to one of its events, and detaches in Unhook.
 * Layout handlers build a string key from all target rects and raise Changes only when that key
 * differs, so layout passes with no movement stay silent.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Linq;
using System;

namespace FenneFen;

/// Tracks the app's open windows and reports when any of them opens, closes,
/// moves, resizes or changes visibility.
public static class GuideWindows
{
    /// <summary>
    /// Windows seen through the opened class handler; Opened keeps entries unique and Closed
    /// removes them.
    /// </summary>
    private static readonly List<Window> open = [];
    /// <summary>
    /// Makes Start idempotent; registering the class handlers twice would raise Changed twice per
    /// event.
    /// </summary>
    private static bool started;
    public static event Action? Changed;

    public static void Start()
    {
        if (started) return;
        started = true;
        // Class handlers fire for every Window, including windows created after this call.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened(window), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => Closed(window), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Visibility and window-state changes also go through Moved, so hiding or minimising
        // raises Changed even when position and size stay the same.
        Visual.IsVisibleProperty.Changed.AddClassHandler<Window>((window, _) => Moved(window));
        Window.WindowStateProperty.Changed.AddClassHandler<Window>((window, _) => Moved(window));
    }

    /// The app's own windows. The desktop lifetime's list also catches windows
    /// that were opened before Start.
    public static IReadOnlyList<Window> Open
    {
        get
        {
            // Starts from a copy, so the returned list is separate from the tracked one; lifetime
            // windows are appended only if not already present, so nothing appears twice.
            var windows = new List<Window>(open);
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                foreach (var window in lifetime.Windows)
                    if (!windows.Contains(window)) windows.Add(window);
            return windows;
        }
    }

    /// A window's frame in physical pixels, falling back to the client size
    /// when the frame size is unknown.
    public static PixelRect Frame(Window window)
    {
        // A scale at or below zero is treated as 1; at scale 1.5 a 400 x 300 frame becomes 600 x
        // 450 pixels, while Position is already in pixels and is not scaled.
        var scale = window.RenderScaling > 0 ? window.RenderScaling : 1.0;
        return new PixelRect(window.Position, PixelSize.FromSize(window.FrameSize ?? window.ClientSize, scale));
    }

    /// Every visible app window, frame included.
    public static IReadOnlyList<PixelRect> AppWindowRects() =>
        [.. Open.Where(w => w is not GuidePanel && w.IsVisible && w.WindowState != WindowState.Minimized
                         && w.WindowDecorations == WindowDecorations.Full && w.Opacity > 0.01).Select(Frame)];

    private static void Opened(Window window)
    {
        // Guards against adding the move and size handlers twice if the same window is reported
        // open again.
        if (!open.Contains(window))
        {
            open.Add(window);
            window.PositionChanged += OnMoved;
            window.SizeChanged += OnSized;
        }
        Moved(window);
    }

    private static void Closed(Window window)
    {
        // Unsubscribes only windows that were tracked; a window opened before Start still raises
        // Changed when it closes.
        if (open.Remove(window))
        {
            window.PositionChanged -= OnMoved;
            window.SizeChanged -= OnSized;
        }
        Moved(window);
    }

    private static void OnMoved(object? sender, PixelPointEventArgs _) { if (sender is Window w) Moved(w); }
    private static void OnSized(object? sender, SizeChangedEventArgs _) { if (sender is Window w) Moved(w); }

    /// The guide's own window does not count as a change.
    private static void Moved(Window window)
    {
        // Movement of the guide's own window does not raise Changed.
        if (window is GuidePanel) return;
        Changed?.Invoke();
    }
}

/// Screen geometry of controls.
public static class GuideGeometry
{
    /// The control's rect on screen in physical pixels, or null when it has no
    /// visible window, is hidden or has no size.
    public static PixelRect? ScreenRect(Visual control)
    {
        if (TopLevel.GetTopLevel(control) is not Window window || !window.IsVisible || !control.IsEffectivelyVisible)
            return null;
        var size = control.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return null;
        // TranslatePoint gives null when the control has no visual path to the window.
        if (control.TranslatePoint(new Point(0, 0), window) is not { } origin) return null;
        var point = window.PointToScreen(origin);
        var scale = window.RenderScaling > 0 ? window.RenderScaling : 1.0;
        // The origin comes from PointToScreen in pixels, and only width and height are scaled and
        // rounded: a 100 x 30 control at scale 1.5 gives 150 x 45.
        return new PixelRect(point.X, point.Y, (int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale));
    }

    /// From the camera's edge, with an 8 point margin, across to the chat's
    /// right edge.
    public static Rect InputRect(Rect camera, Rect chat) =>
        new(camera.X - 8, camera.Y - 8, chat.Right - camera.X + 8, camera.Height + 16);

    /// The chat's top strip down to 4 points below the lowest spot, or null
    /// when there are no spots.
    public static Rect? HeaderRect(Rect chat, IEnumerable<Rect> spots)
    {
        // Materialised once so the spots are enumerated a single time for both Count and Max.
        var list = spots.ToList();
        if (list.Count == 0) return null;
        var bottom = list.Max(s => s.Bottom);
        // With the chat at Y 50 and the lowest spot's bottom at 90, the header height is 44.
        return new Rect(chat.X, chat.Y, chat.Width, bottom + 4 - chat.Y);
    }
}

public static class ChatSpotExtensions
{
    extension(ChatSpot)
    {
        // Every ChatSpot value in the enum's value order; OnLayout uses it to build the layout
        // key.
        public static ChatSpot[] AllCases => Enum.GetValues<ChatSpot>();
    }
}

/// The chat window, its header, and the camera.
public sealed class ChatControllerProbe : IGuideChatProbe
{
    private readonly ChatController chat;
    /// <summary>
    /// hooked keeps Hook idempotent, and wasEmpty holds whether the chat had no messages at the
    /// last check.
    /// </summary>
    private bool hooked, wasEmpty;
    /// <summary>
    /// Last attachment count seen; it starts at 0, so the first Attachments change with any
    /// attachment present counts as a camera tap.
    /// </summary>
    private int shotCount;
    /// <summary>
    /// Last layout key; it starts empty, so the first layout pass while the chat is open always
    /// raises Changes.
    /// </summary>
    private string spotsKey = "";
    public ChatControllerProbe(ChatController chat) => this.chat = chat;

    public bool IsOpen => chat.Model.IsChatOpen;
    public bool IsPresented => chat.Model.IsPresented;
    public bool IsMenuOpen => chat.Model.LengthMenuOpen;

    /// The chat's own area in physical pixels, without the window's inset.
    public PixelRect? ChatRect
    {
        get
        {
            // Null while the chat is closed, or while the panel is missing or hidden.
            if (!IsOpen || chat.Panel is not { IsVisible: true } panel) return null;
            var scale = panel.RenderScaling > 0 ? panel.RenderScaling : 1.0;
            // A 12-point inset in pixels: at scale 2 it is 24, so an 800 x 1200 pixel client gives
            // 752 x 1152 starting 24 pixels in; Math.Max keeps sizes from going negative.
            int inset = (int)Math.Round(12 * scale);
            var size = PixelSize.FromSize(panel.ClientSize, scale);
            return new PixelRect(panel.Position.X + inset, panel.Position.Y + inset,
                Math.Max(0, size.Width - inset * 2), Math.Max(0, size.Height - inset * 2));
        }
    }
    public PixelRect? CameraRect => IsOpen ? GuideGeometry.ScreenRect(chat.View.CameraButton) : null;
    public PixelRect? SpotRect(ChatSpot spot) => IsOpen && Find(chat.View, spot) is { } control
        ? GuideGeometry.ScreenRect(control) : null;

    /// The header's buttons, told apart by glyph, and the length arrow by the
    /// accessible name the button announces.
    public const string LengthButtonName = "Choose the answer length";

    /// <summary>
    /// Walks descendants in visual-tree order and returns the first match: a HeaderButton by glyph
    /// for spots that map to one, otherwise a PlainButton by its accessible name.
    /// </summary>
    public static Control? Find(Visual root, ChatSpot spot)
    {
        var kind = Symbol(spot);
        foreach (var visual in root.GetVisualDescendants())
        {
            if (kind is not null && visual is HeaderButton { Symbol: var symbol } && symbol == kind.Value)
                return (Control)visual;
            if (kind is null && visual is PlainButton { } arrow && AutomationProperties.GetName(arrow) == LengthButtonName)
                return arrow;
        }
        return null;
    }

    /// <summary>
    /// Any spot other than these four maps to null and is found by the length button's accessible
    /// name.
    /// </summary>
    private static ChatIconKind? Symbol(ChatSpot spot) => spot switch
    {
        ChatSpot.NewChat => ChatIconKind.SquarePencil,
        ChatSpot.Shop => ChatIconKind.Storefront,
        ChatSpot.Arcade => ChatIconKind.GameController,
        ChatSpot.Settings => ChatIconKind.Gear,
        _ => null,
    };

    /// <summary>
    /// Adding a handler hooks the sources first; removing one never unhooks, so Unhook must be
    /// called to detach.
    /// </summary>
    public event Action? Changes
    {
        add { Hook(); changes += value; }
        remove => changes -= value;
    }
    public event Action? CameraTaps
    {
        add { Hook(); cameraTaps += value; }
        remove => cameraTaps -= value;
    }
    public event Action? NewChats
    {
        add { Hook(); newChats += value; }
        remove => newChats -= value;
    }

    private Action? changes, cameraTaps, newChats;

    private void Hook()
    {
        if (hooked) return;
        hooked = true;
        // Snapshot at hook time, so the first Messages change compares against the real state
        // rather than the default false.
        wasEmpty = chat.Model.Messages.Count == 0;
        chat.Model.PropertyChanged += OnModelChanged;
        chat.Panel.PositionChanged += OnPanelMoved;
        chat.Panel.SizeChanged += OnPanelSized;
        chat.View.LayoutUpdated += OnLayout;
    }
    /// <summary>
    /// Panel moves and resizes raise Changes every time, with no key check.
    /// </summary>
    private void OnPanelMoved(object? sender, PixelPointEventArgs e) => changes?.Invoke();
    private void OnPanelSized(object? sender, SizeChangedEventArgs e) => changes?.Invoke();
    /// Reports a change only when the spots or the camera have actually moved.
    private void OnLayout(object? sender, EventArgs e)
    {
        if (!IsOpen) return;
        // One entry per spot plus the camera, each a rect string or "-" when absent, so any spot
        // appearing, vanishing or moving changes the key.
        var key = string.Join(';', ChatSpot.AllCases.Select(s => SpotRect(s)?.ToString() ?? "-")) + ';' + (CameraRect?.ToString() ?? "-");
        if (key == spotsKey) return;
        spotsKey = key;
        changes?.Invoke();
    }
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Chat open, presented and length-menu changes are forwarded as plain changes.
            case nameof(ChatModel.IsChatOpen) or nameof(ChatModel.IsPresented) or nameof(ChatModel.LengthMenuOpen):
                changes?.Invoke();
                return;
            // Only the switch to capturing counts as a tap; a change back to false matches no case
            // and is ignored.
            case nameof(ChatModel.IsCapturing) when chat.Model.IsCapturing:
                cameraTaps?.Invoke();
                return;
            case nameof(ChatModel.Messages):
            {
                // A chat that was emptied counts as a new chat.
                bool empty = chat.Model.Messages.Count == 0;
                // Going from 3 messages to 0 raises NewChats; 0 to 0 or 0 to 1 does not.
                bool fresh = !wasEmpty && empty;
                wasEmpty = empty;
                if (fresh) newChats?.Invoke();
                return;
            }
            case nameof(ChatModel.Attachments):
            {
                // A rise from 1 to 2 attachments raises CameraTaps; a drop from 2 to 1 only
                // updates the count.
                bool more = chat.Model.Attachments.Count > shotCount;
                shotCount = chat.Model.Attachments.Count;
                if (more) cameraTaps?.Invoke();
                return;
            }
        }
    }
    /// <summary>
    /// Event subscribers stay attached, so adding a handler again rehooks; spotsKey keeps its
    /// value, so an unchanged layout after rehooking raises nothing.
    /// </summary>
    public void Unhook()
    {
        if (!hooked) return;
        hooked = false;
        chat.Model.PropertyChanged -= OnModelChanged;
        chat.Panel.PositionChanged -= OnPanelMoved;
        chat.Panel.SizeChanged -= OnPanelSized;
        chat.View.LayoutUpdated -= OnLayout;
    }
}

/// The arcade window and its tabs. The tabs only show while no game session
/// is running.
public sealed class ArcadeWindowProbe : IGuideArcadeProbe
{
    /// <summary>
    /// Called on every query, so a replaced controller is picked up.
    /// </summary>
    private readonly Func<GamesController?> games;
    private bool hooked;
    private ArcadeModel? model;
    private Window? watched;
    private string tabsKey = "";
    public ArcadeWindowProbe(Func<GamesController?> games) => this.games = games;

    private Window? Window
    {
        // Null when there is no controller or arcade window, or the window is hidden or minimised.
        get => games()?.ArcadeWindow is { } w && w.IsVisible && w.WindowState != WindowState.Minimized ? w : null;
    }
    public bool IsOpen => Window is not null;
    public bool ShowsTabs => IsOpen && games()?.Arcade.Session is null;
    public PixelRect? Frame => Window is { } w ? GuideWindows.Frame(w) : null;
    public HubTab? Tab => IsOpen ? games()?.Arcade.Tab : null;
    public PixelRect? TabRect(HubTab tab) => Window is { } w && Find(w, tab) is { } button
        ? GuideGeometry.ScreenRect(button) : null;

    /// The tab button in the hub's header, matched by title.
    public static HubTabButton? Find(Visual root, HubTab tab)
    {
        // The root may be the hub itself; otherwise the first ArcadeHub descendant is used, and
        // tabs are searched only within its header.
        var hub = root as ArcadeHub ?? root.GetVisualDescendants().OfType<ArcadeHub>().FirstOrDefault();
        return hub?.Header.GetVisualDescendants().OfType<HubTabButton>().FirstOrDefault(b => b.Title == tab.Title);
    }

    public event Action? Changes
    {
        add { Hook(); changes += value; }
        remove => changes -= value;
    }
    private Action? changes;

    private void Hook()
    {
        if (hooked) return;
        hooked = true;
        // The model is read once here; if the controller is null at this point, model changes are
        // not observed until Unhook and a new Hook.
        model = games()?.Arcade;
        if (model is not null) model.PropertyChanged += OnModel;
        GamesController.ArcadeVisibilityChanged += OnWindows;
        GuideWindows.Changed += OnWindows;
        // Runs at once to attach to any existing arcade window and raise an initial Changes.
        OnWindows();
    }
    private void OnModel(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ArcadeModel.Tab) or nameof(ArcadeModel.Session)) changes?.Invoke();
    }
    private void OnWindows()
    {
        // Acts only when the arcade window instance differs from the watched one; moves of the
        // same window are left to OnLayout.
        if (ReferenceEquals(watched, games()?.ArcadeWindow)) return;
        if (watched is not null) watched.LayoutUpdated -= OnLayout;
        watched = games()?.ArcadeWindow;
        if (watched is not null) watched.LayoutUpdated += OnLayout;
        changes?.Invoke();
    }
    private void OnLayout(object? sender, EventArgs e)
    {
        // While a session runs the tabs are hidden, so layout passes are ignored and tabsKey keeps
        // its last value.
        if (!ShowsTabs) return;
        var key = string.Join(';', HubTab.AllCases.Select(t => TabRect(t)?.ToString() ?? "-"));
        if (key == tabsKey) return;
        tabsKey = key;
        changes?.Invoke();
    }
    public void Unhook()
    {
        if (!hooked) return;
        hooked = false;
        if (model is not null) model.PropertyChanged -= OnModel;
        model = null;
        GamesController.ArcadeVisibilityChanged -= OnWindows;
        GuideWindows.Changed -= OnWindows;
        if (watched is not null) watched.LayoutUpdated -= OnLayout;
        watched = null;
    }
}

public static class GuideSettingsRowExtensions
{
    extension(GuideSettingsRow)
    {
        // Every GuideSettingsRow value in the enum's value order, used for the rows layout key.
        public static GuideSettingsRow[] AllCases => Enum.GetValues<GuideSettingsRow>();
    }
}

/// The settings window. Looked up two ways so a settings window opened
/// elsewhere is still found.
public sealed class SettingsWindowProbe : IGuideSettingsProbe
{
    /// <summary>
    /// Every row other than Premium needs an entry here, or Find throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<GuideSettingsRow, string> RowTitles = new()
    {
        [GuideSettingsRow.Critter] = "Name",
        [GuideSettingsRow.Effort] = "Answer effort",
        [GuideSettingsRow.Sounds] = "Sounds",
    };

    private readonly Func<Window?> source;
    private bool hooked;
    private Window? watched;
    private string rowsKey = "";

    public SettingsWindowProbe(Func<Window?> source) => this.source = source;

    /// <summary>
    /// The supplied window is preferred; otherwise the first open window whose content is a
    /// SettingsView.
    /// </summary>
    private Window? Window => source() ?? GuideWindows.Open.FirstOrDefault(w => w.Content is SettingsView);
    /// <summary>
    /// IsOpen counts a visible but minimised window, while Shown and IsOnScreen exclude it.
    /// </summary>
    private Window? Shown => Window is { IsVisible: true } w && w.WindowState != WindowState.Minimized ? w : null;

    public bool IsOpen => Window is { IsVisible: true };
    public bool IsOnScreen => Shown is not null;
    public PixelRect? Frame => Shown is { } w ? GuideWindows.Frame(w) : null;
    public PixelRect? RowRect(GuideSettingsRow row) => Shown is { Content: SettingsView view } && Find(view, row) is { } control
        ? GuideGeometry.ScreenRect(control) : null;

    /// Premium has no SettingsRow of its own; it is the premium card.
    public static Control? Find(Visual root, GuideSettingsRow row)
    {
        if (row == GuideSettingsRow.Premium)
            return root.GetVisualDescendants().OfType<PremiumHero>().FirstOrDefault();
        string title = RowTitles[row];
        return root.GetVisualDescendants().OfType<SettingsRow>().FirstOrDefault(r => r.Title == title);
    }

    public void Show(GuideSettingsRow row)
    {
        // Does not check visibility, only that the content is a SettingsView; animation is turned
        // off when the desktop asks for reduced motion.
        if (Window is not { Content: SettingsView view }) return;
        GuideScroll.Center(view, row, !Desktop.Current.ReduceMotion);
    }

    /// Closes the settings window if it is showing.
    public void Close()
    {
        if (Window is { IsVisible: true } w) w.Close();
    }

    public event Action? Changes
    {
        add { Hook(); changes += value; }
        remove => changes -= value;
    }
    private Action? changes;

    private void Hook()
    {
        if (hooked) return;
        hooked = true;
        GuideWindows.Changed += OnWindows;
        OnWindows();
    }
    private void OnWindows()
    {
        // Window is evaluated afresh on each call; only a different instance moves the layout
        // handler and raises Changes.
        if (ReferenceEquals(watched, Window)) return;
        if (watched is not null) watched.LayoutUpdated -= OnLayout;
        watched = Window;
        if (watched is not null) watched.LayoutUpdated += OnLayout;
        changes?.Invoke();
    }
    private void OnLayout(object? sender, EventArgs e)
    {
        // Layout passes while hidden or minimised are ignored and leave rowsKey unchanged.
        if (!IsOnScreen) return;
        var key = string.Join(';', GuideSettingsRow.AllCases.Select(r => RowRect(r)?.ToString() ?? "-"));
        if (key == rowsKey) return;
        rowsKey = key;
        changes?.Invoke();
    }
    public void Unhook()
    {
        if (!hooked) return;
        hooked = false;
        GuideWindows.Changed -= OnWindows;
        if (watched is not null) watched.LayoutUpdated -= OnLayout;
        watched = null;
    }
}

/// Centres a settings row in its scroll view, optionally animated.
public static class GuideScroll
{
    /// <summary>
    /// Animation length in seconds.
    /// </summary>
    public const double Duration = 0.25;
    /// <summary>
    /// An ease-out curve: fast at the start, settling at the goal.
    /// </summary>
    private static readonly Avalonia.Animation.Easings.SplineEasing Ease = new(0, 0, 0.58, 1);
    /// <summary>
    /// Shared across calls, so a new Center stops any scroll animation still running, even one in
    /// another view.
    /// </summary>
    private static DispatcherTimer? timer;

    public static void Center(SettingsView view, GuideSettingsRow row, bool animated, bool retry = true)
    {
        var scroller = view.Scroller;
        var target = SettingsWindowProbe.Find(view, row);
        if (target is null || scroller.Viewport.Height <= 0 ||
            target.TranslatePoint(new Point(0, target.Bounds.Height / 2), scroller) is not { } point)
        {
            // Retried once at Loaded priority with retry false, so a row that still cannot be
            // measured is left alone.
            if (retry) Dispatcher.UIThread.Post(() => Center(view, row, animated, false), DispatcherPriority.Loaded);
            return;
        }
        double max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
        // Offset 200, a row centre 500 below the scroller's top and a 400 viewport give a goal of
        // 500, clamped to between 0 and the scrollable maximum.
        double from = scroller.Offset.Y, goal = Math.Clamp(from + point.Y - scroller.Viewport.Height / 2, 0, max);
        timer?.Stop(); timer = null;
        // Jumps straight to the goal when not animated or when the distance is under half a pixel.
        if (!animated || Math.Abs(goal - from) < 0.5)
        {
            scroller.Offset = new Vector(scroller.Offset.X, goal);
            return;
        }
        // Progress comes from elapsed clock time rather than tick count, so late ticks still land
        // at the right fraction.
        double began = ReferenceClock.Seconds;
        var ticker = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 120) };
        ticker.Tick += (_, _) => {
            // Fraction of the duration, clamped to 0 to 1: 0.125 seconds into 0.25 gives 0.5
            // before easing.
            double k = Math.Clamp((ReferenceClock.Seconds - began) / Duration, 0, 1);
            scroller.Offset = new Vector(scroller.Offset.X, from + (goal - from) * Ease.Ease(k));
            if (k < 1) return;
            ticker.Stop();
            // Clears the shared field only if it still holds this ticker, so a newer animation
            // stays referenced.
            if (timer == ticker) timer = null;
        };
        timer = ticker;
        ticker.Start();
    }
}
