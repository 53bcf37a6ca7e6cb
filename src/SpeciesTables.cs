/*
 * Holds the built-in species roster as static data: one AxoPalette and one SpeciesArt per species.
 * The Art and Palette switches map a Species value to those fields, and the discard arm returns
 * the axolotl entries for any value not named, including undefined enum values. Palettes are
 * public and can be read directly, while the art fields are private and reached only through Art.
 * The static initializer builds every field once, in declaration order. So a shared cell array
 * must be declared above any entry that spreads it, while the switches read the fields only at
 * call time and can sit anywhere.
 */
using System;
using Avalonia.Media;

namespace FenneFen;

// Species art and palettes for the companion, compiled in C# rather than shipped as data files.
// Any palette field a species leaves unset falls back to the base swatch set.
public static class SpeciesTables
{
    /// <summary>
    /// AxoPalette arguments are positional: four colours, slots five to nine, slots ten to twelve,
    /// a trio of colours, a slot that is null in every palette here, then a CritterGround. Slots
    /// six to eight are null in every palette in this class. Cat leaves slot twelve null, and its
    /// slot ten and eleven values are the same literals Bunny, Hamster and Tiger use there.
    /// </summary>
    public static readonly AxoPalette CatPalette = new(
        ColorExtensions.Hex(0xC5CCD8), ColorExtensions.Hex(0x8C95A6), ColorExtensions.Hex(0x4B5364), ColorExtensions.Hex(0xEEF1F6),
        null, null, null, null, null, ColorExtensions.Hex(0xFFB3C7), ColorExtensions.Hex(0xFF8FB1), null,
        ColorExtensions.Hex(0x5B6F95), ColorExtensions.Hex(0x3F4F6E), ColorExtensions.Hex(0xB4C4E4), null, CritterGround.Slate);

    /// <summary>
    /// Dog is the only palette here with a null tenth slot, and it also leaves the twelfth null.
    /// Only slot eleven among that group carries a colour.
    /// </summary>
    public static readonly AxoPalette DogPalette = new(
        ColorExtensions.Hex(0xF0C27A), ColorExtensions.Hex(0xB0743A), ColorExtensions.Hex(0x7A4A1E), ColorExtensions.Hex(0xFFF0D8),
        null, null, null, null, null, null, ColorExtensions.Hex(0x3A2618), null,
        ColorExtensions.Hex(0x8A5228), ColorExtensions.Hex(0x623819), ColorExtensions.Hex(0xE8C08F), null, CritterGround.Sand);

    /// <summary>
    /// Both leading colours are the same literal, written twice. Editing one does not change the
    /// other, so a maintainer who wants them to stay equal must change both.
    /// </summary>
    public static readonly AxoPalette BunnyPalette = new(
        ColorExtensions.Hex(0xFFF8F1), ColorExtensions.Hex(0xFFF8F1), ColorExtensions.Hex(0xA1857C), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0xFFB3C7), ColorExtensions.Hex(0xFF8FB1), null,
        ColorExtensions.Hex(0x8A5CC9), ColorExtensions.Hex(0x66409E), ColorExtensions.Hex(0xCDB6F5), null, CritterGround.Lavender);

    /// <summary>
    /// The fourth and tenth slots hold the same value, as do the third and twelfth. The Glacier
    /// ground is shared with the Penguin, Seal, Shark and Whale palettes.
    /// </summary>
    public static readonly AxoPalette FoxPalette = new(
        ColorExtensions.Hex(0xD3E2F2), ColorExtensions.Hex(0xB8C4D6), ColorExtensions.Hex(0x4E6A8A), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0xFFFFFF), ColorExtensions.Hex(0x24324A), ColorExtensions.Hex(0x4E6A8A),
        ColorExtensions.Hex(0x4A62B8), ColorExtensions.Hex(0x334689), ColorExtensions.Hex(0xB5C3F5), null, CritterGround.Glacier);

    /// <summary>
    /// The twelfth slot is left null, as in Cat, Dog, Bunny and Hamster. The fourth and tenth slots
    /// repeat one value.
    /// </summary>
    public static readonly AxoPalette BearPalette = new(
        ColorExtensions.Hex(0xA8754C), ColorExtensions.Hex(0x7E5434), ColorExtensions.Hex(0x4A2E1A), ColorExtensions.Hex(0xE3C2A0),
        null, null, null, null, null, ColorExtensions.Hex(0xE3C2A0), ColorExtensions.Hex(0x2A1A10), null,
        ColorExtensions.Hex(0x9A3B55), ColorExtensions.Hex(0x72283D), ColorExtensions.Hex(0xF2A9BE), null, CritterGround.Sand);

    /// <summary>
    /// This is one of four palettes that set the fifth slot, with Hedgehog, Whale and Tiger. A
    /// single literal fills the second, third, tenth and eleventh slots.
    /// </summary>
    public static readonly AxoPalette PandaPalette = new(
        ColorExtensions.Hex(0xFAFAFA), ColorExtensions.Hex(0x2B2B30), ColorExtensions.Hex(0x2B2B30), ColorExtensions.Hex(0xEDEDED),
        ColorExtensions.Hex(0x0A0A0C), null, null, null, null, ColorExtensions.Hex(0x2B2B30), ColorExtensions.Hex(0x2B2B30), ColorExtensions.Hex(0x3D3F46),
        ColorExtensions.Hex(0x2F7D6A), ColorExtensions.Hex(0x1F5A4C), ColorExtensions.Hex(0x96DEC9), null, CritterGround.Sage);

    /// <summary>
    /// The first two colours are equal and the twelfth slot is null. The eleventh value matches the
    /// one in Cat, Bunny, Mouse and Tiger.
    /// </summary>
    public static readonly AxoPalette HamsterPalette = new(
        ColorExtensions.Hex(0xF2C38B), ColorExtensions.Hex(0xF2C38B), ColorExtensions.Hex(0x9A6B3A), ColorExtensions.Hex(0xFFF4E3),
        null, null, null, null, null, ColorExtensions.Hex(0xFFB7A1), ColorExtensions.Hex(0xFF8FB1), null,
        ColorExtensions.Hex(0xB8344C), ColorExtensions.Hex(0x8A2236), ColorExtensions.Hex(0xFFA8B6), null, CritterGround.Sand);

    /// <summary>
    /// Frog is the only palette with a null eleventh slot. Its tenth slot repeats the value used
    /// for both leading colours.
    /// </summary>
    public static readonly AxoPalette FrogPalette = new(
        ColorExtensions.Hex(0x8FD16A), ColorExtensions.Hex(0x8FD16A), ColorExtensions.Hex(0x2F6B1F), ColorExtensions.Hex(0xE6F7C9),
        null, null, null, null, null, ColorExtensions.Hex(0x8FD16A), null, ColorExtensions.Hex(0xE6F7C9),
        ColorExtensions.Hex(0x3F7F27), ColorExtensions.Hex(0x2A5C18), ColorExtensions.Hex(0xA6E08A), null, CritterGround.Sage);

    /// <summary>
    /// The first two colours are equal, the tenth and eleventh share a value with Duck's, and the
    /// fourth and twelfth slots are equal.
    /// </summary>
    public static readonly AxoPalette PenguinPalette = new(
        ColorExtensions.Hex(0x3A4A5E), ColorExtensions.Hex(0x3A4A5E), ColorExtensions.Hex(0x141B24), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0xF6C343), ColorExtensions.Hex(0xF6C343), ColorExtensions.Hex(0xFFFFFF),
        ColorExtensions.Hex(0x2C7CA8), ColorExtensions.Hex(0x1F5A80), ColorExtensions.Hex(0xA9D6F5), null, CritterGround.Glacier);

    /// <summary>
    /// The first two colours are equal, and one literal fills the fourth, tenth and twelfth slots.
    /// </summary>
    public static readonly AxoPalette KoalaPalette = new(
        ColorExtensions.Hex(0xA9B0B8), ColorExtensions.Hex(0xA9B0B8), ColorExtensions.Hex(0x5B636C), ColorExtensions.Hex(0xE6E9EC),
        null, null, null, null, null, ColorExtensions.Hex(0xE6E9EC), ColorExtensions.Hex(0x2E3238), ColorExtensions.Hex(0xE6E9EC),
        ColorExtensions.Hex(0x557A55), ColorExtensions.Hex(0x3B5A3B), ColorExtensions.Hex(0xB2D8B2), null, CritterGround.Sage);

    /// <summary>
    /// The second slot repeats in the tenth, and the third repeats in the twelfth. Slate ground
    /// matches Cat, Sloth, StarlightWhale, GlitterBallBear and TopHatPenguin.
    /// </summary>
    public static readonly AxoPalette RaccoonPalette = new(
        ColorExtensions.Hex(0x9A9EA6), ColorExtensions.Hex(0x5E626A), ColorExtensions.Hex(0x3A3D43), ColorExtensions.Hex(0xF2F3F5),
        null, null, null, null, null, ColorExtensions.Hex(0x5E626A), ColorExtensions.Hex(0x23262B), ColorExtensions.Hex(0x3A3D43),
        ColorExtensions.Hex(0x7A3F7A), ColorExtensions.Hex(0x5A2C5A), ColorExtensions.Hex(0xDDB0DD), null, CritterGround.Slate);

    /// <summary>
    /// The first two colours are equal and the fourth repeats in the tenth. Aqua ground is used
    /// only here and by Turtle, Tiger and Giraffe.
    /// </summary>
    public static readonly AxoPalette RedPandaPalette = new(
        ColorExtensions.Hex(0xB83A2E), ColorExtensions.Hex(0xB83A2E), ColorExtensions.Hex(0x5A1A12), ColorExtensions.Hex(0xFFF1E6),
        null, null, null, null, null, ColorExtensions.Hex(0xFFF1E6), ColorExtensions.Hex(0x2A0E0A), ColorExtensions.Hex(0x7A2418),
        ColorExtensions.Hex(0x1F7A80), ColorExtensions.Hex(0x14575C), ColorExtensions.Hex(0x8FD9DC), null, CritterGround.Aqua);

    /// <summary>
    /// The first two colours are equal, and the third slot's value is reused in the twelfth.
    /// </summary>
    public static readonly AxoPalette MousePalette = new(
        ColorExtensions.Hex(0xC9C3BE), ColorExtensions.Hex(0xC9C3BE), ColorExtensions.Hex(0x6E6862), ColorExtensions.Hex(0xF2EEEA),
        null, null, null, null, null, ColorExtensions.Hex(0xFFB7C5), ColorExtensions.Hex(0xFF8FB1), ColorExtensions.Hex(0x6E6862),
        ColorExtensions.Hex(0x8A6A00), ColorExtensions.Hex(0x654D00), ColorExtensions.Hex(0xF2D27A), null, CritterGround.Sand);

    /// <summary>
    /// Hedgehog sets the fifth slot, and that value reappears in the eleventh. The second also
    /// equals the twelfth, and the fourth equals the tenth.
    /// </summary>
    public static readonly AxoPalette HedgehogPalette = new(
        ColorExtensions.Hex(0x8C6A4E), ColorExtensions.Hex(0x5E4532), ColorExtensions.Hex(0x3E2C1E), ColorExtensions.Hex(0xF2DCC0),
        ColorExtensions.Hex(0x1E140C), null, null, null, null, ColorExtensions.Hex(0xF2DCC0), ColorExtensions.Hex(0x1E140C), ColorExtensions.Hex(0x5E4532),
        ColorExtensions.Hex(0x5E7330), ColorExtensions.Hex(0x43531F), ColorExtensions.Hex(0xC5D98F), null, CritterGround.Sage);

    /// <summary>
    /// One value fills the second, tenth and twelfth slots, and another fills the third and
    /// eleventh. Blush ground is shared with Dino, Dragon and ConfettiPup.
    /// </summary>
    public static readonly AxoPalette PigPalette = new(
        ColorExtensions.Hex(0xFFC4CF), ColorExtensions.Hex(0xFF9CB0), ColorExtensions.Hex(0xB0596F), ColorExtensions.Hex(0xFFE3E9),
        null, null, null, null, null, ColorExtensions.Hex(0xFF9CB0), ColorExtensions.Hex(0xB0596F), ColorExtensions.Hex(0xFF9CB0),
        ColorExtensions.Hex(0x9C3D6B), ColorExtensions.Hex(0x732B4F), ColorExtensions.Hex(0xF7B0CF), null, CritterGround.Blush);

    /// <summary>
    /// The second and fourth slots repeat one literal, and the tenth and eleventh repeat another.
    /// </summary>
    public static readonly AxoPalette SheepPalette = new(
        ColorExtensions.Hex(0xF7F3EA), ColorExtensions.Hex(0xFFFFFF), ColorExtensions.Hex(0x7A6E62), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0x4A4038), ColorExtensions.Hex(0x4A4038), ColorExtensions.Hex(0xEADCCB),
        ColorExtensions.Hex(0x6A5C9A), ColorExtensions.Hex(0x4C4176), ColorExtensions.Hex(0xC9C0EE), null, CritterGround.Lavender);

    /// <summary>
    /// The fourth and tenth slots hold the same value. Everything else in this palette is distinct.
    /// </summary>
    public static readonly AxoPalette CowPalette = new(
        ColorExtensions.Hex(0xFFFFFF), ColorExtensions.Hex(0xF2D3B0), ColorExtensions.Hex(0x4A4A4A), ColorExtensions.Hex(0xFFD6A0),
        null, null, null, null, null, ColorExtensions.Hex(0xFFD6A0), ColorExtensions.Hex(0xC97A8E), ColorExtensions.Hex(0x2E2E30),
        ColorExtensions.Hex(0xA3303A), ColorExtensions.Hex(0x7A2229), ColorExtensions.Hex(0xF5A9B0), null, CritterGround.Sand);

    /// <summary>
    /// The two leading colours are the same literal. Aqua is its ground, as with RedPanda, Tiger
    /// and Giraffe.
    /// </summary>
    public static readonly AxoPalette TurtlePalette = new(
        ColorExtensions.Hex(0x9A8A40), ColorExtensions.Hex(0x9A8A40), ColorExtensions.Hex(0x3E3A1A), ColorExtensions.Hex(0xF2E6B0),
        null, null, null, null, null, ColorExtensions.Hex(0xA8D486), ColorExtensions.Hex(0x2F4F1E), ColorExtensions.Hex(0x6E6226),
        ColorExtensions.Hex(0x0F7A96), ColorExtensions.Hex(0x0A5870), ColorExtensions.Hex(0x8ED8EA), null, CritterGround.Aqua);

    /// <summary>
    /// The second colour is repeated in the tenth slot. Glacier ground is shared with Fox, Penguin,
    /// Shark and Whale.
    /// </summary>
    public static readonly AxoPalette SealPalette = new(
        ColorExtensions.Hex(0xB7C2CC), ColorExtensions.Hex(0x8E9AA6), ColorExtensions.Hex(0x4E5964), ColorExtensions.Hex(0xE3E8EC),
        null, null, null, null, null, ColorExtensions.Hex(0x8E9AA6), ColorExtensions.Hex(0x23292F), ColorExtensions.Hex(0x6E7A86),
        ColorExtensions.Hex(0x4A6E96), ColorExtensions.Hex(0x34506E), ColorExtensions.Hex(0xA9C4EA), null, CritterGround.Glacier);

    /// <summary>
    /// The first two colours are equal, the tenth and eleventh are equal, and the twelfth repeats
    /// the fourth.
    /// </summary>
    public static readonly AxoPalette ChickPalette = new(
        ColorExtensions.Hex(0xFFE066), ColorExtensions.Hex(0xFFE066), ColorExtensions.Hex(0xA07A12), ColorExtensions.Hex(0xFFF3B8),
        null, null, null, null, null, ColorExtensions.Hex(0xE8B020), ColorExtensions.Hex(0xE8B020), ColorExtensions.Hex(0xFFF3B8),
        ColorExtensions.Hex(0xA0359A), ColorExtensions.Hex(0x76256F), ColorExtensions.Hex(0xF0B0E8), null, CritterGround.Lavender);

    /// <summary>
    /// The first two colours are equal. The tenth and eleventh use the same literal as Penguin's
    /// tenth and eleventh.
    /// </summary>
    public static readonly AxoPalette DuckPalette = new(
        ColorExtensions.Hex(0xF7F7F2), ColorExtensions.Hex(0xF7F7F2), ColorExtensions.Hex(0x8A8A80), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0xF6C343), ColorExtensions.Hex(0xF6C343), ColorExtensions.Hex(0xE8C030),
        ColorExtensions.Hex(0x25694A), ColorExtensions.Hex(0x1A4C35), ColorExtensions.Hex(0xA0DCC0), null, CritterGround.Sage);

    /// <summary>
    /// One value fills the first, second and tenth slots, and another fills the third and eleventh.
    /// </summary>
    public static readonly AxoPalette SharkPalette = new(
        ColorExtensions.Hex(0x7F9DB5), ColorExtensions.Hex(0x7F9DB5), ColorExtensions.Hex(0x2E4458), ColorExtensions.Hex(0xF2F6F9),
        null, null, null, null, null, ColorExtensions.Hex(0x7F9DB5), ColorExtensions.Hex(0x2E4458), ColorExtensions.Hex(0x5F7F99),
        ColorExtensions.Hex(0x2F5FC0), ColorExtensions.Hex(0x22468F), ColorExtensions.Hex(0xAFC4F5), null, CritterGround.Glacier);

    /// <summary>
    /// Whale sets the fifth slot. Its second repeats in the tenth, and its third repeats in the
    /// eleventh.
    /// </summary>
    public static readonly AxoPalette WhalePalette = new(
        ColorExtensions.Hex(0x4F7FBF), ColorExtensions.Hex(0x9FD8FF), ColorExtensions.Hex(0x1E3A66), ColorExtensions.Hex(0xCFE3F7),
        ColorExtensions.Hex(0x0C1A30), null, null, null, null, ColorExtensions.Hex(0x9FD8FF), ColorExtensions.Hex(0x1E3A66), ColorExtensions.Hex(0xA8C8EC),
        ColorExtensions.Hex(0x3A64A0), ColorExtensions.Hex(0x2A4A78), ColorExtensions.Hex(0xAACCF2), null, CritterGround.Glacier);

    /// <summary>
    /// One literal fills the second, tenth and twelfth slots. Lavender ground is used by Bunny,
    /// Sheep, Parrot, Elephant, Unicorn and several later variants.
    /// </summary>
    public static readonly AxoPalette OwlPalette = new(
        ColorExtensions.Hex(0xA9825E), ColorExtensions.Hex(0x7A5A3E), ColorExtensions.Hex(0x4A3422), ColorExtensions.Hex(0xF2E2C6),
        null, null, null, null, null, ColorExtensions.Hex(0x7A5A3E), ColorExtensions.Hex(0xE8B020), ColorExtensions.Hex(0x7A5A3E),
        ColorExtensions.Hex(0x5A5EBF), ColorExtensions.Hex(0x3F4290), ColorExtensions.Hex(0xBDBFF2), null, CritterGround.Lavender);

    /// <summary>
    /// The second colour repeats in the tenth slot, and the fourth repeats in the twelfth.
    /// </summary>
    public static readonly AxoPalette ParrotPalette = new(
        ColorExtensions.Hex(0x4CC46A), ColorExtensions.Hex(0xE8433B), ColorExtensions.Hex(0x1F6E33), ColorExtensions.Hex(0xFFE14D),
        null, null, null, null, null, ColorExtensions.Hex(0xE8433B), ColorExtensions.Hex(0x2E2E33), ColorExtensions.Hex(0xFFE14D),
        ColorExtensions.Hex(0x6040D0), ColorExtensions.Hex(0x4630A0), ColorExtensions.Hex(0xC3BAF5), null, CritterGround.Lavender);

    /// <summary>
    /// Tiger sets the fifth slot and repeats its leading colour in the second. Its tenth and
    /// eleventh match Cat's.
    /// </summary>
    public static readonly AxoPalette TigerPalette = new(
        ColorExtensions.Hex(0xF4F4F8), ColorExtensions.Hex(0xF4F4F8), ColorExtensions.Hex(0x4A4A55), ColorExtensions.Hex(0xFFFFFF),
        ColorExtensions.Hex(0x2A5A9A), null, null, null, null, ColorExtensions.Hex(0xFFB3C7), ColorExtensions.Hex(0xFF8FB1), ColorExtensions.Hex(0x2E2A26),
        ColorExtensions.Hex(0x2A6F8F), ColorExtensions.Hex(0x1E5068), ColorExtensions.Hex(0x9FD3EA), null, CritterGround.Aqua);

    /// <summary>
    /// The second slot's value is reused in the twelfth, and the fourth's in the tenth.
    /// </summary>
    public static readonly AxoPalette LionPalette = new(
        ColorExtensions.Hex(0xE8B85C), ColorExtensions.Hex(0x8A5A2A), ColorExtensions.Hex(0x6A4214), ColorExtensions.Hex(0xFFEBC2),
        null, null, null, null, null, ColorExtensions.Hex(0xFFEBC2), ColorExtensions.Hex(0x5A3010), ColorExtensions.Hex(0x8A5A2A),
        ColorExtensions.Hex(0x7A5A10), ColorExtensions.Hex(0x58400A), ColorExtensions.Hex(0xF0D28A), null, CritterGround.Sand);

    /// <summary>
    /// The first two colours are equal, the tenth equals the twelfth, and the third equals the
    /// eleventh.
    /// </summary>
    public static readonly AxoPalette MonkeyPalette = new(
        ColorExtensions.Hex(0xA8714A), ColorExtensions.Hex(0xA8714A), ColorExtensions.Hex(0x5A3820), ColorExtensions.Hex(0xF2D3B0),
        null, null, null, null, null, ColorExtensions.Hex(0xE8C49E), ColorExtensions.Hex(0x5A3820), ColorExtensions.Hex(0xE8C49E),
        ColorExtensions.Hex(0x2E6E3A), ColorExtensions.Hex(0x1F4E28), ColorExtensions.Hex(0xA3D9AE), null, CritterGround.Sage);

    /// <summary>
    /// The second colour repeats in the tenth slot. The ground is Slate.
    /// </summary>
    public static readonly AxoPalette SlothPalette = new(
        ColorExtensions.Hex(0xB59C80), ColorExtensions.Hex(0x8A735C), ColorExtensions.Hex(0x5A4A38), ColorExtensions.Hex(0xE8DCC8),
        null, null, null, null, null, ColorExtensions.Hex(0x8A735C), ColorExtensions.Hex(0x3A2E22), ColorExtensions.Hex(0x6E5A44),
        ColorExtensions.Hex(0x3A6A9A), ColorExtensions.Hex(0x2A4E72), ColorExtensions.Hex(0xAFCCEA), null, CritterGround.Slate);

    /// <summary>
    /// A single literal fills the second, eleventh and twelfth slots.
    /// </summary>
    public static readonly AxoPalette ElephantPalette = new(
        ColorExtensions.Hex(0xA9B4C2), ColorExtensions.Hex(0x8E9AAA), ColorExtensions.Hex(0x4E5868), ColorExtensions.Hex(0xD6DDE6),
        null, null, null, null, null, ColorExtensions.Hex(0xF2C4D2), ColorExtensions.Hex(0x8E9AAA), ColorExtensions.Hex(0x8E9AAA),
        ColorExtensions.Hex(0x6A3FA0), ColorExtensions.Hex(0x4C2C76), ColorExtensions.Hex(0xCDB8F2), null, CritterGround.Lavender);

    /// <summary>
    /// One value fills the second, third and eleventh slots, and another fills the tenth and
    /// twelfth.
    /// </summary>
    public static readonly AxoPalette GiraffePalette = new(
        ColorExtensions.Hex(0xF2C46A), ColorExtensions.Hex(0x7A5420), ColorExtensions.Hex(0x7A5420), ColorExtensions.Hex(0xFFF0C8),
        null, null, null, null, null, ColorExtensions.Hex(0xC98A3A), ColorExtensions.Hex(0x7A5420), ColorExtensions.Hex(0xC98A3A),
        ColorExtensions.Hex(0x1E6E6E), ColorExtensions.Hex(0x145050), ColorExtensions.Hex(0x9ADCDC), null, CritterGround.Aqua);

    /// <summary>
    /// The second repeats in the tenth slot and the third in the eleventh. The ground is Blush.
    /// </summary>
    public static readonly AxoPalette DinoPalette = new(
        ColorExtensions.Hex(0x6CC48C), ColorExtensions.Hex(0x3E9A6A), ColorExtensions.Hex(0x2A6E44), ColorExtensions.Hex(0xD6F2C2),
        null, null, null, null, null, ColorExtensions.Hex(0x3E9A6A), ColorExtensions.Hex(0x2A6E44), ColorExtensions.Hex(0x4FA874),
        ColorExtensions.Hex(0xB0307A), ColorExtensions.Hex(0x822258), ColorExtensions.Hex(0xF5B0D6), null, CritterGround.Blush);

    /// <summary>
    /// The third colour is reused in the eleventh slot. FinaleDragonPalette has its own separate
    /// values and does not copy these.
    /// </summary>
    public static readonly AxoPalette DragonPalette = new(
        ColorExtensions.Hex(0x3FA88A), ColorExtensions.Hex(0x2E7E68), ColorExtensions.Hex(0x1E5A4C), ColorExtensions.Hex(0xFFE6A0),
        null, null, null, null, null, ColorExtensions.Hex(0x8FE0C8), ColorExtensions.Hex(0x1E5A4C), ColorExtensions.Hex(0xFFF2C8),
        ColorExtensions.Hex(0xA8243C), ColorExtensions.Hex(0x7A1A2C), ColorExtensions.Hex(0xF5A8B8), null, CritterGround.Blush);

    /// <summary>
    /// The second colour is reused in the eleventh slot. Lavender ground is shared with many other
    /// palettes.
    /// </summary>
    public static readonly AxoPalette UnicornPalette = new(
        ColorExtensions.Hex(0xF9F5FF), ColorExtensions.Hex(0xFF9CD6), ColorExtensions.Hex(0x9E7CC3), ColorExtensions.Hex(0xFFFFFF),
        null, null, null, null, null, ColorExtensions.Hex(0xF6D06A), ColorExtensions.Hex(0xFF9CD6), ColorExtensions.Hex(0xC9B0F0),
        ColorExtensions.Hex(0x8E44C4), ColorExtensions.Hex(0x6A2E98), ColorExtensions.Hex(0xDCC0F5), null, CritterGround.Lavender);

    /// <summary>The species' art, falling back to the axolotl.</summary>
    public static SpeciesArt Art(Species species) => species switch
    {
        Species.Cat => CatArt,
        Species.Dog => DogArt,
        Species.Bunny => BunnyArt,
        Species.Fox => FoxArt,
        Species.Bear => BearArt,
        Species.Panda => PandaArt,
        Species.Hamster => HamsterArt,
        Species.Frog => FrogArt,
        Species.Penguin => PenguinArt,
        Species.Koala => KoalaArt,
        Species.Raccoon => RaccoonArt,
        Species.RedPanda => RedPandaArt,
        Species.Mouse => MouseArt,
        Species.Hedgehog => HedgehogArt,
        Species.Pig => PigArt,
        Species.Sheep => SheepArt,
        Species.Cow => CowArt,
        Species.Turtle => TurtleArt,
        Species.Seal => SealArt,
        Species.Chick => ChickArt,
        Species.Duck => DuckArt,
        Species.Shark => SharkArt,
        Species.Whale => WhaleArt,
        Species.Owl => OwlArt,
        Species.Parrot => ParrotArt,
        Species.Tiger => TigerArt,
        Species.Lion => LionArt,
        Species.Monkey => MonkeyArt,
        Species.Sloth => SlothArt,
        Species.Elephant => ElephantArt,
        Species.Giraffe => GiraffeArt,
        Species.Dino => DinoArt,
        Species.Dragon => DragonArt,
        Species.Unicorn => UnicornArt,
        Species.ConfettiPup => ConfettiPupArt,
        Species.BalloonMouse => BalloonMouseArt,
        Species.FireworkOwl => FireworkOwlArt,
        Species.RisingPhoenix => RisingPhoenixArt,
        Species.SparklerCat => SparklerCatArt,
        Species.CometFox => CometFoxArt,
        Species.FinaleDragon => FinaleDragonArt,
        Species.StreamerDuck => StreamerDuckArt,
        Species.StarlightWhale => StarlightWhaleArt,
        Species.PartyHatHamster => PartyHatHamsterArt,
        Species.GlitterBallBear => GlitterBallBearArt,
        Species.TopHatPenguin => TopHatPenguinArt,
        Species.Blaze => BlazeArt,
        Species.Shade => ShadeArt,
        _ => AxolotlArt
    };

    /// <summary>The species' palette, falling back to the default axolotl.</summary>
    public static AxoPalette Palette(Species species) => species switch
    {
        Species.Cat => CatPalette,
        Species.Dog => DogPalette,
        Species.Bunny => BunnyPalette,
        Species.Fox => FoxPalette,
        Species.Bear => BearPalette,
        Species.Panda => PandaPalette,
        Species.Hamster => HamsterPalette,
        Species.Frog => FrogPalette,
        Species.Penguin => PenguinPalette,
        Species.Koala => KoalaPalette,
        Species.Raccoon => RaccoonPalette,
        Species.RedPanda => RedPandaPalette,
        Species.Mouse => MousePalette,
        Species.Hedgehog => HedgehogPalette,
        Species.Pig => PigPalette,
        Species.Sheep => SheepPalette,
        Species.Cow => CowPalette,
        Species.Turtle => TurtlePalette,
        Species.Seal => SealPalette,
        Species.Chick => ChickPalette,
        Species.Duck => DuckPalette,
        Species.Shark => SharkPalette,
        Species.Whale => WhalePalette,
        Species.Owl => OwlPalette,
        Species.Parrot => ParrotPalette,
        Species.Tiger => TigerPalette,
        Species.Lion => LionPalette,
        Species.Monkey => MonkeyPalette,
        Species.Sloth => SlothPalette,
        Species.Elephant => ElephantPalette,
        Species.Giraffe => GiraffePalette,
        Species.Dino => DinoPalette,
        Species.Dragon => DragonPalette,
        Species.Unicorn => UnicornPalette,
        Species.ConfettiPup => ConfettiPupPalette,
        Species.BalloonMouse => BalloonMousePalette,
        Species.FireworkOwl => FireworkOwlPalette,
        Species.RisingPhoenix => RisingPhoenixPalette,
        Species.SparklerCat => SparklerCatPalette,
        Species.CometFox => CometFoxPalette,
        Species.FinaleDragon => FinaleDragonPalette,
        Species.StreamerDuck => StreamerDuckPalette,
        Species.StarlightWhale => StarlightWhalePalette,
        Species.PartyHatHamster => PartyHatHamsterPalette,
        Species.GlitterBallBear => GlitterBallBearPalette,
        Species.TopHatPenguin => TopHatPenguinPalette,
        Species.Blaze => BlazePalette,
        Species.Shade => ShadePalette,
        _ => AxoPalette.Axo
    };

    /// <summary>
    /// Art returns this for any Species the switch does not name. It is the only entry passing null
    /// in place of an IntRange. Its markings, belly and face slots are all null, and its three pose
    /// grids use only G cells. Its boolean is true, as it is for Frog, Turtle, Shark, Whale, Sloth,
    /// Dino, Dragon, FinaleDragon and StarlightWhale.
    /// </summary>
    static readonly SpeciesArt AxolotlArt = new(
        SpeciesArt.Cells(new[] { "G.G", ".GG", "GG.", ".G.", "G.." }, 0, -2),
        SpeciesArt.Cells(new[] { "G..", ".G.", "GGG", "..G" }, 0, -3),
        SpeciesArt.Cells(new[] { ".G.G", ".G.G", "..GG", "..G." }, 0, -3),
        3, 0, null, null, null, true, null);

    /// <summary>
    /// SpeciesArt arguments run: three pose cell arrays, two integers, markings, belly, face
    /// overlay, a boolean and an IntRange. Cat's markings are six hand-placed ArtCells, copied
    /// verbatim into SparklerCatArt. Its IntRange(7, 10) is shared with Fox, CometFox, SparklerCat
    /// and PartyHatHamster.
    /// </summary>
    static readonly SpeciesArt CatArt = new(
        SpeciesArt.Cells(new[] { "O...", "OIO.", "OIIO" }, 3, -3),
        SpeciesArt.Cells(new[] { "OOO.", "OIIO" }, 3, -2),
        SpeciesArt.Cells(new[] { "OO...", "OIIO.", ".OIIO" }, 1, -2),
        3, 0,
        new[]
        {
            new ArtCell(8, -1, CellColor.Marking), new ArtCell(8, 0, CellColor.Marking),
            new ArtCell(6, 0, CellColor.Marking), new ArtCell(3, 6, CellColor.Marking),
            new ArtCell(4, 6, CellColor.Marking), new ArtCell(3, 7, CellColor.Marking)
        },
        null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(7, 10));

    /// <summary>
    /// The belly here is a hand-written list of five CellColor.Belly cells rather than a Cells
    /// grid. ConfettiPupArt repeats these poses and belly cells literally. IntRange(5, 12) is the
    /// widest range in the file and is used only by these two entries.
    /// </summary>
    static readonly SpeciesArt DogArt = new(
        SpeciesArt.Cells(new[] { "OGO", "OGGO", "OGG", "OGG", ".OO" }, 1, 0),
        SpeciesArt.Cells(new[] { "OO..", "OGGO", ".OGGO", "..OO" }, 0, -2),
        SpeciesArt.Cells(new[] { "OOOO.", "OGGGO", ".OOGO", "...O." }, 0, -3),
        3, 0, null,
        new[]
        {
            new ArtCell(7, 4, CellColor.Belly), new ArtCell(6, 5, CellColor.Belly),
            new ArtCell(7, 5, CellColor.Belly), new ArtCell(7, 6, CellColor.Belly),
            new ArtCell(8, 6, CellColor.Belly)
        },
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(5, 12));

    /// <summary>
    /// Bunny passes 4 as the first integer where most entries pass 3. Its IntRange(8, 9) is shared
    /// only with Frog.
    /// </summary>
    static readonly SpeciesArt BunnyArt = new(
        SpeciesArt.Cells(new[] { ".O.", "OIO", "OIO", "OIO" }, 5, -4),
        SpeciesArt.Cells(new[] { "O...", "OIO.", ".OIO", "..OIO" }, 3, -4),
        SpeciesArt.Cells(new[] { "..OOOO", ".OIIIO", "OIIOO.", "OIO...", ".O...." }, 0, -2),
        4, 0, null, null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(8, 9));

    /// <summary>
    /// Every argument here is repeated literally in CometFoxArt. The two are separate objects, so
    /// edits to one do not carry over to the other.
    /// </summary>
    static readonly SpeciesArt FoxArt = new(
        SpeciesArt.Cells(new[] { "OO...", "OMO..", "OIIO.", "OIIIO" }, 2, -4),
        SpeciesArt.Cells(new[] { "OO....", "OMIO..", ".OIIIO" }, 1, -3),
        SpeciesArt.Cells(new[] { "OOO...", "OMIIO.", ".OOIIO" }, 0, -2),
        4, 0, null,
        SpeciesArt.Cells(new[] { "L....L", "LLL.LL", "LLLLLL" }, 3, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(7, 10));

    /// <summary>
    /// GlitterBallBearArt reuses these three pose grids and offsets unchanged, appending BallStar
    /// to each. TigerArt repeats the same pose grids as well.
    /// </summary>
    static readonly SpeciesArt BearArt = new(
        SpeciesArt.Cells(new[] { ".OO.", "OIIO" }, 3, -2),
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIIO" }, 2, -3),
        SpeciesArt.Cells(new[] { "OO..", "OIIO", ".OIO" }, 1, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LL", "LL.", ".LL" }, 6, 3),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// These are the Bear pose shapes with G in place of I. The belly slot takes an M grid where
    /// Bear uses L.
    /// </summary>
    static readonly SpeciesArt PandaArt = new(
        SpeciesArt.Cells(new[] { ".OO.", "OGGO" }, 3, -2),
        SpeciesArt.Cells(new[] { ".OO.", "OGGO", "OGGO" }, 2, -3),
        SpeciesArt.Cells(new[] { "OO..", "OGGO", ".OGO" }, 1, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".MM.", "M..M", "M..M", "..M." }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// PartyHatHamsterArt copies these three pose grids and offsets and appends PartyHat to each of
    /// them.
    /// </summary>
    static readonly SpeciesArt HamsterArt = new(
        SpeciesArt.Cells(new[] { "OO.", "OIO" }, 4, -2),
        SpeciesArt.Cells(new[] { "OO..", "OIO.", ".OO." }, 3, -3),
        SpeciesArt.Cells(new[] { "OO..", "OIIO" }, 2, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { "L.....", "LLLLLL", "LLLLLL" }, 3, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// Frog is the only entry whose second integer is nonzero (3). Its poses use only O and B
    /// cells, and its markings, belly and face slots are all null.
    /// </summary>
    static readonly SpeciesArt FrogArt = new(
        SpeciesArt.Cells(new[] { ".OOOO.", "OBBBBO", "OBBBBO" }, 2, -3),
        SpeciesArt.Cells(new[] { ".OOOO.", "OBBBBO", "OBBBBO", "OBBBBO" }, 2, -4),
        SpeciesArt.Cells(new[] { ".OOOO.", "OBBBBO", "OBBBBO" }, 1, -3),
        3, 3, null, null, null,
        true, new IntRange(8, 9));

    /// <summary>
    /// The belly grid and the two-row face grid here are reused unchanged by TopHatPenguinArt,
    /// which replaces only the poses.
    /// </summary>
    static readonly SpeciesArt PenguinArt = new(
        SpeciesArt.Cells(new[] { "O" }, 8, -2),
        SpeciesArt.Cells(new[] { ".O", "O." }, 7, -3),
        SpeciesArt.Cells(new[] { "O..", "OO.", ".OO" }, 6, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { "..LLL.", "LLLLLL", "LLLLLL", "LLLLLL", ".LLLLL", "..LLLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly slot is null. The two-row face grid is placed at 8, 3 rather than the 8, 4 most
    /// entries pass.
    /// </summary>
    static readonly SpeciesArt KoalaArt = new(
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", ".OO.." }, 1, -2),
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", "..OO." }, 2, -3),
        SpeciesArt.Cells(new[] { "OOO..", "OIIO.", "OIIIO", ".OOO." }, 0, -3),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 3),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly grid mixes L and M cells, and M fills its middle two rows.
    /// </summary>
    static readonly SpeciesArt RaccoonArt = new(
        SpeciesArt.Cells(new[] { ".O.", "OIO" }, 3, -2),
        SpeciesArt.Cells(new[] { ".O..", "OIO.", ".OO." }, 3, -3),
        SpeciesArt.Cells(new[] { "OO..", "OIO.", ".OO." }, 1, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LL...", "MMMMM.", "MMMMM.", "...LLL", "...LLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly grid keeps three dot-only rows between its first row and the filled rows. Those
    /// rows hold the spacing of the rows below them.
    /// </summary>
    static readonly SpeciesArt RedPandaArt = new(
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIBO" }, 2, -3),
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIBO" }, 2, -4),
        SpeciesArt.Cells(new[] { "OO...", "OIIO.", ".OBIO" }, 1, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".L....", "......", "......", "L...LL", "LLLLLL", "..LLLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The first two poses pass the identical grid, differing only in the Cells offsets (1, -3
    /// versus 2, -4).
    /// </summary>
    static readonly SpeciesArt MouseArt = new(
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", ".OOO." }, 1, -3),
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", ".OOO." }, 2, -4),
        SpeciesArt.Cells(new[] { "OOO..", "OIIO.", "OIIIO", ".OOO." }, 0, -3),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// Hedgehog sets both a markings grid and a belly grid, and its poses interleave G and O cells.
    /// </summary>
    static readonly SpeciesArt HedgehogArt = new(
        SpeciesArt.Cells(new[] { "O.O.O.O", "GOGOGOG" }, 2, -2),
        SpeciesArt.Cells(new[] { "O.O.O.O", "G.G.G.G", "GOGOGOG" }, 2, -3),
        SpeciesArt.Cells(new[] { "O.O.O..", ".G.G.GO", "GGOGOGG" }, 1, -3),
        3, 0,
        SpeciesArt.Cells(new[] { ".MMMMMM", "MM....." }, 2, 0),
        SpeciesArt.Cells(new[] { ".LLLLL", "LLLLLL", "LLLLLL", "LLLLLL", ".LLLLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly slot is null. The face overlay is a G and N grid at 6, 3, where most entries pass
    /// a plain N grid at 8, 4.
    /// </summary>
    static readonly SpeciesArt PigArt = new(
        SpeciesArt.Cells(new[] { "OO..", "OGO.", ".OGO" }, 3, -2),
        SpeciesArt.Cells(new[] { ".O..", "OGO.", "OGGO" }, 3, -3),
        SpeciesArt.Cells(new[] { "OO...", "OGOO.", ".OGGO" }, 1, -2),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { ".GGGG.", "GNGGNG" }, 6, 3),
        false, new IntRange(6, 11));

    static readonly SpeciesArt SheepArt = new(
        SpeciesArt.Cells(new[] { ".OO.OO.", "OBBOBBO" }, 2, -2),
        SpeciesArt.Cells(new[] { ".OO.OO.", "OBBOBBO", "OBBBBB." }, 2, -3),
        SpeciesArt.Cells(new[] { "OO.OO..", "OBOOBBO", ".OBBBB." }, 1, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { "I.MMMM", "IMMMMM", ".MMMMM", ".MMMMM", "..MMMM" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The face slot is null. The single N cell sits inside the belly grid instead, and the
    /// markings grid uses three dot-only rows to hold its later rows apart.
    /// </summary>
    static readonly SpeciesArt CowArt = new(
        SpeciesArt.Cells(new[] { "O..", "GO.", "OGO" }, 3, -3),
        SpeciesArt.Cells(new[] { "O...", "GO..", "OGO." }, 3, -4),
        SpeciesArt.Cells(new[] { "OO...", ".GO..", "..OGO" }, 1, -3),
        3, 0,
        SpeciesArt.Cells(new[] { "MM.", "MMM", "MM.", "...", "...", "...", "MM.", "MMM" }, 3, 0),
        SpeciesArt.Cells(new[] { ".LLL", "LNLL", "LLLL" }, 5, 4),
        null,
        false, new IntRange(6, 11));

    static readonly SpeciesArt TurtleArt = new(
        SpeciesArt.Cells(new[] { "..OO..", "OOGGOO" }, 3, -2),
        SpeciesArt.Cells(new[] { "..OO..", ".OGGO.", "OOGGOO" }, 3, -3),
        SpeciesArt.Cells(new[] { ".OO...", "OGGOO.", "..OGGO" }, 2, -3),
        3, 0,
        SpeciesArt.Cells(new[] { "......M", "M......", "M......", "MM.....", ".......", ".......", "..M.M..", ".M.M.M." }, 2, 0),
        SpeciesArt.Cells(new[] { "..IIII", "IIIIII", "IIIIII", "IIIIII", ".IIIII" }, 3, 1),
        null,
        true, new IntRange(6, 11));

    /// <summary>
    /// The belly grid carries one M cell among L cells, and it is placed at 5, 4.
    /// </summary>
    static readonly SpeciesArt SealArt = new(
        SpeciesArt.Cells(new[] { "O.", "OO" }, 4, -1),
        SpeciesArt.Cells(new[] { "O..", ".OO" }, 3, -2),
        SpeciesArt.Cells(new[] { "OO.", ".OO" }, 2, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { "LLLL", "LMLL", "LLL." }, 5, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// Both markings and belly are null, leaving the poses and a two-row face grid.
    /// </summary>
    static readonly SpeciesArt ChickArt = new(
        SpeciesArt.Cells(new[] { "O.", "OO" }, 7, -2),
        SpeciesArt.Cells(new[] { "O..", ".O.", ".OO" }, 6, -3),
        SpeciesArt.Cells(new[] { "O...", "OO..", ".OO." }, 5, -3),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// StreamerDuckArt repeats this face grid and these pose shapes, with O swapped for M and A
    /// cells.
    /// </summary>
    static readonly SpeciesArt DuckArt = new(
        SpeciesArt.Cells(new[] { ".O", "O." }, 7, -3),
        SpeciesArt.Cells(new[] { ".O", ".O", "O." }, 7, -4),
        SpeciesArt.Cells(new[] { "OO.", "..O", "..O" }, 6, -4),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { "NNNN", "MMMM" }, 7, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The markings are a two-cell M column at 3, 3. The face slot is null and the boolean is true.
    /// </summary>
    static readonly SpeciesArt SharkArt = new(
        SpeciesArt.Cells(new[] { ".O", "OB" }, 7, -3),
        SpeciesArt.Cells(new[] { ".O", "OB", "OB" }, 7, -4),
        SpeciesArt.Cells(new[] { "O.", ".O", "OB" }, 7, -4),
        3, 0,
        SpeciesArt.Cells(new[] { "M", "M" }, 3, 3),
        SpeciesArt.Cells(new[] { "..LLLL", "LLLLLL", "..LLLL" }, 3, 4),
        null,
        true, new IntRange(6, 11));

    /// <summary>
    /// StarlightWhaleArt repeats every argument here literally. The belly's middle row alternates M
    /// and L, and the face slot is null.
    /// </summary>
    static readonly SpeciesArt WhaleArt = new(
        SpeciesArt.Cells(new[] { "G.", "GG" }, 7, -3),
        SpeciesArt.Cells(new[] { "G..", ".G.", "..G", "GGG" }, 6, -5),
        SpeciesArt.Cells(new[] { "G...", ".G..", "..GG", "...G" }, 5, -5),
        3, 0, null,
        SpeciesArt.Cells(new[] { "LLLLLL", "MLMLML", "LLLLLL" }, 3, 5),
        null,
        true, new IntRange(6, 11));

    /// <summary>
    /// FireworkOwlArt reuses this belly grid, including its trailing M rows, and the same two-row
    /// face grid.
    /// </summary>
    static readonly SpeciesArt OwlArt = new(
        SpeciesArt.Cells(new[] { "O..", "OGO" }, 3, -2),
        SpeciesArt.Cells(new[] { "O..", "OO.", "OGO" }, 3, -3),
        SpeciesArt.Cells(new[] { "OO..", ".OGO" }, 1, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LLL.", "LLLLL", "LLLLL", ".LLL.", "..M..", "..M.M" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The face grid is two rows with the lower-left cell left empty.
    /// </summary>
    static readonly SpeciesArt ParrotArt = new(
        SpeciesArt.Cells(new[] { "G.", "GG", ".G" }, 7, -3),
        SpeciesArt.Cells(new[] { "G..", ".G.", ".GG", "..G" }, 6, -4),
        SpeciesArt.Cells(new[] { "GG..", "..G.", "..GG" }, 5, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { "..LLLL", "LLLLLL" }, 3, 5),
        SpeciesArt.Cells(new[] { "NN", ".N" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The poses are the same grids and offsets as BearArt. The markings grid with dot-only rows
    /// takes the place of a belly, which is null here.
    /// </summary>
    static readonly SpeciesArt TigerArt = new(
        SpeciesArt.Cells(new[] { ".OO.", "OIIO" }, 3, -2),
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIIO" }, 2, -3),
        SpeciesArt.Cells(new[] { "OO..", "OIIO", ".OIO" }, 1, -2),
        3, 0,
        SpeciesArt.Cells(new[] { "..M.M", ".....", "M....", "MM...", "M....", ".....", "MM...", "M...." }, 3, 0),
        null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The poses are seven-column G grids topped with O-free teeth rows. The markings grid fills
    /// only the left side below its first row.
    /// </summary>
    static readonly SpeciesArt LionArt = new(
        SpeciesArt.Cells(new[] { ".G.G.G.", "GGGGGGG" }, 2, -2),
        SpeciesArt.Cells(new[] { "G.G.G.G", "GGGGGGG", "GGGGGGG" }, 2, -3),
        SpeciesArt.Cells(new[] { "G.G.G..", "GGGGG.G", "GGGGGGG" }, 1, -3),
        3, 0,
        SpeciesArt.Cells(new[] { "MMMMMM", "MM....", "M.....", "M.....", "M.....", "MM...." }, 3, 0),
        SpeciesArt.Cells(new[] { "..LL", "LLLL" }, 5, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly grid is built from M and dot cells only, with no L.
    /// </summary>
    static readonly SpeciesArt MonkeyArt = new(
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIO.", ".O.." }, 0, -1),
        SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIIO", ".OO." }, 1, -3),
        SpeciesArt.Cells(new[] { "OO..", "OIIO", ".OIO", "..O." }, 0, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".MM.MM", "MMMMMM", "MMMMMM", "MMMMMM", ".MMMMM", "..MMMM" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The belly grid mixes M and L cells, and the boolean is true.
    /// </summary>
    static readonly SpeciesArt SlothArt = new(
        SpeciesArt.Cells(new[] { "G.G.G.", "GGGGGG" }, 3, -1),
        SpeciesArt.Cells(new[] { "G.G...", ".GG.G.", "GGGGGG" }, 3, -2),
        SpeciesArt.Cells(new[] { "G...G.", "GG.GG.", "GGGGGG" }, 3, -2),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LLLLL", "LLLLLL", "MMMLLL", "LMMLLL", ".LLLLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        true, new IntRange(6, 11));

    /// <summary>
    /// The belly is null. The face grid runs four rows and has an O cell in its last row.
    /// </summary>
    static readonly SpeciesArt ElephantArt = new(
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", "OIIO.", ".OO.." }, 0, -1),
        SpeciesArt.Cells(new[] { ".OOO.", "OIIIO", "OIIIO", "OIIO.", ".OO.." }, 0, -3),
        SpeciesArt.Cells(new[] { "OOOO.", "OIIIO", ".OIIO", "..OO." }, 0, -3),
        3, 0, null, null,
        SpeciesArt.Cells(new[] { ".NN", ".NN", ".NN", "ONN" }, 7, 3),
        false, new IntRange(6, 11));

    /// <summary>
    /// The nine-row markings grid includes four dot-only rows. Those rows keep the lower marks at
    /// their distance from the top. The face grid N..N at 7, 4 matches Dragon's.
    /// </summary>
    static readonly SpeciesArt GiraffeArt = new(
        SpeciesArt.Cells(new[] { "GG...", "GG...", ".O.OO", ".OOIO" }, 4, -4),
        SpeciesArt.Cells(new[] { "GG....", "GG....", ".O..OO", ".O.OIO" }, 4, -5),
        SpeciesArt.Cells(new[] { "GG....", ".O..OO", "..OOIO" }, 3, -3),
        3, 0,
        SpeciesArt.Cells(new[] { "MM.....", ".......", ".......", ".......", ".......", "MM.....", "M......", "......M", "......M" }, 3, 0),
        SpeciesArt.Cells(new[] { "..LLLL", "LLLLLL" }, 3, 5),
        SpeciesArt.Cells(new[] { "N..N" }, 7, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The markings grid has two dot-only rows and the belly is null. The boolean is true.
    /// </summary>
    static readonly SpeciesArt DinoArt = new(
        SpeciesArt.Cells(new[] { "..O..O", "..GO.G", "OGGGOG" }, 3, -2),
        SpeciesArt.Cells(new[] { "..O..O", ".GG.GG", ".GGOGG", "OGGGOG" }, 3, -3),
        SpeciesArt.Cells(new[] { ".O..O.", "GG.GG.", "GGOGGO" }, 2, -2),
        3, 0,
        SpeciesArt.Cells(new[] { "..M", "..M", "...", "...", "M..", "MM.", "M.." }, 3, 0),
        null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        true, new IntRange(6, 11));

    /// <summary>
    /// FinaleDragonArt repeats these poses, belly and face. It differs only in a markings grid with
    /// an extra W row and an offset of -3 instead of -2.
    /// </summary>
    static readonly SpeciesArt DragonArt = new(
        SpeciesArt.Cells(new[] { "O...", "GO..", "GGO.", "OGGO" }, 0, -3),
        SpeciesArt.Cells(new[] { "O....", "GO...", "GGO..", ".GGO.", ".OGGO" }, 0, -4),
        SpeciesArt.Cells(new[] { "OO...", "GGO..", ".GGOO", ".OGGO" }, 0, -4),
        3, 0,
        SpeciesArt.Cells(new[] { "M", "M" }, 7, -2),
        SpeciesArt.Cells(new[] { "..LLLL", "LLLLLL" }, 3, 6),
        SpeciesArt.Cells(new[] { "N..N" }, 7, 4),
        true, new IntRange(6, 11));

    /// <summary>
    /// The markings grid is a G triangle at 3, 0. The belly is null.
    /// </summary>
    static readonly SpeciesArt UnicornArt = new(
        SpeciesArt.Cells(new[] { ".O", "OI", "OI", "GG" }, 7, -4),
        SpeciesArt.Cells(new[] { ".O", "OI", "OI", "OI", "GG" }, 7, -5),
        SpeciesArt.Cells(new[] { "G.O", "GOI", ".OI", "GGG" }, 6, -4),
        3, 0,
        SpeciesArt.Cells(new[] { "GGG", "GG.", "G.." }, 3, 0),
        null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// These are DogArt's poses, belly cells and IntRange, plus six hand-placed markings. Those
    /// markings mix Marking, Accent, Inner and AccentLight colours, where other hand-placed
    /// markings use a single colour.
    /// </summary>
    static readonly SpeciesArt ConfettiPupArt = new(
        SpeciesArt.Cells(new[] { "OGO", "OGGO", "OGG", "OGG", ".OO" }, 1, 0),
        SpeciesArt.Cells(new[] { "OO..", "OGGO", ".OGGO", "..OO" }, 0, -2),
        SpeciesArt.Cells(new[] { "OOOO.", "OGGGO", ".OOGO", "...O." }, 0, -3),
        3, 0,
        new[]
        {
            new ArtCell(6, 0, CellColor.Marking), new ArtCell(8, 1, CellColor.Accent),
            new ArtCell(10, 2, CellColor.Inner), new ArtCell(3, 5, CellColor.AccentLight),
            new ArtCell(4, 7, CellColor.Marking), new ArtCell(5, 8, CellColor.Inner)
        },
        new[]
        {
            new ArtCell(7, 4, CellColor.Belly), new ArtCell(6, 5, CellColor.Belly),
            new ArtCell(7, 5, CellColor.Belly), new ArtCell(7, 6, CellColor.Belly),
            new ArtCell(8, 6, CellColor.Belly)
        },
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(5, 12));

    /// <summary>
    /// This palette is declared after the switches that return it. That is harmless, since the
    /// switch reads the field only when called, after the type initializer has run.
    /// </summary>
    public static readonly AxoPalette ConfettiPupPalette = new(
        ColorExtensions.Hex(0xFFF1DC), ColorExtensions.Hex(0xE7A3B5), ColorExtensions.Hex(0x8E6450), ColorExtensions.Hex(0xFFFAF0),
        null, null, null, null, null, ColorExtensions.Hex(0x8DB5E2), ColorExtensions.Hex(0x4A3328), ColorExtensions.Hex(0x8DBF97),
        ColorExtensions.Hex(0xA8466C), ColorExtensions.Hex(0x7C2F4F), ColorExtensions.Hex(0xEFA9C1), null, CritterGround.Blush);

    /// <summary>
    /// The poses combine O, W and G cells, and the third pose runs six rows. The first integer is
    /// 4, and the face grid matches Mouse's.
    /// </summary>
    static readonly SpeciesArt BalloonMouseArt = new(
        SpeciesArt.Cells(new[] { ".OOO.", "OWGGO", "OGGGO", "OGGGO", ".OOO." }, 0, -4),
        SpeciesArt.Cells(new[] { ".OOO.", "OWGGO", "OGGGO", ".OOO.", "...O." }, 1, -4),
        SpeciesArt.Cells(new[] { "..OOO.", ".OWGGO", ".OGGGO", "..OOO.", ".O....", "O....." }, 0, -4),
        4, 0, null, null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The third colour repeats in the twelfth slot. Lavender ground is shared with many palettes.
    /// </summary>
    public static readonly AxoPalette BalloonMousePalette = new(
        ColorExtensions.Hex(0xDDD5E8), ColorExtensions.Hex(0x9EC3E6), ColorExtensions.Hex(0x6C6386), ColorExtensions.Hex(0xF6F2FA),
        null, null, null, null, null, ColorExtensions.Hex(0xF4B6C8), ColorExtensions.Hex(0xEE8FAE), ColorExtensions.Hex(0x6C6386),
        ColorExtensions.Hex(0x5C5A9E), ColorExtensions.Hex(0x43417A), ColorExtensions.Hex(0xC3C1F0), null, CritterGround.Lavender);

    /// <summary>
    /// The pose grids mix N and W cells with O and G. The belly and two-row face grids are the same
    /// as OwlArt's.
    /// </summary>
    static readonly SpeciesArt FireworkOwlArt = new(
        SpeciesArt.Cells(new[] { "N.N..", ".W...", "N.OGO" }, 1, -3),
        SpeciesArt.Cells(new[] { "N.N.N", ".NWN.", "N.O.N", "..OGO" }, 0, -3),
        SpeciesArt.Cells(new[] { "N.W.N.", ".NWN..", "WWOWW.", ".NOGO.", "N...N." }, 0, -3),
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LLL.", "LLLLL", "LLLLL", ".LLL.", "..M..", "..M.M" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// This palette sets the ninth slot, as do the other variant palettes from here through
    /// TopHatPenguin. One value fills its second, tenth and twelfth slots, and its trio matches
    /// SparklerCat's and PartyHatHamster's.
    /// </summary>
    public static readonly AxoPalette FireworkOwlPalette = new(
        ColorExtensions.Hex(0x4B5687), ColorExtensions.Hex(0x343D66), ColorExtensions.Hex(0x232947), ColorExtensions.Hex(0xF4E8D0),
        null, null, null, null, ColorExtensions.Hex(0xE9C873), ColorExtensions.Hex(0x343D66), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0x343D66),
        ColorExtensions.Hex(0x4F5AA6), ColorExtensions.Hex(0x39417D), ColorExtensions.Hex(0xC6CBF3), null, CritterGround.Lavender);

    /// <summary>
    /// This must stay above RisingPhoenixArt. Static initializers run top to bottom, so declaring
    /// it later would leave it null when spread, and the type initializer would fail.
    /// </summary>
    static readonly ArtCell[] PhoenixTail = SpeciesArt.Cells(new[] { ".GO", ".GG", ".MG", ".MM", "MMI", ".M." }, 15, 4);
    /// <summary>
    /// This follows the same ordering rule as PhoenixTail. It is spread first, so the beak cells
    /// precede the tail cells in the face array.
    /// </summary>
    static readonly ArtCell[] PhoenixBeak = SpeciesArt.Cells(new[] { "NNNN", ".NN." }, 7, 4);

    /// <summary>
    /// Each pose joins two Cells grids with a collection expression, giving one new array per pose.
    /// The face slot carries beak and tail together. The markings are a single Shine cell at 6, 1.
    /// </summary>
    static readonly SpeciesArt RisingPhoenixArt = new(
        [.. SpeciesArt.Cells(new[] { "....I", "..I.M", ".GM.G", "GGMGG" }, 4, -4), .. SpeciesArt.Cells(new[] { ".O", "OG", "OW", "OM" }, 0, 0)],
        [.. SpeciesArt.Cells(new[] { "I.I.I", "MIMIM", "GGMGG" }, 4, -3), .. SpeciesArt.Cells(new[] { "M..", "OW.", "OGM", "OGG", ".OG", "..O" }, 0, -2)],
        [.. SpeciesArt.Cells(new[] { "I.I.I", "MIMIM", "GMGMG", "GGGGG" }, 4, -4), .. SpeciesArt.Cells(new[] { "M.M", "OW.", "OGM", "OGG", ".OG", "..O" }, 0, -3)],
        4, 0,
        new[] { new ArtCell(6, 1, CellColor.Shine) },
        null,
        [.. PhoenixBeak, .. PhoenixTail],
        false, new IntRange(6, 11));

    /// <summary>
    /// This palette passes an eighteenth argument, DeluxeArt.Phoenix. Of the three palettes doing
    /// so, it is the only one paired with art that has pose cells.
    /// </summary>
    public static readonly AxoPalette RisingPhoenixPalette = new(
        ColorExtensions.Hex(0xF2B52A), ColorExtensions.Hex(0xF08A24), ColorExtensions.Hex(0x6B3A0A), ColorExtensions.Hex(0xFFF0C8),
        null, null, null, null, ColorExtensions.Hex(0xFFF6CC), ColorExtensions.Hex(0xFFF3C2), ColorExtensions.Hex(0xE8761C), ColorExtensions.Hex(0xFFD84A),
        ColorExtensions.Hex(0x9A5A00), ColorExtensions.Hex(0x6E3F00), ColorExtensions.Hex(0xFFE27A), null, CritterGround.Sand, DeluxeArt.Phoenix);

    /// <summary>
    /// These are CatArt's grids with the top-left O of each pose changed to M. The six markings and
    /// the face are copied unchanged.
    /// </summary>
    static readonly SpeciesArt SparklerCatArt = new(
        SpeciesArt.Cells(new[] { "M...", "OIO.", "OIIO" }, 3, -3),
        SpeciesArt.Cells(new[] { "MOO.", "OIIO" }, 3, -2),
        SpeciesArt.Cells(new[] { "MO...", "OIIO.", ".OIIO" }, 1, -2),
        3, 0,
        new[]
        {
            new ArtCell(8, -1, CellColor.Marking), new ArtCell(8, 0, CellColor.Marking),
            new ArtCell(6, 0, CellColor.Marking), new ArtCell(3, 6, CellColor.Marking),
            new ArtCell(4, 6, CellColor.Marking), new ArtCell(3, 7, CellColor.Marking)
        },
        null,
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(7, 10));

    /// <summary>
    /// The tenth and twelfth slots share a value, and the trio matches FireworkOwl's.
    /// </summary>
    public static readonly AxoPalette SparklerCatPalette = new(
        ColorExtensions.Hex(0x7F8CC7), ColorExtensions.Hex(0x5A67A4), ColorExtensions.Hex(0x2A3260), ColorExtensions.Hex(0xF4EBD6),
        null, null, null, null, ColorExtensions.Hex(0xFFF1C2), ColorExtensions.Hex(0xE9C873), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0xE9C873),
        ColorExtensions.Hex(0x4F5AA6), ColorExtensions.Hex(0x39417D), ColorExtensions.Hex(0xC6CBF3), null, CritterGround.Lavender);

    /// <summary>
    /// Every argument matches FoxArt, but as a separate object, so edits must be made in both
    /// places to keep them alike.
    /// </summary>
    static readonly SpeciesArt CometFoxArt = new(
        SpeciesArt.Cells(new[] { "OO...", "OMO..", "OIIO.", "OIIIO" }, 2, -4),
        SpeciesArt.Cells(new[] { "OO....", "OMIO..", ".OIIIO" }, 1, -3),
        SpeciesArt.Cells(new[] { "OOO...", "OMIIO.", ".OOIIO" }, 0, -2),
        4, 0, null,
        SpeciesArt.Cells(new[] { "L....L", "LLL.LL", "LLLLLL" }, 3, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(7, 10));

    /// <summary>
    /// The eleventh and twelfth slots hold the same value. The ground is Sand.
    /// </summary>
    public static readonly AxoPalette CometFoxPalette = new(
        ColorExtensions.Hex(0xF0CF7A), ColorExtensions.Hex(0xC9962E), ColorExtensions.Hex(0x7A5718), ColorExtensions.Hex(0xFFF6E0),
        null, null, null, null, ColorExtensions.Hex(0xFFF6D8), ColorExtensions.Hex(0xF6DC8A), ColorExtensions.Hex(0x2F3A5E), ColorExtensions.Hex(0x2F3A5E),
        ColorExtensions.Hex(0x8A6418), ColorExtensions.Hex(0x5E440C), ColorExtensions.Hex(0xF5D47E), null, CritterGround.Sand);

    /// <summary>
    /// This is DragonArt with a W cell added atop its markings column. The offset moves to -3 so
    /// the two M cells stay where Dragon draws them.
    /// </summary>
    static readonly SpeciesArt FinaleDragonArt = new(
        SpeciesArt.Cells(new[] { "O...", "GO..", "GGO.", "OGGO" }, 0, -3),
        SpeciesArt.Cells(new[] { "O....", "GO...", "GGO..", ".GGO.", ".OGGO" }, 0, -4),
        SpeciesArt.Cells(new[] { "OO...", "GGO..", ".GGOO", ".OGGO" }, 0, -4),
        3, 0,
        SpeciesArt.Cells(new[] { "W", "M", "M" }, 7, -3),
        SpeciesArt.Cells(new[] { "..LLLL", "LLLLLL" }, 3, 6),
        SpeciesArt.Cells(new[] { "N..N" }, 7, 4),
        true, new IntRange(6, 11));

    /// <summary>
    /// One literal fills the second, tenth and twelfth slots, and the third repeats in the
    /// eleventh.
    /// </summary>
    public static readonly AxoPalette FinaleDragonPalette = new(
        ColorExtensions.Hex(0x5B4A8A), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0x2A2250), ColorExtensions.Hex(0xF4E8D0),
        null, null, null, null, ColorExtensions.Hex(0xE9C873), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0x2A2250), ColorExtensions.Hex(0xE3B54F),
        ColorExtensions.Hex(0x5B4A9E), ColorExtensions.Hex(0x3F3375), ColorExtensions.Hex(0xD4C9F5), null, CritterGround.Lavender);

    /// <summary>
    /// These are the Duck pose shapes with M and A cells, plus three hand-placed markings in
    /// AccentLight, Inner and Accent.
    /// </summary>
    static readonly SpeciesArt StreamerDuckArt = new(
        SpeciesArt.Cells(new[] { ".M", "A." }, 7, -3),
        SpeciesArt.Cells(new[] { ".M", ".A", "M." }, 7, -4),
        SpeciesArt.Cells(new[] { "MA.", "..A", "..M" }, 6, -4),
        3, 0,
        new[]
        {
            new ArtCell(4, 4, CellColor.AccentLight), new ArtCell(5, 6, CellColor.Inner),
            new ArtCell(3, 7, CellColor.Accent)
        },
        null,
        SpeciesArt.Cells(new[] { "NNNN", "MMMM" }, 7, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The first two colours are equal. The ninth slot is set, as in the other variant palettes.
    /// </summary>
    public static readonly AxoPalette StreamerDuckPalette = new(
        ColorExtensions.Hex(0xFFF3C4), ColorExtensions.Hex(0xFFF3C4), ColorExtensions.Hex(0x9A7A2E), ColorExtensions.Hex(0xFFFBE8),
        null, null, null, null, ColorExtensions.Hex(0xA5D8D2), ColorExtensions.Hex(0xF2A7BE), ColorExtensions.Hex(0xE8A33A), ColorExtensions.Hex(0xC9872A),
        ColorExtensions.Hex(0x2B7A78), ColorExtensions.Hex(0x1E5856), ColorExtensions.Hex(0x9ED6D0), null, CritterGround.Sage);

    /// <summary>
    /// Every argument repeats WhaleArt. Only the palette differs between the two species.
    /// </summary>
    static readonly SpeciesArt StarlightWhaleArt = new(
        SpeciesArt.Cells(new[] { "G.", "GG" }, 7, -3),
        SpeciesArt.Cells(new[] { "G..", ".G.", "..G", "GGG" }, 6, -5),
        SpeciesArt.Cells(new[] { "G...", ".G..", "..GG", "...G" }, 5, -5),
        3, 0, null,
        SpeciesArt.Cells(new[] { "LLLLLL", "MLMLML", "LLLLLL" }, 3, 5),
        null,
        true, new IntRange(6, 11));

    /// <summary>
    /// The second, tenth and twelfth slots share one literal, and the third and eleventh share
    /// another.
    /// </summary>
    public static readonly AxoPalette StarlightWhalePalette = new(
        ColorExtensions.Hex(0x3A5A9C), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0x17254A), ColorExtensions.Hex(0xE8EEF8),
        null, null, null, null, ColorExtensions.Hex(0xFFF1C2), ColorExtensions.Hex(0xE3B54F), ColorExtensions.Hex(0x17254A), ColorExtensions.Hex(0xE3B54F),
        ColorExtensions.Hex(0x2E4F94), ColorExtensions.Hex(0x22397A), ColorExtensions.Hex(0xBCCBF2), null, CritterGround.Slate);

    /// <summary>
    /// This is declared above PartyHatHamsterArt so it is built before being spread into each of
    /// that entry's poses.
    /// </summary>
    static readonly ArtCell[] PartyHat = SpeciesArt.Cells(new[] { "..W", "..A", ".MA", "MMM" }, 6, -4);

    /// <summary>
    /// Each Hamster pose has the hat cells appended after it. The first integer is 4, and the
    /// IntRange is (7, 10) where HamsterArt has (6, 11).
    /// </summary>
    static readonly SpeciesArt PartyHatHamsterArt = new(
        [.. SpeciesArt.Cells(new[] { "OO.", "OIO" }, 4, -2), .. PartyHat],
        [.. SpeciesArt.Cells(new[] { "OO..", "OIO.", ".OO." }, 3, -3), .. PartyHat],
        [.. SpeciesArt.Cells(new[] { "OO..", "OIIO" }, 2, -2), .. PartyHat],
        4, 0, null,
        SpeciesArt.Cells(new[] { "L.....", "LLLLLL", "LLLLLL" }, 3, 4),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(7, 10));

    /// <summary>
    /// The first two colours are equal, and the trio matches FireworkOwl's and SparklerCat's.
    /// </summary>
    public static readonly AxoPalette PartyHatHamsterPalette = new(
        ColorExtensions.Hex(0xF3E3C3), ColorExtensions.Hex(0xF3E3C3), ColorExtensions.Hex(0x8A6A3A), ColorExtensions.Hex(0xFFF8EA),
        null, null, null, null, ColorExtensions.Hex(0xFFFFFF), ColorExtensions.Hex(0xF5B9C6), ColorExtensions.Hex(0xEE8FAE), ColorExtensions.Hex(0xE3B54F),
        ColorExtensions.Hex(0x4F5AA6), ColorExtensions.Hex(0x39417D), ColorExtensions.Hex(0xC6CBF3), null, CritterGround.Lavender);

    /// <summary>
    /// This one-cell array must precede GlitterBallBearArt, because that entry spreads it during
    /// static initialization.
    /// </summary>
    static readonly ArtCell[] BallStar = SpeciesArt.Cells(new[] { "M" }, 8, -3);

    /// <summary>
    /// These are BearArt's poses, belly, face and IntRange, with BallStar appended to every pose.
    /// </summary>
    static readonly SpeciesArt GlitterBallBearArt = new(
        [.. SpeciesArt.Cells(new[] { ".OO.", "OIIO" }, 3, -2), .. BallStar],
        [.. SpeciesArt.Cells(new[] { ".OO.", "OIIO", "OIIO" }, 2, -3), .. BallStar],
        [.. SpeciesArt.Cells(new[] { "OO..", "OIIO", ".OIO" }, 1, -2), .. BallStar],
        3, 0, null,
        SpeciesArt.Cells(new[] { ".LL", "LL.", ".LL" }, 6, 3),
        SpeciesArt.Cells(new[] { "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The first two colours are equal, and the third value of the trio matches TopHatPenguin's.
    /// </summary>
    public static readonly AxoPalette GlitterBallBearPalette = new(
        ColorExtensions.Hex(0xC8D0DD), ColorExtensions.Hex(0xC8D0DD), ColorExtensions.Hex(0x4A5568), ColorExtensions.Hex(0xF4F6FA),
        null, null, null, null, ColorExtensions.Hex(0xFFFFFF), ColorExtensions.Hex(0x3A4A78), ColorExtensions.Hex(0x2A3350), ColorExtensions.Hex(0xD9A93A),
        ColorExtensions.Hex(0x4A5A8A), ColorExtensions.Hex(0x333F66), ColorExtensions.Hex(0xD5DBE8), null, CritterGround.Slate);

    /// <summary>
    /// The array is built from two Cells grids and must precede TopHatPenguinArt. The first pose
    /// there receives this array object itself, while the other two poses get new arrays built by
    /// spreading.
    /// </summary>
    static readonly ArtCell[] TopHat = [.. SpeciesArt.Cells(new[] { "AA", "AA", "MM" }, 7, -4), .. SpeciesArt.Cells(new[] { "AAA" }, 6, -1)];

    /// <summary>
    /// The hat and extra M cells replace the Penguin poses completely. The belly, face and IntRange
    /// are Penguin's, and the first integer is 4.
    /// </summary>
    static readonly SpeciesArt TopHatPenguinArt = new(
        TopHat,
        [.. TopHat, .. SpeciesArt.Cells(new[] { "M" }, 4, -3)],
        [.. TopHat, .. SpeciesArt.Cells(new[] { "M", ".", "M" }, 4, -4)],
        4, 0, null,
        SpeciesArt.Cells(new[] { "..LLL.", "LLLLLL", "LLLLLL", "LLLLLL", ".LLLLL", "..LLLL" }, 3, 1),
        SpeciesArt.Cells(new[] { "NN", "NN" }, 8, 4),
        false, new IntRange(6, 11));

    /// <summary>
    /// The tenth, eleventh and twelfth slots hold one literal, and the first two colours are equal.
    /// </summary>
    public static readonly AxoPalette TopHatPenguinPalette = new(
        ColorExtensions.Hex(0x2B3A5C), ColorExtensions.Hex(0x2B3A5C), ColorExtensions.Hex(0x0F1626), ColorExtensions.Hex(0xF6F2E8),
        null, null, null, null, ColorExtensions.Hex(0xC9D3E8), ColorExtensions.Hex(0xE8B94F), ColorExtensions.Hex(0xE8B94F), ColorExtensions.Hex(0xE8B94F),
        ColorExtensions.Hex(0x5B6780), ColorExtensions.Hex(0x1F2A47), ColorExtensions.Hex(0xD5DBE8), null, CritterGround.Slate);

    /// <summary>
    /// All three pose arrays are Array.Empty results, which are one shared instance, and markings,
    /// belly and face are null. BlazePalette is the palette here carrying DeluxeArt.Blaze.
    /// </summary>
    static readonly SpeciesArt BlazeArt = new(
        Array.Empty<ArtCell>(), Array.Empty<ArtCell>(), Array.Empty<ArtCell>(),
        3, 0, null, null, null,
        false, new IntRange(6, 11));

    /// <summary>
    /// This palette passes DeluxeArt.Blaze as its eighteenth argument. Its third and eleventh slots
    /// share a value.
    /// </summary>
    public static readonly AxoPalette BlazePalette = new(
        ColorExtensions.Hex(0xE8433B), ColorExtensions.Hex(0xB83A2E), ColorExtensions.Hex(0x5A1A12), ColorExtensions.Hex(0xFFF6CC),
        null, null, null, null, null, ColorExtensions.Hex(0xFFD84A), ColorExtensions.Hex(0x5A1A12), ColorExtensions.Hex(0xF08A24),
        ColorExtensions.Hex(0x8E3FC4), ColorExtensions.Hex(0x5E2690), ColorExtensions.Hex(0xD9B8F5), null, CritterGround.Lavender, DeluxeArt.Blaze);

    /// <summary>
    /// The arguments are identical to BlazeArt's, with no pose cells and null overlays.
    /// ShadePalette carries the DeluxeArt value.
    /// </summary>
    static readonly SpeciesArt ShadeArt = new(
        Array.Empty<ArtCell>(), Array.Empty<ArtCell>(), Array.Empty<ArtCell>(),
        3, 0, null, null, null,
        false, new IntRange(6, 11));

    /// <summary>
    /// This palette passes DeluxeArt.Shade as its eighteenth argument. Its third colour repeats in
    /// the eleventh slot.
    /// </summary>
    public static readonly AxoPalette ShadePalette = new(
        ColorExtensions.Hex(0x40289C), ColorExtensions.Hex(0x7048E8), ColorExtensions.Hex(0x140A2C), ColorExtensions.Hex(0xEAFEFF),
        null, null, null, null, null, ColorExtensions.Hex(0x5CEEFF), ColorExtensions.Hex(0x140A2C), ColorExtensions.Hex(0xA06CFF),
        ColorExtensions.Hex(0x6A3FD8), ColorExtensions.Hex(0x4A28A8), ColorExtensions.Hex(0xC9B0FF), null, CritterGround.Lavender, DeluxeArt.Shade);
}
