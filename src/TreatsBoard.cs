/*
 * Renders one frame of the treat catch from a TreatsSession, keeping no state of its own: the
 * falling drops, the buddy on the floor, the particle bits, the popups and the stage shout, all
 * under the session's shake.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// The treat catch arena. Layers back to front: drops, buddy, bits, popups, stage shout.
/// </summary>
public sealed class TreatsBoard(TreatsSession session) : PixelControl
{
    protected override Size MeasureOverride(Size availableSize) => session.Arena;

    public override void Render(DrawingContext context)
    {
        Vector shake = session.Shake;
        using (context.PushTransform(Matrix.CreateTranslation(shake.X, shake.Y)))
        {
            if (session.Phase == GamePhase.Playing)
                foreach (TreatsSession.Item item in session.Items) DrawItem(context, item);
            BuddyDrawing.DrawBuddy(context, session.Pose(), session.BuddyCenter, session.Cell,
                centered: true, look: session.Look, rotation: session.Lean);
            foreach (TreatsSession.Bit bit in session.Bits)
                context.FillRectangle(PixelPaint.Brush(bit.Color),
                    new Rect(DeskPx.Snap(bit.Point.X), DeskPx.Snap(bit.Point.Y), bit.Size, bit.Size));
            foreach (TreatsSession.Popup popup in session.Popups)
            {
                double age = session.Elapsed - popup.Time;
                Point at = new(popup.Point.X, popup.Point.Y - DeskPx.Rise(age, session.Cell * 8));
                if (popup.Big) DeskPx.Box(context, popup.Text, at, 3, opacity: DeskPx.Fade(age));
                else DeskPx.Pop(context, popup.Text, at, 3, popup.Color, DeskPx.Fade(age));
            }
            double shout = session.Elapsed - session.ShoutTime;
            if (session.Phase == GamePhase.Playing && shout >= 0 && shout < 1.2)
                DeskPx.Box(context, "Stage " + session.Stage,
                    new Point(session.Arena.Width / 2, session.Arena.Height * 0.3), 4,
                    opacity: shout < 0.9 ? 1 : 0.5);
        }
    }

    /// A drop spins in place: treats show their own rows, rares a star or sparkle, bombs the
    /// black bomb.
    private void DrawItem(DrawingContext context, TreatsSession.Item item)
    {
        double px = session.ItemPixel;
        using var _ = context.PushTransform(DeskPx.Place(new Point(item.X, item.Y), item.Spin));
        switch (item.Kind.Tag)
        {
            case TreatsSession.KindTag.Bomb:
                PixelDrawing.DrawPixels(context, WhackArt.Bomb, new Point(0, 0), px, true, null);
                break;
            case TreatsSession.KindTag.Rare:
                PixelIcon icon = item.Kind.Rare == TreatsSession.Rare.Frost ? PixelIcon.Sparkle : PixelIcon.Star;
                PixelDrawing.DrawPixels(context, icon.Rows, new Point(0, 0), px, true, PixelIconExtensions.ColorFor);
                break;
            default:
                PixelDrawing.DrawPixels(context, item.Kind.Treat.Rows, new Point(0, 0), px, true, null);
                break;
        }
    }
}
