/*
 * Builds the skin catalogue for a virtual pet app from one private lookup table and a few fixed
 * skin lists. The private Spec switch supplies each skin's species, price and premium flag.
 * Rarity, title and palette are derived from those values or from per-skin overrides, and skins
 * without an override use their species' values. The catalogue lists are rebuilt by filtering
 * every enum value on each access, except Starters, which is worked out once when the type is
 * initialised.
 */
namespace FenneFen;

public static partial class SkinExtensions
{
    /// <summary>
    /// The raw name comes from PortKit.RawName, and Id returns that same string, so the two always
    /// match.
    /// </summary>
    extension(Skin skin)
    {
        public string RawValue => PortKit.RawName(skin);

        public string Id => skin.RawValue;
    }

    public static Skin? FromRaw(string raw) => PortKit.FromRawName<Skin>(raw);
    /// <summary>
    /// Enum.GetValues creates a new array on each call, ordered by underlying value, and that order
    /// carries through to every filtered list below and to which skin Starter finds first.
    /// </summary>
    public static Skin[] AllCases => Enum.GetValues<Skin>();
    public static Skin[] Starters => StarterSkins;

    /// <summary>
    /// IsDeluxe is also true for every anime skin, so anime skins are left out of the shop along
    /// with the deluxe ones; skins whose species is not drawn are left out too.
    /// </summary>
    public static Skin[] ShopCases =>
        AllCases.Where(s => s.Species.IsDrawn && !s.IsDeluxe).ToArray();
    /// <summary>
    /// Taking anime skins out of the deluxe set leaves only the ten skins named in the first part
    /// of IsDeluxe.
    /// </summary>
    public static Skin[] DeluxeCases => AllCases.Where(s => s.IsDeluxe && !s.IsAnime).ToArray();
    public static Skin[] AnimeCases => AllCases.Where(s => s.IsAnime).ToArray();
    /// <summary>
    /// Launch exclusives are taken out here and listed only in LaunchExclusives, so the two lists
    /// never share a skin.
    /// </summary>
    public static Skin[] EventCases =>
        AllCases.Where(s => s.IsEvent && !s.IsLaunchExclusive).ToArray();
    public static Skin[] LaunchExclusives =>
        AllCases.Where(s => s.IsLaunchExclusive).ToArray();

    /// <summary>
    /// Returns the first skin in AllCases order that belongs to the species and passes IsStarter.
    /// If no skin matches, it returns Skin.Classic rather than null. For example, NeonCat is a Cat
    /// skin with price 0, but it is deluxe, so only plain Cat can be the Cat starter.
    /// </summary>
    public static Skin Starter(Species species)
    {
        foreach (var c in AllCases)
            if (c.Species == species && c.IsStarter) return c;
        return Skin.Classic;
    }

    // species, price, premiumOnly
    private static (Species species, int price, bool premium) Spec(Skin skin) => skin switch
    {
        Skin.Cat           => (Species.Cat, 0, false),
        Skin.Dog           => (Species.Dog, 0, false),
        Skin.Bunny         => (Species.Bunny, 0, false),
        Skin.Classic       => (Species.Axolotl, 0, false),
        Skin.SkyBlue       => (Species.Axolotl, 150, true),
        Skin.Goldie        => (Species.Axolotl, 600, true),
        Skin.Nova          => (Species.Axolotl, 12000, true),
        Skin.Aurora        => (Species.Axolotl, 28000, true),
        Skin.Hamster       => (Species.Hamster, 120, false),
        Skin.Mouse         => (Species.Mouse, 150, false),
        Skin.Chick         => (Species.Chick, 200, false),
        Skin.Duck          => (Species.Duck, 180, true),
        Skin.Frog          => (Species.Frog, 220, true),
        Skin.Pig           => (Species.Pig, 240, true),
        Skin.Sheep         => (Species.Sheep, 400, true),
        Skin.Hedgehog      => (Species.Hedgehog, 450, false),
        Skin.Turtle        => (Species.Turtle, 500, false),
        Skin.Cow           => (Species.Cow, 550, true),
        Skin.Bear          => (Species.Bear, 650, true),
        Skin.Penguin       => (Species.Penguin, 700, true),
        Skin.Owl           => (Species.Owl, 800, true),
        Skin.Seal          => (Species.Seal, 900, false),
        Skin.Fox           => (Species.Fox, 1200, false),
        Skin.Raccoon       => (Species.Raccoon, 1500, true),
        Skin.Koala         => (Species.Koala, 1800, true),
        Skin.Parrot        => (Species.Parrot, 2200, true),
        Skin.Panda         => (Species.Panda, 2500, false),
        Skin.RedPanda      => (Species.RedPanda, 3000, true),
        Skin.Monkey        => (Species.Monkey, 3500, true),
        Skin.Sloth         => (Species.Sloth, 6000, false),
        Skin.Elephant      => (Species.Elephant, 8000, true),
        Skin.Giraffe       => (Species.Giraffe, 9000, true),
        Skin.Shark         => (Species.Shark, 10000, true),
        Skin.Tiger         => (Species.Tiger, 13000, false),
        Skin.Lion          => (Species.Lion, 15000, true),
        Skin.Whale         => (Species.Whale, 20000, false),
        Skin.Dino          => (Species.Dino, 24000, true),
        Skin.Dragon        => (Species.Dragon, 32000, true),
        Skin.Unicorn       => (Species.Unicorn, 40000, true),
        Skin.GalaxyAxolotl => (Species.Axolotl, 0, false),
        Skin.NeonCat       => (Species.Cat, 0, false),
        Skin.CrystalPenguin => (Species.Penguin, 0, false),
        Skin.GoldenDragon  => (Species.Dragon, 0, false),
        Skin.RainbowUnicorn => (Species.Unicorn, 0, false),
        Skin.GhostBunny    => (Species.Bunny, 0, false),
        Skin.GlitchFox     => (Species.Fox, 0, false),
        Skin.IceCreamBear  => (Species.Bear, 0, false),
        Skin.MagmaTurtle   => (Species.Turtle, 0, false),
        Skin.PorcelainOwl  => (Species.Owl, 0, false),
        Skin.NinjaFox      => (Species.Fox, 0, false),
        Skin.MagicalGirlBunny => (Species.Bunny, 0, false),
        Skin.SamuraiCat    => (Species.Cat, 0, false),
        Skin.MechaPilotDog => (Species.Dog, 0, false),
        Skin.SpiritKitsune => (Species.Fox, 0, false),
        Skin.ShonenHeroHamster => (Species.Hamster, 0, false),
        Skin.IdolChick     => (Species.Chick, 0, false),
        Skin.CloudDragon   => (Species.Dragon, 0, false),
        Skin.OniTiger      => (Species.Tiger, 0, false),
        Skin.TricksterRaccoon => (Species.Raccoon, 0, false),

        Skin.ConfettiPup    => (Species.ConfettiPup, 0, false),
        Skin.BalloonMouse   => (Species.BalloonMouse, 0, false),
        Skin.FireworkOwl    => (Species.FireworkOwl, 0, false),
        Skin.RisingPhoenix  => (Species.RisingPhoenix, 0, false),
        Skin.SparklerCat    => (Species.SparklerCat, 0, false),
        Skin.CometFox       => (Species.CometFox, 0, false),
        Skin.FinaleDragon   => (Species.FinaleDragon, 0, false),
        Skin.StreamerDuck   => (Species.StreamerDuck, 0, false),
        Skin.StarlightWhale => (Species.StarlightWhale, 0, false),
        Skin.PartyHatHamster => (Species.PartyHatHamster, 0, false),
        Skin.GlitterBallBear => (Species.GlitterBallBear, 0, false),
        Skin.TopHatPenguin  => (Species.TopHatPenguin, 0, false),
        Skin.Blaze          => (Species.Blaze, 0, false),

        _                  => (Species.Shade, 0, false),
    };

    /// <summary>
    /// Each property here runs the Spec switch again, with no caching. A skin missing from Spec
    /// falls to the default arm, which gives species Shade, price 0 and not premium.
    /// </summary>
    extension(Skin skin)
    {
        public Species Species => Spec(skin).species;
        public int Price => Spec(skin).price;
        public bool IsPremiumOnly => Spec(skin).premium;
        // The trailing IsAnime check makes every anime skin count as deluxe as well.
        public bool IsDeluxe =>
            skin is Skin.GalaxyAxolotl or Skin.NeonCat or Skin.CrystalPenguin or Skin.GoldenDragon or Skin.RainbowUnicorn or Skin.GhostBunny or Skin.GlitchFox or Skin.IceCreamBear or Skin.MagmaTurtle or Skin.PorcelainOwl || skin.IsAnime;
        public bool IsAnime =>
            skin is Skin.NinjaFox or Skin.MagicalGirlBunny or Skin.SamuraiCat or Skin.MechaPilotDog or Skin.SpiritKitsune or Skin.ShonenHeroHamster or Skin.IdolChick or Skin.CloudDragon or Skin.OniTiger or Skin.TricksterRaccoon;
        // Launch exclusivity is decided only by species, so all skins of a launch species share
        // it.
        public bool IsLaunchExclusive => skin.Species.IsLaunchExclusive;
        // The launch-day critters and the two launch exclusives: every kind with a launch rarity.
        public bool IsEvent => skin.Species.LaunchRarity is not null;
        // Gives the badge text "Launch" for launch-exclusive skins and null for all others.
        public string? ExclusiveTitle => skin.IsLaunchExclusive ? "Launch" : null;
        public bool HasArt => skin.Species.IsDrawn || skin.IsEvent;

        // All three conditions must hold. Classic (Axolotl, price 0, not deluxe) passes if Axolotl
        // is a starter species. SkyBlue fails on its price of 150, and GalaxyAxolotl fails because
        // it is deluxe even though its price is 0.
        public bool IsStarter =>
            skin.Species.IsStarter && skin.Price == 0 && !skin.IsDeluxe;

        // Only the premium axolotl, deluxe and anime skins have their own titles. Every other
        // skin, including Classic and the event skins, shows its species' Name.
        public string Title => skin switch
        {
            Skin.SkyBlue => "Sky Blue Axolotl",
            Skin.Goldie  => "Golden Axolotl",
            Skin.Nova    => "Nova Axolotl",
            Skin.Aurora  => "Aurora Axolotl",
            Skin.GalaxyAxolotl => "Galaxy Axolotl",
            Skin.NeonCat => "Neon Cat",
            Skin.CrystalPenguin => "Crystal Penguin",
            Skin.GoldenDragon  => "Golden Dragon",
            Skin.RainbowUnicorn => "Rainbow Unicorn",
            Skin.GhostBunny    => "Ghost Bunny",
            Skin.GlitchFox     => "Pixel Glitch Fox",
            Skin.IceCreamBear  => "Ice Cream Bear",
            Skin.MagmaTurtle   => "Magma Turtle",
            Skin.PorcelainOwl  => "Porcelain Owl",
            Skin.NinjaFox      => "Ninja Fox",
            Skin.MagicalGirlBunny => "Magical Girl Bunny",
            Skin.SamuraiCat    => "Samurai Cat",
            Skin.MechaPilotDog => "Mecha Pilot Dog",
            Skin.SpiritKitsune => "Spirit Kitsune",
            Skin.ShonenHeroHamster => "Shonen Hero Hamster",
            Skin.IdolChick     => "Idol Chick",
            Skin.CloudDragon   => "Cloud Dragon",
            Skin.OniTiger      => "Oni Tiger",
            Skin.TricksterRaccoon => "Trickster Raccoon",
            _                  => skin.Species.Name,
        };

        // A species launch rarity, when present, takes priority. Otherwise price bands apply, each
        // with an exclusive upper bound: Goldie 600 gives Rare, Nova 12000 gives Legendary, and
        // Whale 20000 gives Mythic because it is not below 20000. Zero-priced deluxe and anime
        // skins get Common unless their species has a launch rarity.
        public Rarity Rarity =>
            skin.Species.LaunchRarity ?? (skin.Price switch
            {
                < 250  => FenneFen.Rarity.Common,
                < 1000 => FenneFen.Rarity.Rare,
                < 5000 => FenneFen.Rarity.Epic,
                < 20000 => FenneFen.Rarity.Legendary,
                _      => FenneFen.Rarity.Mythic,
            });

        // Goldie, Nova and Aurora build a new AxoPalette on every access, using their own colours
        // and the ground tables below. The other listed skins use shared AxoPalette members, and
        // every remaining skin inherits its species' palette.
        public AxoPalette Palette => skin switch
        {
            Skin.Classic => AxoPalette.Axo,
            Skin.SkyBlue => AxoPalette.Blue,
            Skin.Goldie  => new AxoPalette(
                ColorExtensions.Hex(0xFFE590), ColorExtensions.Hex(0xFFB3C7), ColorExtensions.Hex(0x9A7A1C),
                ColorExtensions.Hex(0xFFF4CC), ColorExtensions.Hex(0xC43D63), null, null, null, null, null, null, null,
                ColorExtensions.Hex(0x8A6410), ColorExtensions.Hex(0x5E440A), ColorExtensions.Hex(0xFFD866), null,
                GoldenGround, null),
            Skin.Nova    => new AxoPalette(
                ColorExtensions.Hex(0x2F3A86), ColorExtensions.Hex(0xB18CFF), ColorExtensions.Hex(0x12163A), ColorExtensions.Hex(0x45509E),
                ColorExtensions.Hex(0xE8E4FF), null, null, null, Avalonia.Media.Colors.White, null, null, null,
                ColorExtensions.Hex(0x5B45C9), ColorExtensions.Hex(0x3A2C8A), ColorExtensions.Hex(0xB9A2FF), null, NovaGround, null),
            Skin.Aurora  => new AxoPalette(
                ColorExtensions.Hex(0x7FE0D0), ColorExtensions.Hex(0xB18CFF), ColorExtensions.Hex(0x2C5E7A), ColorExtensions.Hex(0xD6FFF6),
                null, null, null, null, ColorExtensions.Hex(0xE9DEFF), null, null, null,
                ColorExtensions.Hex(0x1C7A80), ColorExtensions.Hex(0x12555A), ColorExtensions.Hex(0x7FE0D0), null, AuroraGround, null),
            Skin.GalaxyAxolotl => AxoPalette.Galaxy,
            Skin.NeonCat       => AxoPalette.Neon,
            Skin.CrystalPenguin => AxoPalette.Crystal,
            Skin.GoldenDragon  => AxoPalette.GoldLeaf,
            Skin.RainbowUnicorn => AxoPalette.Rainbow,
            Skin.GhostBunny    => AxoPalette.Ghost,
            Skin.GlitchFox     => AxoPalette.Glitch,
            Skin.IceCreamBear  => AxoPalette.IceCream,
            Skin.MagmaTurtle   => AxoPalette.Magma,
            Skin.PorcelainOwl  => AxoPalette.Porcelain,
            Skin.NinjaFox      => AxoPalette.Ninja,
            Skin.MagicalGirlBunny => AxoPalette.MagicalGirl,
            Skin.SamuraiCat    => AxoPalette.Samurai,
            Skin.MechaPilotDog => AxoPalette.MechaPilot,
            Skin.SpiritKitsune => AxoPalette.SpiritKitsune,
            Skin.ShonenHeroHamster => AxoPalette.ShonenHero,
            Skin.IdolChick     => AxoPalette.Idol,
            Skin.CloudDragon   => AxoPalette.CloudDragon,
            Skin.OniTiger      => AxoPalette.Oni,
            Skin.TricksterRaccoon => AxoPalette.Trickster,
            _                  => skin.Species.Palette,
        };

        // These shortcuts read through Palette on each call, so for Goldie, Nova and Aurora each
        // read builds a whole palette object.
        public Avalonia.Media.Color Body => skin.Palette.Body;
        public Avalonia.Media.Color Eye => skin.Palette.Eye;
        public Avalonia.Media.Color? Speckle => skin.Palette.Speckle;
    }

    /// <summary>
    /// Static initialisers run in the order they are written, so this one runs before the ground
    /// tables below are assigned. Starter only uses species, price and deluxe checks, so it never
    /// reads those tables; making Starter depend on Palette would hand the inline palettes null
    /// grounds at this point.
    /// </summary>
    private static readonly Skin[] StarterSkins = Species.Starters.Select(Starter).ToArray();

    /// <summary>
    /// Nine colour pairs used only by Goldie's inline palette.
    /// </summary>
    private static readonly CritterGround GoldenGround = new(
        new CritterGround.Pair(0xFBF7EC, 0x2A251A), new CritterGround.Pair(0xF0E8D4, 0x1E1A12), new CritterGround.Pair(0xDCCFB0, 0x4A4230), new CritterGround.Pair(0x2B2416, 0xF5EEDD), new CritterGround.Pair(0x6B604A, 0xC2B79E),
        new CritterGround.Pair(0x2B2416, 0x0E0B06), new CritterGround.Pair(0xFFFFFF, 0x3D3626), new CritterGround.Pair(0xDDD0B2, 0x14110B), new CritterGround.Pair(0xFBF7EC, 0x1C1810));
    /// <summary>
    /// Nine colour pairs used only by Nova's inline palette.
    /// </summary>
    private static readonly CritterGround NovaGround = new(
        new CritterGround.Pair(0xF7F5FD, 0x1A1730), new CritterGround.Pair(0xEAE6F8, 0x120F22), new CritterGround.Pair(0xCFC8EA, 0x37315A), new CritterGround.Pair(0x1E1A3A, 0xEEEBFA), new CritterGround.Pair(0x5F5880, 0xABA4CF),
        new CritterGround.Pair(0x1E1A3A, 0x07060F), new CritterGround.Pair(0xFFFFFF, 0x2B2747), new CritterGround.Pair(0xD3CCEC, 0x0D0B19), new CritterGround.Pair(0xF7F5FD, 0x120F22));
    /// <summary>
    /// Nine colour pairs used only by Aurora's inline palette.
    /// </summary>
    private static readonly CritterGround AuroraGround = new(
        new CritterGround.Pair(0xF3FAF8, 0x16302E), new CritterGround.Pair(0xE1F0EC, 0x0F2321), new CritterGround.Pair(0xC0DAD3, 0x2F4F4B), new CritterGround.Pair(0x132C2A, 0xE6F5F2), new CritterGround.Pair(0x4F6B67, 0x9CBDB7),
        new CritterGround.Pair(0x132C2A, 0x06100F), new CritterGround.Pair(0xFFFFFF, 0x274542), new CritterGround.Pair(0xC4DDD6, 0x0A1817), new CritterGround.Pair(0xF3FAF8, 0x0E201E));
}
