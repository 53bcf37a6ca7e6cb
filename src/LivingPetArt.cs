/*
 * Declares the building blocks of the pet's pixel art and wardrobe: cell palette slots, facial and
 * limb styles, icons, rarities, skins, species, deluxe art styles, and outfits with their anchors
 * and slots.
 */
namespace FenneFen;

/// <summary>
/// Backed by byte, so each value takes one byte and the type can hold at most 256 members; the 16
/// listed use values 0 to 15.
/// </summary>
public enum CellColor : byte
{
    Outline, Gill, Body, Belly, Eye, Mouth, Blush, Bump, Shine, Tear, Inner, Nose, Marking,
    Accent, AccentDeep, AccentLight
}

/// <summary>
/// The sprite draws the first ten; the names after Sad are the games' words for those drawings.
/// </summary>
public enum EyeStyle
{
    Open, Closed, Happy, Surprised, Squint, Dizzy, Angry, Hidden, Wink, Sad,
    Normal = Open, Dot = Open, Blink = Closed, HappyClosed = Happy, Sparkle = Happy, Sparkly = Happy,
    Wide = Surprised, Determined = Squint, Half = Squint, X = Dizzy, Scribble = Dizzy
}

public enum BrowStyle { None, Raised, Sad }

/// <summary>None is the resting flat line; the names after Frown are the games' words for these shapes.</summary>
public enum MouthStyle
{
    None, Smile, Small, Big, Wavy, Frown,
    Flat = None, Happy = Smile, O = Small, Oh = Small, HalfClosed = Small, Open = Big, Laugh = Big, Yawn = Big,
    Grit = Wavy
}

/// <summary>Down is the games' word for arms at rest.</summary>
public enum ArmStyle { Rest, Up, High, Down = Rest }

/// <summary>Plank, a flat landing, stands.</summary>
public enum LegStyle { Stand, Dangle, Plank = Stand }

public enum PixelIcon { Heart, SmallHeart, Star, Burst, Puff, Anger, Note, Sparkle, Tear }

/// <summary>
/// Ordered from least to most rare, Common 0 through Mythic 4, so a numeric comparison follows
/// rarity.
/// </summary>
public enum Rarity { Common, Rare, Epic, Legendary, Mythic }

/// <summary>
/// Skin and Species share many names but not values. Fox is 22 in Skin and 4 in Species, so a cast
/// between them lands on the wrong member, while matching by name keeps the animal. Only Cat, Dog
/// and Bunny line up, at 0 to 2.
/// </summary>
public enum Skin
{
    Cat, Dog, Bunny, Classic, SkyBlue, Goldie, Nova, Aurora, Hamster, Mouse, Chick, Duck, Frog,
    Pig, Sheep, Hedgehog, Turtle, Cow, Bear, Penguin, Owl, Seal, Fox, Raccoon, Koala, Parrot,
    Panda, RedPanda, Monkey, Sloth, Elephant, Giraffe, Shark, Tiger, Lion, Whale, Dino, Dragon,
    Unicorn, GalaxyAxolotl, NeonCat, CrystalPenguin, GoldenDragon, RainbowUnicorn, GhostBunny,
    GlitchFox, IceCreamBear, MagmaTurtle, PorcelainOwl, NinjaFox, MagicalGirlBunny, SamuraiCat,
    MechaPilotDog, SpiritKitsune, ShonenHeroHamster, IdolChick, CloudDragon, OniTiger,
    TricksterRaccoon, ConfettiPup, BalloonMouse, PartyHatHamster, SparklerCat, StreamerDuck,
    FireworkOwl, CometFox, StarlightWhale, GlitterBallBear, FinaleDragon, TopHatPenguin,
    RisingPhoenix, Blaze, Shade
}

public enum Species
{
    Cat, Dog, Bunny, Axolotl, Fox, Bear, Panda, Koala, Raccoon, RedPanda, Hamster, Mouse,
    Hedgehog, Pig, Cow, Sheep, Frog, Turtle, Penguin, Seal, Shark, Whale, Chick, Duck, Owl,
    Parrot, Tiger, Lion, Monkey, Sloth, Elephant, Giraffe, Dino, Dragon, Unicorn, ConfettiPup,
    BalloonMouse, FireworkOwl, RisingPhoenix, StreamerDuck, StarlightWhale, PartyHatHamster,
    GlitterBallBear, TopHatPenguin, SparklerCat, CometFox, FinaleDragon, Blaze, Shade
}

public enum Outfit
{
    Flower, Sprout, Beanie, Bow, PartyHat, Cap, BunnyEars, Beret, Headphones, ChefHat,
    CowboyHat, PropellerCap, TopHat, PirateHat, VikingHelmet, WizardHat, GraduationCap, Halo,
    JesterHat, Antlers, UnicornHorn, Crown, FlameCrown, CosmicCrown, DragonHelm, ClownNose,
    Mustache, NerdGlasses, Scarf, Sunglasses, HeartGlasses, BanditMask, Monocle, GoldChain,
    StarShades, VrVisor, DiamondShades, StarlightMask, GemCrown, StarWizardHat, GlowHalo,
    PrismShades, CatEarHeadphones, SakuraHairpin, FoxMask, NinjaHeadband, SpiritWisps,
    AuroraScarf, PaperCrown, BalloonPair, PartyBlower, MidnightPartyHat, ConfettiShower,
    CountdownGoggles, MidnightMask, StarBunting, GlitterTopHat, MidnightTiara, MidnightClock,
    FireworkCrown, NightSkyCrown
}

public enum OutfitAnchor { Top, Eyes, Bottom }

public enum OutfitSlot { Head, Face }
