/*
 * Turns a pet's pixel cells into colored cells for each deluxe art. The two entry points are
 * Colors, which gives one color per body cell in body order, and Layers, which wraps those colors
 * into a DeluxeLayers of Under, Body and Over cells. Blaze and Shade go through the DeluxeBlaze
 * and DeluxeShade paint dictionaries, keyed y*64+x. The anime arts, Ninja through Trickster,
 * recolor cells by their place relative to the AnimeHead crown and add stamped pieces. The
 * remaining arts recolor through ColorFor with hash noise and may add halos. A phase that is zero
 * at rest drives every animated piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace FenneFen;

/// <summary>
/// Painting rules for the deluxe arts: per-cell recoloring and the drawn
/// layers each art wears under and over the body.
/// </summary>
public static class DeluxeArtExtensions
{
    // ---- The anime gang ----
    static Color Tone(uint hex) => ColorExtensions.Hex(hex);

    /// <summary>A tiny drawn stamp; its letters name the colors it uses.</summary>
    static List<DeluxeCell> Stamp(string[] rows, int x, int y, Dictionary<char, SoftColor> colors)
    {
        // Each character is looked up in the color map, and characters with no entry (such as '.')
        // add no cell, so they leave gaps. For example, rows { ".r.", "rR." } at (15, crown) give
        // cells at (16, crown), (15, crown+1) and (16, crown+1). Rows may differ in length.
        var cells = new List<DeluxeCell>();
        for (int dy = 0; dy < rows.Length; dy++)
        {
            string row = rows[dy];
            for (int dx = 0; dx < row.Length; dx++)
                if (colors.TryGetValue(row[dx], out var color))
                    cells.Add(new DeluxeCell(x + dx, y + dy, color));
        }
        return cells;
    }

    /// <summary>One-cell horizontal line from one x to another.</summary>
    static IEnumerable<DeluxeCell> Line(int from, int to, int y,
        Func<int, SoftColor> color) =>
        PortKit.Range(from, to).Select(x => new DeluxeCell(x, y, color(x)));

    /// <summary>
    /// Arts that are not anime fall to the empty array.
    /// </summary>
    extension(DeluxeArt art)
    {
        /// <summary>The small glyph motif of each anime art.</summary>
        public string[] AnimeMotifRows => art switch
        {
            DeluxeArt.Ninja          => new[] { "...A...", "...AH..", "AAAWDDD", ".DDWAA.", "..HA...", "...A...", "......." },
            DeluxeArt.MagicalGirl    => new[] { "...H...", "..HAH..", "HHAWAHH", ".HAAAH.", ".HA.AH.", "H.....H" },
            DeluxeArt.Samurai        => new[] { "H.....H", ".H...H.", "..HDH..", ".DAAAD.", "DAAAAAD", "D.....D" },
            DeluxeArt.MechaPilot     => new[] { ".DDDDD.", "DAAAAAD", "DHHHHHD", "DHWHHHD", "DAAAAAD", ".D...D." },
            DeluxeArt.SpiritKitsune  => new[] { "...H...", "..HH...", ".HHAH..", ".HAAH..", "HAWAAH.", ".HAAH..", "..HH..." },
            DeluxeArt.ShonenHero     => new[] { "H..H..H", ".HAAAH.", "HAAWAAH", ".AAAAA.", "HAAAAAH", ".H.H.H." },
            DeluxeArt.Idol           => new[] { "..DDD..", ".DHWHD.", ".DHHHD.", "..DDD..", "...A...", "...A...", "..AAA.." },
            DeluxeArt.CloudDragon    => new[] { "..HHH..", ".HWHHH.", ".HHHHH.", "..HHH..", "A.....A", "AAA.AAA", ".AAAAA." },
            DeluxeArt.Oni            => new[] { "W.....W", "H.....H", "HA...AH", ".AAAAA.", "AADADAA", "AAAAAAA", ".AAAAA." },
            DeluxeArt.Trickster      => new[] { "....AH", "...AHA", "..AHA.", ".AHA..", "AHA...", ".D....", "D....." },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Anime recoloring of one cell by its place relative to the head's crown.
    /// </summary>
    public static SoftColor AnimeColor(this DeluxeArt art, PixelCell cell, AnimeHead head,
        bool plain, AxoPalette palette, int phase)
    {
        // localRow counts rows down from head.Crown, so cells above the crown get negative values.
        // sideSpace marks the outer columns 0-3 and 14 and up.
        Color baseColor = palette.ColorFor(cell.Color);
        int localRow = cell.Y - head.Crown;
        int localX = cell.X;
        bool sideSpace = localX <= 3 || localX >= 14;

        switch (art)
        {
            // The cap covers crown rows 0 and 1 across columns 2-15, plus rows 2-6 in the side
            // columns. Within it, outlines turn steel and fill colors turn black. Eyes, mouths and
            // other face colors keep their palette color. For example, a Body cell at x=10,
            // localRow 4 is outside the cap and keeps its base color.
            case DeluxeArt.Ninja:
            {
                Color black = Tone(0x3A3F9A);
                Color steel = Tone(0x1B1E52);
                bool cap = (localRow is 0 or 1 && localX is >= 2 and <= 15)
                    || (localRow >= 2 && localRow <= 6 && sideSpace);
                if (!cap) return baseColor;
                return cell.Color switch
                {
                    CellColor.Outline => steel,
                    CellColor.Body or CellColor.Gill or CellColor.Belly
                        or CellColor.Marking => black,
                    _ => baseColor,
                };
            }
            case DeluxeArt.Samurai:
            {
                // Only crown rows 0 and 1 within columns 3-14 change, and row 1 gets a different
                // fill tone from row 0.
                if (localRow is < 0 or > 1 || localX is < 3 or > 14) return baseColor;
                return cell.Color switch
                {
                    CellColor.Outline => Tone(0x2A0A12),
                    CellColor.Body or CellColor.Gill or CellColor.Marking =>
                        localRow == 1 ? Tone(0xB3263C) : Tone(0x7E1A2C),
                    _ => baseColor,
                };
            }
            case DeluxeArt.MechaPilot:
            {
                // Gill cells get a two-tone pattern at any height, chosen by (localRow+localX)%3.
                // For example, localRow 1 and localX 2 give 3%3 == 0, which picks the first tone.
                if (cell.Color == CellColor.Gill)
                    return (localRow + localX) % 3 == 0
                        ? Tone(0xB9C3D3) : Tone(0xDCE3EE);
                if (localRow is < 0 or > 2) return baseColor;
                // In crown rows 0-2, Body cells in columns 8 and 9 form a center stripe and the
                // other Body cells take the second tone.
                return cell.Color switch
                {
                    CellColor.Outline => Tone(0x3A4458),
                    CellColor.Body => localX is >= 8 and <= 9
                        ? Tone(0x1C9AA3) : Tone(0xF4F7FB),
                    _ => baseColor,
                };
            }
            // Eyes that span one row stay as they are, because eyeBottom must be below eyeTop.
            case DeluxeArt.MagicalGirl:
            {
                // Tint the bottom row of two-row eyes.
                if (cell.Color == CellColor.Eye && head.EyeRow is { } eyeTop2
                    && head.EyeBottom is { } eyeBottom2 && eyeBottom2 > eyeTop2
                    && cell.Y == eyeBottom2)
                    return Tone(0xB07CF0);
                return baseColor;
            }
            case DeluxeArt.Idol:
                // Cells above the crown become transparent, which clears the room where the Idol's
                // drawn pieces sit.
                return localRow < 0 ? Avalonia.Media.Colors.Transparent : baseColor;
            case DeluxeArt.CloudDragon:
            {
                // Gill cells are always removed. Outline cells are removed in the outer columns
                // 0-1 and 16 and up, and near the crown's corners, so the head edge reads rounder.
                if (cell.Color == CellColor.Gill)
                    return Avalonia.Media.Colors.Transparent;
                if (cell.Color == CellColor.Outline)
                {
                    bool off = localX <= 1 || localX >= 16
                        || (localRow <= 1 && (localX <= 2 || localX >= 15))
                        || (localRow <= 0 && (localX == 3 || localX == 14));
                    if (off) return Avalonia.Media.Colors.Transparent;
                }
                return baseColor;
            }
            default:
                return baseColor;
        }
    }

    /// <summary>The drawn pieces each anime art wears under and over its body.</summary>
    public static DeluxeLayers AnimeLayers(this DeluxeArt art, List<PixelCell> cells,
        List<SoftColor> colors, AxoPalette palette, int phase)
    {
        // Zip pairs each cell with its color by position, so colors must be in the same order as
        // cells, as Colors returns them.
        var layers = new DeluxeLayers
        {
            Body = cells.Zip(colors, (c, col) => new DeluxeCell(c.X, c.Y, col)).ToList(),
        };
        var head = new AnimeHead(cells);
        int crown = head.Crown;
        // moving is false at rest, which turns off every flutter, sparkle and wisp below. beat
        // halves the phase, so with PhaseFor's tenths each beat lasts 0.2 s.
        bool moving = phase > 0;
        int beat = phase / 2;
        // Pieces placed on the face, such as whiskers, tufts and cheek lines, are drawn only when
        // the sprite has an eye, mouth or nose cell.
        bool hasMouth = cells.Any(c => c.Color == CellColor.Eye
            || c.Color == CellColor.Mouth || c.Color == CellColor.Nose);
        Color white = Avalonia.Media.Colors.White;

        switch (art)
        {
            case DeluxeArt.Ninja:
            {
                var band = Tone(0xC22A44);
                var knot = Tone(0x7E1528);
                // A headband across columns 3-14, two rows below the crown.
                layers.Over.AddRange(Line(3, 14, crown + 2, _ => band));
                // On odd beats while moving, the knot at column 15 switches to its fluttering
                // shape. At rest it always shows the still shape.
                bool flutter = moving && beat % 2 == 1;
                layers.Over.AddRange(Stamp(flutter
                        ? new[] { "..rr", "rR.." }
                        : new[] { ".r.", "rR." },
                    15, crown, new() { ['r'] = band, ['R'] = knot }));
                break;
            }
            case DeluxeArt.MagicalGirl:
            {
                var tiara = Tone(0xFF6FB0);
                var tiaraDark = Tone(0xB8327A);
                var gem = Tone(0xFFE27A);
                // The tiara stamp starts two rows above the crown at column 5, and the star sits
                // one row higher at column 12.
                layers.Over.AddRange(Stamp(new[]
                    {
                        "OO....OO",
                        "ORO..ORO",
                        "ORRKKRRO",
                        "ORO..ORO",
                        "OO....OO",
                    }, 5, crown - 2,
                    new() { ['O'] = tiaraDark, ['R'] = tiara, ['K'] = gem }));
                var star = Tone(0xFFD84D);
                layers.Over.AddRange(Stamp(new[] { ".s.", "sWs", ".s." },
                    12, crown - 3, new() { ['s'] = star, ['W'] = white }));
                if (moving)
                {
                    // One sparkle appears per frame, cycling through four spots by beat. Each
                    // stamp is shifted by -1 so the spot is its center. For example, phase 5 gives
                    // beat 2 and the spot (0, crown+7), so the stamp starts at (-1, crown+6).
                    var spots = new[] { (1, crown + 1), (16, crown + 4),
                        (0, crown + 7), (17, crown) };
                    var (x, y) = spots[beat % spots.Length];
                    layers.Over.AddRange(Stamp(new[] { ".w.", "wWw", ".w." },
                        x - 1, y - 1, new() { ['w'] = Tone(0xFFC2E2), ['W'] = white }));
                }
                break;
            }
            case DeluxeArt.Samurai:
            {
                var cloth = Tone(0xE6BE45);
                var topknot = Tone(0x9A7614);
                var steel = Tone(0x241C24);
                // This piece goes into Under, so body cells at the same spots cover it. The cloth
                // stamp goes into Over.
                layers.Under.AddRange(Stamp(new[] { "hh", "hh", "rr" },
                    8, crown - 3, new()
                    {
                        ['h'] = steel,
                        ['r'] = Tone(0xB3263C),
                    }));
                layers.Over.AddRange(Stamp(new[]
                {
                    "B......B",
                    ".B....B.",
                    "..B..B..",
                    "...DD...",
                    "...BB...",
                }, 5, crown - 4,
                    new() { ['B'] = cloth, ['D'] = topknot }));
                break;
            }
            case DeluxeArt.MechaPilot:
            {
                // A visor band over the eyes with a moving glint, the eyes
                // redrawn on top, and an antenna on the crown.
                var rim = Tone(0x2B3550);
                var glass = Tone(0x5FE3FF);
                // The visor is drawn only when the head reports an eye row.
                if (head.EyeRow is { } eyeTop)
                {
                    // The band always covers at least two rows, even for one-row eyes.
                    int eyeBottom = Math.Max(head.EyeBottom ?? eyeTop, eyeTop + 1);
                    layers.Over.AddRange(Line(3, 14, eyeTop - 1, _ => rim));
                    // While moving, the glint steps across columns 3-14 once per beat and repeats
                    // every 12 beats. For example, phase 9 gives beat 4 and column 7. At rest it
                    // stays at column 13.
                    int glint = moving ? 3 + beat % 12 : 13;
                    for (int row = eyeTop; row <= eyeBottom; row++)
                        layers.Over.AddRange(Line(3, 14, row,
                            x => x == glint && row == eyeTop
                                ? glass
                                : Tone(0x1E4A73)));
                    // Eye and Shine cells are appended after the band rows, so they come later in
                    // Over than the band cells at the same coordinates.
                    foreach (var c in cells)
                        if (c.Color is CellColor.Eye or CellColor.Shine)
                            layers.Over.Add(new DeluxeCell(c.X, c.Y,
                                c.Color == CellColor.Shine ? white : Tone(0x9CF2FF)));
                }
                // The antenna tip switches color on odd beats while moving.
                var antenna = moving && beat % 2 == 1
                    ? Tone(0xFF5FA8) : Tone(0x1C9AA3);
                layers.Over.AddRange(Stamp(new[] { "t", "a", "a" },
                    12, crown - 3, new() { ['t'] = antenna, ['a'] = rim }));
                break;
            }
            case DeluxeArt.SpiritKitsune:
            {
                var tuft = Tone(0xC21E3A);
                // This 18-column stamp starts at column 0, eight rows above the crown, and goes
                // into Under so the body covers where they overlap.
                layers.Under.AddRange(Stamp(new[]
                    {
                        "OO..............OO",
                        "OFOO....OO....OOFO",
                        "OFFFO..OFFO..OFFFO",
                        ".OFFFO.OFFO.OFFFO.",
                        "..OFSFOOFFOOFSFO..",
                        "...OFSFOFSOFSFO...",
                        "....OFFSSSSFFO....",
                        ".....OFFFFFFO.....",
                    }, 0, crown - 8,
                    new()
                    {
                        ['O'] = Tone(0xC9A3B9),
                        ['F'] = Tone(0xF8EEF4),
                        ['S'] = Tone(0xEBDAE5),
                    }));
                if (hasMouth)
                {
                    layers.Over.AddRange(Stamp(new[]
                        {
                            "m..........m",
                            "m..........m",
                        }, 3, crown + 3,
                        new() { ['m'] = tuft }));
                    layers.Over.AddRange(Stamp(new[] { "mm" },
                        8, crown + 1,
                        new() { ['m'] = tuft }));
                }
                // The wisp jumps between columns 0 and 17 by beat parity and bobs over crown-6 to
                // crown-4 by beat%3. Its ends are faded to 0.6.
                if (moving)
                {
                    var wisp = Tone(0xE7D8FF);
                    int x = beat % 2 == 0 ? 0 : 17;
                    layers.Over.AddRange(Stamp(new[] { "w", "W", "w" },
                        x, crown - 6 + beat % 3,
                        new() { ['w'] = wisp.Fade(0.6), ['W'] = wisp }));
                }
                break;
            }
            case DeluxeArt.ShonenHero:
            {
                var spike = Tone(0x2F5BD3);
                var spike2 = Tone(0x7FA6FF);
                var outline = Tone(0x14286A);
                // The spike stamp sits over the body from column 2, four rows above the crown.
                layers.Over.AddRange(Stamp(new[]
                {
                    "..........O...",
                    "....O....OHO.O",
                    "...OHO..OHHOOH",
                    "..OHHHOOHHSHHO",
                    ".OHHSHHHHHHHHO",
                    "OHHHHHHHHHHHHO",
                }, 2, crown - 4,
                    new() { ['O'] = outline, ['H'] = spike, ['S'] = spike2 }));
                var band = Tone(0x2E9E5B);
                var bandDark = Tone(0x1C6B3C);
                // Within the headband, every column where x%4 == 0 takes the light stripe tone.
                // For example, columns 4, 8 and 12.
                layers.Over.AddRange(Line(2, 15, crown + 2, x => x % 4 == 0 ? Tone(0xE9F7EE) : band));
                // The loose band end at column 0 switches between two shapes on odd beats while
                // moving.
                bool tugged = moving && beat % 2 == 1;
                layers.Over.AddRange(Stamp(tugged
                        ? new[] { "bb.", "..B" }
                        : new[] { "b..", ".bB" },
                    0, crown + 1,
                    new() { ['b'] = band, ['B'] = bandDark }));
                break;
            }
            case DeluxeArt.Idol:
            {
                var crownGold = Tone(0xF7F4FB);
                // The small crown mark uses the palette's own outline color rather than a fixed
                // tone.
                var outline = palette.Outline;
                var faceLine = Tone(0x5A4A7E);
                var blush2 = Tone(0xFF5FA8);
                layers.Over.AddRange(Stamp(new[]
                    {
                        "OO",
                        ".O",
                    }, 8, crown - 2,
                    new() { ['O'] = outline }));
                layers.Over.AddRange(Line(3, 6, crown, _ => faceLine));
                layers.Over.AddRange(Stamp(new[]
                    {
                        ".L",
                        "LL",
                        "LS",
                        "LS",
                        "LL",
                    }, 2, crown + 1,
                    new() { ['S'] = crownGold, ['L'] = faceLine }));
                if (hasMouth)
                    layers.Over.AddRange(Stamp(new[]
                        {
                            "L..",
                            ".LM",
                        }, 3, crown + 6,
                        new() { ['L'] = faceLine, ['M'] = blush2 }));
                var heart = Tone(0xFFB8E0);
                var beatUp = moving && beat % 2 == 1;
                // Two hearts are drawn. On odd beats while moving the pair moves to a second set
                // of spots, and at rest the first set stays. Stamps are centered like the
                // MagicalGirl sparkle.
                var spots = beatUp ? new[] { (17, crown + 3), (14, crown - 3) }
                    : new[] { (16, crown - 2), (16, crown + 8) };
                foreach (var (x, y) in spots)
                    layers.Over.AddRange(Stamp(new[] { ".s.", "sWs", ".s." },
                        x - 1, y - 1, new() { ['s'] = heart, ['W'] = white }));
                break;
            }
            case DeluxeArt.Oni:
            {
                var horn = Tone(0xFFF4C8);
                var horn2 = Tone(0xF2C84A);
                var horn3 = Tone(0xC2364A);
                // The two horn stamps mirror each other at columns 6 and 10. Their tips point away
                // from each other.
                layers.Over.AddRange(Stamp(new[]
                    {
                        "t.",
                        "h.",
                        "hh",
                        "rr",
                    }, 6, crown - 4,
                    new() { ['t'] = horn, ['h'] = horn2, ['r'] = horn3 }));
                layers.Over.AddRange(Stamp(new[]
                    {
                        ".t",
                        ".h",
                        "hh",
                        "rr",
                    }, 10, crown - 4,
                    new() { ['t'] = horn, ['h'] = horn2, ['r'] = horn3 }));
                if (hasMouth)
                    layers.Over.AddRange(Stamp(new[]
                        {
                            "r..........r",
                        }, 3, crown + 4,
                        new() { ['r'] = horn3 }));
                // The flame goes under the body. Its color switches by beat parity and its side by
                // beat%4: beats 0-1 at column 0, beats 2-3 at column 15.
                if (moving)
                {
                    var flame = beat % 2 == 0 ? Tone(0xFF7A3A) : Tone(0xFFB04A);
                    layers.Under.AddRange(Stamp(new[]
                        {
                            ".f.",
                            "fFf",
                            ".f.",
                        }, beat % 4 < 2 ? 0 : 15, crown - 2,
                        new() { ['f'] = flame.Fade(0.6), ['F'] = flame }));
                }
                break;
            }
            case DeluxeArt.Trickster:
            {
                var mask = Tone(0x5DB84A);
                var star = Tone(0x2E7A2A);
                var sparkle = Tone(0x7A5A2A);
                layers.Over.AddRange(Stamp(new[]
                {
                    "...vL",
                    "..vLL",
                    ".vLLv",
                    "vLLv.",
                    "LLv..",
                    ".s...",
                }, 7, crown - 5,
                    new() { ['L'] = mask, ['v'] = star, ['s'] = sparkle }));
                if (moving)
                {
                    var mote = Tone(0xF4F1EA);
                    var dust = Tone(0xC9C2B4);
                    // One mote per frame, cycling through four spots by beat. Unlike the centered
                    // sparkles, the stamp's top-left corner sits on the spot.
                    var spots = new[] { (0, crown + 6), (15, crown + 2),
                        (1, crown - 1), (14, crown + 8) };
                    var (x, y) = spots[beat % spots.Length];
                    layers.Over.AddRange(Stamp(new[] { ".pp.", "pPPp", ".ss." },
                        x, y, new() { ['p'] = mote, ['P'] = white, ['s'] = dust }));
                }
                break;
            }
            case DeluxeArt.CloudDragon:
            {
                var brow = Tone(0xFFF6D6);
                if (hasMouth)
                    layers.Over.AddRange(Stamp(new[]
                        {
                            "..ww....ww..",
                            "ww........ww",
                        }, 3, crown + 5,
                        new() { ['w'] = brow }));
                var cloud = Tone(0xFFFFFF);
                var cloudShade = Tone(0xBFDDF2);
                var whiskerColor = Tone(0xC9B8F2);
                // The cloud is anchored at the head's bottom row, not at the crown, and lies under
                // the body.
                layers.Under.AddRange(Stamp(new[]
                        {
                            ".www..........www.",
                            "sssss.wwwwww.sssss",
                        }, 0, head.Bottom,
                        new() { ['w'] = cloud, ['s'] = cloudShade }));
                layers.Over.AddRange(Stamp(new[]
                    {
                        ".PP.",
                        "PWPS",
                        ".SS.",
                    }, 7, crown - 4,
                    new()
                    {
                        ['P'] = Tone(0xF4F0FF), ['W'] = white, ['S'] = whiskerColor,
                    }));
                if (moving)
                {
                    var spark = Tone(0xE7DEFF);
                    // A ring behind the head that fades to 0.55 on even beats and 0.3 on odd
                    // beats, shown only while moving.
                    layers.Under.AddRange(Stamp(new[]
                        {
                            "..gg..",
                            ".g..g.",
                            "g....g",
                            ".g..g.",
                            "..gg..",
                        }, 6, crown - 5,
                        new() { ['g'] = spark.Fade(beat % 2 == 0 ? 0.55 : 0.3) }));
                }
                break;
            }
        }
        // Every anime art has a case above. Body was already filled in the initializer.
        return layers;
    }

    // ---- Blaze and Shade ----

    extension(DeluxeArt art)
    {
        /// <summary>True for the arts whose paint reaches past the body cells.</summary>
        public bool DrawsBeyondBody => art is DeluxeArt.Blaze or DeluxeArt.Shade;
    }

    /// <summary>Number of Blaze animation frames.</summary>
    public static int BlazeFrames => 3;

    /// <summary>The dance's phase -> ember frame.</summary>
    public static int BlazeFrame(int phase) => DeluxeBlaze.FrameFor(phase);

    /// <summary>Topmost painted body row.</summary>
    public static int BlazeTop(List<PixelCell> cells) => DeluxeBlaze.Top(cells);

    /// <summary>Blaze's per-pixel paint, keyed by (y*64+x).</summary>
    public static Dictionary<int, Color> BlazePaint(List<PixelCell> cells,
        AxoPalette palette, int phase) => DeluxeBlaze.Paint(cells, palette, phase);

    /// <summary>Flat per-cell colors matching the Blaze paint, body order.</summary>
    public static List<SoftColor> BlazeColors(List<PixelCell> cells,
        AxoPalette palette, int phase) =>
        DeluxeBlaze.ColorsFrom(BlazePaint(cells, palette, phase), cells, palette);

    /// <summary>Layers built from the Blaze paint.</summary>
    public static DeluxeLayers BlazeLayers(List<PixelCell> cells,
        AxoPalette palette, int phase) =>
        DeluxeBlaze.LayersFrom(BlazePaint(cells, palette, phase), cells, palette);

    // ---- Art selection: raw ids, species wiring ----

    extension(DeluxeArt art)
    {
        /// <summary>Raw id of the art.</summary>
        public string RawValue => PortKit.RawName(art);
    }

    /// <summary>Every art, in ids order.</summary>
    public static DeluxeArt[] AllCases => Enum.GetValues<DeluxeArt>();

    /// <summary>The art for a raw id, or null when unknown.</summary>
    public static DeluxeArt? FromRaw(string? raw) => PortKit.FromRawName<DeluxeArt>(raw);

    /// <summary>
    /// The fallback arm covers Shade and any value not listed.
    /// </summary>
    extension(DeluxeArt art)
    {
        /// <summary>The species each art paints itself as.</summary>
        public Species Species => art switch
        {
            DeluxeArt.Galaxy => global::FenneFen.Species.Axolotl,
            DeluxeArt.Neon => global::FenneFen.Species.Cat,
            DeluxeArt.Crystal => global::FenneFen.Species.Penguin,
            DeluxeArt.GoldLeaf => global::FenneFen.Species.Dragon,
            DeluxeArt.Rainbow => global::FenneFen.Species.Unicorn,
            DeluxeArt.Ghost => global::FenneFen.Species.Bunny,
            DeluxeArt.Glitch => global::FenneFen.Species.Fox,
            DeluxeArt.IceCream => global::FenneFen.Species.Bear,
            DeluxeArt.Magma => global::FenneFen.Species.Turtle,
            DeluxeArt.Porcelain => global::FenneFen.Species.Owl,
            DeluxeArt.Ninja or DeluxeArt.SpiritKitsune => global::FenneFen.Species.Fox,
            DeluxeArt.MagicalGirl => global::FenneFen.Species.Bunny,
            DeluxeArt.Samurai => global::FenneFen.Species.Cat,
            DeluxeArt.MechaPilot => global::FenneFen.Species.Dog,
            DeluxeArt.ShonenHero => global::FenneFen.Species.Hamster,
            DeluxeArt.Idol => global::FenneFen.Species.Chick,
            DeluxeArt.CloudDragon => global::FenneFen.Species.Dragon,
            DeluxeArt.Oni => global::FenneFen.Species.Tiger,
            DeluxeArt.Trickster => global::FenneFen.Species.Raccoon,
            DeluxeArt.Phoenix => global::FenneFen.Species.RisingPhoenix,
            DeluxeArt.Blaze => global::FenneFen.Species.Blaze,
            _ => global::FenneFen.Species.Shade,
        };

        /// <summary>The painter's palette for each art.</summary>
        public AxoPalette Palette => art switch
        {
            DeluxeArt.Galaxy => AxoPalette.Galaxy,
            DeluxeArt.Neon => AxoPalette.Neon,
            DeluxeArt.Crystal => AxoPalette.Crystal,
            DeluxeArt.GoldLeaf => AxoPalette.GoldLeaf,
            DeluxeArt.Rainbow => AxoPalette.Rainbow,
            DeluxeArt.Ghost => AxoPalette.Ghost,
            DeluxeArt.Glitch => AxoPalette.Glitch,
            DeluxeArt.IceCream => AxoPalette.IceCream,
            DeluxeArt.Magma => AxoPalette.Magma,
            DeluxeArt.Porcelain => AxoPalette.Porcelain,
            DeluxeArt.Ninja => AxoPalette.Ninja,
            DeluxeArt.MagicalGirl => AxoPalette.MagicalGirl,
            DeluxeArt.Samurai => AxoPalette.Samurai,
            DeluxeArt.MechaPilot => AxoPalette.MechaPilot,
            DeluxeArt.SpiritKitsune => AxoPalette.SpiritKitsune,
            DeluxeArt.ShonenHero => AxoPalette.ShonenHero,
            DeluxeArt.Idol => AxoPalette.Idol,
            DeluxeArt.CloudDragon => AxoPalette.CloudDragon,
            DeluxeArt.Oni => AxoPalette.Oni,
            DeluxeArt.Trickster => AxoPalette.Trickster,
            DeluxeArt.Phoenix => SpeciesTables.RisingPhoenixPalette,
            DeluxeArt.Blaze => SpeciesTables.BlazePalette,
            _ => SpeciesTables.ShadePalette,
        };

        /// <summary>True for the anime arts.</summary>
        public bool IsAnime => art is >= DeluxeArt.Ninja
            and <= DeluxeArt.Trickster;
    }

    /// <summary>Modes in which the arts shimmer.</summary>
    public static bool Shimmers(BuddyMode mode) => mode is BuddyMode.Dragged or BuddyMode.Dropped
        or BuddyMode.Spinning or BuddyMode.Thrown
        or BuddyMode.Impact or BuddyMode.Acting;

    /// <summary>
    /// Shimmer phase for a motion frame: 0 when the mode doesn't shimmer,
    /// otherwise the frame's time in tenths of a second.
    /// </summary>
    public static int PhaseFor(BuddyFrame frame) =>
        Shimmers(frame.Mode) ? (int)(frame.Time * 10) : 0;

    /// <summary>
    /// Every art that is not anime is listed, so only the anime arts reach the fallback arm.
    /// </summary>
    extension(DeluxeArt art)
    {
        /// <summary>
        /// A key shape of each art in glyph notation, for previews.
        /// </summary>
        public string[] MotifRows => art switch
        {
            DeluxeArt.Galaxy => new[] { "......H", "..AAA..", ".AHAAA.", "HHHHHHH",
                ".AAAAA.", "..AAA..", "H......" },
            DeluxeArt.Neon => new[] { "...AHHA", "..AHHA.", ".AHHA..", "AHHHHHA",
                "..AHHA.", ".AHHA..", ".AHA..." },
            DeluxeArt.Crystal => new[] { ".AAAAA.", "AHWHHHA", "DAAAAAD",
                ".DAAAD.", "..DAD..", "...D..." },
            DeluxeArt.GoldLeaf => new[] { "....AAA", "..AABBA", ".ABWBMA", "ABWBMA.",
                "ABBMA..", ".AMA...", "A......" },
            DeluxeArt.Rainbow => new[] { "..GGG..", ".GIIIG.", "GIMMMIG", "IMH.HMI",
                "MH...HM", "H.....H" },
            DeluxeArt.Ghost => new[] { "..HHH..", ".HHHHH.", "HHDHDHH",
                "HHHHHHH", "HHHHHHH", "H.H.H.H" },
            DeluxeArt.Glitch => new[] { "AAAA...", "A..A...", "A.HHHH.", "AAHA.H.",
                "..H..H.", "..HHHH." },
            DeluxeArt.IceCream => new[] { "..III..", ".IWIII.", ".LLLLL.",
                "..DAD..", "..ADA..", "...D..." },
            DeluxeArt.Magma => new[] { "..DDD..", ".DAHAD.", "DAHWHAD", "DHAAAHD",
                ".DAHAD.", "..DDD.." },
            DeluxeArt.Porcelain => new[] { "..DDD..", "..AHA..", ".AHAHA.", "AHADAHA",
                "AHAHAHA", ".AHAHA.", "..DDD.." },
            DeluxeArt.Phoenix => global::FenneFen.Species.RisingPhoenix.MotifRows,
            DeluxeArt.Blaze => global::FenneFen.Species.Blaze.MotifRows,
            DeluxeArt.Shade => global::FenneFen.Species.Shade.MotifRows,
            _ => art.AnimeMotifRows,
        };
    }

    /// <summary>
    /// For an empty cell list, top falls back to 0 and the Select calls return empty lists.
    /// </summary>
    public static List<SoftColor> Colors(this DeluxeArt art, List<PixelCell> cells,
        AxoPalette palette, int phase)
    {
        // Blaze and Shade build their colors from their own per-pixel paint instead of the
        // per-cell rules below.
        if (art == DeluxeArt.Blaze) return BlazeColors(cells, palette, phase);
        if (art == DeluxeArt.Shade) return ShadeColors(cells, palette, phase);
        int top = cells.Count == 0 ? 0 : cells.Min(c => c.Y);
        // Each face-colored cell marks itself and its four neighbours, keyed y*64+x. A cell is
        // plain only when it is not marked, so speckles and cracks stay off the face and its rim.
        // For example, an eye at (7,5) marks (7,5), (6,5), (8,5), (7,4) and (7,6).
        var nearFace = new HashSet<int>();
        foreach (var c in cells)
            if (FaceColors.Contains(c.Color))
                foreach (var (dx, dy) in Plus)
                    nearFace.Add((c.Y + dy) * 64 + c.X + dx);
        if (art.IsAnime)
        {
            var head = new AnimeHead(cells);
            // Anime arts measure rows from the head crown. The other arts pass the row counted
            // from the sprite's top row.
            return cells.Select(c => art.AnimeColor(c, head,
                !nearFace.Contains(c.Y * 64 + c.X), palette,
                phase)).ToList();
        }
        return cells.Select(c => art.ColorFor(c, c.Y - top,
            !nearFace.Contains(c.Y * 64 + c.X), palette, phase)).ToList();
    }

    static SoftColor ColorFor(this DeluxeArt art, PixelCell cell, int row, bool plain,
        AxoPalette palette, int phase)
    {
        // row is relative to the top row, so noise patterns move with the sprite instead of
        // staying fixed in screen rows.
        int x = cell.X;
        Color baseColor = palette.ColorFor(cell.Color);
        // A palette speckle replaces the base body color at speckle spots before any art rule
        // runs. Art rules that return baseColor keep it.
        if (cell.Color == CellColor.Body && palette.Speckle is { } speckle
            && BuddySprite.IsSpeckle(cell.X, cell.Y))
            baseColor = speckle;
        // n is fixed per cell and does not depend on phase, so patterns driven by n stay still
        // between frames.
        int n = Noise(x, row, 1);

        switch (art)
        {
            case DeluxeArt.Galaxy:
                switch (cell.Color)
                {
                    case CellColor.Body:
                        // Only plain body cells with n%5 == 0 become stars, roughly one in five.
                        if (!plain) return baseColor;
                        if (n % 5 != 0) return baseColor;
                        // While moving, about a third of the star cells, chosen by a phase-salted
                        // noise, dim to one shared tone, so the twinkle changes every phase step.
                        if (phase > 0 && Noise(x, row, phase) % 3 == 0)
                            return ColorExtensions.Hex(0x6A64B8);
                        // The five-entry table repeats its first color, so that color is picked
                        // twice as often as the others.
                        return ColorExtensions.Hex(new uint[]
                            { 0xFFF3B0, 0x8FE8FF, 0xFF9ED8, 0xFFF3B0, 0xFFFFFF }
                            [Noise(x, row, 5) % 5]);
                    case CellColor.Belly:
                        // n%4 values 0 and 1 pick two tones, which recolors about half the belly.
                        if (n % 4 == 0) return ColorExtensions.Hex(0x5B3FA8);
                        if (n % 4 == 1) return ColorExtensions.Hex(0x6E3592);
                        return baseColor;
                    case CellColor.Gill:
                        // Gill rows alternate between the palette color and a fixed tone by row
                        // parity.
                        return row % 2 == 0 ? baseColor : ColorExtensions.Hex(0xC77DFF);
                    default:
                        return baseColor;
                }

            case DeluxeArt.Crystal:
            {
                // band and other cut the body into diagonal strips three cells wide in both
                // directions. The +60 keeps x-row from going negative for rows up to x+59, so the
                // division stays even. For example, x=4 and row=2 give band 2, other 20, facet
                // 22%3 = 1.
                int band = (x + row) / 3;
                int other = (x - row + 60) / 3;
                int facet = (band + other) % 3;
                // The glint races down the crystal during a dance.
                int glint = phase > 0 ? phase % 22 - 6 : 3;
                switch (cell.Color)
                {
                    case CellColor.Body:
                    case CellColor.Gill:
                        // Body and gill cells light two neighbouring diagonals, while belly and
                        // marking cells light only one.
                        if (x - row == glint || x - row == glint + 1)
                            return Avalonia.Media.Colors.White;
                        return new[] { ColorExtensions.Hex(0xA6D8F2),
                            ColorExtensions.Hex(0x7FBFE6), ColorExtensions.Hex(0x5FA6D6) }[facet];
                    case CellColor.Belly or CellColor.Marking:
                        if (x - row == glint) return Avalonia.Media.Colors.White;
                        return facet == 0 ? ColorExtensions.Hex(0xCDEBFA) : palette.Belly;
                    default:
                        return baseColor;
                }
            }

            case DeluxeArt.GoldLeaf:
                switch (cell.Color)
                {
                    case CellColor.Body or CellColor.Gill:
                        // The sweep flashes along the diagonal.
                        if (phase > 0 && x + row == phase % 30 - 4) return ColorExtensions.Hex(0xFFFBE6);
                        // n%7 values 0 and 1 pick light and dark flecks, about two cells in seven.
                        if (n % 7 == 0) return ColorExtensions.Hex(0xFFE793);
                        if (n % 7 == 1) return ColorExtensions.Hex(0xC9971E);
                        return baseColor;
                    case CellColor.Belly:
                        if (phase > 0 && x + row == phase % 30 - 4) return Avalonia.Media.Colors.White;
                        return n % 5 == 0 ? ColorExtensions.Hex(0xFFE7A0) : baseColor;
                    default:
                        return baseColor;
                }

            case DeluxeArt.Rainbow:
            {
                if (cell.Color != CellColor.Gill) return baseColor;
                // Gliding hues down the mane and tail.
                uint[] hues = { 0xFF6FA0, 0xFFD84D, 0x6EDC8C, 0x5CB8FF, 0xA57CFF };
                // Each phase step moves every cell one hue along. For example, x=3, row=4 and
                // phase 0 give index 2, the third hue.
                return ColorExtensions.Hex(hues[(x + row + phase) % hues.Length]);
            }

            case DeluxeArt.Ghost:
            {
                // Opacity drops by 0.045 per row from 0.94 at the top row and stops at 0.42. For
                // example, row 12 would give 0.40, which is raised to 0.42.
                double soft = Math.Max(0.42, 0.94 - row * 0.045);
                switch (cell.Color)
                {
                    case CellColor.Body or CellColor.Gill:
                        return baseColor.Fade(soft);
                    case CellColor.Belly:
                        // The belly stays 0.1 more opaque than the body, capped at fully opaque.
                        return baseColor.Fade(Math.Min(1, soft + 0.1));
                    case CellColor.Inner:
                        return baseColor.Fade(soft);
                    default:
                        return baseColor;
                }
            }

            case DeluxeArt.Magma:
                switch (cell.Color)
                {
                    case CellColor.Gill or CellColor.Body or CellColor.Marking:
                        if (!plain) return baseColor;
                        // Cracks glow in staggered bands during a dance.
                        bool lit = phase > 0 && Noise(x, row, phase / 3) % 3 == 0;
                        // About one plain cell in six is a bright crack. A second sixth glows only
                        // on cells where x+row is even.
                        int crack = Noise(x, row, 3) % 6;
                        if (crack == 0) return ColorExtensions.Hex(lit ? 0xFFE08Au : 0xFF7A1Fu);
                        if (crack == 1 && (x + row) % 2 == 0)
                            return ColorExtensions.Hex(lit ? 0xFF9A3Au : 0xC2410Cu);
                        return baseColor;
                    case CellColor.Belly:
                        return n % 6 == 0 ? ColorExtensions.Hex(0xFF9A3A) : baseColor;
                    case CellColor.Inner:
                        if (!plain) return baseColor;
                        return n % 8 == 0 ? ColorExtensions.Hex(0xFF7A1F) : baseColor;
                    default:
                        return baseColor;
                }

            case DeluxeArt.Porcelain:
            {
                // The sheen glides along the ceramic during a dance.
                int sheen = phase > 0 ? phase % 24 - 6 : -99;
                switch (cell.Color)
                {
                    case CellColor.Body or CellColor.Gill:
                        // The sheen is checked before the plain test, so it also crosses cells
                        // near the face.
                        if (x - row == sheen) return Avalonia.Media.Colors.White;
                        if (!plain) return baseColor;
                        return (x * 2 + row * 3) % 7 == 0 ? ColorExtensions.Hex(0x2F5CB8) : baseColor;
                    case CellColor.Belly:
                        return x - row == sheen ? Avalonia.Media.Colors.White : baseColor;
                    default:
                        return baseColor;
                }
            }

            case DeluxeArt.IceCream:
            {
                if (cell.Color != CellColor.Body) return baseColor;
                var cream = ColorExtensions.Hex(0xFFB8D2);
                var band = ColorExtensions.Hex(0xBDEFD6);
                // Rows 0-5 are cream, and rows 7 and below are the band color. On row 6, columns
                // where x%3 == 0 already take the band color, giving a ragged edge.
                var strip = row < 6 || (row == 6 && x % 3 != 0) ? cream : band;
                // Sprinkles appear only on plain cream cells in rows 0-5.
                if (plain && row < 6 && n % 5 == 0)
                    return ColorExtensions.Hex(new uint[] { 0xFF4F86, 0x4FB2FF,
                        0xFFD23F, 0x4FC77A, 0xA982FF }[Noise(x, row, 7) % 5]);
                return strip;
            }

            case DeluxeArt.Phoenix:
                switch (cell.Color)
                {
                    case CellColor.Body or CellColor.Gill or CellColor.Belly or CellColor.Marking:
                        // At rest Phoenix keeps its palette colors. The moving sweep matches
                        // GoldLeaf's diagonal.
                        if (phase <= 0) return baseColor;
                        if (x + row == phase % 30 - 4)
                            return ColorExtensions.Hex(0xFFFBE6);
                        // Belly cells get the sweep but never the sparks.
                        if (cell.Color != CellColor.Belly
                            && Noise(x, row, phase / 2) % 5 == 0)
                            return ColorExtensions.Hex(0xFFE97A);
                        return baseColor;
                    default:
                        return baseColor;
                }

            default:
                return baseColor;
        }
    }

    /// <summary>
    /// The layered look of an art: glow under the body, the body cells, and
    /// the drawn pieces over it.
    /// </summary>
    public static DeluxeLayers Layers(this DeluxeArt art, List<PixelCell> cells,
        AxoPalette palette, int phase)
    {
        // Blaze and Shade build their layers from their own paint and skip the Colors call below.
        if (art == DeluxeArt.Blaze)
            return BlazeLayers(cells, palette, phase);
        if (art == DeluxeArt.Shade)
            return ShadeLayers(cells, palette, phase);
        var layers = new DeluxeLayers();
        // top is computed the same way as in Colors, and for the same cells it gives the same
        // value.
        var colors = Colors(art, cells, palette, phase);
        int top = cells.Count == 0 ? 0 : cells.Min(c => c.Y);

        switch (art)
        {
            case DeluxeArt.Neon:
                // The halo color moves to the next of three tones every three phase steps. For
                // example, phase 7 gives 7/3 = 2, the third tone. At rest it uses the first tone.
                var tones = new uint[] { 0x3DF2FF, 0xFF4FD8, 0xA97CFF };
                var tone = ColorExtensions.Hex(
                    tones[phase > 0 ? phase / 3 % tones.Length : 0]);
                // Neon only sets Under here. Its Body is filled after the switch.
                layers.Under = Halo(cells).Select(p => new DeluxeCell(p.x, p.y, tone.Fade(0.4))).ToList();
                break;
            case DeluxeArt.Magma:
                // Magma and Phoenix show a halo only while moving. Its opacity switches every
                // three phase steps.
                if (phase > 0)   // the cracks breathe
                {
                    double ember = phase % 6 < 3 ? 0.42 : 0.26;
                    layers.Under = Halo(cells).Select(p =>
                        new DeluxeCell(p.x, p.y, ColorExtensions.Hex(0xFF6A1A).Fade(ember))).ToList();
                }
                break;
            case DeluxeArt.Phoenix:
                if (phase > 0)   // the fire breathes
                {
                    double ember = phase % 6 < 3 ? 0.4 : 0.26;
                    layers.Under = Halo(cells).Select(p =>
                        new DeluxeCell(p.x, p.y, ColorExtensions.Hex(0xFFB02E).Fade(ember))).ToList();
                }
                break;
            case DeluxeArt.Ghost:
                // The ghost glow is brighter for the first three of every six phase steps while
                // moving, and at rest it stays at the lower value.
                double soft = phase > 0 && phase % 6 < 3 ? 0.5 : 0.34;
                var haloPts = Halo(cells);
                // A second ring is traced around the body plus the first ring, so the glow is two
                // cells deep. The outer ring uses 0.4 of the inner opacity.
                var outerPts = Halo(cells.Concat(haloPts
                    .Select(p => new PixelCell(p.x, p.y, CellColor.Body))).ToList());
                layers.Under = haloPts.Select(p =>
                        new DeluxeCell(p.x, p.y, ColorExtensions.Hex(0xE4DEFF).Fade(soft)))
                    .Concat(outerPts.Select(p =>
                        new DeluxeCell(p.x, p.y, ColorExtensions.Hex(0xE4DEFF).Fade(soft * 0.4))))
                    .ToList();
                break;
            case DeluxeArt.Glitch:
            {
                // Two offset color copies sit behind the body; some rows of the
                // body shift sideways.
                int jitter = phase > 0 ? phase % 4 < 2 ? 1 : 2 : 1;
                layers.Under = cells.Select(c => new DeluxeCell(c.X - jitter, c.Y,
                        ColorExtensions.Hex(0x00D8FF).Fade(0.75)))
                    .Concat(cells.Select(c => new DeluxeCell(c.X + jitter, c.Y,
                        ColorExtensions.Hex(0xFF2BD6).Fade(0.75)))).ToList();
                // Which rows shift right now: a phase-indexed pair, left/right
                // swapping. At rest a fixed pair still shows it (phase 0).
                var slices = phase > 0
                    ? new[] { (rowOff: 3 + Noise(phase, 0, 3) % 4, dx: phase % 2 == 0 ? 1 : -1),
                              (rowOff: 8 + Noise(phase, 1, 3) % 4, dx: phase % 2 == 0 ? -1 : 1) }
                    : new[] { (rowOff: 5, dx: 1), (rowOff: 9, dx: -1) };
                int cellTop = cells.Count == 0 ? 0 : cells.Min(c => c.Y);
                // Only cells on a shifted row move sideways. Colors stay matched to their cells by
                // position.
                layers.Body = cells.Zip(colors, (c, col) =>
                {
                    int offset = 0;
                    foreach (var s in slices)
                        if (s.rowOff == c.Y - cellTop) { offset = s.dx; break; }
                    return new DeluxeCell(c.X + offset, c.Y, col);
                }).ToList();
                // Glitch returns here with its own Body, so the shared Body below is never built
                // for it.
                return layers;
            }
        }

        // None of the switch cases above is an anime art, so the empty layers built here are not
        // needed for them.
        if (art.IsAnime)
            return art.AnimeLayers(cells, colors, palette, phase);

        // Arts with no special layering, and Neon, get their cells as they are.
        layers.Body = cells.Zip(colors, (c, col) =>
            new DeluxeCell(c.X, c.Y, col)).ToList();
        return layers;
    }

    /// <summary>Deterministic hash noise for a cell.</summary>
    static int Noise(int x, int y, int salt)
    {
        // The arithmetic is done in long so the large multipliers don't overflow int. The result
        // always lies between 0 and 9972, and the same x, y and salt always give the same value,
        // so at-rest patterns don't flicker.
        long a = x * 374761393L + y * 668265263L + salt * 362437L;
        long b = (a ^ (a >> 13)) * 1274126177L;
        return (int)Math.Abs((b ^ (b >> 16)) % 9973);
    }

    /// <summary>Number of Shade animation frames.</summary>
    public static int ShadeFrames => 3;

    /// <summary>The dance's phase -> star frame.</summary>
    public static int ShadeFrame(int phase) => DeluxeShade.FrameFor(phase);

    /// <summary>Shade's per-pixel paint, keyed by (y*64+x).</summary>
    public static Dictionary<int, Color> ShadePaint(List<PixelCell> cells,
        AxoPalette palette, int phase) => DeluxeShade.Paint(cells, palette, phase);

    /// <summary>Flat per-cell colors matching the Shade paint, body order.</summary>
    public static List<SoftColor> ShadeColors(List<PixelCell> cells,
        AxoPalette palette, int phase) =>
        DeluxeBlaze.ColorsFrom(ShadePaint(cells, palette, phase), cells, palette);

    /// <summary>Layers built from the Shade paint.</summary>
    public static DeluxeLayers ShadeLayers(List<PixelCell> cells,
        AxoPalette palette, int phase) =>
        DeluxeBlaze.LayersFrom(ShadePaint(cells, palette, phase), cells, palette);

    /// <summary>
    /// Free cells one cross step from the body cells, each once, in a stable order.
    /// </summary>
    static List<(int x, int y)> Halo(List<PixelCell> cells)
    {
        // body holds the occupied keys, and seen makes sure each halo cell is added once. Order
        // follows cells, then Cross. For example, a lone cell at (5,5) gives (5,4), (5,6), (4,5)
        // and (6,5).
        var body = new HashSet<int>(cells.Select(c => c.Y * 64 + c.X));
        var seen = new HashSet<int>();
        var halo = new List<(int x, int y)>();
        foreach (var c in cells)
            foreach (var (dx, dy) in Cross)
            {
                int x = c.X + dx, y = c.Y + dy, key = y * 64 + x;
                if (!body.Contains(key) && seen.Add(key)) halo.Add((x, y));
            }
        return halo;
    }

    /// <summary>
    /// Cells of these colors and their neighbours never count as plain in Colors.
    /// </summary>
    static readonly CellColor[] FaceColors =
        { CellColor.Eye, CellColor.Mouth, CellColor.Shine, CellColor.Blush, CellColor.Tear };

    /// <summary>
    /// The four edge neighbours, in up, down, left, right order. This order sets Halo's output
    /// order.
    /// </summary>
    static readonly (int dx, int dy)[] Cross = { (0, -1), (0, 1), (-1, 0), (1, 0) };

    /// <summary>
    /// Like Cross, but it includes the cell itself, so a face cell also marks its own spot.
    /// </summary>
    static readonly (int dx, int dy)[] Plus = { (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1) };
}

/// <summary>The deluxe arts.</summary>
public enum DeluxeArt
{
    /// <summary>
    /// Order matters: IsAnime depends on Ninja through Trickster being contiguous, and AllCases
    /// lists values in this order.
    /// </summary>
    Galaxy, Neon, Crystal, GoldLeaf, Rainbow, Ghost, Glitch, IceCream, Magma, Porcelain,
    Ninja, MagicalGirl, Samurai, MechaPilot, SpiritKitsune, ShonenHero, Idol, CloudDragon,
    Oni, Trickster, Phoenix, Blaze, Shade,
}
