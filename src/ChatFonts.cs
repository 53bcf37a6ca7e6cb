/*
 * Forwards two ArcadeFonts families, reading the current value on every access.
 */
using Avalonia.Media;

namespace FenneFen;

/// <summary>The shell's type — the shared <see cref="ArcadeFonts"/> stacks — re-exported under the names
/// callers already use.</summary>
public static class ChatFonts
{
    public static FontFamily System => ArcadeFonts.Body;
    public static FontFamily Mono => ArcadeFonts.Mono;
}
