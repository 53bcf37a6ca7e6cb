/*
 * Declares a read-only value type holding a head's crown and bottom rows and its optional eye
 * rows.
 */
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
}
