/*
 * The rest of the rock-paper-scissors screen: the banded stage, the two hands, the pet with its
 * twitching paw, the reaction bubble, and the fixed layout both the view and the session's clicks
 * share.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen
{
    internal static class RPSLayout
    {
        public static readonly Point PlayerHandCenter = new(140, 200);
        public static readonly Point FenneFenHandCenter = new(400, 200);
        public static readonly Point FenneFenCenter = new(460, 330);

        /// <summary>The three pick buttons, rock, paper and scissors, left to right.</summary>
        public static Rect ChoiceRect(int index) => new(142 + index * 90, 340, 76, 72);
    }

    internal sealed partial class RPSGameView
    {
        void DrawStage(DrawingContext context, Size size)
        {
            double band = size.Height / Bands.Length;
            for (int i = 0; i < Bands.Length; i++)
                context.Fill(new Rect(-20, i * band, size.Width + 40, band + 1), Bands[i]);
        }

        /// <summary>
        /// While picking the player sees the three buttons and the pet's tell; while counting both
        /// fists pump on the beat; from the reveal on both real hands show.
        /// </summary>
        void DrawHands(DrawingContext context)
        {
            var skin = session.Look.Skin.Palette.Body;
            if (session.CurrentStage == RPSSession.Stage.Pick)
            {
                for (int i = 0; i < 3; i++)
                {
                    var rect = RPSLayout.ChoiceRect(i);
                    RPSPixels.DrawBox(context, rect, 2, Arcade.Paper, Arcade.Outline, Arcade.BevelLight, Arcade.BevelDark, true);
                    RPSHands.Draw((RPSSession.Hand)i, context, rect.Center, 4, Colors.White);
                }
                RPSHands.Draw(session.Tell, context, RPSLayout.FenneFenHandCenter, 6, skin);
                DrawTwitch(context);
                return;
            }
            bool counting = session.CurrentStage == RPSSession.Stage.Count;
            double pump = counting && (int)(session.Since / 0.18) % 2 == 0 ? -12 : 0;
            var player = counting ? RPSSession.Hand.Rock : session.PlayerHand ?? RPSSession.Hand.Rock;
            var pet = counting ? RPSSession.Hand.Rock : session.FenneFenHand;
            RPSHands.Draw(player, context, RPSLayout.PlayerHandCenter + new Vector(0, pump), 6, Colors.White);
            RPSHands.Draw(pet, context, RPSLayout.FenneFenHandCenter + new Vector(0, pump), 6, skin);
        }

        void DrawFenneFen(DrawingContext context)
        {
            BuddyDrawing.DrawBuddy(context, session.Pose(), RPSLayout.FenneFenCenter, 6,
                centered: true, look: session.Look);
        }

        void DrawBubble(string text, DrawingContext context)
        {
            var at = RPSLayout.FenneFenCenter;
            DeskPx.Box(context, text, new Point(at.X - 40, at.Y - 90), 2, tail: true);
        }
    }
}
