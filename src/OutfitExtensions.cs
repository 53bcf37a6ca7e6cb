/*
 * Describes every pet outfit as data: C# extension members on the Outfit enum give its title,
 * slot, coin price, rarity, deluxe and anime flags and pixel art, and static arrays split the
 * whole enum into photo-booth groups. Rarity is derived rather than stored: a fixed event rarity
 * wins, and otherwise the price picks a tier, so editing a price can move an outfit into another
 * tier. Each Art entry bundles its rows with a pixel size, an anchor and a horizontal shift, and
 * IconRows reuses those same rows. ColorFor turns each character of a row into a colour, handling
 * outfit and event keys itself and handing every other key to the pixel-icon palette. No property
 * caches its result; each grouped property rebuilds its array from Enum.GetValues on every read.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace FenneFen;

/// <summary>Gameplay/display extras merged onto <see cref="Outfit"/>.</summary>
public static partial class OutfitExtensions
{
    /// <summary>
    /// Four palette keys: N, Q and n each have a case in ColorFor below (for example n is hex
    /// 2F3A5E), while K has no case there and takes its colour from PixelIconExtensions.ColorFor.
    /// </summary>
    public static readonly char[] DarkKeys = { 'K', 'N', 'Q', 'n' };
    /// <summary>
    /// Parses in the opposite direction from RawValue, and both directions go through PortKit; the
    /// return type is nullable, so a caller must handle null before using the result.
    /// </summary>
    public static Outfit? FromRaw(string raw) => PortKit.FromRawName<Outfit>(raw);

    // grouped views (photo-booth sections)
    public static Outfit[] AllCases => Enum.GetValues<Outfit>();
    /// <summary>
    /// Shop stock is every outfit that is neither deluxe nor event, and because IsDeluxe also
    /// covers anime outfits, those are kept out as well. Each read calls AllCases, which gets a
    /// fresh array from Enum.GetValues, then filters it, so every access allocates anew. The order
    /// follows Enum.GetValues, which sorts by underlying value.
    /// </summary>
    public static Outfit[] ShopCases => AllCases
        .Where(o => !o.IsDeluxe && !o.IsEvent)
        .ToArray();
    /// <summary>
    /// Selects on IsEvent alone; the ShopCases filter rejects these same outfits, so an event
    /// outfit never appears in the shop group.
    /// </summary>
    public static Outfit[] EventCases => AllCases
        .Where(o => o.IsEvent)
        .ToArray();
    /// <summary>
    /// Anime outfits also count as deluxe through IsDeluxe, so this filter drops them to keep them
    /// only in AnimeCases. What remains is exactly the five outfits named in IsDeluxe: GemCrown,
    /// StarWizardHat, GlowHalo, PrismShades and AuroraScarf.
    /// </summary>
    public static Outfit[] DeluxeCases => AllCases
        .Where(o => o.IsDeluxe && !o.IsAnime)
        .ToArray();
    /// <summary>
    /// The five IsAnime outfits; since each of them is also deluxe, none of them reaches ShopCases.
    /// </summary>
    public static Outfit[] AnimeCases => AllCases
        .Where(o => o.IsAnime)
        .ToArray();

    /// <summary>
    /// C# 14 extension block: the members inside read as properties on any Outfit value, for
    /// example outfit.Price or Outfit.FoxMask.IsAnime, with outfit naming the receiver.
    /// </summary>
    extension(Outfit outfit)
    {
        // The string form of the case comes from PortKit; Id below returns this same string, so
        // the two cannot drift apart.
        public string RawValue => PortKit.RawName(outfit);
        // Alias of RawValue, returning the identical PortKit string.
        public string Id => outfit.RawValue;

        // The pattern's or combinators bind inside the is pattern before || applies, so the result
        // is true for the five listed outfits or for any IsAnime outfit. None of these ten outfits
        // has an arm in Price, so each prices at 0, and with no event rarity either, each reads as
        // Common through Rarity.
        public bool IsDeluxe => outfit is Outfit.GemCrown
            or Outfit.StarWizardHat or Outfit.GlowHalo or Outfit.PrismShades or Outfit.AuroraScarf
            || outfit.IsAnime;
        // This list alone decides the anime group, and through IsDeluxe it also marks these
        // outfits deluxe. SpiritWisps has no named arm in Art, so it takes the fallback entry at
        // the end of that switch.
        public bool IsAnime => outfit is Outfit.CatEarHeadphones or Outfit.SakuraHairpin
            or Outfit.FoxMask or Outfit.NinjaHeadband or Outfit.SpiritWisps;

        public bool IsEvent => outfit.EventRarity is not null;

        /// <summary>Event-exclusive outfits carry a fixed commemorative rarity.</summary>
        public Rarity? EventRarity => outfit switch
        {
            Outfit.PaperCrown or Outfit.BalloonPair or Outfit.PartyBlower or Outfit.MidnightPartyHat => Rarity.Common,
            Outfit.ConfettiShower or Outfit.CountdownGoggles or Outfit.MidnightMask or Outfit.StarBunting => Rarity.Rare,
            Outfit.GlitterTopHat or Outfit.MidnightTiara or Outfit.MidnightClock => Rarity.Epic,
            Outfit.FireworkCrown or Outfit.NightSkyCrown => Rarity.Legendary,
            _ => null
        };

        // Every outfit maps to a fixed display name. The discard arm returns "Night Sky Crown",
        // which serves NightSkyCrown and would also label any enum value without its own arm, so a
        // new outfit needs an explicit line here or it shows under that name.
        public string Title => outfit switch
        {
            Outfit.Flower => "Flower",
            Outfit.Sprout => "Sprout",
            Outfit.Beanie => "Beanie",
            Outfit.Bow => "Bow",
            Outfit.PartyHat => "Party Hat",
            Outfit.Cap => "Ball Cap",
            Outfit.BunnyEars => "Bunny Ears",
            Outfit.Beret => "Beret",
            Outfit.Headphones => "Headphones",
            Outfit.ChefHat => "Chef Hat",
            Outfit.CowboyHat => "Cowboy Hat",
            Outfit.PropellerCap => "Propeller Cap",
            Outfit.TopHat => "Top Hat",
            Outfit.PirateHat => "Pirate Hat",
            Outfit.VikingHelmet => "Viking Helmet",
            Outfit.WizardHat => "Wizard Hat",
            Outfit.GraduationCap => "Graduation Cap",
            Outfit.Halo => "Halo",
            Outfit.JesterHat => "Jester Hat",
            Outfit.Antlers => "Antlers",
            Outfit.UnicornHorn => "Unicorn Horn",
            Outfit.Crown => "Crown",
            Outfit.FlameCrown => "Flame Crown",
            Outfit.CosmicCrown => "Cosmic Crown",
            Outfit.DragonHelm => "Dragon Helm",
            Outfit.GemCrown => "Gem Crown",
            Outfit.StarWizardHat => "Star Wizard Hat",
            Outfit.GlowHalo => "Glow Halo",
            Outfit.PrismShades => "Prism Shades",
            Outfit.CatEarHeadphones => "Cat-Ear Headphones",
            Outfit.SakuraHairpin => "Sakura Hairpin",
            Outfit.FoxMask => "Fox Mask",
            Outfit.NinjaHeadband => "Ninja Headband",
            Outfit.SpiritWisps => "Spirit Wisps",
            Outfit.AuroraScarf => "Aurora Scarf",
            Outfit.ClownNose => "Clown Nose",
            Outfit.Mustache => "Mustache",
            Outfit.NerdGlasses => "Nerd Glasses",
            Outfit.Scarf => "Scarf",
            Outfit.Sunglasses => "Sunglasses",
            Outfit.HeartGlasses => "Heart Glasses",
            Outfit.BanditMask => "Bandit Mask",
            Outfit.Monocle => "Monocle",
            Outfit.GoldChain => "Gold Chain",
            Outfit.StarShades => "Star Shades",
            Outfit.VrVisor => "VR Visor",
            Outfit.DiamondShades => "Diamond Shades",
            Outfit.StarlightMask => "Starlight Mask",
            Outfit.PaperCrown => "Paper Crown",
            Outfit.BalloonPair => "Balloon Pair",
            Outfit.PartyBlower => "Party Blower",
            Outfit.MidnightPartyHat => "Midnight Party Hat",
            Outfit.ConfettiShower => "Confetti Shower",
            Outfit.CountdownGoggles => "Countdown Goggles",
            Outfit.MidnightMask => "Midnight Mask",
            Outfit.GlitterTopHat => "Glitter Top Hat",
            Outfit.MidnightTiara => "Midnight Tiara",
            Outfit.FireworkCrown => "Firework Crown",
            Outfit.StarBunting => "Star Bunting",
            Outfit.MidnightClock => "Midnight Clock",
            _ => "Night Sky Crown"
        };

        /// <summary>Which spot the outfit wears: head hats or face accessories.</summary>
        public OutfitSlot Slot => outfit switch
        {
            Outfit.ClownNose or Outfit.Mustache or Outfit.NerdGlasses or Outfit.Scarf or Outfit.Sunglasses
                or Outfit.HeartGlasses or Outfit.BanditMask or Outfit.Monocle or Outfit.GoldChain
                or Outfit.StarShades or Outfit.VrVisor or Outfit.DiamondShades or Outfit.StarlightMask
                or Outfit.PrismShades or Outfit.AuroraScarf or Outfit.PartyBlower or Outfit.CountdownGoggles
                or Outfit.MidnightMask or Outfit.StarBunting => OutfitSlot.Face,
            _ => OutfitSlot.Head
        };

        /// <summary>Arcade coin price in the shop. Outfits without a price read as 0.</summary>
        public int Price => outfit switch
        {
            Outfit.Flower => 40,
            Outfit.Sprout => 50,
            Outfit.Beanie or Outfit.ClownNose => 60,
            Outfit.Bow or Outfit.Mustache => 70,
            Outfit.PartyHat or Outfit.NerdGlasses => 90,
            Outfit.Scarf => 100,
            Outfit.Cap => 120,
            Outfit.BunnyEars => 140,
            Outfit.Sunglasses => 300,
            Outfit.Beret => 350,
            Outfit.HeartGlasses or Outfit.BanditMask => 400,
            Outfit.Headphones => 450,
            Outfit.ChefHat => 500,
            Outfit.Monocle => 550,
            Outfit.CowboyHat or Outfit.PropellerCap => 600,
            Outfit.GoldChain => 650,
            Outfit.TopHat => 700,
            Outfit.PirateHat => 750,
            Outfit.VikingHelmet => 800,
            Outfit.WizardHat => 1500,
            Outfit.GraduationCap => 1600,
            Outfit.StarShades => 1800,
            Outfit.Halo => 2000,
            Outfit.JesterHat => 2200,
            Outfit.Antlers => 2400,
            Outfit.VrVisor => 2800,
            Outfit.UnicornHorn => 6_500,
            Outfit.Crown => 8000,
            Outfit.DiamondShades => 9000,
            Outfit.FlameCrown => 11_000,
            Outfit.CosmicCrown => 25_000,
            Outfit.StarlightMask => 32_000,
            Outfit.DragonHelm => 45_000,
            _ => 0
        };

        // An event rarity, when EventRarity gives one, wins over price; otherwise Price picks the
        // first band it falls under, and each bound is exclusive. Sunglasses at 300 fails < 250
        // and passes < 1000, so it is Rare; a price of exactly 1000 is Epic; CosmicCrown at 25_000
        // passes no bound and is Mythic. Outfits without a price read 0 and land in Common, while
        // FireworkCrown, also priced 0, is Legendary through its event rarity.
        public Rarity Rarity => outfit.EventRarity
            ?? (outfit.Price switch
            {
                < 250 => Rarity.Common,
                < 1000 => Rarity.Rare,
                < 5000 => Rarity.Epic,
                < 20_000 => Rarity.Legendary,
                _ => Rarity.Mythic
            });

        // Five priced outfits; this flag is independent of IsDeluxe and of Rarity, whose price
        // bands put them at Epic (Antlers 2400, StarShades 1800), Legendary (UnicornHorn 6_500,
        // FlameCrown 11_000) and Mythic (StarlightMask 32_000). None of them is deluxe, so they
        // stay in ShopCases unless IsEvent marks them.
        public bool IsPremiumOnly => outfit is Outfit.Antlers or Outfit.UnicornHorn
            or Outfit.FlameCrown or Outfit.StarShades or Outfit.StarlightMask;

        /// <summary>Icon rows: the same rows the outfit's art uses.</summary>
        public string[] IconRows => outfit.Art.Rows;

        // Single source of art: each entry carries its rows, pixel size, anchor and horizontal shift.
        public (string[] Rows, int Size, OutfitAnchor Anchor, int XShift) Art => outfit switch
        {
            Outfit.PartyHat => (new[] { "..WW..", "..PP..", ".PYPP.", ".PPYP.", "PYPPPY" },
                6, OutfitAnchor.Top, -1),
            Outfit.TopHat => (new[] { "..KKKKKK..", "..KKKKKK..", "..KKKKKK..", "..RRRRRR..", "KKKKKKKKKK" },
                4, OutfitAnchor.Top, -1),
            Outfit.Crown => (new[] { "Y..YY..Y", "YY.YY.YY", "YYYYYYYY", "YYRYYRYY" },
                5, OutfitAnchor.Top, -1),
            Outfit.WizardHat => (new[] { "......B...", ".....BB...", "....BBBB..", "....BYBB..", "...BBBBYB.", "...BBBBBB.", "BBBBBBBBBB" },
                4, OutfitAnchor.Top, -1),
            Outfit.Beanie => (new[] { "....RR....", "..RRRRRR..", ".RRRRRRRR.", ".WWWWWWWW." },
                4, OutfitAnchor.Top, -1),
            Outfit.CowboyHat => (new[] { "....OOOO....", "...OOOOOO...", "...okkkko...", "OOOOOOOOOOOO" },
                3, OutfitAnchor.Top, -1),
            Outfit.BunnyEars => (new[] { ".WW....WW.", ".WP....PW.", ".WP....PW.", ".WP....PW.", ".WW....WW." },
                4, OutfitAnchor.Top, -1),
            Outfit.Halo => (new[] { ".YYYYYY.", "Y......Y", ".YYYYYY.", "........" },
                5, OutfitAnchor.Top, -1),
            Outfit.Headphones => (new[] { "...KKKKKKKK...", "..K........K..", ".K..........K.",
                "RR..........RR", "RR..........RR", "RR..........RR" },
                2, OutfitAnchor.Top, 3),
            Outfit.Flower => (new[] { ".P..", "PYP.", ".Pg.", "..g." },
                11, OutfitAnchor.Top, 1),
            Outfit.Sprout => (new[] { "gg.gg", ".ggg.", "..g..", "..g.." },
                6, OutfitAnchor.Top, -1),
            Outfit.Bow => (new[] { "PP.PP", "PPpPP", "PP.PP" },
                3, OutfitAnchor.Top, 0),
            Outfit.Cap => (new[] { "...RRRRRR.....", "..RRRRWRRR....", "..RRRRRRRRRRRR" },
                2, OutfitAnchor.Top, 0),
            Outfit.Beret => (new[] { "....NN.....", ".NNNNNNNN..",
                "NNNNNNNNNNN" },
                4, OutfitAnchor.Top, -1),
            Outfit.ChefHat => (new[] { "..WW..WW..", ".WWWWWWWWG", ".WWWWWWWWG", "..WWWWWWG.", "..GGGGGGG." },
                3, OutfitAnchor.Top, -1),
            Outfit.PropellerCap => (new[] { "RRRR.BBBB.", "....K.....", "...YYBB...", "..YYYBBB..", ".YYYYBBBB." },
                4, OutfitAnchor.Top, -1),
            Outfit.PirateHat => (new[] { "...KKKKKK...", "..KKKWWKKK..", ".KKKKWWKKKK.", "KKKKKKKKKKKK", "YYYYYYYYYYYY" },
                3, OutfitAnchor.Top, -1),
            Outfit.VikingHelmet => (new[] { "J............J", "JJ..........JJ", ".JJ.MMMMMM.JJ.",
                "..JMMMMMMMMJ..", "..UUUUUUUUUU.." },
                2, OutfitAnchor.Top, -1),
            Outfit.GraduationCap => (new[] { "KKKKKKKKKKKK", "..KKKKKKKK.Y", "...KKKKKK..Y", "...KKKKKK..Y" },
                3, OutfitAnchor.Top, -1),
            Outfit.JesterHat => (new[] { "Y..........Y", "RR........BB", ".RRR....BBB.", "..RRRRBBBB..", "..RRRRBBBB.." },
                3, OutfitAnchor.Top, -1),
            Outfit.Antlers => (new[] { "o.o......o.o", "oo.o....o.oo", ".ooo....ooo.", "..oo....oo..", "...o....o..." },
                3, OutfitAnchor.Top, -1),
            Outfit.UnicornHorn => (new[] { "..Y..", "..W..", ".YY..", ".WW..", ".YYY.", ".WWW.", "YYYYY" },
                6, OutfitAnchor.Top, -1),
            Outfit.FlameCrown => (new[] { "..O...R...O.", ".ORO.ROR.ORO", "ROORROORROOR", "YYYYYYYYYYYY", "YRYYYRRYYYRY" },
                3, OutfitAnchor.Top, -1),
            Outfit.CosmicCrown => (new[] { "I....H....I.", "V..V.VV.V..V", "VV.VVVVVV.VV", "VVVVVVVVVVVV", "VIVVHVVHVVIV" },
                3, OutfitAnchor.Top, -1),
            Outfit.DragonHelm => (new[] { "J............J", "JJ..........JJ", ".JZ.gggggg.ZJ.",
                "..ZZggggggZZ..", "..ZgRggggRgZ..", ".ZZZZZZZZZZZZ." },
                2, OutfitAnchor.Top, -1),
            Outfit.Sunglasses => (new[] { "KKKKKKKKKKKK", ".KWKK..KWKK.", "..KK....KK.." },
                3, OutfitAnchor.Eyes, 2),
            Outfit.HeartGlasses => (new[] { "PP.PP..PP.PP", "PPPPPPPPPPPP", ".PPP....PPP.", "..P......P.." },
                3, OutfitAnchor.Eyes, 2),
            Outfit.Mustache => (new[] { ".KKKK.", "KK..KK" },
                6, OutfitAnchor.Top, 5),
            Outfit.Scarf => (new[] { "RRWWRRWWRRWW", "RR..........", "WW.........." },
                3, OutfitAnchor.Bottom, 1),
            Outfit.ClownNose => (new[] { "RR", "RR" },
                8, OutfitAnchor.Eyes, 2),
            Outfit.NerdGlasses => (new[] { "KKKKKKKKKKKK", "K....KK....K", "K....KK....K", "KKKKKKKKKKKK" },
                3, OutfitAnchor.Eyes, 2),
            Outfit.BanditMask => (new[] { ".KKKKKKKKKKKK.", "KK..KKKKKK..KK", "KK..KKKKKK..KK", ".KKKKKKKKKKKK." },
                2, OutfitAnchor.Eyes, 2),
            Outfit.Monocle => (new[] { "YYYY.", "Y..Y.", "Y..Y.", "YYYY.", "...Y.", "....Y" },
                11, OutfitAnchor.Eyes, 4),
            Outfit.GoldChain => (new[] { "Y........Y", ".YY....YY.", "...YYYY...", "....UU...." },
                4, OutfitAnchor.Bottom, 1),
            Outfit.StarShades => (new[] { "..Y......Y..", "YYYYYYYYYYYY", ".YYYY..YYYY.", "..YY....YY.." },
                3, OutfitAnchor.Eyes, 2),
            Outfit.VrVisor => (new[] { "NNNNNNNNNNNN", "NHHHHHHHHHHN", "NHIHHHHHHIHN", "NNNNNNNNNNNN" },
                3, OutfitAnchor.Eyes, 2),
            Outfit.DiamondShades => (new[] { "MMMMMMMMMMMM", ".IHWI..IHWI.", "..HI....HI.." },
                3, OutfitAnchor.Eyes, 2),
            Outfit.StarlightMask => (new[] { ".VVVVVVVVVVVV.", "VVHHVVVVVVHHVV", "VIHHVVVIVVHHIV", ".VVVVVVVVVVVV.", "..I........I.." },
                2, OutfitAnchor.Eyes, 3),
            Outfit.GemCrown => (new[] { ".W........W.", "Y...YRRY...Y", "YY.YYRRYY.YY", "YYYYYYYYYYYY", "YEYYtYYtYYEY", "YYYYYYYYYYYY" },
                3, OutfitAnchor.Top, -1),
            Outfit.StarWizardHat => (new[] { ".......Q....", "......QQ....", ".....QYQQ...", "....QQQQQ...", "...QQQQYQQ..", "..QYQQQQQQ..", "YYYYYYYYYYYY" },
                3, OutfitAnchor.Top, -1),
            Outfit.GlowHalo => (new[] { "W..........W", "..LLLLLLLL..", ".LY......YL.", "..LLLLLLLL..", "............" },
                3, OutfitAnchor.Top, -1),
            Outfit.PrismShades => (new[] { "MMMMMMMMMMMM", ".ROYg..gtVP.", "..OY....tV.." },
                3, OutfitAnchor.Eyes, 2),
            Outfit.AuroraScarf => (new[] { "EEHWHttVVWPP", "EH..........", "Ht..........", "tV.........." },
                3, OutfitAnchor.Bottom, 2),
            Outfit.CatEarHeadphones => (new[] { "..s........s..", ".sSs......sSs.", "..ssssssssss..", ".s..........s.",
                "ss..........ss", "sS..........Ss", "ss..........ss" },
                2, OutfitAnchor.Top, 3),
            Outfit.SakuraHairpin => (new[] { "..S.S.", ".SSsSS", "MMSSS." },
                9, OutfitAnchor.Top, 1),
            Outfit.FoxMask => (new[] { "R.....R", "MR...RM", "MWMMMWM", "MWWRWWM", "MRWWWRM", ".MWWWM.", "..MKM.." },
                0, OutfitAnchor.Top, 1),
            Outfit.NinjaHeadband => (new[] { ".....MMMMM......", "NNNNNMWGGMNNNNN.", ".....MMMMM....NN", "...............N" },
                2, OutfitAnchor.Top, 2),
            Outfit.PaperCrown => (new[] { "u...uu...u", "yu.yyyy.uy", "yyyyyyyyyy", "ydyyhyyfyy" },
                4, OutfitAnchor.Top, -1),
            Outfit.BalloonPair => (new[] { "....hh.", "...hWhh", "...hhhh", ".dd.hh.", "dWdd.m.", "dddd.m.", ".dd.m..", "..mm...", "..m...." },
                11, OutfitAnchor.Top, 0),
            Outfit.PartyBlower => (new[] { "......hh.", "edhdhd..h", "......hh." },
                9, OutfitAnchor.Eyes, 4),
            Outfit.ConfettiShower => (new[] { "..d.......y....h..", "f.....h.......j..d", "...j.....d........", ".y..............f.",
                "h................j", ".d..............y." },
                0, OutfitAnchor.Top, 0),
            Outfit.CountdownGoggles => (new[] { ".vuuv....vuuv.", "ku..uvvvvu..uk", "ku..u....u..uk", ".vuuv....vuuv." },
                2, OutfitAnchor.Eyes, 2),
            Outfit.FireworkCrown => (new[] { "j...y..y...j", "..j..WW..j..", ".y..jWWj..y.", "...u.uu.u...", "u..uuuuuu..u",
                "uuuuuuuuuuuu", "uxuujuujuuxu" },
                3, OutfitAnchor.Top, -1),
            Outfit.StarBunting => (new[] { "vvvvvvvvvvvvvvvv", "nnnn..uuuu..nnnn", "nyyn..uWWu..nyyn", ".nn....uu....nn." },
                1, OutfitAnchor.Bottom, 2),
            Outfit.MidnightPartyHat => (new[] { "...yy...", "...yy...", "...nn...", "..nnnn..", "..zzzz..", ".nnnnnn.", ".zzzzzz.",
                "nnnnnnnn" },
                5, OutfitAnchor.Top, 0),
            Outfit.MidnightMask => (new[] { "y.unnn..nnnu.y", "un..nnnnnn..nu", "nn..nnnnnn..nn",
                ".nnnnnyynnnnn." },
                2, OutfitAnchor.Eyes, 2),
            Outfit.GlitterTopHat => (new[] { ".y......W.", "..nnnnnn..", "..nWnnzn..", "..nnznnW..", "..uyuyuy..", "nnnnnnnnnn" },
                4, OutfitAnchor.Top, -1),
            Outfit.MidnightTiara => (new[] { ".....yy.....", "....yWWy....", "..z..yy..z..", ".mhm.mm.mhm.", "mzzzzzzzzzzm",
                ".mmmmmmmmmm." },
                3, OutfitAnchor.Top, -1),
            Outfit.MidnightClock => (new[] { ".vv....vv.", "..vuuuuv..", ".uWWnnWWu.", "uWWWnnWWWu", "uWWWWWWWWu", ".uWWWWWWu.", "..uuuuuu.." },
                4, OutfitAnchor.Top, -1),
            Outfit.NightSkyCrown => (new[] { "y....yy....y", "u...yWWy...u", "nu...yy...un", "nnu..nn..unn",
                "nnnnnnnnnnnn", "nnynnyynnynn", "uuuuuuuuuuuu" },
                3, OutfitAnchor.Top, -1),
            _ => (new[] { "..H...............", ".HH.............H.", "HIIH...........HH.", "HIIH..........HIIH",
                ".HH...........HIIH", "...............HH." },
                0, OutfitAnchor.Top, -2)
        };
    }

    /// <summary>Rim color used in dark mode; transparent otherwise.</summary>
    public static Color DarkRim => Arcade.IsDark ? ColorExtensions.Hex(0x7F94AA) : Colors.Transparent;

    /// <summary>Pixel-outfit keys → colors; unknown keys fall back to the pixel-icon palette.</summary>
    public static Color? ColorFor(char key) => key switch
    {
        'B' => ColorExtensions.Rgb(0.27, 0.50, 0.78),
        'o' => ColorExtensions.Rgb(0.55, 0.32, 0.16),
        'k' => ColorExtensions.Rgb(0.30, 0.18, 0.10),
        'g' => ColorExtensions.Rgb(0.36, 0.70, 0.36),
        'V' => ColorExtensions.Rgb(0.52, 0.34, 0.82),
        'N' => ColorExtensions.Rgb(0.18, 0.22, 0.40),
        'M' => ColorExtensions.Rgb(0.72, 0.75, 0.80),
        'U' => ColorExtensions.Rgb(0.78, 0.52, 0.18),
        'H' => ColorExtensions.Rgb(0.45, 0.90, 1.00),
        'I' => ColorExtensions.Rgb(0.85, 0.96, 1.00),
        'Z' => ColorExtensions.Rgb(0.16, 0.42, 0.24),
        'J' => ColorExtensions.Rgb(0.93, 0.88, 0.74),
        'E' => ColorExtensions.Rgb(0.20, 0.78, 0.50),
        'Q' => ColorExtensions.Rgb(0.30, 0.18, 0.55),
        'L' => ColorExtensions.Rgb(1.00, 0.96, 0.70),
        'S' => ColorExtensions.Rgb(1.00, 0.74, 0.84),
        's' => ColorExtensions.Rgb(0.89, 0.36, 0.55),
        // Event palette: c/d/e/f/h/i/j/m/n/u/v/x/y/z
        'c' => ColorExtensions.Hex(0xFFF3D6), 'd' => ColorExtensions.Hex(0xE89AAF), 'e' => ColorExtensions.Hex(0xB4506E), 'f' => ColorExtensions.Hex(0x93C29B),
        'h' => ColorExtensions.Hex(0x9DC1E6),
        'i' => ColorExtensions.Hex(0x5A79A8), 'j' => ColorExtensions.Hex(0xC4B0E8), 'm' => ColorExtensions.Hex(0x8D98A8), 'n' => ColorExtensions.Hex(0x2F3A5E),
        'u' => ColorExtensions.Hex(0xE0B24A), 'v' => ColorExtensions.Hex(0xA97C22), 'x' => ColorExtensions.Hex(0xC2434F), 'y' => ColorExtensions.Hex(0xF6DC8A), 'z' => ColorExtensions.Hex(0xDCE2EA),
        _ => PixelIconExtensions.ColorFor(key)
    };
}
