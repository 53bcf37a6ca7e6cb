/*
 * Turns each sound effect or game sound into a list of tone recipes and renders them into mono
 * float samples, which are passed to a SoundBank together with the user's volume. Public Play
 * methods first check the master sound switch and per-effect flags. PlayNow and PlayGame then pick
 * or clamp a variant, build a string key from the sound and variant, and hand the bank a callback
 * that renders the samples. Tones and GameTones describe each sound as timed tones, and Wav mixes
 * those tones at 44,100 samples per second. The only state held between calls is the per-effect
 * last-play time used for cooldowns. The static Samples methods render the same audio without
 * settings, cooldowns or the bank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>
/// Public sound API: settings are consulted at play time, effect cooldowns keep
/// repeats quiet, and synthesized samples are handed to SoundBank for playback.
/// </summary>
public sealed class SoundPlayer
{
    public static SoundPlayer Shared { get; } = new();
    public const int SampleRate = 44100;
    /// <summary>
    /// Holds the same value as SampleRate, but as a double so that divisions such as i / Rate in
    /// Wav stay floating-point. Change both together.
    /// </summary>
    private const double Rate = 44100.0;

    /// <summary>
    /// This is read through AppSettings.Shared on every use, so a settings change applies to the
    /// next sound played.
    /// </summary>
    private AppSettings Settings => AppSettings.Shared;
    private readonly SoundBank bank = new();
    /// <summary>
    /// Maps each effect to the time it last played, in seconds from Environment.TickCount64. It is
    /// written by every PlayNow call that is not skipped by a cooldown.
    /// </summary>
    private readonly Dictionary<SoundEffect, double> lastPlayed = [];
    internal SoundBank Bank => bank;

    /// <summary>
    /// Uses the same Key format as PlayNow, so whatever Prepare does lands on the entry that a
    /// later play of Boop variant 0 looks up.
    /// </summary>
    public void WarmUp() => bank.Prepare(Key(SoundEffect.Boop, 0), () => Wav(Tones(SoundEffect.Boop, 0)));

    /// <summary>
    /// Plays only when both the master switch and this effect's own flag are on. minimumGap is in
    /// seconds, and 0 turns the cooldown off.
    /// </summary>
    public void Play(SoundEffect effect, int? variant = null, double minimumGap = 0)
    {
        if (Settings.SoundsOn && Settings.IsSoundOn(effect)) PlayNow(effect, variant, minimumGap);
    }

    /// <summary>
    /// Ignores all settings so the user can hear a sound while it is switched off. The Games
    /// category has no tones of its own, so the preview plays Coin variant 0.
    /// </summary>
    public void Preview(SoundEffect effect)
    {
        if (effect == SoundEffect.Games) PlayGame(GameSound.Coin, 0);
        else PlayNow(effect, null, 0);
    }

    public void Play(GameSound sound, int variant = 0)
    {
        if (Settings.SoundsOn && Settings.IsSoundOn(SoundEffect.Games)) PlayGame(sound, variant);
    }

    /// <summary>
    /// Needs three flags to be on: the master switch, the Games category and the effect itself.
    /// </summary>
    public void PlayInGame(SoundEffect effect, int? variant = null)
    {
        if (Settings.SoundsOn && Settings.IsSoundOn(SoundEffect.Games) && Settings.IsSoundOn(effect)) PlayNow(effect, variant, 0);
    }

    /// <summary>
    /// Passes the part that every key built by PlayGame for this sound shares, leaving off the
    /// variant number.
    /// </summary>
    public void Stop(GameSound sound) => bank.Stop($"game-{sound.RawValue}-");

    private void PlayGame(GameSound sound, int variant)
    {
        // Clamps the variant to 0..7, the eight entries of the scale array in GameTones, so 9
        // becomes 7 and -2 becomes 0. Sounds that ignore the variant still get a separate key for
        // each variant, but the audio is the same.
        int chosen = Math.Max(0, Math.Min(7, variant));
        bank.Play($"game-{sound.RawValue}-{chosen}", (float)Settings.SoundVolume,
            () => Wav(GameTones(sound, chosen)));
    }

    /// <summary>
    /// Renders without touching settings, cooldowns or the bank. Out-of-range variants are clamped,
    /// so Hearts with variant 9 becomes 4.
    /// </summary>
    public static float[] Samples(SoundEffect effect, int variant)
    {
        int chosen = Math.Min(Math.Max(0, variant), VariantCount(effect) - 1);
        return Wav(Tones(effect, chosen));
    }

    public static float[] Samples(GameSound sound, int variant = 0)
    {
        int chosen = Math.Max(0, Math.Min(7, variant));
        return Wav(GameTones(sound, chosen));
    }

    /// <summary>
    /// Only Point, Select, Bubble, Note and the default case read the variant, and they use it as
    /// an index into scale. Every caller passes a value in 0..7.
    /// </summary>
    private static Tone[] GameTones(GameSound sound, int variant)
    {
        double[] scale = [523.3, 587.3, 659.3, 784.0, 880.0, 1046.5, 1174.7, 1318.5];
        switch (sound)
        {
            case GameSound.Coin:
                return [
                    new(988, 988, .06, Wave.Square(.25), .18),
                    new(1319, 1319, .16, Wave.Square(.25), .18, .06),
                ];
            case GameSound.Point:
                // Places the tick an octave-and-a-fifth style step above the scale note: variant 2
                // gives 659.3 × 1.5 = 988.95 Hz.
                double tick = scale[variant] * 1.5;
                return [new(tick, tick, .06, Wave.Triangle, .22)];
            case GameSound.Jump:
                return [new(300, 760, .13, Wave.Square(.25), .16)];
            case GameSound.Flap:
                return [
                    new(420, 640, .07, Wave.Triangle, .20),
                    new(2400, 1200, .05, Wave.Noise, .06),
                ];
            case GameSound.Hit:
                return [
                    new(3000, 900, .08, Wave.Noise, .22),
                    new(200, 60, .20, Wave.Sine, .45),
                ];
            case GameSound.Lose:
                // Plays four falling notes 0.15 s apart. The last note starts at 0.45 s, lasts 0.4
                // s and sinks 10%, from 392 to 352.8 Hz.
                return [.. new[] { 659.3, 587.3, 523.3, 392 }.Select((note, index) =>
                    new Tone(note, note * (index == 3 ? 0.9 : 1), index == 3 ? 0.4 : 0.14, Wave.Square(.5), .14, index * 0.15))];
            case GameSound.Win:
                // Plays six notes 0.11 s apart, and the final 1046.5 Hz note is held for 0.35 s
                // from 0.55 s.
                return [.. new[] { 523.3, 659.3, 784.0, 1046.5, 784.0, 1046.5 }.Select((note, index) =>
                    new Tone(note, note, index == 5 ? 0.35 : 0.10, Wave.Square(.25), .16, index * 0.11))];
            case GameSound.Tick:
                return [new(1500, 1400, .02, Wave.Sine, .14)];
            case GameSound.Select:
                // Keeps the 660→880 Hz sweep shape but moves it up the scale. Variant 4 gives a
                // ratio of 880/523.3 ≈ 1.682, which is about 1110→1480 Hz.
                double ratio = scale[variant] / scale[0];
                return [new(660 * ratio, 880 * ratio, .05, Wave.Sine, .22)];
            case GameSound.Countdown:
                return [new(660, 660, .10, Wave.Square(.5), .14)];
            case GameSound.Go:
                return [new(1320, 1320, .20, Wave.Square(.5), .14)];
            case GameSound.Splash:
                return [
                    new(3500, 400, .35, Wave.Noise, .16),
                    new(300, 120, .15, Wave.Sine, .20),
                ];
            case GameSound.Reel:
                // Adds one 12 ms noise click for each index yielded by PortKit.Until(0, 5), spaced
                // 35 ms apart.
                return [.. PortKit.Until(0, 5).Select(index => new Tone(2600, 2200, .012, Wave.Noise, .12, index * 0.035))];
            case GameSound.Munch:
                return [.. PortKit.Until(0, 3).Select(index => new Tone(900, 300, .06, Wave.Noise, .14, index * 0.13))];
            case GameSound.Buy:
                return [
                    new(1046.5, 1046.5, .06, Wave.Triangle, .20),
                    new(1568, 1568, .06, Wave.Triangle, .20, .07),
                    new(2093, 2093, .18, Wave.Triangle, .16, .14),
                ];
            case GameSound.Achievement:
                return [.. new[] { 784.0, 987.8, 1174.7, 1568 }.Select((note, index) =>
                    new Tone(note, note, index == 3 ? 0.30 : 0.09, Wave.Triangle, .2, index * 0.09))];
            case GameSound.Bubble:
                // Raises the pitch by 90 Hz per variant. Variant 3 sweeps from 870 to 2001 Hz.
                double rise = 600 + variant * 90.0;
                return [new(rise, rise * 2.3, .05, Wave.Sine, .26)];
            case GameSound.Whack:
                return [
                    new(2600, 1200, .04, Wave.Noise, .20),
                    new(520, 260, .08, Wave.Square(.5), .14),
                ];
            case GameSound.Note:
                double hz = scale[variant];
                return [
                    new(hz, hz, .28, Wave.Triangle, .24),
                    new(hz * 2, hz * 2, .2, Wave.Sine, .06),
                ];
            case GameSound.Beat:
                return [
                    new(140, 50, .12, Wave.Sine, .36),
                    new(5000, 3000, .02, Wave.Noise, .05),
                ];
            case GameSound.Wrong:
                return [new(150, 130, .25, Wave.Square(.5), .14)];
            case GameSound.Correct:
                return [
                    new(880, 880, .07, Wave.Triangle, .22),
                    new(1174.7, 1174.7, .14, Wave.Triangle, .22, .08),
                ];
            case GameSound.Thud:
                return [new(140, 55, .14, Wave.Sine, .4)];
            case GameSound.BreatheIn:
                // Both breath sounds render at full length, so BreatheIn alone needs (3.8 + 0.02)
                // × 44100 = 168,462 samples.
                return [new(220, 330, 3.8, Wave.Sine, .07)];
            case GameSound.BreatheOut:
                return [new(330, 196, 5.6, Wave.Sine, .07)];
            case GameSound.Boing:
                return [
                    new(200, 520, .10, Wave.Sine, .28),
                    new(520, 380, .12, Wave.Sine, .16, .1),
                ];
            case GameSound.Engine:
                return [new(90, 110, .2, Wave.Square(.5), .06)];
            default:
                // Handles any GameSound not listed above. Variant 0 glides from 1046.6 down to
                // about 983.8 Hz.
                double eatHz = scale[variant] * 2;
                return [new(eatHz, eatHz * 0.94, .025, Wave.Square(.125), .07)];
        }
    }

    private void PlayNow(SoundEffect effect, int? chosen, double minimumGap)
    {
        // TickCount64 counts milliseconds and moves forward on its own, so changing the wall clock
        // cannot block or release a cooldown.
        double now = Environment.TickCount64 / 1000.0;
        // The first play of an effect is never blocked. With a gap of 0.5, a last play at 10.0 and
        // now at 10.3, the call returns before lastPlayed is updated, so skipped calls do not
        // lengthen the cooldown.
        if (minimumGap > 0 && lastPlayed.TryGetValue(effect, out double last) && now - last < minimumGap) return;
        // This is also stored when the gap is 0, so a later call with a gap is measured from
        // previews and in-game plays too.
        lastPlayed[effect] = now;
        int count = VariantCount(effect);
        // A given variant is clamped to 0..count-1. With no variant, one is drawn uniformly, and
        // Next excludes its upper bound, so Babble yields 0..5.
        int variant = chosen is { } value ? Math.Min(Math.Max(0, value), count - 1)
            : count <= 1 ? 0 : Random.Shared.Next(0, count);
        bank.Play(Key(effect, variant), (float)Settings.SoundVolume, () => Wav(Tones(effect, variant)));
    }

    /// <summary>
    /// Game keys start with "game-", which keeps them apart from these keys even if raw values
    /// overlap.
    /// </summary>
    internal static string Key(SoundEffect effect, int variant) => $"{effect.RawValue}-{variant}";

    /// <summary>
    /// Each count must not exceed the number of pitches or switch cases in Tones, because Boop,
    /// Hearts and Babble index fixed arrays with the variant. Effects not listed always get variant
    /// 0.
    /// </summary>
    internal static int VariantCount(SoundEffect effect) => effect switch
    {
        SoundEffect.Hearts => 5,
        SoundEffect.Babble => 6,
        SoundEffect.Boop => 3,
        SoundEffect.Hum => 2,
        SoundEffect.Grumpy => 3,
        SoundEffect.Squeeze => 3,
        SoundEffect.Launch => 3, // lilt / bounce / boost, evenly mixed
        _ => 1,
    };

    /// <summary>
    /// Start and End are the glide endpoints in Hz, Duration and Delay are in seconds from the
    /// start of the buffer, and Volume is a linear gain applied before mixing.
    /// </summary>
    private readonly record struct Tone(double Start, double End, double Duration, Wave Wave, double Volume, double Delay = 0);
    /// <summary>
    /// Only Square uses Duty, as the fraction of each cycle spent high. Wave.Square(.125), for
    /// example, gives a thin, nasal pulse.
    /// </summary>
    private readonly record struct Wave(WaveKind Kind, double Duty)
    {
        public static Wave Square(double duty) => new(WaveKind.Square, duty);
        public static Wave Triangle => new(WaveKind.Triangle, 0);
        public static Wave Sine => new(WaveKind.Sine, 0);
        public static Wave Noise => new(WaveKind.Noise, 0);
    }
    private enum WaveKind { Square, Triangle, Sine, Noise }

    /// <summary>
    /// Expects the variant to be clamped already, since the array lookups below throw when the
    /// index is outside the array.
    /// </summary>
    private static Tone[] Tones(SoundEffect effect, int variant)
    {
        switch (effect)
        {
            case SoundEffect.Boop:
                double pitch = new[] { 520.0, 580.0, 640.0 }[variant];
                return [new(pitch, pitch * 1.5, .06, Wave.Square(.25), .32)];
            case SoundEffect.Grumpy:
                switch (variant)
                {
                    case 1:
                        return [
                            new(320, 280, .07, Wave.Square(.25), .20),
                            new(230, 170, .16, Wave.Square(.25), .22, .09),
                        ];
                    case 2:
                        // Builds eight back-to-back 34 ms pulses that alternate between 135 and
                        // 112 Hz, lasting 0.272 s in total.
                        return [.. PortKit.Until(0, 8).Select(i => {
                            double growl = i % 2 == 0 ? 135.0 : 112.0;
                            return new Tone(growl, growl, .034, Wave.Square(.5), .22, i * 0.034);
                        })];
                    default:
                        return [
                            new(240, 200, .09, Wave.Square(.5), .24),
                            new(190, 140, .14, Wave.Square(.5), .26, .1),
                        ];
                }
            case SoundEffect.Stomp:
                return [
                    new(160, 55, .14, Wave.Sine, .5, .18),
                    new(2400, 800, .05, Wave.Noise, .18, .18),
                ];
            case SoundEffect.Explode:
                var pop = new List<Tone>
                {
                    new(6000, 150, .55, Wave.Noise, .32),
                    new(150, 38, .50, Wave.Sine, .55),
                    new(420, 90, .25, Wave.Square(.5), .14),
                };
                // Adds six crackles starting at 0.18 s, every 0.07 s, with the last one at 0.53 s.
                for (int i = 0; i < 6; i++) pop.Add(new(3500, 2000, .025, Wave.Noise, .12, .18 + i * .07));
                return [.. pop];
            case SoundEffect.Games:
                return GameTones(GameSound.Coin, 0);
            case SoundEffect.Squeeze:
                switch (variant)
                {
                    case 1: return [new(440, 660, .09, Wave.Triangle, .18)];
                    case 2:
                        return [
                            new(1046.5, 1046.5, .07, Wave.Triangle, .20),
                            new(1568, 1568, .18, Wave.Triangle, .16, .07),
                        ];
                    default: return [new(300, 430, .11, Wave.Sine, .26)];
                }
            case SoundEffect.Launch:
                switch (variant)
                {
                    case 1: // bounce: a soft springy "boing"
                        return [
                            new(220, 720, .14, Wave.Sine, .30),
                            new(784, 784, .07, Wave.Square(.25), .12, .16),
                            new(1046.5, 1046.5, .12, Wave.Square(.25), .12, .24),
                        ];
                    case 2: // boost: powerful rocket whoosh
                        return [
                            new(160, 940, .26, Wave.Sine, .34),
                            new(1200, 3200, .30, Wave.Noise, .07),
                            new(1568, 1568, .08, Wave.Triangle, .14, .24),
                            new(2093, 2093, .20, Wave.Triangle, .12, .32),
                        ];
                    default: // lilt: the gentle rising two-note lift
                        return [
                            new(200, 520, .10, Wave.Sine, .28),
                            new(520, 380, .12, Wave.Sine, .16, .1),
                        ];
                }
            case SoundEffect.Rebuild:
                // Spaces eight rising notes 0.09 s apart. The last note ends at 0.70 s, and the
                // closing chime starts at 0.75 s.
                var chime = new[] { 523.3, 659.3, 784, 880, 1046.5, 1318.5, 1568, 2093 }
                    .Select((n, i) => new Tone(n, n, .07, Wave.Triangle, .15, i * .09)).ToList();
                chime.Add(new(2093, 2093, .30, Wave.Sine, .12, .75));
                return [.. chime];
            case SoundEffect.Steam:
                return [
                    new(7000, 4000, .55, Wave.Noise, .07),
                    new(900, 1300, .20, Wave.Sine, .05),
                ];
            case SoundEffect.Hearts:
                double heart = new[] { 1046.5, 1174.7, 1318.5, 1568.0, 1760.0 }[variant];
                return [new(heart, heart, .09, Wave.Triangle, .22), new(heart * 1.5, heart * 1.5, .12, Wave.Triangle, .14, .06)];
            case SoundEffect.Spin:
                double[] arp = { 523.3, 659.3, 784.0, 1046.5, 1318.5 };
                var spin = new List<Tone>();
                // Steps through five notes 65 ms apart, each lasting 90 ms so it overlaps the
                // next. A triangle sparkle follows at 0.34 s.
                for (int i = 0; i < arp.Length; i++) spin.Add(new(arp[i], arp[i], .09, Wave.Square(.25), .20, i * 0.065));
                spin.Add(new(2093, 2093, .16, Wave.Triangle, .12, .34));
                return [.. spin];
            case SoundEffect.Greet:
                return [
                    new(784, 800, .09, Wave.Triangle, .28),
                    new(1046.5, 1080, .17, Wave.Triangle, .28, .10),
                ];
            case SoundEffect.Whoosh:
                return [
                    new(1800, 600, .24, Wave.Noise, .14),
                    new(320, 180, .20, Wave.Sine, .08),
                ];
            case SoundEffect.Bonk:
                return [
                    new(3000, 1200, .04, Wave.Noise, .25),
                    new(170, 70, .16, Wave.Sine, .50),
                    new(340, 140, .08, Wave.Square(.5), .12),
                ];
            case SoundEffect.Squish:
                return [new(200, 100, .10, Wave.Sine, .36)];
            case SoundEffect.Startle:
                return [
                    new(660, 1400, .11, Wave.Square(.25), .26),
                    new(1400, 1300, .08, Wave.Triangle, .16, .11),
                ];
            case SoundEffect.Snore:
                return [
                    new(120, 96, .55, Wave.Triangle, .16),
                    new(900, 500, .50, Wave.Noise, .025),
                ];
            case SoundEffect.Babble:
                double note = new[] { 420, 470, 520, 560, 610, 660 }[variant];
                return [new(note, note * .92, .035, Wave.Square(.125), .12)];
            case SoundEffect.Send:
                return [new(500, 1100, .07, Wave.Sine, .32)];
            case SoundEffect.Blink:
                return [new(2200, 1800, .014, Wave.Sine, .10)];
            case SoundEffect.Grow:
                double[] scale = { 392, 523.3, 659.3, 440, 587.3, 740, 493.9, 659.3, 830.6, 587.3, 784, 987.8 };
                return [.. scale.Select((note, index) => new Tone(note, note, .055, Wave.Square(.25), .18, index * .058))];
            case SoundEffect.Giggle:
                return [.. new[] { 940.0, 1060, 990, 1120 }.Select((note, index) => new Tone(note, note * .9, .05, Wave.Triangle, .20, index * .075))];
            case SoundEffect.Yawn:
                return [
                    new(330, 520, .45, Wave.Triangle, .13),
                    new(520, 210, .70, Wave.Triangle, .15, .42),
                    new(900, 400, .60, Wave.Noise, .02, .42),
                ];
            case SoundEffect.Sneeze:
                return [
                    new(380, 640, .55, Wave.Triangle, .10, .1),
                    new(4200, 1400, .18, Wave.Noise, .22, .7),
                    new(620, 220, .16, Wave.Square(.5), .12, .7),
                ];
            case SoundEffect.Hum:
                (double hz, double seconds)[] notes = variant == 0
                    ? [(523.3, .30), (587.3, .30), (659.3, .30), (587.3, .30), (523.3, .60)]
                    : [(659.3, .14), (784, .14), (659.3, .14), (523.3, .14), (587.3, .14), (659.3, .28), (784, .14), (1046.5, .28)];
                // start moves by each note's full length while the tone fills only 90% of it,
                // which leaves a short gap between notes. Variant 0 spans 1.8 s.
                double start = 0;
                var humTones = new List<Tone>();
                foreach (var (hz, seconds) in notes)
                {
                    humTones.Add(new(hz, hz, seconds * .9, variant == 0 ? Wave.Sine : Wave.Square(.25), variant == 0 ? .16 : .10, start));
                    start += seconds;
                }
                return [.. humTones];
            case SoundEffect.Camera:
                return [
                    new(5000, 3000, .025, Wave.Noise, .25),
                    new(3500, 2000, .05, Wave.Noise, .20, .07),
                    new(1800, 1600, .03, Wave.Sine, .08, .07),
                ];
            case SoundEffect.Pop:
                return [new(280, 980, .09, Wave.Sine, .30)];
            default:
                // Handles any SoundEffect not matched above.
                double[] frolic = { 987.8, 784, 587.3, 830.6, 659.3, 493.9, 740, 587.3, 440, 659.3, 523.3, 392 };
                return [.. frolic.Select((note, index) => new Tone(note, note * .97, .055, Wave.Square(.5), .16, index * .058))];
        }
    }

    private static float[] Wav(Tone[] tones)
    {
        // Sizes the buffer as the latest tone end plus a 20 ms tail, or 0.12 s when there are no
        // tones. For Coin that is max(0.06, 0.06 + 0.16) + 0.02 = 0.24 s, or 10,584 samples.
        int count = (int)(((tones.Length == 0 ? .1 : tones.Max(tone => tone.Delay + tone.Duration)) + 0.02) * Rate);
        var mixed = new double[count];
        foreach (var tone in tones)
        {
            int start = (int)(tone.Delay * Rate);
            int samples = (int)(tone.Duration * Rate);
            double phase = 0;
            double held = 0;
            double smoothed = 0;
            for (int i = 0; i < samples; i++)
            {
                // Guards against truncation in start and samples pushing a tone past the buffer
                // end.
                if (start + i >= count) continue;
                double t = i / Rate;
                double progress = t / tone.Duration;
                // Glides exponentially, so pitch changes by equal ratios over time. Halfway
                // through a 300→760 Hz glide the pitch is 300 × √(760/300) ≈ 477.5 Hz. Start must
                // be nonzero.
                double hz = tone.Start * Math.Pow(tone.End / tone.Start, progress);
                double previous = phase;
                // Phase is counted in cycles and adds up sample by sample, so the waveform stays
                // continuous while the frequency changes.
                phase += hz / Rate;
                double unit = phase - Math.Floor(phase);
                // Noise takes a new random value only when the whole part of the phase changes and
                // holds it in between. Its brightness therefore follows hz just as the pitched
                // waves do.
                double raw = tone.Wave.Kind switch
                {
                    WaveKind.Square => unit < tone.Wave.Duty ? 1.0 : -1.0,
                    WaveKind.Triangle => 4 * Math.Abs(unit - 0.5) - 1,
                    WaveKind.Sine => Math.Sin(2 * Math.PI * phase),
                    _ => Math.Floor(phase) != Math.Floor(previous) ? Random.Shared.NextDouble() * 2 - 1 : held,
                };
                held = raw;
                // Applies a one-pole low-pass filter that softens the hard edges of square and
                // noise waves.
                smoothed += 0.45 * (raw - smoothed);
                // Ramps the volume linearly over 4 ms, about 176 samples, to avoid a click at the
                // start of the tone.
                double attack = Math.Min(1, t / .004);
                // Fades from 1 to 0 across the tone. Halfway through the gain is 0.5^1.6 ≈ 0.33.
                double decay = Math.Pow(Math.Max(0, 1 - progress), 1.6);
                mixed[start + i] += smoothed * attack * decay * tone.Volume;
            }
        }
        var samplesOut = new float[count];
        for (int i = 0; i < count; i++)
        {
            // Overlapping tones can add past ±1, so the mix is hard-clipped here.
            double clamped = Math.Max(-1, Math.Min(1, mixed[i]));
            // Rounds each sample to a 16-bit step, with full scale at 32000/32768 ≈ 0.977 rather
            // than 1.0.
            samplesOut[i] = (short)(clamped * 32000) / 32768f;
        }
        return samplesOut;
    }
}
