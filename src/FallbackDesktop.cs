/*
 * The desktop services off Windows, in plain Avalonia wherever Avalonia has the answer: overlays
 * are borderless, topmost, transparent windows, and screens come from the windows this class has
 * made overlays. Under X11 the pointer is read and the screen captured through libX11 (the pointer
 * is polled for the global watch); without X11 those report nothing. Click-through and capture
 * hiding are only recorded, since plain windows cannot do either. Sound goes to aplay when it is
 * installed, words are looked up in the system word list, and launch at login is a desktop entry
 * in the autostart folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace FenneFen;

public sealed class FallbackDesktop : IDesktop
{
    private readonly List<WeakReference<Window>> windows = new();
    private readonly HashSet<Window> clickThrough = new();
    private readonly Dictionary<float[], Process> playing = new();
    private DispatcherTimer? pointerTimer;
    private PixelPoint lastPointer;
    private HashSet<string>? words;

    public bool IsWindows => false;
    public bool ReduceMotion => false;

    public void MakeOverlay(Window window) => Overlay(window, focusable: false);
    public void MakeFocusableOverlay(Window window) => Overlay(window, focusable: true);

    private void Overlay(Window window, bool focusable)
    {
        window.WindowDecorations = WindowDecorations.None;
        window.ShowInTaskbar = false;
        window.Topmost = true;
        window.ShowActivated = focusable;
        window.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        if (!windows.Any(w => w.TryGetTarget(out var known) && known == window))
            windows.Add(new WeakReference<Window>(window));
    }

    public void SetClickThrough(Window window, bool on)
    {
        if (on) clickThrough.Add(window);
        else clickThrough.Remove(window);
    }

    public bool IsClickThrough(Window window) => clickThrough.Contains(window);
    public void SetHiddenFromCapture(Window window, bool hidden) { }
    public void HideAllFromCapture(bool hidden) { }
    public void KeepOnTop(Window window) => window.Topmost = true;

    public PixelPoint CursorPosition() => X11.Pointer() is { } p ? p.Point : lastPointer;
    public bool IsLeftButtonDown() => X11.Pointer() is { LeftDown: true };

    public event Action<PixelPoint>? GlobalPointerMoved;

    /// <summary>Polls the X pointer thirty times a second; false when there is no X display to ask.</summary>
    public bool StartPointerWatch()
    {
        if (pointerTimer is not null) return true;
        if (X11.Pointer() is null) return false;
        pointerTimer = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / 30), DispatcherPriority.Input, (_, _) =>
        {
            if (X11.Pointer() is not { } p || p.Point == lastPointer) return;
            lastPointer = p.Point;
            GlobalPointerMoved?.Invoke(p.Point);
        });
        pointerTimer.Start();
        return true;
    }

    public void StopPointerWatch()
    {
        pointerTimer?.Stop();
        pointerTimer = null;
    }

    /// <summary>The screens as the overlay windows see them, or the X display's size, or one default screen.</summary>
    public IReadOnlyList<DesktopScreen> Screens()
    {
        foreach (var reference in windows)
        {
            if (!reference.TryGetTarget(out var window) || window.Screens.All.Count == 0) continue;
            return window.Screens.All.Select(s => new DesktopScreen(s.Bounds, s.WorkingArea, s.Scaling, s.IsPrimary)).ToList();
        }
        var size = X11.DisplaySize() ?? new PixelSize(1920, 1080);
        var bounds = new PixelRect(size);
        return [new DesktopScreen(bounds, bounds, 1, true)];
    }

    public DesktopScreen ScreenAt(PixelPoint point)
    {
        var screens = Screens();
        return screens.FirstOrDefault(s => s.Bounds.Contains(point), screens.FirstOrDefault(s => s.IsPrimary, screens[0]));
    }

    public IReadOnlyList<DesktopWindowInfo> VisibleWindows(Window? excluding = null) => [];
    public DesktopWindowInfo? FrontWindow(Window? excluding = null) => null;
    public event Action? FrontWindowChanged { add { } remove { } }

    public Task<byte[]> CaptureScreenPng(PixelRect? region) =>
        Task.Run(() => X11.Capture(region ?? ScreenAt(CursorPosition()).Bounds)?.Png() ?? []);

    public Task<byte[]> CaptureWindowPng(DesktopWindowInfo window) => CaptureScreenPng(window.Bounds);

    public async Task<ScreenText> CaptureScreenText(PixelRect region)
    {
        var pixels = await Task.Run(() => X11.Capture(region));
        if (pixels is null) return new ScreenText([], region, []);
        return new ScreenText(pixels.Png(), region, ((IDesktop)this).RecognizeText(pixels.Bgra, pixels.Width, pixels.Height));
    }

    /// <summary>Looked up in /usr/share/dict/words when the system has it.</summary>
    public bool IsWord(string word)
    {
        words ??= File.Exists("/usr/share/dict/words")
            ? File.ReadLines("/usr/share/dict/words").Select(w => w.Trim().ToLowerInvariant()).ToHashSet()
            : [];
        return words.Contains(word.ToLowerInvariant());
    }

    public event Action<GlobalKey>? GlobalKeyDown { add { } remove { } }
    public bool StartKeyWatch() => false;
    public void StopKeyWatch() { }

    private static string AutostartFile => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "fennefen.desktop");

    public bool LaunchAtLogin
    {
        get => File.Exists(AutostartFile);
        set
        {
            if (!value)
            {
                File.Delete(AutostartFile);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
            File.WriteAllText(AutostartFile,
                $"[Desktop Entry]\nType=Application\nName=FenneFen\nExec=\"{Environment.ProcessPath}\"\nX-GNOME-Autostart-enabled=true\n");
        }
    }

    /// <summary>Plays a clip through aplay as signed 16-bit mono; nothing when aplay is missing.</summary>
    public void PlayPcm(float[] samples, int sampleRate, float volume)
    {
        Process? player;
        try
        {
            player = Process.Start(new ProcessStartInfo("aplay", $"-q -t raw -f S16_LE -c 1 -r {Math.Max(1, sampleRate)}")
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
        }
        catch (Exception)
        {
            return;
        }
        if (player is null) return;
        lock (playing) playing[samples] = player;
        var gain = Math.Clamp(volume, 0f, 1f);
        _ = Task.Run(() =>
        {
            try
            {
                var bytes = new byte[samples.Length * 2];
                for (int i = 0; i < samples.Length; i++)
                    BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)(Math.Clamp(samples[i] * gain, -1f, 1f) * short.MaxValue));
                player.StandardInput.BaseStream.Write(bytes);
                player.StandardInput.Close();
                player.WaitForExit();
            }
            catch (Exception) { }
            finally
            {
                lock (playing) if (playing.TryGetValue(samples, out var p) && p == player) playing.Remove(samples);
                player.Dispose();
            }
        });
    }

    public void StopPcm(float[] samples)
    {
        lock (playing)
        {
            if (!playing.Remove(samples, out var player)) return;
            try { player.Kill(); } catch (Exception) { }
        }
    }

    public bool OpenUrl(string url)
    {
        if (!Desktop.IsOpenableUrl(url)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url) { UseShellExecute = false })?.Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The few libX11 calls for the pointer and the screen's pixels, on one display connection
    /// opened at first use. Every call answers null when there is no X server.
    /// </summary>
    private static unsafe class X11
    {
        private const string Lib = "libX11.so.6";
        private static nint display;
        private static bool tried;
        private static readonly object gate = new();

        [StructLayout(LayoutKind.Sequential)]
        private struct XImage
        {
            public int width, height, xoffset, format;
            public byte* data;
            public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
        }

        [DllImport(Lib)] private static extern nint XOpenDisplay(nint name);
        [DllImport(Lib)] private static extern nuint XDefaultRootWindow(nint display);
        [DllImport(Lib)] private static extern int XDisplayWidth(nint display, int screen);
        [DllImport(Lib)] private static extern int XDisplayHeight(nint display, int screen);
        [DllImport(Lib)] private static extern int XQueryPointer(nint display, nuint window, out nuint root, out nuint child,
            out int rootX, out int rootY, out int x, out int y, out uint mask);
        [DllImport(Lib)] private static extern XImage* XGetImage(nint display, nuint drawable, int x, int y, uint width, uint height, nuint planes, int format);
        [DllImport(Lib)] private static extern int XFree(void* data);

        private static nint Display()
        {
            if (tried) return display;
            tried = true;
            try { display = XOpenDisplay(0); }
            catch (Exception) { display = 0; }
            return display;
        }

        public static (PixelPoint Point, bool LeftDown)? Pointer()
        {
            lock (gate)
            {
                if (Display() == 0) return null;
                if (XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out var x, out var y, out _, out _, out var mask) == 0) return null;
                // Button1Mask.
                return (new PixelPoint(x, y), (mask & 0x100) != 0);
            }
        }

        public static PixelSize? DisplaySize()
        {
            lock (gate)
                return Display() == 0 ? null : new PixelSize(XDisplayWidth(display, 0), XDisplayHeight(display, 0));
        }

        /// <summary>The region's pixels as BGRA, clipped to the display; null when they can't be read.</summary>
        public static ScreenPixels? Capture(PixelRect region)
        {
            lock (gate)
            {
                if (Display() == 0) return null;
                var screen = new PixelRect(0, 0, XDisplayWidth(display, 0), XDisplayHeight(display, 0));
                var rect = region.Intersect(screen);
                if (rect.Width <= 0 || rect.Height <= 0) return null;
                // ZPixmap with every plane.
                var image = XGetImage(display, XDefaultRootWindow(display), rect.X, rect.Y, (uint)rect.Width, (uint)rect.Height, nuint.MaxValue, 2);
                if (image == null) return null;
                try
                {
                    if (image->bits_per_pixel != 32) return null;
                    var pixels = new byte[rect.Width * rect.Height * 4];
                    for (int y = 0; y < rect.Height; y++)
                        new ReadOnlySpan<byte>(image->data + y * image->bytes_per_line, rect.Width * 4).CopyTo(pixels.AsSpan(y * rect.Width * 4));
                    // The fourth byte is padding in a 24-bit visual, so every pixel is made opaque.
                    for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
                    return new ScreenPixels(pixels, rect.Width, rect.Height);
                }
                finally
                {
                    XFree(image->data);
                    XFree(image);
                }
            }
        }
    }
}
