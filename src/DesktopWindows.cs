/*
 * Defines the data types for windows, screens, keys and recognized text, plus an interface for
 * desktop operations. Some interface members are built in as no-ops or simple Avalonia
 * conversions. Desktop.Current creates its implementation on first read: Win32Desktop on Windows
 * outside tests, otherwise FallbackDesktop. PcmMixer resamples each clip with linear interpolation
 * and sums all active voices into clipped 16-bit output, removing finished voices after each
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace FenneFen;

// A visible top-level window of another application, in physical pixels.
public readonly record struct DesktopWindowInfo(nint Handle, string Title, string ProcessName, PixelRect Bounds, bool IsMinimized);

// One monitor: its bounds, work area and scale factor, in physical pixels.
public readonly record struct DesktopScreen(PixelRect Bounds, PixelRect WorkArea, double Scale, bool IsPrimary);

// A key press seen by the global key watch.
public readonly record struct GlobalKey(int VirtualKey, bool IsRepeat);

// One word found by text recognition, with its place in the captured image.
public readonly record struct RecognizedWord(string Text, PixelRect Bounds);

public sealed record RecognizedLine(string Text, PixelRect Bounds, IReadOnlyList<RecognizedWord> Words);

// A screen region captured as PNG together with the text recognized in it.
public sealed record ScreenText(byte[] Png, PixelRect Region, IReadOnlyList<RecognizedLine> Lines);

// Everything the app needs from the operating system's desktop.
public interface IDesktop
{
  bool IsWindows { get; }

  void MakeOverlay(Window window);
  void MakeFocusableOverlay(Window window);
  void SetClickThrough(Window window, bool clickThrough);
  bool IsClickThrough(Window window);
  void SetHiddenFromCapture(Window window, bool hidden);
  void HideAllFromCapture(bool hidden);
  void KeepOnTop(Window window);

  bool ReduceMotion { get; }

  PixelPoint CursorPosition();
  bool IsLeftButtonDown();
  event Action<PixelPoint>? GlobalPointerMoved;
  bool StartPointerWatch();
  void StopPointerWatch();

  IReadOnlyList<DesktopScreen> Screens();
  DesktopScreen ScreenAt(PixelPoint point);
  IReadOnlyList<DesktopWindowInfo> VisibleWindows(Window? excluding = null);
  DesktopWindowInfo? FrontWindow(Window? excluding = null);
  event Action? FrontWindowChanged;

  Task<byte[]> CaptureScreenPng(PixelRect? region);
  Task<byte[]> CaptureWindowPng(DesktopWindowInfo window);
  Task<ScreenText> CaptureScreenText(PixelRect region);

  bool IsWord(string word);
  event Action<GlobalKey>? GlobalKeyDown;
  bool StartKeyWatch();
  void StopKeyWatch();

  bool LaunchAtLogin { get; set; }

  void PlayPcm(float[] samples, int sampleRate, float volume);
  void StopPcm(float[] samples);
  bool OpenUrl(string url);

  public void BringToCurrentDesktop(Window window)
  {
  }

  /// <summary>
  /// The default accessors discard handlers, so an implementation that doesn't override this event
  /// never raises it.
  /// </summary>
  public event Action SystemResumed
  {
    add { }
    remove { }
  }

  /// <summary>
  /// Assigning null clears the window's own cursor, so the default cursor applies again.
  /// </summary>
  public void SetCursorHidden(Window window, bool hidden) =>
    window.Cursor = hidden ? new Cursor(StandardCursorType.None) : null;

  /// <summary>
  /// The dip point is relative to the window's client area, not to the screen.
  /// </summary>
  public PixelPoint ToPhysical(Window window, Point dip) => window.PointToScreen(dip);

  public Point ToDip(Window window, PixelPoint physical) => window.PointToClient(physical);

  public IReadOnlyList<RecognizedLine> RecognizeText(byte[] bgra, int width, int height) =>
    Array.Empty<RecognizedLine>();

  public void RegisterUrlScheme(string scheme)
  {
  }

  public void RepairLaunchAtLogin()
  {
  }
}

public static class Desktop
{
  static IDesktop? current;

  public static IDesktop Current
  {
    // The implementation is created on first read unless a value was assigned earlier, and it is
    // reused after that.
    get => current ??= Create();
    set => current = value;
  }

  static IDesktop Create()
  {
    // Test runs use FallbackDesktop even on Windows.
    if (OperatingSystem.IsWindows() && !AppEnvironment.IsTest)
      return Win32Desktop.Create();
    return new FallbackDesktop();
  }

  public static string Escaped(string url) => new Uri(url).AbsoluteUri;

  // Only web, mail and settings links may be handed to the shell.
  public static bool IsOpenableUrl(string url) =>
    Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
    uri.Scheme is "http" or "https" or "mailto" or "ms-settings";
}

// One clip being played, read at its own rate against the output rate.
public sealed class PcmVoice
{
  public PcmVoice(float[] samples, double step, float volume)
  {
    Samples = samples;
    Step = step;
    Volume = volume;
  }

  public float[] Samples { get; }
  public double Step { get; }
  public float Volume { get; }
  /// <summary>
  /// This is a fractional index into Samples, and Mix advances it by Step for each output sample.
  /// </summary>
  public double Position { get; set; }
  /// <summary>
  /// An empty clip counts as finished at once and is never read.
  /// </summary>
  public bool Finished => Position >= Samples.Length;
}

public static class PcmMixer
{
  public const int MaxVoices = 32;

  /// <summary>
  /// Step is the source rate divided by the output rate. For example, 22050 into 44100 gives 0.5,
  /// so each source sample spans two output samples. A rate of zero or less plays at step 1, and
  /// volume is clamped to 0 through 1.
  /// </summary>
  public static PcmVoice Voice(float[] samples, int sampleRate, int outputRate, float volume) =>
    new PcmVoice(samples, sampleRate > 0 ? (double)sampleRate / outputRate : 1d, Math.Clamp(volume, 0f, 1f));

  /// <summary>
  /// Voices are matched by array reference rather than by content. Every voice playing that array
  /// is removed, and the return value is the number removed.
  /// </summary>
  public static int Stop(List<PcmVoice> voices, float[] samples) =>
    voices.RemoveAll(v => v.Samples == samples);

  // Sums all voices into 16-bit output, clipping the sum, and drops the finished ones.
  public static void Mix(List<PcmVoice> voices, Span<short> output)
  {
    // Clearing first means an empty voice list yields silence.
    output.Clear();
    if (voices.Count == 0) return;

    for (var i = 0; i < output.Length; i++)
    {
      var sum = 0f;
      foreach (var voice in voices)
      {
        if (voice.Finished) continue;
        sum += Sample(voice) * voice.Volume;
        voice.Position += voice.Step;
      }
      // The clamp keeps overloaded sums in range. A sum of 1.4 becomes 32767, and -1 becomes
      // -32767.
      output[i] = (short)(Math.Clamp(sum, -1f, 1f) * 32767f);
    }

    // Removal waits until after the loop so the list isn't changed while it is being enumerated.
    voices.RemoveAll(v => v.Finished);
  }

  // Linear interpolation between the two samples around the read position.
  static float Sample(PcmVoice voice)
  {
    var samples = voice.Samples;
    var index = (int)voice.Position;
    var next = index + 1;
    // The last sample has no neighbour to blend with, so it is returned unchanged.
    if (next >= samples.Length) return samples[index];
    // For example, at Position 2.25 with samples 0.2 and 0.6, the result is 0.2 + 0.4 × 0.25 =
    // 0.3.
    var fraction = (float)(voice.Position - index);
    return samples[index] + (samples[next] - samples[index]) * fraction;
  }
}
