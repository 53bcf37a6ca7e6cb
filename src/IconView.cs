/*
 * Fixed colour data for drawing the creature. CritterGround groups nine colour roles, each with a
 * light and a dark value, and offers seven ready-made themes. BuddyPalette gives the creature's
 * own colours. PixelCell and SpriteFrame carry one coloured pixel and the row and column positions
 * of one frame.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenneFen;

public sealed record CritterGround(
    CritterGround.Pair Paper,
    CritterGround.Pair PaperDeep,
    CritterGround.Pair Rule,
    CritterGround.Pair Ink,
    CritterGround.Pair InkSoft,
    CritterGround.Pair Outline,
    CritterGround.Pair BevelLight,
    CritterGround.Pair BevelDark,
    CritterGround.Pair Scrim)
{
    /// <summary>
    /// Each value has six hex digits with a zero top byte, for example 0xF4F9FD, and Light and Dark
    /// hold the same role's colour for the two variants.
    /// </summary>
    public readonly record struct Pair(uint Light, uint Dark);

    /// <summary>
    /// Arguments run in constructor order from Paper to Scrim. In all seven themes Outline.Light
    /// equals Ink.Light, Scrim.Light equals Paper.Light and BevelLight.Light is 0xFFFFFF.
    /// </summary>
    public static readonly CritterGround Glacier = new(new Pair(0xF4F9FD, 0x182738), new Pair(0xE2ECF5, 0x111C29), new Pair(0xC3D3E2, 0x34485E), new Pair(0x14263A, 0xE8F1F8), new Pair(0x55697E, 0x9DB2C6), new Pair(0x14263A, 0x070E16), new Pair(0xFFFFFF, 0x2A3C51), new Pair(0xC6D6E6, 0x0B141E), new Pair(0xF4F9FD, 0x0F1A26));
    public static readonly CritterGround Slate = new(new Pair(0xF7F8FB, 0x222630), new Pair(0xE8EAF0, 0x181C23), new Pair(0xCDD1DA, 0x414754), new Pair(0x1F2531, 0xEDEFF4), new Pair(0x626774, 0xAAB0BC), new Pair(0x1F2531, 0x0B0E12), new Pair(0xFFFFFF, 0x353B47), new Pair(0xD0D4DE, 0x11131A), new Pair(0xF7F8FB, 0x161A21));
    public static readonly CritterGround Sand = new(new Pair(0xFBF8F0, 0x2C2515), new Pair(0xF1EADB, 0x201B0E), new Pair(0xDBD0B9, 0x4F462F), new Pair(0x2C2411, 0xF5EFE3), new Pair(0x71664F, 0xBBAF91), new Pair(0x2C2411, 0x110D06), new Pair(0xFFFFFF, 0x433A25), new Pair(0xDED3BB, 0x171309), new Pair(0xFBF8F0, 0x1D190D));
    public static readonly CritterGround Sage = new(new Pair(0xF3FBF1, 0x1B2A16), new Pair(0xE0EFDC, 0x131E10), new Pair(0xC2D7BB, 0x374C31), new Pair(0x192A13, 0xE8F3E4), new Pair(0x586C51, 0x9CB794), new Pair(0x192A13, 0x090F07), new Pair(0xFFFFFF, 0x2D4027), new Pair(0xC4DBBC, 0x0D160A), new Pair(0xF3FBF1, 0x111C0E));
    public static readonly CritterGround Blush = new(new Pair(0xFDF6F9, 0x391E27), new Pair(0xF5E7EC, 0x2A151C), new Pair(0xE2CCD3, 0x603C48), new Pair(0x3C1B26, 0xF8EDF1), new Pair(0x805D69, 0xC6A7B2), new Pair(0x3C1B26, 0x170A0E), new Pair(0xFFFFFF, 0x53313C), new Pair(0xE6CED6, 0x200E14), new Pair(0xFDF6F9, 0x27131A));
    public static readonly CritterGround Lavender = new(new Pair(0xF9F7FD, 0x2C213F), new Pair(0xEDE8F5, 0x1F172E), new Pair(0xD5CDE3, 0x4D3F65), new Pair(0x2B1D43, 0xF2EFF8), new Pair(0x6E6184, 0xB5AAC8), new Pair(0x2B1D43, 0x100A19), new Pair(0xFFFFFF, 0x423458), new Pair(0xD9D1E7, 0x171022), new Pair(0xF9F7FD, 0x1D152C));
    public static readonly CritterGround Aqua = new(new Pair(0xEFFBFA, 0x152929), new Pair(0xD9EFEE, 0x0F1E1D), new Pair(0xB8D7D6, 0x2F4C4B), new Pair(0x122828, 0xE2F4F3), new Pair(0x4F6D6C, 0x90B7B5), new Pair(0x122828, 0x060F0F), new Pair(0xFFFFFF, 0x263F3E), new Pair(0xB9DAD9, 0x0A1515), new Pair(0xEFFBFA, 0x0D1C1B));
}

public static class BuddyPalette
{
    /// <summary>
    /// These three properties are expression-bodied, so they are read from AxoPalette on every
    /// access, while the readonly fields below are fixed once at type initialisation.
    /// </summary>
    public static Color Body => AxoPalette.Axo.Body;
    public static Color Eye => AxoPalette.Ink;
    public static Color Blush => AxoPalette.BlushColor;
    public static readonly Color Bump = ColorExtensions.Rgb(0.86, 0.30, 0.30);
    /// <summary>
    /// Same value as Glacier's Ink light colour.
    /// </summary>
    public static readonly Color Ink = ColorExtensions.Hex(0x14263A);
    public static readonly Color Shine = Colors.White;
    public static readonly Color Tear = ColorExtensions.Rgb(0.45, 0.74, 0.98);
}

public readonly record struct PixelCell(int X, int Y, CellColor Color);

/// <summary>
/// Record-struct equality compares EyeColumns by array reference, so frames whose separate arrays
/// hold equal columns are not equal.
/// </summary>
public readonly record struct SpriteFrame(int Top, int Bottom, int EyeRow, int CheekRow, int MouthRow, int NoseRow, int HatRow, IntRange HatColumns, int[] EyeColumns, int AppendageTop);
