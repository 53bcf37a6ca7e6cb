/*
 * Keeps generated sample buffers in a string-keyed dictionary and sends generation, playback and
 * stopping through one chain of continuations, so each job starts only after the previous one has
 * finished. Prepare warms the cache. Play counts the request, then generates or reuses the buffer
 * and hands it to the desktop player. Stop halts the cached buffers under a key prefix. One lock
 * guards both the dictionary and the tail of the chain, and Idle exposes that tail so callers can
 * await the work queued so far.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace FenneFen;

/// <summary>
/// Caches generated PCM buffers by key and runs every generation and playback
/// request on one ordered background queue, off the UI and physics threads.
/// </summary>
internal sealed class SoundBank
{
    /// <summary>
    /// Guards pools and tail; requested is updated outside it through Interlocked.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, float[]> pools = [];
    /// <summary>
    /// The last task in the chain; each Enqueue replaces it with a continuation of itself.
    /// </summary>
    private Task tail = Task.CompletedTask;
    private int requested;

    /// <summary>Requests seen since launch, including ones skipped for silence.</summary>
    internal int Requested => Volatile.Read(ref requested);

    /// <summary>Completes after every queued generation and playback request.</summary>
    internal Task Idle
    {
        // Returns the tail at the moment of reading, so work enqueued afterwards is not covered by
        // the returned task.
        get
        {
            lock (gate)
                return tail;
        }
    }

    /// <summary>
    /// True only after a generator has finished and stored its buffer; a generation still running
    /// reports false.
    /// </summary>
    internal bool IsCached(string key)
    {
        lock (gate)
            return pools.ContainsKey(key);
    }

    /// <summary>
    /// Prepare neither counts a request nor checks CanPlaySound, so buffers can be generated while
    /// sound is off.
    /// </summary>
    public void Prepare(string key, Func<float[]> make) => Enqueue(() => Pool(key, make));

    public void Play(string key, float volume, Func<float[]> make)
    {
        Interlocked.Increment(ref requested);
        // Checked here to avoid queuing anything, and again inside the job, because sound can be
        // turned off while earlier work is still ahead in the queue.
        if (!AppEnvironment.CanPlaySound)
            return;
        Enqueue(() =>
        {
            var pcm = Pool(key, make);
            // An empty buffer is cached like any other, so a generator that returns nothing is not
            // called again for that key.
            if (pcm.Length == 0)
                return;
            if (!AppEnvironment.CanPlaySound)
                return;
            // The player is told 44,100 samples per second, so the buffers that make returns need
            // to be at that rate.
            Desktop.Current.PlayPcm(pcm, 44_100, volume);
        });
    }

    /// <summary>
    /// Stop waits in the queue behind pending plays, so a play requested earlier starts before it
    /// is stopped. Only cached buffers are reached, and the match is ordinal, so the prefix "jump"
    /// stops both "jump" and "jump2".
    /// </summary>
    public void Stop(string prefix)
    {
        Enqueue(() =>
        {
            foreach (var pcm in Buffers(prefix))
                Desktop.Current.StopPcm(pcm);
        });
    }

    /// <summary>Snapshot of cached buffers whose key starts with the prefix.</summary>
    internal float[][] Buffers(string prefix)
    {
        // The array is built under the lock so the caller can iterate it without holding gate; the
        // buffers inside are the cached arrays themselves.
        lock (gate)
            return [.. pools.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(pair => pair.Value)];
    }

    private void Enqueue(Action work)
    {
        lock (gate)
        {
            // TaskScheduler.Default runs the work on the thread pool rather than the caller's
            // context, and TaskContinuationOptions.None runs it whatever state the previous task
            // ended in.
            tail = tail.ContinueWith(_ =>
            {
                // Swallowing errors keeps every task in the chain completing normally, so awaiting
                // Idle does not throw because one generation or playback failed.
                try { work(); } catch { }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The lock is released while make runs, so IsCached, Buffers and Idle are not blocked during
    /// generation. Pool is called only from queued jobs, which run one at a time, so a second
    /// request for the same key finds the first one's result.
    /// </summary>
    private float[] Pool(string key, Func<float[]> make)
    {
        lock (gate)
        {
            if (pools.TryGetValue(key, out var cached))
                return cached;
        }
        var value = make();
        lock (gate)
            pools[key] = value;
        return value;
    }
}

/// <summary>
/// Id, title, detail, symbol and default state of each sound setting.
/// </summary>
public static class SoundEffectExtensions
{
    /// <summary>
    /// Instance members readable on any SoundEffect value, such as effect.Title.
    /// </summary>
    extension(SoundEffect effect)
    {
        public string RawValue => PortKit.RawName(effect);

        // Id is the same string as RawValue, the name PortKit produces.
        public string Id => effect.RawValue;

        // Any member without its own arm falls to the last one; Detail and Symbol use the same
        // fallback pattern.
        public string Title => effect switch
        {
            SoundEffect.Boop => "Boop",
            SoundEffect.Grumpy => "Grumpy Hmph",
            SoundEffect.Hearts => "Heart Sparkles",
            SoundEffect.Spin => "Happy Spin",
            SoundEffect.Greet => "Hello",
            SoundEffect.Whoosh => "Throw Whoosh",
            SoundEffect.Bonk => "Wall Bonk",
            SoundEffect.Squish => "Landing",
            SoundEffect.Startle => "Startle",
            SoundEffect.Snore => "Snoring",
            SoundEffect.Babble => "Talking Babble",
            SoundEffect.Send => "Message Sent",
            SoundEffect.Blink => "Blink",
            SoundEffect.Grow => "Grow",
            SoundEffect.Shrink => "Shrink",
            SoundEffect.Giggle => "Giggle",
            SoundEffect.Yawn => "Yawn",
            SoundEffect.Sneeze => "Sneeze",
            SoundEffect.Hum => "Humming",
            SoundEffect.Camera => "Camera Click",
            SoundEffect.Pop => "Pop In",
            SoundEffect.Stomp => "Angry Stomp",
            SoundEffect.Steam => "Steam",
            SoundEffect.Explode => "Kaboom",
            SoundEffect.Rebuild => "Rebuild",
            SoundEffect.Squeeze => "Squeeze",
            SoundEffect.Launch => "Boing & Launch",
            _ => "Game Sounds",
        };

        // The Squeeze text is rebuilt from PetName.Current on every read, so it follows a rename
        // the next time it is shown.
        public string Detail => effect switch
        {
            SoundEffect.Boop => "A little bip when you click",
            SoundEffect.Grumpy => "A buzzy grumble when annoyed",
            SoundEffect.Hearts => "Twinkles as hearts float up",
            SoundEffect.Spin => "A rising arpeggio as it spins",
            SoundEffect.Greet => "A cheerful hi when chat opens",
            SoundEffect.Whoosh => "Swooshes when you throw it",
            SoundEffect.Bonk => "A thunk when it hits a wall",
            SoundEffect.Squish => "A soft bump when it lands",
            SoundEffect.Startle => "A yelp when clicked awake",
            SoundEffect.Snore => "Quiet snores while it sleeps",
            SoundEffect.Babble => "Soft blips as it replies in chat",
            SoundEffect.Send => "A pop when you send a message",
            SoundEffect.Blink => "A tiny tick when it blinks",
            SoundEffect.Grow => "A climbing jingle when it gets bigger",
            SoundEffect.Shrink => "A tumbling jingle when it gets smaller",
            SoundEffect.Giggle => "A little hehe when a click tickles",
            SoundEffect.Yawn => "A sleepy sigh when it yawns",
            SoundEffect.Sneeze => "Ah... choo!",
            SoundEffect.Hum => "A tiny tune when it hums or dances",
            SoundEffect.Camera => "A shutter click when it poses for a screenshot",
            SoundEffect.Pop => "A soft pop when it appears",
            SoundEffect.Stomp => "A thump when it stomps in a huff",
            SoundEffect.Steam => "A hiss when it's steaming mad",
            SoundEffect.Explode => "A pixel boom when you push it too far",
            SoundEffect.Rebuild => "A sparkly rise as the pieces fly back",
            SoundEffect.Squeeze => "Squeaks as you hold " + PetName.Current + " and it charges up",
            SoundEffect.Launch => "A springy boing when you let go",
            _ => "Jumps, coins, and blips in mini games",
        };

        public string Symbol => effect switch
        {
            SoundEffect.Boop => "hand.point.up.left",
            SoundEffect.Grumpy => "flame",
            SoundEffect.Hearts => "heart",
            SoundEffect.Spin => "arrow.triangle.2.circlepath",
            SoundEffect.Greet => "hand.wave",
            SoundEffect.Whoosh => "wind",
            SoundEffect.Bonk => "burst",
            SoundEffect.Squish => "arrow.down.to.line",
            SoundEffect.Startle => "exclamationmark.bubble",
            SoundEffect.Snore => "moon.zzz",
            SoundEffect.Babble => "bubble.left.and.text.bubble.right",
            SoundEffect.Send => "paperplane",
            SoundEffect.Blink => "eye",
            SoundEffect.Grow => "arrow.up.forward.and.arrow.down.backward",
            SoundEffect.Shrink => "arrow.down.backward.and.arrow.up.forward",
            SoundEffect.Giggle => "face.smiling",
            SoundEffect.Yawn => "mouth",
            SoundEffect.Sneeze => "allergens",
            SoundEffect.Hum => "music.note",
            SoundEffect.Camera => "camera",
            SoundEffect.Pop => "sparkle",
            SoundEffect.Stomp => "shoeprints.fill",
            SoundEffect.Steam => "cloud.fill",
            SoundEffect.Explode => "burst.fill",
            SoundEffect.Rebuild => "square.grid.3x3.fill",
            SoundEffect.Squeeze => "hand.tap",
            SoundEffect.Launch => "arrow.up.circle",
            _ => "gamecontroller",
        };

        /// <summary>Every sound starts on except the blink tick and snoring.</summary>
        public bool DefaultOn => effect != SoundEffect.Blink && effect != SoundEffect.Snore;
    }

    /// <summary>
    /// Static members called on the type itself, as SoundEffect.FromRaw and SoundEffect.AllCases.
    /// </summary>
    extension(SoundEffect)
    {
        // This is the inverse of RawValue through PortKit, and its result is nullable.
        public static SoundEffect? FromRaw(string raw) => PortKit.FromRawName<SoundEffect>(raw);

        // Enum.GetValues allocates a fresh array on every read, ordered by the underlying values.
        public static SoundEffect[] AllCases => Enum.GetValues<SoundEffect>();
    }
}
