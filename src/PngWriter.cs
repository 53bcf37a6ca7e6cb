/*
 * Encodes raw BGRA rows as PNG through Avalonia's bitmap encoder: the array is pinned for the
 * length of the encode and read in place, row by row at the given stride.
 */
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace FenneFen;

internal static class PngWriter
{
    public static byte[] EncodeBgra(byte[] bgra, int width, int height, int stride)
    {
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul, pin.AddrOfPinnedObject(),
                new PixelSize(width, height), new Vector(96, 96), stride);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return stream.ToArray();
        }
        finally
        {
            pin.Free();
        }
    }
}
