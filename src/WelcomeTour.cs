/*
 * Runs a step-by-step tour in a borderless overlay window whose callout reads its step, button,
 * edge and tail from a shared GuideModel. Probe events, critter moves, screen, name and size
 * changes all go through QueueRefresh, which posts one Refresh. Refresh either jumps to another
 * step through Go or calls Layout, which asks PauseReason whether the target can be shown now,
 * measures the bubble, places it and then reveals, moves or hides the panel. Reveal and Hide share
 * one Motion that a 120 Hz timer drives. Skip, Advance and NotNow come from the callout's buttons,
 * Finish and Skip can hand over to the offer window, and End stops the timers, runs every stored
 * unsubscribe and closes both windows.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PixelRect = Avalonia.PixelRect;
using PixelPoint = Avalonia.PixelPoint;

namespace FenneFen;

/// <summary>
/// The first launch tour. Owns the transparent panel that holds the callout
/// bubble, chooses where it and its tail sit, blinks the chat toggle while a
/// step waits for the chat to open, shows the offer at the end, and tears
/// everything down again.
/// </summary>
public sealed class WelcomeTour
{
    /// <summary>How long the last bubble stays before the tour ends itself.</summary>
    public const double FinishLinger = 14;
    /// <summary>
    /// Counts full on-off cycles: StartBlink doubles it into ticks, so 8 gives 16 ticks of 0.6 s,
    /// about 9.6 s of blinking, with 15 toggles before the toggle is left lit.
    /// </summary>
    public const int Blinks = 8;
    /// <summary>How long after the chat is there before the arrow goes up,
    /// so it lands on something that has stopped moving.</summary>
    public const double SettleDelay = 0.32;
    /// <summary>
    /// Logical units the bubble starts away from its rest frame before it slides in, passed to
    /// GuideLayout.SlideOffset.
    /// </summary>
    public const double SlideDistance = 8;
    /// <summary>
    /// Seconds for the reveal fade; the fade-outs in Hide and ShowOffer use OutDuration.
    /// </summary>
    public const double InDuration = 0.18;
    public const double OutDuration = 0.10;

    private readonly BuddyController buddy;
    private readonly IGuideChatProbe probe;
    private readonly IGuideArcadeProbe arcade;
    private readonly IGuideSettingsProbe settings;
    /// <summary>
    /// The overlay window that holds host; null before Start and after End, which every method that
    /// touches it checks.
    /// </summary>
    private GuidePanel? panel;
    private GuideCalloutView? host;
    /// <summary>
    /// Set by PresentOffer and cleared by OfferClosed or End; while set, a second offer is not
    /// opened.
    /// </summary>
    private WelcomeOfferWindow? offerPanel;
    private DispatcherTimer? blinkTimer;
    /// <summary>
    /// Remaining blink ticks, not cycles; the blink timer stops when it reaches zero.
    /// </summary>
    private int blinksLeft;
    private DispatcherTimer? finishTimer;
    /// <summary>
    /// At most one settle timer is pending; ScheduleSettle returns early while this is set.
    /// </summary>
    private DispatcherTimer? settleTimer;
    private DispatcherTimer? motionTimer;
    private DispatcherTimer? offerFade;
    /// <summary>
    /// The fade or slide in progress; a motion whose ToAlpha is 0 marks a hide under way, which
    /// Layout and Hide both check before starting anything.
    /// </summary>
    private Motion? motion;
    /// <summary>
    /// Last placed frame in logical units; a running reveal reads it on each tick, so a new layout
    /// during the fade redirects the slide.
    /// </summary>
    private Rect? restFrame;
    /// <summary>
    /// The default value means the bubble must be measured again; it is cleared when the step,
    /// button, Not now flag or pet name changes.
    /// </summary>
    private Size bubbleSize;
    private bool refreshQueued;
    /// <summary>
    /// True from Reveal until Hide or ShowOffer, so a panel that is still visible while fading out
    /// does not count as showing.
    /// </summary>
    private bool isShowing;
    /// <summary>
    /// Clock time at which the chat was first seen open and presented; chat steps wait Settle
    /// seconds after it.
    /// </summary>
    private double? presentedAt;
    private double? settingsOpenedAt;
    /// <summary>
    /// Set on the Effort step once its menu is seen open, so the menu closing again can move the
    /// tour to the camera.
    /// </summary>
    private bool menuWasOpen;
    /// <summary>
    /// Arcade tab seen on the previous Refresh, used to tell a real tab change from a repeat.
    /// </summary>
    private HubTab? lastTab;
    /// <summary>
    /// True while the bubble fades out ahead of the offer; Skip, Advance and ShowOffer ignore calls
    /// meanwhile.
    /// </summary>
    private bool offerPending;
    /// <summary>
    /// Screen scale of the last placement, used to turn logical units into panel pixels and back.
    /// </summary>
    private double restScale = 1;
    /// <summary>
    /// Undo actions collected in Start; End runs each one once and then clears the list.
    /// </summary>
    private readonly List<Action> unwatch = [];

    /// <summary>Every screen's area.</summary>
    public Func<IReadOnlyList<DesktopScreen>> ScreenAreas { get; set; } = () => Desktop.Current.Screens();
    /// <summary>
    /// Calls AppWindows through a lambda at each use, so replacing the static AppWindows later
    /// still takes effect here.
    /// </summary>
    public Func<IReadOnlyList<PixelRect>> Obstacles { get; set; } = () => AppWindows();
    /// <summary>The app's own window rectangles, which the bubble must not
    /// cover.</summary>
    public static Func<IReadOnlyList<PixelRect>> AppWindows { get; set; } = GuideWindows.AppWindowRects;
    /// <summary>
    /// All settle, motion, fade and offer timing compares values of this clock in seconds.
    /// </summary>
    public Func<double> Clock { get; set; } = () => ReferenceClock.Seconds;
    /// <summary>Whether the bubble and the offer fade and slide.</summary>
    public bool Animated { get; set; } = true;
    /// <summary>
    /// Per-tour settle time that PauseReason waits after the chat or settings appear.
    /// </summary>
    public double Settle { get; set; } = SettleDelay;
    /// <summary>Whether the offer window takes focus when it is shown.</summary>
    public bool ActivatesOffer { get; set; } = true;

    /// <summary>
    /// Buddy may be null; then the default CritterRect gives null, Placement returns nothing and
    /// the bubble stays hidden with the Blocked pause.
    /// </summary>
    public WelcomeTour(BuddyController? buddy, IGuideChatProbe probe, IGuideArcadeProbe arcade, IGuideSettingsProbe settings, bool hasOffer)
    {
        this.buddy = buddy;
        this.probe = probe;
        this.arcade = arcade;
        this.settings = settings;
        Model = new GuideModel(hasOffer);
        // Reads the critter's hit rectangle through ICritterWindow on each call, so it follows the
        // critter as it moves.
        CritterRect = () => ((ICritterWindow?)buddy)?.HitRectOnScreen;
        GuideWindows.Start();
    }

    public GuideModel Model { get; }
    public Func<PixelRect?> CritterRect { get; set; }
    public bool? ReduceMotion { get; set; }
    public GuidePause? Pause { get; private set; }
    public bool IsEnded { get; private set; }
    /// <summary>Where the bubble rests while it is showing.</summary>
    public Rect? CalloutFrame => panel is { IsVisible: true } && isShowing ? restFrame : null;
    /// <summary>Escape belongs to the tour while a bubble is up or is waiting
    /// for room to show, but never on the offer.</summary>
    public bool TakesEscape =>
        Model.Step != GuideStep.Offer && (CalloutFrame != null || Pause == GuidePause.Blocked);
    /// <summary>
    /// An explicit ReduceMotion value wins over the desktop's setting.
    /// </summary>
    private bool Still => ReduceMotion ?? Desktop.Current.ReduceMotion;
    public double CalloutScale => restScale;
    public bool IsPaused => Pause != null;
    public bool IsMoving => motion != null;
    public bool IsBlinking => blinkTimer != null;
    public bool IsOfferShowing => offerPanel != null;
    public bool IsFinishTimerArmed => finishTimer != null;
    public GuideCalloutView? CalloutView => host;
    public Window? CalloutWindow => panel;
    public WelcomeOfferWindow? OfferWindow => offerPanel;
    public Size BubbleSize => bubbleSize;

    /// <summary>
    /// Call once after construction: it creates the overlay, subscribes to every source of change,
    /// stores the matching unsubscribes, picks the first step and lays out.
    /// </summary>
    public void Start()
    {
        GuidePanel window = new();
        Desktop.Current.MakeOverlay(window);
        Desktop.Current.SetClickThrough(window, false);
        host = new GuideCalloutView(Model, Skip, Advance, NotNow);
        window.Content = host;
        panel = window;

        // All of these feed QueueRefresh, so a burst of changes costs a single Refresh.
        probe.Changes += QueueRefresh;
        arcade.Changes += QueueRefresh;
        settings.Changes += QueueRefresh;
        GuideWindows.Changed += QueueRefresh;
        // Taps and new chats reach Handle on a later dispatcher pass through Later, after the
        // probes' own state has updated.
        probe.CameraTaps += OnCameraTap;
        probe.NewChats += OnNewChat;
        unwatch.Add(() =>
        {
            probe.Changes -= QueueRefresh;
            arcade.Changes -= QueueRefresh;
            settings.Changes -= QueueRefresh;
            GuideWindows.Changed -= QueueRefresh;
            probe.CameraTaps -= OnCameraTap;
            probe.NewChats -= OnNewChat;
            // The probes are unhooked only after every handler has been detached from them.
            probe.Unhook();
            arcade.Unhook();
            settings.Unhook();
        });
        if (buddy != null)
        {
            var critter = buddy.Panel;
            critter.PositionChanged += OnCritterMoved;
            critter.SizeChanged += OnCritterMoved;
            critter.PropertyChanged += OnCritterDisplay;
            unwatch.Add(() =>
            {
                critter.PositionChanged -= OnCritterMoved;
                critter.SizeChanged -= OnCritterMoved;
                critter.PropertyChanged -= OnCritterDisplay;
            });
            // A local copy, so the unsubscribe lambda removes the handler from the same buddy it
            // was added to.
            var hiding = buddy;
            hiding.DidHide += End;
            unwatch.Add(() => hiding.DidHide -= End);
        }
        // Screens may be null, and then screen changes are not watched at all.
        var screens = window.Screens;
        if (screens != null)
        {
            screens.Changed += OnScreens;
            unwatch.Add(() => screens.Changed -= OnScreens);
        }
        PetName.DidChange += OnName;
        unwatch.Add(() => PetName.DidChange -= OnName);
        // A tour begun while the critter is invisible brings it back.
        if (AppSettings.Shared.CritterInvisible)
            AppSettings.Shared.CritterInvisible = false;
        AppSettings.Shared.PropertyChanged += OnSettings;
        unwatch.Add(() => AppSettings.Shared.PropertyChanged -= OnSettings);
        // Seeded here so the first Refresh does not treat the current tab as a change and skip a
        // step.
        lastTab = arcade.Tab;

        // If the chat is already open, the intro is skipped and the tour starts at FirstChat.
        Model.Step = probe.IsOpen ? GuideStep.FirstChat : GuideStep.BuddyArrives;
        // Backdated by Settle so a chat that is already on screen counts as settled: at + Settle -
        // Clock() comes out at or below zero and the bubble can show at once.
        if (probe.IsOpen && probe.IsPresented)
            presentedAt = Clock() - Settle;
        StepBegan();

        // Greet gets true when the work area's centre is at or right of the critter's centre; with
        // the centre at x 960 and the critter at x 300 it gets true.
        if (Model.Step == GuideStep.BuddyArrives && buddy != null)
        {
            var rect = CritterRect();
            if (rect is { } r)
            {
                var screen = Screen(r.Center).WorkArea;
                buddy.Engine.Greet(screen.Center.X >= r.Center.X);
            }
        }

        void OnCameraTap() => Later(GuideTrigger.Camera);
        void OnNewChat() => Later(GuideTrigger.NewChat);
        void OnCritterMoved(object? sender, EventArgs e) => QueueRefresh();
        // Only visibility changes count; the check is posted so it reads the buddy's state after
        // the change has finished, and it ends the tour if the critter is no longer shown.
        void OnCritterDisplay(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != Visual.IsVisibleProperty) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (buddy is { } shown && (!shown.IsShown || !shown.Panel.IsVisible))
                    End();
            });
        }
        void OnScreens(object? sender, EventArgs e) => QueueRefresh();
        // A new name changes the bubble's text, so the size is cleared and measured again on the
        // next layout.
        void OnName()
        {
            Model.PetName = PetName.Current;
            bubbleSize = default;
            QueueRefresh();
        }
        void OnSettings(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Size") QueueRefresh();
        }
    }

    /// <summary>
    /// Model.RequestClose decides whether Skip ends the tour at once or shows the offer first;
    /// nothing happens after End or while the offer fade is pending.
    /// </summary>
    public void Skip()
    {
        if (IsEnded || offerPending) return;
        SoundPlayer.Shared.Play(GameSound.Select);
        if (Model.RequestClose())
            End();
        else
            ShowOffer();
    }

    /// <summary>
    /// On Finish this runs Finish, on Offer it ends the tour, and on any other step it moves on
    /// only if the bubble shows this step with a button.
    /// </summary>
    public void Advance()
    {
        if (IsEnded || offerPending) return;
        SoundPlayer.Shared.Play(GameSound.Select);
        switch (Model.Step)
        {
            case GuideStep.Finish: Finish(); break;
            case GuideStep.Offer: End(); break;
            default:
                // Ignores a click from a bubble that still shows an earlier step, or one that has
                // no button.
                if (Model.Shown != Model.Step || Model.Button == GuideButton.None) break;
                if (Model.Step.Next is { } next) Go(next);
                else Finish();
                break;
        }
    }

    /// <summary>Moves on to the step that "Not now" leads to, or finishes.</summary>
    public void NotNow()
    {
        // Acts only when the bubble on screen is this step's and shows Not now, so a stale click
        // cannot skip a step the user never saw.
        if (IsEnded || Model.Step == GuideStep.Offer || Model.Shown != Model.Step || !Model.NotNow) return;
        SoundPlayer.Shared.Play(GameSound.Select);
        if (Model.Step.NotNow is { } next) Go(next);
        else Finish();
    }

    /// <summary>
    /// Moves on only for the trigger the current step waits for; Next belongs to the button, and
    /// triggers are ignored while the chat or arcade is closed.
    /// </summary>
    public void Handle(GuideTrigger trigger)
    {
        if (IsEnded || Model.Step.Trigger != trigger || trigger == GuideTrigger.Next) return;
        if (Pause is GuidePause.ChatClosed or GuidePause.ArcadeClosed) return;
        if (Model.Step.Next is { } next) Go(next);
    }

    /// <summary>Handles the trigger on a later pass of the dispatcher.</summary>
    private void Later(GuideTrigger trigger) => Dispatcher.UIThread.Post(() => Handle(trigger));

    /// <summary>
    /// Drops the offer if WelcomeOffer is not ready, then either moves to the Offer step and shows
    /// it, or ends.
    /// </summary>
    private void Finish()
    {
        if (Model.HasOffer && !WelcomeOffer.IsReady)
            Model.SetOffer(false);
        if (Model.HasOffer)
        {
            Model.Step = GuideStep.Offer;
            ShowOffer();
        }
        else
            End();
    }

    /// <summary>
    /// Going to the current step does nothing. Leaving the settings phase closes settings, and if
    /// the new step is in the chat phase the chat is reopened when closed.
    /// </summary>
    private void Go(GuideStep step)
    {
        if (IsEnded || Model.Step == step) return;
        // Worked out from the old step before Model.Step is overwritten.
        var leaving = Model.Step.Phase == GuidePhase.Settings && step.Phase != GuidePhase.Settings;
        Model.Step = step;
        if (leaving && settings.IsOpen) settings.Close();
        if (leaving && step.Phase == GuidePhase.Chat && !probe.IsOpen)
            buddy?.OpenChat();
        StepBegan();
        if (step == GuideStep.Finish)
            buddy?.Engine.Perform(BuddyAct.Hop);
    }

    /// <summary>A new step stops the blink and the finish timer, opens the
    /// settings row it is about, if any, and lays out again.</summary>
    private void StepBegan()
    {
        // Cleared so a menu seen during an earlier step cannot move the Effort step on.
        StopBlink();
        StopFinishTimer();
        menuWasOpen = false;
        if (Model.Step.SettingsRow is { } row)
            settings.Show(row);
        Refresh();
    }

    /// <summary>
    /// Finish shows Done. Shop, Feed and Trophies show Advance only while their own tab is
    /// selected. Other steps show Advance if they wait for Next or are NewChat, and otherwise no
    /// button, because they wait for the user to act.
    /// </summary>
    private GuideButton ButtonFor(GuideStep step) => step switch
    {
        GuideStep.Finish => GuideButton.Done,
        GuideStep.Shop or GuideStep.Feed or GuideStep.Trophies =>
            step.Tab == arcade.Tab ? GuideButton.Advance : GuideButton.None,
        _ => step.Trigger == GuideTrigger.Next || step == GuideStep.NewChat ? GuideButton.Advance
           : GuideButton.None,
    };

    /// <summary>Coalesced: any number of changes end in one refresh on the
    /// next dispatcher pass.</summary>
    private void QueueRefresh()
    {
        // Three changes in one dispatcher pass post a single Refresh; the flag is cleared inside
        // the posted action, just before it runs.
        if (refreshQueued || IsEnded) return;
        refreshQueued = true;
        Dispatcher.UIThread.Post(() => { refreshQueued = false; Refresh(); });
    }

    /// <summary>
    /// Updates the timestamps and tab first, then checks the step changes in order. Each branch
    /// returns after Go, because StepBegan has already refreshed for the new step. If no branch
    /// fires, it lays out. The Offer step is never refreshed.
    /// </summary>
    public void Refresh()
    {
        if (IsEnded || Model.Step == GuideStep.Offer) return;
        var step = Model.Step;
        // Keeps the first moment the chat is presented, and clears it when the chat goes away so a
        // reopened chat waits the full settle time again.
        if (probe.IsOpen && probe.IsPresented)
            presentedAt ??= Clock();
        else
            presentedAt = null;
        if (settings.IsOnScreen)
            settingsOpenedAt ??= Clock();
        else
            settingsOpenedAt = null;
        var tab = arcade.Tab;
        var tabChanged = tab != lastTab;
        lastTab = tab;

        // Intro steps jump to FirstChat however the chat was opened.
        if (step.Phase == GuidePhase.Intro && probe.IsOpen)
        {
            Go(GuideStep.FirstChat);
            return;
        }
        if (step == GuideStep.Arcade && arcade.IsOpen)
        {
            Go(GuideStep.Shop);
            return;
        }
        if (step == GuideStep.Settings && settings.IsOpen)
        {
            Go(GuideStep.SettingsCritter);
            return;
        }
        // Any settings step whose settings window has closed goes to the step after settings, if
        // there is one.
        if (step.Phase == GuidePhase.Settings && !settings.IsOpen && GuideStep.AfterSettings is { } after)
        {
            Go(after);
            return;
        }
        // The effort step waits while its menu is up and moves on to the
        // camera once the menu it saw open has closed.
        if (step == GuideStep.Effort)
        {
            if (probe.IsMenuOpen) menuWasOpen = true;
            else if (menuWasOpen) { menuWasOpen = false; Go(GuideStep.Camera); return; }
        }
        // A tab change that matches the step's trigger advances it; lastTab is already updated, so
        // the same change is not acted on twice.
        if (tabChanged && tab is { } newTab && step.Trigger == GuideTrigger.ForTab(newTab) && step.Next is { } next)
        {
            Go(next);
            return;
        }
        Layout();
    }

    /// <summary>Why this step cannot be pointed at right now, if it cannot.</summary>
    private GuidePause? PauseReason(GuideStep step)
    {
        // Besides giving the reason, this arms the settle timer when the only problem is time. For
        // example, with presentedAt 10.0, Settle 0.32 and Clock 10.1, the wait is 0.22 s and it
        // returns ChatSettling. The 0.001 margin avoids timers for rounding leftovers.
        switch (step.Phase)
        {
            case GuidePhase.Chat:
                if (!probe.IsOpen) return GuidePause.ChatClosed;
                if (step == GuideStep.Effort && probe.IsMenuOpen) return GuidePause.MenuOpen;
                // Covers a chat that is open but not yet presented, and one whose presentation
                // time has not been recorded.
                if (probe.IsPresented != true || presentedAt is not { } at) return GuidePause.ChatSettling;
                var wait = at + Settle - Clock();
                if (wait > 0.001)
                {
                    ScheduleSettle(wait);
                    return GuidePause.ChatSettling;
                }
                return null;
            case GuidePhase.Settings:
                if (!settings.IsOnScreen) return GuidePause.SettingsClosed;
                // A missing open time counts as just opened, so the full Settle wait applies.
                var opened = (settingsOpenedAt ?? Clock()) + Settle - Clock();
                if (opened > 0.001)
                {
                    ScheduleSettle(opened);
                    return GuidePause.SettingsSettling;
                }
                return null;
            case GuidePhase.Arcade:
                // Arcade steps need only the tabs on screen; there is no settle wait.
                return arcade.ShowsTabs ? null : GuidePause.ArcadeClosed;
            default:
                return null;
        }
    }

    /// <summary>Refreshes once the settle time is up. Only one such timer is
    /// armed at a time.</summary>
    private void ScheduleSettle(double wait)
    {
        // A shorter wait requested while a timer is pending is ignored; the timer's Refresh works
        // the wait out again and schedules a new timer if it is still too early.
        if (settleTimer != null) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(wait) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // End stops and clears settleTimer, so a tick from a timer that is no longer current
            // does nothing.
            if (settleTimer != timer) return;
            settleTimer = null;
            Refresh();
        };
        settleTimer = timer;
        timer.Start();
    }

    /// <summary>Places the bubble for the current step, or hides it with the
    /// reason it cannot be shown.</summary>
    private void Layout()
    {
        // Each path below ends in exactly one of Hide, SetFrame or Reveal, or returns while a hide
        // is still running.
        if (panel == null || IsEnded || Model.Step == GuideStep.Offer) return;
        var step = Model.Step;
        // Already on its way off: the hide lays out again once it is done.
        if (motion is { ToAlpha: 0 }) return;
        if (PauseReason(step) is { } reason) { Hide(reason); return; }
        var button = ButtonFor(step);
        var notNow = step != GuideStep.Finish;
        // When the content changes, the old bubble goes first. An animated hide leaves the panel
        // visible, so this returns, and the hide's completion calls Layout again, which then finds
        // the panel hidden. A hide without animation is immediate, and layout continues.
        if (Model.Shown != step || Model.Button != button || Model.NotNow != notNow)
        {
            if (panel.IsVisible) { Hide(null); if (panel.IsVisible) return; }
            Model.Shown = step;
            Model.Button = button;
            Model.NotNow = notNow;
            bubbleSize = default;
        }
        if (bubbleSize == default) bubbleSize = Measure();
        // No placement that avoids the app's windows: hide with Blocked, which still lets
        // TakesEscape claim Escape.
        if (Placement(bubbleSize) is not { } placed) { Hide(GuidePause.Blocked); return; }
        Pause = null;
        if (Model.Edge != placed.Placement.Edge) Model.Edge = placed.Placement.Edge;
        if (Model.Tail != placed.Placement.Tail) Model.Tail = placed.Placement.Tail;
        if (!Model.Pointing) Model.Pointing = true;
        var frame = new Rect(placed.Placement.Origin, bubbleSize);
        restFrame = frame;
        restScale = placed.Scale;
        // Already showing: a running reveal reads restFrame on every tick and lands on it, so only
        // a still panel is moved here.
        if (panel.IsVisible && isShowing)
        {
            // A motion on its way ends on the new rest frame by itself.
            if (motion == null) SetFrame(frame);
        }
        else
            Reveal(frame);
    }

    /// <summary>
    /// Builds the content and measures it without limits for its natural size, rounded up to whole
    /// units; 211.3 by 88.6 becomes 212 by 89.
    /// </summary>
    private Size Measure()
    {
        if (host == null) return default;
        host.Build();
        host.InvalidateMeasure();
        host.Measure(Size.Infinity);
        var size = host.DesiredSize;
        return new(Math.Ceiling(size.Width), Math.Ceiling(size.Height));
    }

    /// <summary>
    /// Uses the screen that contains the point, else the nearest one by edge distance; with no
    /// screens at all it returns an 800 by 600 area centred on the point at scale 1.
    /// </summary>
    private DesktopScreen Screen(PixelPoint center)
    {
        var areas = ScreenAreas();
        foreach (var area in areas)
            if (area.Bounds.Contains(center)) return area;
        return areas.Count > 0 ? areas.MinBy(area => Distance(center, area.Bounds))
            : new(new(center.X - 400, center.Y - 300, 800, 600), new(center.X - 400, center.Y - 300, 800, 600), 1, true);
    }

    /// <summary>
    /// Distance to the nearest edge, zero on any axis where the point lies inside; point (10, 50)
    /// against X 100 to 300, Y 0 to 200 gives dx 90, dy 0, distance 90.
    /// </summary>
    private static double Distance(PixelPoint point, PixelRect rect)
    {
        var dx = Math.Max(Math.Max(rect.X - point.X, 0), point.X - rect.Right);
        var dy = Math.Max(Math.Max(rect.Y - point.Y, 0), point.Y - rect.Bottom);
        return Math.Sqrt((double)dx * dx + (double)dy * dy);
    }

    /// <summary>
    /// Returns null if the critter's or target's rectangle is unknown, or if the chosen spot
    /// overlaps any of the app's windows other than the frame being pointed at. The target point
    /// picks the screen, and so the scale.
    /// </summary>
    private (GuidePlacement Placement, double Scale)? Placement(Size size)
    {
        if (CritterRect() is not { } critterPixels) return null;
        var step = Model.Step;
        var phase = step.Phase;
        PixelRect? cameraPixels = null;
        PixelRect? spotPixels = null;
        PixelRect? framePixels = null;
        PixelPoint target;
        switch (phase)
        {
            case GuidePhase.Chat when step == GuideStep.Camera:
                if (probe.CameraRect is not { } camera) return null;
                cameraPixels = camera;
                target = camera.Center;
                break;
            case GuidePhase.Chat:
                if (step.Spot is not { } spot || probe.SpotRect(spot) is not { } spotRect) return null;
                spotPixels = spotRect;
                target = spotRect.Center;
                break;
            case GuidePhase.Settings:
                if (settings.Frame is not { } frame || step.SettingsRow is not { } settingsRow) return null;
                framePixels = frame;
                // Points at the settings frame's left edge, at the row's centre clamped into the
                // frame, or at the frame's middle when the row has no rectangle.
                target = new PixelPoint(frame.X,
                    settings.RowRect(settingsRow) is { } rowRect ? Math.Clamp(rowRect.Center.Y, frame.Y, frame.Bottom) : frame.Center.Y);
                break;
            case GuidePhase.Arcade:
                if (arcade.Frame is not { } arcadeFrame) return null;
                framePixels = arcadeFrame;
                // Points at the arcade frame's top edge, under the step's tab centre or 56 pixels
                // in from the left edge when there is no tab rectangle.
                target = new PixelPoint(
                    step.Tab is { } arcadeTab && arcade.TabRect(arcadeTab) is { } arcadeTabRect ? arcadeTabRect.Center.X : arcadeFrame.X + 56,
                    arcadeFrame.Y);
                break;
            default:
                target = critterPixels.Center;
                break;
        }

        // Work in logical units at the scale of the screen the target is on.
        var screen = Screen(target);
        // A scale of zero or less falls back to 1. At scale 2, pixel rect (200, 100, 400, 300)
        // becomes (100, 50, 200, 150).
        var scale = screen.Scale > 0 ? screen.Scale : 1;
        Rect ToPanel(PixelRect rect) => new(rect.X / scale, rect.Y / scale, rect.Width / scale, rect.Height / scale);
        var critter = ToPanel(critterPixels);
        var chatPixels = probe.ChatRect;
        var obstacles = Obstacles().Select(ToPanel).ToList();
        // Outside chat steps the open chat counts as a full obstacle like the app's windows.
        if (phase != GuidePhase.Chat && chatPixels is { } open) obstacles.Add(ToPanel(open));
        // Each rectangle is paired with a weight that GuideLayout.Place uses; app windows get
        // 10000, while below the critter gets 50, the chat 20 and input or header areas 200.
        var solid = obstacles.Select(rect => (rect, 10000d)).ToList();

        GuideTarget[] targets;
        switch (phase)
        {
            case GuidePhase.Chat:
                // The critter and the chat itself may be covered, at a cost.
                solid.Add((critter, 50));
                if (chatPixels is { } shown) solid.Add((ToPanel(shown), 20));
                if (cameraPixels is { } cameraButton)
                {
                    var button = ToPanel(cameraButton);
                    // Keeps the input area around the camera button clear at weight 200.
                    if (chatPixels is { } chat) solid.Add((GuideGeometry.InputRect(button, ToPanel(chat)), 200));
                    targets = [new(button, [GuideEdge.Top, GuideEdge.Trailing, GuideEdge.Leading, GuideEdge.Bottom])];
                }
                else
                {
                    // Non-null here, since the first switch returned when the spot rectangle was
                    // missing.
                    var theirs = ToPanel(spotPixels!.Value);
                    if (chatPixels is { } chat2 && GuideGeometry.HeaderRect(ToPanel(chat2),
                            ChatSpot.AllCases.Select(probe.SpotRect).OfType<PixelRect>().Select(ToPanel)) is { } header)
                        solid.Add((header, 200));
                    targets = [new(theirs, [GuideEdge.Bottom, GuideEdge.Leading, GuideEdge.Trailing, GuideEdge.Top])];
                }
                break;
            case GuidePhase.Settings:
            {
                var box = ToPanel(framePixels!.Value);
                solid.Add((critter, 50));
                // With no row rectangle, a zero-height line across the frame's middle is used. The
                // 20 unit deflate keeps the tail point inside the frame: for a box from y 100 to
                // 500 and a row centred at 110, y is 120.
                var row = settings.RowRect(step.SettingsRow!.Value) is { } r ? ToPanel(r) : new Rect(box.X, box.Center.Y, box.Width, 0);
                var inner = box.Deflate(new Thickness(0, 20));
                var y = Math.Min(Math.Max(row.Center.Y, inner.Top), inner.Bottom);
                // One anchor on each side of the frame at height y, each with a single edge, so
                // Place can use either side.
                targets = [
                    new(new(box.Left, y, 0, 0), [GuideEdge.Trailing]),
                    new(new(box.Right, y, 0, 0), [GuideEdge.Leading]),
                ];
                break;
            }
            case GuidePhase.Arcade:
            {
                var box = ToPanel(framePixels!.Value);
                solid.Add((critter, 50));
                // Without a tab rectangle, a 64 by 30 area near the frame's top left stands in for
                // the tab.
                var tabRect = step.Tab is { } tab && arcade.TabRect(tab) is { } t ? ToPanel(t) : new Rect(box.X + 24, box.Y + 44, 64, 30);
                targets = [
                    new(new(tabRect.X, box.Y, tabRect.Width, 0), [GuideEdge.Bottom]),
                    new(new(box.Left, tabRect.Center.Y, 0, 0), [GuideEdge.Trailing]),
                    new(new(box.Right, tabRect.Center.Y, 0, 0), [GuideEdge.Leading]),
                ];
                break;
            }
            default:
                targets = [new(critter, [GuideEdge.Bottom, GuideEdge.Leading, GuideEdge.Trailing, GuideEdge.Top])];
                break;
        }

        var placement = GuideLayout.Place(size, targets, solid, ToPanel(screen.WorkArea));
        var bubble = GuideLayout.BubbleRect(placement.Origin, size);
        // The frame being pointed at is left out of the overlap test; other app windows may not
        // touch the bubble.
        Rect? own = framePixels is { } p ? ToPanel(p) : null;
        bool AvoidsOwn(Rect rect) => rect != own && rect.Intersects(bubble);
        if (obstacles.Any(AvoidsOwn)) return null;
        return (placement, scale);
    }

    /// <summary>Logical units to screen pixels at the bubble's scale.</summary>
    private PixelPoint ToPixels(Point origin) =>
        new((int)Math.Round(origin.X * restScale, MidpointRounding.AwayFromZero),
            (int)Math.Round(origin.Y * restScale, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Size is set in logical units, but position in pixels through ToPixels; each property is
    /// written only when it differs.
    /// </summary>
    private void SetFrame(Rect frame)
    {
        if (panel == null) return;
        if (panel.Width != frame.Width) panel.Width = frame.Width;
        if (panel.Height != frame.Height) panel.Height = frame.Height;
        var moved = ToPixels(frame.Position);
        if (panel.Position != moved) panel.Position = moved;
    }

    private void ShowPanel()
    {
        if (panel == null) return;
        if (!panel.IsVisible) panel.Show();
        // Runs on every show, not just the first, so the panel is raised again each time.
        Desktop.Current.KeepOnTop(panel);
    }

    /// <summary>
    /// Places the panel at its slid-off start and fades it in toward restFrame. Without reduce
    /// motion it also slides; without animation it appears at once at full opacity. The blink,
    /// finish timer and announcement follow either way.
    /// </summary>
    private void Reveal(Rect frame)
    {
        if (panel == null) return;
        isShowing = true;
        Vector offset;
        if (!Still && Animated)
            offset = GuideLayout.SlideOffset(Model.Edge, Model.Pointing, SlideDistance);
        else
            offset = default;
        var at = frame.Position + offset;
        SetFrame(new(at, frame.Size));
        if (Animated)
        {
            panel.Opacity = 0;
            ShowPanel();
            // Fades alpha 0 to 1 with an ease-out curve, starting from the offset position.
            Run(new(Clock(), InDuration, at, 0, 1, false, null));
        }
        else
        {
            panel.Opacity = 1;
            ShowPanel();
        }
        // The chat toggle blinks while the step waits for the chat to open.
        if (Model.Step.Trigger == GuideTrigger.ChatOpens && !Still && blinkTimer == null)
            StartBlink();
        // Only a last step with no offer ends itself, after FinishLinger seconds; the offer ends
        // the tour on its own.
        if (Model.Step == GuideStep.Finish && !Model.HasOffer && finishTimer == null)
        {
            finishTimer = new(TimeSpan.FromSeconds(FinishLinger), DispatcherPriority.Normal,
                (_, _) => End());
            finishTimer.Start();
        }
        host?.Announce();
    }

    /// <summary>Where the panel is right now, in logical units.</summary>
    private Point CurrentOrigin =>
        panel is { } p ? new(p.Position.X / restScale, p.Position.Y / restScale) : default;

    /// <summary>
    /// Records the reason even when the panel is already hidden, and always restores the lit
    /// toggle. An animated hide fades out in place with ease-in, then hides and calls Layout,
    /// because the step may be able to show again by then.
    /// </summary>
    private void Hide(GuidePause? reason)
    {
        Pause = reason;
        StopBlink();
        if (panel == null || !panel.IsVisible)
        {
            isShowing = false;
            return;
        }
        // A hide is already on its way.
        if (motion is { ToAlpha: 0 }) return;
        isShowing = false;
        if (!Animated)
        {
            StopMotion();
            panel.Hide();
            return;
        }
        Run(new(Clock(), OutDuration, CurrentOrigin, panel.Opacity, 0, true, () =>
        {
            panel?.Hide();
            // The step may be able to show again by now.
            Layout();
        }));
    }

    /// <summary>
    /// Replaces any running motion, ticks every 1/120 s and applies the first frame at once so
    /// opacity never flashes at its old value.
    /// </summary>
    private void Run(Motion next)
    {
        StopMotion();
        motion = next;
        motionTimer = new(TimeSpan.FromSeconds(1.0 / 120), DispatcherPriority.Render, (_, _) => Tick());
        motionTimer.Start();
        Tick();
    }

    private void StopMotion()
    {
        motionTimer?.Stop();
        motionTimer = null;
        motion = null;
    }

    /// <summary>
    /// t runs from 0 to 1; fade-ins ease out by 1 - (1 - t)³ and fade-outs ease in by t², so at t
    /// 0.5 those give 0.875 and 0.25. Fade-ins head for the current restFrame; fade-outs stay where
    /// they started. The motion is stopped before Done runs, so a Layout inside Done sees no
    /// motion.
    /// </summary>
    private void Tick()
    {
        if (panel == null || motion is not { } now) { StopMotion(); return; }
        var t = now.Duration > 0 ? Math.Clamp((Clock() - now.Begin) / now.Duration, 0, 1) : 1;
        var e = now.EaseIn ? t * t : 1 - Math.Pow(1 - t, 3);
        var target = now.ToAlpha > 0 && restFrame is { } restRect ? restRect.Position : now.From;
        var point = new Point(now.From.X + (target.X - now.From.X) * e, now.From.Y + (target.Y - now.From.Y) * e);
        var pixel = ToPixels(point);
        if (panel.Position != pixel) panel.Position = pixel;
        panel.Opacity = now.FromAlpha + (now.ToAlpha - now.FromAlpha) * e;
        if (t < 1) return;
        StopMotion();
        if (now.ToAlpha > 0 && restFrame is { } rest)
            SetFrame(rest);
        now.Done?.Invoke();
    }

    /// <summary>
    /// Position is in logical units; Done runs once the fade completes.
    /// </summary>
    private sealed record Motion(double Begin, double Duration, Point From, double FromAlpha, double ToAlpha, bool EaseIn, Action? Done);

    /// <summary>Blinks the chat toggle a fixed number of times, then leaves
    /// it lit.</summary>
    private void StartBlink()
    {
        // Starts lit, so the first tick turns the toggle off.
        Model.Lit = true;
        blinksLeft = Blinks * 2;
        blinkTimer = new(TimeSpan.FromSeconds(0.6), DispatcherPriority.Normal, (_, _) =>
        {
            blinksLeft--;
            if (blinksLeft <= 0) { StopBlink(); return; }
            Model.Lit = !Model.Lit;
        });
        blinkTimer.Start();
    }

    /// <summary>
    /// Always leaves the toggle lit, whether the count ran out or a step or hide cut it short.
    /// </summary>
    private void StopBlink()
    {
        blinkTimer?.Stop();
        blinkTimer = null;
        if (!Model.Lit) Model.Lit = true;
    }

    private void StopFinishTimer()
    {
        finishTimer?.Stop();
        finishTimer = null;
    }

    /// <summary>
    /// Timers are stopped before the guards, so even a repeated call clears them. A visible
    /// animated bubble fades out first, with offerPending set to block Skip and Advance; otherwise
    /// it hides at once.
    /// </summary>
    private void ShowOffer()
    {
        StopBlink();
        StopFinishTimer();
        if (offerPanel != null || offerPending) return;
        // Cleared first so CalloutFrame turns null while the fade runs.
        isShowing = false;
        if (Animated && panel is { IsVisible: true } p)
        {
            offerPending = true;
            Run(new(Clock(), OutDuration, CurrentOrigin, p.Opacity, 0, true, () =>
            {
                panel?.Hide();
                offerPending = false;
                PresentOffer();
            }));
            return;
        }
        StopMotion();
        panel?.Hide();
        PresentOffer();
    }

    /// <summary>
    /// Centres on the critter's screen; if the critter's rectangle is unknown, the default
    /// rectangle's centre is used to pick the screen. It centres again once opened, then fades in
    /// over 0.2 s, or 0.12 s with reduce motion, along an ease-out spline.
    /// </summary>
    private void PresentOffer()
    {
        if (offerPanel != null || IsEnded) return;
        var offer = new WelcomeOfferWindow
        {
            ShowInTaskbar = false,
            ShowActivated = ActivatesOffer,
        };
        // Closing the offer ends the tour through OfferClosed.
        offer.Done += _ => OfferClosed(offer);
        offerPanel = offer;
        var screen = Screen(CritterRect().GetValueOrDefault().Center);
        offer.CenterOn(screen.WorkArea, screen.Scale);
        offer.Opened += (_, _) => offer.CenterOn(screen.WorkArea, screen.Scale);
        offer.Opacity = Animated ? 0 : 1;
        offer.Show();
        if (ActivatesOffer) offer.Activate();
        // The offer fades in over a short ease.
        if (!Animated) return;
        var began = Clock();
        var duration = Still ? 0.12 : 0.20;
        var curve = new SplineEasing(0, 0, 0.58, 1);
        offerFade = new(TimeSpan.FromSeconds(1.0 / 120), DispatcherPriority.Render, (_, _) =>
        {
            var t = Math.Clamp((Clock() - began) / duration, 0, 1);
            offer.Opacity = curve.Ease(t);
            if (t >= 1) { offerFade?.Stop(); offerFade = null; }
        });
        offerFade.Start();
    }

    /// <summary>
    /// Only the current offer window ends the tour; a Done from any other window is ignored.
    /// </summary>
    private void OfferClosed(Window offer)
    {
        if (offerPanel != offer) return;
        offerPanel = null;
        End();
    }

    /// <summary>
    /// Can be called more than once; only the first call acts. It stops every timer, runs the
    /// unsubscribes, which also unhook the probes, detaches and closes the panel, closes the offer
    /// and finally reports to WelcomeGuide.
    /// </summary>
    public void End()
    {
        if (IsEnded) return;
        IsEnded = true;
        StopBlink();
        StopMotion();
        StopFinishTimer();
        settleTimer?.Stop();
        settleTimer = null;
        offerFade?.Stop();
        offerFade = null;
        foreach (var cancel in unwatch) cancel();
        unwatch.Clear();
        if (panel != null)
        {
            // Content is detached before closing, and host is dropped with it.
            panel.Content = null;
            panel.Close();
        }
        panel = null;
        host = null;
        if (offerPanel is { } offer)
        {
            // Cleared before Close, so if that window raises Done, OfferClosed finds no match and
            // does not call End a second time.
            offerPanel = null;
            // A half-faded offer is closed fully opaque.
            offer.Opacity = 1;
            offer.Close();
        }
        WelcomeGuide.Ended(this);
    }
}
