/*
 * The body of the Windows OCR call, through raw WinRT interfaces: the pixels become an IBuffer
 * (CryptographicBuffer), then a Bgra8 SoftwareBitmap, the user-profile OCR engine recognizes it,
 * and the asynchronous result is polled through IAsyncInfo until it completes. Each line's words
 * and their boxes are read back into RecognizedLine values. Every interface pointer is released on
 * the way out; any failed call gives null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;

namespace FenneFen;

internal static unsafe partial class WinRtOcr
{
    /// <summary>
    /// A COM or WinRT object begins with a pointer to its method table; this reads that table.
    /// </summary>
    private static void** Slots(nint thing) => *(void***)thing;

    private static void Release(nint thing)
    {
        // Slot 2 is IUnknown.Release; zero is skipped so the cleanup can pass handles that were
        // never obtained.
        if (thing != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Slots(thing)[2])(thing);
    }

    private static nint Factory(string className, Guid iid)
    {
        fixed (char* name = className)
        {
            // A negative HRESULT means failure, and no factory is returned.
            if (Native.WindowsCreateString(name, (uint)className.Length, out var hstring) < 0) return 0;
            try
            {
                // The HSTRING is deleted whether or not the factory lookup succeeds.
                return Native.RoGetActivationFactory(hstring, iid, out var factory) < 0 ? 0 : factory;
            }
            finally
            {
                Native.WindowsDeleteString(hstring);
            }
        }
    }

    private static string Text(nint hstring)
    {
        if (hstring == 0) return "";
        var chars = Native.WindowsGetStringRawBuffer(hstring, out var length);
        var text = new string(chars, 0, (int)length);
        // Text takes ownership of the HSTRING and deletes it after copying.
        Native.WindowsDeleteString(hstring);
        return text;
    }

    /// <summary>Calls a getter that hands back one interface pointer, at the given vtable slot.</summary>
    private static nint Get(nint thing, int slot)
    {
        nint result = 0;
        // A failed getter yields zero, which callers test before use.
        return ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slots(thing)[slot])(thing, &result) < 0 ? 0 : result;
    }

    private static uint Size(nint vector)
    {
        uint size = 0;
        ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slots(vector)[7])(vector, &size);
        return size;
    }

    private static nint At(nint vector, uint index)
    {
        nint item = 0;
        // Slot 6 of the vector view is GetAt.
        return ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slots(vector)[6])(vector, index, &item) < 0 ? 0 : item;
    }

    private static IReadOnlyList<RecognizedLine>? Run(ScreenPixels pixels)
    {
        // All handles start at zero so the cleanup can release whichever were actually set.
        nint buffers = 0, bitmaps = 0, engines = 0, buffer = 0, bitmap = 0, engine = 0, operation = 0, info = 0, result = 0;
        try
        {
            buffers = Factory("Windows.Security.Cryptography.CryptographicBuffer", CryptographicBufferStatics);
            bitmaps = Factory("Windows.Graphics.Imaging.SoftwareBitmap", SoftwareBitmapStatics);
            engines = Factory("Windows.Media.Ocr.OcrEngine", OcrEngineStatics);
            if (buffers == 0 || bitmaps == 0 || engines == 0) return null;
            fixed (byte* bytes = pixels.Bgra)
            {
                // ICryptographicBufferStatics.CreateFromByteArray.
                if (((delegate* unmanaged[Stdcall]<nint, uint, byte*, nint*, int>)Slots(buffers)[9])(buffers, (uint)pixels.Bgra.Length, bytes, &buffer) < 0) return null;
            }
            // ISoftwareBitmapStatics.CreateCopyFromBuffer.
            if (((delegate* unmanaged[Stdcall]<nint, nint, int, int, int, nint*, int>)Slots(bitmaps)[9])(bitmaps, buffer, Bgra8, pixels.Width, pixels.Height, &bitmap) < 0) return null;
            // IOcrEngineStatics.TryCreateFromUserProfileLanguages.
            engine = Get(engines, 10);
            if (engine == 0) return null;
            // IOcrEngine.RecognizeAsync.
            if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slots(engine)[6])(engine, bitmap, &operation) < 0) return null;
            var asyncInfo = AsyncInfo;
            if (Marshal.QueryInterface(operation, in asyncInfo, out info) < 0) return null;
            int status = 0;
            // Recognition gets ten seconds of polling before it is given up.
            var deadline = Environment.TickCount64 + 10_000;
            // IAsyncInfo.Status, polled until the operation leaves Started.
            while (((delegate* unmanaged[Stdcall]<nint, int*, int>)Slots(info)[7])(info, &status) >= 0 && status == 0
                && Environment.TickCount64 < deadline)
                Thread.Sleep(10);
            // A timeout leaves status at 0 (Started), which is not Completed, so it also returns
            // null.
            if (status != Completed) return null;
            // IAsyncOperation<OcrResult>.GetResults.
            result = Get(operation, 8);
            if (result == 0) return null;
            return Lines(result);
        }
        finally
        {
            // Released in the reverse order of acquisition, ending with the three factories.
            foreach (var thing in new[] { result, info, operation, engine, bitmap, buffer, engines, bitmaps, buffers }) Release(thing);
        }
    }

    /// <summary>IOcrResult.Lines, each line's words with their boxes, and the line's own text.</summary>
    private static List<RecognizedLine> Lines(nint result)
    {
        var lines = new List<RecognizedLine>();
        // Slot 6 of the result is its Lines vector.
        var vector = Get(result, 6);
        if (vector == 0) return lines;
        try
        {
            for (uint i = 0, count = Size(vector); i < count; i++)
            {
                var line = At(vector, i);
                if (line == 0) continue;
                try
                {
                    var words = new List<RecognizedWord>();
                    var wordVector = Get(line, 6);
                    if (wordVector != 0)
                    {
                        for (uint j = 0, total = Size(wordVector); j < total; j++)
                        {
                            var word = At(wordVector, j);
                            if (word == 0) continue;
                            WinRect box;
                            ((delegate* unmanaged[Stdcall]<nint, WinRect*, int>)Slots(word)[6])(word, &box);
                            words.Add(new RecognizedWord(Text(Get(word, 7)),
                                new PixelRect((int)box.X, (int)box.Y, (int)Math.Ceiling(box.Width), (int)Math.Ceiling(box.Height))));
                            Release(word);
                        }
                        Release(wordVector);
                    }
                    // The line's box is the union of its words' boxes; a line with no words keeps
                    // the default rectangle.
                    var bounds = words.Count == 0 ? default : words[0].Bounds;
                    foreach (var word in words) bounds = bounds.Union(word.Bounds);
                    // Slot 7 of the line gives its text, which Text reads and frees.
                    lines.Add(new RecognizedLine(Text(Get(line, 7)), bounds, words));
                }
                finally
                {
                    Release(line);
                }
            }
        }
        finally
        {
            Release(vector);
        }
        return lines;
    }
}
