/*
 * Holds the pond's fixed list of catchable fish and the pixel outlines they share, and chooses a
 * random catch. Each species maps outline letters to its own colors through Palette, and Rows
 * returns the outline picked by its Template index. Roll first draws a star rarity from weights
 * blended by the late value. It then draws a fish of that rarity, favoring species whose Id is not
 * yet a key in GameProgress.Shared.Fish.
 */
namespace FenneFen;

using System;
using System.Linq;
using Avalonia.Media;

/// <summary>
/// The fish the pond can catch. A species carries its own three colors and
/// one of the shared fin layouts, so two fish that share a template still
/// read as two different creatures.
/// </summary>
public sealed class FishSpecies(string id, string name, int rarity, int template, (double R, double G, double B) body, (double R, double G, double B) belly, (double R, double G, double B) fin)
{
    /// <summary>
    /// Key looked up in GameProgress.Shared.Fish to tell whether this species has been caught.
    /// </summary>
    public string Id { get; } = id;
    public string Name { get; } = name;

    /// <summary>Star count, 1 (common) through 5.</summary>
    public int Rarity { get; } = rarity;

    /// <summary>
    /// Index into Templates; entries in All use 0 through 4.
    /// </summary>
    public int Template { get; } = template;

    /// <summary>This fish's own palette, keyed the same way the buddy's is.</summary>
    public Color Body { get; } = ColorExtensions.Rgb(body.R, body.G, body.B);
    public Color Belly { get; } = ColorExtensions.Rgb(belly.R, belly.G, belly.B);
    public Color Fin { get; } = ColorExtensions.Rgb(fin.R, fin.G, fin.B);

    /// <summary>
    /// The eye keeps the buddy's own `E` color rather than a per-fish one.
    /// </summary>
    public Func<char, Color?> Palette => key => key switch
    {
        'B' => Body,
        'b' => Belly,
        'F' => Fin,
        'E' => BuddyPalette.Eye,
        _ => null,
    };

    /// <summary>
    /// Returns the template array itself, so species with the same Template get the same rows; each
    /// letter goes through Palette, and '.' gives null.
    /// </summary>
    public string[] Rows => Templates[Template];

    /// <summary>
    /// Picks a catch. Rarity weights slide from the early split toward the
    /// late one as <paramref name="late"/> goes from 0 to 1; within the
    /// rolled rarity, a fish not yet caught is favored half the time.
    /// </summary>
    public static FishSpecies Roll(double late, Random rng)
    {
        // Both splits total 100, so at late 0 a one-star fish has a 40 percent chance and a
        // five-star fish 4 percent.
        double[] early = [40, 28, 18, 10, 4];
        double[] lateWeights = [28, 28, 22, 14, 8];
        // Blends each rarity's weight linearly and rounds halves away from zero. At late 0.5 this
        // gives 34, 28, 20, 12, 6; at late 0.125 it gives 39, 28, 19, 11, 5, totalling 102, so the
        // total is summed below rather than assumed.
        int[] weights = early
            .Zip(lateWeights, (a, b) => (int)Math.Round(a + (b - a) * late, MidpointRounding.AwayFromZero))
            .ToArray();

        // Walks the cumulative weights: with 40, 28, 18, 10, 4 and a pick of 50, subtracting 40
        // leaves 10, which is under 28, so the rarity is 2.
        int pick = rng.Next(0, weights.Sum());
        int rarity = 1;
        for (int i = 0; i < weights.Length; i++)
        {
            if (pick < weights[i])
            {
                rarity = i + 1;
                break;
            }
            pick -= weights[i];
        }

        var pool = All.Where(fish => fish.Rarity == rarity).ToArray();
        var found = GameProgress.Shared.Fish;
        var unseen = pool.Where(fish => !found.ContainsKey(fish.Id)).ToArray();
        // The coin is flipped only when an unseen fish exists. On the other half the draw covers
        // the whole pool, unseen fish included, so an unseen fish comes up with chance one half
        // plus half its share of the pool.
        if (unseen.Length != 0 && rng.Next(2) == 0)
        {
            return unseen[rng.Next(unseen.Length)];
        }
        // Every rarity from 1 to 5 has species in All, so this fallback to All[0] is reached only
        // if a rarity has none.
        if (pool.Length == 0)
        {
            return All[0];
        }
        return pool[rng.Next(pool.Length)];
    }

    /// <summary>
    /// Roll picks uniformly within a rarity, and the rarities hold 8, 8, 7, 4 and 3 species. So at
    /// late 0 each one-star fish gets 40/8, that is 5 points, while each five-star fish gets 4/3.
    /// </summary>
    public static readonly FishSpecies[] All =
    [
        new("minnow", "Minnow", 1, 0, (0.66, 0.72, 0.74), (0.88, 0.90, 0.90), (0.50, 0.56, 0.60)),
        new("bluegill", "Bluegill", 1, 1, (0.36, 0.52, 0.72), (0.95, 0.75, 0.42), (0.24, 0.34, 0.52)),
        new("perch", "Perch", 1, 4, (0.66, 0.70, 0.32), (0.92, 0.90, 0.62), (0.90, 0.50, 0.26)),
        new("sunfish", "Sunfish", 1, 1, (0.95, 0.72, 0.30), (1.00, 0.88, 0.50), (0.86, 0.46, 0.22)),
        new("guppy", "Guppy", 1, 0, (0.55, 0.75, 0.60), (0.85, 0.92, 0.85), (0.95, 0.45, 0.55)),
        new("sardine", "Sardine", 1, 0, (0.45, 0.58, 0.72), (0.90, 0.92, 0.95), (0.35, 0.45, 0.60)),
        new("smelt", "Smelt", 1, 2, (0.70, 0.78, 0.70), (0.92, 0.95, 0.90), (0.55, 0.65, 0.55)),
        new("dace", "Dace", 1, 0, (0.60, 0.62, 0.50), (0.90, 0.88, 0.78), (0.82, 0.62, 0.40)),
        new("trout", "Rainbow Trout", 2, 4, (0.50, 0.62, 0.44), (0.98, 0.70, 0.70), (0.90, 0.42, 0.52)),
        new("bass", "Bass", 2, 4, (0.38, 0.55, 0.30), (0.85, 0.88, 0.62), (0.26, 0.40, 0.20)),
        new("carp", "Carp", 2, 4, (0.72, 0.58, 0.32), (0.92, 0.82, 0.55), (0.55, 0.42, 0.22)),
        new("catfish", "Catfish", 2, 2, (0.45, 0.42, 0.40), (0.80, 0.76, 0.70), (0.30, 0.28, 0.27)),
        new("pike", "Pike", 2, 2, (0.42, 0.58, 0.36), (0.88, 0.90, 0.70), (0.65, 0.55, 0.30)),
        new("herring", "Herring", 2, 0, (0.40, 0.50, 0.66), (0.92, 0.94, 0.98), (0.60, 0.70, 0.85)),
        new("tilapia", "Tilapia", 2, 1, (0.50, 0.55, 0.60), (0.82, 0.84, 0.86), (0.82, 0.38, 0.38)),
        new("goby", "Goby", 2, 1, (0.72, 0.62, 0.48), (0.95, 0.88, 0.76), (0.40, 0.34, 0.28)),
        new("salmon", "Salmon", 3, 4, (0.92, 0.50, 0.42), (1.00, 0.78, 0.68), (0.60, 0.30, 0.30)),
        new("koi", "Koi", 3, 4, (1.00, 0.98, 0.96), (0.96, 0.40, 0.26), (0.96, 0.50, 0.30)),
        new("clownfish", "Clownfish", 3, 1, (0.98, 0.52, 0.18), (1.00, 1.00, 1.00), (0.15, 0.12, 0.12)),
        new("pufferfish", "Pufferfish", 3, 1, (0.90, 0.82, 0.50), (1.00, 0.97, 0.85), (0.55, 0.45, 0.30)),
        new("angelfish", "Angelfish", 3, 3, (0.95, 0.92, 0.55), (1.00, 1.00, 0.85), (0.25, 0.25, 0.30)),
        new("swordtail", "Swordtail", 3, 0, (0.90, 0.30, 0.25), (1.00, 0.60, 0.50), (0.20, 0.20, 0.25)),
        new("snapper", "Red Snapper", 3, 4, (0.88, 0.28, 0.30), (1.00, 0.62, 0.60), (0.98, 0.50, 0.50)),
        new("swordfish", "Swordfish", 4, 2, (0.28, 0.38, 0.62), (0.75, 0.82, 0.92), (0.20, 0.26, 0.45)),
        new("lionfish", "Lionfish", 4, 3, (0.90, 0.40, 0.30), (1.00, 0.90, 0.85), (0.98, 0.95, 0.90)),
        new("moonfish", "Moonfish", 4, 3, (0.78, 0.80, 0.90), (0.95, 0.96, 1.00), (0.95, 0.50, 0.40)),
        new("eel", "Electric Eel", 4, 2, (0.26, 0.34, 0.44), (0.95, 0.90, 0.35), (1.00, 0.95, 0.40)),
        new("goldkoi", "Golden Koi", 5, 4, (1.00, 0.80, 0.22), (1.00, 0.95, 0.60), (1.00, 0.60, 0.15)),
        new("leviathan", "Rainbow Leviathan", 5, 2, (0.28, 0.60, 0.86), (0.45, 0.85, 0.95), (1.00, 0.55, 0.70)),
        new("fennefenfish", "Frost Gill", 5, 1, (0.62, 0.85, 1.00), (0.83, 0.93, 1.00), (0.37, 0.70, 1.00)),
    ];

    /// <summary>
    /// Rows within one outline share a width, but widths differ between outlines (12, 10, 16, 10
    /// and 14 columns). Each outline has one 'E' for the eye.
    /// </summary>
    public static readonly string[][] Templates =
    [
        // Torpedo.
        [
            "....FFF.....",
            "F..BBBBBBB..",
            "FFBBBBBBBEB.",
            "F.bbbbbbbbB.",
            ".....FF.....",
        ],
        // Round.
        [
            "....FF....",
            "...BBBB...",
            "F.BBBBBB..",
            "FFBBBBBEB.",
            "FFBBBBBBBB",
            "F.bbbbbbb.",
            "...bbbb...",
            "....FF....",
        ],
        // Flat.
        [
            "..FFFFFFFFFF....",
            "FBBBBBBBBBBBBEB.",
            "Fbbbbbbbbbbbbbbb",
            "..FFFFFFFF......",
        ],
        // Tall.
        [
            ".....F....",
            "....FF....",
            "...BBBB...",
            "F.BBBBBB..",
            "FFBBBBBEB.",
            "FFBBBBBBBB",
            "F.bbbbbb..",
            "...bbbb...",
            "....FF....",
            ".....F....",
        ],
        // Long.
        [
            ".....FFF......",
            "....BBBBBB....",
            "F.BBBBBBBBBB..",
            "FFBBBBBBBBBEB.",
            "FFbBBBBBBBBBBB",
            "F.bbbbbbbbbbb.",
            ".....FF.FF....",
        ],
    ];
}
