/*
 * Mixes queued voices into 16-bit mono PCM at 44100 Hz and streams it through waveOut on a
 * background thread. Play adds a voice under the gate lock and starts Run if no thread exists. Run
 * opens the device and cycles four buffers, refilling each one the driver has marked done. It
 * closes the device once an idle wait passes with no voices. The gate lock guards voices and
 * thread, and Run clears thread on exit so the next Play starts a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace FenneFen;

[SupportedOSPlatform("windows")]
internal sealed class WaveOutMixer
{
    public const int Rate = 44100;
    /// <summary>
    /// At 44100 Hz, 529 frames last about 12 ms, so four buffers queue about 48 ms of sound.
    /// </summary>
    public const int FramesPerBuffer = 529;
    public const int BufferCount = 4;
    private readonly object gate = new();
    private readonly List<PcmVoice> voices = new();
    /// <summary>
    /// Set by Play to cut short Run's waits when a voice arrives.
    /// </summary>
    private readonly AutoResetEvent wake = new(false);
    private Thread thread;

    public int IdleCloseMilliseconds { get; set; } = 1500;
    public int DevicesOpened { get; private set; }
    /// <summary>
    /// Stays uint.MaxValue until Run first tries to open the device, then holds that waveOutOpen
    /// result.
    /// </summary>
    public uint LastOpenResult { get; private set; } = uint.MaxValue;
    public int BuffersWritten { get; private set; }
    public bool IsRunning { get { lock (gate) return thread != null; } }

    // If the answer is 0 there is no sound device at all and the whole mixer is pointless.
    public static bool HasDevice()
    {
        return Native.waveOutGetNumDevs() != 0;
    }

    public void Stop(float[] samples)
    {
        lock (gate) PcmMixer.Stop(voices, samples);
    }

    public void Play(float[] samples, int sampleRate, float volume)
    {
        // The negated comparison also rejects NaN, since any comparison with NaN is false.
        if (samples.Length == 0 || !(volume > 0f)) return;
        lock (gate)
        {
            voices.Add(PcmMixer.Voice(samples, sampleRate, Rate, volume));
            // Caps the list at 32 voices: a 33rd Add drops the oldest at index 0.
            if (voices.Count > 32) voices.RemoveAt(0);
            if (thread == null && Native.waveOutGetNumDevs() == 0) { voices.Clear(); return; } // no device, so no thread
            if (thread == null)
            {
                thread = new Thread(Run) { IsBackground = true, Name = "FenneFen sound", Priority = ThreadPriority.AboveNormal };
                thread.Start();
            }
        }
        // Set outside the lock; the AutoResetEvent stays signalled until a wait consumes it, so a
        // wake sent before Run waits is not lost.
        wake.Set();
    }

    // Tests need to know the mix has actually gone out, and the only way to know is to wait
    // for the thread to notice it has drained.
    public bool WaitUntilIdle(int milliseconds)
    {
        Thread t; lock (gate) t = thread;
        // Run ends only after an idle wait of IdleCloseMilliseconds finds no voices, so the
        // timeout must cover that wait as well as the playing.
        return t == null || t.Join(milliseconds);
    }

    private static Native.WAVEFORMATEX Format()
    {
        // Mono 16-bit gives 2 bytes per frame, so 44100 × 2 = 88200 bytes per second.
        return new Native.WAVEFORMATEX
        {
            wFormatTag = Native.WAVE_FORMAT_PCM,
            nChannels = 1,
            nSamplesPerSec = Rate,
            nAvgBytesPerSec = Rate * 2,
            nBlockAlign = 2,
            wBitsPerSample = 16,
            cbSize = 0,
        };
    }

    // Test support: prove that waveOut works at all, independently of any animation, and
    // hand back the exact MMRESULT so a failure means something.
    public static unsafe uint Probe()
    {
        using var done = new AutoResetEvent(false);
        Native.WAVEFORMATEX f = Format();
        IntPtr device;
        uint result = Native.waveOutOpen(out device, Native.WAVE_MAPPER, &f, done.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, Native.CALLBACK_EVENT);
        if (result == 0) Native.waveOutClose(device);
        return result;
    }

    private unsafe void Run()
    {
        using var done = new AutoResetEvent(false);
        Native.WAVEFORMATEX format = Format();
        uint opened = Native.waveOutOpen(out IntPtr device, Native.WAVE_MAPPER, &format, done.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, Native.CALLBACK_EVENT);
        LastOpenResult = opened;
        if (opened != Native.MMSYSERR_NOERROR)
        {
            lock (gate) { voices.Clear(); thread = null; } // nothing is ever going to drain it, so
            return;                                        // nothing is allowed to treat it as busy
        }
        DevicesOpened++;
        uint headerSize = (uint)sizeof(Native.WAVEHDR);
        // The driver reads the headers through pointers, so they also sit in native memory and
        // stay fixed until unprepared in finally.
        var headers = (Native.WAVEHDR*)NativeMemory.AllocZeroed((nuint)(sizeof(Native.WAVEHDR) * BufferCount));
        // Native memory the GC cannot move underneath a buffer the driver is reading.
        var samples = (short*)NativeMemory.AllocZeroed((nuint)(FramesPerBuffer * BufferCount * 2));
        // True while a buffer has been handed to waveOutWrite and not yet marked done.
        var queued = new bool[BufferCount];
        var events = new WaitHandle[] { done, wake };
        try
        {
            for (int i = 0; i < BufferCount; i++)
            {
                // dwBufferLength counts bytes, hence the doubling of the frame count.
                headers[i].lpData = (byte*)(samples + i * FramesPerBuffer);
                headers[i].dwBufferLength = (uint)FramesPerBuffer * 2;
                Native.waveOutPrepareHeader(device, &headers[i], headerSize);
            }
            while (true)
            {
                bool waiting = false;
                for (int i = 0; i < BufferCount; i++)
                {
                    // A buffer still held by the driver keeps waiting true, so the loop stays off
                    // the idle path.
                    if (queued[i] && (headers[i].dwFlags & Native.WHDR_DONE) == 0) { waiting = true; continue; }
                    queued[i] = false;
                    lock (gate)
                    {
                        // With no voices the buffer is left unqueued rather than filled with
                        // silence.
                        if (voices.Count == 0) continue;
                        PcmMixer.Mix(voices, new Span<short>(samples + i * FramesPerBuffer, FramesPerBuffer));
                    }
                    // Cleared so the done test sees only the flag the driver sets after this
                    // write.
                    headers[i].dwFlags &= ~Native.WHDR_DONE;
                    if (Native.waveOutWrite(device, &headers[i], headerSize) == Native.MMSYSERR_NOERROR)
                    { queued[i] = true; waiting = true; BuffersWritten++; }
                }
                // The 50 ms cap makes the loop recheck the done flags even if no event arrives.
                if (waiting) WaitHandle.WaitAny(events, 50);
                else if (!wake.WaitOne(IdleCloseMilliseconds))
                    lock (gate) // the check has to be here too, or a voice added in the gap is lost
                    {
                        if (voices.Count > 0) continue;
                        thread = null; return; // nothing left before and nothing arrived, so stop holding the device
                    }
            }
        }
        finally
        {
            // Reset hands back queued buffers so they can be unprepared. The device closes only
            // after that, and the memory is freed last.
            Native.waveOutReset(device);
            for (int i = 0; i < BufferCount; i++) Native.waveOutUnprepareHeader(device, &headers[i], headerSize);
            Native.waveOutClose(device);
            NativeMemory.Free(headers);
            NativeMemory.Free(samples);
            // The idle exit already set thread to null, and a later Play may have started a new
            // thread, so only this thread's own entry is cleared.
            lock (gate) if (thread == Thread.CurrentThread) thread = null;
        }
    }
}
