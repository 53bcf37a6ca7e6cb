/*
 * The Avalonia application that Program.BuildAvaloniaApp configures: the Fluent theme following
 * the system's light or dark setting, and, once the framework is up, the AppDelegate that runs the
 * launch. ShellApp keeps the delegate for the rest of the app to reach.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace FenneFen;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Default;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
        {
            var app = new AppDelegate();
            ShellApp.Delegate = app;
            app.ApplicationDidFinishLaunching();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
