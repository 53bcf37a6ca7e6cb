/*
 * Holds the three hand sprites as character grids and turns their letters into colors. Draw picks
 * a grid with Rows, paints it through the skin Palette, then paints the same grid again through
 * Shade.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace FenneFen
{
    internal static class RPSHands
    {
        public static readonly Color PlayerSkin = ColorExtensions.Rgb(1, 0.84, 0.68);

        /// <summary>
        /// Each grid has twelve rows; Rock is 14 columns wide, Paper and Scissors 13. K marks
        /// outline, S skin, s shaded skin, and dots are empty.
        /// </summary>
        public static readonly string[] Rock =
        [
            "...KKKKKKKK...",
            "..KSSKSSKSSKK.",
            ".KSSSKSSKSSKSK",
            ".KSSSKSSKSSKSK",
            ".KKKKKSSKSSKSK",
            "KSSSSSKKKKKKSK",
            "KSSSSSSSSSSSSK",
            "KSSSSSSSSSSSsK",
            ".KSSSSSSSSSssK",
            ".KSSSSSSSSsssK",
            "..KSSSSSSsssK.",
            "...KKKKKKKKK..",
        ];

        public static readonly string[] Paper =
        [
            "...K.K.K.K...",
            "..KSKSKSKSK..",
            "..KSKSKSKSK..",
            "..KSKSKSKSK.K",
            "..KSKSKSKSKKS",
            "..KSKSKSKSKSK",
            "..KSSSSSSSSSK",
            "..KSSSSSSSSK.",
            "..KSSSSSSSsK.",
            "...KSSSSSssK.",
            "...KSSSSsssK.",
            "....KKKKKKK..",
        ];

        public static readonly string[] Scissors =
        [
            ".K......K....",
            "KSK....KSK...",
            "KSK....KSK...",
            ".KSK..KSK....",
            ".KSK..KSK....",
            "..KSKKSK.....",
            "..KSSSSKKK...",
            ".KKSSKSSSSK..",
            "KSSKSSKSSSK..",
            "KSSSSSSSSsK..",
            ".KSSSSSSssK..",
            "..KKKKKKKK...",
        ];

        /// <summary>
        /// Any hand other than Rock or Paper draws Scissors.
        /// </summary>
        public static string[] Rows(RPSSession.Hand hand) => hand switch
        {
            RPSSession.Hand.Rock => Rock,
            RPSSession.Hand.Paper => Paper,
            _ => Scissors,
        };

        /// <summary>
        /// Both S and s get the skin color, so the shade pass can darken the s cells on top of it.
        /// Empty cells return null.
        /// </summary>
        public static Func<char, Color?> Palette(Color skin) => key => key switch
        {
            'S' or 's' => skin,
            'K' => ColorExtensions.Rgb(0.25, 0.2, 0.22),
            _ => null,
        };

        /// <summary>
        /// Only s cells get a 16% black overlay; every other cell is left as the first pass drew
        /// it.
        /// </summary>
        public static Color? Shade(char key) =>
            key == 's' ? Colors.Black.Opacity(0.16) : null;

        // Fill first, then the shade on top of it.
        public static void Draw(RPSSession.Hand hand, DrawingContext context, Point center,
                                double pixel, Color skin)
        {
            PixelDrawing.DrawPixels(context, Rows(hand), center, pixel, true, Palette(skin));
            PixelDrawing.DrawPixels(context, Rows(hand), center, pixel, true, Shade);
        }
    }
}
