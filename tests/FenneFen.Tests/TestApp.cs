using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(FenneFen.Tests.TestApp))]

namespace FenneFen.Tests;

/// <summary>The app on the headless platform, and a pump that runs its dispatcher until a condition holds.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Waits on the dispatcher's own loop, so its timers run too.</summary>
    public static async Task<bool> Wait(Func<bool> done, double seconds = 5)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            await Task.Delay(10);
        }
        return true;
    }

    public static bool Pump(Func<bool> done, double seconds = 5)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return true;
    }
}
