/*
 * Reads text from a capture with the Windows OCR engine, reached through WinRT by the interface
 * IDs held here. Recognize sets up the calling thread for WinRT, runs the recognition and tears
 * the setup down again. RecognizeAsync moves that whole call off the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace FenneFen;

/// <summary>On-device text via Windows.Media.Ocr.</summary>
[SupportedOSPlatform("windows")]
internal static partial class WinRtOcr
{
    [StructLayout(LayoutKind.Sequential)]
    private struct WinRect
    {
        public float X, Y, Width, Height;
    }

    private static readonly Guid OcrEngineStatics = new("5BFFA85A-3384-3540-9940-699120D428A8");
    private static readonly Guid SoftwareBitmapStatics = new("DF0385DB-672F-4A9D-806E-C2442F343E86");
    private static readonly Guid CryptographicBufferStatics = new("320B7E22-3CB0-4CDF-8663-1D28910065EB");
    private static readonly Guid AsyncInfo = new("00000036-0000-0000-C000-000000000046");

    /// <summary>BitmapPixelFormat.Bgra8.</summary>
    private const int Bgra8 = 87;

    /// <summary>AsyncStatus.Completed.</summary>
    private const int Completed = 1;

    /// <summary>Runs <see cref="Recognize"/> on a long-running worker thread.</summary>
    public static Task<IReadOnlyList<RecognizedLine>> RecognizeAsync(ScreenPixels pixels) =>
        Task.Factory.StartNew(() => Recognize(pixels), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Never throws: any exception, and a null result from Run, both come back as an empty list.
    /// </summary>
    public static IReadOnlyList<RecognizedLine> Recognize(ScreenPixels pixels)
    {
        // RO_INIT_MULTITHREADED.
        var initialized = Native.RoInitialize(1) >= 0;
        try
        {
            return Run(pixels) ?? Array.Empty<RecognizedLine>();
        }
        catch (Exception)
        {
            return Array.Empty<RecognizedLine>();
        }
        finally
        {
            // RoUninitialize is paired only with a successful RoInitialize, since a failed one
            // leaves nothing to undo.
            if (initialized)
            {
                Native.RoUninitialize();
            }
        }
    }
}
