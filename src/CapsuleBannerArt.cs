/*
 * Paints a fixed night-city banner scene onto a 2-pixel grid: a framed sky of stacked color bands,
 * stars, firework bursts, a blocky clock, twinkle motes and a skyline with lit windows. Every
 * layer is placed through the local At helper, which maps 0–1 fractions of the inner area to even
 * pixel positions. Later layers paint over earlier ones, so the drawing order decides what stays
 * visible. No Random is used; scattered positions come from RevealPixels.Unit of index-based
 * seeds.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

public sealed class CapsuleBannerArt : PixelControl
{
    /// <summary>
    /// Star positions as fractions of the inner width and height.
    /// </summary>
    static readonly (double X, double Y)[] Stars =
    {
        (0.44, 0.12), (0.52, 0.30), (0.70, 0.10), (0.98, 0.14), (0.36, 0.46), (0.76, 0.50)
    };

    /// <summary>
    /// Color 0 picks CoinLight and any other value Silver; Size is the number of steps drawn along
    /// each ray.
    /// </summary>
    static readonly (double X, double Y, int Color, int Size)[] Bursts =
    {
        (0.80, 0.26, 0, 4), (0.93, 0.50, 1, 3), (0.66, 0.56, 1, 2)
    };

    /// <summary>
    /// The eight compass directions, diagonals included; each burst draws one ray along every
    /// direction.
    /// </summary>
    static readonly (int X, int Y)[] Rays = { (0, -1), (0, 1), (-1, 0), (1, 0), (-1, -1), (1, -1), (-1, 1), (1, 1) };

    /// <summary>
    /// 9×9 clock glyph: '.' is skipped, 'K' is the hand in Night[0], '#' is the rim in Coin, and
    /// any other character is cream.
    /// </summary>
    static readonly string[] Clock =
    {
        "..#####..", ".#ccccc#.", "#cccKccc#", "#cccKccc#", "#cccKccc#",
        "#ccccccc#", "#ccccccc#", ".#ccccc#.", "..#####.."
    };

    // (normalized x, height)
    static readonly (double X, double H)[] Skyline =
    {
        (0, 18), (0.06, 26), (0.11, 14), (0.17, 30), (0.22, 20),
        (0.29, 34), (0.34, 16), (0.40, 24), (0.47, 12), (0.53, 28),
        (0.60, 18), (0.66, 22), (0.73, 14), (0.79, 32), (0.85, 20),
        (0.92, 26), (1, 16)
    };

    /// <summary>
    /// Away-from-zero rounding, so a half value such as 24.5 goes up to 25 rather than to the even
    /// 24.
    /// </summary>
    static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    public override void Render(DrawingContext context)
    {
        var b = new Rect(Bounds.Size);
        // Below 8 px in either direction the 2 px frame and its contents don't fit, so nothing is
        // drawn.
        if (b.Width < 8 || b.Height < 8)
        {
            return;
        }

        // Frame, px 2.
        PixelDrawing.DrawPixelBox(context, b, 2, CapsuleInk.Night[0], Arcade.Outline);
        var inner = b.Deflate(2);

        void Fill(double x, double y, double w, double h, Color color)
        {
            context.FillRectangle(PixelPaint.Brush(color), new Rect(x, y, w, h));
        }

        // Halving, rounding and doubling snaps to even pixels: with inner.X 2, width 94 and nx 0.5
        // the value is 49, 24.5 rounds to 25, and x becomes 50.
        Point At(double nx, double ny) =>
            new Point(Round((inner.X + inner.Width * nx) / 2) * 2, Round((inner.Y + inner.Height * ny) / 2) * 2);

        // Sky: solid bands.
        var bands = new[] { 0.34, 0.56, 0.74 };
        // Each band fills from its top down to the bottom, so the next band paints over the lower
        // part, leaving three stripes of Night[1] to Night[3] under the Night[0] frame fill.
        for (var i = 0; i < bands.Length; i++)
        {
            var top = Round((inner.Y + inner.Height * bands[i]) / 2) * 2;
            Fill(inner.X, top, inner.Width, inner.Bottom - top, CapsuleInk.Night[i + 1]);
        }

        foreach (var star in Stars)
        {
            var point = At(star.X, star.Y);
            Fill(point.X, point.Y, 2, 2, CapsuleInk.ShellCream.Opacity(0.7));
        }

        // Fireworks: bursts with soft gold/silver rays
        foreach (var (nx, ny, colorIndex, size) in Bursts)
        {
            var center = At(nx, ny);
            var color = colorIndex == 0 ? CapsuleInk.CoinLight : CapsuleInk.Silver;
            Fill(center.X, center.Y, 2, 2, CapsuleInk.ShellCream);
            foreach (var (dx, dy) in Rays)
            {
                // Steps run from i = 2 to Size + 1 at 2i px out, so a Size 4 burst puts squares 4,
                // 6, 8 and 10 px from the center, the last one at 55% opacity.
                for (var i = 2; i <= size + 1; i++)
                {
                    Fill(center.X + dx * i * 2, center.Y + dy * i * 2, 2, 2, color.Opacity(i == size + 1 ? 0.55 : 1));
                }
            }
        }

        // Clock, whole-pixel cells
        var clockAt = At(0.56, 0.12);
        for (var gy = 0; gy < Clock.Length; gy++)
        {
            for (var gx = 0; gx < Clock[gy].Length; gx++)
            {
                var cell = Clock[gy][gx];
                if (cell == '.')
                {
                    continue;
                }

                var color = cell == 'K' ? CapsuleInk.Night[0] : cell == '#' ? CapsuleInk.Coin : CapsuleInk.ShellCream;
                // Cells are 4 px, making the clock 36 px square with its top-left at At(0.56,
                // 0.12).
                Fill(clockAt.X + gx * 4, clockAt.Y + gy * 4, 4, 4, color);
            }
        }

        // Twinkle particles over the sky
        var motes = new[] { CapsuleInk.CoinLight, CapsuleInk.Silver, CapsuleInk.Bulbs[1], CapsuleInk.Coin };
        for (var i = 0; i < 26; i++)
        {
            var point = At(RevealPixels.Unit(i * 7 + 2), 0.06 + 0.70 * RevealPixels.Unit(i * 13 + 5));
            // Every third mote is drawn 2 px wide and 4 px tall; the colors cycle through the four
            // in motes.
            var large = i % 3 == 0;
            Fill(point.X, point.Y, 2, large ? 4 : 2, motes[i % motes.Length].Opacity(0.85));
        }

        // Building skyline: dark blocks with a few lit windows
        for (var i = 0; i + 1 < Skyline.Length; i++)
        {
            // Each segment spans from this entry's X to the next entry's X, with this entry's
            // height in pixels; the last entry therefore only sets the right edge.
            var (nx, h) = Skyline[i];
            var left = At(nx, 0).X;
            var right = At(Skyline[i + 1].X, 0).X;
            var top = inner.Bottom - h;
            Fill(left, top, right - left, h, CapsuleInk.Skyline);
            var window = top + 4;
            var row = i;
            // Windows sit on a 6 px grid starting 4 px inside the building, stopping 4 px short of
            // its right edge and of the bottom.
            for (; window < inner.Bottom - 4; window += 6)
            {
                var cell = left + 4;
                while (cell < right - 4)
                {
                    // The seed counter starts at the segment index and rises for each window cell
                    // without resetting per row, so every cell gets its own seed; a window lights
                    // when the first decimal digit of the Unit value is below 3.
                    if ((int)(RevealPixels.Unit(row * 31 + 7) * 10) < 3)
                    {
                        Fill(cell, window, 2, 2, CapsuleInk.CoinLight.Opacity(0.8));
                    }

                    cell += 6;
                    row++;
                }
            }
        }
    }
}
