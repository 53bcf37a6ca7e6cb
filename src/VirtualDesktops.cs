/*
 * Asks the virtual desktop manager, through With, whether a window is on the current desktop and
 * which desktop holds it, and moves a window to another desktop. In each lambda a nonzero status
 * from the manager call becomes null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenneFen;

// Where a window lives in the Windows virtual desktops.
internal static partial class VirtualDesktops
{
    private static readonly Guid ManagerClass = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");
    private static readonly Guid ManagerInterface = new("a5cd92ff-29be-454c-8d04-d82879fb3f1b");

    public static bool? IsOnCurrent(IntPtr hwnd)
    {
        return With<bool?>(m =>
        {
            int r = m.IsWindowOnCurrentVirtualDesktop(hwnd, out bool on);
            return r == 0 ? on : null;
        });
    }

    public static Guid? DesktopOf(IntPtr hwnd)
    {
        return With<Guid?>(m =>
        {
            int r = m.GetWindowDesktopId(hwnd, out Guid id);
            return r == 0 ? id : null;
        });
    }

    public static bool Move(IntPtr hwnd, Guid desktop)
    {
        // With's result is compared to true, so a null from With and a failed move both give
        // false.
        return With<bool?>(m => m.MoveWindowToDesktop(hwnd, desktop) == 0) == true;
    }
}
