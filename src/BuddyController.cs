/*
 * Keeps the on-screen buddy window in step with pointer input, physics and screen geometry. Mouse
 * events from the container view arrive in screen pixels and become a hold after 0.3 s, a drag, a
 * throw or launch, or a click. Pointer motion with no press drives gaze, activity and patting. Any
 * motion starts a display link whose tick steps either a throw (gravity, wall bounces, spin) or an
 * eased move toward targetOrigin, then ticks the engine and stops the link once nothing moves and
 * the engine wants no frames. Shared state is origin, targetOrigin and pressPoint; click-through
 * is recomputed after placements, but never while a press is in flight. Settled positions are
 * saved as the sprite rectangle's top-left and restored, clamped onto a visible screen, at
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace FenneFen;

/// <summary>
/// Everything about the buddy on screen: the display link, dragging, flicking, holding,
/// click-through and the achievement popup.
/// </summary>
public sealed partial class BuddyController : ICritterWindow
{
    public AppSettings Settings { get; }
    public BuddyEngine Engine { get; }
    public BuddyPanel Panel { get; }
    public ChatController Chat { get; }
    public BuddyRootView Root { get; }

    public bool IsShown { get; private set; }
    public bool IsInvisible { get; private set; }

    /// <summary>Set by the tray: while the arcade is showing, no popup may show.</summary>
    public Func<bool>? IsArcadeShowing { get; set; }

    public event Action? DidHide;

    readonly AchievementPopup popup = new();
    readonly BuddyContainerView container;
    readonly Defaults defaults;
    /// <summary>
    /// Replaced whole by ApplySize. Every screen rectangle here is derived from one of its "down"
    /// rects, scaled by Scale and offset by origin.
    /// </summary>
    BuddyLayout layout;

    /// <summary>
    /// These keys store the sprite rect's top-left in screen pixels, not the panel origin;
    /// InitialOrigin subtracts the clamp rect's offset to get the panel origin back.
    /// </summary>
    const string SpriteXKey = "buddy.spriteX", SpriteYKey = "buddy.spriteY";
    /// <summary>
    /// The last size and idle frequency applied, so a settings notification carrying an unchanged
    /// value does nothing.
    /// </summary>
    BuddySize shownSize;
    IdleFrequency shownFrequency;
    bool ignoresMouseEvents = true;        // starts true so the panel never holds a click it has not decided on
    /// <summary>
    /// The rate the current link was created with or last switched to; DisplayTick compares it with
    /// WantedLinkRate every frame.
    /// </summary>
    BuddyLinkRate linkRate = BuddyLinkRate.Normal;

    // MARK: Position

    public double Scale => Panel.RenderScaling is > 0 ? Panel.RenderScaling : 1;

    /// <summary>The layout in effect; rebuilt when the size changes.</summary>
    public BuddyLayout Layout => layout;
    /// <summary>
    /// Maps a rect in layout points, relative to the panel's top-left, into screen pixels. Example:
    /// rect (10, 20, 30, 40) at origin (100, 200) with Scale 2 gives (120, 240, 60, 80).
    /// </summary>
    Rect OnScreen(Rect rect, Point at) =>
        new(at.X + rect.X * Scale, at.Y + rect.Y * Scale, rect.Width * Scale, rect.Height * Scale);
    Rect OnScreen(Rect rect) => OnScreen(rect, origin);

    /// <summary>
    /// Half-open test: the right and bottom edges are outside, so a point on the shared edge of two
    /// adjacent screens lies in only one of them.
    /// </summary>
    static bool Inside(Rect rect, Point point) =>
        point.X >= rect.X && point.X < rect.Right && point.Y >= rect.Y && point.Y < rect.Bottom;

    public Point Origin => origin;

    /// <summary>The hit rectangle of the buddy, in screen space.</summary>
    public Rect HitRectOnScreen => OnScreen(layout.HitRectDown);

    /// <summary>
    /// Each of the four values is rounded on its own, so the pixel width can differ by one from the
    /// difference of the rounded edges.
    /// </summary>
    PixelRect ICritterWindow.HitRectOnScreen
    {
        get
        {
            var rect = HitRectOnScreen;
            return new PixelRect((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));
        }
    }

    /// <summary>
    /// The sprite rect is the part kept on screen by ClampedOrigin and the part whose corner
    /// SavePosition stores.
    /// </summary>
    public Rect SpriteRectOnScreen => OnScreen(layout.ClampRectDown);

    /// <summary>
    /// Unlike SpriteRectOnScreen, this box grows to hold the sprite at its current spin.
    /// </summary>
    internal Rect FlightRectOnScreen => FlightRect(origin);

    public bool IgnoresMouseEvents => ignoresMouseEvents;
    public bool IsThrown => isThrown;
    public bool IsDragging => isDragging;

    /// <summary>True while a throw or an eased move is carrying the sprite.</summary>
    public bool IsMoving => isThrown || targetOrigin is not null;

    /// <summary>Whether a display link is currently driving the buddy.</summary>
    public bool HasDisplayLink => displayLink is not null;

    /// <summary>
    /// Ages in seconds at which past positions are looked up for the motion trail. RecordTrail
    /// stops at the first age with no entry that old, so there are at most three offsets.
    /// </summary>
    static readonly double[] TrailAges = [0.013, 0.026, 0.039];
    /// <summary>
    /// Time-stamped panel origins from throws and moves; RecordTrail drops entries older than 0.08
    /// s.
    /// </summary>
    readonly List<(double time, Point at)> trailHistory = [];

    Point? targetOrigin;                        // where the panel is heading, screen space
    Point origin;                               // top-left of the panel, screen space
    bool pointerWatching;
    IBuddyFrameLink? displayLink;               // null when idle
    /// <summary>
    /// Reset when a link starts, so the first tick's dt covers only the time since then.
    /// </summary>
    double lastTickTime;
    /// <summary>
    /// Horizontal panel speed in points per 60 Hz frame, smoothed across steps and handed to the
    /// engine as DragVelocity.
    /// </summary>
    double smoothedVelocity;

    // MARK: Dragging and throwing

    readonly List<(double time, Point at)> dragSamples = [];
    Point? pressPoint;                          // mouse-down location; cleared on release
    Vector grabOffset;                          // where on the sprite it was grabbed
    bool isDragging;
    /// <summary>
    /// Set once the pointer wanders more than 4 scaled pixels from the press while invisible; a
    /// moved press is not treated as a click.
    /// </summary>
    bool invisiblePressMoved;

    IDisposable? holdTimer;
    bool isHolding;
    const double HoldDelay = 0.3;
    const double MinClickGap = 0.04;
    /// <summary>
    /// Starts far in the past so the first click always clears MinClickGap.
    /// </summary>
    double lastClickTime = -100;

    /// <summary>
    /// isLaunching marks a throw that began from a hold: its spin is held to one turn, walls don't
    /// change its spin and its impacts never hurt.
    /// </summary>
    bool isThrown, isLaunching;
    Vector velocity;
    double spin, spinRate;                      // degrees, degrees per second
    /// <summary>
    /// Gravity is in points per second squared; every use multiplies it by Scale to get pixels.
    /// </summary>
    const double Gravity = 2600;
    const double MaxThrowSpeed = 4200;          // points per second along the flick
    /// <summary>
    /// Normalized impact speed above which a side or top wall hit hurts; the floor uses 900
    /// instead.
    /// </summary>
    const double HurtSpeed = 700;
    const double HardUpSpeed = 2000;
    /// <summary>
    /// The flight box taken at throw start and refreshed by KeepOnScreen while the throw lasts.
    /// </summary>
    Rect throwBounds;
    const double RollRate = 0.55;               // degrees of spin per point of horizontal travel
    const double MaxSpinRate = 1000;            // degrees per second
    /// <summary>
    /// True after a step that ended resting on the floor; on the next step it keeps the sprite
    /// pinned while it is within three cells of the floor.
    /// </summary>
    bool grounded;

    IDisposable? screenRecheck;

    /// <summary>
    /// Sorting descending on the bool IsPrimary puts the primary screen first; DefaultOrigin relies
    /// on index 0 being that screen.
    /// </summary>
    static Func<IReadOnlyList<ScreenArea>> screenAreas = () =>
    {
        var result = new List<ScreenArea>();
        result.AddRange(Desktop.Current.Screens()
            .OrderByDescending(screen => screen.IsPrimary)
            .Select(screen => new ScreenArea(Area(screen.Bounds), Area(screen.WorkArea))));
        return result;
    };

    /// <summary>Every connected screen, primary first.</summary>
    public static Func<IReadOnlyList<ScreenArea>> ScreenAreas
    {
        get => screenAreas;
        set => screenAreas = value;
    }

    /// <summary>
    /// What drives the sprite. The factory takes the rate the session wants
    /// (see <see cref="WantedLinkRate"/>).
    /// </summary>
    public static Func<BuddyController, Action, BuddyLinkRate, IBuddyFrameLink> LinkFactory { get; set; } =
        (controller, tick, rate) => new AnimationFrameLink(controller.Panel, tick, rate);

    /// <summary>
    /// Copies a pixel rect into a double-precision Rect without scaling.
    /// </summary>
    static Rect Area(PixelRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// Order matters here: layout must exist before the panel is sized and before
    /// Place(InitialOrigin()), which reads layout and Scale; Scale falls back to 1 while
    /// RenderScaling is not positive.
    /// </summary>
    public BuddyController(AppSettings? settings = null, Defaults? defaults = null)
    {
        Settings = settings ?? AppSettings.Shared;
        this.defaults = defaults ?? Defaults.Standard;
        Engine = new BuddyEngine(Settings);
        layout = new BuddyLayout(Settings.Size);
        var size = layout.PanelSize;
        Panel = new BuddyPanel(size);
        container = new BuddyContainerView { Width = size.Width, Height = size.Height };
        Root = new BuddyRootView(Engine, Settings, null);
        container.Content = Root;
        Chat = new ChatController();
        // The chat reports its state and the model's activity and reactions straight to the
        // engine.
        Chat.OnChatOpenChanged = open => Engine.ChatOpen = open;
        Chat.OnGreet = towardRight => Engine.Greet(towardRight);
        Chat.Model.OnActivity = activity => Engine.ChatActivity = activity;
        Chat.Model.OnReaction = reaction => Engine.React(reaction);

        container.Controller = this;
        container.HitRect = layout.HitRectDown;
        Panel.Content = container;

        // Positions the hidden panel before anything subscribes, so the first screen or settings
        // event already sees a valid origin.
        Place(InitialOrigin());

        Chat.AnchorProvider = ChatAnchor;
        // The engine starts the display link itself when it has frames to play.
        Engine.OnWantsFrames = EnsureDisplayLink;
        shownSize = Settings.Size;
        shownFrequency = Settings.IdleFrequency;
        popup.Anchor = () => HitRectOnScreen;
        // Progress, invisibility and idle-frequency changes post their work to the UI thread; a
        // size change is applied directly on the raising thread.
        GameProgress.Shared.PropertyChanged += ProgressChanged;
        Settings.PropertyChanged += SettingsChanged;
        Panel.Screens.Changed += (_, _) => ScreensChanged();
        Desktop.Current.SystemResumed += ScreensChanged;
    }

    // MARK: Show / Hide

    public void Show()
    {
        // Invisibility is synced first so IsInvisible is current for the engine and popups, and
        // the panel is clamped onto a screen before it appears.
        SyncInvisibility();
        KeepOnScreen();
        Panel.Show();
        Desktop.Current.KeepOnTop(Panel);
        IsShown = true;
        StartPointerWatch();
        Engine.IsVisible = !IsInvisible;
        // Passes the live cursor so the panel's click-through matches where the pointer already
        // is.
        UpdateClickThrough(Cursor, PointerReason.Show);
        DeliverAchievements();
        ScheduleLaunchGift();
    }

    public void Hide()
    {
        // Clears any hold, drag or throw before hiding so none resumes when the panel returns.
        CancelInteraction();
        Chat.Close();
        popup.Hide();
        Panel.Hide();
        IsShown = false;
        StopPointerWatch();
        Engine.IsVisible = false;
        DidHide?.Invoke();
    }

    /// <summary>
    /// Same as Hide but leaves IsShown true, so ShowAfterGame, which returns unless IsShown, can
    /// bring the buddy back afterwards.
    /// </summary>
    public void HideForGame()
    {
        CancelInteraction();
        Chat.Close();
        popup.Hide();
        Panel.Hide();
        StopPointerWatch();
        Engine.IsVisible = false;
        DidHide?.Invoke();
    }

    void StartPointerWatch()
    {
        // The flag keeps PointerMoved from being subscribed twice and StopPointerWatch from
        // running unpaired.
        if (pointerWatching) return;
        pointerWatching = true;
        Desktop.Current.GlobalPointerMoved += PointerMoved;
        // Without a global pointer watch, click-through is updated only on animation steps.
        if (!Desktop.Current.StartPointerWatch())
            InputLog.Notice("pointer watch unavailable, click-through follows only animation steps");
    }

    void StopPointerWatch()
    {
        if (!pointerWatching) return;
        pointerWatching = false;
        Desktop.Current.GlobalPointerMoved -= PointerMoved;
        Desktop.Current.StopPointerWatch();
    }

    /// <summary>
    /// Global pointer moves enter the same path as moves seen any other way.
    /// </summary>
    void PointerMoved(PixelPoint point) => HandleMouseMoved(new Point(point.X, point.Y), PointerReason.TapMove);

    static Point Cursor
    {
        get
        {
            var position = Desktop.Current.CursorPosition();
            return new Point(position.X, position.Y);
        }
    }

    // MARK: Achievements

    void ProgressChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the Toast queue matter here.
        if (e.PropertyName != nameof(GameProgress.Toast)) return;
        Dispatcher.UIThread.Post(DeliverAchievements);
    }

    void SettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppSettings.CritterInvisible):
                Dispatcher.UIThread.Post(SyncInvisibility);
                break;
            case nameof(AppSettings.Size):
                // ApplySize runs on the thread that raised the change, unlike the other cases,
                // which post to the UI thread.
                if (Settings.Size != shownSize) ApplySize(Settings.Size);
                break;
            case nameof(AppSettings.IdleFrequency):
                if (Settings.IdleFrequency != shownFrequency)
                {
                    shownFrequency = Settings.IdleFrequency;
                    Dispatcher.UIThread.Post(Engine.ResetIdleTimer);
                }
                break;
        }
    }

    /// <summary>
    /// Shows the launch gift notice after a delay, unless one is already pending.
    /// </summary>
    public void ScheduleLaunchGift(double delay = 2)
    {
        // A pending delay is never doubled, and nothing is scheduled once there is no notice left.
        if (!LaunchOffer.HasGiftNotice || giftWork is not null) return;
        giftWork = BuddyClock.After(delay, () =>
        {
            // Cleared before delivery so DeliverLaunchGift can schedule a retry.
            giftWork = null;
            DeliverLaunchGift();
        });
    }

    IDisposable? giftWork;

    /// <summary>
    /// Shows the gift notice only once the name is chosen and no tour runs; while another popup
    /// is showing, it tries again later.
    /// </summary>
    void DeliverLaunchGift()
    {
        // Each early return drops the notice for this round; the next Show, ShowAfterGame or
        // return from invisibility schedules it again. Only a showing popup brings a retry 3.5 s
        // later.
        if (!LaunchOffer.HasGiftNotice || !PetName.IsChosen || WelcomeGuide.Tour is not null) return;
        if (!IsShown || IsInvisible || !Panel.IsVisible) return;
        if (IsArcadeShowing?.Invoke() ?? false) return;
        if (popup.IsShowing) { ScheduleLaunchGift(3.5); return; }
        // The notice is marked as shown before the popup opens.
        LaunchOffer.GiftNoticeShown();
        var notice = LaunchOffer.GiftNotice;
        popup.Show(notice);
        // Sound and hop come only with a notice that carries a skin.
        if (notice.Skin is not null)
        {
            SoundPlayer.Shared.Play(GameSound.Achievement);
            if (!Desktop.Current.ReduceMotion) Engine.React(BuddyAct.Hop);
        }
    }

    void DeliverAchievements()
    {
        var progress = GameProgress.Shared;
        // Returns with the queue untouched when nothing can be shown, so the toasts wait for the
        // next call.
        if (!IsShown || IsInvisible || !Panel.IsVisible || progress.Toast.Count == 0) return;
        if (IsArcadeShowing?.Invoke() ?? false) return;
        // The batch is taken and the queue emptied before showing, so the same toasts are never
        // shown twice; emptying it raises a Toast change that posts another, empty, delivery.
        var batch = progress.Toast;
        progress.Toast = [];
        popup.Show(batch);
        SoundPlayer.Shared.Play(GameSound.Achievement);
        if (!Desktop.Current.ReduceMotion) Engine.React(BuddyAct.Hop);
    }

    public void ShowAfterGame()
    {
        if (!IsShown) return;
        Panel.Show();
        Desktop.Current.KeepOnTop(Panel);
        StartPointerWatch();
        Engine.IsVisible = !IsInvisible;
        Engine.React(BuddyAct.Appear);
        UpdateClickThrough(Cursor, PointerReason.Show);
        DeliverAchievements();
        ScheduleLaunchGift();
    }

    /// <summary>
    /// Called when the arcade opens or closes; queued toasts are shown once it is gone.
    /// </summary>
    public void ArcadeVisibilityChanged() => DeliverAchievements();

    // MARK: Invisibility

    /// <summary>
    /// The window stays, but nothing is drawn; a click on the buddy's spot still counts
    /// (see <see cref="OnInvisibleClick"/>).
    /// </summary>
    void SyncInvisibility()
    {
        // Invisibility needs both the setting and the permission to use it.
        var invisible = Settings.CritterInvisible && Settings.CanMakeCritterInvisible;
        // Acts only on a change, so repeated posts from SettingsChanged are harmless.
        if (invisible == IsInvisible) return;
        IsInvisible = invisible;

        if (invisible)
        {
            // Going invisible stops every motion, the popup and the link; the window stays, and
            // click-through is recomputed because the hit spot still takes clicks.
            CancelInteraction();
            targetOrigin = null;
            EndMovement();
            popup.Hide();
            Root.IsVisible = false;
            Engine.IsVisible = false;
            StopDisplayLink();
            UpdateClickThrough(Cursor, PointerReason.Show);
        }
        else
        {
            Root.IsVisible = true;
            // Becoming visible while hidden only restores drawing; the rest waits for Show.
            if (IsShown)
            {
                Engine.IsVisible = true;
                UpdateClickThrough(Cursor, PointerReason.Show);
                DeliverAchievements();
                ScheduleLaunchGift();
            }
        }
        // The chat's anchor depends on visibility, so it is moved in either case.
        Chat.Reposition();
    }

    /// <summary>What a click on the invisible buddy does; without it the chat toggles.</summary>
    public Action? OnInvisibleClick { get; set; }

    /// <summary>
    /// Abandons everything in flight: a hold, a drag and a throw.
    /// </summary>
    void CancelInteraction()
    {
        CancelHoldTimer();
        if (isHolding)
        {
            isHolding = false;
            Engine.CancelHold();
        }
        if (isDragging)
        {
            isDragging = false;
            Engine.DragVector = new Vector();
            Engine.EndDrag();
            // A dropped drag aims the next move at the clamped version of where it was heading.
            targetOrigin = ClampedOrigin(targetOrigin ?? origin);
        }
        if (isThrown) StopThrow();
        pressPoint = null;
    }

    /// <summary>
    /// Aborts a throw where it is: reports EndThrow(false) and saves nothing, unlike FinishThrow.
    /// </summary>
    void StopThrow()
    {
        isThrown = false;
        isLaunching = false;
        velocity = new Vector();
        spin = 0;
        EndMovement();
        Engine.EndThrow(false);
    }

    void CancelHoldTimer()
    {
        holdTimer?.Dispose();
        holdTimer = null;
    }

    public void ToggleVisibility()
    {
        if (IsShown) Hide();
        else Show();
    }

    /// <summary>
    /// Eases the panel to the primary screen's corner through the normal move path.
    /// </summary>
    public void ResetPosition()
    {
        if (!IsShown) Show();
        if (isThrown) StopThrow();
        targetOrigin = DefaultOrigin();
        EnsureDisplayLink();
    }

    /// <summary>Bring the buddy back, onto the screen the pointer is on if it is not visible there.</summary>
    public void Summon()
    {
        // Summoning clears invisibility both in the settings and on screen right away.
        if (Settings.CritterInvisible)
        {
            Settings.CritterInvisible = false;
            SyncInvisibility();
        }
        if (IsShown)
        {
            if (!Panel.IsVisible) Panel.Show();
            Desktop.Current.KeepOnTop(Panel);
            Engine.IsVisible = !IsInvisible;
        }
        else Show();
        if (isThrown) StopThrow();

        var mouse = Cursor;
        // When no screen contains the pointer, FirstOrDefault yields a default area whose zero
        // width skips the jump.
        var area = ScreenAreas().FirstOrDefault(area => Inside(area.Frame, mouse));
        if (area.Frame.Width > 0 && !area.Visible.Intersects(HitRectOnScreen))
        {
            EndMovement();
            var ratio = Scale;
            Place(ClampedOrigin(DefaultOrigin(area)));
            // Placing may move the panel onto a monitor with other scaling, and DefaultOrigin
            // depends on Scale, so it is computed once more if the scale changed.
            if (Scale != ratio) Place(ClampedOrigin(DefaultOrigin(area)));   // re-check on the new monitor
            SavePosition();
            Chat.Reposition();
        }
        UpdateClickThrough(mouse, PointerReason.Show);
        Engine.React(BuddyAct.Appear);
    }

    /// <summary>A right click, or a Ctrl or Meta click, on the buddy: the chat opens or closes.</summary>
    public void RightClick()
    {
        if (OnInvisibleClick is { } click && IsInvisible) click();
        else Chat.Toggle();
    }

    public void OpenChat()
    {
        if (!IsShown) Show();
        Chat.Open();
    }

    // MARK: Input (driven by BuddyContainerView, converted to screen space by the caller)

    public void MouseDown(PixelPoint at)
    {
        var point = new Point(at.X, at.Y);
        if (IsInvisible)
        {
            // No drag, no hold — but remember where it started, so a press that moves
            // does not count as a click.
            pressPoint = point;
            invisiblePressMoved = false;
            return;
        }

        // A press during a throw catches the buddy; wasThrown keeps that same press from also
        // starting a hold.
        var wasThrown = isThrown;
        if (isThrown) StopThrow();
        if (isHolding)
        {
            isHolding = false;
            Engine.CancelHold();
        }

        dragSamples.Clear();
        dragSamples.Add((BuddyEngine.Clock(), point));
        pressPoint = point;
        // Drags aim at point minus this offset, so the grabbed spot stays under the pointer.
        grabOffset = point - origin;
        isDragging = false;
        CancelHoldTimer();

        if (wasThrown || !Settings.IsOn(FenneFenAnimation.Hold)) return;
        // The timer is cancelled on release, on drag start and on interaction cancel; if it fires,
        // it checks the press again.
        holdTimer = BuddyClock.After(HoldDelay, BeginHoldIfStillPressed);
    }

    /// <summary>
    /// Runs 0.3 s after the press. If the button was released without a MouseUp reaching the panel,
    /// it sends that MouseUp itself instead of holding.
    /// </summary>
    void BeginHoldIfStillPressed()
    {
        holdTimer = null;
        if (pressPoint is not { } press || isDragging || isThrown || Engine.IsExploding) return;
        if (!Desktop.Current.IsLeftButtonDown()) { MouseUp(Desktop.Current.CursorPosition()); return; }
        isHolding = true;
        patMeter = 0;
        lastPatPoint = null;
        var rect = HitRectOnScreen;
        // The press's horizontal place on the hit rect: -1 at the left edge, 0 at the centre, +1
        // at the right. Example: 20 px right of centre on an 80 px wide rect gives 0.5.
        Engine.BeginHold((press.X - rect.Center.X) / (rect.Width / 2));
        EnsureDisplayLink();
    }

    public void MouseDragged(PixelPoint at)
    {
        var point = new Point(at.X, at.Y);
        if (pressPoint is not { } press) return;
        var ratio = Scale;

        if (IsInvisible)
        {
            if (Distance(point, press) > 4 * ratio) invisiblePressMoved = true;
            return;
        }

        var now = BuddyEngine.Clock();
        dragSamples.Add((now, point));
        // Samples older than 0.15 s are dropped; ReleaseVelocity looks back at most 0.1 s.
        dragSamples.RemoveAll(sample => now - sample.time > 0.15);

        if (!isDragging)
        {
            // While holding, a small wiggle is not yet a drag.
            var threshold = (isHolding ? 10 : 4) * ratio;
            // At Scale 2 the pointer must move more than 8 px to start a drag, or more than 20 px
            // while holding; an exploding buddy cannot be dragged.
            if (Engine.IsExploding || Distance(point, press) <= threshold) return;
            CancelHoldTimer();
            isHolding = false;
            isDragging = true;
            patMeter = 0;
            lastPatPoint = null;
            Engine.BeginDrag();
        }

        // The engine gets the flick velocity in points per second for leaning during the drag.
        Engine.DragVector = ReleaseVelocity() / ratio;
        targetOrigin = point - grabOffset;
        EnsureDisplayLink();
    }

    public void MouseUp(PixelPoint at)
    {
        var point = new Point(at.X, at.Y);
        if (pressPoint is not { } press) return;

        // Every path ends in the finally block, which clears the press and then recomputes
        // click-through, skipped while the press was in flight.
        try
        {
            if (IsInvisible)
            {
                // A press that did not move is a click on the buddy's spot.
                if (!invisiblePressMoved && Distance(point, press) <= 4 * Scale)
                {
                    if (OnInvisibleClick is { } click) click();
                    else Chat.Toggle();
                }
                return;
            }

            CancelHoldTimer();
            if (isHolding)
            {
                isHolding = false;
                // The engine decides what a released hold does; a launch with no room above is
                // reported back as blocked.
                if (Engine.EndHold() == HoldRelease.Launch && !StartLaunch()) Engine.LaunchBlocked();
                return;
            }

            if (isDragging)
            {
                isDragging = false;
                var release = ReleaseVelocity();
                Engine.DragVector = new Vector();
                // A release faster than 900 points per second throws; at Scale 2 that is 1800
                // px/s. Slower drops ease onto a clamped spot.
                if (release.Length > 900 * Scale) StartThrow(release);
                else
                {
                    Engine.EndDrag();
                    targetOrigin = ClampedOrigin(targetOrigin ?? origin);
                    EnsureDisplayLink();
                }
                return;
            }

            var now = BuddyEngine.Clock();
            if (now - lastClickTime < MinClickGap) return;   // too soon after the last click
            lastClickTime = now;
            // Only clicks that pass the gap check are counted and sent to the engine.
            Settings.AddClick();
            Engine.Click();
        }
        finally
        {
            pressPoint = null;
            UpdateClickThrough(Cursor, PointerReason.MouseUp);
        }
    }

    public void HandleMouseMoved(Point point, PointerReason reason)
    {
        // A hidden buddy ignores pointer motion entirely.
        if (!IsShown) return;
        var rect = HitRectOnScreen;

        // Runs before the invisible return, so an invisible buddy still catches clicks on its
        // spot.
        UpdateClickThrough(point, reason);
        if (IsInvisible) return;
        var cell = Scale;
        var center = rect.Center;
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Activity counts within max(150, 24 cells) points of the hit centre; with Cell 5 that is
        // 150, with Cell 8 it is 192.
        if (distance < Math.Max(150, layout.Cell * 24) * cell) Engine.NoteActivity();

        // Gaze: inside max(260, 40 cells) points and with no press, the look is -1, 0 or 1 per
        // axis beyond a dead zone of 4 cells. Looking down needs 1.5 times that. Example at Scale
        // 1, Cell 5: dead is 20, dx 25 gives 1, dy 25 gives 0 because down needs more than 30.
        if (distance < Math.Max(260, layout.Cell * 40) * cell && pressPoint is null)
        {
            var dead = layout.Cell * 4 * cell;
            Engine.Watch(dx > dead ? 1 : dx < -dead ? -1 : 0, dy < -dead ? -1 : dy > dead * 1.5 ? 1 : 0);
        }
        else Engine.Watch(null, 0);

        // Patting is tracked on every move; TrackPat itself rejects moves away from the head.
        TrackPat(point);
    }

    // MARK: Patting — rubbing the head by hand

    double patMeter;        // 0…1.6; ≥1 is a proper pet
    double lastPatTime;
    Point? lastPatPoint;
    int strokeDirection;    // ±1 left-right, 0 unknown
    double strokeTravel;    // how far the hand has gone in the current stroke, points

    /// <summary>
    /// A pat is strokes back and forth across the head, each within 0.4 s of the last,
    /// while no button is down.
    /// </summary>
    void TrackPat(Point point)
    {
        var now = BuddyEngine.Clock();
        var cell = Scale;
        var head = OnScreen(layout.HeadRectDown);
        // A pat counts only over the head with no press and the left button up.
        var over = pressPoint is null && !Desktop.Current.IsLeftButtonDown() && Inside(head, point);
        if (!over)
        {
            lastPatPoint = null;
            return;
        }

        var elapsed = now - lastPatTime;
        lastPatTime = now;
        // The meter drains by 0.7 per second since the last move over the head.
        patMeter = Math.Max(0, patMeter - elapsed * 0.7);
        // The first move over the head, or one after a gap of 0.4 s or more, only sets the
        // starting point.
        if (lastPatPoint is not { } patLast || elapsed >= 0.4)
        {
            lastPatPoint = point;
            return;
        }

        lastPatPoint = point;
        var dx = (point.X - patLast.X) / cell;
        var dy = (point.Y - patLast.Y) / cell;
        // Travel in points, capped at 60 per move, so one jump adds at most 0.4 to the meter; 150
        // points of rubbing fill it from empty to 1.
        var travel = Math.Min(Math.Sqrt(dx * dx + dy * dy), 60);
        if (travel <= 0.5) return;
        patMeter = Math.Min(1.6, patMeter + travel / 150);

        var direction = dx > 0.5 ? 1 : dx < -0.5 ? -1 : 0;
        if (direction != 0)
        {
            // A reversal after more than 10 points of stroke adds a 0.25 bonus; after more than 12
            // points while the engine shows a pat, it also counts one in the settings.
            if (direction != strokeDirection)
            {
                // A change of direction.
                if (strokeTravel > 10) patMeter = Math.Min(1.6, patMeter + 0.25);
                if (strokeTravel > 12 && Engine.IsPatted) Settings.AddPat();
                strokeDirection = direction;
                strokeTravel = 0;
            }
            strokeTravel += Math.Abs(dx);
        }

        if (patMeter < 1) return;
        // Speed in points per second, with elapsed floored at 4 ms.
        var speed = travel / Math.Max(elapsed, 0.004);
        // Where the hand is across the head, clamped to -1 at the left edge and +1 at the right.
        var along = Math.Clamp((point.X - head.Center.X) / (head.Width / 2), -1, 1);
        Engine.Pat(along, speed);
    }

    // MARK: Display link

    /// <summary>
    /// Starts the display link if none runs; while it runs, it drives the engine.
    /// </summary>
    void EnsureDisplayLink()
    {
        if (displayLink is not null) return;
        linkRate = WantedLinkRate;
        // The engine stops driving itself while ExternalDrive is set and is ticked from
        // DisplayTick instead.
        displayLink = LinkFactory(this, DisplayTick, linkRate);
        lastTickTime = BuddyEngine.Clock();
        Engine.ExternalDrive = true;
    }

    /// <summary>
    /// The rate the session needs right now: dragging and throwing run fast; moving, holding or
    /// engine frames off the beat run normal; everything else runs gentle.
    /// </summary>
    BuddyLinkRate WantedLinkRate
    {
        get
        {
            // Fast while the pointer or physics move the sprite; Normal for eased moves, holds and
            // off-beat engine frames; Gentle otherwise.
            if (isDragging || isThrown) return BuddyLinkRate.Fast;
            if (!Engine.BeatFrames || IsMoving || isHolding) return BuddyLinkRate.Normal;
            return BuddyLinkRate.Gentle;
        }
    }

    /// <summary>
    /// The rate the session is currently at.
    /// </summary>
    public BuddyLinkRate LinkRate => linkRate;

    public void DisplayTick()
    {
        var now = BuddyEngine.Clock();
        // dt is capped at 1/30 s (about 0.033), so after a stalled frame the physics advance as if
        // only that much time passed.
        var dt = Math.Min(now - lastTickTime, 1000.0 / 30 / 1000);
        lastTickTime = now;

        // Shift the link's rate when what the session needs changes.
        var wanted = WantedLinkRate;
        // Changes the running link's rate in place instead of restarting it.
        if (wanted != linkRate && displayLink is { } link)
        {
            linkRate = wanted;
            link.Rate = wanted;
        }

        // Catches a release the panel never saw: if the button is up during a drag or hold,
        // MouseUp runs here.
        if (pressPoint.HasValue && (isDragging || isHolding) && !Desktop.Current.IsLeftButtonDown())
            MouseUp(Desktop.Current.CursorPosition());

        // A throw and an eased move never step together; both StartThrow and StartLaunch clear
        // targetOrigin.
        if (isThrown) StepThrow(now, dt);
        else if (targetOrigin is { } aim) StepMove(aim, now, dt);

        Engine.Tick();
        // The link runs until the sprite stops and the engine needs no more frames.
        if (!IsMoving && !Engine.WantsFrames) StopDisplayLink();
    }

    void RefreshDisplayLink()
    {
        // A screen change can remove the monitor whose clock is driving the session; restart
        // the link so it follows the current one.
        if (displayLink is not { } link) return;
        // Stops and drops the old link so EnsureDisplayLink will create a fresh one.
        link.Stop();
        displayLink = null;
        EnsureDisplayLink();
    }

    void StopDisplayLink()
    {
        if (displayLink is not { } stopped) return;
        stopped.Stop();
        displayLink = null;
        // Hands timing back to the engine, then ticks once so it can schedule itself.
        Engine.ExternalDrive = false;
        Engine.Tick();
    }

    /// <summary>
    /// Builds trail offsets in points from the current spot back to where the panel was 13, 26 and
    /// 39 ms ago. It stops at the first age with no old-enough entry, or whose offset is within 1.5
    /// cells, so the trail shows only while moving.
    /// </summary>
    void RecordTrail(double now, Point at)
    {
        trailHistory.Add((now, at));
        trailHistory.RemoveAll(entry => now - entry.time > 0.08);
        var cell = Scale;
        var offsets = new List<Size>();
        foreach (var age in TrailAges)
        {
            // FindLastIndex picks the newest entry at least that old, the one closest to the
            // wanted age.
            var index = trailHistory.FindLastIndex(entry => now - entry.time >= age);
            if (index < 0) break;
            var (_, earlier) = trailHistory[index];
            var offset = new Size((earlier.X - at.X) / cell, (earlier.Y - at.Y) / cell);
            if (Math.Sqrt(offset.Width * offset.Width + offset.Height * offset.Height) <= layout.Cell * 1.5) break;   // standing still
            offsets.Add(offset);
        }
        Engine.TrailOffsets = offsets;
    }

    /// <summary>
    /// Clears the move target and trail and zeroes the reported drag velocity.
    /// </summary>
    void EndMovement()
    {
        targetOrigin = null;
        trailHistory.Clear();
        Engine.TrailOffsets = [];
        smoothedVelocity = 0;
        Engine.DragVelocity = 0;
    }

    /// <summary>
    /// The pointer's velocity over the last 0.1 s of samples, in screen pixels per second.
    /// Nothing if the last sample is older than 0.07 s.
    /// </summary>
    Vector ReleaseVelocity()
    {
        // The velocity runs from the oldest sample within 0.1 s of the last to the last. Example:
        // x 100 at t 0.00 and x 190 at t 0.09 give 1000 px/s. It is zero if the last sample is
        // 0.07 s old or the span is 8 ms or less.
        if (dragSamples.Count == 0) return default;
        var last = dragSamples[^1];
        if (BuddyEngine.Clock() - last.time >= 0.07) return default;
        var index = dragSamples.FindIndex(sample => last.time - sample.time <= 0.1);
        if (index < 0) return default;
        var first = dragSamples[index];
        var span = last.time - first.time;
        if (span <= 0.008) return default;
        return new Vector((last.at.X - first.at.X) / span, (last.at.Y - first.at.Y) / span);
    }

    /// <summary>
    /// The flight area on the sprite's screen: its visible width, from the top of the screen
    /// down to the bottom of the work area.
    /// </summary>
    Rect FlightBounds(Rect sprite)
    {
        // With no screen at all the flight area collapses to the sprite itself.
        if (ScreenFor(sprite) is not { } area) return sprite;
        var visible = area.Visible;
        // The top comes from the screen frame and the bottom from the work area, so the sprite can
        // fly above the work area but lands on its floor.
        return new Rect(visible.X, area.Frame.Y, visible.Width, visible.Bottom - area.Frame.Y);
    }

    /// <summary>
    /// Launch straight up after a hold, to at most 80% of the room above; fails when that is
    /// no more than 8 cells.
    /// </summary>
    bool StartLaunch()
    {
        // Example at Scale 1, Cell 5, 500 px of room above: height = min(400, 250) = 250. Upward
        // speed is sqrt(2 × 2600 × 250) ≈ 1140, the flight takes 2 × 1140 / 2600 ≈ 0.88 s, and
        // spin is ±410 °/s, one full turn.
        var ratio = Scale;
        var gravity = Gravity * ratio;
        var sprite = SpriteRectOnScreen;
        var visible = FlightBounds(sprite);
        var height = Math.Min((sprite.Y - visible.Y) * 0.8, layout.Cell * 50 * ratio);
        if (height <= layout.Cell * 8 * ratio) return false;
        throwBounds = visible;
        // The speed from v² = 2gh that just reaches the chosen height.
        var upward = Math.Sqrt(2.0 * gravity * height);
        velocity = new Vector(BuddyClock.Uniform(-50, 50) * ratio, -upward);
        var duration = 2 * (upward / gravity);
        spin = 0;
        spinRate = ((BuddyClock.Coin() ? 360 : -360) / duration);
        grounded = false;
        targetOrigin = null;
        isThrown = true;
        isLaunching = true;
        trailHistory.Clear();
        // The trail starts from the launch spot.
        trailHistory.Add((BuddyEngine.Clock(), origin));
        Engine.BeginThrow(true);
        EnsureDisplayLink();
        return true;
    }

    void StartThrow(Vector release)
    {
        var ratio = Scale;
        var gravity = Gravity * ratio;
        var speed = release.Length;

        // Scales the release down to at most MaxThrowSpeed, keeping its direction; the only caller
        // passes a release above 900 points per second, so speed is never zero.
        var factor = Math.Min(1, MaxThrowSpeed * ratio / speed);
        velocity = release * factor;

        SoundPlayer.Shared.Play(SoundEffect.Whoosh);

        // Upward flicks: a gentle one rises only part of the way to the top of the screen,
        // a hard one fast enough to leave it.
        var sprite = SpriteRectOnScreen;
        throwBounds = FlightBounds(sprite);
        if (release.Y < 0)
        {
            var upward = -release.Y;
            var above = Math.Max(0, sprite.Y - throwBounds.Y);
            // Gentle flick example at Scale 1: upward 1000 and 300 px above give lift 0.29 and a
            // ceiling of about 103 px, so the rise is capped at sqrt(2 × 2600 × 103) ≈ 731 px/s.
            if (upward < HardUpSpeed * ratio)
            {
                // Cap the rise at 20–70% of the room above, more for a harder flick.
                var lift = Math.Min(1, Math.Max(0, upward - 600 * ratio) / (1400 * ratio));
                var ceiling = above * (0.2 + 0.5 * lift);
                velocity = velocity.WithY(-Math.Min(-velocity.Y, Math.Sqrt(2.0 * gravity * ceiling)));
            }
            else
            {
                // Hard up: at least enough speed to pass the top with some to spare.
                const double HardUpReach = 1200;
                // The sprite still rises at 1200 points per second when it reaches the top of the
                // flight area, where StepThrow bounces it. Example: 500 px above at Scale 1 gives
                // sqrt(2 600 000 + 1 440 000) ≈ 2010 px/s.
                velocity = velocity.WithY(
                    -Math.Max(-velocity.Y, Math.Sqrt(2.0 * gravity * above + (HardUpReach * ratio) * (HardUpReach * ratio))));
            }
        }

        targetOrigin = null;
        isThrown = true;
        spin = 0;
        // Rolling spin follows horizontal speed: 1000 points per second give 550 degrees per
        // second.
        spinRate = (velocity.X / ratio) * RollRate;
        grounded = false;
        trailHistory.Clear();
        trailHistory.Add((BuddyEngine.Clock(), origin));
        Engine.BeginThrow(false);
        EnsureDisplayLink();
    }

    /// <summary>
    /// The axis-aligned box around the clamp rect turned by the current spin about its centre. A
    /// 40×60 rect at 90° becomes 60×40; at 45° both sides are about 70.7.
    /// </summary>
    Rect FlightRect(Point at)
    {
        var bounds = OnScreen(layout.ClampRectDown, at);
        var angle = spin * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(angle));
        var sin = Math.Abs(Math.Sin(angle));
        var width = (bounds.Width * cos + bounds.Height * sin) / 2;   // half extents of the turned sprite
        var height = (bounds.Width * sin + bounds.Height * cos) / 2;
        return new Rect(bounds.Center.X - width, bounds.Center.Y - height, width * 2, height * 2);
    }

    /// <summary>
    /// Each step adds gravity to vy before moving, pushes the sprite back inside the flight box
    /// side by side, then settles the floor, bounces and finish.
    /// </summary>
    void StepThrow(double now, double dt)
    {
        var scale = Scale;
        (WallSide side, double normalized)? hit = null;

        // Report a bounce to the engine and keep the hardest one of this step.
        void Record(WallSide side, double speed)
        {
            var normalized = speed / scale;
            Engine.Bounce(side, normalized);
            // Keeps only the hardest bounce of the step for the hurt check.
            if (normalized > (hit?.normalized ?? 0)) hit = (side, normalized);
        }

        // Scraping along a wall changes the spin, except while launching.
        void Scuff(double slide)
        {
            if (isLaunching) return;
            // Keeps 40% of the old spin and adds half the roll that the slide along the wall would
            // give.
            spinRate = spinRate * 0.4 + (slide / scale) * RollRate * 0.5;
        }

        var vx = velocity.X;
        var vy = velocity.Y + Gravity * scale * dt;
        var point = new Point(origin.X + vx * dt, origin.Y + vy * dt);
        // Spin is clamped to ±1000 °/s before it is applied.
        spinRate = Math.Max(-MaxSpinRate, Math.Min(MaxSpinRate, spinRate));
        spin += spinRate * dt;
        if (isLaunching) spin = Math.Max(-360, Math.Min(360, spin));   // at most one turn while launching
        var bounds = throwBounds;
        hit = null;

        var rect = FlightRect(point);
        // The sprite is pushed back inside; it reflects with 45% of its speed only if it was
        // moving into the wall.
        if (rect.X < bounds.X)
        {
            point = point.WithX(point.X + bounds.X - rect.X);
            if (vx < 0) { Record(WallSide.Left, -vx); vx = -vx * 0.45; Scuff(vy); }
        }
        else if (rect.Right > bounds.Right)
        {
            point = point.WithX(point.X - (rect.Right - bounds.Right));
            if (vx > 0) { Record(WallSide.Right, vx); vx = -vx * 0.45; Scuff(-vy); }
        }

        // Keep the flight below the top of the screen.
        rect = FlightRect(point);
        if (rect.Y < bounds.Y)
        {
            point = point.WithY(point.Y + bounds.Y - rect.Y);
            if (vy < 0) { Record(WallSide.Top, -vy); vy = -vy * 0.45; Scuff(-vx); }
        }

        // A buddy that was resting stays on the floor while it is within three cells of it.
        var onFloor = false;
        rect = FlightRect(point);
        // Room below the sprite: negative means it has sunk past the floor.
        var insetFeet = bounds.Bottom - rect.Bottom;         // room left below the sprite
        // Landing happens on crossing the floor, or when the sprite was resting, is not rising and
        // is less than three cells above it.
        if (insetFeet <= 0 || (grounded && vy >= 0 && insetFeet < layout.Cell * 3 * scale))
        {
            // Put the sprite on the floor; a hard landing bounces.
            point = point.WithY(point.Y + insetFeet);
            onFloor = true;
            if (vy > 0)
            {
                var impact = vy;
                // Faster than 220 points per second bounces at 38% of the speed and keeps 80% of
                // the horizontal; slower just stops falling.
                if (impact > 220 * scale)
                {
                    Record(WallSide.Bottom, impact);
                    vy = -(impact * 0.38);
                    vx *= 0.8;
                    Scuff(vx);
                }
                else vy = 0;
            }
        }
        var resting = onFloor && vy == 0;
        grounded = resting;
        // On the floor the roll winds down so the sprite comes to rest upright.
        if (resting)
        {
            // Ground friction: at 60 Hz horizontal speed keeps about 94% per frame.
            vx *= Math.Exp(-4 * dt);
            // A damped spring, stiffness 170 and damping 17, turns the spin toward the nearest
            // whole turn. Example: spin 370 aims at 360.
            var settle = Math.Round(spin / 360, MidpointRounding.AwayFromZero) * 360;
            var snap = -(spin - settle) * 170 - spinRate * 17;
            spinRate += snap * dt;
        }

        velocity = new Vector(vx, vy);
        // While hurt, a floor hit over 220 only holds the hurt; otherwise a hit hurts above 900 on
        // the floor or HurtSpeed elsewhere. Launches never hurt.
        if (hit is { } collision && !isLaunching)
        {
            if (collision.side == WallSide.Bottom && Engine.RecentlyHurt)
            {
                if (collision.normalized > 220) Engine.HoldHurt();
            }
            else if (collision.normalized > (collision.side == WallSide.Bottom ? 900.0 : HurtSpeed))
                Engine.HitWall(collision.side);
        }
        // Position first, so the trail, click-through and chat all use this step's origin.
        Place(point);
        RecordTrail(now, point);
        Engine.UpdateFlight(spin);
        UpdateClickThrough(Cursor, PointerReason.Step);
        Chat.Reposition();

        var settled = Math.Round(spin / 360, MidpointRounding.AwayFromZero) * 360;
        // The throw ends once resting, slower than 12 points per second, within 1.5° of upright
        // and spinning under 15 °/s.
        if (resting && Math.Abs(velocity.X) < 12 * scale && Math.Abs(spin - settled) < 1.5 && Math.Abs(spinRate) < 15)
            FinishThrow();
    }

    /// <summary>
    /// The normal end of a throw: reports EndThrow(true) and saves the resting spot.
    /// </summary>
    void FinishThrow()
    {
        isThrown = false;
        isLaunching = false;
        velocity = new Vector();
        spin = 0;
        EndMovement();
        Engine.EndThrow(true);
        SavePosition();
        Chat.Reposition();
    }

    // MARK: Click-through

    void UpdateClickThrough(Point point, PointerReason reason)
    {
        // During a press the state is left alone so the panel keeps the press's events; MouseUp
        // recomputes it afterwards.
        if (pressPoint is not null) return;
        var hit = HitRectOnScreen;
        var inside = Inside(hit, point);
        // Returns when the state already matches, i.e. ignoresMouseEvents equals !inside; the
        // platform is called only on a change.
        if (ignoresMouseEvents != inside) return;
        ignoresMouseEvents = !inside;
        Desktop.Current.SetClickThrough(Panel, !inside);
        InputLog.Notice($"click-through {(inside ? "off" : "on")} by {reason} at {point.X:0}, {point.Y:0}, hit {hit.X:0}, {hit.Y:0}, {hit.Width:0}x{hit.Height:0}");
    }

    // MARK: Movement

    void StepMove(Point target, double now, double dt)
    {
        var scale = Scale;
        // dt in 60 Hz frames, held between 0.25 and 2, to normalize the smoothing.
        var frames = Math.Max(0.25, Math.Min(2, dt * 60));

        var last = origin;
        var speed = isDragging ? 40.0 : 14;
        // Exponential approach: at 60 Hz the panel covers about 21% of the remaining gap per frame
        // when easing, and 49% while dragging. dt is floored at 1/240 s.
        var blend = 1 - Math.Exp(-speed * Math.Max(dt, 1.0 / 240));
        var point = new Point(last.X + (target.X - last.X) * blend, last.Y + (target.Y - last.Y) * blend);

        // With one frame, alpha is 0.25, so each step moves the smoothed speed a quarter of the
        // way toward the new speed.
        var alpha = 1 - Math.Pow(0.75, frames);
        smoothedVelocity = smoothedVelocity * (1 - alpha) + ((point.X - last.X) / scale / frames) * alpha;
        Engine.DragVelocity = smoothedVelocity;

        // Snaps within half a scaled point and ends the move; a drag never ends here, so the link
        // keeps running until release.
        if (!isDragging && Distance(target, point) < 0.5 * scale)
        {
            point = target;
            Place(point);
            EndMovement();
            SavePosition();
            UpdateClickThrough(Cursor, PointerReason.Step);
            Chat.Reposition();
            return;
        }

        Place(point);
        RecordTrail(now, point);
        UpdateClickThrough(Cursor, PointerReason.Step);
        Chat.Reposition();
    }

    /// <summary>
    /// The panel lands on whole pixels, but origin keeps the exact value so small steps add up.
    /// </summary>
    void Place(Point point)
    {
        origin = point;
        var pixel = new PixelPoint((int)Math.Round(point.X), (int)Math.Round(point.Y));
        if (Panel.Position != pixel) Panel.Position = pixel;
        if (popup.IsShowing) popup.Follow();   // keep it above the buddy mid-jump
    }

    /// <summary>
    /// Change the buddy's size live and keep the whole of it on screen.
    /// </summary>
    void ApplySize(BuddySize size)
    {
        shownSize = size;
        var oldCell = layout.Cell;
        layout = new BuddyLayout(size);
        container.HitRect = layout.HitRectDown;
        // The engine is given the old and new cell so it can rescale its own state.
        Engine.ChangeSize(oldCell, layout.Cell);

        // Uses the whole rect, not only the clamp rect, so the larger sprite fits entirely on
        // screen.
        var adjusted = ClampedOrigin(origin, layout.WholeRectDown);
        if (adjusted != origin) Place(adjusted);
        SavePosition();
        UpdateClickThrough(Cursor, PointerReason.Size);
        Chat.Reposition();
    }

    /// <summary>A screen left or display settings changed: keep the sprite on a visible screen.</summary>
    public void ScreensChanged()
    {
        KeepOnScreen();
        // The link is restarted at once and again one second later, when the new screen setup has
        // settled; a later change replaces the pending recheck.
        RefreshDisplayLink();                              // the monitor may have become another's
        screenRecheck?.Dispose();
        screenRecheck = BuddyClock.After(1, () =>          // check again a second later
        {
            screenRecheck = null;
            KeepOnScreen();
            RefreshDisplayLink();
        });
    }

    public void KeepOnScreen()
    {
        // With no screens known, or during a drag, nothing is moved.
        if (ScreenAreas().Count == 0 || isDragging) return;
        var sprite = SpriteRectOnScreen;
        // A sprite on no visible screen stops moving before it is clamped onto the nearest one.
        if (!IsOnAnyScreen(sprite))
        {
            // It was on a monitor that is gone: come to rest on the one that is there now.
            if (isThrown) StopThrow();
            EndMovement();
        }
        // A throw keeps its position; only its flight box is refreshed, and the clamp is left to
        // the throw's own walls.
        if (isThrown) throwBounds = FlightBounds(sprite);
        if (targetOrigin is { } aim) targetOrigin = ClampedOrigin(aim);
        var clamped = ClampedOrigin(origin);
        if (clamped != origin && !isThrown)
        {
            Place(clamped);
            SavePosition();
        }
        UpdateClickThrough(Cursor, PointerReason.Screens);
        Chat.Reposition();
    }

    /// <summary>True if the sprite is at least partly on some screen.</summary>
    static bool IsOnAnyScreen(Rect rect) =>
        ScreenAreas().Any(screen => screen.Visible.Intersects(rect));

    // MARK: Chat geometry

    ChatAnchor? ChatAnchor()
    {
        var rect = HitRectOnScreen;
        if (ScreenFor(rect) is not { } area) return null;
        // The vertical anchor sits 38% down the hit rect.
        var center = rect.Y + rect.Height * 0.38;
        return new ChatAnchor(rect, center, area.Visible, Panel.RenderScaling);
    }

    // MARK: Position persistence

    void SavePosition()
    {
        // Stores the sprite rect's corner rather than the panel origin.
        var rect = SpriteRectOnScreen;
        defaults.Set(SpriteXKey, rect.X);
        defaults.Set(SpriteYKey, rect.Y);
    }

    /// <summary>Where to start: the saved sprite position, if it is still somewhere visible; else the corner.</summary>
    Point InitialOrigin()
    {
        if (defaults.Has(SpriteXKey) && defaults.Has(SpriteYKey))
        {
            var ratio = Scale;
            var clamped = layout.ClampRectDown;        // where the clamped area is, inside the window
            var candidate = new Point(
                defaults.Double(SpriteXKey) - clamped.X * ratio,
                defaults.Double(SpriteYKey) - clamped.Y * ratio);
            // The saved spot is used only if the sprite would touch a visible screen there, and
            // even then it is clamped.
            if (IsOnAnyScreen(OnScreen(clamped, candidate))) return ClampedOrigin(candidate);
        }
        return DefaultOrigin();
    }

    public Point DefaultOrigin()
    {
        var screens = ScreenAreas();
        if (screens.Count == 0) return default;
        return DefaultOrigin(screens[0]);
    }

    /// <summary>
    /// The sprite's right edge sits 24 points inside the visible area's right edge and its bottom
    /// on the visible bottom.
    /// </summary>
    Point DefaultOrigin(ScreenArea area)
    {
        var visible = area.Visible;
        var ratio = Scale;
        var clamped = layout.ClampRectDown;
        return new Point(
            visible.Right - clamped.Right * ratio - 24 * ratio,
            visible.Bottom - clamped.Bottom * ratio);
    }

    // MARK: Geometry helpers

    static ScreenArea? ScreenFor(Rect rect)
    {
        // The screen containing the rect's centre, or else the one whose frame lies nearest to
        // that centre.
        var point = rect.Center;
        var screens = ScreenAreas();
        foreach (var screen in screens)
            if (Inside(screen.Frame, point)) return screen;
        if (screens.Count == 0) return null;
        return screens.MinBy(screen => Distance(point, screen.Frame));
    }

    /// <summary>
    /// Distance from a point to a rect's edge, zero when inside; dx and dy are each zero unless the
    /// point is outside on that axis.
    /// </summary>
    static double Distance(Point point, Rect rect)
    {
        var dx = Math.Max(Math.Max(rect.X - point.X, 0), point.X - rect.Right);
        var dy = Math.Max(Math.Max(rect.Y - point.Y, 0), point.Y - rect.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Keep the body inside the visible area of the screen it is on, or the nearest one.</summary>
    Point ClampedOrigin(Point at, Rect? body = null)
    {
        // Shifts the body onto the visible area of its screen one axis at a time. Example: a right
        // edge at 1950 on an area ending at 1920 gives dx = -30.
        var bounds = OnScreen(body ?? layout.ClampRectDown, at);
        if (ScreenFor(bounds)?.Visible is not { } area) return at;
        double dx = 0, dy = 0;
        if (bounds.X < area.X) dx = area.X - bounds.X;
        else if (bounds.Right > area.Right) dx = area.Right - bounds.Right;
        if (bounds.Y < area.Y) dy = area.Y - bounds.Y;
        else if (bounds.Bottom > area.Bottom) dy = area.Bottom - bounds.Bottom;
        return new Point(at.X + dx, at.Y + dy);
    }
}
