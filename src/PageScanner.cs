/*
 * Scan resolves the screen for a frame and picks a browser window on it. It then captures that
 * region's text and image and turns the result into a PageScan, or a failure reason. Read maps OCR
 * line boxes and PictureFinder boxes from capture pixels into screen units relative to the work
 * area, filtering by size, text density and overlap. Decode converts the PNG into the packed RGB
 * that PictureFinder and ColorAround read.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace FenneFen;

/// PageScanner is a helper type.
public static class PageScanner
{
    /// <summary>
    /// Keys are matched against process names ignoring case. Values are the names stored in
    /// PageScan.App.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Browsers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Chrome",
        ["chromium"] = "Chromium",
        ["msedge"] = "Microsoft Edge",
        ["firefox"] = "Firefox",
        ["brave"] = "Brave Browser",
        ["opera"] = "Opera",
        ["vivaldi"] = "Vivaldi",
        ["arc"] = "Arc",
        ["zen"] = "Zen",
        ["comet"] = "Comet"
    };

    public static async Task<PageScanResult> Scan(Rect frame)
    {
        if (DeskScreens.Find(frame) is not { } screen) return new PageScanResult(null, PageScanFailure.Failed);
        double scale = screen.Scale <= 0 ? 1 : screen.Scale;
        if (FrontBrowser(screen.WorkArea, scale) is not { } browser) return new PageScanResult(null, PageScanFailure.NoBrowser);
        // Clips the window to the full screen bounds in pixels. This test is separate from
        // FrontBrowser's 300x200 check, which was made against the work area.
        var source = browser.Item1.Intersect(screen.Bounds);
        if (source.Width / scale <= 200 || source.Height / scale <= 150) return new PageScanResult(null, PageScanFailure.NoBrowser);
        var captured = await Desktop.Current.CaptureScreenText(source);
        if (captured is null) return new PageScanResult(null, PageScanFailure.Failed);
        // Converts to units relative to the work-area origin. For example, source.X=2880,
        // WorkArea.X=2560 and scale 2 give X=160.
        var area = new Rect((source.X - screen.WorkArea.X) / scale, (source.Y - screen.WorkArea.Y) / scale, source.Width / scale, source.Height / scale);
        return new PageScanResult(Read(captured, area, scale, browser.Item2), PageScanFailure.None);
    }

    public static PageScan Read(ScreenText text, Rect area, double scale, string app)
    {
        double factor = scale <= 0 ? 1 : scale;
        // Line bounds are capture pixels, so they are divided by the scale and offset by the area
        // origin. Only boxes 8 to 64 units tall and at least 20 wide are kept.
        var lines = text.Lines.Select(line => new Rect(area.X + line.Bounds.X / factor, area.Y + line.Bounds.Y / factor, line.Bounds.Width / factor, line.Bounds.Height / factor))
            .Where(box => box.Height >= 8 && box.Height <= 64 && box.Width >= 20).ToList();
        var image = Decode(text.Png);
        var objects = new List<Rect>();
        // When the PNG fails to decode, the page has no objects and no image.
        foreach (var pixels in image is null ? new List<PixelRect>() : PictureFinder.Find(image))
        {
            var box = new Rect(area.X + pixels.X / factor, area.Y + pixels.Y / factor, pixels.Width / factor, pixels.Height / factor);
            // Skips boxes under 60x40 units, and boxes covering 60% or more of the page.
            if (box.Width < 60 || box.Height < 40 || box.Width * box.Height >= area.Width * area.Height * 0.6) continue;
            // Skips boxes holding the centres of more than two text lines, so that blocks of text
            // are not reported as pictures.
            if (lines.Count(line => box.Contains(line.Center)) > 2) continue;
            // Boxes arrive largest group first, so an earlier box wins any overlap above 0.5.
            if (objects.Any(o => Overlap(o, box) > 0.5)) continue;
            objects.Add(box);
        }
        return new PageScan(app, area, lines, objects, image);
    }

    /// <summary>
    /// Intersection over union. For example, two 10x10 boxes offset by 5 give 50/(100+100-50)=0.33.
    /// </summary>
    private static double Overlap(Rect a, Rect b)
    {
        var i = a.Intersect(b);
        if (i.Width <= 0 || i.Height <= 0) return 0;
        var n = i.Width * i.Height;
        return n / (a.Width * a.Height + b.Width * b.Height - n);
    }

    private static (PixelRect, string)? FrontBrowser(PixelRect screen, double scale)
    {
        // Returns the first qualifying window in the order VisibleWindows yields them.
        foreach (var window in Desktop.Current.VisibleWindows())
        {
            if (window.IsMinimized || !Browsers.TryGetValue(window.ProcessName, out var name)) continue;
            var r = window.Bounds.Intersect(screen);
            if (r.Width / scale <= 300 || r.Height / scale <= 200) continue;
            return (r, name);
        }
        return null;
    }

    public static SeekImage? Decode(byte[] png)
    {
        if (png.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(png);
            using var bitmap = WriteableBitmap.Decode(ms);
            using var buffer = bitmap.Lock();
            int width = buffer.Size.Width, height = buffer.Size.Height;
            // Copies one stride at a time because RowBytes can exceed width*4.
            var row = new byte[buffer.RowBytes];
            var rgb = new byte[width * height * 3];
            // Assumes 4 bytes per pixel. Rgba8888 is read as R,G,B; any other format is read as
            // B,G,R, swapping bytes 0 and 2.
            bool rgba = buffer.Format == PixelFormat.Rgba8888;
            for (int y = 0; y < height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(buffer.Address + y * buffer.RowBytes, row, 0, buffer.RowBytes);
                for (int x = 0; x < width; x++)
                {
                    int p = x * 4, q = (y * width + x) * 3;
                    rgb[q] = rgba ? row[p] : row[p + 2];
                    rgb[q + 1] = row[p + 1];
                    rgb[q + 2] = rgba ? row[p + 2] : row[p];
                }
            }
            return new SeekImage(width, height, rgb);
        }
        catch (Exception) { return null; }
    }
}
