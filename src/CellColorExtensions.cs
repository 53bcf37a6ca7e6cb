/*
 * Adds CellColor extension members: each channel's colour via AxoPalette.Axo.ColorFor, and a list
 * of all channels.
 */
using System;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Stateless adapters for <see cref="CellColor"/>: the palette color
/// of a channel and every channel in declaration order.</summary>
public static class CellColorExtensions
{
    /// <summary>
    /// Instance extension block, read as cell.Color.
    /// </summary>
    extension(CellColor cell)
    {
        /// <summary>The final palette color for a channel.</summary>
        public Color Color => AxoPalette.Axo.ColorFor(cell);
    }

    /// <summary>
    /// Static extension block, read as CellColor.AllCases.
    /// </summary>
    extension(CellColor)
    {
        /// <summary>Every channel in its declaration order.</summary>
        public static CellColor[] AllCases => Enum.GetValues<CellColor>();
    }
}
