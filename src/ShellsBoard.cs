/*
 * Renders one frame of the shell game from a ShellsSession, keeping no state of its own: the
 * buddy behind the table, the cookie under its cup, the cups at their live positions, the crumbs,
 * the popups, the banner and the pick window bar.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The shell game table. The cookie is drawn before the cups, so a cup on the table hides it
/// and a lifted cup shows it.
/// </summary>
public sealed class ShellsBoard(ShellsSession session) : PixelControl
{
    /// Ten pixels wide and seven tall: the rim is the last row.
    private static readonly string[] Cup = [
        "...CCCC...",
        "..CCCCCC..",
        ".CcCCCCCC.",
        ".CcCCCCCC.",
        "CCcCCCCCCC",
        "CCCCCCCCCC",
        "dddddddddd",
    ];

    private static Color? CupColor(char key) => key switch
    {
        'C' => ColorExtensions.Rgb(0.85, 0.45, 0.35),
        'c' => ColorExtensions.Rgb(0.95, 0.65, 0.55),
        'd' => ColorExtensions.Rgb(0.55, 0.25, 0.2),
        _ => null
    };

    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        double px = session.CupPixel, table = session.TableY;
        BuddyDrawing.DrawBuddy(context, session.Pose(), new Point(320, 150), session.Cell,
            centered: true, look: session.Look);
        context.FillRectangle(PixelPaint.Brush(ColorExtensions.Rgb(0.6, 0.42, 0.28)),
            new Rect(60, table, 520, 24));
        if (session.CookieFlight is (Point flying, _))
            PixelDrawing.DrawPixels(context, Treat.Cookie.Rows, flying, px * 0.7, true, null);
        else if (session.CurrentStage != ShellsSession.Stage.Shuffling)
            PixelDrawing.DrawPixels(context, Treat.Cookie.Rows,
                new Point(session.CupX(session.CookieCup), table - 14), px * 0.7, true, null);
        for (int cup = 0; cup < session.CupCount; cup++)
        {
            double top = table - Cup.Length * px - session.CupLift(cup) + session.CupHop(cup);
            PixelDrawing.DrawPixels(context, Cup, new Point(session.CupX(cup) - Cup[0].Length * px / 2, top),
                px, CupColor);
        }
        foreach (ShellsSession.Crumb crumb in session.Crumbs)
            context.FillRectangle(PixelPaint.Brush(crumb.Color), new Rect(crumb.Point.X, crumb.Point.Y, 4, 4));
        foreach (ShellsSession.Popup popup in session.Popups)
        {
            double age = session.Elapsed - popup.Born;
            DeskPx.Pop(context, popup.Text, new Point(popup.Point.X, popup.Point.Y - DeskPx.Rise(age, 40)), 3,
                popup.Good ? Arcade.OnAccent : Arcade.Bad, DeskPx.Fade(age));
        }
        if (session.Phase != GamePhase.Playing) return;
        DeskPx.Box(context, session.Banner, new Point(320, 40), 2);
        if (session.CurrentStage == ShellsSession.Stage.Choosing)
            context.FillRectangle(PixelPaint.Brush(Arcade.OnAccent),
                new Rect(170, table + 40, DeskPx.Snap(300 * session.WindowLeft, 4), 8));
    }
}
