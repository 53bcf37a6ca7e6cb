/*
 * Renders the matching game board from a MemorySession on each frame: a background fill, then the
 * left panel with the level, the host critter, pairs found and the countdown, then every card,
 * then sparks and popups on top. Flip progress, shake and match times, slide offsets and the
 * pointer position are all read from the session, so the control holds only colour constants and
 * the session reference. The drawing order matters: the panel comes first, the cards next, and the
 * effects last so they sit above the cards. Most moving positions are rounded to even numbers to
 * keep the pixel art on a 2-pixel grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;


namespace FenneFen;


// The matching board: side panel, card backs, faces as tiny critters, sparks, popups, and the
// two-card slide animation. Faces are BuddyDrawing calls with a pose.
public sealed class MemoryBoard : PixelControl
{
    private readonly MemorySession session;
    private static readonly Color Back = ColorExtensions.Hex(0x3F7F86);
    private static readonly Color BackLight = ColorExtensions.Hex(0x62A3A8);
    private static readonly Color BackDark = ColorExtensions.Hex(0x2C5C61);
    private static readonly Color Face = ColorExtensions.Hex(0xF8FBFE);
    private static readonly Color FaceDark = ColorExtensions.Hex(0xD6E3EF);
    private static readonly Color MatchFill = ColorExtensions.Hex(0xE3EFD3);
    private static readonly Color MatchLine = ColorExtensions.Hex(0x4E8A3E);
    private static readonly Color FaceInk = ColorExtensions.Hex(0x55697E);


    /// <summary>
    /// The control's size is set once here from the arena, while Render reads the arena size again
    /// on every frame.
    /// </summary>
    public MemoryBoard(MemorySession session)
    {
        this.session = session;
        Width = session.Arena.Width;
        Height = session.Arena.Height;
    }


    public override void Render(DrawingContext context)
    {
        var size = new Size(session.Arena.Width, session.Arena.Height);
        context.FillRectangle(PixelPaint.Brush(Arcade.Paper), new Rect(size), 0);
        DrawPanel(context, size);

        // DrawOrder puts any sliding pair last, so those two cards paint over the cards they pass.
        foreach (int slot in DrawOrder())
        {
            DrawCard(context, slot);
        }

        DrawEffects(context);
    }


    // The pair in motion draws last, riding over its spot.
    private IEnumerable<int> DrawOrder()
    {
        if (session.CurrentSlide is not MemorySession.Slide slide)
        {
            // With no slide running, the cards draw in plain index order.
            return Enumerable.Range(0, session.Cards.Count);
        }

        // The slide pair is moved to the end as B then A, so A paints topmost. For example, six
        // cards with A=1 and B=4 draw in the order 0, 2, 3, 5, 4, 1.
        return Enumerable.Range(0, session.Cards.Count)
            .Where(index => index != slide.A && index != slide.B)
            .Concat([slide.B, slide.A]);
    }


    // Side panel: board number, the host buddy, pairs found and the clock.
    private void DrawPanel(DrawingContext context, Size size)
    {
        // The panel covers x from 0 to 176. The dashed rule at x=176 is built from 2x4 dashes
        // every 8 px, running from y=16 to 16 px short of the bottom.
        context.FillRectangle(PixelPaint.Brush(Arcade.Paper), new Rect(0, 0, 176, size.Height), 0);
        var leader = new List<Rect>();
        for (double y = 16; y < size.Height - 16; y += 8)
        {
            leader.Add(new Rect(176, y, 2, 4));
        }

        PixelPaint.FillRects(context, leader, Arcade.Rule);
        PixelDrawing.DrawPixelText(context, $"Board {session.Level}", new Point(92, 34), 2, Arcade.Ink);
        context.FillRectangle(PixelPaint.Brush(Arcade.Rule), new Rect(62, 172, 60, 4), 0);
        BuddyDrawing.DrawBuddy(context, session.HostPose(), new Point(92, 132), 5, true, session.Look);
        PixelDrawing.DrawPixelText(context, "Pairs", new Point(92, 200), 1.5, Arcade.InkSoft, anchor: UnitPoint.Top);
        // The pair total is written as a fixed 8 here, not read from the session.
        PixelDrawing.DrawPixelText(context, $"{session.Pairs}/{8}",
            new Point(92, 220), 4, Arcade.Ink, anchor: UnitPoint.Top);
        DrawClock(context);
    }


    private void DrawClock(DrawingContext context)
    {
        // The clock turns red for 0.35 s after a penalty and stays red once 10 seconds or fewer
        // remain. The penalty text shows the miss cost cut down to whole seconds.
        bool flash = session.Elapsed - session.PenaltyAt < 0.35;
        bool low = session.ClockLeft <= 10;
        PixelDrawing.DrawPixelText(context, "Time", new Point(92, 290), 1.5, Arcade.InkSoft, anchor: UnitPoint.Top);
        PixelDrawing.DrawPixelText(context, GameSession.Clock(session.ClockLeft), new Point(92, 310), 4,
            flash || low ? Arcade.Bad : Arcade.Ink, anchor: UnitPoint.Top);
        if (flash)
        {
            PixelDrawing.DrawPixelText(context, $"-{(int)session.MissCost}s", new Point(92, 356), 2, Arcade.Bad,
                anchor: UnitPoint.Top);
        }
    }


    // One card, flipped by squashing it in X; the face shows past the halfway point.
    private void DrawCard(DrawingContext context, int index)
    {
        var card = session.Cards[index];
        var slot = session.CardRect(index);
        double v = card.Flip;
        // The card width follows |cos(v·π)|: full at v=0, edge-on at v=0.5 and full again at v=1.
        // The face replaces the back once v passes 0.5.
        double scaleX = Math.Abs(Math.Cos(v * Math.PI));
        bool front = v > 0.5;
        bool hovered = session.CanFlip(index) && session.Pointer is Point pointer && slot.Contains(pointer);
        // The lift peaks mid-flip and is snapped to 0, 2, 4 or 6 px. For example, v=0.25 gives
        // sin·3 ≈ 2.12, which rounds to 2 and then doubles to 4.
        double lift = Math.Round(Math.Sin(v * Math.PI) * 3, MidpointRounding.AwayFromZero) * 2;
        double elapsed = session.Elapsed - card.ShakeAt;
        // For 0.4 s after ShakeAt, the card wobbles on a 50 rad/s sine whose amplitude falls
        // linearly from 2.5 to 0. The result is rounded and doubled to even offsets of at most ±6
        // px.
        double shake = elapsed > 0 && elapsed < 0.4
            ? Math.Round(Math.Sin(elapsed * 50) * 2.5 * (1 - elapsed / 0.4), MidpointRounding.AwayFromZero) * 2
            : 0;
        double matchElapsed = session.Elapsed - card.MatchedAt;
        // A newly matched card is drawn 6% larger for 0.35 s.
        double grow = card.Matched && matchElapsed < 0.35 ? 1.06 : 1;
        var slide = session.SlideOffset(index);
        double x = slot.Center.X + shake + Math.Round(slide.X / 2, MidpointRounding.AwayFromZero) * 2;
        double y = slot.Center.Y - lift + Math.Round(slide.Y / 2, MidpointRounding.AwayFromZero) * 2;
        // The scale is applied before the translation, so the card squashes about its own centre.
        // The 0.02 floor keeps the scale from ever reaching zero at the edge-on point.
        var transform = Avalonia.Matrix.CreateScale(Math.Max(0.02, scaleX) * grow, grow)
            * Avalonia.Matrix.CreateTranslation(x, y);

        using (context.PushTransform(transform))
        {
            // The rect is centred on the origin so that the transform's scale and offset apply
            // about the card's middle.
            var rect = new Rect(-slot.Width / 2, -slot.Height / 2, slot.Width, slot.Height - 2);
            if (front)
            {
                DrawFace(context, card, rect);
            }
            else
            {
                DrawBack(context, rect, hovered);
            }
        }
    }


    // Card back: framed panel, an inset ring on hover, and a question mark.
    private static void DrawBack(DrawingContext context, Rect rect, bool hovered)
    {
        PixelDrawing.DrawPixelBox(context, rect, 2, Back,
            hovered ? Arcade.Tint : Arcade.Outline, true, BackLight, BackDark);
        if (hovered)
        {
            // An even-odd fill of two notched outlines, deflated by 2 and by 4, leaves only a 2-px
            // ring between them.
            var inset = new GeometryGroup { FillRule = FillRule.EvenOdd };
            inset.Children.Add(PixelBox.Notched(rect.Deflate(2), 2));
            inset.Children.Add(PixelBox.Notched(rect.Deflate(4), 2));
            context.DrawGeometry(PixelPaint.Brush(Arcade.Tint), null, inset);
        }

        PixelDrawing.DrawPixelText(context, "?", new Point(rect.Center.X, rect.Center.Y + 2), 5, BackLight);
    }


    private void DrawFace(DrawingContext context, MemorySession.Card card, Rect rect)
    {
        // Matched cards switch to the match fill and line colours, with the face colour as the
        // light edge.
        PixelDrawing.DrawPixelBox(context, rect, 2, card.Matched ? MatchFill : Face,
            card.Matched ? MatchLine : Arcade.Outline, true,
            card.Matched ? Face : Colors.White, FaceDark);
        var look = session.Look;
        // The face outfit is left off the small critter, while the hat and worn gear are kept.
        var trimmed = new Look { Skin = look.Skin, Hat = look.Hat, Face = null, Gear = look.Gear };
        bool hasHat = trimmed.Hat != null || trimmed.WornGear.Any(gear => gear.Slot == OutfitSlot.Head);
        // When anything is worn on the head, the critter drops 8 px so the headwear stays inside
        // the card.
        double lift = hasHat ? 8 : 0;
        BuddyDrawing.DrawBuddy(context, MemorySession.FacePose(card.Face),
            new Point(rect.Center.X, rect.Center.Y + 4 + lift), 4, true, trimmed);
        // Face 2 gets two "z" letters near the top-right corner, the smaller one lower and further
        // left.
        if (card.Face == 2)
        {
            PixelDrawing.DrawPixelText(context, "z", new Point(rect.Right - 18, rect.Top + 18), 2, FaceInk);
            PixelDrawing.DrawPixelText(context, "z", new Point(rect.Right - 28, rect.Top + 30), 1.5, FaceInk);
        }
    }


    private void DrawEffects(DrawingContext context)
    {
        foreach (var spark in session.Sparks)
        {
            // A spark is a 6-px square for its first 0.4 s and 4 px after that, centred on its
            // point snapped to even pixels.
            double size = session.Elapsed - spark.Born < 0.4 ? 6 : 4;
            double dotX = Math.Round(spark.Point.X / 2, MidpointRounding.AwayFromZero) * 2;
            double dotY = Math.Round(spark.Point.Y / 2, MidpointRounding.AwayFromZero) * 2;
            context.FillRectangle(PixelPaint.Brush(spark.Color),
                new Rect(dotX - size / 2, dotY - size / 2, size, size));
        }

        foreach (var popup in session.Popups)
        {
            double age = session.Elapsed - popup.Born;
            // A popup is visible only for ages from 0 up to 0.85 s.
            if (age < 0 || age >= 0.85)
            {
                continue;
            }

            // The popup rises at 36 px/s in 4-px steps. For example, age 0.5 gives 18, then
            // floor(4.5)=4, then ×4 = 16 px.
            double rise = Math.Floor(age * 36 / 4) * 4;
            var point = new Point(Math.Round(popup.Point.X / 2, MidpointRounding.AwayFromZero) * 2, popup.Point.Y - rise);
            // The box is the text width times the text scale of 2 plus 24 px of padding, 30 px
            // tall and centred on the text point.
            double width = PixelFont.Width(popup.Text) * 2 + 24;
            PixelDrawing.DrawPixelBox(context, new Rect(point.X - width / 2, point.Y - 15, width, 30), 2, Arcade.Paper);
            PixelDrawing.DrawPixelText(context, popup.Text, point, 2, Arcade.Good, anchor: UnitPoint.Center);
        }
    }
}
