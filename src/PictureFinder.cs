/*
 * Finds picture-like regions in a capture. It rates each 12-pixel cell, bridges single-cell gaps,
 * groups the connected cells, and keeps groups that are dense enough. Boxes come back in capture
 * pixels, biggest groups first, at most 16.
 */
using Avalonia;

namespace FenneFen;

/// PictureFinder is a helper type.
public static class PictureFinder
{
    public const int Cell = 12;
    public const int MaxBoxes = 16;

    public static List<PixelRect> Find(SeekImage image)
    {
        // Partial cells at the right and bottom edges are dropped. An image under 24 pixels on
        // either side yields no boxes.
        int cols = image.Width / Cell;
        int rows = image.Height / Cell;
        if (cols < 2 || rows < 2) return new();
        var isPic = new bool[cols, rows];
        // Holds 8*8*8 colour bins, reused for every cell. IsPicture clears them first.
        var bins = new int[8 * 8 * 8];
        for (int cy = 0; cy < rows; cy++)
            for (int cx = 0; cx < cols; cx++) isPic[cx, cy] = IsPicture(image, cx * Cell, cy * Cell, bins);
        var grid = new bool[cols, rows];
        for (int cy = 0; cy < rows; cy++)
            for (int cx = 0; cx < cols; cx++)
            {
                if (isPic[cx, cy]) { grid[cx, cy] = true; continue; }
                // Fills a non-picture cell when both of its neighbours on one axis are picture
                // cells. Reading isPic rather than grid keeps bridged cells from bridging further.
                bool horizontal = cx > 0 && isPic[cx - 1, cy] && cx < cols - 1 && isPic[cx + 1, cy];
                bool vertical = cy > 0 && isPic[cx, cy - 1] && cy < rows - 1 && isPic[cx, cy + 1];
                grid[cx, cy] = horizontal || vertical;
            }

        var seen = new bool[cols, rows];
        var found = new List<(PixelRect, int)>();
        var stack = new Stack<(int, int)>();
        for (int cy = 0; cy < rows; cy++)
            for (int cx = 0; cx < cols; cx++)
            {
                if (!grid[cx, cy] || seen[cx, cy]) continue;
                int minX = cx, maxX = cx, minY = cy, maxY = cy, count = 0;
                // Cells are marked seen when pushed, so no cell enters the stack twice.
                stack.Push((cx, cy)); seen[cx, cy] = true;
                while (stack.Count > 0)
                {
                    var (x, y) = stack.Pop();
                    count++;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    {
                        if (nx < 0 || ny < 0 || nx >= cols || ny >= rows || seen[nx, ny] || !grid[nx, ny]) continue;
                        seen[nx, ny] = true; stack.Push((nx, ny));
                    }
                }
                int w = maxX - minX + 1, h = maxY - minY + 1;
                // Drops groups under 6 cells or filling less than 35% of their bounding box. For
                // example, 6 cells in a 4x4 box beat 5.6 and are kept, while 6 cells in a 5x5 box
                // fall short of 8.75.
                if (count < 6 || count < w * h * 0.35) continue;
                found.Add((new PixelRect(minX * Cell, minY * Cell, w * Cell, h * Cell), count));
            }
        // Ranking is by cell count, not box area.
        return found.OrderByDescending(b => b.Item2).Take(MaxBoxes).Select(b => b.Item1).ToList();
    }

    /// <summary>
    /// A cell counts as a picture when the spread of its luma exceeds 10, when no 3-bit-per-channel
    /// colour bin holds half or more of its 144 pixels, and when at least four bins hold three or
    /// more pixels. Flat fills fail the first test.
    /// </summary>
    private static bool IsPicture(SeekImage image, int left, int top, int[] bins)
    {
        Array.Clear(bins);
        double sum = 0, sum2 = 0;
        int n = Cell * Cell;
        for (int y = top; y < top + Cell; y++)
        {
            int row = (y * image.Width + left) * 3;
            for (int x = 0; x < Cell; x++, row += 3)
            {
                int r = image.Rgb[row], g = image.Rgb[row + 1], b = image.Rgb[row + 2];
                double luma = 0.299 * r + 0.587 * g + 0.114 * b;
                sum += luma;
                sum2 += luma * luma;
                bins[(r >> 5) << 6 | (g >> 5) << 3 | (b >> 5)]++;
            }
        }
        double mean = sum / n;
        // The clamp at zero keeps rounding error from making the variance slightly negative.
        double std = Math.Sqrt(Math.Max(0, sum2 / n - mean * mean));
        int mode = 0, occupied = 0;
        foreach (var v in bins) { if (v > mode) mode = v; if (v >= 3) occupied++; }
        return std > 10 && mode < Cell * Cell / 2 && occupied >= 4;
    }
}
