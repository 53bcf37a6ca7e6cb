using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;

namespace FenneFen;

/// <summary>
/// Desktop services for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class Win32Desktop : IDesktop
{
    /// <summary>
    /// Read each time a window is made an overlay or click-through, so changing it affects only
    /// windows styled after the change.
    /// </summary>
    internal static bool UseLayeredClickThrough { get; set; } = true;

    /// <summary>
    /// Static and one slot wide, so captures from every instance run strictly one after another and
    /// never overlap their affinity changes and restores.
    /// </summary>
    private static readonly SemaphoreSlim captureGate = new(1, 1);

    /// <summary>
    /// Returns null when the capture fails; PNG encoding runs on the thread pool so a large frame
    /// does not block the caller's thread.
    /// </summary>
    public async Task<byte[]?> CaptureScreenPng(PixelRect? region)
    {
        // With no region, the whole monitor nearest the pointer is captured.
        var rect = region ?? ScreenAt(CursorPosition()).Bounds;
        var pixels = await CaptureScreenPixels(rect, excludeOwn: true);
        return pixels is null ? null : await Task.Run(pixels.Png);
    }

    /// <summary>
    /// Captures through CaptureWindowPixels, so the window is read even when covered and null comes
    /// back for a closed or minimized window.
    /// </summary>
    public async Task<byte[]?> CaptureWindowPng(DesktopWindowInfo window)
    {
        var pixels = await CaptureWindowPixels(window.Handle);
        return pixels is null ? null : await Task.Run(pixels.Png);
    }

    /// <summary>
    /// Captures the region with the program's own windows excluded, then returns the PNG, the
    /// region and the recognized lines together.
    /// </summary>
    public async Task<ScreenText?> CaptureScreenText(PixelRect region)
    {
        var pixels = await CaptureScreenPixels(region, excludeOwn: true);
        if (pixels is null)
        {
            return null;
        }
        // Encoding is started before recognition and awaited afterwards, so the two run at the
        // same time over the same pixels.
        var png = Task.Run(pixels.Png);
        var lines = await WinRtOcr.RecognizeAsync(pixels);
        return new ScreenText(await png, region, lines);
    }

    public bool IsWord(string word) => SpellChecker.IsWord(word);

    /// <summary>
    /// Returns an empty list instead of calling the recognizer when the size is not positive or the
    /// buffer is too short; for example, a 2 by 2 image needs at least 16 bytes.
    /// </summary>
    public IReadOnlyList<RecognizedLine> RecognizeText(byte[] bgra, int width, int height)
    {
        return width > 0 && height > 0 && bgra.Length >= width * height * 4
            ? WinRtOcr.Recognize(new ScreenPixels(bgra, width, height))
            : Array.Empty<RecognizedLine>();
    }

    // The window's own pixels even when another window is on top, so guesses work behind the game.
    internal async Task<ScreenPixels?> CaptureWindowPixels(IntPtr hwnd)
    {
        // A zero handle, a handle that no longer names a window, or a minimized window gives null,
        // since none of these has pixels to read.
        if (hwnd == 0 || Native.IsWindow(hwnd) == 0 || Native.IsIconic(hwnd) != 0)
        {
            return null;
        }
        // PrintWindow is a blocking GDI call, so it runs on the thread pool.
        var printed = await Task.Run(() => PrintWindowPixels(hwnd));
        // A blank PrintWindow result is treated like a failure and triggers the screen fallback
        // below.
        if (printed is not null && !printed.IsBlank)
        {
            return printed;
        }
        // Some DirectX games and UWP host views ignore WM_PRINT; use the already-composed desktop
        // pixels of the window's frame instead.
        var frame = FrameBounds(hwnd);
        // When the frame is empty or the screen read fails, the PrintWindow result is returned as
        // it is, which can be blank or null.
        return frame.Width <= 0 || frame.Height <= 0
            ? printed
            : await CaptureScreenPixels(frame, excludeOwn: true) ?? printed;
    }

    /// <summary>
    /// Returns null for an empty rectangle; otherwise the pixels of that screen area, optionally
    /// with the program's windows kept out.
    /// </summary>
    internal async Task<ScreenPixels?> CaptureScreenPixels(PixelRect rect, bool excludeOwn)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return null;
        }
        // Awaited before anything changes, so a second capture waits until the first has put every
        // affinity back.
        await captureGate.WaitAsync();
        var lifted = new List<IntPtr>();
        try
        {
            if (excludeOwn)
            {
                // Only windows whose affinity was actually changed are listed, so only those are
                // restored in the finally block.
                lifted = ExcludeOwnWindowsFromCapture();
            }
            // Win7's DWM finishes applying the display-affinity state at its own cadence. Flush it
            // explicitly before reading the desktop; otherwise the game can be captured while FenneFen's
            // own transparent pixels are still visible. The count is fixed because this runs only around a
            // capture and is trivial on a workstation.
            if (lifted.Count > 0)
            {
                Native.DwmFlush();
                Native.DwmFlush();
            }
            // The GDI read runs on the thread pool while the gate is still held.
            return await Task.Run(() => ScreenRegionPixels(rect));
        }
        finally
        {
            // Each lifted window is marked shielded before ApplyAffinity, so the reconciliation
            // sees it as carrying a shield and lifts it when it should be capturable, or records
            // it as stale if it was hidden meanwhile.
            foreach (var hwnd in lifted)
            {
                MarkShielded(hwnd);
                ApplyAffinity(hwnd);
            }
            if (lifted.Count > 0)
            {
                WatchShownWindows();
            }
            // Released last, after every restore, even when the read throws.
            captureGate.Release();
        }
    }

    /// <summary>
    /// Sets hidden affinity on each visible own window that currently has none and returns those
    /// that took it.
    /// </summary>
    private static List<IntPtr> ExcludeOwnWindowsFromCapture()
    {
        var lifted = new List<IntPtr>();
        foreach (var hwnd in OwnWindows())
        {
            // Windows that already carry an affinity, or whose affinity cannot be read (reported
            // as uint.MaxValue), are left untouched and not listed.
            if (Native.IsWindowVisible(hwnd) == 0 || Affinity(hwnd) != 0)
            {
                continue;
            }
            // The caller restores every one after the read, including after a capture failure.
            if (SetAffinity(hwnd, hidden: true) != uint.MaxValue)
            {
                lifted.Add(hwnd);
            }
        }
        return lifted;
    }

    /// <summary>
    /// Returns an empty rectangle when both queries fail; callers check the width and height before
    /// using it.
    /// </summary>
    internal static unsafe Avalonia.PixelRect FrameBounds(IntPtr hwnd)
    {
        // Prefer DWM's extended frame bounds, falling back to conventional GetWindowRect.
        Native.RECT frame;
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, &frame, sizeof(Native.RECT)) == 0)
        {
            return ToRect(frame);
        }
        return Native.GetWindowRect(hwnd, out var rect) != 0 ? ToRect(rect) : default;
    }

    /// <summary>
    /// Copies the given rectangle of the whole virtual screen into a new BGRA buffer, or returns
    /// null when the screen DC or the copy fails.
    /// </summary>
    private static ScreenPixels? ScreenRegionPixels(PixelRect rect)
    {
        var screen = Native.GetDC(IntPtr.Zero);
        if (screen == 0)
        {
            return null;
        }
        try
        {
            // CAPTUREBLT makes BitBlt include layered windows, so layered overlays of other
            // programs show up in the result.
            return WithBitmap(screen, rect.Width, rect.Height,
                dc => Native.BitBlt(dc, 0, 0, rect.Width, rect.Height, screen, rect.X, rect.Y,
                        Native.SRCCOPY | Native.CAPTUREBLT) != 0);
        }
        finally
        {
            // The screen DC is released even when the copy throws.
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    // PrintWindow renders the whole window rectangle; the result is cropped to the visible frame so it
    // matches what a screen capture of the same window shows.
    private static ScreenPixels? PrintWindowPixels(IntPtr hwnd)
    {
        // The window rectangle sets the bitmap size, since PrintWindow draws the full window into
        // it.
        if (Native.GetWindowRect(hwnd, out var window) == 0)
        {
            return null;
        }
        var bounds = ToRect(window);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }
        var screen = Native.GetDC(IntPtr.Zero);
        if (screen == 0)
        {
            return null;
        }
        ScreenPixels? raw;
        try
        {
            raw = WithBitmap(screen, bounds.Width, bounds.Height,
                dc => Native.PrintWindow(hwnd, dc, Native.PW_RENDERFULLCONTENT) != 0);
        }
        finally
        {
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
        if (raw is null)
        {
            return null;
        }
        // Example: a window rectangle at (100,100) sized 800 by 600 with a frame at (107,100)
        // sized 786 by 593 is cropped at offset (7,0) to 786 by 593.
        var frame = FrameBounds(hwnd).Intersect(bounds);
        // With no usable frame, or a frame that matches the whole rectangle, the uncropped image
        // is kept.
        if (frame.Width <= 0 || frame.Height <= 0 || frame == bounds)
        {
            return raw;
        }
        return raw.Crop(new PixelRect(frame.X - bounds.X, frame.Y - bounds.Y,
            frame.Width, frame.Height));
    }

    // A top-down 32-bit BGRA DIB lets Windows drive both PrintWindow and BitBlt. A manually selected
    // bitmap keeps object cleanup deterministic.
    private static unsafe ScreenPixels? WithBitmap(IntPtr screen, int width, int height,
        Func<IntPtr, bool> draw)
    {
        // The memory DC is compatible with the screen DC, so both drawing calls see the same pixel
        // format.
        var dc = Native.CreateCompatibleDC(screen);
        if (dc == 0)
        {
            return null;
        }
        // A negative height gives a top-down bitmap, so the first row in memory is the top row of
        // the image, as ScreenPixels expects.
        var header = new Native.BITMAPINFOHEADER
        {
            biSize = (uint) Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32,
        };
        // bits points at the DIB's own pixel memory, which stays valid only while the bitmap
        // exists.
        var bitmap = Native.CreateDIBSection(screen, &header, Native.DIB_RGB_COLORS, out var bits, 0, 0);
        if (bitmap == 0 || bits == null)
        {
            Native.DeleteDC(dc);
            return null;
        }
        // The previous object is kept so it can be selected back before the bitmap is deleted,
        // since GDI does not delete a bitmap still selected into a DC.
        var previous = Native.SelectObject(dc, bitmap);
        try
        {
            if (!draw(dc))
            {
                return null;
            }
            // Flushes queued GDI drawing so the copied bytes hold the finished image.
            Native.GdiFlush();
            // Four bytes per pixel at 32 bits per pixel, so 1920 by 1080 gives 8,294,400 bytes.
            var pixels = new byte[width * height * 4];
            Marshal.Copy((IntPtr) bits, pixels, 0, pixels.Length);
            return new ScreenPixels(pixels, width, height);
        }
        finally
        {
            // Restored, deleted and released in this order, whether drawing succeeded or threw.
            Native.SelectObject(dc, previous);
            Native.DeleteObject(bitmap);
            Native.DeleteDC(dc);
        }
    }

    /// <summary>A FenneFen client running on Windows of any provisioned version.</summary>
    public static unsafe IDesktop Create()
    {
        var desktop = new Win32Desktop();
        lock (resumeListeners)
        {
            resumeListeners.Add(desktop);
            if (resumeParameters == null)
            {
                // Kept for the life of the process: the system reads it on every power event.
                resumeParameters = (DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS*)NativeMemory.AllocZeroed((nuint)sizeof(DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS));
                resumeParameters->Callback = &OnPower;
                PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, (IntPtr)resumeParameters, out _);
            }
        }
        return desktop;
    }

    public bool IsWindows => true;

    /// <summary>
    /// Maps each Avalonia window to its style state without keeping the window alive, so the entry
    /// goes away with the window.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Avalonia.Controls.Window, WindowStyle>
        styles = new();

    // Affinity can be applied before CreateWindowHandle. Keep those per-window intentions until
    // the platform has produced its real hwnd.
    private readonly HashSet<IntPtr> hiddenWindows = new();
    /// <summary>
    /// When set, every own window is hidden from capture regardless of the per-window set.
    /// </summary>
    private bool hideAll;

    // A window stops accepting affinity while it is hidden, so the next show repeats the system
    // call.
    private readonly HashSet<IntPtr> staleAffinity = new();

    // Only the FenneFen windows this client set affinity on, so "restore" can't lift the shield
    // off windows that were never ours.
    private readonly HashSet<IntPtr> shielded = new();

    public void MakeOverlay(Avalonia.Controls.Window window) => Overlay(window, focusable: false);
    public void MakeFocusableOverlay(Avalonia.Controls.Window window) => Overlay(window, focusable: true);

    /// <summary>
    /// Marks the style as an overlay, then sets the Avalonia window properties for a borderless,
    /// transparent, topmost window that is absent from the taskbar.
    /// </summary>
    private void Overlay(Avalonia.Controls.Window window, bool focusable)
    {
        // Creating the style the first time also registers the style and message callbacks for
        // this window.
        var style = StyleFor(window);
        style.Overlay = true;
        style.Focusable = focusable;
        style.Layered = UseLayeredClickThrough;
        // Applied before the property changes so the overlay bits are already on the handle if one
        // exists.
        style.Apply();
        if (!focusable)
        {
            // A click-only overlay is shown without taking activation from the foreground window.
            window.ShowActivated = false;
        }
        window.WindowDecorations = Avalonia.Controls.WindowDecorations.None;
        window.ShowInTaskbar = false;
        window.CanResize = false;
        window.Background = null;
        window.TransparencyLevelHint =
            new[] { Avalonia.Controls.WindowTransparencyLevel.Transparent };
        window.Topmost = true;
        // Applied again after the property changes so the handle carries the overlay bits after
        // them too.
        style.Apply();
        if (!focusable)
        {
            NoActivate.Guard(window);
        }
    }

    /// <summary>
    /// Returns at once only when the wanted value is already applied; before a handle exists
    /// Applied stays false, so a later call still writes the bits.
    /// </summary>
    public void SetClickThrough(Avalonia.Controls.Window window, bool clickThrough)
    {
        var style = StyleFor(window);
        if (style.ClickThrough == clickThrough && style.Applied)
        {
            return;
        }
        style.ClickThrough = clickThrough;
        // A click-through window is made layered as well; the bit is not cleared again later.
        if (clickThrough && !style.Overlay)
        {
            // An overlay already got its layered bit from Overlay, so only non-overlay windows
            // need it here.
            style.Layered = UseLayeredClickThrough;
        }
        style.Apply();
    }

    /// <summary>
    /// Reads the live WS_EX_TRANSPARENT bit from the handle, not the stored flag, and reports false
    /// when there is no handle yet.
    /// </summary>
    public bool IsClickThrough(Avalonia.Controls.Window window)
    {
        var hwnd = HandleOf(window);
        return hwnd != 0 && ((uint) Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE) &
                             Native.WS_EX_TRANSPARENT) != 0;
    }

    /// <summary>
    /// Stores the global flag, then reconciles each own top-level window so the change takes effect
    /// at once.
    /// </summary>
    public void HideAllFromCapture(bool hidden)
    {
        hideAll = hidden;
        foreach (var hwnd in OwnWindows())
        {
            // Only root windows get affinity; child windows are left to their root.
            if (Native.GetAncestor(hwnd, Native.GA_ROOT) == hwnd)
            {
                ApplyAffinity(hwnd);
            }
        }
        WatchShownWindows();
    }

    public void SetHiddenFromCapture(Avalonia.Controls.Window window, bool hidden)
    {
        // A window without a handle yet is ignored, so the request has no effect until the window
        // exists.
        var hwnd = HandleOf(window);
        if (hwnd == 0)
        {
            return;
        }
        if (hidden)
        {
            hiddenWindows.Add(hwnd);
            // The handle is dropped from the set when the window closes, so a reused handle value
            // does not inherit the request.
            window.Closed += (_, _) => hiddenWindows.Remove(hwnd);
        }
        else
        {
            hiddenWindows.Remove(hwnd);
        }
        ApplyAffinity(hwnd);
        WatchShownWindows();
    }

    /// <summary>
    /// True when either the global flag or the per-window request asks for hiding.
    /// </summary>
    internal bool ShouldHide(IntPtr hwnd) => hideAll || hiddenWindows.Contains(hwnd);

    /// <summary>
    /// Brings one window's display affinity in line with ShouldHide, recording windows that cannot
    /// take the change right now.
    /// </summary>
    internal void ApplyAffinity(IntPtr hwnd)
    {
        var hidden = ShouldHide(hwnd);
        // uint.MaxValue when the query fails; it matches neither early-return case below, so the
        // setting is then always attempted.
        var current = Affinity(hwnd);
        // A hidden window refuses the setting; one that should be capturable but still carries a
        // shield is remembered so the shield can be lifted once it shows.
        if (Native.IsWindowVisible(hwnd) == 0)
        {
            if (!hidden && (current != 0 || shielded.Contains(hwnd)))
            {
                staleAffinity.Add(hwnd);
            }
            else
            {
                staleAffinity.Remove(hwnd);
            }
            return;
        }
        staleAffinity.Remove(hwnd);
        // Record the intended state, but call Win32 only when the affinity actually has to change.
        if (hidden)
        {
            shielded.Add(hwnd);
        }
        else
        {
            shielded.Remove(hwnd);
        }
        // Example: a window that should be hidden and already reports WDA_MONITOR needs no call,
        // and one that should show and reports WDA_NONE needs none either.
        if (hidden ? current is Native.WDA_EXCLUDEFROMCAPTURE or Native.WDA_MONITOR :
                     current == Native.WDA_NONE)
        {
            return;
        }
        SetAffinity(hwnd, hidden);
    }

    internal void MarkShielded(IntPtr hwnd) => shielded.Add(hwnd);

    // Own windows that become visible get their capture affinity applied from a show-event hook
    // rather than by polling.
    private static Win32Desktop? captureWatcher;
    /// <summary>
    /// Handle of the show-event hook, used together with the static captureWatcher by
    /// OwnObjectEvent.
    /// </summary>
    private IntPtr captureHook;
    private InputHooks? hooks;
    /// <summary>
    /// Count of StartKeyWatch calls not yet matched by StopKeyWatch; the key hook stays installed
    /// while it is above zero.
    /// </summary>
    private int keyWatchers;
    private int pointerWatchers;

    [UnmanagedCallersOnly]
    private static void OwnObjectEvent(IntPtr hook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        // 0x8002 = EVENT_OBJECT_SHOW, for the window itself rather than one of its parts.
        if (idObject != 0 || idChild != 0 || hwnd == 0 || eventType != 0x8002)
        {
            return;
        }
        // Static field because an unmanaged callback cannot capture an instance; no watcher means
        // the event is ignored.
        var watcher = captureWatcher;
        // Only root windows are reconciled, matching HideAllFromCapture.
        if (watcher is not null && Native.GetAncestor(hwnd, Native.GA_ROOT) == hwnd)
        {
            watcher.ApplyAffinity(hwnd);
        }
    }

    public unsafe bool ReduceMotion
    {
        // 4162 = SPI_GETCLIENTAREAANIMATION; the accessibility "animation effects" setting.
        get
        {
            // Starts at 1 so that a failed query cannot read as animations off; true only when the
            // call succeeds and reports them disabled.
            var enabled = 1;
            return Native.SystemParametersInfo(4162, 0, &enabled, 0) != 0 && enabled == 0;
        }
    }

    // WDA_EXCLUDEFROMCAPTURE needs Windows 10 2004; on Windows 7 the call fails and the legacy
    // WDA_MONITOR value is the only one that keeps the window out of region captures.
    internal static uint SetAffinity(IntPtr hwnd, bool hidden)
    {
        // Returns the affinity value that was set, or uint.MaxValue when every attempt failed,
        // which is how ExcludeOwnWindowsFromCapture tells success apart.
        if (!hidden)
        {
            return Native.SetWindowDisplayAffinity(hwnd, Native.WDA_NONE) != 0
                ? Native.WDA_NONE : uint.MaxValue;
        }
        if (Native.SetWindowDisplayAffinity(hwnd, Native.WDA_EXCLUDEFROMCAPTURE) != 0)
        {
            return Native.WDA_EXCLUDEFROMCAPTURE;
        }
        return Native.SetWindowDisplayAffinity(hwnd, Native.WDA_MONITOR) != 0
            ? Native.WDA_MONITOR
            : uint.MaxValue;
    }

    /// <summary>
    /// uint.MaxValue stands for an unreadable affinity and differs from every WDA value.
    /// </summary>
    internal static uint Affinity(IntPtr hwnd)
        => Native.GetWindowDisplayAffinity(hwnd, out var value) != 0 ? value : uint.MaxValue;

    public void KeepOnTop(Avalonia.Controls.Window window)
    {
        // The Win32 Avalonia shell has an ordinary HWND; topmost is a SetWindowPos operation, not a
        // separate platform API. Keep this synchronous so an immediately following capture cannot
        // race a surface insertion scheduled later. SWP_NOACTIVATE preserves the clickthrough
        // overlay's focused-game contract together with WS_EX_NOACTIVATE.
        window.Topmost = true;
        var hwnd = HandleOf(window);
        if (hwnd != 0)
        {
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOOWNERZORDER);
        }
    }

    public void BringToCurrentDesktop(Avalonia.Controls.Window window)
    {
        if (!window.IsVisible)
        {
            return;
        }
        var hwnd = HandleOf(window);
        // IsOnCurrent returns a nullable result; only a definite false continues, so an unknown
        // answer leaves the window alone.
        if (hwnd == 0 || VirtualDesktops.IsOnCurrent(hwnd) != false)
        {
            return;
        }
        // Recreate the shell on the current desktop. The call is confined to the shown-but-elsewhere
        // branch above, so ordinary toggling does not flicker the window.
        window.Hide();
        window.Show();
        // Checked again because showing the window does not always place it on the current
        // desktop.
        if (VirtualDesktops.IsOnCurrent(hwnd) != false)
        {
            return;
        }
        // Explorer can still leave a freshly shown window on its start-up desktop; move it to the
        // desktop of the foreground window when that one is known.
        var foreground = Native.GetForegroundWindow();
        // The foreground window's desktop is used only when it is a different window and its
        // desktop is known.
        if (foreground != 0 && foreground != hwnd && VirtualDesktops.DesktopOf(foreground) is { } target)
        {
            VirtualDesktops.Move(hwnd, target);
        }
    }

    public PixelPoint CursorPosition()
    {
        // Returns (0,0) when the cursor position cannot be read.
        return Native.GetCursorPos(out var p) != 0 ? new PixelPoint(p.X, p.Y) : default;
    }

    /// <summary>
    /// Bit 0x8000 of the key state means the button is down at the time of the call.
    /// </summary>
    public bool IsLeftButtonDown() =>
        // Reports the physical button even when SPI_SETSWAPBUTTON has swapped primary/secondary.
        (Native.GetAsyncKeyState(Native.GetSystemMetrics(Native.SM_SWAPBUTTON) != 0
            ? Native.VK_RBUTTON : Native.VK_LBUTTON) & 0x8000) != 0;

    public bool OpenUrl(string url)
    {
        // Refused when the link does not pass IsOpenableUrl, and never opened during a test run.
        if (!Desktop.IsOpenableUrl(url) || AppEnvironment.IsTest)
        {
            return false;
        }
        // ShellExecute reports success with a value greater than 32.
        return Native.ShellExecute(0, "open", Desktop.Escaped(url), null, null, 1) > 32;
    }

    /// <summary>
    /// Returns 0 until the platform has created the window's handle.
    /// </summary>
    internal static IntPtr HandleOf(Avalonia.Controls.Window window) =>
        window.TryGetPlatformHandle() is { } handle ? handle.Handle : 0;

    /// <summary>
    /// Creates the style once per window; later calls return the same object, so the callbacks are
    /// registered only once.
    /// </summary>
    internal WindowStyle StyleFor(Avalonia.Controls.Window window)
    {
        if (styles.TryGetValue(window, out var style))
        {
            return style;
        }
        style = new WindowStyle(window);
        styles.Add(window, style);
        // Avalonia composes the window styles through this callback, so the overlay bits are kept
        // whenever it recomposes them; the hook answers WM_MOUSEACTIVATE for a window that is already up.
        Avalonia.Controls.Win32Properties.AddWindowStylesCallback(
            window, style.Compose);
        Avalonia.Controls.Win32Properties.AddWndProcHookCallback(
            window, style.Hook);
        return style;
    }

    /// <summary>
    /// Created on first use; the forwarders read the events when they fire, so handlers added later
    /// still receive input.
    /// </summary>
    private InputHooks Hooks => hooks ??= new InputHooks
    {
        KeyDown = key => GlobalKeyDown?.Invoke(key),
        PointerMoved = point => GlobalPointerMoved?.Invoke(point),
    };

    // A pointer hook can only come from StartPointerWatch, so the installed one is that watch's.
    internal bool PointerHookOn => hooks?.MouseOn == true;

    public event Action<GlobalKey>? GlobalKeyDown;
    public event Action<PixelPoint>? GlobalPointerMoved;

    /// <summary>
    /// Counted so overlapping users share one hook: two starts and one stop keep it installed, the
    /// second stop removes it.
    /// </summary>
    public bool StartKeyWatch()
    {
        // Incremented before installing and undone on failure, so a failed start leaves the count
        // unchanged.
        keyWatchers++;
        if (Hooks.KeysOn)
        {
            return true;
        }
        if (Hooks.WatchKeys(true))
        {
            return true;
        }
        keyWatchers--;
        return false;
    }

    /// <summary>
    /// Extra stops at zero are ignored, so the count never goes negative.
    /// </summary>
    public void StopKeyWatch()
    {
        if (keyWatchers == 0)
        {
            return;
        }
        // The hook is removed only when the last watcher stops.
        if (--keyWatchers == 0)
        {
            hooks?.WatchKeys(false);
        }
    }

    /// <summary>
    /// Same counting as StartKeyWatch, applied to the pointer hook.
    /// </summary>
    public bool StartPointerWatch()
    {
        pointerWatchers++;
        if (Hooks.MouseOn)
        {
            return true;
        }
        if (Hooks.WatchMouse(true))
        {
            return true;
        }
        pointerWatchers--;
        return false;
    }

    public void StopPointerWatch()
    {
        if (pointerWatchers == 0)
        {
            return;
        }
        if (--pointerWatchers == 0)
        {
            hooks?.WatchMouse(false);
        }
    }

    /// <summary>
    /// Sequential layout with the callback pointer first and the context second, matching the
    /// structure passed to PowerRegisterSuspendResumeNotification with DEVICE_NOTIFY_CALLBACK.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
    {
        public unsafe delegate* unmanaged[Stdcall]<nint, uint, nint, uint> Callback;
        public nint Context;
    }

    private const uint DEVICE_NOTIFY_CALLBACK = 2;
    private const uint PBT_APMRESUMESUSPEND = 7;
    private const uint PBT_APMRESUMEAUTOMATIC = 18;
    private static unsafe DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS* resumeParameters;
    /// <summary>
    /// Static because the power callback has no instance; it is locked while OnPower copies it.
    /// </summary>
    private static readonly List<Win32Desktop> resumeListeners = new();
    private Action? systemResumed;

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerRegisterSuspendResumeNotification(
        uint flags, IntPtr recipient, out IntPtr handle);

    /// <summary>
    /// Stored in a plain delegate field combined and removed by hand, so Resumed can invoke it
    /// directly.
    /// </summary>
    public event Action SystemResumed
    {
        add => systemResumed = Delegate.Combine(systemResumed, value) as Action;
        remove => systemResumed = Delegate.Remove(systemResumed, value) as Action;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    private static uint OnPower(IntPtr context, uint type, IntPtr setting)
    {
        // Only resume notifications are handled; every other power event is ignored.
        if (type == PBT_APMRESUMESUSPEND || type == PBT_APMRESUMEAUTOMATIC)
        {
            Win32Desktop[] listeners;
            lock (resumeListeners)
            {
                // Copied under the lock so the UI thread iterates a snapshot while the list may
                // change.
                listeners = resumeListeners.ToArray();
            }
            // Posted to the UI thread so listeners and hook refreshes run there, not on the power
            // notification thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => { foreach (var d in listeners) { d.Resumed(); } });
        }
        return 0;
    }

    /// <summary>
    /// Waking from sleep or hibernation: the low-level hooks are refreshed and listeners are told.
    /// </summary>
    internal void Resumed()
    {
        hooks?.Refresh();
        systemResumed?.Invoke();
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST finds a monitor even for a point outside every screen; if that
    /// monitor cannot be described, a fixed default screen is returned.
    /// </summary>
    public DesktopScreen ScreenAt(PixelPoint point)
    {
        // 2 = MONITOR_DEFAULTTONEAREST.
        return Describe(Native.MonitorFromPoint(new Native.POINT { X = point.X, Y = point.Y }, 2))
            ?? new DesktopScreen(new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), 1d, true);
    }

    /// <summary>
    /// Every monitor, through MonitorFound; the screen at the origin stands in when none can be
    /// described.
    /// </summary>
    public unsafe IReadOnlyList<DesktopScreen> Screens()
    {
        var screens = new List<DesktopScreen>();
        var handle = GCHandle.Alloc(screens);
        try
        {
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, &MonitorFound, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            handle.Free();
        }
        return screens.Count > 0 ? screens : [ScreenAt(default)];
    }

    /// <summary>
    /// Enumeration callback: param is a GCHandle to the list that collects the screens, and
    /// returning 1 continues to the next monitor.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int MonitorFound(IntPtr monitor, IntPtr hdc, Native.RECT* rect, IntPtr param)
    {
        if (GCHandle.FromIntPtr(param).Target is List<DesktopScreen> screens && Describe(monitor) is { } screen)
        {
            screens.Add(screen);
        }
        return 1;
    }

    /// <summary>
    /// Returns null for a zero handle or when the monitor info cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DesktopScreen? Describe(IntPtr monitor)
    {
        if (monitor == 0)
        {
            return null;
        }
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (Native.GetMonitorInfo(monitor, ref info) == 0)
        {
            return null;
        }
        var scale = 1d;
        try
        {
            // Example: 144 DPI gives a scale of 1.5; a failed call, a zero DPI or a missing DPI
            // export keeps the scale at 1.
            if (Native.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0)
            {
                scale = dpiX / 96d;
            }
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }
        // Bit 1 of dwFlags marks the primary monitor.
        return new DesktopScreen(ToRect(info.rcMonitor), ToRect(info.rcWork), scale, (info.dwFlags & 1) != 0);
    }

    /// <summary>
    /// Width and height are clamped at zero, so an inverted rectangle becomes empty.
    /// </summary>
    internal static PixelRect ToRect(Native.RECT r) =>
        new(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Explorer's disabled-entry table: an odd first byte of the value marks the entry disabled.
    private const string StartupApprovedKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private const string ClassesKey = @"Software\Classes";

    private WaveOutMixer? mixer;
    internal string RunValueName { get; set; } = "FenneFen";

    internal WaveOutMixer Mixer => mixer ??= new WaveOutMixer();
    internal bool HasMixer => mixer is not null;

    // The executable path, quoted so a path with spaces stays one argument.
    internal static string LaunchCommand =>
        $"\"{Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FenneFen.exe")}\"";

    /// <summary>
    /// True only when a non-empty Run value exists and Explorer has not marked it disabled.
    /// </summary>
    public bool LaunchAtLogin
    {
        get
        {
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing key, a non-string value or an empty string all read as off.
                if (run?.GetValue(RunValueName) is not string value || value.Length == 0)
                {
                    return false;
                }
                using var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupApprovedKey);
                // A StartupApproved "disabled" entry overrides a present Run value.
                return approved?.GetValue(RunValueName) is not byte[] state
                    || state.Length == 0 || (state[0] & 1) == 0;
            }
            catch (Exception)
            {
                // Reporting false is the same answer as "entry not found" and the host stays usable.
                return false;
            }
        }
        // Turning it on writes the Run value and clears a disabled row; turning it off deletes
        // only the Run value.
        set
        {
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                if (value)
                {
                    run.SetValue(RunValueName, LaunchCommand, Microsoft.Win32.RegistryValueKind.String);
                    // Explorer's "Startup apps" Off stays a persisted STATE in StartupApproved, not a
                    // removal of the Run value. Re-enabling must therefore clear only this value's
                    // disabled row; deleting the subkey, another value, or the background marker would
                    // reset state Explorer owns outside FenneFen's own preference.
                    using var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        StartupApprovedKey, writable: true);
                    approved?.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
                else
                {
                    // A missing value is not an error.
                    run.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception)
            {   // A read-only or policy-locked HKCU still presents a usable control.
            }
        }
    }

    /// <summary>
    /// Rewrites the login entry when its path no longer matches (the binary moved): a stale non-empty
    /// value otherwise starts the wrong executable at every login. Opened writable, but the value is
    /// only written when it actually needs replacing. A missing or empty entry is left alone.
    /// </summary>
    public void RepairLaunchAtLogin()
    {
        // A test run must not rewrite the real login entry.
        if (AppEnvironment.IsTest && RunValueName == "FenneFen")
        {
            return;
        }
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Replaced only when a non-empty value differs exactly from the current quoted
            // command; a matching value is never rewritten.
            if (run?.GetValue(RunValueName) is string value && value.Length > 0 && value != LaunchCommand)
            {
                run.SetValue(RunValueName, LaunchCommand, Microsoft.Win32.RegistryValueKind.String);
            }
        }
        catch (Exception)
        {
            // A read-only or policy-locked HKCU is the same failure registration accepts.
        }
    }

    // The link arrives as its own quoted argument.
    internal static string UrlCommand => $"{LaunchCommand} \"%1\"";

    /// <summary>
    /// Writes the scheme under the current user's classes so links of that scheme start this
    /// executable with the link as an argument.
    /// </summary>
    public void RegisterUrlScheme(string scheme)
    {
        // A test run must not repoint the real scheme at a test executable.
        if (AppEnvironment.IsTest && scheme == "fennefen")
        {
            return;
        }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\" + scheme);
            key.SetValue("", "URL:FenneFen", Microsoft.Win32.RegistryValueKind.String);
            // The empty "URL Protocol" value is what marks the key as a URL scheme handler.
            key.SetValue("URL Protocol", "", Microsoft.Win32.RegistryValueKind.String);
            using (var icon = key.CreateSubKey("DefaultIcon"))
            {
                // Uses the executable's first icon, resource index 0.
                icon.SetValue("", $"{LaunchCommand},0", Microsoft.Win32.RegistryValueKind.String);
            }
            // The open command receives the link in place of %1.
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", UrlCommand, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception)
        {
            // A read-only or policy-locked HKCU still presents a usable control.
        }
    }

    // The registered open command for a scheme.
    internal static string? UrlSchemeCommand(string scheme)
    {
        // Null when the scheme or its command is not registered.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Classes\" + scheme + @"\shell\open\command");
        return key?.GetValue("") as string;
    }

    // The raw Run value.
    internal string? RunValue()
    {
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(RunValueName) as string;
    }

    /// <summary>
    /// Plays a PCM clip through the shared mixer when sound is available.
    /// </summary>
    public void PlayPcm(float[] samples, int sampleRate, float volume)
    {
        // Nothing plays and no mixer is created when sound is unavailable.
        if (AppEnvironment.CanPlaySound)
        {
            Mixer.Play(samples, sampleRate, volume);
        }
    }

    /// <summary>
    /// Goes through the Mixer property, so it creates the mixer if none exists yet.
    /// </summary>
    public void StopPcm(float[] samples) => Mixer.Stop(samples);

    /// <summary>
    /// Lists top-level windows of other processes that pass the filters in Describe, keeping the
    /// order AllTopLevelWindows gives.
    /// </summary>
    public IReadOnlyList<DesktopWindowInfo> VisibleWindows(Avalonia.Controls.Window? excluding = null)
    {
        var own = (uint) Environment.ProcessId;
        var except = excluding is null ? 0 : HandleOf(excluding);
        var windows = new List<DesktopWindowInfo>();
        foreach (var hwnd in AllTopLevelWindows())
        {
            // With no excluded window the compared value is 0, which no listed handle has.
            if (hwnd == except)
            {
                continue;
            }
            if (Describe(hwnd, own) is { } info)
            {
                windows.Add(info);
            }
        }
        return windows;
    }

    /// <summary>
    /// The window the player is in when a new overlay opens over it.
    ///
    /// GetForegroundWindow returns null or the excluded window while focus is between windows and
    /// straight after a window is disposed; the topmost real window is taken then.
    /// </summary>
    public DesktopWindowInfo? FrontWindow(Avalonia.Controls.Window? excluding = null)
    {
        // Prefers the foreground window when it is usable; otherwise falls back to the first
        // visible window.
        var own = (uint) Environment.ProcessId;
        var foreground = Native.GetForegroundWindow();
        var except = excluding is null ? 0 : HandleOf(excluding);
        // The foreground window must pass the same filters as VisibleWindows, so the program's own
        // window or a tool window is never returned from here.
        if (foreground != 0 && foreground != except && Describe(foreground, own) is { } front)
        {
            return front;
        }
        // Null when no window passes the filters.
        var windows = VisibleWindows(excluding);
        return windows.Count > 0 ? windows[0] : null;
    }

    /// <summary>
    /// The foreground hook is installed with the first subscriber and removed with the last.
    /// </summary>
    public event Action? FrontWindowChanged
    {
        add
        {
            frontWindowChanged += value;
            if (frontWindowChanged is not null && frontHook == 0)
            {
                InstallFrontHook();
            }
        }
        remove
        {
            frontWindowChanged -= value;
            if (frontWindowChanged is null && frontHook != 0)
            {
                Native.UnhookWinEvent(frontHook);
                frontHook = 0;
                // The static pointer is cleared only if it still names this instance, so another
                // instance's watcher is not dropped.
                if (ReferenceEquals(frontWatcher, this))
                {
                    frontWatcher = null;
                }
            }
        }
    }

    private static Win32Desktop? frontWatcher;
    private IntPtr frontHook;
    private Action? frontWindowChanged;

    [UnmanagedCallersOnly]
    private static void ForegroundChanged(IntPtr hook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        // Reads the handler at event time through the static watcher; with no watcher or no
        // subscribers nothing is posted.
        var handler = frontWatcher?.frontWindowChanged;
        if (handler is not null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => handler());
        }
    }

    /// <summary>
    /// Returns a description only for a visible, non-minimized window of another process that looks
    /// like an application window; every filter below rejects one kind of surface.
    /// </summary>
    private DesktopWindowInfo? Describe(IntPtr hwnd, uint ownProcess)
    {
        if (Native.IsWindowVisible(hwnd) == 0 || Native.IsIconic(hwnd) != 0)
        {
            return null;
        }
        // Windows of the program's own process are never returned.
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == ownProcess)
        {
            return null;
        }
        // WS_EX_APPWINDOW overrides the tool-window and no-activate rejections below.
        var exStyle = (uint) Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        // Tool windows (the clipboard list, IMEs, tooltips) are not where a game is played.
        if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0 &&
            (exStyle & Native.WS_EX_APPWINDOW) == 0)
        {
            return null;
        }
        // Windows that never activate are not where a game is played either.
        if ((exStyle & Native.WS_EX_NOACTIVATE) != 0 &&
            (exStyle & Native.WS_EX_APPWINDOW) == 0)
        {
            return null;
        }
        // Cloaked windows are other UWP apps' suspended cores on other virtual desktops: still
        // IsWindowVisible, not iconic, and never what a hit-tester should find.
        if (IsCloaked(hwnd))
        {
            return null;
        }
        // Nearly transparent layered windows do not count as coverage.
        if ((exStyle & Native.WS_EX_LAYERED) != 0 &&
            Native.GetLayeredWindowAttributes(hwnd, out _, out var alpha, out var flags) != 0 &&
            (flags & Native.LWA_ALPHA) != 0 &&
            alpha < 26)
        {
            return null;
        }
        var cls = ClassName(hwnd);
        if (ShellClasses.Contains(cls))
        {
            return null;
        }
        // Windows one pixel wide or high, or with no readable bounds, are rejected.
        var bounds = FrameBounds(hwnd);
        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
            return null;
        }
        return new DesktopWindowInfo(hwnd, Title(hwnd), ProcessName(pid), bounds, false);
    }

    /// <summary>
    /// A failed DWM query counts as not cloaked.
    /// </summary>
    private static unsafe bool IsCloaked(IntPtr hwnd)
    {
        int cloaked = 0;
        return Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, &cloaked, sizeof(int)) == 0 &&
               cloaked != 0;
    }

    // Shell surfaces that are never a game window.
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman",       // The desktop itself is never what a game window is.
        "WorkerW",       // The desktop's own surface; an open space is not a window to measure.
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow",
        "XamlExplorerHostIslandWindow",
    };

    /// <summary>
    /// Returns an empty string for untitled windows or when the length cannot be read.
    /// </summary>
    private static unsafe string Title(IntPtr hwnd)
    {
        var length = Native.GetWindowTextLengthW(hwnd);
        if (length <= 0)
        {
            return "";
        }
        // Capped at 1024 characters including the terminator, so longer titles are cut to 1023
        // characters.
        var buffer = stackalloc char[Math.Min(length + 1, 1024)];
        var copied = Native.GetWindowTextW(hwnd, buffer, Math.Min(length + 1, 1024));
        // A negative copy count yields an empty string.
        return new string(buffer, 0, Math.Max(0, copied));
    }

    private static unsafe string ClassName(IntPtr hwnd)
    {
        var buffer = stackalloc char[256];
        var copied = Native.GetClassNameW(hwnd, buffer, 256);
        return new string(buffer, 0, Math.Max(0, copied));
    }

    // A PID's name is fixed for the process's lifetime, and the watcher asks about the same
    // process many times a second; keeping the known names avoids opening a handle per call.
    private readonly Dictionary<uint, string> processNames = new();

    /// <summary>
    /// Returns the executable file name without extension, or an empty string when the process
    /// cannot be opened or queried; both outcomes are cached.
    /// </summary>
    private unsafe string ProcessName(uint pid)
    {
        if (processNames.TryGetValue(pid, out var known))
        {
            return known;
        }
        var name = "";
        // The limited query right is enough to read the image path.
        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, 0, pid);
        if (process != 0)
        {
            try
            {
                var buffer = stackalloc char[1024];
                var capacity = 1024;
                // On success capacity holds the number of characters written, which bounds the
                // string below.
                if (Native.QueryFullProcessImageName(process, 0, buffer, ref capacity) != 0)
                {
                    name = Path.GetFileNameWithoutExtension(new string(buffer, 0, capacity));
                }
            }
            finally
            {
                Native.CloseHandle(process);
            }
        }
        // Once more than 256 names are cached the whole cache is cleared instead of evicting
        // single entries.
        if (processNames.Count > 256)
        {
            processNames.Clear();
        }
        return processNames[pid] = name;
    }

    /// <summary>
    /// Filters all top-level windows down to those whose owning process is this one.
    /// </summary>
    internal static List<IntPtr> OwnWindows()
    {
        var own = (uint) Environment.ProcessId;
        return AllTopLevelWindows().Where(h =>
        {
            Native.GetWindowThreadProcessId(h, out var pid);
            return pid == own;
        }).ToList();
    }

    /// <summary>
    /// Enumeration callback: param is a GCHandle to the list that collects handles, and returning 1
    /// keeps the enumeration going.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int WindowFound(IntPtr hwnd, IntPtr param)
    {
        if (GCHandle.FromIntPtr(param).Target is List<IntPtr> windows)
        {
            windows.Add(hwnd);
        }
        return 1;
    }

    /// <summary>Every top-level window, front to back, through WindowFound.</summary>
    internal static unsafe List<IntPtr> AllTopLevelWindows()
    {
        var windows = new List<IntPtr>();
        var handle = GCHandle.Alloc(windows);
        try
        {
            Native.EnumWindows(&WindowFound, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            handle.Free();
        }
        return windows;
    }

    /// <summary>Listens for foreground changes anywhere on the desktop, for FrontWindowChanged.</summary>
    private unsafe void InstallFrontHook()
    {
        frontWatcher = this;
        frontHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, 0,
            &ForegroundChanged, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
    }

    /// <summary>
    /// Keeps the show-event hook on this process's windows while any of them should be hidden or
    /// still owes an affinity change, and removes it otherwise.
    /// </summary>
    private unsafe void WatchShownWindows()
    {
        bool wanted = hideAll || hiddenWindows.Count > 0 || staleAffinity.Count > 0;
        if (wanted && captureHook == 0)
        {
            captureWatcher = this;
            captureHook = Native.SetWinEventHook(Native.EVENT_OBJECT_SHOW, Native.EVENT_OBJECT_SHOW, 0,
                &OwnObjectEvent, (uint)Environment.ProcessId, 0, Native.WINEVENT_OUTOFCONTEXT);
        }
        else if (!wanted && captureHook != 0)
        {
            Native.UnhookWinEvent(captureHook);
            captureHook = 0;
            if (ReferenceEquals(captureWatcher, this)) captureWatcher = null;
        }
    }

    /// <summary>
    /// Holds one window's wanted extended-style bits and writes them either through Avalonia's
    /// compose callback or straight to the handle.
    /// </summary>
    internal sealed class WindowStyle
    {
        private readonly Avalonia.Controls.Window owner;
        /// <summary>
        /// Applied turns true only after Apply finds a handle; SetClickThrough uses it to know the
        /// bits have reached the window.
        /// </summary>
        public bool Overlay, Focusable, Layered, ClickThrough, Applied;
        /// <summary>
        /// Set once SetLayeredWindowAttributes succeeds, so it is not called again on later
        /// applies.
        /// </summary>
        private bool layeredReady;

        public WindowStyle(Avalonia.Controls.Window window) => owner = window;

        /// <summary>
        /// Leaves the basic style as Avalonia planned and changes only the extended style.
        /// </summary>
        public (uint Style, uint ExStyle) Compose(uint style, uint exStyle) =>
            (style, Extended(exStyle));

        // Applies this window's bits on top of whatever Avalonia planned.
        public uint Extended(uint ex)
        {
            // Example: starting from 0 with Overlay and Layered set, not focusable and not
            // click-through, the result is WS_EX_TOOLWINDOW, WS_EX_NOACTIVATE and WS_EX_LAYERED.
            if (Overlay)
            {
                ex |= Native.WS_EX_TOOLWINDOW;
                ex &= ~Native.WS_EX_APPWINDOW;
                if (Focusable)
                {
                    ex &= ~Native.WS_EX_NOACTIVATE;
                }
                else
                {
                    ex |= Native.WS_EX_NOACTIVATE;
                }
            }
            if (Layered)
            {
                ex |= Native.WS_EX_LAYERED;
            }
            // The transparent bit is cleared as well as set, so turning click-through off takes
            // effect on a handle that had it.
            if (ClickThrough)
            {
                ex |= Native.WS_EX_TRANSPARENT;
            }
            else
            {
                ex &= ~Native.WS_EX_TRANSPARENT;
            }
            return ex;
        }

        /// <summary>
        /// Does nothing until the window has a handle; then merges the bits into the current
        /// extended style.
        /// </summary>
        public void Apply()
        {
            var hwnd = Win32Desktop.HandleOf(owner!);
            if (hwnd == 0)
            {
                return;
            }
            var exStyle = (uint) Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
            var wanted = Extended(exStyle);
            // SetWindowLong is called only when the merged style differs from the live one.
            if (wanted != exStyle)
            {
                Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, (nint) wanted);
            }
            // A layered window is not shown until its layered attributes are set, so full opacity
            // is set once it first becomes layered.
            if ((wanted & Native.WS_EX_LAYERED) != 0 && !layeredReady)
            {
                layeredReady = Native.SetLayeredWindowAttributes(hwnd, 0, 255, Native.LWA_ALPHA) != 0;
            }
            Applied = true;
        }

        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE keeps a click on a click-only overlay from
        // activating it.
        public nint Hook(nint hwnd, uint msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == Native.WM_MOUSEACTIVATE && Overlay && !Focusable)
            {
                handled = true;
                return Native.MA_NOACTIVATE;
            }
            // Other messages pass through untouched, since handled is left false.
            return 0;
        }
    }

    /// <summary>
    /// Keeps a click-only overlay from activating, so the click lands on the game, and from
    /// taking keyboard focus. A CBT hook vetoes HCBT_ACTIVATE and HCBT_SETFOCUS for the guarded
    /// windows by returning 1; everything else passes through.
    /// </summary>
    private static partial class NoActivate
    {
        /// <summary>
        /// Guards the window's handle once it exists, installing the UI thread's CBT hook with the
        /// first guarded window; a closed window is let go.
        /// </summary>
        public static unsafe void Guard(Avalonia.Controls.Window window)
        {
            if (window.TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == 0)
            {
                window.Opened += (_, _) => Guard(window);
                return;
            }
            if (!windows.Add(hwnd)) return;
            window.Closed += (_, _) => windows.Remove(hwnd);
            if (hook == 0)
                hook = Native.SetWindowsHookEx(Native.WH_CBT, &CbtProc, 0, Native.GetCurrentThreadId());
        }

        private const int HCBT_ACTIVATE = 5;
        private const int HCBT_SETFOCUS = 9;
        /// <summary>
        /// Handle of the CBT hook shared by every guarded window.
        /// </summary>
        private static nint hook;
        /// <summary>
        /// Handles of the guarded windows that CbtProc checks.
        /// </summary>
        private static readonly HashSet<nint> windows = new();

        [UnmanagedCallersOnly]
        private static nint CbtProc(int code, nint wParam, nint lParam)
        {
            // For these two codes wParam is the handle of the window being activated or focused,
            // so only guarded windows are vetoed.
            if ((code == HCBT_ACTIVATE || code == HCBT_SETFOCUS) &&
                windows.Contains(wParam))
            {
                return 1;
            }
            // Every other event goes on to the next hook.
            return Native.CallNextHookEx(0, code, wParam, lParam);
        }
    }
}
