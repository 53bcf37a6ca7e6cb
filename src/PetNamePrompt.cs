/*
 * Shows one shared naming window at a time, in first-run or rename mode, tracked by the static
 * window and renaming fields. Close, whether it is called from the view or from the window's own
 * close, fills in the fallback name if none is set and, in first-run mode, moves on to the welcome
 * guide.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Names the critter in a small window of its own: shown once on first run before the welcome
/// page, and again later for a rename.
/// </summary>
public static class PetNamePrompt
{
    static Window window;
    static bool renaming;

    /// <summary>The open chooser, if any.</summary>
    public static Window Window => window;

    /// <summary>Once a name is picked, the welcome page (next step on first run).</summary>
    public static void ShowIfNeeded()
    {
        if (PetName.IsChosen)
        {
            WelcomeGuide.ShowIfNeeded();
            return;
        }
        Show();
    }

    /// <summary>Rename later; closing doesn't lead on to the welcome page.</summary>
    public static void ShowRename() => Show(renaming: true);

    public static void Show(bool renaming = false)
    {
        if (window != null)
        {
            // Same mode just brings the window forward; a different mode replaces it.
            if (PetNamePrompt.renaming == renaming)
            {
                window.Activate();
                return;
            }
            var old = window;
            // Cleared before closing so the old window's Closed handler sees it is no longer
            // current and does not run Close.
            window = null;
            old.Close();
        }
        PetNamePrompt.renaming = renaming;
        var panel = new Window
        {
            Title = renaming ? "Rename Your Critter" : "Pick Your Critter",
            Content = new PetNamePromptView(renaming, Close),
            SizeToContent = SizeToContent.Height,
            Width = 400,
            CanResize = false,
            CanMinimize = false,
            CanMaximize = false,
            Topmost = true,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Arcade.PaperColor),
        };
        // Repaints the background on theme changes until the window closes, when the handler is
        // removed.
        ArcadeTheme.Changed += Repaint;
        panel.Closed += (_, _) =>
        {
            ArcadeTheme.Changed -= Repaint;
            // Runs only for the current window; a window already closed by Close or replaced in
            // Show is detached by then.
            if (ReferenceEquals(window, panel))
            {
                Close(); // finishing through the close button still counts as choosing
            }
        };
        window = panel;
        panel.Show();
        panel.Activate();

        void Repaint() => panel.Background = new SolidColorBrush(Arcade.PaperColor);
    }

    public static void Close()
    {
        if (!PetName.IsChosen)
        {
            PetName.Set(PetName.Fallback); // never leave the critter unnamed
        }
        var closing = window;
        // Cleared first so the Closed handler skips its own call back into Close.
        window = null;
        closing?.Close();
        if (!renaming)
        {
            WelcomeGuide.ShowIfNeeded();
        }
    }
}
