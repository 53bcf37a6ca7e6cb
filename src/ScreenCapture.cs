/*
 * Takes a picture of one display, or of just one large window on it, and turns it into image bytes
 * small enough to send to the model. Capture picks the display and region, grabs PNG bytes through
 * Desktop, then hands them to Shot on a worker thread. Shot scales the picture to MaxPixels and
 * encodes it as PNG or through the JpegLadder. The resulting ScreenShot keeps the scaled bitmap,
 * so Fitted can encode it again later under its share of TotalByteBudget. TextLines hands tightly
 * packed pixels to the desktop's text recognizer.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace FenneFen;

// One captured picture: the encoded image kept under ByteBudget for sending to the
// model, together with the bitmap it was encoded from and the board read from it.
public sealed class ScreenShot
{
    public ScreenShot(byte[] imageData, SkiaSharp.SKBitmap? source = null, bool lossless = false, Task<BoardRead?>? board = null)
    {
        ImageData = imageData;
        Source = source;
        Lossless = lossless;
        Board = board;
    }

    public byte[] ImageData { get; }
    /// <summary>
    /// The scaled bitmap that ImageData was encoded from. Fitted encodes again from it, and a shot
    /// without one is sent unchanged.
    /// </summary>
    public SkiaSharp.SKBitmap? Source { get; }
    /// <summary>
    /// Records that PNG was asked for, not that ImageData is PNG. A PNG over ByteBudget leaves this
    /// true with JPEG bytes inside, so IsPng is what tells the actual format.
    /// </summary>
    public bool Lossless { get; }
    public Task<BoardRead?>? Board { get; }
    /// <summary>
    /// A new Guid for each instance, so two shots with identical pixels still differ.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    // The same bytes as ImageData, decoded into a bitmap the screen shows. Decoded
    // on first ask; a picture that cannot be decoded gives null.
    public Bitmap? Preview
    {
        get
        {
            if (decoded)
            {
                return preview;
            }
            // Set before decoding, so a failed decode is cached as null and not tried again on
            // every read.
            decoded = true;
            try
            {
                using var stream = new MemoryStream(ImageData);
                preview = new Bitmap(stream);
            }
            catch (Exception)
            {
                preview = null;
            }
            return preview;
        }
    }
    /// <summary>
    /// Checks the bytes themselves by their leading bytes rather than trusting Lossless.
    /// </summary>
    public bool IsPng
        => ImageData.AsSpan().StartsWith(ScreenCapture.PngSignature);

    Bitmap? preview;
    bool decoded;
}

// Taking a picture of the screen: capture through Desktop, fit it under the model's
// image limit, decode it.
public static class ScreenCapture
{
    /// <summary>
    /// Bounds width times height, not either side; Fitted derives the scale from this area.
    /// </summary>
    public const double MaxPixels = 1_690_000;
    public const double Quality = 0.85;
    // The ceiling a fitted image is held to, so one turn stays affordable.
    public const int ByteBudget = 1_000_000;
    public const int MaxShots = 4;
    // What the images in one reply may weigh between them once there are more than
    // one. A single picture keeps the whole ByteBudget.
    public const int TotalByteBudget = 2_800_000;
    // A window below this share of the display is too small to say what is going on
    // and would only send the model back for the whole screen anyway.
    public const double FocusShare = 0.25;

    // The region `display` holds of each window, in the display's own pixels. A
    // minimized window is left out. Null when nothing usable is on top, which keeps
    // a plain screenshot.
    public static PixelRect? FocusRect(IReadOnlyList<DesktopWindowInfo> windows, PixelRect display)
    {
        // The first window that is not minimized and overlaps the display decides the answer; any
        // later window is never looked at.
        foreach (var window in windows)
        {
            if (window.IsMinimized)
            {
                continue;
            }
            var region = window.Bounds.Intersect(display);
            if (region.Width < 1 || region.Height < 1)
            {
                continue;
            }
            // Below this share of the display the whole screen is asked for instead.
            if ((double)region.Width * region.Height < (double)display.Width * display.Height * FocusShare)
            {
                return null;
            }
            // Shifts the region to display-relative coordinates and clips it to the display again;
            // Capture adds the display origin back.
            return new PixelRect(region.X - display.X, region.Y - display.Y, region.Width, region.Height).Intersect(
                new PixelRect(0, 0, display.Width, display.Height));
        }
        return null;
    }

    public static async Task<ScreenShot> Capture(PixelPoint? near)
    {
        var desktop = Desktop.Current;
        var screens = desktop.Screens();
        if (screens.Count == 0)
        {
            throw new ScreenCaptureException();
        }
        var point = near;
        // With no point, or a point on no display, the primary display is used, or the first one
        // listed when none is primary. A matched display of zero width is passed over the same
        // way.
        DesktopScreen? screen = point is { } position
            ? screens.FirstOrDefault(s => s.Bounds.Contains(position))
            : null;
        var target = screen is { Bounds.Width: > 0 } chosen
            ? chosen
            : screens.FirstOrDefault(s => s.IsPrimary, screens[0]);

        // The top window's region, read before the pixels are taken.
        var focus = FocusRect(desktop.VisibleWindows(), target.Bounds);
        // Adds the display origin to turn the relative region into desktop coordinates, e.g. a
        // display at X 1920 with a window part at X 100 is captured from X 2020.
        var region = focus is { } part
            ? new PixelRect(part.X + target.Bounds.X, part.Y + target.Bounds.Y, part.Width, part.Height)
            : target.Bounds;

        byte[] png;
        // Any failure of the capture call, and an empty result, surface as ScreenCaptureException,
        // so callers handle one type.
        try
        {
            png = await desktop.CaptureScreenPng(region);
        }
        catch (Exception)
        {
            throw new ScreenCaptureException();
        }
        if (png == null || png.Length == 0)
        {
            throw new ScreenCaptureException();
        }
        // A window shot asks for PNG; a whole-display shot goes straight to JPEG.
        var lossless = focus != null;
        // Decoding and encoding run on the thread pool, off the caller's thread.
        var shot = await Task.Run(() => Shot(png, lossless));
        return shot ?? throw new ScreenCaptureException();
    }

    // Decodes a capture, scales it under MaxPixels and encodes it under ByteBudget:
    // as PNG when `lossless` asks for it and it fits, otherwise as JPEG. Null when
    // the capture cannot be decoded or encoded.
    public static ScreenShot? Shot(byte[] captured, bool lossless = false)
    {
        using var decoded = SKBitmap.Decode(captured);
        if (decoded is null)
        {
            return null;
        }
        var resized = Resized(decoded, MaxPixels);
        if (resized is null)
        {
            return null;
        }
        // A PNG over ByteBudget yields null here and falls through to the JPEG ladder.
        var data = (lossless ? Png(resized) : null) ?? Encode(resized);
        if (data is null)
        {
            // The scaled bitmap is disposed only on this failure path; on success it passes to the
            // ScreenShot, and the board reading is started from it.
            resized.Dispose();
            return null;
        }
        return new ScreenShot(data, resized, lossless, BoardReader.Reading(resized));
    }

    // The text the recognizer finds in `image`. A picture it cannot decode answers
    // with nothing rather than failing.
    public static IReadOnlyList<string> TextLines(byte[] image)
        => TextLines(image, Desktop.Current);
    public static IReadOnlyList<string> TextLines(byte[] image, IDesktop desktop)
    {
        using var decoded = SKBitmap.Decode(image);
        // Converting to Bgra8888 fixes both the byte order and the four bytes per pixel that the
        // row copy and RecognizeText rely on.
        using var bitmap = decoded?.Copy(SKColorType.Bgra8888);
        if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return Array.Empty<string>();
        }
        // RowBytes can be wider than Width * 4, so rows are copied one by one into
        // a tightly packed buffer rather than handing over the whole allocation.
        var row = bitmap.Width * 4;
        var source = bitmap.GetPixelSpan();
        var pixels = new byte[row * bitmap.Height];
        for (var y = 0; y < bitmap.Height; y++)
        {
            source.Slice(y * bitmap.RowBytes, row).CopyTo(pixels.AsSpan(y * row));
        }
        return desktop.RecognizeText(pixels, bitmap.Width, bitmap.Height).Select(line => line.Text).ToList();
    }

    // The images of one reply, each held to its share of the budget. An image that
    // already fits, or has no source bitmap, is sent as it is; a lossless one stays
    // PNG when that fits and otherwise falls back to JPEG.
    public static List<byte[]> Fitted(IReadOnlyList<ScreenShot> shots)
    {
        // Example: three shots each get Budget(3), which is 933,333 bytes.
        var budget = Budget(shots.Count);
        return shots.Select(shot =>
        {
            // A shot already under its share is returned as the same array, not a copy.
            if (shot.ImageData.Length <= budget || shot.Source is not { } source)
            {
                return shot.ImageData;
            }
            if (shot.Lossless && Png(source, budget) is { } png)
            {
                return png;
            }
            // When the JPEG ladder cannot encode, the original bytes are sent even though they
            // exceed the share.
            var encoded = Encode(source, budget) ?? shot.ImageData;
            return encoded;
        }).ToList();
    }

    // What one of `count` images in a reply may weigh. One image keeps all of
    // ByteBudget; more than one share TotalByteBudget between them, and never more
    // than the most one may weigh anyway.
    public static int Budget(int count)
        => Math.Min(ByteBudget, TotalByteBudget / Math.Max(count, 1));

    // The size that keeps the aspect ratio and holds at most `maxPixels` pixels,
    // never enlarging and never below one pixel a side.
    public static (int Width, int Height) Fitted(double width, double height, double maxPixels)
    {
        // Example: 1920x1080 is 2,073,600 pixels, so the scale is sqrt(1,690,000 / 2,073,600) =
        // 1300/1440. That gives 1733x975. An 800x600 image gets scale 1 and stays the same size.
        var scale = Math.Min(1, Math.Sqrt(maxPixels / Math.Max(width * height, 1)));
        return (Math.Max(1, (int)Math.Round(width * scale, MidpointRounding.AwayFromZero)),
            Math.Max(1, (int)Math.Round(height * scale, MidpointRounding.AwayFromZero)));
    }

    // The image as PNG at up to MaxPixels, or null when that does not fit `budget`.
    public static byte[]? Png(SKBitmap image, int budget = ByteBudget)
    {
        // Scales again from `image`; a bitmap already within MaxPixels is only copied.
        using var resized = Resized(image, MaxPixels);
        if (resized is null)
        {
            return null;
        }
        using var data = resized.Encode(SKEncodedImageFormat.Png, 100);
        // A failed encode and an oversized one both answer null, which sends callers to JPEG.
        return data is not null && data.Size <= budget ? data.ToArray() : null;
    }

    public static byte[]? Encode(SKBitmap image, int budget = ByteBudget)
    {
        // Each rung scales again from the unscaled `image`, so quality and size losses do not
        // stack from one try to the next.
        foreach (var (maxPixels, quality) in JpegLadder)
        {
            using var resized = Resized(image, maxPixels);
            if (resized is null)
            {
                return null;
            }
            // JPEG has no alpha, so the picture is first drawn over black, and transparent areas
            // come out black.
            using var opaque = Opaque(resized);
            using var data = opaque.Encode(SKEncodedImageFormat.Jpeg, (int)Math.Round(quality * 100));
            if (data is null)
            {
                return null;
            }
            // Only the last rung has 400,000 as MaxPixels, so this matches the final step alone,
            // and its result is kept even when it is over budget.
            if (data.Size <= budget || maxPixels == JpegLadder[^1].MaxPixels)
            {
                return data.ToArray();
            }
        }
        return null;
    }

    // A copy of the image scaled down to at most `maxPixels` pixels.
    public static SKBitmap? Resized(SKBitmap image, double maxPixels)
    {
        var (width, height) = Fitted(image.Width, image.Height, maxPixels);
        // A same-size image is still copied, so the caller always owns a bitmap it may dispose
        // without touching `image`.
        return width == image.Width && height == image.Height ? image.Copy() : Resize(image, width, height);
    }

    /// <summary>
    /// The output is premultiplied Rgba8888, scaled with the Mitchell cubic filter.
    /// </summary>
    static SKBitmap? Resize(SKBitmap image, int width, int height)
        => image.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul),
            new SKSamplingOptions(SKCubicResampler.Mitchell));

    static SKBitmap Opaque(SKBitmap image)
    {
        var canvasImage = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(canvasImage);
        canvas.Clear(SKColors.Black);
        canvas.DrawBitmap(image, 0f, 0f);
        return canvasImage;
    }

    // The JPEG sizes and qualities tried in order; the first that fits the budget
    // is taken, and the last is taken whatever its size.
    public static readonly (double MaxPixels, double Quality)[] JpegLadder =
    {
        (MaxPixels, Quality), (MaxPixels, 0.60), (MaxPixels, 0.45), (1_024_000, 0.45), (400_000, 0.40)
    };

    /// <summary>
    /// Only these leading bytes are compared, as a prefix of ImageData.
    /// </summary>
    public static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };
}
