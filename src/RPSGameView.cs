/*
 * Paints the rock-paper-scissors screen each frame from an RPSSession, reading its state without
 * changing it. Render shifts the stage, hands, pet, text and stars together by a screen-shake
 * offset and draws them in that order, so later layers cover earlier ones. The score header is
 * drawn last, outside the shift, so it stays still. Positions are snapped to a two-unit grid, and
 * animation timing comes from the session's clocks.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen
{
    internal sealed partial class RPSGameView : PixelControl
    {
        static readonly Color[] Bands = [
            ColorExtensions.Hex(0x8FD1BF), ColorExtensions.Hex(0x82C4B4),
            ColorExtensions.Hex(0x74B6A8), ColorExtensions.Hex(0x68A99D),
            ColorExtensions.Hex(0x5C9C92)
        ];

        static readonly Color ShadowInk = ColorExtensions.Hex(0x1F474DU);

        readonly RPSSession session;

        public RPSGameView(RPSSession session)
        {
            this.session = session;
            Width = session.Arena.Width;
            Height = session.Arena.Height;
        }

        public override void Render(DrawingContext context)
        {
            var size = session.Arena;

            // The whole stage, hands and all, wobbles with the shake.
            var shake = RPSPixels.Round(session.ScreenShake / 2) * 2;
            // The shake is halved, rounded and doubled to snap it to even units: a shake of 5
            // gives 2.5, which rounds away from zero to 3, so the offset is 6.
            using (context.PushTransform(Matrix.CreateTranslation(shake, 0)))
            {
                DrawStage(context, size);
                DrawHands(context);
                DrawFenneFen(context);
                DrawText(context);
                DrawStars(context);
            }

            // Drawn after and outside the translation, so the header covers the stage and never
            // shakes.
            DrawScores(context, size);
        }

        void DrawScores(DrawingContext context, Size size)
        {
            context.Fill(new Rect(0, 0, size.Width, 42), Arcade.Paper);
            context.Fill(new Rect(0, 42, size.Width, 2), Arcade.Outline);

            PixelDrawing.DrawPixelText(context, "You", new Point(20, 22), 2, Arcade.Ink, UnitPoint.Leading);
            var pet = PetName.Current;
            double petSize = PixelFont.Width(pet) * 2;
            PixelDrawing.DrawPixelText(context, pet, new Point(size.Width - 20, 22), 2,
                                       Arcade.Ink, UnitPoint.Trailing);

            for (int i = 0; i < 3; i++)
            {
                var yours = new Rect(62 + i * 22, 14, 16, 16);
                // The pet's pips sit left of its right-aligned name. With width 540 and a 40-wide
                // name, the first pip starts at 540-20-40-12-60 = 408 and the third ends at
                // 408+44+16 = 468, which leaves 12 before the name at 480.
                var pals = new Rect(size.Width - 20 - petSize - 12 - 60 + i * 22, 14, 16, 16);
                // Pips below each win count are filled and the rest are drawn empty, so counts
                // above three still show three.
                if (i < session.PlayerWins)
                    PixelDrawing.DrawPixelBox(context, yours, 2, Arcade.Good, null);
                else
                    PixelDrawing.DrawPixelBox(context, yours, 2, Arcade.PaperDeep, Arcade.Rule);
                if (i < session.FenneFenWins)
                    PixelDrawing.DrawPixelBox(context, pals, 2, session.Look.Skin.Palette.Body, null);
                else
                    PixelDrawing.DrawPixelBox(context, pals, 2, Arcade.PaperDeep, Arcade.Rule);
            }

            int focus = session.FocusLevel;
            // Before the first round, or with zero focus, the middle shows the goal instead of the
            // meter.
            if (session.RoundNumber == 0 || focus == 0)
            {
                PixelDrawing.DrawPixelText(context, "First to 3",
                                           new Point(size.Width / 2, 22), 1.5, Arcade.InkSoft);
                return;
            }
            PixelDrawing.DrawPixelText(context, PetName.Current + " focus",
                                       new Point(size.Width / 2 + 34, 22), 1.5, Arcade.InkSoft,
                                       UnitPoint.Trailing);
            // Five 8-unit blocks spaced 12 apart start 44 right of center, 10 past the
            // right-aligned label. A focus of 2 fills the first two, and any value above five
            // fills all of them.
            int blocks = 5;
            double bs = 8;
            var fillRects = new System.Collections.Generic.List<Rect>();
            var emptyRects = new System.Collections.Generic.List<Rect>();
            for (int i = 0; i < blocks; i++)
            {
                var rect = new Rect(size.Width / 2 + 44 + i * (bs + 4), 18, bs, bs);
                if (i < focus) fillRects.Add(rect);
                else emptyRects.Add(rect);
            }
            // Empty blocks are drawn first, and each color is filled as one layer.
            context.Fill(emptyRects, Arcade.Rule);
            context.Fill(fillRects, Arcade.Tint);
        }

        /// <summary>
        /// Three white marks around the pet's hand switch every sixteenth of a second between rest
        /// and a raised, spread pose. When raised, x offsets grow by a tenth (4/40) and all marks
        /// rise 4. Each mark is a 4 by 12 bar centered on its even-snapped point.
        /// </summary>
        void DrawTwitch(DrawingContext context)
        {
            var center = RPSLayout.FenneFenHandCenter;
            double twitch = (int)(session.Since * 16) % 2 == 0 ? 0 : 4;
            var rects = new System.Collections.Generic.List<Rect>();
            (double x, double y)[] bits = [(-38, -22), (38, -22), (0, -42)];
            foreach (var (x, y) in bits)
            {
                var px = center.X + x * (1 + twitch / 40);
                var py = center.Y + y - twitch;
                rects.Add(new Rect(
                    RPSPixels.Round(px / 2) * 2 - 2,
                    RPSPixels.Round(py / 2) * 2 - 6, 4, 12));
            }
            context.Fill(rects, Colors.White);
        }

        void DrawText(DrawingContext context)
        {
            if (session.Callout is { } callout)
            {
                // age is the fraction through a repeating 0.36 s beat. For the first 15% of each
                // beat the callout hops up 4 units, and "Shoot!" is drawn one size larger.
                double age = (session.Since / 0.36) % 1;
                double size = callout == "Shoot!" ? 5 : 4;
                double hop = age < 0.15 ? 4 : 0;
                PixelDrawing.DrawPixelText(context, callout, new Point(270, 105 - hop), size,
                                           Colors.White, null, ShadowInk.Opacity(0.5));
            }
            else
            {
                // With no callout a VS mark shows, brighter during Reveal and Finale.
                PixelDrawing.DrawPixelText(context, "VS", new Point(275, 200), 3,
                                           Colors.White.Opacity(
                                               session.CurrentStage == RPSSession.Stage.Reveal ||
                                               session.CurrentStage == RPSSession.Stage.Finale ? 0.7 : 0.55));
            }

            string reaction = session.Reaction;
            // The bubble needs both a non-empty reaction and the Playing phase.
            if (reaction.Length > 0 && session.Phase == GamePhase.Playing)
                DrawBubble(reaction, context);

            if (session.CurrentStage == RPSSession.Stage.Reveal)
            {
                string outcome = session.RoundOutcome switch
                {
                    RPSSession.Outcome.Win => "You win the round",
                    RPSSession.Outcome.Lose => PetName.Current + " takes it",
                    _ => "Tie"
                };
                PixelDrawing.DrawPixelText(context, outcome, new Point(270, 300), 3,
                                           Colors.White, null, ShadowInk.Opacity(0.5));
            }
        }

        void DrawStars(DrawingContext context)
        {
            foreach (var star in session.Stars)
            {
                // Stars last 1.3 s on the session's Elapsed clock and shrink from 6 to 4 after 0.7
                // s. Older ones are skipped here, not removed.
                var age = session.Elapsed - star.Born;
                if (age >= 1.3) continue;
                double size = age < 0.7 ? 6 : 4;
                var center = new Point(RPSPixels.Round(star.Point.X / 2) * 2,
                                       RPSPixels.Round(star.Point.Y / 2) * 2);
                context.Fill(new Rect(center.X - size / 2, center.Y - size / 2, size, size), star.Color);
            }
        }
    }
}
