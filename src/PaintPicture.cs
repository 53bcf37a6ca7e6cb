/*
 * Turns a critter look and pose into an indexed colouring picture. Body and accessory cells are
 * painted into an 18-column grid, the grid is cropped to the drawn rows, and each colour is
 * numbered by the order it first appears. All builds a fixed set of showpieces once, caches them
 * and sorts them by palette size. Gallery appends a fresh portrait of the given look to those
 * showpieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;


namespace FenneFen;


// One compiled picture: a tight grid of color indices and its palette.
public sealed class PaintPicture
{
    /// <summary>
    /// This cache is filled on the first read of All and reused afterwards.
    /// </summary>
    private static List<PaintPicture> all;

    public string Id { get; }

    public string Title { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// The cells run row-major with Width×Height entries. Null means a blank cell, and any other
    /// value indexes into Colors.
    /// </summary>
    public int?[] Cells { get; }

    public Color[] Colors { get; }


    // Render a pose into an 18-wide grid with 7 spare rows above for headwear, crop to the drawn
    // rows plus a margin row, and index the colors in order of first use.
    public PaintPicture(string id, string title, Look look, BuddyPose pose)
    {
        Id = id;
        Title = title;
        // Every sprite row is shifted down by 7, so accessory cells with Y as low as -7 still land
        // inside the grid.
        const int dro = 7;
        int rows = 14 + dro;
        var grid = new Color?[18 * rows];
        foreach (var cell in BuddySprite.Cells(pose, look.Skin.Species))
        {
            var color = look.ColorFor(cell.Color);
            // A speckled skin paints body cells on the speckle pattern in its speckle color.
            if (cell.Color == CellColor.Body && look.Skin.Speckle is Color markings
                && BuddySprite.IsSpeckle(cell.X, cell.Y))
            {
                color = markings;
            }

            grid[(cell.Y + dro) * 18 + cell.X] = color;
        }

        // Accessories are painted after the body, so they overwrite any body cells beneath them.
        // Cells outside the grid are dropped.
        foreach (var accessory in BuddySprite.AccessoryCells(pose, look))
        {
            int row = accessory.Y + dro;
            if (accessory.X >= 0 && accessory.X < 18 && row >= 0 && row < rows)
            {
                grid[row * 18 + accessory.X] = accessory.Color;
            }
        }

        // Crop to the drawn rows, keeping one row of margin above and below.
        int top = rows;
        int bottom = 0;
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < 18; col++)
            {
                if (grid[row * 18 + col] != null)
                {
                    top = Math.Min(top, row);
                    bottom = Math.Max(bottom, row);
                }
            }
        }

        // One row of margin is added on each side and clamped to the grid. For example, drawn rows
        // 5 to 18 become 4 to 19, giving a Height of 16.
        top = Math.Max(0, top - 1);
        bottom = Math.Min(rows - 1, bottom + 1);
        var codes = new List<uint>();
        var palette = new List<Color>();
        var cells = new List<int?>();
        for (int row = top; row <= bottom; row++)
        {
            for (int col = 0; col < 18; col++)
            {
                if (grid[row * 18 + col] is not Color color)
                {
                    cells.Add(null);
                    continue;
                }

                // Colours are matched by their packed 32-bit value. Scanning runs top to bottom
                // and left to right, so the first coloured cell found gets index 0.
                uint code = color.ToUInt32();
                int index = codes.IndexOf(code);
                if (index < 0)
                {
                    codes.Add(code);
                    palette.Add(color);
                    index = palette.Count - 1;
                }

                cells.Add(index);
            }
        }

        Width = 18;
        Height = bottom - top + 1;
        Cells = cells.ToArray();
        Colors = palette.ToArray();
    }


    // Fixed showpieces, smallest palette first, ties broken by listing order.
    public static List<PaintPicture> All => all ??= new[]
        {
            new PaintPicture("classic", "Classic Look", new Look(), new BuddyPose { Mouth = MouthStyle.Smile, Blush = true }),
            new PaintPicture("crown", "Royal Crown", new Look { Hat = Outfit.Crown },
                new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Smile }),
            new PaintPicture("party", "Party Time", new Look { Skin = Skin.Cat, Hat = Outfit.PartyHat },
                new BuddyPose { Arms = ArmStyle.Up, Mouth = MouthStyle.Big, Eyes = EyeStyle.Happy }),
            new PaintPicture("galaxy", "Cosmic Cool", new Look { Skin = Skin.Nova, Face = Outfit.Sunglasses },
                new BuddyPose { Mouth = MouthStyle.Smile }),
            new PaintPicture("wizard", "Little Wizard", new Look { Skin = Skin.SkyBlue, Hat = Outfit.WizardHat },
                new BuddyPose { Eyes = EyeStyle.Wink, Mouth = MouthStyle.Smile, RaiseRight = true }),
            new PaintPicture("cozy", "Cozy Day", new Look { Skin = Skin.Bunny, Hat = Outfit.Beanie, Face = Outfit.Scarf },
                new BuddyPose { Eyes = EyeStyle.Closed, Mouth = MouthStyle.Smile, Blush = true }),
        }.Select((picture, offset) => (picture, offset))
            .OrderBy(pair => pair.picture.Colors.Length * 1000 + pair.picture.Cells.Count(c => c != null))
            .ThenBy(pair => pair.offset)
            .Select(pair => pair.picture)
            .ToList();


    // The showpieces followed by the player's own portrait, titled with the pet's name and keyed by
    // the look.
    public static List<PaintPicture> Gallery(Look look)
    {
        var pose = new BuddyPose { Eyes = EyeStyle.Happy, Mouth = MouthStyle.Big, Blush = true };
        // The key is "mine", the skin's raw value, the hat value or "nohat", the face value or
        // "noface", then each worn gear id, all joined by hyphens.
        var key = new List<string> { "mine", look.Skin.RawValue, look.Hat?.RawValue ?? "nohat",
            look.Face?.RawValue ?? "noface" };
        key.AddRange(look.WornGear.Select(gear => gear.Id));
        string gearKey = string.Join("-", key);
        // Append with ToList builds a new list, so the cached showpiece list is left unchanged.
        // The portrait is rebuilt on every call.
        return All.Append(new PaintPicture(gearKey, PetName.Current, look, pose)).ToList();
    }
}
