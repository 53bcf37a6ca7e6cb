/*
 * Wraps a BGRA byte array with its size and derives new captures from it. Scaled and Crop each
 * copy into a fresh array and return a new instance, while Png, IsBlank, Count and Distinct only
 * read. The methods index the array as Width * Height pixels of four bytes each, in row order.
 */
using System;
using System.Collections.Generic;

namespace FenneFen;

/// <summary>
/// Raw BGRA pixels pulled off the screen.
/// </summary>
internal sealed class ScreenPixels
{
    public ScreenPixels(byte[] bgra, int width, int height)
    {
        Bgra = bgra;
        Width = width;
        Height = height;
    }

    public byte[] Bgra { get; }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Encodes this capture as PNG bytes.</summary>
    public byte[] Png() => PngWriter.EncodeBgra(Bgra, Width, Height, Width * 4);

    /// <summary>
    /// True when every pixel is the same colour. Nothing painted: blank, or it could not be
    /// read this moment.
    /// </summary>
    public bool IsBlank
    {
        get
        {
            // Alpha is ignored: an overlay window can come back transparent.
            var first = Bgra.AsSpan();
            // Compares blue, green and red of each later pixel against the first; an array of four
            // bytes or fewer has nothing to compare and counts as blank.
            for (var i = 4; i < first.Length; i += 4)
            {
                if (first[i] != first[0] || first[i + 1] != first[1] || first[i + 2] != first[2])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public int Count(Func<byte, byte, byte, bool> match)
    {
        var n = 0;
        for (var i = 0; i < Bgra.Length; i += 4)
        {
            // The callback gets red, green, blue in that order, read from offsets 2, 1 and 0 of
            // each BGRA pixel.
            if (match(Bgra[i + 2], Bgra[i + 1], Bgra[i]))
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// How many distinct colours appear, capped at 4096 so it cannot fill memory.
    /// </summary>
    public int Distinct()
    {
        var seen = new HashSet<int>();
        // The cap is checked before each add, so the count stops at 4096; the key packs blue,
        // green and red into one int and leaves alpha out.
        for (var i = 0; i < Bgra.Length && seen.Count < 4096; i += 4)
        {
            seen.Add(Bgra[i] | (Bgra[i + 1] << 8) | (Bgra[i + 2] << 16));
        }
        return seen.Count;
    }

    /// <summary>
    /// Nearest-neighbour scale. Not a smooth resize, so the scaled version keeps its pixel edges.
    /// </summary>
    public ScreenPixels Scaled(double scale)
    {
        var width = Math.Max(1, (int)(Width * scale));
        var height = Math.Max(1, (int)(Height * scale));
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // Each target row maps back by dividing by scale: at scale 0.5 target y 3 reads source
            // row 6, at scale 2 target y 5 reads row 2; Min keeps the index inside the source.
            var sourceY = Math.Min(Height - 1, (int)(y / scale));
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Min(Width - 1, (int)(x / scale));
                Buffer.BlockCopy(Bgra, (sourceY * Width + sourceX) * 4, bgra, (y * width + x) * 4, 4);
            }
        }
        return new ScreenPixels(bgra, width, height);
    }

    /// <summary>
    /// One region off a larger capture, copied once so the slice cannot change underneath
    /// whoever is holding it.
    /// </summary>
    public ScreenPixels Crop(Avalonia.PixelRect rect)
    {
        var bgra = new byte[rect.Width * rect.Height * 4];
        for (var y = 0; y < rect.Height; y++)
        {
            // Copies one row of rect.Width pixels per step; for rect X 2, Y 1 on a 10-pixel-wide
            // capture the first row starts at byte (1 * 10 + 2) * 4 = 48.
            Buffer.BlockCopy(Bgra, ((rect.Y + y) * Width + rect.X) * 4, bgra, y * rect.Width * 4, rect.Width * 4);
        }
        return new ScreenPixels(bgra, rect.Width, rect.Height);
    }
}
