/*
 * Holds one board's rows and flags and derives its outcome from them. A board is solved when some
 * row is all green, unsolved once its last row is visible, and lost when that unsolved board has
 * six rows. Summary renders the same data as one log line, and equality compares every field, with
 * rows matched in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

// One final reading of a board, after repeated photos have agreed.
public sealed class BoardRead : IEquatable<BoardRead>
{
    // Every board has up to six rows 5 columns
    public const int RowCount = 6;
    public const int Columns = 5;

    public BoardRead(IEnumerable<BoardRow> rows, int empty = 0, bool cutAbove = false,
        bool cutBelow = false, bool busy = false, bool late = false)
    {
        // ToList copies the rows, null entries included, so the caller's sequence can change
        // without touching this reading, and Copy gets its own list this way.
        Rows = rows.ToList();
        Empty = empty;
        CutAbove = cutAbove;
        CutBelow = cutBelow;
        Busy = busy;
        Late = late;
    }

    // The rows from top to bottom. A row we could not read is null.
    public List<BoardRow> Rows { get; }
    // How many blank rows the board holds.
    public int Empty { get; set; }
    // True when rows scrolled off above this cut.
    public bool CutAbove { get; set; }
    public bool CutBelow { get; set; }
    // True when boards were side by side; such a reading does not count.
    public bool Busy { get; set; }
    // True when the read timed out.
    public bool Late { get; set; }
    public bool Readable => !Busy && !Late;

    /// <summary>
    /// Skips null rows but keeps the others in board order, and Words then also skips rows whose
    /// Letters is null.
    /// </summary>
    public IReadOnlyList<BoardRow> Read => Rows.OfType<BoardRow>().ToList();

    public IReadOnlyList<string> Words => Read.Select(r => r.Letters).OfType<string>().ToList();

    // The first all-green row. Every word before it has already been played.
    public int? SolvedRow
    {
        get
        {
            // FindIndex gives -1 when no row is all green, and null rows never match, yet the
            // index still counts them.
            int found = Rows.FindIndex(r => r?.AllGreen == true);
            return found < 0 ? null : found;
        }
    }

    public bool Solved => SolvedRow is not null;
    // True when the last row of the board is visible.
    public bool SeesLastRow => Rows.Count > 0 && Rows[^1] is not null && (Empty > 0 || Rows.Count >= RowCount);
    public bool Unsolved => !Solved && SeesLastRow;
    // A full board still says unsolved. The game is over, and this word is not it.
    public bool Lost => Unsolved && Rows.Count >= RowCount;
    // How many guesses we can still make, when we can see the end.
    public int? GuessesLeft => Unsolved && Rows.Count + Empty == RowCount ? Empty : null;

    // The raw reading, legible in the log. Unreadable shows as '?'. Rows we could not start as '?'.
    public string Summary
    {
        get
        {
            if (Busy) return "busy: boards side by side";
            if (Late) return "late: read timed out";

            // Each row becomes its letters, a colon and one mark per tile, such as CRANE:xgyxx,
            // and any mark other than Present or Correct prints as x.
            IEnumerable<string> rows = Rows.Select(row => row is null
                ? "?"
                : (row.Letters ?? "?????") + ":" + string.Concat(row.Marks.Select(m => m switch
                    {
                        TileMark.Present => "y",
                        TileMark.Correct => "g",
                        _ => "x",
                    })));
            return (CutAbove ? "^" : "") + string.Join(" ", rows) + " +" + Empty + (CutBelow ? " v" : "");
        }
    }

    public BoardRead Copy() => new(Rows, Empty, CutAbove, CutBelow, Busy, Late);

    public bool Equals(BoardRead? other) => other is not null && Rows.SequenceEqual(other.Rows)
        && Empty == other.Empty && CutAbove == other.CutAbove && CutBelow == other.CutBelow
        && Busy == other.Busy && Late == other.Late;

    public override bool Equals(object? obj) => Equals(obj as BoardRead);
    /// <summary>
    /// Row count stands in for row contents here, which keeps equal readings on equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Rows.Count, Empty, CutAbove, CutBelow, Busy, Late);
}
