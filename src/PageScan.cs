/*
 * Holds one scan's result: the app name, the page area in screen units, text-line boxes, picture
 * boxes and an optional packed RGB capture of that area. ColorAround maps a screen rectangle into
 * capture pixels and returns the most common coarse colour there. Difficulty turns the line and
 * picture counts into a score from 1 to 10.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Rgb is row-major with three bytes per pixel, so its length is Width * Height * 3.
/// </summary>
public sealed record SeekImage(int Width, int Height, byte[] Rgb);

public sealed record PageScan(
    string App,
    Rect Area,
    List<Rect> Lines,
    List<Rect> Objects,
    SeekImage? Image = null)
{
    public Color? ColorAround(Rect rect)
    {
        if (Image == null || Area.Width <= 0 || Area.Height <= 0) return null;
        var scaleX = (double)Image.Width / Area.Width;
        var scaleY = (double)Image.Height / Area.Height;
        // Grows the rectangle by 4 units on each side, then clips it to Area so that sampling
        // stays inside the capture.
        var box = rect.Inflate(4).Intersect(Area);
        if (box.Width <= 2 || box.Height <= 2) return null;
        int x0 = Math.Max(0, (int)Math.Floor((box.Left - Area.Left) * scaleX));
        int y0 = Math.Max(0, (int)Math.Floor((box.Top - Area.Top) * scaleY));
        int x1 = Math.Min(Image.Width, (int)Math.Ceiling((box.Right - Area.Left) * scaleX));
        int y1 = Math.Min(Image.Height, (int)Math.Ceiling((box.Bottom - Area.Top) * scaleY));
        if (x1 <= x0 || y1 <= y0) return null;
        // Each key keeps the top 4 bits of each channel, giving 4096 buckets. Each value holds a
        // count and the channel sums, so the winning bucket yields its true average colour.
        var count = new Dictionary<int, (int n, int r, int g, int b)>();
        const int samples = 16;
        for (int sy = 0; sy < samples; sy++)
        {
            // Samples a 16x16 grid at cell centres, clamped to the last row. For example, with
            // y0=0 and y1=32, sy=0 gives py=1.
            int py = Math.Min(y1 - 1, y0 + (int)((sy + 0.5) * (y1 - y0) / samples));
            for (int sx = 0; sx < samples; sx++)
            {
                int px = Math.Min(x1 - 1, x0 + (int)((sx + 0.5) * (x1 - x0) / samples));
                int index = (py * Image.Width + px) * 3;
                int r = Image.Rgb[index], g = Image.Rgb[index + 1], b = Image.Rgb[index + 2];
                int key = ((r >> 4) << 8) | ((g >> 4) << 4) | (b >> 4);
                count[key] = count.TryGetValue(key, out var v)
                    ? (v.n + 1, v.r + r, v.g + g, v.b + b)
                    : (1, r, g, b);
            }
        }
        if (count.Count == 0) return null;
        var best = count.Values.MaxBy(v => v.n);
        // Dividing the sums by n*255 gives the bucket's mean channel in the 0..1 range.
        double to = best.n * 255.0;
        return ColorExtensions.Rgb(best.r / to, best.g / to, best.b / to, 1.0);
    }

    /// <summary>
    /// A picture weighs as much as three lines, and the result is clamped to 1..10. For example, 10
    /// lines and 2 pictures give 16/12=1.33, which rounds to 1, so the score is 2.
    /// </summary>
    public int Difficulty => Math.Min(10, Math.Max(1, 1 + (int)Math.Round((Lines.Count + Objects.Count * 3) / 12.0, MidpointRounding.AwayFromZero)));
}

public readonly record struct PageScanResult(PageScan? Page, PageScanFailure Failure);
