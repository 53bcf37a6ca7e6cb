/*
 * Lays windows over single screens, sized by physical pixel frames divided by the screen scale.
 * DesktopGamePanel hosts one piece of content and carries a Fader. ClickShieldPanel swallows
 * pointer input, and ClickShield keeps one of these panels per screen, closing the old set before
 * raising a new one. DesktopWindows turns other visible windows into DIP rectangles local to one
 * screen, filtered by size and overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace FenneFen;

/// A window laid exactly over one screen to host a game there.
public sealed class DesktopGamePanel : Window
{
    public const double FadeIn = 0.2;
    public const double FadeOut = 0.18;

    private readonly Panel root = new() { Background = null };

    public DesktopGamePanel(PixelRect frame, double scale)
    {
        Frame = frame;
        // A non-positive scale falls back to 1, so the divisions below always get a positive
        // divisor.
        Scale = scale <= 0 ? 1 : scale;
        Title = "FenneFen Game";
        Desktop.Current.MakeFocusableOverlay(this);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = frame.Position;
        Width = frame.Width / Scale;
        Height = frame.Height / Scale;
        CanMinimize = false;
        CanMaximize = false;
        // The root starts at zero opacity, so hosted content stays hidden until its opacity is
        // raised.
        root.Opacity = 0;
        Content = root;
    }

    public Fader Fade { get; } = new();

    /// The physical pixel rectangle this window occupies on its screen.
    public PixelRect Frame { get; }

    /// System scale factor for converting physical pixels to DIPs.
    public double Scale { get; }

    public Panel Root => root;

    /// Swap in the content shown on this screen.
    public void Host(Control content)
    {
        // Clearing first keeps at most one hosted child.
        root.Children.Clear();
        root.Children.Add(content);
    }

    /// Put the window back over its frame.
    public void Place()
    {
        // Uses the same math as the constructor, re-applying the frame and scale.
        Position = Frame.Position;
        Width = Frame.Width / Scale;
        Height = Frame.Height / Scale;
    }
}

/// A nearly transparent window over one screen that takes the pointer.
public sealed class ClickShieldPanel : Window
{
    public ClickShieldPanel(PixelRect frame, double scale)
    {
        Frame = frame;
        Title = "FenneFen Click Shield";
        Desktop.Current.MakeOverlay(this);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = frame.Position;
        // Scale is floored at 1 here, so any scale below 1 is treated as 1.
        Width = frame.Width / Math.Max(1, scale);
        Height = frame.Height / Math.Max(1, scale);
        // Alpha 1 of 255 is nearly invisible but not fully transparent, so the window and border
        // still receive pointer hits.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        var hit = new Border { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
        // Presses, releases and scrolls all stop here.
        hit.PointerPressed += (_, e) => e.Handled = true;
        hit.PointerReleased += (_, e) => e.Handled = true;
        hit.PointerWheelChanged += (_, e) => e.Handled = true;
        Content = hit;
    }

    public PixelRect Frame { get; }
}

/// A click shield on every screen, raised and dropped together.
public sealed class ClickShield
{
    private readonly List<ClickShieldPanel> panels = [];

    public IReadOnlyList<ClickShieldPanel> Panels => panels;

    public bool IsUp => panels.Count > 0;

    public static IReadOnlyList<DesktopScreen> Screens => Desktop.Current.Screens();

    /// Raise a shield on every screen and float `below` back on top, since
    /// the shields were made last.
    public void Raise(IReadOnlyList<DesktopScreen> screens, Window? below)
    {
        // Dropping first means raising twice never leaves extra shields behind.
        Drop();
        foreach (var screen in screens)
        {
            var panel = new ClickShieldPanel(screen.Bounds, screen.Scale);
            panel.Show();
            panels.Add(panel);
        }
        if (below is not null)
        {
            Desktop.Current.KeepOnTop(below);
        }
    }

    public void Drop()
    {
        foreach (var panel in panels)
        {
            // Each panel's content is cleared before the panel is closed.
            panel.Content = null;
            panel.Close();
        }
        panels.Clear();
    }
}

/// Visible windows on the desk as rectangles on one screen, leaving out
/// `excluding`.
public static class DesktopWindows
{
    public static List<Rect> Rects(PixelRect frame, double scale, Window? excluding = null)
    {
        return Rects(Desktop.Current.VisibleWindows(excluding), frame, scale);
    }

    public static List<Rect> Rects(IEnumerable<DesktopWindowInfo> windows, PixelRect frame, double scale)
    {
        // DIPs within this monitor.
        var factor = scale <= 0 ? 1 : scale;
        var here = new Rect(0, 0, frame.Width / factor, frame.Height / factor);
        var rects = new List<Rect>();
        foreach (var info in windows)
        {
            if (info.IsMinimized)
            {
                continue;
            }
            var r = info.Bounds;
            // Shifts each window to this screen's origin, converts it to DIPs and clips it to the
            // screen. For example, a window at x 2120 on a frame at x 1920 with scale 2 starts at
            // 100. Rectangles 140 wide or less, or 100 tall or less, are skipped. So is one
            // filling over 96% of the width and 90% of the height: on a 1920 by 1080 DIP screen, a
            // 1900 by 1000 window is dropped.
            var rect = new Rect((r.X - frame.X) / factor, (r.Y - frame.Y) / factor, r.Width / factor, r.Height / factor)
                .Intersect(here);
            // Too small, or covering nearly the whole monitor.
            if (rect.Width <= 140 || rect.Height <= 100 || rect.Width > here.Width * 0.96 && rect.Height > here.Height * 0.9)
            {
                continue;
            }
            // Skip one already inside a kept rectangle.
            if (rects.Any(found => found.Inflate(4).Contains(rect)))
            {
                // A rectangle lying inside a kept one, with 4 DIPs of slack, is skipped.
                continue;
            }
            // Containment is only checked against rectangles kept earlier, so a larger window seen
            // later does not remove smaller ones already kept.
            rects.Add(rect);
            // Stops at 12 rectangles, taken in the order the windows arrive.
            if (rects.Count >= 12)
            {
                break;
            }
        }
        return rects;
    }
}
