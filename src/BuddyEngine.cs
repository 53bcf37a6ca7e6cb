/*
 * Runs the pet as a clock-driven state machine. The public entry points (clicks, pats, holds,
 * drags, throws, wall hits, resizes, chat and visibility changes) mostly stamp timestamps and
 * flags, then call Tick. Tick settles the mood tier, advances timed transitions in UpdateState,
 * prunes expired hearts, builds a frame through MakeFrame, publishes it only if it differs, and
 * then asks Schedule when to run again. Mode is never switched by hand: ResolveMode re-derives it
 * each pass from those timestamps in a fixed priority order. Schedule either arms a one-shot
 * BuddyClock timer or, when the pose needs continuous motion, raises WantsFrames so the host
 * supplies frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace FenneFen;

public sealed partial class BuddyEngine : Observable
{
    /// <summary>
    /// Backing store for Frame; Tick compares against it so unchanged frames are never republished.
    /// </summary>
    BuddyFrame frame = new();

    /// <summary>
    /// The setter calls Notify with the property name and then raises FrameChanged with the new
    /// frame. Tick assigns it only when MakeFrame's result differs, so both notifications fire once
    /// per real change.
    /// </summary>
    public BuddyFrame Frame
    {
        get => frame;
        private set
        {
            frame = value;
            Notify(nameof(Frame));
            FrameChanged?.Invoke(value);
        }
    }

    public event Action<BuddyFrame>? FrameChanged;

    /// <summary>
    /// Cached result of ResolveMode, written only in UpdateState; pose code and BlendRate read it
    /// for the rest of the pass.
    /// </summary>
    public BuddyMode Mode { get; private set; }

    public List<Size> TrailOffsets { get; set; } = [];

    /// <summary>Idle this long (seconds) and he falls asleep.</summary>
    public const double SleepDelay = 120;
    /// <summary>
    /// Pat stops spawning hearts once this many are alive.
    /// </summary>
    public const int MaxHearts = 14;
    public const double ThrowSpeed = 900;
    /// <summary>
    /// Window in ResolveMode during which a wall hit keeps him in Hurt; RecentlyHurt ends 0.4 s
    /// sooner.
    /// </summary>
    public const double HurtDuration = 2.0;
    public const double ImpactDuration = 0.25;

    /// <summary>Irritation past this lights the fuse: one tier angrier, when exploding is allowed.</summary>
    public const double FuseThreshold = 58;

    /// <summary>Irritation past this and he blows up and reforms.</summary>
    public const double BoomThreshold = 66;
    /// <summary>
    /// Length of the Exploding window; the Reform act starts when it ends, and the rebuild sound
    /// plays 1.5 s into it.
    /// </summary>
    public const double ExplodeDuration = 2.7;
    /// <summary>
    /// Spinning window, and also the lockout in Spin that stops a new twirl from restarting one in
    /// progress.
    /// </summary>
    public const double SpinDuration = 0.95;
    public const double GreetDuration = 1.0;
    /// <summary>
    /// Each entry of growCells is shown for this long, so the 11-entry resize flicker lasts 11 ×
    /// 0.07 = 0.77 s.
    /// </summary>
    public const double GrowStep = 0.07;

    /// <summary>Seconds of holding for a full charge.</summary>
    public const double ChargeTime = 1.5;

    /// <summary>Below this held time (sec) he just squirms; past it he panics and wails.</summary>
    public const double SquirmPanic = 1.2;
    /// <summary>
    /// Held this long in the squirm style, he goes limp; EndHold then picks drop style 2.
    /// </summary>
    public const double SquirmLimp = 3.0;

    readonly AppSettings settings;
    /// <summary>
    /// Pending one-shot timer from BuddyClock.After; Schedule disposes it before arming another, so
    /// at most one is held.
    /// </summary>
    IDisposable? timer;
    bool isDragging;
    bool sleeping;
    /// <summary>
    /// Smoothed pat tilt: each Pat keeps 70% of the old value and takes 30% of the new one.
    /// </summary>
    double tilt;
    ChatActivity chatActivity;
    /// <summary>
    /// The annoyed move currently playing; also the one a reshuffled queue avoids repeating first.
    /// </summary>
    AnnoyMove annoyMove;

    /// <summary>
    /// Seeds the idle timers relative to construction time: first blink, first glance, and a first
    /// quirk that waits an extra 10 s beyond the usual gap.
    /// </summary>
    public BuddyEngine(AppSettings settings)
    {
        this.settings = settings;
        var now = Clock();
        lastActivity = now;
        nextBlink = now + BuddyClock.Uniform(2.0, 5.0);
        nextLook = now + BuddyClock.Uniform(6.0, 14.0);
        nextQuirk = now + BuddyClock.Uniform(settings.IdleFrequency.Gap) + 10;
    }

    public static double Clock() => BuddyClock.Now();

    /// <summary>
    /// Returns a random style index for count choices. With Variety off, or one choice, it is
    /// always 0. It redraws while the pick equals last only when count &gt; 2, so with two choices
    /// a repeat can still happen.
    /// </summary>
    int Pick(int count, int last = -1)
    {
        if (!settings.IsOn(FenneFenAnimation.Variety) || count <= 1) return 0;
        var pick = BuddyClock.Below(count);
        while (count > 2 && pick == last)
            pick = BuddyClock.Below(count);
        return pick;
    }

    /// <summary>
    /// Records the act and its start time, which ResolveMode compares with the act's Duration to
    /// show Acting. Each listed act also plays its sound; acts not listed, such as Stretch or
    /// Snuggle, start silently.
    /// </summary>
    void StartAct(BuddyAct next, double now)
    {
        act = next;
        actTime = now;
        switch (next)
        {
            case BuddyAct.Giggle:
                Sound(SoundEffect.Giggle);
                break;
            case BuddyAct.Hop or BuddyAct.Wink:
                Sound(SoundEffect.Boop);
                break;
            case BuddyAct.Yawn:
                Sound(SoundEffect.Yawn);
                break;
            case BuddyAct.Hum:
                Sound(SoundEffect.Hum, 0);
                break;
            case BuddyAct.Dance:
                Sound(SoundEffect.Hum, 1);
                break;
            case BuddyAct.Sneeze:
                Sound(SoundEffect.Sneeze);
                break;
            case BuddyAct.Cheese:
                Sound(SoundEffect.Camera);
                break;
            case BuddyAct.Appear:
                Sound(SoundEffect.Pop);
                break;
            case BuddyAct.Boing:
                Sound(SoundEffect.Launch, 0);
                break;
            case BuddyAct.Flip:
                Sound(SoundEffect.Launch, 1);
                break;
        }
    }

    /// <summary>
    /// With act null, ResolveMode can no longer return Acting, so whatever the act was masking
    /// shows again.
    /// </summary>
    void ClearAct() => act = null;

    /// <summary>
    /// Ignored while he is dragged, flying or held. Otherwise it counts as activity, so it also
    /// wakes him and resets the sleep countdown.
    /// </summary>
    public void Perform(BuddyAct next)
    {
        if (isDragging || isFlying || isHeld) return;
        NoteActivity();
        StartAct(next, Clock());
        Tick();
    }

    /// <summary>
    /// Unlike Perform, it also needs the Reactions setting and visibility. It calls NoteActivity
    /// only when he is asleep, so a reaction while awake does not push back his idle countdown.
    /// </summary>
    public void React(BuddyAct reaction)
    {
        if (!settings.IsOn(FenneFenAnimation.Reactions) || isDragging || isFlying || isHeld || !IsVisible) return;
        var now = Clock();
        if (sleeping)
            NoteActivity();
        StartAct(reaction, now);
        Tick();
    }

    public double DragVelocity { get; set; }

    public Avalonia.Vector DragVector { get; set; }

    /// <summary>
    /// Uses the C# field keyword for its backing value. Only a real change acts. Becoming visible
    /// plays Appear if he is awake and Reactions is on. Either change ticks, and Schedule then
    /// stops wanting frames while hidden.
    /// </summary>
    public bool IsVisible
    {
        get => field;
        set
        {
            var was = field;
            field = value;
            if (field != was)
            {
                if (field && !sleeping && settings.IsOn(FenneFenAnimation.Reactions))
                    StartAct(BuddyAct.Appear, Clock());
                Tick();
            }
        }
    }

    /// <summary>
    /// While true, UpdateState skips idle quirks and only pushes the next quirk time back.
    /// </summary>
    public bool ChatOpen { get; set; }

    /// <summary>Silent instances play no sounds and record no progress.</summary>
    public bool Silent { get; set; }

    /// <summary>
    /// A change counts as activity, so chat waking him or resetting his sleep countdown happens
    /// here, and the Tick applies Thinking or Talking at once.
    /// </summary>
    public ChatActivity ChatActivity
    {
        get => chatActivity;
        set
        {
            var was = chatActivity;
            chatActivity = value;
            if (chatActivity != was)
            {
                NoteActivity();
                Tick();
            }
        }
    }

    /// <summary>True when the engine wants frames; the window decides how (timer or render loop).</summary>
    public bool WantsFrames { get; private set; }

    /// <summary>External-drive mode: the host drives the frames, so the engine never schedules its own timer.</summary>
    public bool ExternalDrive { get; set; }

    /// <summary>Fired when the engine wants frames and isn't externally driven.</summary>
    public Action? OnWantsFrames { get; set; }

    /// <summary>
    /// Receives every sound that passes the visibility and Silent checks, before SoundPlayer.Shared
    /// plays it.
    /// </summary>
    public Action<SoundEffect, int?>? OnSound { get; set; }

    /// <summary>
    /// Drops the sound while hidden or Silent. minimumGap goes to the shared player for the
    /// repeat-spacing that callers such as Bonk (0.12) and Squish (0.2) ask for.
    /// </summary>
    void Sound(SoundEffect effect, int? variant = null, double minimumGap = 0)
    {
        if (!IsVisible || Silent) return;
        OnSound?.Invoke(effect, variant);
        SoundPlayer.Shared.Play(effect, variant, minimumGap);
    }

    /// <summary>
    /// Gives each annoyed move its sound; moves not listed are silent. DoubleStomp's second stomp
    /// is delayed 0.38 s, matching the second StompCycle in NewAnnoyPose. It is skipped if he has
    /// calmed down or moved on by then.
    /// </summary>
    void PlayMoveSound(AnnoyMove move)
    {
        switch (move)
        {
            case AnnoyMove.Stomp or AnnoyMove.JumpRage or AnnoyMove.Pound:
                Sound(SoundEffect.Stomp);
                break;
            case AnnoyMove.DoubleStomp:
                Sound(SoundEffect.Stomp);
                BuddyClock.After(0.38, () =>
                {
                    if (Mode == BuddyMode.Annoyed && annoyMove == AnnoyMove.DoubleStomp)
                        Sound(SoundEffect.Stomp);
                });
                break;
            case AnnoyMove.Steam or AnnoyMove.Swell or AnnoyMove.Quake or AnnoyMove.Brace:
                Sound(SoundEffect.Steam);
                break;
        }
    }

    /// <summary>
    /// Leg swing for a carried body: follows a sine once he has settled, and stays still under reduced motion.
    /// </summary>
    public static int CarrySwing(double e, double rate, bool settled)
    {
        // Maps the sine to -1, 0 or 1 with a dead zone of ±0.45, so the legs rest at centre
        // between swings. Example: e = 0.5, rate 3.2 gives sin(1.6) ≈ 1.0, so 1.
        if (!settled || MoodLayer.ReduceMotion) return 0;
        var s = Math.Sin(e * rate);
        return s > 0.45 ? 1 : s < -0.45 ? -1 : 0;
    }

    /// <summary>How long an annoyed spell lasts at the given level.</summary>
    public static double AnnoyDuration(int level) => (new[] { 1.0, 1.7, 2.1, 2.5 })[Math.Max(0, Math.Min(3, level - 1))];

    /// <summary>
    /// Event times start at -100, far in the past, so every "now - time &lt; window" check in
    /// ResolveMode fails until the event really happens.
    /// </summary>
    double dropTime = -100;
    double wakeTime = -100;
    double happyUntil = -100;
    double shockTime = -100;
    /// <summary>
    /// Shuffled shrug styles 0..3, dealt one per meh boop so shrugs don't repeat back to back.
    /// </summary>
    List<int> mehQueue = [];
    double annoyedUntil = -100;
    double pokeTime = -100;
    /// <summary>
    /// Which side (1 or -1) he glares, shakes his fist or swats toward; redrawn when a spell or meh
    /// run starts.
    /// </summary>
    int annoyLook = 1;
    double moveTime = -100;
    /// <summary>
    /// Current grumble word, dealt from wordQueue; wordTime limits how often it changes.
    /// </summary>
    string annoyWord = "";
    double wordTime = -100;
    List<AnnoyMove> moveQueue = [];
    List<string> wordQueue = [];
    /// <summary>The tier the move and word queues were dealt for.</summary>
    int queueLevel;
    double explodeTime = -100;
    /// <summary>
    /// Random value from 1 to 100000, drawn once per explosion.
    /// </summary>
    int explodeSeed;
    BuddyPose explodePose = new();
    /// <summary>
    /// reformPending starts the Reform act when the explosion ends. rebuildPlayed starts true so no
    /// rebuild sound fires before any explosion.
    /// </summary>
    bool reformPending;
    bool rebuildPlayed = true;
    /// <summary>
    /// Time of the last SmoothPose call and whether the previous frame was being blended, used to
    /// size the blend step.
    /// </summary>
    double smoothTime;
    bool smoothing;
    /// <summary>Whether the frames currently wanted serve a mood beat in a mode that shows it.</summary>
    public bool BeatFrames { get; private set; }
    bool isFlying;
    /// <summary>
    /// Running blended pose that SmoothPose moves toward each target.
    /// </summary>
    BuddyPose smoothed = new();
    /// <summary>
    /// Airborne spin angle as last reported by UpdateFlight; EndThrow resets it to 0.
    /// </summary>
    double spinAngle;
    double boopTime = -100;
    double spinTime = -100;
    double spinDirection = 1;
    /// <summary>
    /// Strength of the latest wall wobble; Bounce compares it, decayed, with new hits.
    /// </summary>
    double bounceStrength;
    double greetTime = -100;
    int greetSide = 1;
    double hurtTime = -100;
    WallSide hurtSide = WallSide.Bottom;
    double bounceTime = -100;
    WallSide bounceSide = WallSide.Bottom;
    double blinkUntil = -100;
    double lookUntil = -100;
    /// <summary>
    /// Live hearts from petting; Tick removes each once it outlives its Life, and any live heart
    /// makes StepInterval ask for every frame.
    /// </summary>
    readonly List<Heart> hearts = [];
    double lastHeartSpawn = -100;
    double growTime = -100;
    /// <summary>
    /// Size values the resize flicker steps through, one per GrowStep; empty when no resize is
    /// playing.
    /// </summary>
    List<double> growCells = [];
    double lastActivity;
    double nextBlink;
    double nextLook;
    int lookDirection;
    int heartSerial;
    /// <summary>
    /// When the next snore is due while asleep.
    /// </summary>
    double nextSnore;
    double actTime = -100;
    BuddyAct? act;
    double nextQuirk;
    BuddyAct? lastQuirk;
    double holdTime = -100;
    double flipDirection = 1;
    int lastBoopStyle;
    int spinStyle;
    int greetStyle;
    int dropStyle;
    int wakeStyle;
    int shockStyle;
    int annoyLevel;
    int patFace;
    /// <summary>
    /// Pointer gaze for Watch; gazeX null means not watching, and gazeY is then 0.
    /// </summary>
    int? gazeX;
    int gazeY;
    bool isHeld;
    /// <summary>
    /// Current hold style; BeginHold draws a different one each pickup when Variety is on.
    /// </summary>
    HoldStyle holdStyle;
    int holdStage;
    double holdLean;
    bool isLaunching;
    double launchTime = -100;
    /// <summary>
    /// What ApplyInertia saw last pass, so it can detect a new mode or a restarted act.
    /// </summary>
    BuddyMode shownMode;
    BuddyAct? shownAct;
    double shownActTime = -100;
    BuddyPose shownPose = new();
    /// <summary>
    /// Difference between the last shown pose and the first pose of a new mode, faded out over
    /// InertiaLength.
    /// </summary>
    PoseDelta inertia = new();
    double inertiaTime = -100;
    /// <summary>
    /// Length of the inertia fade. It is also reused as the Booped window in ResolveMode and as the
    /// tail after an annoyed spell during which blending and full frame rate continue.
    /// </summary>
    public const double InertiaLength = 0.35;
    /// <summary>
    /// Stiffness of the inertia fade, also reused as the wobble frequency in StompCycle.
    /// </summary>
    public const double InertiaStiffness = 22;
    /// <summary>
    /// Poke irritation, raised by clicks and drained by CoolDown; irritationTime is when it was
    /// last drained.
    /// </summary>
    double irritation;
    double irritationTime;
    /// <summary>
    /// Meh boop strength: 0 for none, 1 for a mild meh, 2 once irritation reaches 12.
    /// </summary>
    int boopMeh;
    int mehStyle;
    /// <summary>
    /// Mood tier and strength are copied from MoodTierExtensions.Current at the start of every
    /// Tick, so one pass sees one tier.
    /// </summary>
    MoodTier moodTier = MoodTier.Neutral;
    double moodStrength;
    /// <summary>
    /// True when a non-neutral mood must hold still under reduced motion; beats are then postponed.
    /// </summary>
    bool moodStill;
    /// <summary>
    /// moodBeatTime is when the last shimmer began; nextMoodBeat is when the next one may begin.
    /// </summary>
    double moodBeatTime = -100;
    double nextMoodBeat;

    /// <summary>
    /// One pass over the active layer; updates the public Frame.
    /// </summary>
    public void Tick()
    {
        // Every step works from this one timestamp, so all checks in a pass agree on time.
        var now = Clock();

        // Mood resolves first, so the whole pass sees the same tier.
        var (tier, strength) = MoodTierExtensions.Current();
        moodTier = tier;
        moodStrength = strength;
        // Under reduced motion a non-neutral mood is shown without beats.
        moodStill = moodTier != MoodTier.Neutral && MoodLayer.ReduceMotion;

        UpdateState(now);

        // Expired hearts go before the frame is built, so the frame never carries a dead heart.
        hearts.RemoveAll(heart => now - heart.Born > heart.Life);

        var next = MakeFrame(now);
        // Assigning only on change keeps FrameChanged and Notify quiet on ticks that change
        // nothing.
        if (next != Frame)
            Frame = next;

        // Scheduling comes last because StepInterval reads the freshly built frame's MoodContext
        // and Pose and the state UpdateState just set.
        Schedule(now);
    }

    /// <summary>
    /// heartSerial gives each heart a fresh Id. The other values are random draws, and the
    /// Small flag is set when its draw reaches 0.7.
    /// </summary>
    void SpawnHeart(double now)
    {
        heartSerial++;
        hearts.Add(new Heart(
            Id: heartSerial,
            Born: now,
            Life: BuddyClock.Uniform(1.0, ChargeTime),
            X: BuddyClock.Uniform(3.5, 14.5),
            Y: BuddyClock.Uniform(1.5, 4.0),
            Size: BuddyClock.Uniform(7.0, 11.0),
            Drift: BuddyClock.Uniform(-2.5, 2.5),
            Rise: BuddyClock.Uniform(2.0, 3.2),
            Phase: BuddyClock.Uniform(0, Math.PI * 2),
            Small: BuddyClock.Uniform(0.0, 1.0) >= 0.7));
    }

    /// <summary>
    /// Resolves all state transitions for the current instant.
    /// </summary>
    void UpdateState(double now)
    {
        // If sleeping is switched off while he sleeps, he wakes through the Waking animation
        // instead of snapping awake.
        if (sleeping && !settings.SleepWhenIdle)
        {
            sleeping = false;
            wakeTime = now;
        }

        // He only dozes off from Idle, and only after SleepDelay without activity. Example: last
        // activity at 10 s means asleep on the first pass after 130 s.
        if (ResolveMode(now) == BuddyMode.Idle && settings.SleepWhenIdle
            && now - lastActivity > SleepDelay)
        {
            sleeping = true;
            // The first snore comes ChargeTime (1.5 s) after dozing off; later ones are 4.2 s
            // apart.
            nextSnore = now + ChargeTime;
        }

        // Plays the rebuild sound once, 1.5 s into the explosion; rebuildPlayed stops it repeating
        // on later ticks.
        if (!rebuildPlayed && now - explodeTime >= 1.5)
        {
            rebuildPlayed = true;
            Sound(SoundEffect.Rebuild);
        }
        // Once the ExplodeDuration window has passed, the Reform act starts at that tick's time,
        // and reformPending ensures it happens only once per explosion.
        if (reformPending && now - explodeTime >= ExplodeDuration)
        {
            reformPending = false;
            StartAct(BuddyAct.Reform, now);
        }

        // Mode is resolved again after sleep, wake and reform may have changed, so the rest of the
        // pass sees the updated mode.
        Mode = ResolveMode(now);

        // The hold plays its squeeze once per stage reached.
        if (Mode == BuddyMode.Held)
            UpdateHold(now);

        // A snore every few seconds while he stays asleep, so the sounds toggle has something to say.
        if (Mode == BuddyMode.Sleeping && now >= nextSnore)
        {
            nextSnore = now + 4.2;
            Sound(SoundEffect.Snore);
        }

        // When a quirk is due, it needs the Quirks setting, a closed chat and enough quiet time.
        // Failing that, the check is retried after a pause drawn from 12 to 25 instead of the
        // usual gap.
        if (Mode == BuddyMode.Idle && now >= nextQuirk)
        {
            if (settings.IsOn(FenneFenAnimation.Quirks) && !ChatOpen
                && now - lastActivity >= settings.IdleFrequency.QuietTime)
            {
                // Yawn is only allowed after 40 s without activity, and the last quirk is never
                // picked twice in a row.
                var sleepy = now - lastActivity > 40;
                // Element yields nothing when the filtered list is empty, and then no quirk
                // starts, but the next time is still rescheduled.
                if (BuddyClock.Element((from quirk in BuddyActExtensions.Quirks
                    where quirk != lastQuirk && (quirk != BuddyAct.Yawn || sleepy) select quirk)
                    .ToList()) is { } picked)
                {
                    lastQuirk = picked;
                    StartAct(picked, now);
                    // Mode is refreshed so the blink below sees Acting and stays silent during the
                    // quirk.
                    Mode = ResolveMode(now);
                }
                nextQuirk = now + BuddyClock.Uniform(settings.IdleFrequency.Gap);
            }
            else
                nextQuirk = now + BuddyClock.Uniform(12, 25);
        }

        // Blinks last 0.14 s. The blink sound only plays when he is plainly Idle, so it doesn't
        // add to other animations.
        var fidget = settings.IsOn(FenneFenAnimation.Fidget);
        if (fidget && now >= nextBlink)
        {
            blinkUntil = now + 0.14;
            if (Mode == BuddyMode.Idle)
                Sound(SoundEffect.Blink);
            nextBlink = now + BuddyClock.Uniform(2.2, 6.0);
        }

        // Picks a glance side at random and how long to hold it; lookUntil and nextLook also wake
        // NextIdleChange.
        if (fidget && now >= nextLook)
        {
            lookDirection = BuddyClock.Coin() ? -1 : 1;
            lookUntil = now + BuddyClock.Uniform(1.0, 2.2);
            nextLook = now + BuddyClock.Uniform(6.0, 15.0);
        }

        // The mood beat: an occasional shimmer while his mode lives in the mood-color vocabulary (idle,
        // thinking, talking) and the setting allows motion. While there's no beat to play, the next one
        // is kept at least the shortest gap away.
        if (moodTier == MoodTier.Neutral || moodStill)
            nextMoodBeat = Math.Max(nextMoodBeat, now + MoodLayer.BeatGap(moodTier).Item1);
        else if (MoodLayer.BeatModes.Contains(Mode) && now >= nextMoodBeat)
        {
            moodBeatTime = now;
            // The next beat is drawn from the tier's BeatGap range.
            nextMoodBeat = now + BuddyClock.Uniform(MoodLayer.BeatGap(moodTier));
        }
    }

    /// <summary>Seconds since the current mode began, or the clock itself for modes without a start.</summary>
    double MoodElapsed(double now) => Mode switch
    {
        BuddyMode.Acting => now - actTime,
        BuddyMode.Annoyed => now - moveTime,
        BuddyMode.Held => now - holdTime,
        BuddyMode.Dropped => now - dropTime,
        BuddyMode.Shocked => now - shockTime,
        BuddyMode.Booped => now - boopTime,
        BuddyMode.Spinning => now - spinTime,
        BuddyMode.Greeting => now - greetTime,
        BuddyMode.Impact or BuddyMode.Hurt => now - hurtTime,
        BuddyMode.Waking => now - wakeTime,
        BuddyMode.Exploding => now - explodeTime,
        BuddyMode.Thrown => isLaunching ? now - launchTime : now,
        _ => now
    };

    /// <summary>
    /// holdStage only rises, and BeginHold resets it to 0, so each stage's sound plays at most once
    /// per hold.
    /// </summary>
    void UpdateHold(double now)
    {
        var elapsed = now - holdTime;
        switch (holdStyle)
        {
            case HoldStyle.Charge:
                // Charge stages at 0.75 s and ChargeTime (1.5 s). Example: held 1.0 s gives stage
                // 1 and one squeeze with variant 1.
                var stage = elapsed >= ChargeTime ? 2 : elapsed >= 0.75 ? 1 : 0;
                if (stage > holdStage)
                {
                    holdStage = stage;
                    Sound(SoundEffect.Squeeze, stage);
                }
                break;
            case HoldStyle.Squirm:
                // Squirm stages at SquirmPanic and SquirmLimp. Only the panic stage makes a sound;
                // going limp is silent.
                var panic = elapsed >= SquirmLimp ? 2 : elapsed >= SquirmPanic ? 1 : 0;
                if (panic > holdStage)
                {
                    holdStage = panic;
                    if (panic == 1)
                        Sound(SoundEffect.Squeeze, 1);
                }
                break;
        }
    }

    /// <summary>
    /// The first match wins, so order is priority. An explosion hides everything for 2.7 s;
    /// handling (drag, hold, throw) outranks every timed reaction; sleep and chat states only show
    /// when nothing timed is active.
    /// </summary>
    BuddyMode ResolveMode(double now)
    {
        if (now - explodeTime < ExplodeDuration) return BuddyMode.Exploding;
        if (isDragging) return BuddyMode.Dragged;
        if (isHeld) return BuddyMode.Held;
        if (isFlying) return BuddyMode.Thrown;
        // Hurt and Dropped sit above the playful and annoyed modes, so a bonk or landing
        // interrupts them.
        if (now - hurtTime < ImpactDuration) return BuddyMode.Impact;
        if (now - hurtTime < HurtDuration) return BuddyMode.Hurt;
        if (now - dropTime < 0.65) return BuddyMode.Dropped;
        if (now - spinTime < SpinDuration) return BuddyMode.Spinning;
        if (now - greetTime < GreetDuration) return BuddyMode.Greeting;
        if (now < annoyedUntil) return BuddyMode.Annoyed;
        if (now - shockTime < 0.9) return BuddyMode.Shocked;
        // A plain boop lasts InertiaLength (0.35 s).
        if (now - boopTime < InertiaLength) return BuddyMode.Booped;
        // An act counts only within its Duration; after that the act field may still be set, but
        // the mode falls through.
        if (act is { } current && now - actTime < current.Duration)
            return BuddyMode.Acting;
        // Waking outranks Sleeping, so the 1.1 s wake animation shows even though sleeping was
        // cleared when it started.
        if (now - wakeTime < 1.1) return BuddyMode.Waking;
        if (sleeping) return BuddyMode.Sleeping;
        if (settings.IsOn(FenneFenAnimation.Chat) && ChatActivity == ChatActivity.Thinking) return BuddyMode.Thinking;
        if (settings.IsOn(FenneFenAnimation.Chat) && ChatActivity == ChatActivity.Talking) return BuddyMode.Talking;
        if (now < happyUntil) return BuddyMode.Patted;
        return BuddyMode.Idle;
    }

    /// <summary>True while a pet has him grinning.</summary>
    public bool IsPatted => Mode == BuddyMode.Patted;

    /// <summary>
    /// Anything that counts as him being interacted with — a pet, a pickup, a poke.
    /// Resets the idle countdown and wakes him if he was asleep.
    /// </summary>
    public void NoteActivity()
    {
        // Every activity restarts the idle countdown. Only a sleeping pet gets a wake time and a
        // wake style, so calling this while awake shows nothing.
        lastActivity = Clock();
        if (sleeping)
        {
            sleeping = false;
            wakeTime = Clock();
            // Two styles, so a repeat is possible.
            wakeStyle = Pick(2, wakeStyle);
        }
    }

    public bool IsExploding => Clock() - explodeTime < ExplodeDuration;

    /// <summary>
    /// Resets irritation, annoyance and meh state so he reforms calm. It clears any act, counts the
    /// explosion in settings unless Silent, and ticks so the Exploding mode shows at once.
    /// </summary>
    void Explode(double now)
    {
        explodeTime = now;
        // Random.Next excludes its upper bound, so the seed falls in 1..100000.
        explodeSeed = BuddyClock.Random.Next(1, 100_001);
        explodePose = new BuddyPose { Eyes = EyeStyle.Angry, Mouth = MouthStyle.Big, Fume = true, Arms = ArmStyle.High };
        reformPending = true;
        rebuildPlayed = false;
        irritation = 0;
        annoyedUntil = -100;
        annoyLevel = 0;
        boopMeh = 0;
        ClearAct();
        if (!Silent) settings.AddExplosion();
        Sound(SoundEffect.Explode);
        Tick();
    }

    /// <summary>Click / tap reaction. Quick repeats build irritation; past the thresholds he gets annoyed instead.</summary>
    public void Click()
    {
        // Ignored while exploding. wasAsleep is captured before NoteActivity clears sleeping, and
        // CoolDown drains irritation before this click adds to it.
        var now = Clock();
        if (IsExploding) return;
        var wasAsleep = sleeping;
        NoteActivity();
        ClearAct();
        happyUntil = -100;
        CoolDown(now);

        if (wasAsleep)
        {
            if (settings.IsOn(FenneFenAnimation.Startle))
            {
                // Clearing wakeTime matters because Shocked (0.9 s) ends before Waking (1.1 s)
                // would. Without it, the last 0.2 s of the wake animation would show after the
                // startle. A click on a sleeper only wakes or startles him and never builds
                // irritation.
                wakeTime = -100;
                boopTime = -100;
                shockTime = now;
                shockStyle = Pick(2, shockStyle);
                Sound(SoundEffect.Startle);
            }
            Tick();
            return;
        }

        // With Grumpy off, irritation is zeroed on every click, so every click lands in the plain
        // boop branch.
        irritation = settings.IsOn(FenneFenAnimation.Grumpy) ? irritation + 1 : 0;
        // At 66 with exploding allowed he blows up instead of reacting.
        if (irritation >= BoomThreshold && settings.IsOn(FenneFenAnimation.Explode))
        {
            Explode(now);
            return;
        }
        // Without exploding, irritation is capped at 65, just under BoomThreshold, so the fuse
        // step below can never be reached.
        if (!settings.IsOn(FenneFenAnimation.Explode))
            irritation = Math.Min(irritation, 65);

        // The level is the number of thresholds passed, plus one past the fuse. Example:
        // irritation 40 passes 8, 16, 26 and 38, giving level 4 and annoyed tier 3 for 2.1 s.
        // Irritation 60 with exploding allowed gives level 6 and tier 5.
        var level = AnnoyThresholds.Count(threshold => irritation >= threshold);
        if (settings.IsOn(FenneFenAnimation.Explode) && irritation >= FuseThreshold)
            level++;
        // Level 2 and up means a real annoyed spell, tier 1 and up; level 1 gives a meh boop;
        // level 0 a cheerful reaction.
        if (level >= 2)
        {
            var tier = level - 1;
            // Fresh means the previous spell has run out, so a new glare side is drawn.
            var fresh = now >= annoyedUntil;
            if (fresh)
                annoyLook = BuddyClock.Coin() ? 1 : -1;
            // A new tier deals fresh queues; the same tier serves out what's left.
            var begins = fresh || tier != annoyLevel;
            // The queues belong to one tier; moving tier throws away what was left, so the next
            // deal comes from the new tier's list.
            if (tier != queueLevel)
            {
                queueLevel = tier;
                moveQueue = [];
                wordQueue = [];
            }
            // A new move is dealt when a spell or tier begins or once the current move has run its
            // MinimumTime. Otherwise the move keeps playing and this poke only adds a jolt.
            if (begins || now - moveTime >= annoyMove.MinimumTime)
            {
                if (moveQueue.Count == 0)
                {
                    moveQueue = BuddyClock.Shuffled(AnnoyMoveExtensions.Moves(tier));
                    // Swapping the first and last entries keeps a reshuffled queue from opening
                    // with the move that just played.
                    if (moveQueue.Count > 1 && moveQueue[0] == annoyMove)
                        (moveQueue[0], moveQueue[^1]) = (moveQueue[^1], moveQueue[0]);
                }
                annoyMove = moveQueue[0];
                moveQueue.RemoveAt(0);
                moveTime = now;
                PlayMoveSound(annoyMove);
            }
            // Words change at most every ChargeTime (1.5 s) within a spell, unless the spell or
            // tier is new.
            if (begins || now - wordTime > ChargeTime)
            {
                if (wordQueue.Count == 0)
                {
                    wordQueue = BuddyClock.Shuffled(AnnoyMoveExtensions.Words(tier));
                    if (wordQueue.Count > 1 && wordQueue[0] == annoyWord)
                        (wordQueue[0], wordQueue[^1]) = (wordQueue[^1], wordQueue[0]);
                }
                annoyWord = wordQueue[0];
                wordQueue.RemoveAt(0);
                wordTime = now;
            }
            annoyLevel = tier;
            // Each annoyed click extends the spell from now, so steady poking keeps him annoyed.
            annoyedUntil = now + AnnoyDuration(tier);
            // pokeTime starts the decaying jolt in AnnoyPose.
            pokeTime = now;
            // Pending startle or boop times are cleared, so neither is still waiting when the
            // spell ends.
            shockTime = -100;
            boopTime = -100;
            if (tier == 1)
                Sound(SoundEffect.Boop, 0);
            else
                Sound(SoundEffect.Grumpy, minimumGap: 0.18);
        }
        else if (level == 1 && settings.IsOn(FenneFenAnimation.Boop))
        {
            // A meh run that starts from none draws a new glare side; later mehs in the same run
            // keep it.
            if (boopMeh == 0)
                annoyLook = BuddyClock.Coin() ? 1 : -1;
            // Example: irritation 10 passes only the first threshold (8), so level 1 and a mild
            // meh; from 12 up, the stronger one.
            boopMeh = irritation >= 12 ? 2 : 1;
            // Shuffle the shrugs like the annoyed moves and words, so no tickle repeats back to back.
            if (mehQueue.Count == 0)
            {
                // Four shuffled shrugs; swapping the first with the last (index 3) stops a refill
                // from repeating the previous shrug.
                mehQueue = BuddyClock.Shuffled(Enumerable.Range(0, 4));
                if (mehQueue[0] == mehStyle)
                    (mehQueue[0], mehQueue[3]) = (mehQueue[3], mehQueue[0]);
            }
            // With Variety off, the queue is never consumed and the shrug stays style 0.
            if (settings.IsOn(FenneFenAnimation.Variety))
            {
                mehStyle = mehQueue[0];
                mehQueue.RemoveAt(0);
            }
            else
                mehStyle = 0;
            boopTime = now;
            Sound(SoundEffect.Boop, 0);
        }
        else if (settings.IsOn(FenneFenAnimation.Boop))
        {
            boopMeh = 0;
            // Style 0 is a plain boop, and the others start Giggle, Hop or Wink. With Variety off,
            // Pick always returns 0.
            var style = Pick(4, lastBoopStyle);
            lastBoopStyle = style;
            switch (style)
            {
                case 1: StartAct(BuddyAct.Giggle, now); break;
                case 2: StartAct(BuddyAct.Hop, now); break;
                case 3: StartAct(BuddyAct.Wink, now); break;
                default:
                    boopTime = now;
                    Sound(SoundEffect.Boop);
                    break;
            }
        }

        Tick();
    }

    void CoolDown(double now)
    {
        // Drain at a rate that climbs with the level, so a big jump snaps back almost as fast as it rose.
        var dt = Math.Max(0, now - irritationTime);
        irritationTime = now;
        // Example: irritation 20 after 2 s untouched drains at 1.5 + 20 × 0.04 = 2.3 per second,
        // losing 4.6 to 15.4. The rate is taken once from the starting level, and the result never
        // drops below 0.
        irritation = Math.Max(0, irritation - dt * (ChargeTime + irritation * 0.04));
    }

    public double Irritation => irritation;

    /// <summary>A twirl, unless he's being handled or is already mid-spin.</summary>
    public void Spin()
    {
        var now = Clock();
        // The lockout uses <=, so a new spin is only accepted once the previous one has fully
        // ended.
        if (!settings.IsOn(FenneFenAnimation.Spin) || isDragging || isFlying || isHeld || now - spinTime <= SpinDuration) return;
        NoteActivity();
        ClearAct();
        // Clearing wakeTime keeps the tail of the wake animation from showing after the spin,
        // which is shorter than the wake.
        wakeTime = -100;
        spinTime = now;
        // Style 1 is a full rotation, style 2 two hops, and 0 a flat turnaround; the spin
        // direction is a coin toss.
        spinStyle = Pick(3, spinStyle);
        spinDirection = BuddyClock.Coin() ? 1 : -1;
        Sound(SoundEffect.Spin);
        Tick();
    }

    public void Greet(bool towardRight)
    {
        var now = Clock();
        // Greetings are refused while he is being handled; unlike Spin, a new greeting can restart
        // one already playing.
        if (!settings.IsOn(FenneFenAnimation.Greet) || isDragging || isFlying || isHeld) return;
        NoteActivity();
        ClearAct();
        wakeTime = -100;
        greetTime = now;
        greetStyle = Pick(3, greetStyle);
        greetSide = towardRight ? 1 : -1;
        Sound(SoundEffect.Greet);
        Tick();
    }

    public void ChangeSize(double from, double to)
    {
        if (from == to) return;
        // The grow or shrink sound plays even when the Resize animation is off.
        Sound(to > from ? SoundEffect.Grow : SoundEffect.Shrink);
        var now = Clock();
        // If a resize flicker is already playing, the new one starts from the size currently
        // shown, not from the caller's from value.
        var start = Growing(now) ?? from;
        // With Resize off, any flicker in progress is dropped and the size change shows at once.
        if (!settings.IsOn(FenneFenAnimation.Resize))
        {
            growCells = [];
            Tick();
            return;
        }
        // Example: from 4 to 7, middle is Round(5.5) away from zero, so 6.
        var middle = Math.Round((start + to) / 2, MidpointRounding.AwayFromZero);
        // The cells alternate between the old size, the midpoint and the target, and always end on
        // the target. From 4 to 8 they run 6,4,6,4,6,8,4,6,8,6,8 over 0.77 s.
        growCells = [middle, start, middle, start, middle, to, start, middle, to, middle, to];
        growTime = now;
        NoteActivity();
        Tick();
    }

    double? Growing(double now)
    {
        // Returns null when no resize is playing or the last cell has passed; otherwise the cell
        // for the current 0.07 s step.
        if (growCells.Count == 0) return null;
        // Truncation picks the cell whose step contains now; the Max(0, …) below keeps a clock
        // earlier than growTime on the first cell.
        var step = (int)((now - growTime) / GrowStep);
        if (step >= growCells.Count) return null;
        return growCells[Math.Max(0, step)];
    }

    public void ResetIdleTimer()
    {
        // Pushes the next quirk a full gap away from now.
        nextQuirk = Clock() + BuddyClock.Uniform(settings.IdleFrequency.Gap);
        Tick();
    }

    /// <summary>Eyes follow the pointer (only when within range and the eyes setting is on).</summary>
    public void Watch(int? x, int y)
    {
        // With Watch off, gaze is cleared; with no x, y is forced to 0, so equality checks treat
        // "not watching" as one state.
        var wantX = settings.IsOn(FenneFenAnimation.Watch) ? x : null;
        var wantY = wantX is null ? 0 : y;
        // An unchanged gaze does nothing, so frequent pointer reports don't force ticks.
        if (wantX == gazeX && wantY == gazeY) return;
        gazeX = wantX;
        gazeY = wantY;
        // Only Idle ticks at once; in other modes the new gaze waits for the next scheduled pass.
        if (Mode == BuddyMode.Idle) Tick();
    }

    /// <summary>Irritation levels; each one passed raises his reaction a tier.</summary>
    public static readonly double[] AnnoyThresholds = [8, 16, 26, 38, 50];

    public bool IsHolding => isHeld;

    /// <summary>He's picked up in place; [lean] says which side he was grabbed toward.</summary>
    public void BeginHold(double lean)
    {
        // A second BeginHold while already held, or any pickup mid-explosion, is ignored.
        if (IsExploding || isHeld) return;
        var now = Clock();
        NoteActivity();
        ClearAct();
        isHeld = true;
        holdTime = now;
        holdStage = 0;
        // Lean is clamped into -1..1, so a lean of 2.3 counts as 1.
        holdLean = Math.Max(-1, Math.Min(1, lean));
        HoldStyle[] styles = [HoldStyle.Charge, HoldStyle.Carry, HoldStyle.Squirm];
        // With Variety, the style is drawn from the two styles other than the previous one, so
        // consecutive pickups never repeat; without it, always Charge.
        holdStyle = settings.IsOn(FenneFenAnimation.Variety)
            ? BuddyClock.Element(styles.Where(style => style != holdStyle).ToList()).GetValueOrDefault()
            : HoldStyle.Charge;
        // Held outranks these timed modes, but clearing them stops a pat, annoyance, boop, startle
        // or wake from resurfacing after release.
        happyUntil = -100;
        annoyedUntil = -100;
        boopTime = -100;
        shockTime = -100;
        wakeTime = -100;
        CoolDown(now);
        irritation = Math.Max(0, irritation - 4); // being picked up is attention, not a tap to annoy him over
        // Variant 0 marks the pickup; UpdateHold adds variants 1 and 2 as stages are reached.
        Sound(SoundEffect.Squeeze, 0);
        Tick();
    }

    public void CancelHold()
    {
        // Ends the hold with no release reaction, unlike EndHold.
        if (!isHeld) return;
        isHeld = false;
        Tick();
    }

    /// <summary>A launch that can't happen becomes a flip in place.</summary>
    public void LaunchBlocked()
    {
        // The flip direction is a coin toss, since no lean is known here.
        flipDirection = BuddyClock.Coin() ? 1 : -1;
        StartAct(BuddyAct.Flip, Clock());
        Tick();
    }

    public HoldRelease EndHold()
    {
        // Only a full Charge hold returns Launch; the caller then does the flight. Every other
        // outcome is played out here.
        if (!isHeld) return HoldRelease.None;
        var now = Clock();
        var elapsed = now - holdTime;
        isHeld = false;
        NoteActivity();

        var release = HoldRelease.None;
        switch (holdStyle)
        {
            case HoldStyle.Charge:
                // Example: released after 0.9 s, fraction 0.6 gives a flip. After 0.5 s (0.33) he
                // only boings; at 1.5 s or more he launches.
                var fraction = elapsed / ChargeTime;
                if (fraction >= 1)
                    release = HoldRelease.Launch;
                else if (fraction >= 0.4)
                {
                    // He flips away from the side he was grabbed toward: a lean over 0.15 gives
                    // -1, under -0.15 gives 1, and a near-centred grab is a coin toss.
                    flipDirection = holdLean > 0.15 ? -1 : holdLean < -0.15 ? 1 : BuddyClock.Coin() ? 1 : -1;
                    StartAct(BuddyAct.Flip, now);
                }
                else
                    StartAct(BuddyAct.Boing, now);
                break;

            case HoldStyle.Carry:
                // A carry calms him completely, and unless Silent it is counted as a hug.
                irritation = 0;
                StartAct(BuddyAct.Snuggle, now);
                if (!Silent)
                    GameProgress.Shared.Note(ProgressEvent.Hugged);
                break;

            case HoldStyle.Squirm:
                dropTime = now;
                // A squirm release lands like a drop; after SquirmLimp the limp drop style 2 is
                // used, otherwise style 0.
                dropStyle = elapsed >= SquirmLimp ? 2 : 0;
                Sound(SoundEffect.Squish, minimumGap: 0.2);
                break;
        }
        Tick();
        return release;
    }

    /// <summary>He's picked up and dragged around.</summary>
    public void BeginDrag()
    {
        // Switching to a drag drops any hold without its release reaction.
        isHeld = false;
        isDragging = true;
        ClearAct();
        happyUntil = -100;
        NoteActivity();
        Tick();
    }

    public void EndDrag()
    {
        isDragging = false;
        // With Squish off, the drag ends with no landing; either way DragVelocity is reset.
        if (settings.IsOn(FenneFenAnimation.Squish))
        {
            dropTime = Clock();
            dropStyle = Pick(3, dropStyle);
            Sound(SoundEffect.Squish, minimumGap: 0.2);
        }
        DragVelocity = 0;
        Tick();
    }

    /// <summary>He's been thrown — he flies until [EndThrow] lands him.</summary>
    public void BeginThrow(bool launch = false)
    {
        // A throw can start from a drag or a hold; both flags are cleared so Thrown wins in
        // ResolveMode.
        isDragging = false;
        isHeld = false;
        isFlying = true;
        // A launch differs from a throw: launch sound variant 2, its own progress event, no bonk
        // reaction, and a guaranteed landing squish.
        isLaunching = launch;
        launchTime = Clock();
        if (launch) Sound(SoundEffect.Launch, 2);
        if (!Silent)
            GameProgress.Shared.Note(launch ? ProgressEvent.Launched : ProgressEvent.Thrown);
        ClearAct();
        // Drag motion is reset so it isn't carried into the flight.
        DragVelocity = 0;
        DragVector = default;
        NoteActivity();
        Tick();
    }

    /// <summary>Live spin angle while he's airborne.</summary>
    public void UpdateFlight(double spin)
    {
        // Only stores the angle; it doesn't tick, so the value shows on the next frame.
        spinAngle = spin;
    }

    /// <summary>The throw is over; a landing gets a squish.</summary>
    public void EndThrow(bool landed)
    {
        // The flight state is cleared first; launch is read before isLaunching is reset so the
        // landing can still tell a launch apart.
        isFlying = false;
        spinAngle = 0;
        var launch = isLaunching;
        isLaunching = false;
        // A wall just reacted to the same contact — the ordinary lurch yields to that, not piles on top of it.
        var contested = Clock() - bounceTime < 0.4;
        // && binds tighter than ||: a launch landing always squishes, while an ordinary landing
        // needs Squish on and no wall contact within the last 0.4 s.
        if (landed && (launch || settings.IsOn(FenneFenAnimation.Squish) && !contested))
        {
            dropTime = Clock();
            // Launch landings always use drop style 1; ordinary landings pick among three.
            dropStyle = launch ? 1 : Pick(3, dropStyle);
            Sound(SoundEffect.Squish, minimumGap: 0.2);
        }
        Tick();
    }

    /// <summary>The window reports he reached a screen edge while thrown; he stays hurt for HurtDuration.</summary>
    public void HitWall(WallSide side)
    {
        // Launches never bonk; ordinary throws need the Bonk setting.
        if (!settings.IsOn(FenneFenAnimation.Bonk) || isLaunching) return;
        Sound(SoundEffect.Bonk, minimumGap: 0.12);
        // Hurt then outranks most modes for HurtDuration; pat, startle and annoyance are cleared
        // so they don't return after it.
        hurtTime = Clock();
        hurtSide = side;
        happyUntil = -100;
        shockTime = -100;
        annoyedUntil = -100;
        NoteActivity();
        Tick();
    }

    /// <summary>He strikes a wall at [side] with [speed]; a weaker hit doesn't override a fresh, stronger wobble.</summary>
    public void Bounce(WallSide side, double speed)
    {
        // Hits at speed 150 or less make no wobble.
        if (speed <= 150) return;
        var now = Clock();
        // The wobble grows linearly with speed and is capped at 0.3 from 2600 up; 1300 gives 0.15.
        var amount = Math.Min(0.3, speed / 2600 * 0.3);
        // The last wobble decays by e^(-11 t). Example: a 0.3 wobble 0.05 s old remains 0.173, so
        // a new hit must exceed 0.104.
        var remaining = bounceStrength * Math.Exp(-(now - bounceTime) * 11);
        if (amount <= remaining * 0.6) return;
        bounceTime = now;
        bounceSide = side;
        bounceStrength = amount;
        Tick();
    }

    /// <summary>
    /// Writes only the squash fields, so it layers over whatever the mode's pose did with scale.
    /// </summary>
    void ApplyBounce(ref BuddyPose pose, double now)
    {
        var elapsed = now - bounceTime;
        // After 0.6 s the damped wobble is treated as finished and the pose is left alone.
        if (elapsed >= 0.6) return;
        // Damped cosine: e^(-11 t) decay and 30 rad/s swing. A 0.3 hit starts at full 0.3 and
        // swings past zero, so the body rebounds.
        var wobble = bounceStrength * Math.Exp(-elapsed * 11) * Math.Cos(elapsed * 30);
        switch (bounceSide)
        {
            // Side walls squash him horizontally, anchored on that wall, and bulge him vertically
            // by half as much. Example: 0.3 gives ScaleX 0.7 and ScaleY 1.15.
            case WallSide.Left or WallSide.Right:
                pose.SquashX = 1 - wobble;
                pose.SquashY = 1 + wobble * 0.5;
                pose.SquashAnchor = bounceSide == WallSide.Left ? PoseAnchor.Left : PoseAnchor.Right;
                break;
            // Top and bottom hits squash vertically instead, anchored on the wall that was struck.
            default:
                pose.SquashY = 1 - wobble;
                pose.SquashX = 1 + wobble * 0.5;
                pose.SquashAnchor = bounceSide == WallSide.Top ? PoseAnchor.Top : PoseAnchor.Bottom;
                break;
        }
    }

    /// <summary>Whether he's still freaking out from a recent bonk.</summary>
    public bool RecentlyHurt => Clock() - hurtTime < HurtDuration - 0.4;

    public void HoldHurt()
    {
        // Keeps the hurt start no older than 0.5 s, so after each call Hurt lasts at least another
        // 1.5 s. It never moves a fresher hurt time back.
        hurtTime = Math.Max(hurtTime, Clock() - 0.5);
        Tick();
    }

    /// <summary>A pet: he grins, calms down a little and sends up hearts, faster the quicker the stroke.</summary>
    public void Pat(double tilt, double speed)
    {
        // The whole pat is ignored with Hearts off: no grin, no calming, no activity.
        if (!settings.IsOn(FenneFenAnimation.Hearts)) return;
        var now = Clock();
        // A pat interrupts any act so the grin shows.
        if (act is not null)
            ClearAct();
        // Pats drain irritation over time like any interaction, plus a small 0.3 extra per stroke.
        CoolDown(now);
        irritation = Math.Max(0, irritation - 0.3);
        // A new grin face is picked only when a pat starts, not on each stroke of an ongoing one.
        if (Mode != BuddyMode.Patted)
            patFace = Pick(3, patFace);
        this.tilt = this.tilt * 0.7 + tilt * 0.3;
        // Each stroke keeps him grinning for another 1.5 s.
        happyUntil = now + 1.5;
        NoteActivity();
        // Faster strokes spawn hearts more often: speed 0 gives a 0.38 s gap, 1250 gives 0.22 s,
        // and 2500 or more the floor of 0.06 s.
        var gap = Math.Max(0.06, 0.38 - Math.Min(speed, 2500) / 2500 * 0.32);
        // Hearts stop at MaxHearts until older ones expire; the heart sound is spaced at least
        // 0.22 s apart.
        if (hearts.Count < MaxHearts && now - lastHeartSpawn >= gap)
        {
            SpawnHeart(now);
            lastHeartSpawn = now;
            Sound(SoundEffect.Hearts, minimumGap: 0.22);
        }
        // While already Patted, no extra Tick is forced; this stroke's state is picked up on the
        // next scheduled pass.
        if (Mode != BuddyMode.Patted)
            Tick();
    }

    /// <summary>
    /// Returns 1 for the last 45% of each period and 0 before. Example: period 2.8 at now 2.0 is
    /// phase 0.714, so 1.
    /// </summary>
    static int Breath(double now, double period) => now % period / period > 0.55 ? 1 : 0;

    /// <summary>
    /// Smoothstep with the input clamped to 0..1, so callers can pass times before the start or
    /// past the end.
    /// </summary>
    static double Ease(double t)
    {
        var x = Math.Max(0, Math.Min(1, t));
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// IEEERemainder against 360 gives the signed shortest turn, between -180 and 180. Example: 340
    /// becomes -20.
    /// </summary>
    static double Remainder(double value, double divisor) => Math.IEEERemainder(value, divisor);

    /// <summary>
    /// Every style shares a 0.08 s crouch, a 0.72 s move and a damped settle afterwards.
    /// </summary>
    void SpinPose(ref BuddyPose pose, double now)
    {
        var e = now - spinTime;
        const double turn = 0.72;
        const double crouch = 0.08;
        if (e < crouch)
        {
            var k = Math.Sin(e / crouch * Math.PI / 2);
            pose.ScaleY = 1 - 0.14 * k;
            pose.ScaleX = 1 + 0.08 * k;
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Smile;
            pose.Blush = true;
            return;
        }
        // Style 1: a full 360° turn on a smoothstep, with a parabolic lift peaking at 5.5 halfway
        // through.
        if (e < crouch + turn && spinStyle == 1)
        {
            var t = (e - crouch) / turn;
            var eased = t * t * (3 - 2 * t);
            pose.Rotation = eased * 360 * spinDirection;
            pose.RotationAnchor = PoseAnchor.Center;
            pose.LiftCells = 4 * t * (1 - t) * 5.5;
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = t < 0.5 ? 1 : -1;
            pose.Eyes = t < 0.85 ? EyeStyle.Squint : EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            return;
        }
        // Style 2: two hops, lower (2.2) then higher (3.6), splitting the move at 45%.
        if (e < crouch + turn && spinStyle == 2)
        {
            var t = (e - crouch) / turn;
            var first = t < 0.45;
            var hop = first ? t / 0.45 : (t - 0.45) / 0.55;
            pose.LiftCells = 4 * hop * (1 - hop) * (first ? 2.2 : 3.6);
            pose.ScaleY = 1.05;
            pose.Arms = ArmStyle.High;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = first ? 1 : -1;
            pose.Eyes = EyeStyle.Happy;
            pose.Mouth = MouthStyle.Big;
            pose.Blush = true;
            return;
        }
        // Style 0 fakes a turn in place: the width follows |cos| of the eased angle with a floor
        // of 0.08.
        if (e < crouch + turn)
        {
            var t = (e - crouch) / turn;
            var angle = t * t * (3 - 2 * t) * 2 * Math.PI;
            var facing = Math.Cos(angle);
            var side = Math.Sin(angle) * spinDirection;
            pose.ScaleX = Math.Max(0.08, Math.Abs(facing));
            pose.ScaleY = 1.04;
            pose.ScaleAnchor = PoseAnchor.Center;
            pose.LiftCells = 4 * t * (1 - t) * 4.5;
            pose.Arms = ArmStyle.High;
            pose.Legs = LegStyle.Dangle;
            pose.LegSwing = t < 0.5 ? 1 : -1;
            // While the front faces out, he smiles and looks toward the side he's turning to once
            // it's past 0.5.
            if (facing > 0)
            {
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                pose.LookX = Math.Abs(side) > 0.5 ? side > 0 ? 1 : -1 : 0;
                return;
            }
            // When facing is zero or below, the back shows, so the face is hidden.
            pose.Eyes = EyeStyle.Hidden;
            pose.Mouth = MouthStyle.None;
            return;
        }
        // The settle is a damped cosine squash that starts at full strength and dies out within
        // about half a second.
        var after = e - crouch - turn;
        var wobble = Math.Cos(after * 26) * Math.Exp(-after * 10);
        pose.ScaleY = 1 - 0.16 * wobble;
        pose.ScaleX = 1 + 0.1 * wobble;
        pose.Eyes = EyeStyle.Happy;
        pose.Mouth = MouthStyle.Smile;
        pose.Blush = true;
    }

    /// <summary>
    /// Crouch 0.07 s, hop 0.3 s, then a waving phase for the rest of the greeting; he faces
    /// greetSide throughout.
    /// </summary>
    void GreetPose(ref BuddyPose pose, double now)
    {
        var e = now - greetTime;
        const double crouch = 0.07;
        const double hop = 0.3;
        pose.LookX = greetSide;
        pose.Mouth = MouthStyle.Smile;
        pose.Blush = true;
        if (e < crouch)
        {
            var k = Math.Sin(e / crouch * Math.PI / 2);
            pose.ScaleY = 1 - 0.1 * k;
            pose.ScaleX = 1 + 0.06 * k;
            pose.Eyes = EyeStyle.Open;
            return;
        }
        // The hop's lift is a parabola peaking at 1.8 halfway through.
        if (e < crouch + hop)
        {
            var t = (e - crouch) / hop;
            pose.LiftCells = 4 * t * (1 - t) * 1.8;
            pose.ScaleY = 1.05;
            pose.ScaleX = 0.97;
            pose.Eyes = EyeStyle.Surprised;
            pose.Mouth = MouthStyle.Big;
            pose.Arms = ArmStyle.Up;
            return;
        }
        var after = e - crouch - hop;
        var wobble = Math.Cos(after * 24) * Math.Exp(-after * 11);
        pose.ScaleY = 1 - 0.1 * wobble;
        pose.ScaleX = 1 + 0.07 * wobble;
        pose.Eyes = EyeStyle.Happy;
        // The wave flips every 0.11 s.
        var wave = (int)(after / 0.11) % 2 == 0;
        // Style 1 alternates both arms, style 2 cheers with a short 0.26 s bob, and the default
        // waves only the arm toward greetSide.
        switch (greetStyle)
        {
            case 1:
                pose.RaiseLeft = wave;
                pose.RaiseRight = !wave;
                break;
            case 2:
                pose.Arms = ArmStyle.High;
                pose.Mouth = MouthStyle.Big;
                pose.LiftCells = after < 0.26 ? Math.Sin(after / 0.26 * Math.PI) * 0.9 : 0;
                break;
            default:
                if (greetSide > 0)
                    pose.RaiseRight = wave;
                else
                    pose.RaiseLeft = wave;
                break;
        }
    }

    /// <summary>
    /// Two clocks drive this pose: pokeTime for the jolt of each click and moveTime for the current
    /// move's own timeline.
    /// </summary>
    void AnnoyPose(ref BuddyPose pose, double now)
    {
        var sincePoke = now - pokeTime;
        var e = now - moveTime;
        // From tier 4 up he is furious: constant tremble and fume. Strength scales every move, so
        // tier 2 gives 0.5.
        var furious = annoyLevel >= 4;
        var strength = annoyLevel / 4.0;
        // Each poke adds a decaying shake: amplitude 4 × strength (2 at tier 2), falling to about
        // 13% after 0.25 s.
        var jolt = Math.Sin(sincePoke * 30) * 4 * strength * Math.Exp(-sincePoke * 8);
        var tremble = furious ? Math.Sin(now * 13) * 1.2 : 0;
        pose.Eyes = EyeStyle.Angry;
        // At tier 1 the mouth is hidden; from tier 2 he frowns.
        pose.Mouth = annoyLevel >= 2 ? MouthStyle.Frown : MouthStyle.None;
        pose.LookX = annoyLook;
        pose.Fume = furious;
        pose.Rotation = jolt + tremble;
        switch (annoyMove)
        {
            case AnnoyMove.Glare:
                pose.ScaleX = 1 + 0.02 * strength;
                pose.ScaleY = 1 - 0.015 * strength;
                break;
            case AnnoyMove.SideEye:
                pose.LookY = 1;
                // Side-eye tilts away from the glare side over 0.25 s.
                pose.Rotation = jolt - annoyLook * 4 * Ease(e / 0.25);
                break;
            case AnnoyMove.Sigh:
            {
                // The sigh deflates and refills once over 0.8 s, with eyes closed from 0.12 to 0.6
                // s.
                var k = Math.Sin(Math.Min(1, e / 0.8) * Math.PI);
                pose.ScaleY = 1 - 0.07 * k;
                pose.ScaleX = 1 + 0.03 * k;
                pose.Eyes = e > 0.12 && e < 0.6 ? EyeStyle.Closed : EyeStyle.Angry;
                pose.Mouth = MouthStyle.Wavy;
                break;
            }
            case AnnoyMove.Huff:
                pose.ScaleX = 1 + (0.04 * strength + 0.015 * strength * Math.Sin(now * 5));
                pose.ScaleY = 1 - 0.02 * strength;
                break;
            case AnnoyMove.HeadShake:
            {
                // Three shakes a second that fade to nothing by 0.9 s, when the squint becomes a
                // glare again.
                var shake = Math.Sin(e * Math.PI * 2 / 0.36) * Math.Max(0, 1 - e / 0.9);
                pose.LookX = shake > 0.25 ? 1 : shake < -0.25 ? -1 : 0;
                pose.Rotation = jolt + shake * 4;
                pose.Mouth = MouthStyle.Frown;
                pose.Eyes = e > 0.9 ? EyeStyle.Angry : EyeStyle.Squint;
                break;
            }
            case AnnoyMove.Pout:
            {
                pose.LookX = 0;
                pose.Blush = true;
                var k = Ease(e / 0.3);
                pose.ScaleX = 1 + 0.08 * k;
                pose.ScaleY = 1 - 0.05 * k;
                break;
            }
            case AnnoyMove.TapFoot:
            {
                // He looks down for the first 0.45 s of every 1.2 s.
                pose.LookY = e % 1.2 < 0.45 ? 1 : 0;
                // Only the positive half of the sine counts as a tap, so the foot rests between
                // taps.
                var tap = Math.Max(0, Math.Sin(e * Math.PI * 3.2));
                pose.LegSwing = tap > 0.35 ? -annoyLook : 0;
                pose.ScaleY = 1 - 0.035 * tap;
                pose.ScaleX = 1 + 0.02 * tap;
                pose.Mouth = MouthStyle.Wavy;
                break;
            }
            case AnnoyMove.Stomp:
                StompCycle(ref pose, e);
                break;
            case AnnoyMove.ShakeFist:
            {
                // The fist rises and falls on a 0.34 s cycle, raised on the glare side.
                var shake = Math.Sin(e * Math.PI / 0.17);
                if (annoyLook > 0)
                    pose.RaiseRight = shake > -0.2;
                else
                    pose.RaiseLeft = shake > -0.2;
                pose.Mouth = shake > 0.3 ? MouthStyle.Big : MouthStyle.Frown;
                pose.Rotation = jolt + tremble + shake * 3 * annoyLook;
                break;
            }
            case AnnoyMove.PuffUp:
            {
                // Puffs up over 0.35 s, holds until 0.8 s, then deflates over 0.25 s.
                var puff = e < 0.35 ? Ease(e / 0.35) : e < 0.8 ? 1 : Math.Max(0, 1 - Ease((e - 0.8) / 0.25));
                pose.ScaleX = 1 + 0.14 * puff;
                pose.ScaleY = 1 + 0.1 * puff;
                pose.Fume = true;
                pose.Mouth = puff > 0.5 ? MouthStyle.None : MouthStyle.Wavy;
                pose.LookX = 0;
                break;
            }
            case AnnoyMove.Tantrum:
            {
                // One beat every 0.27 s: a small hop each beat, arms alternating, eyes closed
                // every third beat.
                var beat = e / 0.27;
                pose.LiftCells = Math.Abs(Math.Sin(beat * Math.PI)) * 1;
                pose.Arms = ArmStyle.High;
                pose.RaiseLeft = (int)beat % 2 == 0;
                pose.RaiseRight = (int)beat % 2 == 1;
                pose.Legs = pose.LiftCells > 0.25 ? LegStyle.Dangle : LegStyle.Stand;
                pose.LegSwing = (int)beat % 2 == 0 ? 1 : -1;
                pose.Eyes = (int)beat % 3 == 2 ? EyeStyle.Closed : EyeStyle.Angry;
                pose.Mouth = MouthStyle.Big;
                pose.Rotation = jolt + Math.Sin(beat * Math.PI) * 3;
                break;
            }
            case AnnoyMove.Steam:
                pose.OffsetX = Math.Sin(e * 26) * 1.1;
                pose.ScaleY = 0.97;
                pose.ScaleX = 1.03;
                break;
            case AnnoyMove.FistsUp:
                pose.Arms = ArmStyle.High;
                pose.RaiseLeft = Math.Sin(e * 16) > 0.2;
                pose.RaiseRight = pose.RaiseLeft;
                pose.Mouth = MouthStyle.Big;
                pose.Rotation = jolt + Math.Sin(e * 16) * 3.5;
                pose.ScaleY = 1.03;
                break;
            // Moves not handled above have their poses in NewAnnoyPose.
            default:
                NewAnnoyPose(ref pose, annoyMove, e, now, jolt);
                break;
        }
    }

    /// <summary>
    /// Smooths jumps between modes: when a new mode or act starts, the difference from what was
    /// last shown is added back and faded out. The first frame of the new mode therefore matches
    /// the previous one.
    /// </summary>
    void ApplyInertia(ref BuddyPose pose, double now)
    {
        // A restarted act counts as new even if it is the same act, because its start time
        // differs.
        var newAct = Mode == BuddyMode.Acting && (act != shownAct || actTime != shownActTime);
        if (Mode != shownMode || newAct)
        {
            // Entering Impact or Exploding, the Appear or Reform acts, or leaving Exploding,
            // starts fresh with no carry-over.
            var carry = Mode switch
            {
                BuddyMode.Impact or BuddyMode.Exploding => false,
                BuddyMode.Acting => act != BuddyAct.Appear && act != BuddyAct.Reform,
                _ => true
            };
            if (shownMode == BuddyMode.Exploding)
                carry = false;
            // Weighted size of the jump: offsets count an eighth, and rotation counts one per 30°.
            var gap = Math.Abs(shownPose.ScaleX - pose.ScaleX)
                + Math.Abs(shownPose.ScaleY - pose.ScaleY)
                + Math.Abs(shownPose.OffsetX - pose.OffsetX) / 8
                + Math.Abs(shownPose.OffsetY - pose.OffsetY) / 8
                + Math.Abs(shownPose.LiftCells - pose.LiftCells)
                + Math.Abs(Remainder(shownPose.Rotation - pose.Rotation, 360)) / 30;
            // Jumps of 0.004 or less aren't worth a fade and are shown directly.
            if (carry && gap > 0.004)
            {
                inertia = new PoseDelta
                {
                    ScaleX = shownPose.ScaleX - pose.ScaleX,
                    ScaleY = shownPose.ScaleY - pose.ScaleY,
                    OffsetX = shownPose.OffsetX - pose.OffsetX,
                    OffsetY = shownPose.OffsetY - pose.OffsetY,
                    LiftCells = shownPose.LiftCells - pose.LiftCells,
                    Rotation = Remainder(shownPose.Rotation - pose.Rotation, 360),
                    RotationAnchor = shownPose.RotationAnchor,
                    ScaleAnchor = shownPose.ScaleAnchor
                };
                // Drops, startles and boops supply their own squash, so only the position and
                // rotation parts of the jump are carried.
                if (Mode is BuddyMode.Dropped or BuddyMode.Shocked or BuddyMode.Booped)
                {
                    inertia.ScaleX = 0;
                    inertia.ScaleY = 0;
                }
                inertiaTime = now;
            }
            else
                inertiaTime = -100;
        }
        // The shown state is updated on every call, so only the first pass of a new mode triggers
        // a carry.
        shownMode = Mode;
        shownAct = act;
        shownActTime = actTime;
        var elapsed = now - inertiaTime;
        if (elapsed < InertiaLength)
        {
            // Critically damped fade (1 + k)e^(-k): 1 at the switch, about 0.36 after 0.1 s, and
            // under 0.004 by 0.35 s.
            var k = InertiaStiffness * elapsed;
            var fade = (1 + k) * Math.Exp(-k);
            // When the new pose has no rotation or squash of its own, the fading leftover keeps
            // its old pivot instead of jumping to the default.
            if (pose.Rotation == 0 && inertia.Rotation != 0)
                pose.RotationAnchor = inertia.RotationAnchor;
            if (pose.ScaleX == 1 && pose.ScaleY == 1 && (inertia.ScaleX != 0 || inertia.ScaleY != 0))
                pose.ScaleAnchor = inertia.ScaleAnchor;
            pose.ScaleX += inertia.ScaleX * fade;
            pose.ScaleY += inertia.ScaleY * fade;
            pose.OffsetX += inertia.OffsetX * fade;
            pose.OffsetY += inertia.OffsetY * fade;
            pose.LiftCells += inertia.LiftCells * fade;
            pose.Rotation += inertia.Rotation * fade;
        }
        // Stores the final pose, inertia included, so a chained transition starts from what was
        // really on screen.
        shownPose = pose;
    }

    /// <summary>
    /// Builds the held pose from scratch for the current style; e is the time since pickup.
    /// </summary>
    BuddyPose HoldPose(double e, double now, bool blinking)
    {
        var pose = new BuddyPose();
        switch (holdStyle)
        {
            case HoldStyle.Charge:
            {
                // Charge fills over ChargeTime, and the squash follows an ease-out: held 0.75 s
                // gives charge 0.5, squash 0.75 and ScaleY 0.82.
                var charge = Math.Min(1, e / ChargeTime);
                var squash = 1 - (1 - charge) * (1 - charge);
                // The shake grows with the square of the charge, from 0.25 to 2.15.
                var shake = 0.25 + 1.9 * charge * charge;
                pose.ScaleY = 1 - 0.24 * squash;
                pose.ScaleX = 1 + 0.15 * squash;
                pose.OffsetX = Math.Sin(now * 58) * shake;
                pose.Rotation = Math.Sin(now * 43) * 1.6 * charge * charge;
                pose.Blush = charge > 0.3;
                // At full charge the pose shows he's ready to launch, which matches EndHold
                // returning Launch.
                if (charge >= 1)
                {
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                    pose.Arms = ArmStyle.High;
                    pose.ScaleY -= 0.02 * (1 + Math.Sin(e * 16));
                }
                else if (charge >= 0.5)
                {
                    pose.Eyes = EyeStyle.Closed;
                    pose.Mouth = MouthStyle.Small;
                    pose.Arms = ArmStyle.Up;
                }
                else
                {
                    pose.Eyes = EyeStyle.Squint;
                    pose.Mouth = MouthStyle.Wavy;
                }
                break;
            }
            case HoldStyle.Carry:
            {
                // Lifted to 0.9 over 0.25 s; legs only start swinging once the lift has eased
                // fully to 1.
                var lift = Ease(e / 0.25);
                pose.LiftCells = 0.9 * lift;
                pose.Legs = LegStyle.Dangle;
                pose.Arms = ArmStyle.Up;
                pose.Eyes = blinking ? EyeStyle.Closed : EyeStyle.Open;
                pose.Mouth = MouthStyle.Small;
                pose.LookY = -1;
                pose.LookX = holdLean > 0.3 ? 1 : holdLean < -0.3 ? -1 : 0;
                pose.LegSwing = CarrySwing(e, 3.2, lift >= 1);
                break;
            }
            case HoldStyle.Squirm:
            {
                var lift = Ease(e / 0.22);
                pose.LiftCells = 1.4 * lift;
                pose.Legs = LegStyle.Dangle;
                // Squirming hangs from the top: rotation and squash pivot at the top edge.
                pose.RotationAnchor = PoseAnchor.Top;
                pose.ScaleAnchor = PoseAnchor.Top;
                // He tilts opposite in sign to the grab lean, up to 8 units either way.
                var lean = -holdLean * 8;
                // Three phases: mild kicking until SquirmPanic, frantic flailing that ramps in
                // over 0.25 s, then going limp over 0.5 s after SquirmLimp.
                if (e < SquirmPanic)
                {
                    var kick = Math.Sin(e * 14);
                    pose.LegSwing = kick > 0.3 ? 1 : kick < -0.3 ? -1 : 0;
                    pose.Eyes = e < 0.3 ? EyeStyle.Surprised : blinking ? EyeStyle.Closed : EyeStyle.Open;
                    pose.Mouth = MouthStyle.Small;
                    pose.Arms = ArmStyle.Up;
                    pose.LookY = 1;
                    pose.Rotation = lean + Math.Sin(e * 9) * 5 * lift;
                }
                else if (e < SquirmLimp)
                {
                    var kick = Math.Sin(e * 26);
                    var panic = Math.Min(1, (e - SquirmPanic) / 0.25);
                    pose.LegSwing = kick > 0.2 ? 1 : kick < -0.2 ? -1 : 0;
                    pose.Eyes = EyeStyle.Squint;
                    pose.Mouth = MouthStyle.Big;
                    pose.RaiseLeft = Math.Sin(e * 13) > 0;
                    pose.RaiseRight = !pose.RaiseLeft;
                    pose.Rotation = lean + Math.Sin(e * 16) * (5 + 6 * panic);
                    pose.ScaleX = 1 + 0.04 * Math.Sin(e * 21) * panic;
                }
                else
                {
                    var limp = Ease((e - SquirmLimp) / 0.5);
                    pose.Eyes = EyeStyle.Closed;
                    pose.Mouth = MouthStyle.Wavy;
                    pose.Rotation = lean * (1 + 0.3 * limp) + Math.Sin(e * 2.2) * 3;
                    pose.ScaleY = 1 + 0.07 * limp;
                    pose.ScaleX = 1 - 0.04 * limp;
                }
                break;
            }
        }
        return pose;
    }

    /// <summary>
    /// A stomp: rises over 0.22 s to a lift of 1.3, then lands in a squash wobble that decays at
    /// e^(-7 t).
    /// </summary>
    static void StompCycle(ref BuddyPose pose, double t)
    {
        if (t < 0.22)
        {
            pose.LiftCells = Math.Sin(Ease(t / 0.22) * Math.PI / 2) * 1.3;
            pose.Arms = ArmStyle.Up;
            pose.Legs = LegStyle.Dangle;
            return;
        }
        var after = t - 0.22;
        var wobble = Math.Cos(after * InertiaStiffness) * Math.Exp(-after * 7);
        pose.ScaleY = 1 - 0.15 * wobble;
        pose.ScaleX = 1 + 0.11 * wobble;
        pose.Mouth = after < 0.3 ? MouthStyle.Big : MouthStyle.Frown;
    }

    /// <summary>
    /// Second half of the annoyed move table; side is the glare direction as ±1.
    /// </summary>
    void NewAnnoyPose(ref BuddyPose pose, AnnoyMove move, double e, double now, double jolt)
    {
        double side = annoyLook;
        switch (move)
        {
            case AnnoyMove.EyeRoll:
                pose.Eyes = EyeStyle.Open;
                pose.Mouth = MouthStyle.Wavy;
                // Eye roll: looks up from the far side across to the glare side by 0.42 s, closes
                // until 0.55 s, then glares.
                if (e < 0.14)
                {
                    pose.LookY = -1;
                    pose.LookX = -annoyLook;
                }
                else if (e < 0.28)
                {
                    pose.LookY = -1;
                    pose.LookX = 0;
                }
                else if (e < 0.42)
                {
                    pose.LookY = -1;
                    pose.LookX = annoyLook;
                }
                else if (e < 0.55)
                    pose.Eyes = EyeStyle.Closed;
                else
                    pose.Eyes = EyeStyle.Angry;
                // The tilt eases in over 0.3 s and back out from 0.45 s over 0.2 s.
                pose.Rotation = jolt - side * 3 * Ease(e / 0.3) * (1 - Ease((e - 0.45) / 0.2));
                break;
            case AnnoyMove.ChinUp:
            {
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.Small;
                pose.LookY = -1;
                var lift = Ease(e / 0.2);
                pose.Rotation = jolt + side * 6 * lift;
                pose.ScaleY = 1 + 0.03 * lift;
                break;
            }
            case AnnoyMove.Flinch:
            {
                var recoil = Math.Exp(-e * 7);
                pose.Eyes = e < 0.3 ? EyeStyle.Squint : EyeStyle.Angry;
                pose.Mouth = MouthStyle.Wavy;
                pose.Arms = e < 0.3 ? ArmStyle.Up : ArmStyle.Down;
                pose.ScaleX = 1 - 0.1 * recoil;
                pose.ScaleY = 1 - 0.08 * recoil;
                pose.OffsetX = -side * 3 * recoil;
                pose.Rotation = jolt - side * 5 * recoil;
                break;
            }
            case AnnoyMove.TurnAway:
            {
                // The turn takes 0.26 s. The width passes through zero at the halfway point, with
                // a floor of 0.12.
                var turn = Math.Min(1, e / 0.26);
                var width = Math.Abs(Math.Cos(turn * Math.PI));
                pose.ScaleX = Math.Max(0.12, turn < 1 ? width : 1);
                pose.ScaleAnchor = PoseAnchor.Center;
                // From halfway the back shows and stays shown; once turned, he only sways
                // slightly.
                if (turn >= 0.5)
                {
                    pose.Eyes = EyeStyle.Hidden;
                    pose.Mouth = MouthStyle.None;
                }
                pose.Rotation = turn >= 1 ? Math.Sin(e * 3) * 2 : jolt;
                break;
            }
            case AnnoyMove.Grumble:
                pose.Mouth = (int)(e / 0.12) % 2 == 0 ? MouthStyle.Wavy : MouthStyle.Frown;
                pose.ScaleY = 1 - 0.035 * Math.Abs(Math.Sin(e * 28));
                pose.OffsetX = Math.Sin(e * 40) * 0.8;
                pose.LookY = 1;
                break;
            case AnnoyMove.Swat:
            {
                if (e < 0.12)
                {
                    pose.Rotation = jolt - side * 4 * Ease(e / 0.12);
                    if (side > 0)
                        pose.RaiseRight = true;
                    else
                        pose.RaiseLeft = true;
                    pose.Mouth = MouthStyle.Frown;
                    break;
                }
                var after = e - 0.12;
                var swing = Math.Exp(-after * 6);
                pose.Rotation = jolt + side * 7 * swing;
                pose.OffsetX = side * 2.5 * swing;
                pose.Mouth = after < 0.2 ? MouthStyle.Big : MouthStyle.Frown;
                break;
            }
            case AnnoyMove.DoubleStomp:
                // The second stomp cycle starts at 0.38 s, in time with the second stomp sound in
                // PlayMoveSound.
                StompCycle(ref pose, e < 0.38 ? e : e - 0.38);
                break;
            case AnnoyMove.Lunge:
            {
                // Lunges in over 0.12 s, then eases back toward 45% reach.
                var reach = e < 0.12 ? Ease(e / 0.12) : 0.45 + 0.55 * Math.Exp(-(e - 0.12) * 5);
                pose.Rotation = jolt + side * 10 * reach;
                pose.OffsetX = side * 3 * reach;
                pose.ScaleY = 1 + 0.04 * reach;
                pose.Arms = ArmStyle.Up;
                pose.Mouth = e < 0.35 ? MouthStyle.Big : MouthStyle.Frown;
                break;
            }
            case AnnoyMove.Flail:
            {
                var beat = (int)(e / 0.07);
                pose.RaiseLeft = beat % 2 == 0;
                pose.RaiseRight = beat % 2 == 1;
                pose.Arms = beat % 4 < 2 ? ArmStyle.Up : ArmStyle.High;
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Big;
                pose.Rotation = jolt + Math.Sin(e * 25) * 4;
                break;
            }
            case AnnoyMove.JumpRage:
            {
                // Hops every 0.3 s. The height tires to half by 1.5 s and stays there; each
                // landing squashes for the first 15% of the next hop.
                var hop = e % 0.3 / 0.3;
                var tire = Math.Max(0.5, 1 - e / 3);
                pose.LiftCells = 4 * hop * (1 - hop) * 1.6 * tire;
                pose.Arms = ArmStyle.High;
                pose.Legs = pose.LiftCells > 0.3 ? LegStyle.Dangle : LegStyle.Stand;
                pose.LegSwing = (int)(e / 0.3) % 2 == 0 ? 1 : -1;
                if (hop < 0.15 && e > 0.15)
                {
                    var land = 1 - hop / 0.15;
                    pose.ScaleY = 1 - 0.12 * land;
                    pose.ScaleX = 1 + 0.08 * land;
                }
                pose.Mouth = MouthStyle.Big;
                pose.Fume = true;
                break;
            }
            case AnnoyMove.ShakeAll:
                pose.OffsetX = Math.Sin(e * 55) * 3;
                pose.Rotation = jolt + Math.Sin(e * 47) * 6;
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Big;
                pose.Arms = ArmStyle.Up;
                pose.Fume = true;
                break;
            case AnnoyMove.Pound:
            {
                // One pound every 0.26 s: arms up for the first half, a squash from 50% to 80%,
                // and a tilt alternating side each beat.
                var phase = e % 0.26 / 0.26;
                var beat = (int)(e / 0.26);
                pose.Arms = phase < 0.5 ? ArmStyle.High : ArmStyle.Down;
                if (phase >= 0.5 && phase < 0.8)
                {
                    var hit = 1 - (phase - 0.5) / 0.3;
                    pose.ScaleY = 1 - 0.1 * hit;
                    pose.ScaleX = 1 + 0.07 * hit;
                }
                pose.Rotation = jolt + (beat % 2 == 0 ? -3 : 3);
                pose.Mouth = phase >= 0.5 ? MouthStyle.Big : MouthStyle.Frown;
                pose.Fume = true;
                break;
            }
            case AnnoyMove.Seethe:
            {
                var breath = Math.Sin(e * 4);
                pose.Mouth = MouthStyle.None;
                pose.LookX = 0;
                pose.LookY = 1;
                pose.Fume = true;
                pose.ScaleX = 1 + 0.03 * breath;
                pose.ScaleY = 1 - 0.02 * breath;
                pose.Rotation = Math.Sin(now * 19) * 0.8;
                break;
            }
            case AnnoyMove.Swell:
            {
                var swell = Ease(e / 0.45);
                var pulse = Math.Sin(e * 14) * 0.03;
                pose.ScaleX = 1 + 0.18 * swell + pulse;
                pose.ScaleY = 1 + 0.14 * swell + pulse;
                // The swell grows from the bottom edge, so he seems to rise rather than float.
                pose.ScaleAnchor = PoseAnchor.Bottom;
                pose.Mouth = MouthStyle.None;
                pose.LookX = 0;
                pose.Fume = true;
                pose.OffsetX = Math.Sin(now * 31) * 0.9 * swell;
                break;
            }
            case AnnoyMove.Quake:
                pose.OffsetX = Math.Sin(e * 62) * 3.5;
                pose.Rotation = Math.Sin(e * 51) * 5;
                pose.LiftCells = Math.Abs(Math.Sin(e * 20)) * 0.4;
                pose.Arms = ArmStyle.High;
                pose.Eyes = EyeStyle.Squint;
                pose.Mouth = MouthStyle.Big;
                pose.Fume = true;
                break;
            case AnnoyMove.Brace:
            {
                var brace = Ease(e / 0.18);
                var strain = Math.Sin(now * 70);
                pose.ScaleY = 1 - 0.12 * brace + 0.01 * strain;
                pose.ScaleX = 1 + 0.09 * brace;
                pose.OffsetX = strain * 1.4 * brace;
                pose.Eyes = EyeStyle.Closed;
                pose.Mouth = MouthStyle.Wavy;
                pose.Arms = ArmStyle.Up;
                pose.LookX = 0;
                pose.Fume = true;
                break;
            }
        }
    }

    /// <summary>
    /// Returns the blend rate for SmoothPose, or null to show the pose raw.
    /// </summary>
    double? BlendRate(double now)
    {
        switch (Mode)
        {
            // Drags, throws and impacts follow the pointer or physics directly, so no blend.
            case BuddyMode.Dragged or BuddyMode.Thrown or BuddyMode.Impact:
                return null;
            case BuddyMode.Annoyed:
                return 16;
            case BuddyMode.Booped:
                return 34;
            case BuddyMode.Acting:
                // Quirks and the Appear, Boing and Flip acts are shown raw; other acts blend fast
                // at 34.
                if (act is not { } current || current.IsQuirk) return null;
                return current is BuddyAct.Appear or BuddyAct.Boing or BuddyAct.Flip ? null : 34;
            case BuddyMode.Held:
                // Charge holds aren't blended, which keeps their fast shake sharp; carry and
                // squirm blend at 18.
                return holdStyle != HoldStyle.Charge ? 18 : null;
            default:
                // For InertiaLength after an annoyed spell, blending continues at 16, so the
                // return from annoyance eases out. StepInterval keeps frames running over the same
                // tail.
                return now < annoyedUntil + InertiaLength ? 16 : null;
        }
    }

    void SmoothPose(ref BuddyPose pose, double now, double? rate)
    {
        // The step is capped at 0.05 s, so a long pause doesn't jump the blend; the first blended
        // frame assumes 1/60 s.
        var dt = smoothing ? Math.Min(0.05, Math.Max(0, now - smoothTime)) : 1.0 / 60;
        smoothTime = now;
        // Without a rate, the running pose snaps to the target, so the next blend starts from what
        // was last shown.
        if (rate is not { } speed)
        {
            smoothed = pose;
            smoothing = false;
            return;
        }
        smoothing = true;
        // Exponential approach: at rate 16 and 1/60 s, each frame closes about 23% of the gap.
        var k = 1 - Math.Exp(-dt * speed);
        double Mix(double from, double to) => from + (to - from) * k;
        smoothed.ScaleX = Mix(smoothed.ScaleX, pose.ScaleX);
        smoothed.ScaleY = Mix(smoothed.ScaleY, pose.ScaleY);
        smoothed.OffsetX = Mix(smoothed.OffsetX, pose.OffsetX);
        smoothed.OffsetY = Mix(smoothed.OffsetY, pose.OffsetY);
        // Lift blends at 60% of the rate, so vertical moves trail a little.
        var liftK = 1 - Math.Exp(-dt * speed * 0.6);
        smoothed.LiftCells += (pose.LiftCells - smoothed.LiftCells) * liftK;
        // The running rotation is first shifted to within 180° of the target. Going from 350 to 10
        // moves 20° forward, not 340° back.
        smoothed.Rotation = pose.Rotation - Remainder(pose.Rotation - smoothed.Rotation, 360);
        smoothed.Rotation += (pose.Rotation - smoothed.Rotation) * k;
        pose.ScaleX = smoothed.ScaleX;
        pose.ScaleY = smoothed.ScaleY;
        pose.OffsetX = smoothed.OffsetX;
        pose.OffsetY = smoothed.OffsetY;
        pose.LiftCells = smoothed.LiftCells;
        pose.Rotation = smoothed.Rotation;
    }

    /// <summary>
    /// Damped landing wobble. It starts squashed (Y = 1 - amount, X = 1 + 0.7 × amount) and swings
    /// back at 24 rad/s with e^(-10 t) decay. Example: amount 0.1 at t 0 gives (1.07, 0.9).
    /// </summary>
    static (double X, double Y) Settle(double t, double amount = 0.1)
    {
        var wobble = Math.Cos(t * 24) * Math.Exp(-t * 10);
        return (1 + amount * 0.7 * wobble, 1 - amount * wobble);
    }

    static void SetScale(ref BuddyPose pose, (double X, double Y) scale)
    {
        pose.ScaleX = scale.X;
        pose.ScaleY = scale.Y;
    }

    /// <summary>
    /// Builds the pose for an act from e, the time since it started; acts without a case leave a
    /// default pose.
    /// </summary>
    BuddyPose ActPose(BuddyAct current, double e, double now, bool blinking)
    {
        var pose = new BuddyPose();
        switch (current)
        {
            case BuddyAct.Giggle:
            {
                // The giggle's wiggle fades out linearly over 0.6 s.
                var fade = Math.Max(0, 1 - e / 0.6);
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                pose.Rotation = Math.Sin(e * 32) * 6 * fade;
                pose.ScaleY = 1 - 0.05 * Math.Abs(Math.Sin(e * 32)) * fade;
                break;
            }
            case BuddyAct.Hop:
                if (e < 0.32)
                {
                    var t = e / 0.32;
                    // The hop is airborne for 0.32 s with a parabolic lift peaking at 2.4, then
                    // settles.
                    pose.LiftCells = 4 * t * (1 - t) * 2.4;
                    pose.Arms = ArmStyle.Up;
                    pose.Legs = LegStyle.Dangle;
                    pose.Eyes = EyeStyle.Surprised;
                    pose.Mouth = MouthStyle.Small;
                    pose.ScaleY = 1.04;
                }
                else
                {
                    SetScale(ref pose, Settle(e - 0.32, 0.14));
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                }
                break;
            case BuddyAct.Wink:
                SetScale(ref pose, Settle(e, 0.1));
                pose.Eyes = e < 0.08 ? EyeStyle.Closed : EyeStyle.Wink;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                // The wink tilts to -5 over 0.12 s, holds, and returns between 0.45 and 0.6 s.
                pose.Rotation = -5 * Math.Min(1, e / 0.12) * Math.Max(0, Math.Min(1, (0.6 - e) / 0.15));
                break;
            case BuddyAct.Stretch:
                if (e < 1.1)
                {
                    var reach = Math.Min(1, e / 0.25);
                    pose.Stretch = e > 0.12;
                    pose.Arms = e > 0.08 ? ArmStyle.High : ArmStyle.Up;
                    pose.Eyes = EyeStyle.Squint;
                    pose.Mouth = MouthStyle.Small;
                    pose.ScaleY = 1 + 0.06 * reach;
                    pose.ScaleX = 1 - 0.03 * reach;
                    pose.Rotation = Math.Sin((e - 0.25) * 4) * 4 * reach;
                }
                else
                {
                    SetScale(ref pose, Settle(e - 1.1, 0.1));
                    pose.Eyes = e < 1.25 ? EyeStyle.Closed : EyeStyle.Open;
                    pose.Mouth = MouthStyle.Smile;
                }
                break;
            case BuddyAct.Yawn:
                if (e < 1.2)
                {
                    // The mouth opens and closes once over 1.2 s, widest at 0.6 s.
                    var open = Math.Sin(Math.Min(1, e / 1.2) * Math.PI);
                    pose.Eyes = open > 0.5 ? EyeStyle.Closed : EyeStyle.Squint;
                    pose.Mouth = open > 0.25 ? MouthStyle.Big : MouthStyle.Small;
                    pose.ScaleY = 1 + 0.07 * open;
                    pose.ScaleX = 1 - 0.03 * open;
                    pose.RaiseLeft = open > 0.35;
                    pose.Rotation = -3 * open;
                }
                else
                {
                    pose.Eyes = e < 1.45 ? EyeStyle.Closed : EyeStyle.Squint;
                    pose.Mouth = MouthStyle.Small;
                    pose.BodyShift = 1;
                }
                break;
            case BuddyAct.LookAround:
                pose.Mouth = MouthStyle.Small;
                if (blinking)
                    pose.Eyes = EyeStyle.Closed;
                if (e < 0.6)
                    pose.LookX = -1;
                else if (e < 0.8)
                    pose.LookX = 0;
                else if (e < 1.4)
                    pose.LookX = 1;
                else if (e < 1.95)
                {
                    pose.LookY = -1;
                    pose.Mouth = MouthStyle.None;
                }
                else
                    pose.Mouth = MouthStyle.None;
                // A tilt during the look-up phase, easing in from 1.4 s and out from 1.85 s.
                pose.Rotation = 3 * Ease((e - 1.4) / 0.12) * (1 - Ease((e - 1.85) / 0.2));
                break;
            case BuddyAct.Hum:
            {
                // Beats of 0.33 s: the smile alternates each beat, and the eyes open happily every
                // fourth beat.
                var beat = (int)(e / 0.33);
                pose.Eyes = beat % 4 == 3 ? EyeStyle.Happy : EyeStyle.Closed;
                pose.Mouth = beat % 2 == 0 ? MouthStyle.Small : MouthStyle.Smile;
                pose.BodyShift = beat % 2;
                pose.Rotation = Math.Sin(e * Math.PI / 0.66) * 4;
                pose.Blush = true;
                break;
            }
            case BuddyAct.Dance:
            {
                var beat = (int)(e / 0.28);
                var phase = e % 0.28 / 0.28;
                // The sway changes side every 0.28 s beat.
                var sway = -Math.Cos(e / 0.28 * Math.PI);
                // Raising |sway| to the 0.55 power pushes values toward ±1, so he lingers at each
                // side.
                var shaped = (sway < 0 ? -1.0 : 1.0) * Math.Pow(Math.Abs(sway), 0.55);
                var left = sway < 0;
                // Fades in over 0.15 s and out from 2.1 s over 0.2 s.
                var fade = Ease(e / 0.15) * (1 - Ease((e - 2.1) / 0.2));
                pose.RaiseLeft = left;
                pose.RaiseRight = !left;
                pose.Rotation = shaped * 7 * fade;
                pose.OffsetX = shaped * 2 * fade;
                // Every fourth beat adds a small hop and a big grin.
                pose.LiftCells = beat % 4 == 3 ? Math.Sin(phase * Math.PI) * 0.8 : 0;
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = beat % 4 == 3 ? MouthStyle.Big : MouthStyle.Smile;
                pose.Blush = true;
                break;
            }
            case BuddyAct.Sneeze:
                if (e < 0.7)
                {
                    var t = e / 0.7;
                    pose.Eyes = t > 0.4 ? EyeStyle.Closed : EyeStyle.Squint;
                    pose.Mouth = t > 0.5 ? MouthStyle.Big : MouthStyle.Small;
                    pose.ScaleY = 1 + 0.08 * t;
                    pose.Rotation = -6 * t;
                }
                else if (e < 0.86)
                {
                    pose.Eyes = EyeStyle.Closed;
                    pose.Mouth = MouthStyle.Big;
                    pose.ScaleY = 0.86;
                    pose.ScaleX = 1.08;
                    pose.Rotation = 8;
                }
                else
                {
                    SetScale(ref pose, Settle(e - 0.86, 0.12));
                    pose.Eyes = e < 1.05 ? EyeStyle.Squint : EyeStyle.Open;
                    pose.Mouth = MouthStyle.Small;
                    pose.Blush = true;
                }
                break;
            case BuddyAct.Bounce:
            {
                (double Start, double End, double Height)[] hops = [(0, 0.32, 1.4), (0.36, 0.62, 0.9), (0.66, 0.86, 0.45)];
                // Three hops of falling height (1.4, 0.9, 0.45) with short gaps where he stands,
                // then a settle after 0.86 s.
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                foreach (var hop in hops)
                {
                    if (e >= hop.Start && e < hop.End)
                    {
                        var t = (e - hop.Start) / (hop.End - hop.Start);
                        pose.LiftCells = 4 * t * (1 - t) * hop.Height;
                        pose.Legs = LegStyle.Dangle;
                        pose.Arms = ArmStyle.Up;
                    }
                }
                if (e >= 0.86)
                    SetScale(ref pose, Settle(e - 0.86, 0.1));
                break;
            }
            case BuddyAct.Nod:
                pose.Eyes = EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                pose.BodyShift = e < 0.18 || e > 0.36 && e < 0.54 ? 1 : 0;
                break;
            case BuddyAct.Shrug:
            {
                var up = e > 0.1 && e < 0.95;
                var fade = Ease((e - 0.1) / 0.12) * (1 - Ease((e - 0.85) / 0.15));
                pose.RaiseLeft = up;
                pose.RaiseRight = up;
                pose.Mouth = MouthStyle.Wavy;
                pose.Eyes = blinking && !up ? EyeStyle.Closed : EyeStyle.Open;
                pose.LookY = up ? -1 : 0;
                pose.ScaleY = 1 - 0.04 * fade;
                pose.Rotation = Math.Sin(e * 6) * 3 * fade;
                break;
            }
            case BuddyAct.Cheese:
                if (e < 0.22)
                {
                    var t = e / 0.22;
                    pose.LiftCells = 4 * t * (1 - t);
                    pose.Mouth = MouthStyle.Smile;
                }
                else
                {
                    SetScale(ref pose, Settle(e - 0.22, 0.08));
                    pose.Eyes = EyeStyle.Wink;
                    pose.Mouth = MouthStyle.Smile;
                    pose.RaiseRight = true;
                    pose.Blush = true;
                }
                break;
            case BuddyAct.Appear:
            {
                // Pops in from almost nothing with a damped overshoot: 0 at the start (floored to
                // 0.05) and about 1.01 by 0.1 s.
                var size = 1 - Math.Cos(e * 16) * Math.Exp(-e * 8);
                pose.ScaleX = Math.Max(0.05, size);
                pose.ScaleY = Math.Max(0.05, size);
                pose.Eyes = e < 0.22 ? EyeStyle.Closed : EyeStyle.Open;
                pose.Mouth = e > 0.25 ? MouthStyle.Smile : MouthStyle.None;
                break;
            }
            case BuddyAct.Reform:
                SetScale(ref pose, Settle(e, 0.16));
                // After an explosion: dizzy, with a wobble that fades by 0.6 s, then a blush.
                if (e < 0.6)
                {
                    pose.Eyes = EyeStyle.Dizzy;
                    pose.Mouth = MouthStyle.Wavy;
                    pose.Rotation = Math.Sin(e * 11) * 5 * (1 - e / 0.6);
                }
                else
                {
                    pose.Eyes = e < 0.7 ? EyeStyle.Closed : EyeStyle.Open;
                    pose.Mouth = MouthStyle.Small;
                    pose.Blush = true;
                }
                break;
            case BuddyAct.Boing:
            {
                const double rise = 0.34;
                if (e < rise)
                {
                    var t = e / rise;
                    // The stretch shrinks as he rises and is gone at the top.
                    var stretch = 0.16 * (1 - t);
                    pose.LiftCells = 4 * t * (1 - t) * 2.2;
                    pose.ScaleY = 1 + stretch;
                    pose.ScaleX = 1 - stretch * 0.6;
                    pose.Arms = ArmStyle.Up;
                    pose.Legs = LegStyle.Dangle;
                    pose.LegSwing = t < 0.5 ? 1 : -1;
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                }
                else
                {
                    SetScale(ref pose, Settle(e - rise, 0.16));
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                    pose.Blush = true;
                }
                break;
            }
            case BuddyAct.Flip:
            {
                // Airborne for 0.62 s: a full smoothstepped turn in flipDirection, with a lift
                // peaking at 4.8.
                const double air = 0.62;
                if (e < air)
                {
                    var t = e / air;
                    var eased = t * t * (3 - 2 * t);
                    pose.LiftCells = 4 * t * (1 - t) * 4.8;
                    pose.Rotation = eased * 360 * flipDirection;
                    pose.RotationAnchor = PoseAnchor.Center;
                    pose.ScaleAnchor = PoseAnchor.Center;
                    // The takeoff stretch is gone a third of the way through the flip.
                    var stretch = 0.14 * Math.Max(0, 1 - t * 3);
                    pose.ScaleY = 1 + stretch;
                    pose.ScaleX = 1 - stretch * 0.6;
                    pose.Arms = ArmStyle.High;
                    pose.Legs = LegStyle.Dangle;
                    pose.LegSwing = t < 0.5 ? 1 : -1;
                    pose.Eyes = t < 0.8 ? EyeStyle.Squint : EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Big;
                }
                else
                {
                    SetScale(ref pose, Settle(e - air, 0.18));
                    pose.Eyes = EyeStyle.Happy;
                    pose.Mouth = MouthStyle.Smile;
                    pose.Blush = true;
                    pose.Arms = e - air < 0.25 ? ArmStyle.High : ArmStyle.Down;
                }
                break;
            }
            case BuddyAct.Snuggle:
            {
                var fade = Math.Max(0, 1 - e / 0.85);
                pose.Eyes = e < 0.5 ? EyeStyle.Closed : EyeStyle.Happy;
                pose.Mouth = MouthStyle.Smile;
                pose.Blush = true;
                pose.Rotation = Math.Sin(e * 9) * 4 * fade;
                SetScale(ref pose, Settle(e, 0.06));
                break;
            }
        }
        return pose;
    }

    /// <summary>
    /// Time of the next Breath flip: the 55% mark of the current period or, if past it, the end of
    /// the period. Example: period 4.2 at now 10 is phase 0.381, so 10.71.
    /// </summary>
    static double NextBreath(double now, double period)
    {
        var phase = now % period / period;
        return now + ((phase < 0.55 ? 0.55 : 1) - phase) * period;
    }

    double NextSleepChange(double now)
    {
        // Asleep, only breathing and snores change the frame, so the next wake is whichever of
        // them comes first.
        var next = NextBreath(now, 4.2);
        if (nextSnore > now)
            next = Math.Min(next, nextSnore);
        // The 0.005 s margin lands the tick just after the boundary, not before it; 0.02 s is the
        // shortest wait.
        return Math.Max(0.02, next - now + 0.005);
    }

    /// <summary>
    /// Idle frames change only at breath flips, blink and glance edges, quirk time, sleep onset or
    /// a mood beat; the wait runs to the earliest one still in the future.
    /// </summary>
    double NextIdleChange(double now)
    {
        var next = NextBreath(now, 2.8);
        // Including lastActivity + SleepDelay means he falls asleep on time even with no other
        // event pending.
        foreach (var time in new[] { nextBlink, blinkUntil, nextLook, lookUntil, nextQuirk, lastActivity + SleepDelay })
        {
            if (time > now)
                next = Math.Min(next, time);
        }
        if (moodTier != MoodTier.Neutral && !moodStill && nextMoodBeat > now)
            next = Math.Min(next, nextMoodBeat);
        return Math.Max(0.02, next - now + 0.005);
    }

    /// <summary>Seconds until the next frame is due, or null when he needs every frame.</summary>
    double? StepInterval(double now)
    {
        // BeatFrames is recomputed on every call and is true only when the beat branch below asks
        // for every frame.
        BeatFrames = false;
        // Any of these means continuous motion: live hearts, annoyance and its blend tail, an
        // inertia fade, or a wall wobble.
        if (hearts.Count > 0) return null;
        if (now < annoyedUntil + InertiaLength) return null;
        if (now - inertiaTime < InertiaLength) return null;
        if (now - bounceTime < 0.6) return null;
        // A mood beat lasts 1.4 s; frames run continuously only when MoodLayer says the current
        // frame's beat needs smoothness.
        var beating = moodTier != MoodTier.Neutral && now - moodBeatTime < 1.4;
        if (beating && MoodLayer.BeatNeedsSmooth(frame.MoodContext, frame.Pose))
        {
            BeatFrames = MoodLayer.BeatModes.Contains(Mode);
            return null;
        }
        // Talking runs at 15 fps and Thinking at 10; sleep and idle wait for their next change.
        // Every other mode needs every frame.
        double? interval = Mode switch
        {
            BuddyMode.Talking => 1.0 / 15,
            BuddyMode.Thinking => 0.1,
            BuddyMode.Sleeping => NextSleepChange(now),
            BuddyMode.Idle => NextIdleChange(now),
            _ => null
        };
        // During a beat, waits are capped at 0.05 s, and a null interval becomes 0.05 too.
        if (beating)
            interval = Math.Min(interval ?? 0.05, 0.05);
        // A resize flicker wakes the timer at the next cell boundary. Example: growTime 0 and now
        // 0.1 is step 1, so the next cell starts at 0.14 and the wait is 0.042.
        if (interval is { } wait && Growing(now) is not null)
        {
            var nextCell = growTime + ((int)((now - growTime) / GrowStep) + 1) * GrowStep;
            return Math.Min(wait, Math.Max(0.01, nextCell - now + 0.002));
        }
        return interval;
    }

    /// <summary>
    /// Wait of the timer Schedule armed last, or null when none is pending.
    /// </summary>
    public double? PendingInterval { get; private set; }

    /// <summary>
    /// Decides how the next Tick comes: nothing while hidden, every frame through WantsFrames, or a
    /// one-shot timer.
    /// </summary>
    void Schedule(double now)
    {
        // The old timer is disposed first, so an early Tick from input doesn't leave a second
        // timer pending.
        timer?.Dispose();
        timer = null;
        PendingInterval = null;
        // Hidden, he asks for nothing; the Tick from IsVisible turning true restarts the schedule.
        if (!IsVisible)
        {
            WantsFrames = false;
            return;
        }
        if (StepInterval(now) is not { } interval)
        {
            WantsFrames = true;
            // OnWantsFrames is raised on every such Tick unless the host drives frames itself.
            if (!ExternalDrive)
                OnWantsFrames?.Invoke();
            return;
        }
        WantsFrames = false;
        // In external-drive mode the engine never arms a timer; the host decides when to Tick.
        if (ExternalDrive) return;
        PendingInterval = interval;
        // Each timer Tick calls Schedule again, so a timed chain keeps itself going until
        // something needs every frame or he is hidden.
        timer = BuddyClock.After(interval, () =>
        {
            timer = null;
            Tick();
        });
    }

    /// <summary>
    /// Pose differences stored by ApplyInertia and faded out over InertiaLength. The explicit
    /// constructor makes new PoseDelta() run the Bottom anchor initializers, which
    /// default(PoseDelta) would skip.
    /// </summary>
    record struct PoseDelta
    {
        public PoseDelta() { }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double LiftCells { get; set; }
        public double Rotation { get; set; }
        public PoseAnchor RotationAnchor { get; set; } = PoseAnchor.Bottom;
        public PoseAnchor ScaleAnchor { get; set; } = PoseAnchor.Bottom;
    }
}
