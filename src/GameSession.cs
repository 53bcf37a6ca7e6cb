/*
 * Runs one mini-game from start to game over, with hooks that subclasses override for setup,
 * per-frame updates, input and cleanup. Begin resets the round and calls SetUp, then a 60 Hz
 * DispatcherTimer drives Tick, which clamps the frame step, calls Update and asks for a redraw
 * through Notify. Finish records the score and schedules delayed reward sounds, which a round
 * counter cancels if a new round starts first. Key and pointer input reach the game hooks only
 * while playing; otherwise Space or Return restarts and Left or Right picks a difficulty mode
 * stored in Defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Styling;

namespace FenneFen;

public class GameSession : Observable
{
    public Guid Id { get; } = Guid.NewGuid();
    public MiniGame Game { get; }
    public GamePhase Phase => phase;
    public GameResult? Result { get; private set; }
    public int Score { get; set; }
    public double Elapsed { get; set; }

    public Size Arena { get; set; } = new(640, 440);
    public HashSet<GameKey> Held { get; set; } = new();
    public Point? Pointer { get; set; }

    public double Cell { get; set; } = 6;
    public Point FenneFenStart { get; set; } = new(320, 400);
    public Rect? ScreenFrame { get; set; }
    public List<Rect> WindowRects { get; set; } = new();

    public Func<Point?> PointerProvider { get; set; }
    public Action<GamePhase> OnPhaseChange { get; set; }
    public HashSet<Achievement> Earned { get; set; } = new();

    public virtual bool WantsRedraw => true;
    public virtual int? FrameKey => null;
    public bool IsPaused => paused;

    public event Action<bool> CursorHiddenChanged;
    public bool CursorHidden => cursorHidden;

    GamePhase phase;
    /// <summary>
    /// Not null only while the loop is running and not paused.
    /// </summary>
    DispatcherTimer timer;
    double lastTick;
    double overAt;
    /// <summary>
    /// Incremented by Begin and ShutDown. A reward sound scheduled by Finish captures this value
    /// and plays only if it is unchanged and the phase is still Over.
    /// </summary>
    int round;
    int? lastFrameKey;
    bool paused;
    /// <summary>
    /// Records whether the loop should run, so Resume can restart it after Pause has dropped the
    /// timer.
    /// </summary>
    bool wantsLoop;
    /// <summary>
    /// Keys currently down as reported by RouteKey, used to drop repeated key-down events. Held is
    /// the set the game reads.
    /// </summary>
    HashSet<GameKey> pressed = new();
    bool cursorHidden;
    static readonly double TicksPerSecond = Stopwatch.Frequency;
    /// <summary>
    /// Seconds on the monotonic Stopwatch clock, used for frame steps and the restart delay.
    /// </summary>
    public static double Uptime => Stopwatch.GetTimestamp() / TicksPerSecond;

    public GameSession(MiniGame game)
    {
        Game = game;
    }

    public virtual Look Look => GameProgress.Shared.ShownLook;

    public virtual string Status => null;
    public virtual string PowerHint => null;

    public virtual bool ShowsScore => true;
    public virtual bool WantsText => false;
    public virtual bool HidesCursor => false;
    public virtual bool CatchesAllClicks => false;

    public virtual string[] Modes => Array.Empty<string>();
    /// <summary>
    /// The middle mode: 3 modes gives index 1, 4 modes gives 2, and no modes gives 0.
    /// </summary>
    public virtual int DefaultMode => Modes.Length / 2;
    string ModeKey => "game.mode." + Game.RawValue;
    public int ModeIndex
    {
        get
        {
            var modes = Modes;
            if (modes.Length == 0) return 0;
            var store = Defaults.Standard;
            var stored = store.Has(ModeKey) ? store.Int(ModeKey, DefaultMode) : DefaultMode;
            // A stored value out of range is clamped. With 3 modes, a stored 5 becomes 2 and a
            // stored -1 becomes 0.
            return Math.Min(Math.Max(0, stored), modes.Length - 1);
        }
    }
    public void PickMode(int index)
    {
        // Rejects out-of-range indexes without wrapping, so pressing Left at mode 0 asks for -1
        // and nothing happens.
        if (phase == GamePhase.Playing || index < 0 || index >= Modes.Length || index == ModeIndex) return;
        Defaults.Standard.Set(ModeKey, index);
        SoundPlayer.Shared.Play(GameSound.Select);
        MarkChanged();
    }

    public virtual bool NeedsLoop => true;
    public virtual string OverTitle => "Game Over";
    public virtual string OverDetail => null;
    public virtual GameMeter? Meter => null;
    public virtual bool BoardShowsScore => false;
    public virtual string ScoreText => Formatted(Score) + " " + Game.ScoreUnitFor(Score);

    /// <summary>
    /// Adds thousands separators, for example 12345 gives "12,345".
    /// </summary>
    public static string Formatted(int number) => number.ToString("N0", CultureInfo.InvariantCulture);

    public virtual Control Board() => new ComingSoonBoard(Game);

    public virtual void Prepare() { }
    public virtual void SetUp() { }
    public virtual void Update(double dt) { }
    public virtual void KeyDown(GameKey key) { }
    public virtual void KeyUp(GameKey key) { }
    public virtual void Press(Point point) { }
    public virtual void Drag(Point point) { }
    public virtual void Release(Point point) { }
    public virtual void CleanUp() { }

    public void Begin()
    {
        if (phase == GamePhase.Playing) return;
        // Stops a loop left over from a previous round before the state is reset.
        StopLoop();
        // Bumping the round cancels reward sounds still pending from the last Finish.
        round++;
        Score = 0;
        Elapsed = 0;
        Result = null;
        Earned = new HashSet<Achievement>();
        Held = new HashSet<GameKey>();
        lastFrameKey = null;
        // SetUp runs while the phase is still not Playing, before the loop starts.
        SetUp();
        phase = GamePhase.Playing;
        if (HidesCursor && !cursorHidden)
        {
            cursorHidden = true;
            CursorHiddenChanged?.Invoke(true);
        }
        if (NeedsLoop) StartLoop();
        OnPhaseChange?.Invoke(GamePhase.Playing);
        MarkChanged();
    }

    public void Finish()
    {
        if (phase != GamePhase.Playing) return;
        StopLoop();
        ShowCursor();
        phase = GamePhase.Over;
        // HandleKey uses this time to ignore restart keys for 0.6 s after game over.
        overAt = Uptime;
        var token = round;
        var award = GameProgress.Shared.Record(Game, Score, Earned);
        Result = award;
        if (award.Coins > 0)
            DispatcherTimer.RunOnce(() => { if (round == token && phase == GamePhase.Over) SoundPlayer.Shared.Play(GameSound.Coin); }, TimeSpan.FromSeconds(1.15));
        if (award.Unlocked.Count > 0)
            DispatcherTimer.RunOnce(() => { if (round == token && phase == GamePhase.Over) SoundPlayer.Shared.Play(GameSound.Achievement); }, TimeSpan.FromSeconds(1.5));
        OnPhaseChange?.Invoke(GamePhase.Over);
        MarkChanged();
    }

    public void ShutDown()
    {
        // Cancels pending reward sounds but leaves the phase unchanged.
        round++;
        StopLoop();
        ShowCursor();
        CleanUp();
    }

    public void MarkChanged()
    {
        Notify();
    }

    public void RouteKey(GameKey key, bool down)
    {
        // A second key-down for a key already down is dropped, so held keys do not repeat. A
        // key-up always passes through.
        if (down && !pressed.Add(key)) return;
        if (!down) pressed.Remove(key);
        HandleKey(key, down);
    }

    public void ReleaseKeys()
    {
        pressed.Clear();
        // Iterates over a copy because HandleKey removes each key from Held.
        foreach (var key in Held.ToList()) HandleKey(key, false);
    }

    public void HandleKey(GameKey key, bool down)
    {
        if (down) Held.Add(key); else Held.Remove(key);
        if (phase == GamePhase.Playing)
        {
            if (down) KeyDown(key); else KeyUp(key);
            // Without a loop, Tick never requests a redraw, so input has to request one.
            if (!NeedsLoop) MarkChanged();
        }
        else
        {
            // From Idle the key starts at once. From Over it starts only once more than 0.6 s have
            // passed since Finish.
            if (down && (key == GameKey.Space || key == GameKey.ReturnKey) && (phase == GamePhase.Idle || Uptime - overAt > 0.6))
                Begin();
            if (down && phase == GamePhase.Idle && Modes.Length > 0 && (key == GameKey.Left || key == GameKey.Right))
                PickMode(ModeIndex + (key == GameKey.Left ? -1 : 1));
        }
    }

    public void PointerDown(Point point)
    {
        Pointer = point;
        if (phase != GamePhase.Playing) return;
        Press(point);
        if (!NeedsLoop) MarkChanged();
    }

    public void PointerDragged(Point point)
    {
        Pointer = point;
        if (phase != GamePhase.Playing) return;
        Drag(point);
    }

    public void PointerUp(Point point)
    {
        Pointer = point;
        if (phase != GamePhase.Playing) return;
        Release(point);
        if (!NeedsLoop) MarkChanged();
    }

    public void StartLoop()
    {
        wantsLoop = true;
        // wantsLoop is set even while paused, so Resume starts the timer later.
        if (timer != null || paused) return;
        // Resets the tick base so the first frame step does not include the idle time.
        lastTick = Uptime;
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 60.0), DispatcherPriority.Render, (_, _) => Tick());
        timer.Start();
    }

    public void StopLoop()
    {
        wantsLoop = false;
        timer?.Stop();
        timer = null;
    }

    /// <summary>
    /// Drops the timer but keeps wantsLoop, so Resume can restart the loop. The cursor is shown
    /// while paused.
    /// </summary>
    public void Pause()
    {
        if (paused) return;
        paused = true;
        timer?.Stop();
        timer = null;
        ShowCursor();
    }

    public void Resume()
    {
        if (!paused) return;
        paused = false;
        // Hides the cursor again only if the game is still being played.
        if (phase == GamePhase.Playing && HidesCursor && !cursorHidden)
        {
            cursorHidden = true;
            CursorHiddenChanged?.Invoke(true);
        }
        if (wantsLoop) StartLoop();
    }

    public void Tick(double? at = null)
    {
        var now = at ?? Uptime;
        // The frame step is capped at 1/30 s. After a 0.5 s stall, Update receives 0.0333 rather
        // than 0.5.
        var dt = Math.Min(now - lastTick, 1.0 / 30.0);
        lastTick = now;
        // The pointer is polled even when not playing, so boards can still follow it.
        if (PointerProvider != null) Pointer = PointerProvider();
        if (phase != GamePhase.Playing) return;
        Elapsed += dt;
        Update(dt);
        if (!WantsRedraw) return;
        var key = FrameKey;
        // If FrameKey is unchanged from the last frame, the redraw is skipped. A null key always
        // redraws.
        if (key != null && key == lastFrameKey) return;
        lastFrameKey = key;
        MarkChanged();
    }

    void ShowCursor()
    {
        if (!cursorHidden) return;
        cursorHidden = false;
        CursorHiddenChanged?.Invoke(false);
    }

    public static string Clock(double seconds)
    {
        // Rounds up and floors at zero. For example 61.2 s becomes 62 and shows "1:02", and -3
        // shows "0:00".
        var whole = Math.Max(0, (int)Math.Ceiling(seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }
}
