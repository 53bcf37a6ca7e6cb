/*
 * Holds the pixel-art pieces of one pet kind and turns grids of colour letters into positioned
 * colour cells. Cells walks each row string and maps each recognised letter to a CellColor. It
 * emits an ArtCell offset by the caller's x and dy, while dots, unknown characters and the letters
 * C, E, F, J and K leave gaps. SpeciesArt bundles three appendage cell sets chosen by ArmStyle,
 * plus optional body, face and nose cells, head and eye offsets and a hat column range. Its
 * constructor fills in defaults for every optional piece.
 */
using Avalonia;

namespace FenneFen;

/// <summary>
/// X is a column and Dy a row; Cells builds them as the caller's x plus the character index and the
/// caller's dy plus the row index.
/// </summary>
public readonly record struct ArtCell(int x, int dy, CellColor color) : IEquatable<ArtCell>
{
    public int X { get; } = x;
    public int Dy { get; } = dy;
    public CellColor Color { get; } = color;
}

public sealed class SpeciesArt
{
    public int HeadTop { get; init; }
    public int EyeLift { get; init; }
    public ArtCell[] Rest { get; init; }
    public ArtCell[] Up { get; init; }
    public ArtCell[] High { get; init; }
    public ArtCell[] BodyMarks { get; init; }
    public ArtCell[] FaceMarks { get; init; }
    public ArtCell[] Nose { get; init; }
    public bool RestingMouth { get; init; }
    public IntRange HatColumns { get; init; }

    /// <summary>
    /// Missing mark and nose arrays become empty arrays, so later code can loop over them without
    /// null checks. HeadTop defaults to 3, EyeLift to 0, RestingMouth to true and HatColumns to
    /// IntRange(4, 13).
    /// </summary>
    public SpeciesArt(ArtCell[] rest, ArtCell[] up, ArtCell[] high,
        int headTop = 3, int eyeLift = 0,
        ArtCell[]? bodyMarks = null, ArtCell[]? faceMarks = null,
        ArtCell[]? nose = null, bool restingMouth = true,
        IntRange? hatColumns = null)
    {
        HeadTop = headTop;
        EyeLift = eyeLift;
        Rest = rest;
        Up = up;
        High = high;
        BodyMarks = bodyMarks ?? [];
        FaceMarks = faceMarks ?? [];
        Nose = nose ?? [];
        RestingMouth = restingMouth;
        HatColumns = hatColumns ?? new IntRange(4, 13);
    }

    /// <summary>
    /// Rest and Up pick their own arrays, and every other ArmStyle value falls through to High.
    /// </summary>
    public ArtCell[] Appendage(ArmStyle arms) => arms switch
    {
        ArmStyle.Rest => Rest,
        ArmStyle.Up => Up,
        _ => High,
    };

    /// <summary>
    /// Each character advances the column even when it adds no cell, so gaps keep later letters in
    /// place. For example, rows ["O.B"] with x 2 and dy 5 give an Outline cell at (2, 5) and a Body
    /// cell at (4, 5). An empty rows array gives an empty result.
    /// </summary>
    public static ArtCell[] Cells(string[] rows, int x, int dy)
    {
        var cells = new List<ArtCell>();
        for (int gy = 0; gy < rows.Length; gy++)
        {
            var row = rows[gy];
            for (int i = 0; i < row.Length; i++)
            {
                CellColor color;
                switch (row[i])
                {
                    // These letters are treated like blanks: they take up a column but produce no
                    // cell.
                    case 'C' or 'E' or 'F' or 'J' or 'K':
                        continue;

                    case 'O':
                        color = CellColor.Outline;
                        break;

                    case 'B':
                        color = CellColor.Body;
                        break;

                    case 'G':
                        color = CellColor.Gill;
                        break;

                    case 'I':
                        color = CellColor.Inner;
                        break;

                    case 'L':
                        color = CellColor.Belly;
                        break;

                    case 'N':
                        color = CellColor.Nose;
                        break;

                    case 'M':
                        color = CellColor.Marking;
                        break;

                    case 'A':
                        color = CellColor.Accent;
                        break;

                    case 'D':
                        color = CellColor.AccentDeep;
                        break;

                    case 'H':
                        color = CellColor.AccentLight;
                        break;

                    case 'W':
                        color = CellColor.Shine;
                        break;

                    // Any other character, including '.', is a transparent gap.
                    default:
                        continue;
                }
                cells.Add(new ArtCell(x + i, dy + gy, color));
            }
        }
        // Copies the collected cells into a new array in row-major order, top row first and left
        // to right within each row.
        return [.. cells];
    }
}
