/*
 * Animates a pixel-art buddy whose drawing depends only on the time, the stored pose, the cheer
 * flag, the current reaction and when she last became calm. Fire, the pointer handler and
 * visual-tree attachment start reactions. Reschedule keeps at most one DispatcherTimer alive: it
 * ticks at 12 fps while a reaction plays, and otherwise waits until NextIdleChange says the idle
 * look next differs. Render asks Frame for the pose, lift and sideways shift, then draws the
 * shadow, figure, hearts and zs. Timers run only while she is attached to a Window, and idle beats
 * play only while that window is active.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The Hub buddy: the model at Hub scale, alive. She hops in when shown,
/// giggles when clicked, and while left alone blinks, glances, breathes and
/// in time falls asleep.
/// </summary>
public sealed class HubBuddy : Control
{
    private Look look;
    private readonly double cell;

    private BuddyPose pose;
    private bool cheer;

    private BuddyReaction? reaction;
    /// <summary>
    /// Clock time at which the current reaction began; Frame and Reschedule measure its progress
    /// from here.
    /// </summary>
    private double reactStart;
    /// <summary>
    /// Set at construction, on every Fire and on every cheer change; sleep begins SleepAfter
    /// seconds after it.
    /// </summary>
    private double calmSince;
    /// <summary>
    /// Reschedule always calls StopTimer before making a new one, so at most one timer exists.
    /// </summary>
    private DispatcherTimer? timer;
    /// <summary>
    /// Limits the entrance hop to the first attachment.
    /// </summary>
    private bool appeared;
    private Window? window;

    public HubBuddy(Look look, double cell, BuddyPose? pose = null)
    {
        this.look = look;
        this.cell = cell;
        this.pose = pose ?? new BuddyPose { Eyes = EyeStyle.Open, Mouth = MouthStyle.Smile };
        // The 18 by 23 cell box is the same one Render lays the shadow, figure, hearts and zs out
        // in.
        Width = 18 * cell;
        Height = 23 * cell;
        // Aliased edges keep the scaled pixel blocks hard-edged instead of blended.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        calmSince = Clock();
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>The wall clock, behind a knob so tests can run the reaction and
    /// idle schedule without sleeping.</summary>
    public static Func<double> Clock { get; set; } = () => GameSession.Uptime;

    public Look Look
    {
        get => look;
        // An equal look skips the redraw, while the Pose setter always redraws.
        set { if (look == value) return; look = value; InvalidateVisual(); }
    }

    public BuddyPose Pose
    {
        get => pose;
        set { pose = value; InvalidateVisual(); }
    }

    public double Cell => cell;

    /// <summary>The reaction being played, if any. Idling is "none".</summary>
    public BuddyReaction? Reaction => reaction;

    /// <summary>Whether a timer is running.</summary>
    public bool IsTicking => timer != null;

    /// <summary>Cheering: arms up, happy eyes and a big smile, held for as long
    /// as it stays on. A reaction still plays over it.</summary>
    public bool Cheer
    {
        get => cheer;
        set
        {
            if (cheer == value) return;
            cheer = value;
            // Turning cheer on or off counts as activity, so the sleep countdown restarts.
            calmSince = Clock();
            Reschedule();
            InvalidateVisual();
        }
    }

    /// <summary>How long, in seconds, each reaction is allowed to play out.</summary>
    public static double Length(BuddyReaction reaction) => reaction switch
    {
        BuddyReaction.Perk => 0.25,
        BuddyReaction.Hop => 0.5,
        BuddyReaction.Giggle or BuddyReaction.No => 0.75,
        _ => 1.4   // Love
    };

    /// <summary>Play a reaction out. A perk lets a running reaction finish
    /// rather than cutting it short.</summary>
    public void Fire(BuddyReaction next)
    {
        // Example: a Giggle fired at 10.0 runs until 10.75, so a Perk at 10.5 is dropped, while a
        // Perk at 10.8 replaces it. calmSince is refreshed even when the Perk is dropped.
        double now = Clock();
        calmSince = now;   // any reaction un-settles her
        if (next == BuddyReaction.Perk && reaction is { } current
            && now - reactStart < Length(current)) return;
        reaction = next;
        reactStart = now;
        // Outside a window Reschedule starts no timer; the stored reaction is picked up when the
        // control is attached.
        Reschedule();
        InvalidateVisual();
    }

    private bool Active => window?.IsActive ?? false;

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Only a Window supplies focus events. Under any other top level, window stays null,
        // Active stays false and no timer runs.
        window = TopLevel.GetTopLevel(this) as Window;
        if (window != null)
        {
            window.Activated += OnActivity;
            window.Deactivated += OnActivity;
        }
        if (!appeared)
        {
            appeared = true;
            // Fire runs after window is set, so its Reschedule can start the reaction timer.
            Fire(BuddyReaction.Hop);
        }
        Reschedule();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (window != null)
        {
            window.Activated -= OnActivity;
            window.Deactivated -= OnActivity;
        }
        // Dropping the window and the timer stops all ticking while detached; a later attach
        // reschedules without another hop.
        window = null;
        StopTimer();
        base.OnDetachedFromVisualTree(e);
    }

    private void OnActivity(object? sender, EventArgs e)
    {
        // A focus change decides whether the idle timer runs and whether Render shows live beats
        // or the held frame.
        Reschedule();
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only left presses giggle; other buttons fall through unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        SoundPlayer.Shared.Play(SoundEffect.Giggle);
        Fire(BuddyReaction.Giggle);
    }

    private void StopTimer()
    {
        timer?.Stop();
        timer = null;
    }

    private void Reschedule()
    {
        StopTimer();
        if (window == null) return;
        double now = Clock();
        if (reaction is { } playing)
        {
            // A reaction must play to its end on its own clock, whether or not
            // the window has focus to draw it.
            double end = reactStart + Length(playing);
            // A reaction already past its end is cleared here, and the idle schedule below takes
            // over in the same call.
            if (now >= end) { reaction = null; }
            else
            {
                // Sampling 12 times a second matches the 12 steps per second that Frame indexes
                // reactions by.
                timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 12), DispatcherPriority.Render, (_, _) =>
                {
                    // When the reaction ends, the tick clears it and reschedules; that stops this
                    // timer and may start the idle one.
                    if (reaction is { } r && Clock() >= reactStart + Length(r))
                    {
                        reaction = null;
                        Reschedule();
                    }
                    InvalidateVisual();
                });
                timer.Start();
                return;
            }
        }

        // Cheering holds every other move, so there is nothing to animate while
        // it lasts; an unfocused window has no one to watch.
        if (!Active || cheer) return;
        // Waits until the next beat where the idle look changes; the 0.01 s floor keeps the
        // interval positive.
        double wait = Math.Max(0.01, NextIdleChange(now, calmSince) - now);
        timer = new DispatcherTimer(TimeSpan.FromSeconds(wait), DispatcherPriority.Background, (_, _) =>
        {
            InvalidateVisual();
            Reschedule();
        });
        timer.Start();
    }

    // MARK: - Idle life

    private const double SleepAfter = 30;

    /// <summary>Whether the buddy is asleep: calm for longer than `SleepAfter`
    /// seconds.</summary>
    private static bool Sleeping(double now, double calmSince) =>
        now - calmSince > SleepAfter;

    /// <summary>What the buddy does during one idle beat: asleep, with the phase
    /// of her zs, or else blinking, glancing and breathing.</summary>
    public readonly record struct Idle(
        bool Asleep = false, bool Blink = false, bool Glance = false,
        bool Breathe = false, int ZPhase = 0);

    /// <summary>What is drawn at each beat. A pure function of the beat index and
    /// whether the buddy is asleep, so every future change of it is
    /// predictable without running the timer.</summary>
    public static Idle IdleAt(int beat, bool asleep)
    {
        // While she is asleep only the z phase varies, and it advances every two beats, half a
        // second.
        if (asleep) return new Idle(Asleep: true, ZPhase: beat / 2);
        // A blink closes her eyes for one beat in every 19, about every 4.75 s.
        bool onBeat = beat % 19 == 0;
        return new Idle(
            Blink: onBeat,
            // Dead ahead for most of each cycle, with the glance coming round
            // once every ~9s.
            Glance: beat % 37 >= 30,
            // Slower than the blink, so the two change on different beats.
            Breathe: beat % 8 >= 4);
    }

    /// <summary>The first instant after `now` at which `IdleAt` changes — so a
    /// run of quiet beats costs one wake rather than one per beat.</summary>
    public static double NextIdleChange(double now, double calmSince)
    {
        // Beats are quarter seconds. Each candidate instant sits 0.01 s past its beat's start, so
        // flooring it in Frame lands on that beat and the sleep test sees the same side of the
        // threshold. The scan is capped at 400 beats, which is 100 s.
        int beat = (int)Math.Floor(now * 4);
        for (int i = 0; i < 400; i++)
        {
            beat += 1;
            double at = (beat + 0.01) / 4.0;
            bool dozing = Sleeping(at, calmSince);
            // Example: now = 10.3 is beat 41. Beats 42 and 43 look the same as 41, but beat 44
            // starts breathing (44 % 8 = 4), so the result is 44.01 / 4 = 11.0025.
            if (IdleAt(beat, dozing) != IdleAt(beat - 1, Sleeping((beat - 1 + 0.01) / 4.0, calmSince)))
                return at;
        }
        return now + 100;   // no change within 400 beats.
    }

    /// <summary>One frame: the pose to draw, the lift and the sideways shift,
    /// the Love step and the z phase. `idle` is whether to play the idle beats.</summary>
    public (BuddyPose Pose, double Lift, double Across, int? LongParts, int? ZPhase) Frame(double at, bool idle)
    {
        // Overrides stack in order: cheer sets arms, eyes and mouth, a reaction overrides further,
        // and idle beats apply only with no reaction and no cheer.
        var p = pose;
        double lift = 0, across = 0, stretch = 0;
        int? longParts = null, zPhase = null;

        if (cheer) { p.Arms = ArmStyle.Up; p.Eyes = EyeStyle.Happy; p.Mouth = MouthStyle.Big; }

        if (reaction is { } r)
        {
            switch (r)
            {
                case BuddyReaction.Hop:
                case BuddyReaction.Giggle:
                case BuddyReaction.Love:
                    // Squash, launch up, fall back, land soft.
                    int step = (int)((at - reactStart) * 12);
                    double[] up = [0, 2, 3, 3, 2, 0];
                    double[] off = [1, -1, 0, 0, -1, 1];
                    if (step >= 0 && step < up.Length)
                    {
                        lift = up[step];
                        stretch = off[step];
                    }
                    if (r == BuddyReaction.Giggle) { p.Eyes = EyeStyle.Happy; p.Mouth = MouthStyle.Big; p.Blush = true; }
                    if (r == BuddyReaction.Love)
                    {
                        p.Eyes = EyeStyle.Happy; p.Mouth = MouthStyle.Smile; p.Blush = true;
                        // Render draws hearts from the raw step while it is under 14, about 1.17 s
                        // into the Love.
                        longParts = step;
                    }
                    break;
                case BuddyReaction.Perk:
                    // Perk is a single squash during its first twelfth of a second.
                    stretch = (int)((at - reactStart) * 12) == 0 ? 1 : 0;
                    break;
                case BuddyReaction.No:
                    p.Eyes = EyeStyle.Open; p.Mouth = MouthStyle.Frown; p.Arms = ArmStyle.Rest;
                    int shake = (int)((at - reactStart) * 12);
                    // She shakes for six steps, alternating one cell left and right, then stays
                    // centred for the rest.
                    if (shake < 6) across = shake % 2 == 0 ? -1 : 1;
                    break;
            }
        }
        else if (!cheer && idle)
        {
            int beat = (int)Math.Floor(at * 4);
            // Asleep after a long calm; otherwise her little sequence of beats.
            var it = IdleAt(beat, Sleeping(at, calmSince));
            if (it.Asleep)
            {
                p.Eyes = EyeStyle.Closed; p.Mouth = MouthStyle.Small;
                // Sleep recentres her gaze and uses the same z phase that IdleAt reports.
                p.LookX = 0; p.LookY = 0;
                zPhase = beat / 2;
            }
            else
            {
                if (it.Blink) p.Eyes = EyeStyle.Closed;
                if (it.Glance) p.LookX = -1;
                if (it.Breathe) p.BodyShift = 1;
            }
        }

        if (stretch > 0) p.BodyShift = 1;       // squashed down
        else if (stretch < 0) p.Stretch = true;

        return (p, lift, across, longParts, zPhase);
    }

    public override void Render(DrawingContext context)
    {
        double now = Clock();
        // Held still on her calm frame when unfocused and not reacting.
        bool idle = reaction == null && !Active;
        var (drawn, lift, across, longParts, zPhase) = Frame(idle ? calmSince : now, !idle);
        double w = 18 * cell, h = 23 * cell;

        // Her shadow, which her hop shortens.
        double shadow = cell * (lift > 0 ? 8 : 10);
        context.FillRectangle(PixelPaint.Brush(Arcade.Rule),
            new Rect((w - shadow) / 2, h - cell, shadow, cell));

        // Her figure, raised by the hop.
        BuddyDrawing.DrawBuddy(context, drawn,
            new Avalonia.Point(across * cell, h - 14 * cell - lift * cell - cell),
            cell, look);

        // Hearts rising over her while a Love plays.
        if (longParts is { } pair && pair < 14)
        {
            // The heart scale is half a cell, rounded away from zero, and at least 2.
            double heart = Math.Max(2, Math.Round(cell / 2, MidpointRounding.AwayFromZero));
            double hw = PixelIcon.Heart.Width * heart, hh = PixelIcon.Heart.Height * heart;
            for (int i = 0; i < 3; i++)
            {
                // The three hearts sit at -5, 0 and +5 cells from centre; the middle one (i = 1)
                // is raised a further 2 cells.
                double hx = w / 2 + (i - 1) * cell * 5 - hw / 2;
                // pair / 2 is integer division, so the hearts climb one cell every two steps; step
                // 5 lifts them 2 cells.
                double hy = h - 14 * cell - pair / 2 * cell - (i % 2) * cell * 2;
                PixelIconView.Draw(context, PixelIcon.Heart, heart, hx, hy - hh);
            }
        }

        // Her zs for as long as she lies asleep.
        if (zPhase is { } phase)
        {
            // The z scale is a third of a cell, rounded, and at least 1.5; with cell 6 it is 2.
            // drift lifts both zs nine scale units above their path.
            double mark = Math.Max(1.5, Math.Round(cell / 3, MidpointRounding.AwayFromZero)), markW = PixelFont.Width("z") * mark, drift = 9 * mark;
            for (int i = 0; i < 2; i++)
            {
                // The two zs sit two positions apart on a four-position cycle. Each position moves
                // a z one cell right and two cells up, and after the fourth it wraps to the
                // bottom.
                int rise = (phase + i * 2) % 4;
                double zx = w / 2 + w * 0.32 + rise * cell - markW / 2;
                double zy = h - 14 * cell - rise * cell * 2;
                // The position is rounded to whole units before drawing.
                PixelFont.Draw(context, "z", new Avalonia.Point(Math.Round(zx), Math.Round(zy - drift)), mark, Arcade.InkSoft);
            }
        }
    }
}
