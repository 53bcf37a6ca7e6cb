/*
 * Keeps the latest reading for each board index as parallel reads report them, all under one lock.
 * Set overwrites a slot and marks it done, and Boards copies every slot into a new list, showing
 * any slot never set as an empty late reading.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenneFen;

// Remember what finished, and nothing else.
public sealed class FinishedReads
{
    // We store only the newest reading for one board in its own place.
    private readonly BoardRead[] reads;
    // A parallel shelf tells us which places actually received that reading.
    private readonly bool[] done;
    // One small lock for the readings themselves.
    private readonly object gate = new();

    // One place for each board.
    public FinishedReads(int count)
    {
        reads = new BoardRead[count];
        done = new bool[count];
    }

    public void Set(int index, BoardRead read)
    {
        // Setting the same index twice keeps only the second reading, since the slot is simply
        // overwritten.
        lock (gate) { reads[index] = read; done[index] = true; }
    }

    // A board nobody finished shows here as late.
    public IReadOnlyList<BoardRead> Boards
    {
        get
        {
            lock (gate) return reads.Select((read, index) =>
                done[index] ? read : new BoardRead([], late: true)).ToList();
        }
    }
}
