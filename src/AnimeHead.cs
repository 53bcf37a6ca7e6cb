/*
 * Declares a read-only value type holding a head's crown and bottom rows and its optional eye
 * rows.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

/// <summary>
/// A head's silhouette read back off its own cells: the crown and bottom rows, and the eye rows when there are any.
/// </summary>
public readonly struct AnimeHead
{
    public int Crown { get; }
    public int Bottom { get; }
    public int? EyeRow { get; }
    public int? EyeBottom { get; }

    /// <summary>
    /// The crown is the topmost row of the cells and the bottom the lowest; the eye rows span the
    /// Eye cells and stay null without any.
    /// </summary>
    public AnimeHead(IReadOnlyCollection<PixelCell> cells)
    {
        Crown = cells.Count > 0 ? cells.Min(c => c.Y) : 0;
        Bottom = cells.Count > 0 ? cells.Max(c => c.Y) : 0;
        var eyes = cells.Where(c => c.Color == CellColor.Eye).Select(c => c.Y).ToList();
        EyeRow = eyes.Count > 0 ? eyes.Min() : null;
        EyeBottom = eyes.Count > 0 ? eyes.Max() : null;
    }
}
