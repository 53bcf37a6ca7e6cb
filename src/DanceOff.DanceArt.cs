/*
 * Supplies the shared drawing data for the dance board: one up-pointing arrow bitmap, a colour and
 * a rotation for each lane index, and a label and colour for each hit judgement. Every lane index
 * past 2 falls to the last case of each switch.
 */
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>The pixel art: the arrow itself and how the four lanes relate. The
/// arrow points up, so each lane is the same arrow turned -- left, down, up,
/// right -- and drawn in that lane's own color.</summary>
public static class DanceArt
{
    // A 9x9 arrow pointing up; W marks the lit pixels.
    public static readonly string[] Arrow =
    {
        "....W....",
        "...WWW...",
        "..WWWWW..",
        ".WWWWWWW.",
        "WWWWWWWWW",
        "...WWW...",
        "...WWW...",
        "...WWW...",
        "...WWW...",
    };

    /// <summary>Each lane's color: gold, blue, green and pink.</summary>
    public static Color LaneColor(int lane) => lane switch
    {
        0 => ColorExtensions.Hex(0xF2C14E),
        1 => ColorExtensions.Hex(0x5AA8F0),
        2 => ColorExtensions.Hex(0x6FCB6C),
        _ => ColorExtensions.Hex(0xF08AA0),
    };

    /// <summary>The arrow's own turn, in degrees.</summary>
    public static double Rotation(int lane) => lane switch
    {
        0 => -90,
        1 => 180,
        2 => 0,
        _ => 90,
    };

    /// <summary>
    /// Used by the board's verdict pop-up: any judgement other than Perfect or Good reads as
    /// "Miss".
    /// </summary>
    public static string Text(this DanceOffSession.Judgement judgement) => judgement switch
    {
        DanceOffSession.Judgement.Perfect => "Perfect",
        DanceOffSession.Judgement.Good => "Good",
        _ => "Miss",
    };

    /// <summary>
    /// Pairs with Text so each verdict is drawn in its own tone, and anything not Perfect or Good
    /// gets Arcade.Bad.
    /// </summary>
    public static Color Tone(this DanceOffSession.Judgement judgement) => judgement switch
    {
        DanceOffSession.Judgement.Perfect => Arcade.OnAccent,
        DanceOffSession.Judgement.Good => Arcade.Good,
        _ => Arcade.Bad,
    };
}
