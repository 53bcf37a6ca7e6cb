/*
 * Finds the screen for a frame given in scaled units. It first looks for a work area that, divided
 * by its scale, matches the frame within one unit on every edge. Failing that, it takes the first
 * scaled work area that contains the frame's centre, otherwise null.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// DeskScreens is a helper type.
public static class DeskScreens
{
    public static DesktopScreen? Find(Rect frame)
    {
        var screens = Desktop.Current.Screens();
        foreach (var s in screens)
        {
            // A non-positive scale is treated as 1 so that the division stays valid.
            var factor = s.Scale <= 0 ? 1.0 : s.Scale;
            var area = s.WorkArea;
            if (Math.Abs(area.X / factor - frame.X) < 1 && Math.Abs(area.Y / factor - frame.Y) < 1 && Math.Abs(area.Width / factor - frame.Width) < 1 && Math.Abs(area.Height / factor - frame.Height) < 1) return s;
        }
        var center = frame.Center;
        foreach (var s in screens)
        {
            var factor = s.Scale <= 0 ? 1.0 : s.Scale;
            var a = s.WorkArea;
            if (new Rect(a.X / factor, a.Y / factor, a.Width / factor, a.Height / factor).Contains(center)) return s;
        }
        return null;
    }
}
