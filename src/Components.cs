/*
 * Shows one borderless, non-activating update prompt at the bottom-right of the primary screen's
 * work area. UpdateNotice keeps the current panel in a static field and closes it before opening
 * another. The view's button callbacks forward to an update checker and close the panel. Placement
 * is recomputed right after Show, on open and on every size change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// The window that says a new build is out. Always nonactivating, so it never takes a click
/// away from whatever the player is using.
/// </summary>
public sealed class UpdateNoticePanel : Window
{
    public UpdateNoticePanel(Control content)
    {
        Title = "FenneFen Update";
        CanResize = false;
        ShowInTaskbar = false;
        // Not activated on show and not focusable, so other windows keep focus.
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        Background = null;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        WindowStartupLocation = WindowStartupLocation.Manual;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = content;
        Desktop.Current.MakeOverlay(this);
    }
}

/// <summary>
/// Owns the one small window that prompts for an update. Showing a notice closes the previous one.
/// </summary>
public static class UpdateNotice
{
    public const double EdgeGap = 16;

    private static UpdateNoticePanel? panel;

    /// <summary>The foreground prompt, or null.</summary>
    public static UpdateNoticePanel? Panel => panel;

    public static void Show(UpdateNoticeKind kind, UpdateChecker? checker = null)
    {
        Close();
        var owner = checker ?? UpdateChecker.Shared;
        var view = new UpdateNoticeView(
            kind,
            onDownload: release =>
            {
                owner.Download(release);
                Close();
            },
            onLater: release =>
            {
                owner.Later(release);
                Close();
            },
            onDone: Close,
            onRestart: release =>
            {
                // Restart closes the prompt before handing off, while the other buttons act first
                // and close afterwards.
                Close();
                owner.Restart(release);
            });
        var shown = new UpdateNoticePanel(view);
        panel = shown;
        shown.Opened += (_, _) => Place(shown);
        shown.SizeChanged += (_, _) => Place(shown);
        shown.Show();
        Place(shown);
        Desktop.Current.KeepOnTop(shown);
    }

    /// <summary>Bottom-right of the screen's work area, in device pixels.</summary>
    public static PixelPoint Origin(DesktopScreen screen, Size size)
    {
        // A non-positive scale falls back to 1. Example: scale 2, size 300×100, work area right
        // 1920 and bottom 1040 give width 600, height 200, gap 32, origin (1288, 808).
        var scale = screen.Scale > 0 ? screen.Scale : 1;
        var area = screen.WorkArea;
        int width = (int)System.Math.Round(size.Width * scale);
        int height = (int)System.Math.Round(size.Height * scale);
        int gap = (int)System.Math.Round(EdgeGap * scale);
        return new PixelPoint(area.Right - width - gap, area.Bottom - height - gap);
    }

    private static void Place(Window window)
    {
        var screens = Desktop.Current.Screens();
        if (screens.Count == 0)
        {
            return;
        }
        // The primary screen if there is one, otherwise the first listed.
        var screen = screens.FirstOrDefault(found => found.IsPrimary, screens[0]);
        if (window.Content is not Control content)
        {
            return;
        }
        // Measure first: SizeToContent grows the window on screen only after the view is laid out,
        // so without this the old size gets shown again whenever the message changes.
        content.Measure(Size.Infinity);
        var size = content.DesiredSize;
        var origin = Origin(screen, size);
        // Assigning only on change leaves the window in place on size events that do not move its
        // corner.
        if (window.Position != origin)
        {
            window.Position = origin;
        }
    }

    public static void Close()
    {
        panel?.Close();
        // Cleared even when no panel was open, so Panel refers only to the window from the latest
        // Show.
        panel = null;
    }
}
