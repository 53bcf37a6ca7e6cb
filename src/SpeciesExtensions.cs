/*
 * Extends the Species enum with its raw id, the fixed groups it belongs to, launch-event rarity,
 * display name with article, and a small motif grid. Starters is spread into Drawn, and the
 * IsStarter, IsDrawn and IsLaunchExclusive checks search those arrays, which are rebuilt on every
 * access. Motif grids use the same colour letters as SpeciesArt.Cells, and MotifCells reuses that
 * method at offset zero before turning each cell into a PixelCell. A palette with a Deluxe entry
 * can replace a kind's rows through MotifRowsIn. Art and Palette hand off to SpeciesTables.
 */
using Avalonia;
using System.Diagnostics.CodeAnalysis;

namespace FenneFen;

public static class SpeciesExtensions
{
    extension(Species species)
    {
        public string RawValue => species.RawName();

        // Id returns the same string as RawValue, so both always agree.
        public string Id => species.RawValue;

        // Lists every enum member sorted by underlying value, so it also contains the launch-day
        // and exclusive kinds that Drawn leaves out.
        public static Species[] AllCases => (Species[])Enum.GetValues(typeof(Species));

        // The four starter kinds; a new array is built each time the property is read.
        public static Species[] Starters =>
        [
            Species.Cat,
            Species.Dog,
            Species.Bunny,
            Species.Axolotl,
        ];

        // Starters are spread in first, so the four starters lead the list and 31 more kinds
        // follow, giving 35 in all. No launch-day or exclusive kind is in it.
        public static Species[] Drawn =>
        [
            .. Species.Starters,
            Species.Fox,
            Species.Bear,
            Species.Panda,
            Species.Hamster,
            Species.Frog,
            Species.Penguin,
            Species.Koala,
            Species.Raccoon,
            Species.RedPanda,
            Species.Mouse,
            Species.Hedgehog,
            Species.Pig,
            Species.Sheep,
            Species.Cow,
            Species.Turtle,
            Species.Seal,
            Species.Chick,
            Species.Duck,
            Species.Shark,
            Species.Whale,
            Species.Owl,
            Species.Parrot,
            Species.Tiger,
            Species.Lion,
            Species.Monkey,
            Species.Sloth,
            Species.Elephant,
            Species.Giraffe,
            Species.Dino,
            Species.Dragon,
            Species.Unicorn,
        ];

        // Every starter is also in Drawn, so a true IsStarter means IsDrawn is true as well. Both
        // are linear searches over a freshly built array.
        public bool IsStarter => Species.Starters.Contains(species);

        public bool IsDrawn => Species.Drawn.Contains(species);

        // The twelve launch-day kinds; Blaze and Shade are kept in a separate list and are not
        // part of this one.
        public static Species[] LaunchDay =>
        [
            Species.ConfettiPup,
            Species.BalloonMouse,
            Species.PartyHatHamster,
            Species.SparklerCat,
            Species.StreamerDuck,
            Species.FireworkOwl,
            Species.CometFox,
            Species.StarlightWhale,
            Species.GlitterBallBear,
            Species.FinaleDragon,
            Species.TopHatPenguin,
            Species.RisingPhoenix,
        ];

        public static Species[] LaunchExclusives =>
        [
            Species.Blaze,
            Species.Shade,
        ];

        // True only for Blaze and Shade; launch-day kinds return false here even though they also
        // have a LaunchRarity.
        public bool IsLaunchExclusive => Species.LaunchExclusives.Contains(species);

        // The twelve launch-day kinds split into 5 Common, 4 Rare, 2 Epic and 1 Legendary, and the
        // two exclusives are Mythic. Any kind not listed, including every drawn kind, gets null,
        // so callers must handle the missing rarity.
        public Rarity? LaunchRarity => species switch
        {
            Species.ConfettiPup or Species.BalloonMouse or Species.StreamerDuck
                or Species.PartyHatHamster or Species.SparklerCat => Rarity.Common,
            Species.FireworkOwl or Species.StarlightWhale or Species.GlitterBallBear
                or Species.CometFox => Rarity.Rare,
            Species.TopHatPenguin or Species.FinaleDragon => Rarity.Epic,
            Species.RisingPhoenix => Rarity.Legendary,
            Species.Blaze or Species.Shade => Rarity.Mythic,
            _ => null,
        };

        // Multi-word kinds get hand-written names with spaces, for example RedPanda becomes "Red
        // Panda". Every other kind uses its RawValue passed through Capitalized.
        public string Name => species switch
        {
            Species.RedPanda => "Red Panda",
            Species.ConfettiPup => "Confetti Pup",
            Species.BalloonMouse => "Balloon Mouse",
            Species.FireworkOwl => "Firework Owl",
            Species.RisingPhoenix => "Rising Phoenix",
            Species.SparklerCat => "Sparkler Cat",
            Species.CometFox => "Comet Fox",
            Species.FinaleDragon => "Finale Dragon",
            Species.StreamerDuck => "Streamer Duck",
            Species.StarlightWhale => "Starlight Whale",
            Species.PartyHatHamster => "Party Hat Hamster",
            Species.GlitterBallBear => "Glitter Ball Bear",
            Species.TopHatPenguin => "Top Hat Penguin",
            Species.Blaze => "Blaze",
            Species.Shade => "Shade",
            _ => species.RawValue.Capitalized(),
        };

        // Chooses the article from the first letter of the lowercased display name, so the result
        // is always lowercase. "Confetti Pup" gives "a confetti pup", while a name starting with a
        // lowercase vowel such as "owl" would get "an owl". The letter y is not treated as a
        // vowel.
        public string WithArticle
        {
            get
            {
                var name = species.Name.ToLowerInvariant();
                // Names beginning "uni" take "a" despite the leading vowel, so a name like
                // "unicorn" gives "a unicorn" rather than "an unicorn".
                if (name.StartsWith("uni"))
                {
                    return "a " + name;
                }
                // An empty name tests the placeholder 'x', which is not a vowel, so the result is
                // just "a ".
                return ("aeiou".Contains(name.Length > 0 ? name[0] : 'x') ? "an " : "a ") + name;
            }
        }

        // Looked up in SpeciesTables on every access.
        public SpeciesArt Art => SpeciesTables.Art(species);

        // Also comes from SpeciesTables; MotifRowsIn checks this palette type's Deluxe entry for
        // replacement rows.
        public AxoPalette Palette => SpeciesTables.Palette(species);

        // Each grid uses the SpeciesArt.Cells letters, where '.' is empty. Grids are 5 or 7
        // columns wide and 4 to 8 rows tall, and MotifSizeFor measures them. The switch has no
        // fallback arm, so a Species value without a grid here would throw
        // SwitchExpressionException at runtime. Any kind added to the enum needs its own arm.
        public string[] MotifRows => species switch
        {
            Species.Cat => [
                ".NN.NN.",
                ".NN.NN.",
                "N.....N",
                "N.NNN.N",
                ".NNNNN.",
                ".NNNNN.",
                "..NNN..",
            ],
            Species.Dog => [
                ".O...O.",
                "OLOOOLO",
                "OLLLLLO",
                "OLOOOLO",
                ".O...O.",
            ],
            Species.Bunny => [
                "..A.A..",
                "...A...",
                ".DNNND.",
                ".DNNND.",
                "..DND..",
                "..DND..",
                "...D...",
            ],
            Species.Axolotl => [
                "....OO.",
                "...OWBO",
                "....OO.",
                ".OOO...",
                "OWBBO..",
                "OBBBO..",
                ".OOO...",
            ],
            Species.Fox => [
                "...A...",
                ".A.A.A.",
                "..AAA..",
                "AAALAAA",
                "..AAA..",
                ".A.A.A.",
                "...A...",
            ],
            Species.Bear => [
                ".OOOOO.",
                "..OLO..",
                ".OLLLO.",
                "OLLLLLO",
                "OLLLLLO",
                ".OOOOO.",
            ],
            Species.Panda => [
                "....A..",
                "..DHDAA",
                "..DHD..",
                "..DDD..",
                "AADHD..",
                "..DHD..",
                "..DDD..",
            ],
            Species.Hamster => [
                "..O..",
                ".OLO.",
                ".OLO.",
                "OBLBO",
                "OBLBO",
                "OBLBO",
                ".OOO.",
            ],
            Species.Frog => [
                "...D...",
                "..DHD..",
                ".DHHHD.",
                "DHWHHHD",
                "DHHHHHD",
                ".DHHHD.",
                "..DDD..",
            ],
            Species.Penguin => [
                ".AAA...",
                "AHOHA.A",
                "AHHHHAA",
                "AHHHA.A",
                ".AAA...",
            ],
            Species.Koala => [
                "....DD.",
                "..DDHD.",
                ".DHHAD.",
                ".DHAHD.",
                "DHAHD..",
                "DADD...",
                "D......",
            ],
            Species.Raccoon => [
                "..DDD..",
                ".DHHD..",
                "DHHD...",
                "DHHD...",
                "DHHHD..",
                ".DHHHDD",
                "..DDD..",
            ],
            Species.RedPanda => [
                "....OO.",
                "...OLBO",
                "..OBLO.",
                ".OLBO..",
                "OBLO...",
                "OBO....",
                ".O.....",
            ],
            Species.Mouse => [
                "....DD.",
                "..DDHHD",
                "DDHHDHD",
                "DHHHHHD",
                "DHDHHHD",
                "DHHHHDD",
                "DDDDDD.",
            ],
            Species.Hedgehog => [
                "...O.H.",
                "...OHH.",
                ".DDODD.",
                "DAAAAWD",
                "DAAAAAD",
                "DAAAAAD",
                ".DDDDD.",
            ],
            Species.Pig => [
                ".OOOOO.",
                "OGGGGGO",
                "OGNGNGO",
                "OGGGGGO",
                ".OOOOO.",
            ],
            Species.Sheep => [
                "..DDD..",
                ".DHAHD.",
                "DHAHAHD",
                "DAHAHAD",
                "DHAHAHD",
                ".DHAHD.",
                "..DDD.D",
            ],
            Species.Cow => [
                "..AAA..",
                "..DDD..",
                ".DWWWD.",
                "DWWWWWD",
                "DWAAAWD",
                "DWWWWWD",
                ".DDDDD.",
            ],
            Species.Turtle => [
                "..OOO..",
                ".OGMGO.",
                "OGMIMGO",
                "OMIIIMO",
                "OGMIMGO",
                ".OOOOO.",
            ],
            Species.Seal => [
                "..DDD..",
                ".DAWHD.",
                "DAAWHHD",
                "DAAWHHD",
                "DAAWHHD",
                ".DAWHD.",
                "..DDD..",
            ],
            Species.Chick => [
                "..OOO..",
                ".OLLLO.",
                "OLLLLLO",
                "OOLOLOO",
                "OLLLLLO",
                ".OLLLO.",
                "..OOO..",
            ],
            Species.Duck => [
                ".....DD",
                "....DHD",
                "...DHAD",
                "..DHAD.",
                ".DHAD..",
                ".DAD...",
                "D......",
            ],
            Species.Shark => [
                "...H...",
                "..HH...",
                ".HHH...",
                ".HHHH..",
                "HHHHHH.",
                "A.A.A.A",
                ".A.A.A.",
            ],
            Species.Whale => [
                "...A...",
                "..A.A..",
                "...A...",
                "AAHHHAA",
                "...H...",
                "A..H..A",
                ".AHHHA.",
            ],
            Species.Owl => [
                "...A...",
                "..AWA..",
                "AAHWHAA",
                ".AHWHA.",
                "..AHA..",
                ".AA.AA.",
                "A.....A",
            ],
            Species.Parrot => [
                ".AAAAA.",
                "AWWWWWA",
                "AWDWDWA",
                "AWWWWWA",
                ".AAAAA.",
                ".AA....",
                "A......",
            ],
            Species.Tiger => [
                ".AAAAA.",
                "AWMMWWA",
                "AWWMMWA",
                "AMWWMMA",
                "AMMWWMA",
                "AWMMWWA",
                ".AAAAA.",
            ],
            Species.Lion => [
                "L..L..L",
                "LL.L.LL",
                "LLLLLLL",
                "LAMLMAL",
                "LLLLLLL",
                "GGGGGGG",
            ],
            Species.Monkey => [
                "......O",
                ".....OL",
                "....OLO",
                "...OLLO",
                "OOOLLO.",
                ".OLLOO.",
                "..OO...",
            ],
            Species.Sloth => [
                "AAAA...",
                "..A....",
                ".A.....",
                "AAAA...",
                "....HHH",
                ".....H.",
                "....HHH",
            ],
            Species.Elephant => [
                "..AAA..",
                ".AIIIA.",
                ".AIIIA.",
                "..AIA..",
                ".AIIIA.",
                ".AIIIA.",
                "..AAA..",
            ],
            Species.Giraffe => [
                ".HHHHH.",
                "HAHHAHH",
                "HHHHHHH",
                ".HH.HH.",
                "...O...",
                "...O...",
                "..OOO..",
            ],
            Species.Dino => [
                "A..A..A",
                "H..H..H",
                ".HHHHH.",
                "..HHH..",
                "..HHH..",
                "...H...",
            ],
            Species.Dragon => [
                "..WHW..",
                ".HWHHA.",
                "AHHHHHA",
                ".AHHHA.",
                "..AHA..",
                "...A...",
            ],
            Species.Unicorn => [
                "..AAA..",
                ".AGGGA.",
                "AGIIIGA",
                "AGI.IGA",
                "AG...GA",
            ],
            Species.ConfettiPup => [
                "A..M..I",
                "..H...A",
                "M...I..",
                "..A..H.",
                "I..M...",
                ".H...AM",
            ],
            Species.BalloonMouse => [
                ".OOO.",
                "OWGGO",
                "OGGGO",
                "OGGGO",
                ".OOO.",
                "..O..",
                "...O.",
                "..O..",
            ],
            Species.FireworkOwl => [
                "N..N..N",
                ".N.N.N.",
                "..NWN..",
                "NNWWWNN",
                "..NWN..",
                ".N.N.N.",
                "N..N..N",
            ],
            Species.RisingPhoenix => [
                "...I...",
                "..MIM..",
                ".MGIGM.",
                "GGGMGGG",
                ".GGGGG.",
                "..GGG..",
            ],
            Species.SparklerCat => [
                "...M...",
                "...M...",
                "MMMWMMM",
                "...M...",
                "...M...",
            ],
            Species.CometFox => [
                "M......",
                ".M..HH.",
                "..MHAAH",
                ".MMHAAH",
                "M...HH.",
            ],
            Species.FinaleDragon => [
                "A..H..A",
                ".A.H.A.",
                "..AHA..",
                "HHHWHHH",
                "..AHA..",
                ".A.H.A.",
                "A..H..A",
            ],
            Species.StreamerDuck => [
                "A.....A",
                ".A.M.A.",
                "..AMA..",
                "MMAWAMM",
            ],
            Species.StarlightWhale => [
                "...M...",
                "..MWM..",
                ".MMWMM.",
                "..MWM..",
                "...M...",
            ],
            Species.PartyHatHamster => [
                "..W..",
                "..A..",
                ".AMA.",
                "AAAAA",
            ],
            Species.GlitterBallBear => [
                "..M..",
                ".HWH.",
                "HWHHH",
                "HHHWH",
                ".HHH.",
            ],
            Species.TopHatPenguin => [
                ".DDD.",
                ".DDD.",
                ".HHH.",
                "DDDDD",
            ],
            Species.Blaze => [
                "...O...",
                "..OGO..",
                ".OGMGO.",
                ".OMIMO.",
                "OGMIMGO",
                "OMIAIMO",
                ".OMMMO.",
            ],
            Species.Shade => [
                "O.....O",
                "MO...OM",
                "MGOOOGM",
                "OGGIGGO",
                "OGIAIGO",
                ".OGLGO.",
                "..OOO..",
            ],
        };

        // Parses the default grid again on every access into a new list. For Dog, the first row
        // ".O...O." gives Outline cells at (1, 0) and (5, 0).
        public List<PixelCell> Motif => MotifCells(species.MotifRows);

        // Measures the default rows only, not any Deluxe override: Cat gives (7, 7) and Dog gives
        // (7, 5).
        public (int Width, int Height) MotifSize => MotifSizeFor(species.MotifRows);
    }

    /// <summary>Null when <paramref name="raw"/> matches no case.</summary>
    public static Species? FromRaw(string? raw) => PortKit.FromRawName<Species>(raw);

    /// <summary>
    /// The palette's Deluxe rows win only when Deluxe exists and its MotifRows is non-null;
    /// otherwise the kind's default grid is used. Callers that size a motif should measure these
    /// same rows with MotifSizeFor.
    /// </summary>
    public static string[] MotifRowsIn(this Species species, AxoPalette palette)
        => palette.Deluxe?.MotifRows ?? species.MotifRows;

    /// <summary>
    /// Uses SpeciesArt.Cells at offset (0, 0), so each cell's X and Dy are its grid column and row.
    /// Each cell is then copied into a PixelCell, and an empty or all-blank grid gives an empty
    /// list.
    /// </summary>
    public static List<PixelCell> MotifCells(string[] rows)
        => SpeciesArt.Cells(rows, 0, 0).Select(c => new PixelCell(c.X, c.Dy, c.Color)).ToList();

    /// <summary>
    /// Width is the longest row, so a ragged grid reports its widest row, and height is the row
    /// count. An empty array gives (0, 0) instead of letting Max throw on an empty sequence.
    /// </summary>
    public static (int Width, int Height) MotifSizeFor(string[] rows) =>
        (rows.Length == 0 ? 0 : rows.Max(r => r.Length), rows.Length);
}
