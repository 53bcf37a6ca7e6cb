/*
 * Holds tile sizing for the scramble board and a text box that keeps the stock TextBox styling.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace FenneFen;

internal static partial class ScrambleLayout
{
    public const double TileGap = 8, TileY = 214;
    public static readonly Size TileSize = new(54, 60);

    /// <summary>Centre of tile index in a row of count tiles, centred across the 640-wide arena.</summary>
    public static Point TileCenter(int index, int count)
    {
        double row = count * TileSize.Width + (count - 1) * TileGap;
        return new Point((640 - row) / 2 + index * (TileSize.Width + TileGap) + TileSize.Width / 2,
            TileY + TileSize.Height / 2);
    }
}

internal sealed class ScrambleTextBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}
