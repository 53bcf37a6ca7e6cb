/*
 * The Win32, DWM, GDI, waveOut and WinRT entry points the Windows desktop code calls, with the
 * structures and constants they take. Everything is blittable, so no marshalling runs; strings go
 * through char buffers, and callbacks are unmanaged function pointers to [UnmanagedCallersOnly]
 * methods. Only Windows reaches these.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenneFen;

[SupportedOSPlatform("windows")]
internal static unsafe class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo reads cbSize first, so callers set it to sizeof(MONITORINFO) before the
        /// call or it fails.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// biSize holds sizeof(BITMAPINFOHEADER); a negative biHeight makes CreateDIBSection lay
        /// rows out top-down.
        /// </summary>
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// Pack = 2 keeps the struct at 18 bytes: fields at offsets 0, 2, 4, 8, 12, 14 and 16, where
    /// default packing would pad it to 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        /// <summary>
        /// For PCM, nBlockAlign is nChannels times wBitsPerSample / 8, and nAvgBytesPerSec is
        /// nSamplesPerSec times that; mono 16-bit at 44100 Hz gives 2 and 88200.
        /// </summary>
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        /// <summary>
        /// cbSize counts extra format bytes after the struct, which is 0 for plain PCM.
        /// </summary>
        public ushort cbSize;
    }

    /// <summary>
    /// waveOut keeps the address of a prepared header and of its lpData buffer until the buffer is
    /// done, so neither may move or be freed while queued.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WAVEHDR
    {
        public byte* lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        /// <summary>
        /// The driver sets WHDR_DONE in these flags once it has played the buffer.
        /// </summary>
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        /// <summary>
        /// vkCode is the virtual key code of the key that changed.
        /// </summary>
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        /// <summary>
        /// The cursor position in screen coordinates.
        /// </summary>
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Together with WS_EX_LAYERED, this style lets mouse input pass through the window to whatever
    /// is beneath it.
    /// </summary>
    public const uint WS_EX_TRANSPARENT = 0x20;
    public const uint WS_EX_TOOLWINDOW = 0x80;
    public const uint WS_EX_APPWINDOW = 0x40000;
    /// <summary>
    /// A window needs this style before SetLayeredWindowAttributes with LWA_ALPHA has any effect.
    /// </summary>
    public const uint WS_EX_LAYERED = 0x80000;
    public const uint WS_EX_NOACTIVATE = 0x08000000;
    public const uint LWA_ALPHA = 2;
    public const uint GA_ROOT = 2;
    public const uint WDA_NONE = 0;
    public const uint WDA_MONITOR = 1;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// Passed as the insert-after handle to SetWindowPos; combined with SWP_NOMOVE and SWP_NOSIZE,
    /// the call changes only z-order.
    /// </summary>
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOMOVE = 0x2;
    public const uint SWP_NOACTIVATE = 0x10;
    public const uint SWP_NOOWNERZORDER = 0x200;
    /// <summary>
    /// GetAsyncKeyState reports the physical mouse buttons, so this metric says whether left and
    /// right need swapping.
    /// </summary>
    public const int SM_SWAPBUTTON = 23;
    public const int VK_LBUTTON = 1;
    public const int VK_RBUTTON = 2;
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>
    /// ORed with SRCCOPY so BitBlt from a screen DC also copies layered windows.
    /// </summary>
    public const uint CAPTUREBLT = 0x40000000;
    public const uint PW_RENDERFULLCONTENT = 2;
    public const uint DIB_RGB_COLORS = 0;
    /// <summary>
    /// Yields the visible frame as a RECT, without the invisible resize borders that GetWindowRect
    /// includes.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Yields nonzero for windows that DWM hides even though IsWindowVisible reports them as
    /// visible.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint WM_MOUSEACTIVATE = 0x21;
    /// <summary>
    /// Returning this from WM_MOUSEACTIVATE lets a click reach the window without activating it.
    /// </summary>
    public const nint MA_NOACTIVATE = 3;
    public const uint EVENT_SYSTEM_FOREGROUND = 3;
    public const uint EVENT_OBJECT_SHOW = 0x8002;
    /// <summary>
    /// Out-of-context event callbacks run on the thread that set the hook, which must pump messages
    /// for them to arrive.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0;
    public const int WH_CBT = 5;
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    /// <summary>
    /// These are nint because a hook procedure's wParam is compared against them directly.
    /// </summary>
    public const nint WM_KEYDOWN = 0x100;
    public const nint WM_SYSKEYDOWN = 0x104;
    public const nint WM_MOUSEMOVE = 0x200;
    public const ushort WAVE_FORMAT_PCM = 1;
    /// <summary>
    /// Asks waveOutOpen for the default output device rather than a numbered one.
    /// </summary>
    public const uint WAVE_MAPPER = uint.MaxValue;
    /// <summary>
    /// With this flag, the callback argument is an event handle that is signalled as buffers
    /// finish.
    /// </summary>
    public const uint CALLBACK_EVENT = 0x50000;
    public const uint MMSYSERR_NOERROR = 0;
    public const uint WHDR_DONE = 1;

    /// <summary>
    /// No CharSet is given for most imports, so the W entry points are named explicitly and strings
    /// pass as char pointers.
    /// </summary>
    private const string User = "user32.dll", Gdi = "gdi32.dll", Kernel = "kernel32.dll", Dwm = "dwmapi.dll",
        Wave = "winmm.dll", WinRt = "combase.dll";

    /// <summary>
    /// Win32 BOOL results stay int to keep signatures blittable; any nonzero value means true.
    /// </summary>
    [DllImport(User)] public static extern int IsWindow(nint hwnd);
    [DllImport(User)] public static extern int IsIconic(nint hwnd);
    [DllImport(User)] public static extern int IsWindowVisible(nint hwnd);
    [DllImport(User)] public static extern int GetWindowRect(nint hwnd, out RECT rect);
    [DllImport(User)] public static extern nint GetDC(nint hwnd);
    [DllImport(User)] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport(User)] public static extern int PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport(User, EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLong(nint hwnd, int index);
    [DllImport(User, EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLong(nint hwnd, int index, nint value);
    [DllImport(User)] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport(User, EntryPoint = "SystemParametersInfoW")] public static extern int SystemParametersInfo(uint action, uint param, void* value, uint update);
    [DllImport(User)] public static extern int SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport(User)] public static extern int GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport(User)] public static extern int SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport(User)] public static extern nint GetForegroundWindow();
    [DllImport(User)] public static extern int GetCursorPos(out POINT point);
    /// <summary>
    /// The high bit, which makes the short negative, means the key is down at the moment of the
    /// call.
    /// </summary>
    [DllImport(User)] public static extern short GetAsyncKeyState(int key);
    [DllImport(User)] public static extern int GetSystemMetrics(int index);
    [DllImport(User)] public static extern nint MonitorFromPoint(POINT point, uint flags);
    /// <summary>
    /// The callback returns nonzero to continue enumerating monitors and zero to stop.
    /// </summary>
    [DllImport(User)] public static extern int EnumDisplayMonitors(nint dc, nint clip, delegate* unmanaged<nint, nint, RECT*, nint, int> found, nint data);
    [DllImport(User, EntryPoint = "GetMonitorInfoW")] public static extern int GetMonitorInfo(nint monitor, ref MONITORINFO info);
    /// <summary>
    /// Only top-level windows are visited, and a zero result from the callback stops the walk.
    /// </summary>
    [DllImport(User)] public static extern int EnumWindows(delegate* unmanaged<nint, nint, int> found, nint data);
    [DllImport(User)] public static extern nint SetWinEventHook(uint min, uint max, nint module, delegate* unmanaged<nint, uint, nint, int, int, uint, uint, void> proc, uint process, uint thread, uint flags);
    [DllImport(User)] public static extern int UnhookWinEvent(nint hook);
    [DllImport(User)] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport(User)] public static extern int GetLayeredWindowAttributes(nint hwnd, out uint key, out byte alpha, out uint flags);
    [DllImport(User)] public static extern int SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport(User)] public static extern int GetWindowTextLengthW(nint hwnd);
    /// <summary>
    /// The size argument counts the terminating null, so a buffer for GetWindowTextLengthW
    /// characters needs one more.
    /// </summary>
    [DllImport(User)] public static extern int GetWindowTextW(nint hwnd, char* buffer, int size);
    [DllImport(User)] public static extern int GetClassNameW(nint hwnd, char* buffer, int size);
    [DllImport(User, EntryPoint = "SetWindowsHookExW")] public static extern nint SetWindowsHookEx(int id, delegate* unmanaged<int, nint, nint, nint> proc, nint module, uint thread);
    [DllImport(User)] public static extern int UnhookWindowsHookEx(nint hook);
    [DllImport(User)] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode)] public static extern nint ShellExecute(nint hwnd, string operation, string file, string? parameters, string? directory, int show);
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport(Gdi)] public static extern int BitBlt(nint dc, int x, int y, int width, int height, nint source, int sx, int sy, uint rop);
    [DllImport(Gdi)] public static extern nint CreateCompatibleDC(nint dc);
    /// <summary>
    /// bits receives a pointer to pixel memory owned by the returned bitmap; it stays valid until
    /// DeleteObject frees that bitmap.
    /// </summary>
    [DllImport(Gdi)] public static extern nint CreateDIBSection(nint dc, BITMAPINFOHEADER* header, uint usage, out void* bits, nint section, uint offset);
    /// <summary>
    /// The previously selected object is returned and should be selected back before the DC is
    /// deleted.
    /// </summary>
    [DllImport(Gdi)] public static extern nint SelectObject(nint dc, nint thing);
    [DllImport(Gdi)] public static extern int DeleteObject(nint thing);
    [DllImport(Gdi)] public static extern int DeleteDC(nint dc);
    /// <summary>
    /// Drains queued GDI work so pixels read through a DIB section pointer are current.
    /// </summary>
    [DllImport(Gdi)] public static extern int GdiFlush();

    [DllImport(Dwm)] public static extern int DwmFlush();
    [DllImport(Dwm)] public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, void* value, int size);

    [DllImport(Kernel)] public static extern nint OpenProcess(uint access, int inherit, uint process);
    /// <summary>
    /// size goes in as the buffer capacity in chars and comes back as the count written, without
    /// the null.
    /// </summary>
    [DllImport(Kernel, EntryPoint = "QueryFullProcessImageNameW")] public static extern int QueryFullProcessImageName(nint process, uint flags, char* buffer, ref int size);
    [DllImport(Kernel)] public static extern int CloseHandle(nint handle);
    /// <summary>
    /// A null name yields the module of the running executable.
    /// </summary>
    [DllImport(Kernel, EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport(Kernel)] public static extern uint GetCurrentThreadId();

    [DllImport(Wave)] public static extern uint waveOutGetNumDevs();
    [DllImport(Wave)] public static extern uint waveOutOpen(out nint device, uint id, WAVEFORMATEX* format, nint callback, nint instance, uint flags);
    /// <summary>
    /// Prepare comes before waveOutWrite; unprepare is only done once the buffer shows WHDR_DONE.
    /// </summary>
    [DllImport(Wave)] public static extern uint waveOutPrepareHeader(nint device, WAVEHDR* header, uint size);
    [DllImport(Wave)] public static extern uint waveOutUnprepareHeader(nint device, WAVEHDR* header, uint size);
    [DllImport(Wave)] public static extern uint waveOutWrite(nint device, WAVEHDR* header, uint size);
    /// <summary>
    /// Stops playback and marks every queued buffer done, so they can be unprepared before
    /// waveOutClose.
    /// </summary>
    [DllImport(Wave)] public static extern uint waveOutReset(nint device);
    [DllImport(Wave)] public static extern uint waveOutClose(nint device);

    [DllImport(WinRt)] public static extern int RoInitialize(int type);
    [DllImport(WinRt)] public static extern void RoUninitialize();
    /// <summary>
    /// classId is an HSTRING made with WindowsCreateString; the Guid passes by reference.
    /// </summary>
    [DllImport(WinRt)] public static extern int RoGetActivationFactory(nint classId, in Guid iid, out nint factory);
    /// <summary>
    /// length excludes any terminator; the HSTRING must later be released with WindowsDeleteString.
    /// </summary>
    [DllImport(WinRt)] public static extern int WindowsCreateString(char* text, uint length, out nint hstring);
    [DllImport(WinRt)] public static extern int WindowsDeleteString(nint hstring);
    /// <summary>
    /// The returned buffer belongs to the HSTRING and is valid only until that string is deleted.
    /// </summary>
    [DllImport(WinRt)] public static extern char* WindowsGetStringRawBuffer(nint hstring, out uint length);
}
