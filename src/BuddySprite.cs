/*
 * Builds the buddy's pixel art as coloured cells on an 18 by 14 grid from a pose and a species.
 * Frame works out the rows that every other method draws against: head top, body bottom, eye,
 * cheek and mouth. Cells paints a nullable colour grid in a fixed order (body, legs, marks, arms,
 * bump, cheeks, eyes, brows, nose, mouth, tears), so each later layer overwrites the ones before
 * it, then reads the grid out row by row. The menu bar icon, tear columns and accessory cells all
 * reuse the same frame and cells, and SizeFor and HitBox turn the grid into window geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace FenneFen;

/// <summary>
/// The buddy as an 18 wide by 14 tall pixel grid. The on-screen character renders this grid
/// and the menu bar icon takes its face rows from it, so the two can't drift apart.
/// </summary>
public static class BuddySprite
{
    /// <summary>
    /// Columns run 0 to 17, and mirroring maps column x to 17 − x. That makes the foot columns 5
    /// and 12 a mirror pair, and the eyes (4–5 and 12–13) one too.
    /// </summary>
    public const int Columns = 18;
    public const int Rows = 14;

    /// <summary>The grid's bottom row.</summary>
    public const int Ground = 13;

    public const int RestTop = 3;
    /// <summary>
    /// This is the body's bottom row unless the legs dangle. Its value 11 is also used below as the
    /// right-hand column of several mouths.
    /// </summary>
    public const int RestBottom = 11;

    /// <summary>How many rows above the grid's top edge accessory cells may still be drawn.</summary>
    public const int AccessoryHeadroom = 7;

    /// <summary>The columns the legs hang from.</summary>
    public static readonly int[] FootColumns = { 5, 12 };

    /// <summary>The left column of each eye.</summary>
    public static readonly int[] EyeColumns = { 4, 12 };

    public static readonly IntRange MenuBarRows = new(1, 11);

    /// <summary>
    /// Only AppendageDrop and the eye lift depend on the arms. Top and Bottom come from the species
    /// head top, the pose's shifts and the leg style alone.
    /// </summary>
    public static SpriteFrame Frame(BuddyPose pose, Species species = Species.Axolotl)
    {
        var art = species.Art;
        var dangle = pose.Legs == LegStyle.Dangle;

        // Dangling pulls the body up so the legs can hang below it.
        int bottom = dangle ? 10 : RestBottom;

        // Stretching and dangling each lift the head one row. The Math.Min cap keeps top at least
        // four rows above bottom. For example, with a head top of 3 and no shift, stretched and
        // dangling: min(3 − 1 − 1, 10 − 4) = 1.
        int top = Math.Min(
            art.HeadTop + pose.BodyShift - (pose.Stretch ? 1 : 0) - (dangle ? 1 : 0),
            bottom - 4);

        // An arm raised above the grid's top edge pulls the frame down with it.
        int reach = MinReach(pose, art);
        // For example, with top 1 and the highest arm cell 3 rows above the head (reach −3), the
        // drop is max(0, −(1 − 3)) = 2.
        int appendageDrop = AppendageDrop(pose, art, top);

        // The arm drop lowers the eyes only for species with a positive eye lift; other species
        // keep their eyes at top + 2 whatever the arms do.
        int eyeRow = art.EyeLift > 0 ? top + 2 - art.EyeLift + appendageDrop : top + 2;
        // The last argument works out to max(top + reach, 0): the highest arm row after the drop,
        // which is therefore never negative.
        return new SpriteFrame(top,
            bottom,
            eyeRow + pose.LookY,
            top + 4,
            top + 5,
            top + 4,
            top - 1,
            art.HatColumns,
            EyeColumns,
            top + reach + appendageDrop);
    }

    /// <summary>
    /// The least (highest up) row offset either arm reaches, or 0 when neither arm has any cells.
    /// </summary>
    static int MinReach(BuddyPose pose, SpeciesArt art) =>
        AppendageShape(0, pose, art).Concat(AppendageShape(1, pose, art)) is var all && all.Any()
            ? all.Min(c => c.Dy)
            : 0;

    /// <summary>
    /// One arm's cells, in the shape for the pose's arm style and whether that side is raised.
    /// </summary>
    public static ArtCell[] AppendageShape(int side, BuddyPose pose, SpeciesArt art)
    {
        var raised = side == 0 ? pose.RaiseLeft : pose.RaiseRight;
        // Raising one side swaps that arm's style: Up becomes High, High drops back to Up, and any
        // other style becomes High. Unraised arms keep Up or High, and every other style falls
        // back to Down.
        return pose.Arms switch
        {
            ArmStyle.Up => art.Appendage(raised ? ArmStyle.High : ArmStyle.Up),
            ArmStyle.High => art.Appendage(raised ? ArmStyle.Up : ArmStyle.High),
            _ => art.Appendage(raised ? ArmStyle.High : ArmStyle.Down),
        };
    }

    /// <summary>
    /// How far the whole grid has to drop so that nothing in `pose`'s arms reaches above Y = 0:
    /// 0 for every ordinary pose, as many rows as the highest arm cell needs otherwise.
    /// </summary>
    public static int AppendageDrop(BuddyPose pose, SpeciesArt art, int top)
    {
        // The drop is only as large as needed to bring the highest arm cell to row 0. With top 3
        // and reach −2, −(3 − 2) is negative, so the drop is 0.
        var reach = MinReach(pose, art);
        return Math.Max(0, -(top + reach));
    }

    /// <summary>
    /// Both arms (the second one mirrored) as absolute grid cells.
    /// </summary>
    public static List<PixelCell> AppendageCells(BuddyPose pose, Species species = Species.Axolotl)
    {
        var art = species.Art;
        // Frame and AppendageDrop are computed from the same pose, so the arms shift by exactly
        // the drop that Frame folded into its arm row.
        int top = Frame(pose, species).Top;
        int drop = AppendageDrop(pose, art, top);
        var cells = new List<PixelCell>();
        // Side 0 uses the art's columns as given, and side 1 mirrors them, so an arm cell at
        // column 1 also appears at column 16. Rows are relative to top, so a cell with Dy −1 sits
        // on the outline cap's row.
        for (int side = 0; side < 2; side++)
            foreach (var cell in AppendageShape(side, pose, art))
                cells.Add(new PixelCell(side == 0 ? cell.X : Columns - 1 - cell.X, top + cell.Dy + drop, cell.Color));
        return cells;
    }

    /// <summary>The menu bar icon: the face rows, without eyes, mouth or shine.</summary>
    public static List<PixelCell> MenuBarCells()
    {
        // A smiling pose gives the icon its face outline; its mouth cells are then removed along
        // with the eyes.
        var pose = new BuddyPose { Mouth = MouthStyle.Smile };
        CellColor[] holes = [CellColor.Eye, CellColor.Mouth, CellColor.Shine];
        // Dropping eye, mouth and shine cells leaves gaps where the face features were, and only
        // rows within MenuBarRows are kept.
        return Cells(pose).Where(c => MenuBarRows.Contains(c.Y) && !holes.Contains(c.Color)).ToList();
    }

    /// <summary>
    /// The column a tear falls down for each eye, following the eyes when they look sideways.
    /// </summary>
    public static int TearColumn(int side, BuddyPose pose, Species species = Species.Axolotl)
        => Frame(pose, species).EyeColumns[side] + (side == 0 ? 0 : 1) + pose.LookX;

    /// <summary>
    /// The grid is a CellColor? array indexed [row, column], where null means nothing drawn. Each
    /// mark overwrites what is already there, so the order of the steps below decides which colour
    /// wins where they overlap.
    /// </summary>
    public static List<PixelCell> Cells(BuddyPose pose, Species species = Species.Axolotl)
    {
        var art = species.Art;
        var grid = new CellColor?[Rows, Columns];
        SpriteFrame frame = Frame(pose, species);
        int top = frame.Top;
        int bottom = frame.Bottom;
        // A hidden face skips the face marks, the resting cheek dots, the brows, the nose and the
        // resting mouth. Any mouth style other than None is still drawn.
        var seeing = pose.Eyes != EyeStyle.Hidden;

        // Each tuple fills a box, with both ends inclusive. With bottom 11, the sides run from top
        // + 1 to 9, the narrower base covers rows 10–11 and the bottom outline sits on row 12.
        var bodyRows = new[]
        {
            (x0: 4, x1: 13, y0: top - 1, y1: top - 1, color: CellColor.Outline),
            (x0: 3, x1: 3, y0: top, y1: top, color: CellColor.Outline),
            (x0: 14, x1: 14, y0: top, y1: top, color: CellColor.Outline),
            (x0: 4, x1: 13, y0: top, y1: top, color: CellColor.Body),
            (x0: 2, x1: 2, y0: top + 1, y1: bottom - 2, color: CellColor.Outline),
            (x0: 15, x1: 15, y0: top + 1, y1: bottom - 2, color: CellColor.Outline),
            (x0: 3, x1: 14, y0: top + 1, y1: bottom - 2, color: CellColor.Body),
            (x0: 3, x1: 3, y0: bottom - 1, y1: bottom, color: CellColor.Outline),
            (x0: 14, x1: 14, y0: bottom - 1, y1: bottom, color: CellColor.Outline),
            (x0: 4, x1: 13, y0: bottom - 1, y1: bottom, color: CellColor.Body),
            (x0: 6, x1: 11, y0: bottom - 1, y1: bottom, color: CellColor.Belly),
            (x0: 4, x1: 13, y0: bottom + 1, y1: bottom + 1, color: CellColor.Outline),
        };
        // The order matters: the belly box is painted after the body box and overwrites the middle
        // of the bottom two rows.
        foreach (var rowed in bodyRows)
            MarkBox(rowed.x0, rowed.x1, rowed.y0, rowed.y1, rowed.color, ref grid);

        for (int i = 0; i < FootColumns.Length; i++)
        {
            int x = FootColumns[i];
            // The second foot gets the opposite swing, so a positive LegSwing moves the feet in
            // opposite directions.
            int swing = i == 0 ? pose.LegSwing : -pose.LegSwing;

            switch (pose.Legs)
            {
                case LegStyle.Stand:
                    // A standing foot whose swing is positive is left out entirely. That is the
                    // left foot when LegSwing > 0 and the right foot when LegSwing < 0.
                    if (swing > 0) continue;
                    // With bottom 11, the leg replaces the outline cell on row 12 and the
                    // three-wide foot lands on row 13, the Ground row.
                    MarkBox(x, x, bottom + 1, bottom + 1, CellColor.Body, ref grid);
                    MarkBox(x - 1, x + 1, bottom + 2, bottom + 2, CellColor.Outline, ref grid);
                    break;
                case LegStyle.Dangle:
                    // Dangling uses bottom 10, so the leg, the foot shifted sideways by the swing,
                    // and the foot's tip fill rows 11, 12 and 13.
                    MarkBox(x, x, bottom + 1, bottom + 1, CellColor.Body, ref grid);
                    MarkBox(x + swing - 1, x + swing - 1, bottom + 2, bottom + 2, CellColor.Outline, ref grid);
                    MarkBox(x + swing, x + swing, bottom + 2, bottom + 2, CellColor.Body, ref grid);
                    MarkBox(x + swing + 1, x + swing + 1, bottom + 2, bottom + 2, CellColor.Outline, ref grid);
                    MarkBox(x + swing, x + swing, bottom + 3, bottom + 3, CellColor.Outline, ref grid);
                    break;
            }
        }

        // Species marks are placed relative to top and mirrored, so each one is listed once for
        // the left half.
        foreach (ArtCell mark in art.BodyMarks)
            MarkMirrored(mark, mirror: true, top, ref grid);
        if (seeing)
            foreach (ArtCell mark in art.FaceMarks)
                MarkMirrored(mark, mirror: true, top, ref grid);

        // Drawn over the body and the legs, and before the eyes so they are never covered.
        // Cells off the grid are dropped rather than clipped.
        foreach (PixelCell cell in AppendageCells(pose, species))
            MarkCell(cell.X, cell.Y, cell.Color, ref grid);

        // A wall bump is a little raised mark over the head, on the side that hit the wall.
        switch (pose.Bump)
        {
            case WallSide.Top:
                // Each bump is a 2×2 block on the two rows just above the head top, overwriting
                // the outline cap there.
                MarkBox(8, 9, top - 2, top - 1, CellColor.Bump, ref grid);
                break;
            case WallSide.Left:
                MarkBox(4, 5, top - 2, top - 1, CellColor.Bump, ref grid);
                break;
            case WallSide.Right:
                MarkBox(12, 13, top - 2, top - 1, CellColor.Bump, ref grid);
                break;
        }

        // A fume takes precedence over a blush where both are set.
        if (pose.Blush || pose.Fume)
        {
            var mark = pose.Fume ? CellColor.Bump : CellColor.Blush;
            MarkBox(3, 4, frame.CheekRow, frame.CheekRow, mark, ref grid);
            MarkBox(13, 14, frame.CheekRow, frame.CheekRow, mark, ref grid);
        }
        else if (seeing)
        {
            // Without blush or fume, a seeing face still gets a single blush dot under each eye.
            MarkCell(4, frame.CheekRow, CellColor.Blush, ref grid);
            MarkCell(13, frame.CheekRow, CellColor.Blush, ref grid);
        }

        int eyeRow = frame.EyeRow;
        for (int side = 0; side < frame.EyeColumns.Length; side++)
        {
            // LookX moves both eyes sideways together. The inner column for side 0 is x and for
            // side 1 is x + 1, the same column TearColumn picks, so a tear lines up with that
            // side's inner pixel.
            int x = frame.EyeColumns[side] + pose.LookX;
            int outer = side == 0 ? x + 1 : x;
            int inner = side == 0 ? x : x + 1;

            // A wink keeps the first eye open and closes the other.
            var eyes = pose.Eyes;
            if (eyes == EyeStyle.Wink)
                eyes = side == 0 ? EyeStyle.Open : EyeStyle.Closed;

            switch (eyes)
            {
                case EyeStyle.Open:
                case EyeStyle.Wink:
                    // An open eye is a 2×2 block with one shine pixel on its top row; EyeShine
                    // adds a second on the bottom row.
                    MarkBox(x, x + 1, eyeRow, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkCell(outer, eyeRow, CellColor.Shine, ref grid);
                    if (pose.EyeShine)
                        MarkCell(inner, eyeRow + 1, CellColor.Shine, ref grid);
                    break;
                case EyeStyle.Closed:
                    MarkBox(x, x + 1, eyeRow + 1, eyeRow + 1, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Happy:
                    MarkBox(x, x + 1, eyeRow, eyeRow, CellColor.Eye, ref grid);
                    MarkCell(x - 1, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkCell(x + 2, eyeRow + 1, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Surprised:
                    // A surprised eye is a ring around a 2×2 shine block, with one eye pixel put
                    // back on the inner column.
                    MarkBox(x, x + 1, eyeRow - 1, eyeRow - 1, CellColor.Eye, ref grid);
                    MarkBox(x, x + 1, eyeRow + 2, eyeRow + 2, CellColor.Eye, ref grid);
                    MarkBox(x - 1, x - 1, eyeRow, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkBox(x + 2, x + 2, eyeRow, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkBox(x, x + 1, eyeRow, eyeRow + 1, CellColor.Shine, ref grid);
                    MarkCell(inner, eyeRow + 1, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Squint:
                    // Squint draws a three-row chevron: inner, outer, then inner again.
                    MarkCell(inner, eyeRow, CellColor.Eye, ref grid);
                    MarkCell(outer, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkCell(inner, eyeRow + 2, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Dizzy:
                    // Dizzy draws an X, five cells centred on the inner column over three rows.
                    MarkCell(inner - 1, eyeRow, CellColor.Eye, ref grid);
                    MarkCell(inner + 1, eyeRow, CellColor.Eye, ref grid);
                    MarkCell(inner, eyeRow + 1, CellColor.Eye, ref grid);
                    MarkCell(inner - 1, eyeRow + 2, CellColor.Eye, ref grid);
                    MarkCell(inner + 1, eyeRow + 2, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Angry:
                    MarkCell(inner, eyeRow - 1, CellColor.Eye, ref grid);
                    MarkBox(x, x + 1, eyeRow, eyeRow + 1, CellColor.Eye, ref grid);
                    break;
                case EyeStyle.Sad:
                    MarkCell(outer, eyeRow, pose.EyeShine ? CellColor.Shine : CellColor.Eye, ref grid);
                    MarkBox(x, x + 1, eyeRow + 1, eyeRow + 1, CellColor.Eye, ref grid);
                    break;
            }

            // Brows sit two rows above the eye row and follow the gaze sideways with x.
            if (pose.Brows == BrowStyle.Raised && seeing)
                MarkBox(x, x + 1, eyeRow - 2, eyeRow - 2, CellColor.Eye, ref grid);
        }

        if (seeing)
            foreach (ArtCell mark in art.Nose)
                MarkMirrored(mark, mirror: false, top, ref grid);

        int mouthRow = frame.MouthRow;
        switch (pose.Mouth)
        {
            case MouthStyle.None:
                // The resting mouth is a flat line from column 6 to 11, drawn only for species
                // whose art asks for it.
                if (seeing && art.RestingMouth) MarkBox(6, RestBottom, mouthRow, mouthRow, CellColor.Mouth, ref grid);
                break;
            case MouthStyle.Smile:
                // The smile's corners sit on the mouth row at columns 6 and 11, with its lower
                // edge one row down from 7 to 10.
                MarkCell(6, mouthRow, CellColor.Mouth, ref grid);
                MarkCell(RestBottom, mouthRow, CellColor.Mouth, ref grid);
                MarkBox(7, 10, mouthRow + 1, mouthRow + 1, CellColor.Mouth, ref grid);
                break;
            case MouthStyle.Small:
                MarkBox(8, 9, mouthRow, mouthRow, CellColor.Mouth, ref grid);
                break;
            case MouthStyle.Big:
                MarkBox(7, 10, mouthRow, mouthRow, CellColor.Mouth, ref grid);
                MarkCell(7, mouthRow + 1, CellColor.Mouth, ref grid);
                MarkBox(8, 9, mouthRow + 1, mouthRow + 1, CellColor.Blush, ref grid);
                MarkCell(10, mouthRow + 1, CellColor.Mouth, ref grid);
                // The open mouth's bottom edge is drawn only while it stays within the body's
                // bottom row.
                if (mouthRow + 2 <= bottom)
                    MarkBox(8, 9, mouthRow + 2, mouthRow + 2, CellColor.Mouth, ref grid);
                break;
            case MouthStyle.Wavy:
                // Columns alternate rows by parity: 6, 8 and 10 go on the lower row, and 7, 9 and
                // 11 on the mouth row.
                for (int x = 6; x <= RestBottom; x++)
                    MarkCell(x, x % 2 == 0 ? mouthRow + 1 : mouthRow, CellColor.Mouth, ref grid);
                break;
            case MouthStyle.Frown:
                // The smile turned over: corners one row down, middle on the mouth row.
                MarkCell(6, mouthRow + 1, CellColor.Mouth, ref grid);
                MarkCell(RestBottom, mouthRow + 1, CellColor.Mouth, ref grid);
                MarkBox(7, 10, mouthRow, mouthRow, CellColor.Mouth, ref grid);
                break;
        }

        // Tears fall just under their own eyes, past the cheek.
        int?[] tears = { pose.TearLeft, pose.TearRight };
        // A tear value counts rows down from just under a two-row eye. With eye row 5, a value of
        // 0 lands on row 7, and tears running off the grid are dropped.
        for (int side = 0; side < tears.Length; side++)
            if (tears[side] is { } tear)
                MarkCell(TearColumn(side, pose, species), eyeRow + 2 + tear, CellColor.Tear, ref grid);

        // CollectRows turns the painted grid into the cell list, row by row.
        return CollectRows(grid);
    }

    /// <summary>
    /// The whole grid's footprint at the given cell size.
    /// </summary>
    public static Size SizeFor(double cell) => new(Columns * cell, Rows * cell);

    /// <summary>
    /// The body's click hit box in window coordinates, around `center`.
    /// </summary>
    public static Rect HitBox(Point center, double cell)
    {
        // The box spans 14 cells wide and 11 tall, reaching 7 cells either side of the centre and
        // from 5 above to 6 below. With cell 4 and centre (36, 28), it is (8, 8, 56, 44).
        return new(center.X - cell * 7, center.Y - cell * 5, cell * 14, cell * 11);
    }

    /// <summary>
    /// Whatever accessories the look carries, as absolute grid cells, with a dark rim around
    /// their dark pixels.
    /// </summary>
    public static List<AccessoryCell> AccessoryCells(BuddyPose pose, Look look)
    {
        // Outfits come first and worn gear after them, so gear listed later is added later in the
        // cell list.
        var outfits = look.Outfits.Select(o => (o.Slot, o.Art)).Concat(
            look.WornGear.Select(g => (g.Slot, g.Art))).ToList();
        if (outfits.Count == 0) return new();

        var skinSpecies = look.Skin.Species;
        // Anchors use the same frame as the body; the bottom anchor is one row above the body's
        // bottom row.
        int top = Frame(pose, skinSpecies).Top;
        int bottom = Frame(pose, skinSpecies).Bottom - 1;
        int eyes = Frame(pose, skinSpecies).EyeRow;

        var palette = look.Skin.Palette;
        var cells = new List<AccessoryCell>();
        var darkCells = new List<(int X, int Y)>();
        foreach (var (slot, (art, x, anchor, offset)) in outfits)
        {
            // Face-slot pieces are skipped when the eyes are hidden.
            if (slot == OutfitSlot.Face && pose.Eyes == EyeStyle.Hidden) continue;
            // Art grows upward from its anchor: its last row lands on anchor + offset. A three-row
            // piece anchored to top 3 with offset 0 fills rows 1 to 3.
            int y0 = (anchor switch
            {
                OutfitAnchor.Top => top,
                OutfitAnchor.Eyes => eyes,
                _ => bottom,
            }) + offset - art.Length + 1;
            // Gear anchored to the eyes follows the gaze sideways.
            int col = anchor == OutfitAnchor.Eyes ? pose.LookX : 0;
            // Column is x plus the key's index in its row. Rows and columns are not clipped here,
            // so cells may lie above the grid or off its sides.
            for (int r = 0; r < art.Length; r++)
                for (int i = 0; i < art[r].Length; i++)
                {
                    char key = art[r][i];
                    if (key == '.') continue;
                    if (CritterGear.ColorFor(key, palette) is not { } color) continue;
                    // A key with no colour in this palette leaves its cell empty and, since the
                    // code skips ahead, gets no rim either.
                    cells.Add(new(x + i + col, y0 + r, color));
                    if (OutfitExtensions.DarkKeys.Contains(key))
                        darkCells.Add((x + i + col, y0 + r));
                }
        }

        // Only dark keys are recorded for the rim, so a piece without any gets none.
        if (darkCells.Count == 0) return cells;

        // Dark accessory pixels get a one-pixel rim wherever neither the body nor any gear is drawn.
        var bodyAndGear = new HashSet<int>(cells.Where(c => c.X >= 0 && c.X < Columns).Select(c => c.Y * Columns + c.X));
        // Cells are keyed as y * Columns + x. Rim x is kept within 0–17 below, so each rim
        // position gets its own key even for rows above the grid.
        bodyAndGear.UnionWith(Cells(pose, skinSpecies).Select(c => c.Y * Columns + c.X));
        var rim = new List<AccessoryCell>();
        foreach (var (bx, by) in darkCells)
            foreach (var (dx, dy) in RimSteps)
            {
                var x = bx + dx;
                var y = by + dy;
                // Rim rows are not bounded here; cells above the grid are kept.
                if (x < 0 || x >= Columns) continue;
                // Add returns false for a spot already taken by the body, by gear or by an earlier
                // rim cell, so overlapping rims are added once.
                if (!bodyAndGear.Add(y*Columns + x)) continue;
                rim.Add(new(x, y, OutfitExtensions.DarkRim));
            }
        // Rim cells are listed before the accessory cells, so drawing in list order paints them
        // first.
        return rim.Concat(cells).ToList();
    }

    /// <summary>The four orthogonal steps the dark rim takes out from each dark accessory pixel.</summary>
    private static readonly (int dx, int dy)[] RimSteps = [(0, -1), (0, 1), (-1, 0), (1, 0)];

    private static void MarkCell(int x, int y, CellColor color, ref CellColor?[,] grid)
    {
        // Off-grid cells are dropped silently, which is what lets every drawing step ignore the
        // edges.
        if (x < 0 || x >= Columns || y < 0 || y >= Rows) return;
        grid[y, x] = color;
    }

    /// <summary>A box clipped to the grid rather than wrapping off its edge.</summary>
    private static void MarkBox(int x0, int x1, int y0, int y1, CellColor color, ref CellColor?[,] grid)
    {
        // A reversed range draws nothing.
        if (x0 > x1 || y0 > y1) return;
        for (int row = y0; row <= y1; row++)
        for (int x = x0; x <= x1; x++)
            MarkCell(x, row, color, ref grid);
    }

    /// <summary>
    /// A species mark, placed relative to the head's top row, and optionally its mirror image.
    /// </summary>
    private static void MarkMirrored(ArtCell cell, bool mirror, int top, ref CellColor?[,] grid)
    {
        // A mark at column 3 also lands at column 14.
        MarkCell(cell.X, top + cell.Dy, cell.Color, ref grid);
        if (mirror)
            MarkCell(Columns - 1 - cell.X, top + cell.Dy, cell.Color, ref grid);
    }

    /// <summary>
    /// Gathers the painted grid into absolute grid cells, row by row.
    /// </summary>
    private static List<PixelCell> CollectRows(CellColor?[,] grid)
    {
        // The list is ordered top row first and left to right within each row; 200 is only the
        // starting capacity.
        var cells = new List<PixelCell>(200);
        for (int rowIndex = 0; rowIndex < Rows; rowIndex++)
            for (int x = 0; x < Columns; x++)
                if (grid[rowIndex, x] is { } color)
                {
                    cells.Add(new PixelCell(x, rowIndex, color));
                }

        return cells;
    }

    /// <summary>
    /// Whether a cell is speckled, keyed on its absolute position only, so the same cell always
    /// speckles the same way whatever the pose.
    /// </summary>
    public static bool IsSpeckle(int x, int y) => (x * 7 + y * 13) % 11 == 0;
}
