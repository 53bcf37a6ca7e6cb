/*
 * Builds the help window on its first show and reuses it afterwards, and runs the director that
 * decides which demo card animates. Window events feed the director through Start, Stop and
 * SetVisible, and card hovers arrive through Hover. The director keeps a 30 Hz timer only while it
 * is running, not minimized, and has a hover or a tour to play. On each tick it picks the active
 * topic and steps that demo alone.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The help window: created once, hidden rather than closed, and brought
/// back to the current desktop each time it's shown.
/// </summary>
public static class HelpWindow
{
    /// <summary>
    /// Both stay null until the first Show and are then kept for the life of the app, since closing
    /// only hides the window.
    /// </summary>
    private static Window? window;
    private static HelpDirector? director;

    public static Window? Current => window;
    public static HelpDirector? Director => director;

    public static void Show()
    {
        if (window is null)
        {
            HelpDirector newDirector = new();
            Window panel = new()
            {
                Title = "How to Play",
                Width = HelpLayout.WindowWidth,
                Height = HelpLayout.WindowHeight,
                MinWidth = HelpLayout.WindowWidth,
                MinHeight = 360,
                CanMaximize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Arcade.PaperColor),
                Content = new HelpView(newDirector),
            };
            // Keeps the paper colour in step with theme changes, even while the window is hidden.
            ArcadeTheme.Changed += () =>
                panel.Background = new SolidColorBrush(Arcade.PaperColor);
            // Real quits and app or system shutdowns are let through; every other close becomes a
            // hide that also stops the director, so the next Show finds the same window and cards.
            panel.Closing += (_, e) =>
            {
                if (ShellApp.IsQuitting
                    || e.CloseReason is WindowCloseReason.ApplicationShutdown
                        or WindowCloseReason.OSShutdown)
                    return;
                e.Cancel = true;
                panel.Hide();
                newDirector.Stop();
            };
            // Minimizing puts the director to sleep and restoring wakes it, without touching
            // whether it is running.
            panel.PropertyChanged += (_, change) =>
            {
                if (change.Property == Window.WindowStateProperty)
                    newDirector.SetVisible(panel.WindowState != WindowState.Minimized);
            };
            window = panel;
            director = newDirector;
        }
        // Every call, not only the first, shows the window, moves it to the current desktop,
        // restores it from minimized and activates it; Start does nothing if the director is
        // already running.
        window.Show();
        Desktop.Current.BringToCurrentDesktop(window);
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        director?.Start();
    }
}

/// <summary>
/// The help demonstrations' shared stage: the window and card sizes and
/// the stage geometry the clips draw with.
/// </summary>
public static class HelpLayout
{
    public const double WindowWidth = 764;
    public const double WindowHeight = 720;
    public const double CardWidth = 360;
    public const double StageWidth = 140;
    public const double StageHeight = 112;
    public const double Cell = 5;
    /// Buddy's feet stand here in the stage.
    public const double Feet = 100;
    /// A reaching clip's hand grabs or presses the pointer from here.
    public const double Reach = 28;

    public static Color KeyEdge => Arcade.Dynamic(0x14263A, 0x9FB4C8);

    public static Point Rest => new(124, 104);

    /// <summary>
    /// Both are centred across the stage, the body 77.5 px down and the head 65 px down, shifted by
    /// the clip's offset.
    /// </summary>
    public static Point Body(Vector offset) => new(StageWidth / 2 + offset.X, 77.5 + offset.Y);
    public static Point Head(Vector offset) => new(StageWidth / 2 + offset.X, 65 + offset.Y);
}

/// <summary>
/// One help topic: what the card says and how long the clip runs before
/// it loops.
/// </summary>
public static class HelpTopicExtensions
{
    /// <summary>
    /// C# extension blocks: this one adds AllCases as a static member on the enum type, and the
    /// next adds instance properties to each value.
    /// </summary>
    extension(HelpTopic)
    {
        public static HelpTopic[] AllCases => Enum.GetValues<HelpTopic>();
    }

    extension(HelpTopic topic)
    {
        // The enum's number, used to index HelpDirector.Demos and by Next, which adds one modulo
        // the 8 cases so Quiet wraps back to Boop; this relies on the values running 0 to 7 with
        // no gaps.
        public int RawValue => (int)topic;

        public string Title => topic switch
        {
            HelpTopic.Boop => "BOOP",
            HelpTopic.Pat => "PAT",
            HelpTopic.Drag => "DRAG AND THROW",
            HelpTopic.Hold => "CLICK AND HOLD",
            HelpTopic.Spam => "CLICK A LOT",
            HelpTopic.Chat => "CHAT",
            HelpTopic.Spin => "PRESS RETURN",
            _ => "LEAVE IT BE",
        };

        public string Text => topic switch
        {
            HelpTopic.Boop => $"Click {PetName.Current} once. It giggles, hops, winks or just takes the boop.",
            HelpTopic.Pat => $"Rub the pointer back and forth over its head without clicking. Hearts float up, faster the faster you pat.",
            HelpTopic.Drag => $"Drag it anywhere. Let go mid-swing to throw it. It bounces off the screen edges and lands on its feet.",
            HelpTopic.Hold => $"Press and hold without moving. It charges up, gets carried, or squirms, a different one each time.",
            HelpTopic.Spam => $"Keep clicking and it gets fed up: a flat look first, then stomping, steam and grumbling. Stop and it calms down in a few seconds.",
            HelpTopic.Chat => $"Right-click it, or Ctrl+click, to open the chat. It waves hello, thinks while the reply is on its way and talks while the answer comes in.",
            HelpTopic.Spin => $"Press Return in any app and {PetName.Current} jumps and spins.",
            _ => $"Left alone, it stretches, hums, dances, sneezes and looks around now and then. Its eyes follow the pointer when it's close.",
        };

        public string? Note => topic switch
        {
            HelpTopic.Boop => "Clicking it while it sleeps startles it awake.",
            HelpTopic.Pat => null,
            HelpTopic.Drag => "Throw it hard into a wall and it gets dizzy.",
            HelpTopic.Hold => "When it charges up, keep holding for about two seconds, then let go to launch it.",
            HelpTopic.Spam => "With Kaboom on in Settings, overdo it and it bursts into pixels, then rebuilds itself.",
            HelpTopic.Spin => "Not while you're typing in its chat, playing a game on the desktop or using the Arcade window.",
            HelpTopic.Chat => "Your messages and screenshots go to FenneFen's server and then to an outside AI service, which writes the answers. Your chat history is saved only on this computer, until you press New chat.",
            _ => "After two quiet minutes it falls asleep. Move the pointer close to wake it.",
        };

        /// How long the topic's clip runs, in seconds, before it loops.
        public double Loop => topic switch
        {
            HelpTopic.Boop => 2.6,
            HelpTopic.Pat => 3.8,
            HelpTopic.Drag => 4.4,
            HelpTopic.Hold => 4.6,
            HelpTopic.Spam => 6.4,
            HelpTopic.Chat => 5.6,
            HelpTopic.Spin => 2.6,
            _ => 3.6,
        };

        /// The topic the tour moves to next, wrapping around.
        public HelpTopic Next => (HelpTopic)((topic.RawValue + 1) % HelpTopic.AllCases.Length);
    }
}

/// <summary>
/// Where the pointer is, whether it's pressed, and an optional label.
/// </summary>
public readonly record struct HelpPointer(Point Point, bool Pressed = false, string? Label = null);

/// <summary>
/// Drives the Help window's cards: resting plays each card's clip in a
/// cycle, and hovering plays that card's clip, then resumes the cycle
/// where the hover left it. About 30 Hz while anything is actually
/// changing, asleep otherwise.
/// </summary>
public sealed class HelpDirector
{
    public HelpDemo[] Demos { get; } =
        [.. HelpTopic.AllCases.Select(t => new HelpDemo(t))];
    public HelpDemo Demo(HelpTopic topic) => Demos[topic.RawValue];

    private HelpTopic? hovered;
    public HelpTopic? Active { get; private set; }
    public event Action? ActiveChanged;

    /// <summary>
    /// The tour's current topic and the clock time at which it moves on; tour survives Stop, so
    /// Start resumes on the same card.
    /// </summary>
    private HelpTopic tour;
    private double tourUntil;
    /// <summary>
    /// running follows Start and Stop, and visible follows SetVisible; visible starts true, so a
    /// fresh director can run before any window-state change arrives.
    /// </summary>
    private bool running, visible = true;
    private DispatcherTimer? timer;
    /// The window's clock in seconds, BuddyEngine.Clock by default.
    public Func<double> Clock { get; set; } = BuddyEngine.Clock;
    /// Whether the cards cycle while nothing is hovered: off when the
    /// desktop asks for reduced motion.
    public Func<bool> Touring { get; set; } = () => !Desktop.Current.ReduceMotion;
    public bool IsTicking => timer is not null;
    public bool IsRunning => running;

    public void Start()
    {
        if (running) return;
        running = true;
        tourUntil = 0;
        Refresh();
    }

    public void Stop()
    {
        running = false;
        hovered = null;
        Refresh();
    }

    public void SetVisible(bool isVisible)
    {
        visible = isVisible;
        Refresh();
    }

    /// Called as the pointer crosses each demo card. Leaving clears the
    /// hover and lets the tour run out one more loop of that card before
    /// it moves on; entering takes over where the cycle was.
    public void Hover(HelpTopic topic, bool inside)
    {
        // Entering also moves the tour to this card, so once the hover ends the cycle continues
        // from here.
        if (inside)
        {
            hovered = topic;
            tour = topic;
        }
        else if (hovered == topic)
        {
            // Leaving a card that isn't the hovered one changes nothing. Active stays on this
            // topic for one more Loop: leaving Drag at t = 10 holds it until 14.4, and then Hold
            // takes over.
            hovered = null;
            tourUntil = Clock() + topic.Loop;
        }
        Refresh();
    }

    private void Refresh()
    {
        // Nothing changes while the window is hidden or minimized, or with
        // neither a hover to show nor a tour to run: no clock at all then.
        if (!running || !visible || (hovered is null && !Touring()))
        {
            // Stopping also activates nothing, which resets the demo that was playing.
            timer?.Stop();
            timer = null;
            Activate(null);
            return;
        }
        if (timer is null)
        {
            // Fires at Render priority every 1/30 s; the handler calls Step, which reads the clock
            // itself.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 30),
                DispatcherPriority.Render, (_, _) => Step());
            timer.Start();
        }
        // Choosing at once lets a Start, hover or unhide switch cards without waiting for the
        // first tick.
        Choose(Clock());
    }

    private void Choose(double now)
    {
        if (hovered is { } topic) { Activate(topic); return; }
        // Touring is asked on every tick, so turning reduced motion on stops the cycle at the next
        // frame and leaves no card active.
        if (!Touring()) { Activate(null); return; }
        if (Active is null)
        {
            Activate(tour);
            // While touring, each card runs two loops of its clip: Boop stays 5.2 s and Spam 12.8
            // s.
            tourUntil = now + tour.Loop * 2;
        }
        else if (now >= tourUntil)
        {
            tour = tour.Next;
            Activate(tour);
            tourUntil = now + tour.Loop * 2;
        }
    }

    private void Activate(HelpTopic? topic)
    {
        // Activating the topic that is already active does nothing, so a demo is not restarted
        // mid-clip on every tick.
        if (topic == Active) return;
        // The old demo is reset before the new one begins, and ActiveChanged is raised only after
        // Active holds the new value.
        if (Active is { } old) Demo(old).Reset();
        Active = topic;
        if (topic is { } fresh) Demo(fresh).Begin(Clock());
        ActiveChanged?.Invoke();
    }

    /// One frame at the window's clock.
    public void Step() => StepAt(Clock());

    /// One frame at an explicit window-clock time.
    public void StepAt(double now)
    {
        // Choosing comes first, so a card switched in this frame is already stepped in it; only
        // the active demo is stepped.
        Choose(now);
        if (Active is { } topic) Demo(topic).Step(now);
    }
}
