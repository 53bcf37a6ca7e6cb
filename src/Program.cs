/*
 * Starts the desktop app as a single running copy and applies downloaded updates around the UI's
 * run. If another copy holds the instance lock, Handover decides from both versions and any
 * payment return link whether this copy takes over or passes its request on and quits. Before the
 * UI starts, a ready update is installed with the lock released, and the lock is reclaimed if the
 * install does not go ahead. After the UI exits, the handover listener stops and the lock is
 * freed. An install queued for exit then runs after settings are flushed, with a relaunch if it
 * returns false.
 */
namespace FenneFen;

using Avalonia;
using Avalonia.Controls;

/// <summary>
/// The desktop entry point.
/// </summary>
public static class Program
{
    /// <summary>The usual Avalonia desktop bootstrap.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Only one copy runs at a time. A second copy either takes over from the running
        // one or hands its request to it and quits.
        if (
            !SingleInstance.TryClaim(
                "FenneFen",
                0
            )
        )
        {
            // A payment return link in the arguments is both reported to Decide and forwarded by
            // the reopen signal.
            var link = Payments.ReturnLink(args);
            // Only a TookOver result lets this copy continue, and every other result ends it here.
            if (
                Handover.Run(
                    Handover.Decide(
                        AppInfo.Version,
                        Handover.RunningVersion(),
                        link != null
                    ),
                    Handover.Request,
                    wait => SingleInstance.TryClaim(
                        "FenneFen",
                        wait
                    ),
                    () => ReopenSignal.Send(link),
                    Handover.Tell
                ) != HandoverResult.TookOver
            )
            {
                return;
            }
        }

        // With no installer, both update steps are skipped.
        var installer = UpdateInstaller.Shared;
        if (installer != null)
        {
            installer.ResolveAttempt();
            if (installer.HasReadyUpdate)
            {
                // The lock is released before Install. A true result ends this process without
                // starting the UI.
                SingleInstance.Release();
                if (installer.Install())
                {
                    return;
                }
                // The install did not go ahead, so claim the single instance again before
                // starting.
                if (!SingleInstance.TryClaim("FenneFen", 0))
                {
                    return;
                }
            }
        }
        // OnExplicitShutdown keeps the app running after its windows close until shutdown is
        // requested explicitly.
        Handover.Announce();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        // The listener is stopped and the lock released before any exit-time install, so a
        // relaunched copy can claim the lock.
        Handover.Stop();
        SingleInstance.Release();

        if (installer is { InstallOnExit: true })
        {
            // Settings are saved before the update replaces the app's files.
            Defaults.Standard.FlushBeforeQuit();
            if (!installer.Install())
            {
                // When the exit-time install returns false, the current version is started again.
                installer.Relaunch();
            }
        }
    }

    /// <summary>Builds the app shell without starting the UI framework.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>().UsePlatformDetect();
    }
}
