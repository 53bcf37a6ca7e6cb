/*
 * Holds one board row's letters and tile colours, with each colour's plain word used in the notes
 * sent to the model.
 */
namespace FenneFen;

public enum TileMark { Correct, Present, Absent }

public static class TileMarkExtensions
{
    extension(TileMark mark)
    {
        public string RawValue => mark switch
        {
            TileMark.Correct => "green",
            TileMark.Present => "yellow",
            _ => "grey"
        };
    }
}

public sealed record BoardRow(string Letters, IReadOnlyList<TileMark> Marks)
{
    public bool AllGreen => Marks.All(m => m == TileMark.Correct);

    public bool Equals(BoardRow? other) => other is not null && Letters == other.Letters && Marks.SequenceEqual(other.Marks);

    /// <summary>
    /// Hashes only the letters and the mark count, which equal rows always share.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Letters, Marks.Count);
}
