/*
 * Holds the catalog of cosmetic gear as CritterGear records, built from static tables with one
 * small set of items per species. Each record carries pixel rows, a placement (X, anchor, vertical
 * offset), a slot and a rank. Price comes from a rarity-keyed table of three tiers, indexed by the
 * clamped rank. ColorFor resolves the rows' colour tokens from the wearing pet's palette. All
 * flattens every species' Gear in AllCases order, Find resolves an id through a dictionary built
 * lazily from All on first use, and items compare and hash by their species-prefixed id alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneFen
{
    // MARK: - Gear & catalog

    public sealed class CritterGear : IEquatable<CritterGear>
    {
        /// <summary>
        /// Owning species; it supplies both the id prefix and the rarity that picks the price row.
        /// </summary>
        public Species Species { get; }
        /// <summary>
        /// Per-species half of the id, so it only has to be distinct among one species' items; with
        /// Species it is all that equality and hashing look at.
        /// </summary>
        public string Key { get; }
        /// <summary>
        /// Display name only; it plays no part in the id, equality or price.
        /// </summary>
        public string Title { get; }
        /// <summary>
        /// Wear slot; in these tables Face items are anchored at Bottom or Eyes and Head items at
        /// Top.
        /// </summary>
        public OutfitSlot Slot { get; }
        /// <summary>
        /// Index into the price tiers; the tables use 0, 1 and 2. Price clamps it rather than
        /// failing, so an out-of-range rank prices as the nearest tier.
        /// </summary>
        public int Rank { get; }
        /// <summary>
        /// One string per pixel row, one token per character; 'A', 'D' and 'a' are resolved from
        /// the pet's palette by ColorFor, the rest from the shared outfit colours.
        /// </summary>
        public string[] Rows { get; }
        /// <summary>
        /// Horizontal placement value, stored as given and handed on through Art.
        /// </summary>
        public int X { get; }
        /// <summary>
        /// Reference point that X and Dy are applied against when drawing, passed on through Art.
        /// </summary>
        public OutfitAnchor Anchor { get; }
        /// <summary>
        /// Vertical offset from the anchor; the tables use small values such as -2 to 3.
        /// </summary>
        public int Dy { get; }

        /// <summary>
        /// Stores every argument as given, with no checks; the rows array reference is kept rather
        /// than copied.
        /// </summary>
        public CritterGear(Species species, string key, string title,
            OutfitSlot slot, int rank,
            string[] rows, int x, OutfitAnchor anchor, int dy)
        {
            // Properties are get-only, so these assignments are the only place a record's values
            // are set.
            Species = species;
            Key = key;
            Title = title;
            Slot = slot;
            Rank = rank;
            Rows = rows;
            X = x;
            Anchor = anchor;
            Dy = dy;
        }

        // Stable id, globally unique (species raw value + gear key). A species'
        // keys never collide with another species' because ids are prefixed.
        public string Id => $"{Species.RawValue}.{Key}";

        /// <summary>
        /// Bundles the four drawing inputs into one tuple so a renderer can take them in a single
        /// read; Rows is the same array instance, not a copy.
        /// </summary>
        public (string[] Rows, int X, OutfitAnchor Anchor, int Dy) Art =>
            (Rows, X, Anchor, Dy);

        // The critter's rarity — its price tier.
        public Rarity Rarity => Species.Rarity;

        // Store asking price: rarity-tiered base scaled by gear rank (the
        // catalog's low/mid/high spread).
        public static readonly Dictionary<Rarity, int[]> Prices = new() {
            [Rarity.Common] = new[] { 150, 250, 400 },
            [Rarity.Rare] = new[] { 300, 500, 800 },
            [Rarity.Epic] = new[] { 800, 1_400, 2_400 },
            [Rarity.Legendary] = new[] { 2_400, 4_000, 6_500 },
            [Rarity.Mythic] = new[] { 6_000, 9_000, 14_000 },
        };

        /// <summary>
        /// Derives the asking price from the rarity row of Prices and the item's rank. For example,
        /// a Legendary species' rank-1 item asks 4,000, and an Epic rank-2 item asks 2,400.
        /// </summary>
        public int Price
        {
            // Recomputed on each read, so a change made to the Prices dictionary is seen by the
            // next lookup.
            get
            {
                // Prices is readonly only as a reference, so its entries can be replaced or
                // removed. A rarity without a row falls back to the Common row, and if that is
                // missing too, to a single tier of 150.
                var tiers = Prices.TryGetValue(Rarity, out var t) ? t
                    : Prices.TryGetValue(Rarity.Common, out var c) ? c
                    : new[] { 150 };
                // Clamps the rank into [0, tiers.Length - 1] before indexing. For example, rank 5
                // on a three-tier row reads index 2, rank -1 reads index 0, and any rank against
                // the one-tier fallback reads its only value.
                return tiers[Math.Min(Math.Max(Rank, 0), tiers.Length - 1)];
            }
        }

        // Icon cell for the store/wardrobe: the gear's own pixel rows.
        public string[] IconRows => Rows;

        /// <summary>
        /// Only Id is compared, so two separate instances with the same species and key are equal
        /// even if their title, slot, rank or art differ.
        /// </summary>
        public bool Equals(CritterGear other) => other is not null && Id == other.Id;
        /// <summary>
        /// Any object that is not a CritterGear, including null, is unequal; otherwise it defers to
        /// the typed Equals.
        /// </summary>
        public override bool Equals(object obj) => obj is CritterGear g && Equals(g);
        /// <summary>
        /// Hashes the same id string that Equals compares, so equal items always share a hash and
        /// work as dictionary or set keys.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
        /// <summary>
        /// Handles null on either side without calling Equals on null: two nulls are equal, and one
        /// null against an item is not.
        /// </summary>
        public static bool operator ==(CritterGear lhs, CritterGear rhs) =>
            lhs is null ? rhs is null : lhs.Equals(rhs);
        /// <summary>
        /// Defined as the exact negation of ==, so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(CritterGear lhs, CritterGear rhs) =>
            !(lhs == rhs);

        /// <summary>
        /// A getter that rebuilds the list on every access, walking AllCases in order and
        /// concatenating each species' Gear; callers that read it repeatedly get a fresh list each
        /// time.
        /// </summary>
        public static List<CritterGear> All =>
            Species.AllCases.SelectMany(s => s.Gear).ToList();

        /// <summary>
        /// Id-to-item index used by Find. The default Lazy created from a factory runs it only
        /// once, even when several threads call Find first; after that, the same dictionary is
        /// reused.
        /// </summary>
        static readonly Lazy<Dictionary<string, CritterGear>> Lookup =
            new(() =>
            {
                // Keys use the default string comparer, so Find matches ids by exact,
                // case-sensitive text.
                var d = new Dictionary<string, CritterGear>();
                // Reads All once while building, in AllCases order; that order decides which item
                // wins when two share an id.
                foreach (var g in All)
                    d.TryAdd(g.Id, g);
                // TryAdd keeps the first item for a repeated id and silently skips later ones, so
                // a duplicate does not throw during the lazy build.
                return d;
            });

        /// <summary>
        /// Returns the catalog item for an id, or null when none matches, such as a misspelled key.
        /// A null id makes the dictionary lookup throw ArgumentNullException instead of returning
        /// null.
        /// </summary>
        public static CritterGear Find(string id) =>
            Lookup.Value.TryGetValue(id, out var g) ? g : null;

        // Gear draws in its owning critter's palette: a glyph's 'A' is the
        // critter's own accent, 'D' the deep accent, 'a' the light accent;
        // every other token falls back to the shared outfit colours.
        public static Avalonia.Media.Color? ColorFor(char key, AxoPalette palette) => key switch
        {
            'A' => palette.Accent,
            'D' => palette.AccentDeep,
            'a' => palette.AccentLight,
            _ => OutfitExtensions.ColorFor(key),
        };

        /// <summary>
        /// Three cat items, ranks 0 to 2; the bell collar sits below the face and the two clips sit
        /// on top. The tiara's last row of 'A' tokens and the collar's 'D' row take their colours
        /// from the wearing cat's palette rather than from fixed outfit colours.
        /// </summary>
        public static readonly CritterGear[] CatGear = new CritterGear[] {
            new(Species.Cat, "bellCollar", "Bell Collar", OutfitSlot.Face, 0,
                new[] { "DDDDDDDDDDDD", ".....YY.....", ".....YY....." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Cat, "fishClip", "Fish Clip", OutfitSlot.Head, 1,
                new[] { ".BBB.B", "BWBBBB", ".BBB.B" },
                x: 6, anchor: OutfitAnchor.Top, dy: -2),
            new(Species.Cat, "moonTiara", "Moon Tiara", OutfitSlot.Head, 2,
                new[] { ".YY...", "Y.....", "Y.....", ".YY...", "AAAAAA" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
        };
        /// <summary>
        /// Three dog items. The bandana is a Face item anchored at Bottom with a downward offset of
        /// 2, and the other two are Head items at Top.
        /// </summary>
        public static readonly CritterGear[] DogGear = new CritterGear[] {
            new(Species.Dog, "boneClip", "Bone Clip", OutfitSlot.Head, 0,
                new[] { "WW...WW", ".WWWWW.", "WW...WW" },
                x: 6, anchor: OutfitAnchor.Top, dy: -1),
            new(Species.Dog, "bandana", "Bandana", OutfitSlot.Face, 1,
                new[] { "RRRRRRRRRR", "..RWRRWR..", "...RRRR...", "....RR...." },
                x: 4, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Dog, "pilotCap", "Pilot Cap", OutfitSlot.Head, 2,
                new[] { "...kkkkkk...", "..kkkkkkkk..", ".MHHMkkMHHM.", ".kkkkkkkkkk." },
                x: 3, anchor: OutfitAnchor.Top, dy: 0),
        };
        /// <summary>
        /// Three bunny items. The bow tie's 'A' and 'a' tokens follow the bunny's accent and light
        /// accent, while the clover and daisy art use fixed colour tokens.
        /// </summary>
        public static readonly CritterGear[] BunnyGear = new CritterGear[] {
            new(Species.Bunny, "cloverClip", "Clover Clip", OutfitSlot.Head, 0,
                new[] { "gg.", "ggg", ".gg", "g.." },
                x: 8, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Bunny, "bowTie", "Bow Tie", OutfitSlot.Face, 1,
                new[] { "AA..AA", "AAaaAA", "AA..AA" },
                x: 6, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Bunny, "daisyCrown", "Daisy Crown", OutfitSlot.Head, 2,
                new[] { ".W...W...W.", "WYW.WYW.WYW", "gWg.gWg.gWg" },
                x: 3, anchor: OutfitAnchor.Top, dy: 0),
        };
        /// <summary>
        /// Three axolotl items. The bubble clip sits at X 11 with Dy -1, one row higher than a zero
        /// offset, and the necklace's 'D' tokens use the axolotl's deep accent.
        /// </summary>
        public static readonly CritterGear[] AxolotlGear = new CritterGear[] {
            new(Species.Axolotl, "bubbleClip", "Bubble Clip", OutfitSlot.Head, 0,
                new[] { ".tt...", "tWIt..", "tIIt..", ".tt.t.", "....tt" },
                x: 11, anchor: OutfitAnchor.Top, dy: -1),
            new(Species.Axolotl, "pearlNecklace", "Pearl Necklace", OutfitSlot.Face, 1,
                new[] { "D..........D", ".DW......WD.", "...DWDDWD...", "....DWWD...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Axolotl, "lilyPad", "Lily Pad Hat", OutfitSlot.Head, 2,
                new[] { "....PP....", "...PWWP...", "..PPWWPP..", "EEEEEEEEEE", ".ZZZZZZZZ." },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
        };
        /// <summary>
        /// Gear for the remaining species, keyed by species. Each entry lists three items, and the
        /// Species passed to each item matches its key, which matters because the item's own
        /// Species, not the key, forms its id. Price follows the Rank argument, not list position,
        /// so the raccoon entry listing its rank-1 kerchief first still prices it as rank 1. The
        /// index-initialiser syntax overwrites a repeated key instead of throwing, so a species
        /// listed twice would keep only its last array.
        /// </summary>
        public static readonly Dictionary<Species, CritterGear[]> More = new() {
            [Species.Fox] = new CritterGear[] {
            new(Species.Fox, "leafSprig", "Leaf Sprig", OutfitSlot.Head, 0,
                new[] { ".gg", "ggZ", "Z.." },
                x: 9, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Fox, "cozyScarf", "Cozy Scarf", OutfitSlot.Face, 1,
                new[] { "AaAaAaAaAaAa", "DDDDDDDDDDDD", "......AA...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Fox, "foxFire", "Fox Fire", OutfitSlot.Head, 2,
                new[] { "..k..k..", ".kIkkIk.", "kIHIIHIk", "ktHttHtk" },
                x: 5, anchor: OutfitAnchor.Top, dy: -1),
            },
            [Species.Bear] = new CritterGear[] {
            new(Species.Bear, "honeyCap", "Honey Cap", OutfitSlot.Head, 0,
                new[] { "..YY..", ".YYYY.", "YYYYYY", "Y.YY.Y" },
                x: 6, anchor: OutfitAnchor.Top, dy: 1),
            new(Species.Bear, "picnicBib", "Picnic Bib", OutfitSlot.Face, 1,
                new[] { "RWRWRWRWRW", ".WRWRWRWR.", "...RWRWR.." },
                x: 4, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Bear, "pineCrown", "Pine Crown", OutfitSlot.Head, 2,
                new[] { "g.gg.g", "gggggg", "ZRZZRZ" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Panda] = new CritterGear[] {
            new(Species.Panda, "bambooShoot", "Bamboo Shoot", OutfitSlot.Head, 0,
                new[] { "..gg..", "..ZZ..", ".gZZg.", "..ZZ.." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Panda, "bambooSash", "Bamboo Sash", OutfitSlot.Face, 1,
                new[] { "gggggggggg", ".ZgZgZgZg.", "..gggggg.." },
                x: 4, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Panda, "bambooCrown", "Bamboo Crown", OutfitSlot.Head, 2,
                new[] { ".g.gg.g.", "gZgZZgZg", "gggggggg" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Hamster] = new CritterGear[] {
            new(Species.Hamster, "seedHat", "Seed Hat", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kkkk..", ".kkJJkk.", "kkJJJJkk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Hamster, "seedNecklace", "Seed Necklace", OutfitSlot.Face, 1,
                new[] { ".k..........k.", "kok........kok", ".kJkkkkkkkkJk.",
                        "..kkJooooJkk..", "....kkkook....", ".......kk....." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Hamster, "sunflowerCrown", "Sunflower Crown", OutfitSlot.Head, 2,
                new[] { "Y..YY..Y", "YoY..YoY", "gggggggg" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Frog] = new CritterGear[] {
            new(Species.Frog, "lotusBud", "Lotus Bud", OutfitSlot.Head, 0,
                new[] { ".PP.", "PPPP", "pPPp" },
                x: 7, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Frog, "gemChain", "Gem Chain", OutfitSlot.Face, 1,
                new[] { ".k..........k.", "kYkk......kkYk", ".kYYkkkkkkYYk.",
                        "..kkYYIIYYkk..", "....kkkIIk....", ".......kk....." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Frog, "princeCrown", "Prince Crown", OutfitSlot.Head, 2,
                new[] { "Y..Y", "YYYY", "YRRY" },
                x: 7, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Penguin] = new CritterGear[] {
            new(Species.Penguin, "iceBeanie", "Ice Beanie", OutfitSlot.Head, 0,
                new[] { ".....kk.....", "....kaak....", "..kkAAAAkk..",
                        ".kAAAAAAAAk.", "kDDDDDDDDDDk" },
                x: 3, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Penguin, "snowGoggles", "Snow Goggles", OutfitSlot.Face, 1,
                new[] { "AAAA....AAAA", "A..A....A..A", "A..A....A..A",
                        "DDDD....DDDD" },
                x: 3, anchor: OutfitAnchor.Eyes, dy: 2),
            new(Species.Penguin, "emperorCrown", "Emperor Crown", OutfitSlot.Head, 2,
                new[] { "Y..YY..Y", "YY.YY.YY", "YYYYYYYY", "YtYYYYtY" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Koala] = new CritterGear[] {
            new(Species.Koala, "gumLeaf", "Gum Leaf", OutfitSlot.Head, 0,
                new[] { "..kk.k..", ".kggkgk.", "kgZZgZgk", ".kkZkZk." },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Koala, "leafCollar", "Leaf Collar", OutfitSlot.Face, 1,
                new[] { "gZgZgZgZgZgZ", ".gZgZgZgZgZ.", "....gZgZ...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Koala, "blossomWreath", "Blossom Wreath", OutfitSlot.Head, 2,
                new[] { "P.gg.P", "gZPPZg", "ZgggZg" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Raccoon] = new CritterGear[] {
            new(Species.Raccoon, "kerchief", "Bandit Kerchief", OutfitSlot.Face, 1,
                new[] { "NNNNNNNNNNNN", ".NWNNNNNWN..", "...NNNNNN...", "....NNNN...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Raccoon, "trashLid", "Trash Lid Hat", OutfitSlot.Head, 0,
                new[] { "...kkkk...", "..kMMMMk..", ".kMMMMMMk.", "kMMMMMMMMk" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Raccoon, "topHatRacc", "Tiny Top Hat", OutfitSlot.Head, 2,
                new[] { "..kkkk..", ".kNNNNk.", ".kNNNNk.", ".kAAAAk.", "kNNNNNNk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.RedPanda] = new CritterGear[] {
            new(Species.RedPanda, "berrySprig", "Berry Sprig", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kggk..", ".kgRRgk.", "..kRRk.." },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.RedPanda, "ringtailScarf", "Ringtail Scarf", OutfitSlot.Face, 1,
                new[] { ".kkkkkkkkkkkk.", "kkJkJkJkJkJkJk", "kJkJkJkJkJkJkk",
                        ".kkkkkJkkkkkk.", ".....kk......." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 3),
            new(Species.RedPanda, "lanternCrown", "Lantern Crown", OutfitSlot.Head, 2,
                new[] { "...kk...", "..kYYk..", ".kRRRRk.", "kRYRRYRk", "kRRRRRRk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Mouse] = new CritterGear[] {
            new(Species.Mouse, "cheeseWedge", "Cheese Wedge", OutfitSlot.Head, 0,
                new[] { "....YY", "..YYJY", ".YJYYY", "YYYYJY" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Mouse, "ribbonBow", "Ribbon Bow", OutfitSlot.Face, 1,
                new[] { "PP..PP", "PPppPP", "PP..PP" },
                x: 6, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Mouse, "cheeseCrown", "Cheese Crown", OutfitSlot.Head, 2,
                new[] { "Y..YY..Y", "YJYYYYJY", "YYYYYYYY" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Hedgehog] = new CritterGear[] {
            new(Species.Hedgehog, "appleHat", "Apple Hat", OutfitSlot.Head, 0,
                new[] { "..gg..", ".RRRR.", "RRRRRR" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Hedgehog, "acornCharm", "Acorn Charm", OutfitSlot.Face, 1,
                new[] { "k..........k", ".o........o.", "...ooYYoo...", "....kYYk...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Hedgehog, "berryCrown", "Berry Crown", OutfitSlot.Head, 2,
                new[] { "..R.gg.R..", "gRgZZZgRgR", "ZgggggggZg" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Pig] = new CritterGear[] {
            new(Species.Pig, "truffleCap", "Truffle Cap", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kkkk..", ".kkkkkk.", "kkkJJkkk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Pig, "farmBandana", "Farm Bandana", OutfitSlot.Face, 1,
                new[] { "AAAAAAAAAAAA", ".AWAAAAWAA..", "...AAAAAA...", "....AAAA...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Pig, "pigCrown", "Piggy Crown", OutfitSlot.Head, 2,
                new[] { "Y.Y.Y.Y.", "YYYYYYYY", "YPYYYYPY" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Sheep] = new CritterGear[] {
            new(Species.Sheep, "knitCap", "Knit Cap", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kaak..", ".kAAAAk.", "kAaAaAak", "kDDDDDDk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Sheep, "flowerLei", "Flower Lei", OutfitSlot.Face, 1,
                new[] { ".kkkkkkkkkkkk.", "kPWPWPWPWPWPWk", ".kgPgWgPgWgPk.", "..kkkgPgWkkk..",
                        ".....kkgk.....", ".......k......" },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Sheep, "fleeceCrown", "Fleece Crown", OutfitSlot.Head, 2,
                new[] { ".Y..YY..Y.", "YYYYYYYYYY", "JYJYJYJYJY" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Cow] = new CritterGear[] {
            new(Species.Cow, "buttercup", "Buttercup", OutfitSlot.Head, 0,
                new[] { "..Y...", ".YWY..", "..g..." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Cow, "cowbell", "Cowbell", OutfitSlot.Face, 1,
                new[] { "RRRRRRRRRRRR", ".....YY.....", ".....YY.....", ".....kk....." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Cow, "milkCrown", "Milk Crown", OutfitSlot.Head, 2,
                new[] { "H..HH..H", "HW.HH.WH", "HHHHHHHH", "HHSHHSHH" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Turtle] = new CritterGear[] {
            new(Species.Turtle, "seaweedTuft", "Seaweed Tuft", OutfitSlot.Head, 0,
                new[] { ".g..g.", "gZggZg", ".Z..Z." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Turtle, "shellNecklace", "Shell Necklace", OutfitSlot.Face, 1,
                new[] { "S..........S", ".s........s.", "...sSSSSs...", "......WW...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Turtle, "coralCrown", "Coral Crown", OutfitSlot.Head, 2,
                new[] { "R.P..P.R", "RRPRRPRR", "RRRRRRRR" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Seal] = new CritterGear[] {
            new(Species.Seal, "beachBall", "Beach Ball", OutfitSlot.Head, 0,
                new[] { ".RRBB.", "RRWWBB", "RRWWBB", ".RRBB." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Seal, "sailorScarf", "Sailor Scarf", OutfitSlot.Face, 1,
                new[] { ".kkkkkkkkkkkk.", "kNWNWNWNWNWNWk", "kWNWNWNWNWNWNk",
                        ".kkkkkkNWkkkk.", ".......kk....." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 3),
            new(Species.Seal, "captainCap", "Captain Cap", OutfitSlot.Head, 2,
                new[] { "..kkkkkk..", ".kWWWWWWk.", "kWWWWWWWWk", "kNNNYYNNNk" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Chick] = new CritterGear[] {
            new(Species.Chick, "eggshellHat", "Eggshell Hat", OutfitSlot.Head, 0,
                new[] { ".WWWW.", "WWWWWW", "WJWWJW" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Chick, "bellCharm", "Bell Charm", OutfitSlot.Face, 1,
                new[] { "R..........R", ".R........R.", "...RRRRRR...", "......YY...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Chick, "goldenEggCrown", "Golden Egg Crown", OutfitSlot.Head, 2,
                new[] { ".k..kk..k.", "kYkkYYkkYk", "kYWYYYYWYk", "kYYYYYYYYk" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Duck] = new CritterGear[] {
            new(Species.Duck, "rainHat", "Rain Hat", OutfitSlot.Head, 0,
                new[] { "...YYYY...", "..YYYYYY..", "YYYYYYYYYY" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Duck, "bubbleBeard", "Bubble Beard", OutfitSlot.Face, 1,
                new[] { "..k.kk.k.k..", ".kHkHHkHkHk.", "kHIIHIIHIIHk", ".kHHkHHkHHk.", "..kk.kk.kk.." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Duck, "lilyCrown", "Water Lily Crown", OutfitSlot.Head, 2,
                new[] { "..PP..PP..", ".PWWPPWWP.", "gggggggggg" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Shark] = new CritterGear[] {
            new(Species.Shark, "pennant", "Pennant", OutfitSlot.Head, 0,
                new[] { "kRR", "kRR", "k.." },
                x: 11, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Shark, "fangPendant", "Fang Pendant", OutfitSlot.Face, 1,
                new[] { ".k..........k.", "kYk........kYk", ".kYkkkkkkkkYk.",
                        "..kkYWYYWYkk..", "....kWkkWk....", ".....k..k....." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Shark, "steelCrown", "Steel Crown", OutfitSlot.Head, 2,
                new[] { ".k..kk..k.", "kMkkMMkkMk", "kMMkMMkMMk", "kMMMMMMMMk", "kMHMMMMHMk" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Whale] = new CritterGear[] {
            new(Species.Whale, "pearlTopper", "Pearl Topper", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kWWk..", ".kWIIWk.", ".kWWWWk." },
                x: 5, anchor: OutfitAnchor.Top, dy: -1),
            new(Species.Whale, "sapphireLocket", "Sapphire Locket", OutfitSlot.Face, 1,
                new[] { "Y..........Y", ".Y........Y.", "...YYYYYY...", "....YttY...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Whale, "leviathanCrown", "Leviathan Crown", OutfitSlot.Head, 2,
                new[] { "...k....k...", "..kIk..kIk..", ".kIHIkkIHIk.", "kHHHHHHHHHHk",
                        "kAHAHAHAHAHk" },
                x: 3, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Owl] = new CritterGear[] {
            new(Species.Owl, "nightCap", "Night Cap", OutfitSlot.Head, 0,
                new[] { "..aa..", ".AAAA.", "AAAAAA" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Owl, "roundSpecs", "Round Specs", OutfitSlot.Face, 1,
                new[] { "YYYY....YYYY", "Y..Y.YY.Y..Y", "Y..Y....Y..Y", "YYYY....YYYY" },
                x: 3, anchor: OutfitAnchor.Eyes, dy: 2),
            new(Species.Owl, "starCrown", "Star Crown", OutfitSlot.Head, 2,
                new[] { "..Y....Y..", ".YYY..YYY.", "YYWYYYYWYY" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Parrot] = new CritterGear[] {
            new(Species.Parrot, "plume", "Plume", OutfitSlot.Head, 0,
                new[] { "R.g.B.", "RRgBBB", ".R.gB." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Parrot, "hibiscusLei", "Hibiscus Lei", OutfitSlot.Face, 1,
                new[] { ".kkkkkkkkkkkk.", "kRYRYRYRYRYRYk", ".kgRgYgRgYgkk.", "..kkkgRgYkk...",
                        ".....kkgk.....", ".......k......" },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Parrot, "rainbowCrown", "Rainbow Crown", OutfitSlot.Head, 2,
                new[] { "R..Y..g..B", "RR.YY.gg.B", "RRYYYggBBB" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Tiger] = new CritterGear[] {
            new(Species.Tiger, "silkBand", "Silk Band", OutfitSlot.Head, 0,
                new[] { "RRRRYYRRRR", "........rR" },
                x: 4, anchor: OutfitAnchor.Top, dy: 1),
            new(Species.Tiger, "jadeNecklace", "Jade Necklace", OutfitSlot.Face, 1,
                new[] { "g..........g", ".g........g.", "...gZZZZg...", "....ZggZ...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Tiger, "tigerKingCrown", "Tiger King Crown", OutfitSlot.Head, 2,
                new[] { "Y.YYYY.Y", "YYYYYYYY", "YRYYYYRY" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Lion] = new CritterGear[] {
            new(Species.Lion, "laurel", "Laurel Wreath", OutfitSlot.Head, 0,
                new[] { "g.g.gg.g.g", "gZgZZgZgZg" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Lion, "ermineCollar", "Ermine Collar", OutfitSlot.Face, 1,
                new[] { "WkWWkWWkWWkW", "RRRRRRRRRRRR", "..RRRRRRRR.." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Lion, "sunCrown", "Sun Crown", OutfitSlot.Head, 2,
                new[] { "Y..Y.YY.Y..Y", "YYYYYYYYYYYY", "YRYYYYYYYYRY" },
                x: 3, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Monkey] = new CritterGear[] {
            new(Species.Monkey, "bananaHat", "Banana Hat", OutfitSlot.Head, 0,
                new[] { "....Yo", "..YYY.", ".YYY..", "YYY..." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Monkey, "vineNecklace", "Vine Necklace", OutfitSlot.Face, 1,
                new[] { "g..........g", ".gZ......Zg.", "...gZgZgZ...", "......g....." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Monkey, "jungleCrown", "Jungle Crown", OutfitSlot.Head, 2,
                new[] { "g..R..R..g", "gZgZggZgZg" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Sloth] = new CritterGear[] {
            new(Species.Sloth, "mossCap", "Moss Cap", OutfitSlot.Head, 0,
                new[] { "..g.g.", ".gZgZg", "gZgZgZ" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Sloth, "cozyBlanket", "Cozy Blanket", OutfitSlot.Face, 1,
                new[] { "AaAaAaAaAaAa", "AAAAAAAAAAAA", "DDDDDDDDDDDD" },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Sloth, "dreamCap", "Dream Cap", OutfitSlot.Head, 2,
                new[] { "...aaaa...", "..AAAAAA..", ".AAYAAYAA.", "DDDDDDDDDD" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Elephant] = new CritterGear[] {
            new(Species.Elephant, "circusHat", "Circus Hat", OutfitSlot.Head, 0,
                new[] { "..YY..", ".RRRR.", "RWRWRW" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Elephant, "maharajaNecklace", "Maharaja Necklace", OutfitSlot.Face, 1,
                new[] { "Y..........Y", ".Y........Y.", "...YRYYRY...", "....YRRY...." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Elephant, "maharajaTurban", "Maharaja Turban", OutfitSlot.Head, 2,
                new[] { "...gW...", "..VVVV..", ".VVYYVV.", "VVVVVVVV" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Giraffe] = new CritterGear[] {
            new(Species.Giraffe, "acaciaSprig", "Acacia Sprig", OutfitSlot.Head, 0,
                new[] { "g..gg.", "gZgZgg", ".Z..Z." },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Giraffe, "longScarf", "Long Scarf", OutfitSlot.Face, 1,
                new[] { "AaAaAaAaAaAa", "DDDDDDDDDDDD", "....AaA.....", "....AaA....." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Giraffe, "savannaCrown", "Savanna Crown", OutfitSlot.Head, 2,
                new[] { "Y.YY.Y", "YYYYYY", "YgYYgY" },
                x: 6, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Dino] = new CritterGear[] {
            new(Species.Dino, "fernCrest", "Fern Crest", OutfitSlot.Head, 0,
                new[] { "...kk...", "..kggk..", ".kgZZgk.", "kgZggZgk" },
                x: 5, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Dino, "fossilLocket", "Fossil Locket", OutfitSlot.Face, 1,
                new[] { ".k..........k.", "kJk........kJk", ".kJkkkkkkkkJk.", "..kkJWWWWJkk..",
                        "....kWJJWk....", ".....kkkk....." },
                x: 2, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Dino, "volcanoCrown", "Volcano Crown", OutfitSlot.Head, 2,
                new[] { "..Y....Y..", "..RY..YR..", ".RRRRRRRR.", "RRrRRRRrRR", "rrrrrrrrrr" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Dragon] = new CritterGear[] {
            new(Species.Dragon, "hornCaps", "Horn Caps", OutfitSlot.Head, 0,
                new[] { ".k..k.", "kRkkRk", "kYkkYk", "kYkkYk" },
                x: 6, anchor: OutfitAnchor.Top, dy: -1),
            new(Species.Dragon, "scaleCollar", "Scale Collar", OutfitSlot.Face, 1,
                new[] { "RrRrRrRrRrRr", "rRrRrRrRrRrR", ".rRrRrRrRr.." },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 1),
            new(Species.Dragon, "dragonKingCrown", "Dragon King Crown", OutfitSlot.Head, 2,
                new[] { "..Y.YY.Y..", ".YYYYYYYY.", "YRYYWYYtYY" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
            [Species.Unicorn] = new CritterGear[] {
            new(Species.Unicorn, "starClip", "Star Clip", OutfitSlot.Head, 0,
                new[] { "..Y.", ".YWY", "..Y." },
                x: 11, anchor: OutfitAnchor.Top, dy: 0),
            new(Species.Unicorn, "rainbowScarf", "Rainbow Scarf", OutfitSlot.Face, 1,
                new[] { "RRRRRRRRRRRR", "YYYYYYYYYYYY", "BBBBBBBBBBBB" },
                x: 3, anchor: OutfitAnchor.Bottom, dy: 2),
            new(Species.Unicorn, "stardustTiara", "Stardust Tiara", OutfitSlot.Head, 2,
                new[] { "Y.P....P.Y", "YYPY..YPYY", "YWYYYYYYWY" },
                x: 4, anchor: OutfitAnchor.Top, dy: 0),
            },
        };
    }

}
