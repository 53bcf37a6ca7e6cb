/*
 * The shell's virtual desktop manager, reached over COM, and With, which creates it for one call.
 * Off Windows, or when the manager can't be created or throws, With gives the default, null for
 * the nullable results VirtualDesktops asks for.
 */
using System;
using System.Runtime.InteropServices;

namespace FenneFen;

[ComImport]
[Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktopManager
{
    [PreserveSig]
    int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
    [PreserveSig]
    int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
    [PreserveSig]
    int MoveWindowToDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.LPStruct)] Guid desktopId);
}

internal static partial class VirtualDesktops
{
    private static T? With<T>(Func<IVirtualDesktopManager, T> call)
    {
        if (!OperatingSystem.IsWindows()) return default;
        object? manager = null;
        try
        {
            manager = Type.GetTypeFromCLSID(ManagerClass) is { } type ? Activator.CreateInstance(type) : null;
            return manager is IVirtualDesktopManager m ? call(m) : default;
        }
        catch (Exception)
        {
            return default;
        }
        finally
        {
            if (manager != null) Marshal.ReleaseComObject(manager);
        }
    }
}
