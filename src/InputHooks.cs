/*
 * The low-level keyboard and mouse hooks behind Win32Desktop's global key and pointer watches. Each
 * hook is installed on demand and removed when its watch ends; the callbacks are static, so the
 * installed instance is reached through a static field, and every event is passed on to the next
 * hook untouched. Key presses and pointer moves are posted to the UI thread. Refresh reinstalls
 * the hooks that are on, since Windows can drop low-level hooks across sleep.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;

namespace FenneFen;

[SupportedOSPlatform("windows")]
internal sealed unsafe class InputHooks
{
    private static InputHooks? current;
    private nint keyHook;
    private nint mouseHook;

    public Action<GlobalKey>? KeyDown { get; set; }
    public Action<PixelPoint>? PointerMoved { get; set; }

    public bool KeysOn => keyHook != 0;
    public bool MouseOn => mouseHook != 0;

    /// <summary>Installs or removes the keyboard hook; true when it ends up as asked.</summary>
    public bool WatchKeys(bool on)
    {
        current = this;
        if (on == KeysOn) return true;
        if (!on)
        {
            Native.UnhookWindowsHookEx(keyHook);
            keyHook = 0;
            return true;
        }
        keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, &KeyProc, Native.GetModuleHandle(null), 0);
        return keyHook != 0;
    }

    public bool WatchMouse(bool on)
    {
        current = this;
        if (on == MouseOn) return true;
        if (!on)
        {
            Native.UnhookWindowsHookEx(mouseHook);
            mouseHook = 0;
            return true;
        }
        mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, &MouseProc, Native.GetModuleHandle(null), 0);
        return mouseHook != 0;
    }

    public void Refresh()
    {
        if (KeysOn)
        {
            WatchKeys(false);
            WatchKeys(true);
        }
        if (MouseOn)
        {
            WatchMouse(false);
            WatchMouse(true);
        }
    }

    /// <summary>A key that was already down when pressed again counts as a repeat.</summary>
    private static readonly bool[] down = new bool[256];

    [UnmanagedCallersOnly]
    private static nint KeyProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && current is { } hooks)
        {
            var info = (Native.KBDLLHOOKSTRUCT*)lParam;
            int key = (int)(info->vkCode & 0xFF);
            if (wParam == Native.WM_KEYDOWN || wParam == Native.WM_SYSKEYDOWN)
            {
                var pressed = new GlobalKey(key, down[key]);
                down[key] = true;
                if (hooks.KeyDown is { } handler) Avalonia.Threading.Dispatcher.UIThread.Post(() => handler(pressed));
            }
            else
            {
                down[key] = false;
            }
        }
        return Native.CallNextHookEx(0, code, wParam, lParam);
    }

    [UnmanagedCallersOnly]
    private static nint MouseProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && wParam == Native.WM_MOUSEMOVE && current?.PointerMoved is { } handler)
        {
            var info = (Native.MSLLHOOKSTRUCT*)lParam;
            var point = new PixelPoint(info->pt.X, info->pt.Y);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => handler(point));
        }
        return Native.CallNextHookEx(0, code, wParam, lParam);
    }
}
