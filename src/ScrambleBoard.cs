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
}

internal sealed class ScrambleInput : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}
