/*
 * Expands the one-byte gray buffer to four bytes per pixel, with the gray value in the first three
 * bytes and 255 in the fourth, so gray 90 becomes 90,90,90,255.
 */
namespace FenneFen;

// A grayscale image, one byte per pixel.
public sealed record InkImage(byte[] Gray, int Width, int Height)
{
    public byte[] Bgra()
    {
        byte[] result = new byte[Gray.Length * 4];
        for (int at = 0; at < Gray.Length; at++)
        {
            result[at * 4] = Gray[at];
            result[at * 4 + 1] = Gray[at];
            result[at * 4 + 2] = Gray[at];
            result[at * 4 + 3] = 255;
        }

        return result;
    }
}
