/*
 * Plays one guide topic as a timed loop against a private, silent behaviour engine. The stage
 * calls Begin once and then Step every frame. Step measures clip time, restarts the loop when it
 * runs past the topic's length, runs that topic's choreography and any flight physics, then ticks
 * the engine and raises Changed. The choreography moves a scripted cursor and fires engine calls
 * at keyframes. Drag and hold releases hand the body to a small gravity simulation that reports
 * wall and floor bounces back to the engine.
 */
using System;
using Avalonia;

namespace FenneFen;

/// <summary>A scripted run of the buddy playing out one guide topic, speaking the same
/// <see cref="BuddyEngine"/> API the live pet does, so the clips stay honest if those gestures change.
/// Each run drives a private engine with sounds and disk writes off; the spam clip starts from a fresh
/// one every loop.</summary>
public sealed class HelpDemo
{
    public HelpTopic Topic { get; }
    /// <summary>
    /// Reset swaps in a new engine, and so does every spam loop, so readers should fetch this each
    /// frame instead of keeping a reference.
    /// </summary>
    public BuddyEngine Engine { get; private set; }
    /// <summary>Where the buddy's body sits right now, relative to its resting spot.</summary>
    public Vector Offset { get; private set; }
    /// <summary>The scripted cursor this frame, or null when the clip shows none.</summary>
    public HelpPointer? Pointer { get; private set; }
    /// <summary>
    /// Only the spin clip sets this, true from 0.6 s to 0.8 s of each loop.
    /// </summary>
    public bool KeyDown { get; private set; }
    /// <summary>Whether the retro chat box is open in this clip.</summary>
    public bool Bubble { get; private set; }
    /// <summary>How many loops this run has played.</summary>
    public int Loops => loops;
    /// <summary>Raised after each step and reset, so the stage repaints.</summary>
    public event Action? Changed;

    /// <summary>Starts a demo.</summary>
    public HelpDemo(HelpTopic topic)
    {
        Topic = topic;
        Engine = MakeEngine();
    }

    /// <summary>A new engine for a run: silent and externally driven, ticked once.</summary>
    static BuddyEngine MakeEngine()
    {
        var engine = new BuddyEngine(AppSettings.Shared) { Silent = true, ExternalDrive = true };
        engine.Tick();
        return engine;
    }

    /// <summary>Marks the clip's zero, so the director can start several demos from one frame.</summary>
    public void Begin(double now) { start = now; previous = -1; lastStep = now; loops = 0; pickup = Offset; }

    /// <summary>Puts the buddy back at home, out of any fling, so a fresh take opens the same way.</summary>
    public void Reset()
    {
        // A new engine replaces the old one, so nothing the last take built up carries into the
        // next take; start and loops stay as they are until Begin.
        Engine = MakeEngine();
        Offset = default;
        Pointer = null;
        KeyDown = false;
        Bubble = false;
        flying = false;
        velocityX = 0;
        velocityY = 0;
        Changed?.Invoke();
    }

    /// <summary>Advances one frame: a finished clip restarts, the gestures fire, and the engine's own
    /// timing moves the rest.</summary>
    public void Step(double now)
    {
        // Frame time is capped at 0.05 s, so a long pause between steps cannot launch the flight
        // physics through a wall or the floor in one jump.
        var dt = Math.Min(now - lastStep, 0.05);
        lastStep = now;
        current = now - start;

        // At loop end, clip time restarts at zero and previous goes to -1, so keyframes early in
        // the new loop fire again; pickup records where the body sits now for the grab clips.
        if (current >= Topic.Loop)
        {
            loops++;
            start = now;
            current = 0;
            previous = -1;
            pickup = Offset;
            if (Topic == HelpTopic.Spam) Engine = MakeEngine();
        }

        // Order matters: the gestures fire first, then the flight moves the body, then previous
        // catches up so At sees each crossing once, then the engine ticks on the new input.
        Run(now);
        if (flying) Fly(dt);
        previous = current;
        Engine.Tick();
        Changed?.Invoke();
    }

    /// <summary>True on the frames where the clip crosses this moment, so each gesture fires once.</summary>
    private bool At(double time) => previous < time && time <= current;

    /// <summary>Eases the cursor along timed keys, smoothstepped between them so the demo reads as a
    /// hand and not a mouse.</summary>
    private Point Path(params (double Time, Point At)[] keys)
    {
        if (keys.Length == 0) return HelpLayout.Rest;
        // Before the first key the cursor holds there, and after the last key it holds at the last
        // one; a zero-length segment snaps to its end point.
        if (current <= keys[0].Time) return keys[0].At;
        for (var i = 1; i < keys.Length; i++)
        {
            var (time, at) = keys[i];
            var (fromTime, from) = keys[i - 1];
            if (current <= time)
            {
                var progress = time > fromTime ? (current - fromTime) / (time - fromTime) : 1.0;
                // Smoothstep, so the cursor starts and stops gently: progress 0.25 eases to
                // 0.25·0.25·2.5 = 0.156, and progress 0.5 stays 0.5.
                var eased = progress * progress * (3 - 2 * progress);
                return new Point(from.X + (at.X - from.X) * eased, from.Y + (at.Y - from.Y) * eased);
            }
        }
        return keys[^1].At;
    }

    /// <summary>The per-topic choreography: every gesture here is the same engine call the matching
    /// live input makes, fired on the clip's keyframes.</summary>
    private void Run(double now)
    {
        var rest = HelpLayout.Rest;
        switch (Topic)
        {
            case HelpTopic.Boop:
            {
                var head = HelpLayout.Head(Offset);
                Pointer = new HelpPointer(Path((0, rest), (0.5, head), (0.9, head), (1.4, rest)),
                    current >= 0.6 && current < 0.76);
                if (At(0.6)) Engine.Click();
                break;
            }
            case HelpTopic.Pat:
            {
                var head = HelpLayout.Head(Offset);
                if (current > 0.5 && current < 2.8)
                {
                    // The hand rubs side to side 1.4 times a second, up to 13 px each way over the
                    // head, and side passes the same −1..1 swing to the engine.
                    var side = Math.Sin((current - 0.5) * Math.PI * 2 * 1.4);
                    Pointer = new HelpPointer(new Point(head.X + side * 13, head.Y - 2));
                    // Pats are throttled to one per 0.05 s of wall time, no matter how fast frames
                    // come.
                    if (now - lastPat >= 0.05)
                    {
                        lastPat = now;
                        Engine.Pat(side, 700);
                    }
                }
                else
                {
                    var top = new Point(head.X, head.Y - 2);
                    Pointer = new HelpPointer(Path((0, rest), (0.5, top), (2.8, top), (3.3, rest)));
                }
                break;
            }
            case HelpTopic.Drag:
                RunDrag();
                break;
            case HelpTopic.Hold:
            {
                var clutch = HelpLayout.Body(pickup);
                Pointer = new HelpPointer(Path((0, rest), (0.4, clutch), (2.8, clutch), (3.3, rest)),
                    current >= 0.45 && current < 2.8);
                // The cursor presses at 0.45 s but the hold starts at 0.75 s, and release happens
                // at 2.8 s; only a Launch result throws the buddy.
                if (At(0.75)) Engine.BeginHold(0);
                if (At(2.8) && Engine.EndHold() == HoldRelease.Launch)
                {
                    // A launch goes straight up at 200 px/s with a random spin direction;
                    // hardThrow stays false, so walls only bounce it.
                    velocityX = 0;
                    velocityY = -200;
                    flipDirection = Random.Shared.Next(2) == 0 ? 1 : -1;
                    hardThrow = false;
                    flying = true;
                    flightTime = 0;
                    Engine.BeginThrow(true);
                }
                break;
            }
            case HelpTopic.Spam:
            {
                var head = HelpLayout.Head(Offset);
                var clicking = current >= 0.5 && current < 4.4;
                // Clicks come on a 0.115 s beat from 0.5 s, and the cursor looks pressed for the
                // first 0.05 s of each beat.
                var phase = (current - 0.5) % 0.115;
                Pointer = new HelpPointer(Path((0, rest), (0.45, head), (4.4, head), (4.9, rest)),
                    clicking && phase < 0.05);
                // A click fires whenever the beat count grows between frames. For example,
                // previous 0.61 gives beat 0 (0.11/0.115) and current 0.62 gives beat 1
                // (0.12/0.115), so one click. The first beat at 0.5 s goes through At instead.
                if (clicking && previous >= 0.5)
                {
                    var beat = (int)((previous - 0.5) / 0.115);
                    if ((int)((current - 0.5) / 0.115) > beat) Engine.Click();
                }
                else if (At(0.5)) Engine.Click();
                break;
            }
            case HelpTopic.Chat:
            {
                var body = HelpLayout.Body(Offset);
                var right = current >= 0.5 && current < 0.66;
                Pointer = new HelpPointer(Path((0, rest), (0.4, body), (0.8, body), (1.2, rest)), right,
                    current is >= 0.3 and < 1 ? "RIGHT-CLICK" : null);
                if (At(0.66))
                {
                    Bubble = true;
                    Engine.ChatOpen = true;
                    Engine.Greet(true);
                }
                // The chat plays thinking at 1.8 s, talking at 3.1 s, idle at 4.6 s, and closes at
                // 5.0 s.
                if (At(1.8)) Engine.ChatActivity = ChatActivity.Thinking;
                if (At(3.1)) Engine.ChatActivity = ChatActivity.Talking;
                if (At(4.6)) Engine.ChatActivity = ChatActivity.None;
                if (At(5.0))
                {
                    Bubble = false;
                    Engine.ChatOpen = false;
                }
                break;
            }
            case HelpTopic.Spin:
                Pointer = null;
                KeyDown = current >= 0.6 && current < 0.8;
                if (At(0.6)) Engine.Spin();
                break;
            case HelpTopic.Idle:
                // Every third loop (loops 2, 5, 8…) a cursor sweeps from x 8 to x 132 for the
                // buddy to follow with its eyes, and the other loops play a quirk.
                if (loops % 3 == 2)
                {
                    var x = Path((0, new Point(8, 30)), (3.0, new Point(132, 30))).X;
                    var mark = new Point(x, 30);
                    Pointer = current is > 0.1 and < 3.1 ? new HelpPointer(mark) : null;
                    var dx = mark.X - HelpLayout.Head(Offset).X;
                    // A 12 px dead zone either side of the head keeps the gaze from flickering
                    // when the cursor is nearly overhead.
                    if (current < 3.2) Engine.Watch(dx > 12 ? 1 : dx < -12 ? -1 : 0, 1);
                    if (At(3.2)) Engine.Watch(null, 0);
                }
                else
                {
                    Pointer = null;
                    if (At(0.3))
                    {
                        var quirks = BuddyActExtensions.Quirks;
                        // Only non-watch loops count here, so quirks play in order. Loops 0, 1, 3,
                        // 4, 6 map to indices 0, 1, 2, 3, 4.
                        Engine.Perform(quirks[(loops - loops / 3) % quirks.Length]);
                    }
                }
                break;
        }
    }

    /// <summary>The grab-and-fling clip: pick the buddy up, drag it, wiggle it back to the rest spot,
    /// then let go so it sails down the way a real drop does.</summary>
    private void RunDrag()
    {
        var rest = HelpLayout.Rest;
        var clutch = HelpLayout.Body(pickup);
        var wobble = new Vector(-24, -4);
        var home = new Vector(-12, -10);

        if (current < 0.5)
        {
            Pointer = new HelpPointer(Path((0, rest), (0.4, clutch)), current >= 0.45);
            return;
        }
        // Odd loops throw hard, so the clip alternates between a soft drop and a wall hit.
        if (At(0.55)) { hardThrow = loops % 2 == 1; Engine.BeginDrag(); }
        if (current < 1.3)
        {
            var before = Offset;
            // The body is pulled from where it was picked up, out to the wobble point, and back to
            // home by 1.3 s.
            var at = Path((0.55, new Point(pickup.X, pickup.Y)), (1.05, new Point(wobble.X, wobble.Y)),
                (1.3, new Point(home.X, home.Y)));
            Offset = new Vector(at.X, at.Y);
            const double FPS = 30;
            // Per-frame movement is turned into px/s as if steps came at 30 fps, then scaled into
            // the engine's drag inputs; the vector's Y is negated.
            var vx = (Offset.X - before.X) * FPS;
            var vy = (Offset.Y - before.Y) * FPS;
            Engine.DragVelocity = vx / 60 * 3;
            Engine.DragVector = new Vector(vx * 3, -vy * 3);
            Pointer = new HelpPointer(HelpLayout.Body(Offset), true);
        }
        else
        {
            if (At(1.3))
            {
                // On release the body flies right at 220 px/s, or 380 px/s on a hard throw, and up
                // at 170 px/s.
                velocityX = hardThrow ? 380 : 220;
                velocityY = -170;
                flipDirection = 1;
                flying = true;
                flightTime = 0;
                Engine.BeginThrow(false);
            }
            var gone = HelpLayout.Body(home);
            // The hand stays where it let go until 1.7 s, then eases back to rest by 2.2 s.
            Pointer = new HelpPointer(Path((1.3, gone), (1.7, gone), (2.2, rest)));
        }
    }

    /// <summary>One physics step of the throw with gravity, side walls and floor bounces; a hard throw
    /// also hits the wall it reaches.</summary>
    private void Fly(double dt)
    {
        flightTime += dt;
        // Gravity adds 900 px/s² downward, since positive Y points down.
        velocityY += 900 * dt;
        var x = Offset.X + velocityX * dt;
        var y = Offset.Y + velocityY * dt;
        const double BOUND = 28.0;

        // The walls stand 28 px either side of home. A hit clamps the body, reports a force of 2.6
        // × horizontal speed, and reverses at half speed; a hard throw also calls HitWall once.
        if (x > BOUND || x < -BOUND)
        {
            var side = x > BOUND ? WallSide.Right : WallSide.Left;
            x = Math.Max(-BOUND, Math.Min(BOUND, x));
            var force = Math.Abs(velocityX) * 2.6;
            Engine.Bounce(side, force);
            if (hardThrow) { Engine.HitWall(side); hardThrow = false; }
            velocityX = -velocityX * 0.5;
        }
        if (y >= 0 && velocityY > 0)
        {
            y = 0;
            // Only a fall faster than 160 px/s bounces. For example, 400 px/s reports a force of
            // 1040 and rebounds at 120 px/s with horizontal speed cut to 60%. Anything slower
            // lands and ends the throw.
            if (velocityY > 160)
            {
                Engine.Bounce(WallSide.Bottom, velocityY * 2.6);
                velocityY = -velocityY * 0.3;
                velocityX *= 0.6;
            }
            else
            {
                flying = false;
                velocityX = 0;
                velocityY = 0;
                Offset = new Vector(x, y);
                Engine.UpdateFlight(0);
                Engine.EndThrow(true);
                return;
            }
        }
        Offset = new Vector(x, y);
        var progress = Math.Min(1.0, flightTime / 0.6);
        // The value passed to UpdateFlight eases from 0 to 360 × flipDirection over the first 0.6
        // s of flight, then holds.
        Engine.UpdateFlight(360 * flipDirection * progress * progress * (3 - 2 * progress));
    }

    private double start;
    private double current;
    private double lastStep;
    private int loops;
    private double lastPat;
    private double velocityX;
    private double velocityY;
    private bool flying;
    private double flightTime;
    private bool hardThrow;
    /// <summary>
    /// Starting at -1 lets the first frame fire every keyframe between the clip's start and its
    /// current time.
    /// </summary>
    private double previous = -1;
    private double flipDirection = 1;
    /// <summary>
    /// Where the body sat when the loop began; the hold and drag clips grab and pull from here.
    /// </summary>
    private Vector pickup;
}
