/*
 * Callers read time through Now, schedule one-shot work through After, and draw randomness through
 * Uniform, Below, Coin, Shuffled and Element. All of those helpers call the Random property, so
 * replacing Now, After and Random makes every timing and random outcome repeatable. By default Now
 * reads a Stopwatch and After uses an Avalonia dispatcher timer.
 */
using System.Diagnostics;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The app's three process-level dependencies — the monotonic clock, a cancelable timer,
/// and randomness — in one place, so the rest of the code never reads wall time, sleeps,
/// or reaches for <c>new Random()</c> directly. Every member is a public settable
/// property (<see cref="Now"/>, <see cref="After"/>, <see cref="Random"/>): production
/// leaves the defaults; a test assigns deterministic stands-ins to drive timing and
/// randomized outcomes step by step. The one exception is <see cref="Uniform(double, double)"/> and the
/// other sampling helpers below — layered on <see cref="Random"/>, so a test that fixes
/// that one property controls them too.
/// </summary>
public static class BuddyClock
{
    /// <summary>Elapsed-time read; a monotonic clock in production.</summary>
    public static Func<double> Now { get; set; } = DefaultNow;

    /// <summary>Runs <c>action</c> once after <c>seconds</c> have passed; dispose the
    /// result to cancel it entirely.</summary>
    public static Func<double, Action, IDisposable> After { get; set; } = DefaultAfter;

    /// <summary>A uniform sampled from <c>[lower, upper)</c> — the one primitive every
    /// timing and geometry band in this app is built out of.</summary>
    public static double Uniform(double lower, double upper) => lower + Random.NextDouble() * (upper - lower);

    /// <summary>Tuple overload, for the named ranges (<c>D</c>, <c>WanderWait</c>, ...).</summary>
    public static double Uniform((double Lower, double Upper) range) => Uniform(range.Lower, range.Upper);

    /// <summary>A uniform index in <c>[0, count)</c>.</summary>
    public static int Below(int count) => Random.Next(count);

    /// <summary>A fair coin.</summary>
    public static bool Coin() => Random.Next(2) == 0;

    /// <summary>A shuffled copy, Fisher-Yates — the caller's sequence is never reordered
    /// in place.</summary>
    public static List<T> Shuffled<T>(IEnumerable<T> items)
    {
        // Copies first so the in-place swaps below never touch the caller's sequence.
        List<T> copy = [.. items];
        // An empty or one-item input skips the loop and returns a copy with the same contents.
        for (int index = copy.Count - 1; index > 0; index--)
        {
            // Next(index + 1) can return index itself, which lets an item stay put. With three
            // items, index 2 picks from 0..2 and index 1 from 0..1, and index 0 needs no swap, so
            // each of the six orders is equally likely.
            int other = Random.Next(index + 1);
            (copy[index], copy[other]) = (copy[other], copy[index]);
        }
        return copy;
    }

    /// <summary>Uniform pick from a non-empty fixed set, inline values or a prebuilt list
    /// alike; null for an empty one.</summary>
    public static T? Element<T>(IReadOnlyList<T> items) where T : struct =>
        items.Count > 0 ? items[Random.Next(items.Count)] : null;

    /// <summary>Any <see cref="Random"/> instance works — the default is its
    /// thread-safe shared one, so it is fine to swap in there too.</summary>
    public static Random Random { get; set; } = Random.Shared;

    /// <summary>
    /// Starts when the class's static fields initialize, so Now counts from then rather than from
    /// process start.
    /// </summary>
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();

    // Offset by 1000 so the very first reading is positive — the animation timeline
    // treats 0 as "nothing happening".
    private static double DefaultNow() => Uptime.Elapsed.TotalSeconds + 1000;

    /// <summary>
    /// Delays of zero or less are raised to one millisecond, so After(0, a) or After(-2, a) still
    /// runs a later on the Avalonia dispatcher rather than inline. Disposing the returned handle
    /// stops the timer before it fires.
    /// </summary>
    private static IDisposable DefaultAfter(double seconds, Action action) =>
        DispatcherTimer.RunOnce(action, TimeSpan.FromSeconds(Math.Max(0.001, seconds)));
}

/// <summary>Seconds on the monotonic clock that window and scroll animations measure against;
/// unlike BuddyClock.Now, tests cannot swap it.</summary>
public static class ReferenceClock
{
    private static readonly System.Diagnostics.Stopwatch Started = System.Diagnostics.Stopwatch.StartNew();

    public static double Seconds => Started.Elapsed.TotalSeconds;
}
