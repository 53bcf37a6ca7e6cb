/*
 * Builds and appends one diagnostic line per chat request, giving each screenshot's format and
 * size, what was read from it, how long the reply took, the outcome and any problems. Line only
 * formats the entry. Note stamps it with the current time, appends it to a file, and trims the
 * file once it grows past ByteLimit. Asked reports whether the environment variable is set to
 * exactly "1"; checking it before calling Note is up to the caller.
 */
using System.Globalization;

namespace FenneFen;

/// A line says when, what left, what came back unread, and why the answer fell short.
/// The question and the answer are never recorded.
public static class ChatDebugLog
{
    /// <summary>
    /// When the existing file is over this many UTF-8 bytes, Note keeps only its last 100000
    /// characters before appending.
    /// </summary>
    public const int ByteLimit = 200000;
    public const string FileName = "chat-debug.log";
    public const string Variable = "FENNEFEN_CHAT_DEBUG";

    public static bool Asked => Environment.GetEnvironmentVariable(Variable) == "1";

    public static string Line(
        IReadOnlyList<byte[]> images,
        IReadOnlyList<BoardRead> boards,
        double waited,
        IReadOnlyList<string> problems,
        string outcome,
        DateTimeOffset date)
    {
        // An image is tagged png when its bytes start with the PNG signature, otherwise jpeg, and
        // its size uses integer division, so 150000 bytes shows as 146KB.
        var shots = string.Join(", ", images.Select(image =>
            $"{(image.AsSpan().StartsWith(ScreenCapture.PngSignature) ? "png" : "jpeg")} {image.Length / 1024}KB"));
        // Zip pairs images with reads by position and stops at the shorter list; a null read shows
        // as "none" plus the trace of that image.
        var reads = string.Join(" | ", images.Zip(boards).Select(pair =>
            pair.Second?.Summary ?? "none (" + BoardReader.Trace(pair.First) + ")"));
        var parts = new List<string>
        {
            date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            "shots [" + shots + "]",
            "boards [" + reads + "]",
            string.Format(CultureInfo.InvariantCulture, "waited {0:0.0}s", waited),
            outcome
        };
        if (problems.Count > 0)
        {
            parts.Add("check: " + string.Join("; ", problems));
        }
        // Fields are joined by two spaces, and the check field appears only when problems is not
        // empty.
        return string.Join("  ", parts);
    }

    public static void Note(
        string path,
        IReadOnlyList<byte[]> images,
        IReadOnlyList<BoardRead> boards,
        double waited,
        IReadOnlyList<string> problems,
        string outcome)
    {
        // Any failure while formatting, reading, creating the folder or writing is swallowed, so a
        // failed log never reaches the caller.
        try
        {
            var line = Line(images, boards, waited, problems, outcome, DateTimeOffset.Now) + "\n";
            var existing = File.Exists(path) ? File.ReadAllText(path) : "";
            if (System.Text.Encoding.UTF8.GetByteCount(existing) > ByteLimit)
            {
                // Example: an existing file of 250000 bytes is cut to its last 100000 characters,
                // then the new line is appended.
                existing = existing[^100000..];
            }
            var folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so no directory is created for it.
            if (folder is { Length: > 0 })
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(path, existing + line);
        }
        catch (Exception) { }
    }
}
