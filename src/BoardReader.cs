/*
 * Reads a five-letter word game board off a screenshot. Pixels are sorted into the game's green,
 * yellow and grey tile colours (light and dark themes) on a coarse grid, same-coloured cells are
 * joined into regions, and the square regions of the common tile size become tiles. Tiles are
 * grouped into rows by height; a row of five is a guess, and more than five side by side means
 * two boards, which reads as busy. Each row's letters come from the desktop's text recognizer on
 * that strip of the picture, and stay unknown when it finds no five letters. Blank rows are
 * counted from the room left below the last guess. Reads run off the UI thread, and Results waits
 * a few seconds for them before counting the rest as late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;

namespace FenneFen;

public static class BoardReader
{
    /// <summary>How long Results waits for the reads before counting the rest as late.</summary>
    public static TimeSpan Limit { get; set; } = TimeSpan.FromSeconds(4);

    private static readonly (TileMark Mark, byte R, byte G, byte B)[] Tiles =
    [
        (TileMark.Correct, 0x6A, 0xAA, 0x64), (TileMark.Correct, 0x53, 0x8D, 0x4E),
        (TileMark.Present, 0xC9, 0xB4, 0x58), (TileMark.Present, 0xB5, 0x9F, 0x3B),
        (TileMark.Absent, 0x78, 0x7C, 0x7E), (TileMark.Absent, 0x3A, 0x3A, 0x3C),
    ];

    private static bool warmed;

    /// <summary>Runs one read of a tiny picture in the background, so the first real read is quick.</summary>
    public static void WarmUp()
    {
        if (warmed) return;
        warmed = true;
        _ = Task.Run(() =>
        {
            using var bitmap = new SKBitmap(16, 16);
            Read(bitmap);
        });
    }

    public static Task<BoardRead?> Reading(byte[] image) => Task.Run(() =>
    {
        using var bitmap = SKBitmap.Decode(image);
        return bitmap is null ? null : Read(bitmap);
    });

    /// <summary>Reads a copy, so the caller may dispose its bitmap while the read runs.</summary>
    public static Task<BoardRead?> Reading(SKBitmap bitmap)
    {
        var copy = bitmap.Copy(SKColorType.Bgra8888);
        return Task.Run(() =>
        {
            using (copy) return copy is null ? null : Read(copy);
        });
    }

    /// <summary>Every read in order, waiting at most Limit; a read still running then is late.</summary>
    public static async Task<IReadOnlyList<BoardRead>> Results(IReadOnlyList<Task<BoardRead>> reads)
    {
        var finished = new FinishedReads(reads.Count);
        var all = new FirstAnswer<bool>();
        int left = reads.Count;
        if (left == 0) return finished.Boards;
        for (int i = 0; i < reads.Count; i++)
        {
            int index = i;
            _ = reads[i].ContinueWith(task =>
            {
                finished.Set(index, task.IsCompletedSuccessfully ? task.Result : null!);
                if (System.Threading.Interlocked.Decrement(ref left) == 0) all.Finish(true);
            }, TaskScheduler.Default);
        }
        await Task.WhenAny(all.Task, Task.Delay(Limit)).ConfigureAwait(false);
        return finished.Boards;
    }

    /// <summary>Why a picture gave no board, for the debug log.</summary>
    public static string Trace(byte[] image)
    {
        using var bitmap = SKBitmap.Decode(image);
        if (bitmap is null) return "not a picture";
        var tiles = FindTiles(bitmap);
        return tiles.Count == 0 ? "no tiles" : $"{tiles.Count} tiles, {RowsOf(tiles).Count} rows";
    }

    private sealed record Tile(SKRectI Box, TileMark Mark);

    private static BoardRead? Read(SKBitmap bitmap)
    {
        var tiles = FindTiles(bitmap);
        var rows = RowsOf(tiles);
        if (rows.Count == 0) return null;
        if (rows.Any(row => row.Count > BoardRead.Columns)) return new BoardRead([], busy: true);
        var guesses = rows.Where(row => row.Count == BoardRead.Columns).Take(BoardRead.RowCount).ToList();
        if (guesses.Count == 0) return null;
        var read = guesses.Select(row => new BoardRow(Letters(bitmap, row), row.Select(t => t.Mark).ToList())).ToList();
        int pitch = guesses.Count > 1
            ? (guesses[^1][0].Box.Top - guesses[0][0].Box.Top) / (guesses.Count - 1)
            : guesses[0][0].Box.Height * 11 / 10;
        int below = pitch > 0 ? (bitmap.Height - guesses[^1][0].Box.Bottom) / pitch : 0;
        int blank = BoardRead.RowCount - read.Count;
        return new BoardRead(read, Math.Min(blank, below), cutAbove: guesses[0][0].Box.Top < pitch / 2,
            cutBelow: below < blank);
    }

    /// <summary>Square same-coloured regions of the most common size.</summary>
    private static List<Tile> FindTiles(SKBitmap bitmap)
    {
        int step = Math.Max(1, bitmap.Width / 480);
        int w = bitmap.Width / step, h = bitmap.Height / step;
        if (w < 8 || h < 8) return [];
        var marks = new int[w, h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                marks[x, y] = Classify(bitmap.GetPixel(x * step, y * step));
        var seen = new bool[w, h];
        var found = new List<Tile>();
        var queue = new Queue<(int X, int Y)>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (seen[x, y] || marks[x, y] < 0) continue;
                int mark = marks[x, y], count = 0, left = x, right = x, top = y, bottom = y;
                seen[x, y] = true;
                queue.Enqueue((x, y));
                while (queue.Count > 0)
                {
                    var (cx, cy) = queue.Dequeue();
                    count++;
                    left = Math.Min(left, cx); right = Math.Max(right, cx);
                    top = Math.Min(top, cy); bottom = Math.Max(bottom, cy);
                    foreach (var (nx, ny) in new[] { (cx + 1, cy), (cx - 1, cy), (cx, cy + 1), (cx, cy - 1) })
                    {
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h || seen[nx, ny] || marks[nx, ny] != mark) continue;
                        seen[nx, ny] = true;
                        queue.Enqueue((nx, ny));
                    }
                }
                int bw = right - left + 1, bh = bottom - top + 1;
                // A tile is square, at least six grid cells across, and mostly its own colour
                // around the letter.
                if (bw < 6 || bh < 6 || bw > bh * 5 / 4 || bh > bw * 5 / 4 || count * 2 < bw * bh) continue;
                found.Add(new Tile(new SKRectI(left * step, top * step, (right + 1) * step, (bottom + 1) * step), (TileMark)mark));
            }
        if (found.Count == 0) return found;
        int size = found.Select(t => t.Box.Width).OrderBy(s => s).ElementAt(found.Count / 2);
        return found.Where(t => Math.Abs(t.Box.Width - size) * 4 <= size).ToList();
    }

    private static int Classify(SKColor color)
    {
        foreach (var (mark, r, g, b) in Tiles)
            if (Math.Abs(color.Red - r) + Math.Abs(color.Green - g) + Math.Abs(color.Blue - b) < 36) return (int)mark;
        return -1;
    }

    /// <summary>Tiles grouped by height into rows, top to bottom, each left to right.</summary>
    private static List<List<Tile>> RowsOf(List<Tile> tiles)
    {
        var rows = new List<List<Tile>>();
        foreach (var tile in tiles.OrderBy(t => t.Box.MidY))
        {
            if (rows.Count > 0 && Math.Abs(rows[^1][0].Box.MidY - tile.Box.MidY) * 2 < tile.Box.Height) rows[^1].Add(tile);
            else rows.Add([tile]);
        }
        foreach (var row in rows) row.Sort((a, b) => a.Box.Left.CompareTo(b.Box.Left));
        return rows;
    }

    /// <summary>The row's five letters from the text recognizer, or null when it finds other than five.</summary>
    private static string? Letters(SKBitmap bitmap, List<Tile> row)
    {
        var box = new SKRectI(row[0].Box.Left, row.Min(t => t.Box.Top), row[^1].Box.Right, row.Max(t => t.Box.Bottom));
        int width = box.Width, height = box.Height;
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var c = bitmap.GetPixel(box.Left + x, box.Top + y);
                int at = (y * width + x) * 4;
                pixels[at] = c.Blue; pixels[at + 1] = c.Green; pixels[at + 2] = c.Red; pixels[at + 3] = 255;
            }
        var text = string.Concat(Desktop.Current.RecognizeText(pixels, width, height).Select(line => line.Text));
        var letters = new string(text.Where(char.IsAsciiLetter).Select(char.ToUpperInvariant).ToArray());
        return letters.Length == BoardRead.Columns ? letters : null;
    }
}
