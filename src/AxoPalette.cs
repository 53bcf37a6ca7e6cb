/*
 * Holds one axolotl's colour roles, its accent colours and its ground. The constructor fills in
 * any role left out, using another role or a shared default. Drawing code asks ColorFor for the
 * colour of each cell role, while the accent colours and Tint serve the surrounding chrome. The
 * static presets are built once through the same constructor, so they all get the same fallback
 * chain. Every preset except Axo and Blue also names its deluxe attire.
 */
using Avalonia.Media;
using static Avalonia.Media.Colors;
using static FenneFen.ColorExtensions;

namespace FenneFen;

/// <summary>
/// Color roles for an axolotl. Values are authored as sRGB hex via
/// <see cref="ColorExtensions.Hex(uint)"/>.
/// </summary>
public sealed record AxoPalette
{
	/// <summary>
	/// Default for Eye when a set gives none, and through Eye also the default for Mouth and Nose;
	/// built through Hex on every read.
	/// </summary>
	public static Color Ink => Hex(0x0F2A40);
	/// <summary>
	/// Default for Cheek when a set gives none, and through Cheek also the default for Inner.
	/// </summary>
	public static Color BlushColor => Hex(0xFFADC6);

	public Color Body { get; init; }
	public Color Gill { get; init; }
	public Color Outline { get; init; }
	public Color Belly { get; init; }
	public Color Eye { get; init; }
	public Color Mouth { get; init; }
	public Color Shine { get; init; }
	public Color Cheek { get; init; }
	/// <summary>
	/// The only role that can stay null, because the constructor applies no fallback to it. None of
	/// the presets here set it, and ColorFor has no case for it.
	/// </summary>
	public Color? Speckle { get; init; }
	public Color Inner { get; init; }
	public Color Nose { get; init; }
	public Color Marking { get; init; }

	// Companion chrome: the accent colours follow the axolotl, so they are
	// per-axolotl data. The glacier swatches are the default.
	public static Color Glacier => Hex(0x2878BD);
	public static Color GlacierDeep => Hex(0x1D5B91);
	public static Color GlacierLight => Hex(0x9FD8FF);
	/// <summary>
	/// Each accent falls back to the matching glacier swatch above when a set leaves it out.
	/// </summary>
	public Color Accent { get; init; }
	public Color AccentDeep { get; init; }
	public Color AccentLight { get; init; }

	/// <summary>
	/// Text/icon colour ON an accent fill.
	/// </summary>
	public Color OnAccent { get; init; }

	/// <summary>
	/// The ground this set is shown on; glacier when none is given.
	/// </summary>
	public CritterGround Ground { get; init; }

	/// <summary>
	/// Which of the deluxe attires this set is, when it is one.
	/// </summary>
	public DeluxeArt? Deluxe { get; init; }

	/// <summary>
	/// Picks AccentLight when Arcade.IsDark is true and Accent otherwise. It is worked out on each
	/// read, not stored in the record.
	/// </summary>
	public Color Tint => Arcade.IsDark ? AccentLight : Accent;

	/// <summary>
	/// The fallbacks run only here. A with-expression copies the resolved values without rerunning
	/// them, so changing Eye that way leaves Mouth and Nose at the old eye colour.
	/// </summary>
	public AxoPalette(
		Color body,
		Color gill,
		Color outline,
		Color belly,
		Color? eye = null,
		Color? mouth = null,
		Color? shine = null,
		Color? cheek = null,
		Color? speckle = null,
		Color? inner = null,
		Color? nose = null,
		Color? marking = null,
		Color? accent = null,
		Color? accentDeep = null,
		Color? accentLight = null,
		Color? onAccent = null,
		CritterGround? ground = null,
		DeluxeArt? deluxe = null)
	{
		// Eye and cheek are resolved first because several later roles fall back to these resolved
		// values rather than to the raw arguments.
		Color resolvedEye = eye ?? Ink;
		Color resolvedCheek = cheek ?? BlushColor;
		Body = body;
		Gill = gill;
		Outline = outline;
		Belly = belly;
		Eye = resolvedEye;
		Mouth = mouth ?? resolvedEye;
		Shine = shine ?? White;
		Cheek = resolvedCheek;
		Speckle = speckle;
		// Inner follows the resolved cheek. Axo gives a cheek but no inner, so its Inner equals
		// its cheek; Blue gives neither, so both become BlushColor.
		Inner = inner ?? resolvedCheek;
		// Tries the raw mouth argument before the resolved eye, which matches Mouth's own
		// fallback. Galaxy gives neither mouth nor nose, so both end up as its authored eye
		// colour.
		Nose = nose ?? mouth ?? resolvedEye;
		// Marking copies the gill when left out, as in Galaxy, MagicalGirl and Axo.
		Marking = marking ?? gill;
		Accent = accent ?? Glacier;
		AccentDeep = accentDeep ?? GlacierDeep;
		AccentLight = accentLight ?? GlacierLight;
		// Falls back to White, as it does in every preset here, since none passes onAccent.
		OnAccent = onAccent ?? White;
		// A ground left out becomes Glacier, as in Blue; ShonenHero names Glacier explicitly and
		// gets the same result.
		Ground = ground ?? CritterGround.Glacier;
		// Stays null for sets built without a deluxe value, which here means Axo and Blue.
		Deluxe = deluxe;
	}

	/// <summary>Flat authored color for a cell role — just this axolotl's roles.</summary>
	public Color ColorFor(CellColor cell) => cell switch
	{
		CellColor.Outline => Outline,
		CellColor.Gill => Gill,
		CellColor.Body => Body,
		CellColor.Belly => Belly,
		CellColor.Eye => Eye,
		CellColor.Mouth => Mouth,
		CellColor.Nose => Nose,
		CellColor.Blush => Cheek,
		CellColor.Bump => BuddyPalette.Bump,
		CellColor.Shine => Shine,
		CellColor.Tear => BuddyPalette.Tear,
		CellColor.Inner => Inner,
		CellColor.Marking => Marking,
		CellColor.Accent => Accent,
		CellColor.AccentDeep => AccentDeep,
		_ => AccentLight,
	};

	/// <summary>
	/// Each preset passes only the roles it sets and lets the constructor fill the rest. Ninja
	/// gives no eye, mouth or cheek, so its Eye and Mouth are Ink and its Cheek is BlushColor,
	/// while its own nose and inner are kept.
	/// </summary>
	public static readonly AxoPalette Ninja = new(
		body: Hex(0xA9AFC2), gill: Hex(0x8A90A6), outline: Hex(0x2B2F48), belly: Hex(0xF2F3F8),
		inner: Hex(0xE4E6EF), nose: Hex(0x1A1C2C), marking: Hex(0x2B2F48),
		accent: Hex(0x4A51BC), accentDeep: Hex(0x2C3180), accentLight: Hex(0xB3B8F5),
		ground: CritterGround.Slate, deluxe: DeluxeArt.Ninja);

	/// <summary>
	/// Gives an eye but no mouth, so Mouth takes that eye colour; with no marking, Marking copies
	/// the gill.
	/// </summary>
	public static readonly AxoPalette MagicalGirl = new(
		body: Hex(0xFFE0EE), gill: Hex(0xFFE0EE), outline: Hex(0xB0607F), belly: Hex(0xFFF6FB),
		eye: Hex(0x4A2470),
		inner: Hex(0xD8B4FF), nose: Hex(0xFF7FB6),
		accent: Hex(0xC2387F), accentDeep: Hex(0x8F2660), accentLight: Hex(0xFFA3D1),
		ground: CritterGround.Blush, deluxe: DeluxeArt.MagicalGirl);

	public static readonly AxoPalette Samurai = new(
		body: Hex(0xE2DCD2), gill: Hex(0xB5AA9A), outline: Hex(0x4A4038), belly: Hex(0xFAF7F2),
		inner: Hex(0xFFB3C7), nose: Hex(0xFF8FB1), marking: Hex(0x8A7A6A),
		accent: Hex(0xA3243A), accentDeep: Hex(0x7A1A2C), accentLight: Hex(0xF5A8B8),
		ground: CritterGround.Sand, deluxe: DeluxeArt.Samurai);

	/// <summary>
	/// Gives no cheek and no inner, so both become BlushColor, and Marking copies the gill.
	/// </summary>
	public static readonly AxoPalette MechaPilot = new(
		body: Hex(0xF0C27A), gill: Hex(0xDCE3EE), outline: Hex(0x6E4A22), belly: Hex(0xFFF0D8),
		nose: Hex(0x3A2618),
		accent: Hex(0x0F7A82), accentDeep: Hex(0x0A5A60), accentLight: Hex(0x7FE6EC),
		ground: CritterGround.Aqua, deluxe: DeluxeArt.MechaPilot);

	public static readonly AxoPalette SpiritKitsune = new(
		body: Hex(0xFFFFFF), gill: Hex(0xF2EEF6), outline: Hex(0x9A6A82), belly: Hex(0xFBF6FA),
		inner: Hex(0xF6C6D4), nose: Hex(0x3A1E2C), marking: Hex(0xC21E3A),
		accent: Hex(0xB0203C), accentDeep: Hex(0x7E1529), accentLight: Hex(0xFF9DB0),
		ground: CritterGround.Blush, deluxe: DeluxeArt.SpiritKitsune);

	public static readonly AxoPalette ShonenHero = new(
		body: Hex(0xF2C38B), gill: Hex(0xF2C38B), outline: Hex(0x8A5A2E), belly: Hex(0xFFF4E3),
		inner: Hex(0xFFB7A1), nose: Hex(0xFF8FB1),
		accent: Hex(0x2F55C0), accentDeep: Hex(0x213C8A), accentLight: Hex(0xA9C0FF),
		ground: CritterGround.Glacier, deluxe: DeluxeArt.ShonenHero);

	/// <summary>
	/// Gives its own cheek and a separate inner, so Inner does not follow Cheek here.
	/// </summary>
	public static readonly AxoPalette Idol = new(
		body: Hex(0xFFF2CC), gill: Hex(0xFFF2CC), outline: Hex(0x8C6E4A), belly: Hex(0xFFFAEA),
		cheek: Hex(0xFFC4D8),
		inner: Hex(0xE3B65A), nose: Hex(0xE3B65A), marking: Hex(0xFFFAEA),
		accent: Hex(0xB0307E), accentDeep: Hex(0x82215C), accentLight: Hex(0xFFA8DA),
		ground: CritterGround.Lavender, deluxe: DeluxeArt.Idol);

	public static readonly AxoPalette Oni = new(
		body: Hex(0xF5A445), gill: Hex(0xF5A445), outline: Hex(0x6A3410), belly: Hex(0xFFF1DC),
		inner: Hex(0xFFB3A0), nose: Hex(0xC2364A), marking: Hex(0x3A2214),
		accent: Hex(0xB8283E), accentDeep: Hex(0x861C2D), accentLight: Hex(0xFF9AA8),
		ground: CritterGround.Sand, deluxe: DeluxeArt.Oni);

	public static readonly AxoPalette Trickster = new(
		body: Hex(0xB08A62), gill: Hex(0x7A5A3A), outline: Hex(0x4A3220), belly: Hex(0xF4E6D0),
		inner: Hex(0x7A5A3A), nose: Hex(0x2A1A10), marking: Hex(0x4A3220),
		accent: Hex(0x3F8A3A), accentDeep: Hex(0x2A6326), accentLight: Hex(0xA6DC8F),
		ground: CritterGround.Sage, deluxe: DeluxeArt.Trickster);

	public static readonly AxoPalette CloudDragon = new(
		body: Hex(0x5CB4E0), gill: Hex(0xFFFFFF), outline: Hex(0x1F4E6E), belly: Hex(0xFFF3D0),
		inner: Hex(0xBDE6FA), nose: Hex(0x1F4E6E), marking: Hex(0xF2D27A),
		accent: Hex(0x1E6FA8), accentDeep: Hex(0x14507A), accentLight: Hex(0x9FD4FF),
		ground: CritterGround.Glacier, deluxe: DeluxeArt.CloudDragon);

	/// <summary>
	/// Both Cheek and Marking end up the same as the gill colour: cheek is passed explicitly and
	/// marking falls back to gill.
	/// </summary>
	public static readonly AxoPalette Galaxy = new(
		body: Hex(0x1E1B4B), gill: Hex(0xFF7AC8), outline: Hex(0x0A0920), belly: Hex(0x3B2A78),
		eye: Hex(0xEDE9FF), cheek: Hex(0xFF7AC8),
		accent: Hex(0x7A3FD0), accentDeep: Hex(0x55289A), accentLight: Hex(0xC9A8FF),
		ground: CritterGround.Lavender, deluxe: DeluxeArt.Galaxy);

	/// <summary>
	/// Sets every optional role except speckle, shine and onAccent, so Shine and OnAccent are
	/// White.
	/// </summary>
	public static readonly AxoPalette Neon = new(
		body: Hex(0x1C1A2B), gill: Hex(0x2A2740), outline: Hex(0x3DF2FF), belly: Hex(0x2A2740),
		eye: Hex(0xE8FDFF), mouth: Hex(0x3DF2FF), cheek: Hex(0xFF4FD8),
		inner: Hex(0xFF4FD8), nose: Hex(0xFF4FD8), marking: Hex(0x3DF2FF),
		accent: Hex(0x0E7C8C), accentDeep: Hex(0x0A5A66), accentLight: Hex(0x6FF6FF),
		ground: CritterGround.Aqua, deluxe: DeluxeArt.Neon);

	public static readonly AxoPalette Crystal = new(
		body: Hex(0x7FBFE6), gill: Hex(0x7FBFE6), outline: Hex(0x1D4F78), belly: Hex(0xE6F6FF),
		inner: Hex(0xFFE08A), nose: Hex(0xFFE08A), marking: Hex(0xFFFFFF),
		accent: Hex(0x1A78A8), accentDeep: Hex(0x125A80), accentLight: Hex(0xA8ECFF),
		ground: CritterGround.Glacier, deluxe: DeluxeArt.Crystal);

	public static readonly AxoPalette GoldLeaf = new(
		body: Hex(0xE2B53E), gill: Hex(0xF2CF5E), outline: Hex(0x5E430C), belly: Hex(0xFFF0B5),
		eye: Hex(0x2A1E05),
		inner: Hex(0xFFF0B5), nose: Hex(0x5E430C), marking: Hex(0xC9971E),
		accent: Hex(0x85600A), accentDeep: Hex(0x5E4406), accentLight: Hex(0xFFD866),
		ground: CritterGround.Sand, deluxe: DeluxeArt.GoldLeaf);

	public static readonly AxoPalette Rainbow = new(
		body: Hex(0xFBF8FF), gill: Hex(0xFF6FA0), outline: Hex(0x9E7CC3), belly: Hex(0xFFFFFF),
		inner: Hex(0xF6D06A), nose: Hex(0xFF9CD6), marking: Hex(0xC9B0F0),
		accent: Hex(0x6D4FD8), accentDeep: Hex(0x4E35A6), accentLight: Hex(0xC8B8FF),
		ground: CritterGround.Blush, deluxe: DeluxeArt.Rainbow);

	public static readonly AxoPalette Ghost = new(
		body: Hex(0xEDE9FF), gill: Hex(0xEDE9FF), outline: Hex(0x8A7FBF), belly: Hex(0xFFFFFF),
		eye: Hex(0x3A3060),
		inner: Hex(0xFFC6E0), nose: Hex(0xC79AD8),
		accent: Hex(0x5E6AB8), accentDeep: Hex(0x434D8E), accentLight: Hex(0xC3CAF5),
		ground: CritterGround.Slate, deluxe: DeluxeArt.Ghost);

	public static readonly AxoPalette Glitch = new(
		body: Hex(0xDCE6F5), gill: Hex(0xB8C4D6), outline: Hex(0x2E3A66), belly: Hex(0xFFFFFF),
		inner: Hex(0xFFFFFF), nose: Hex(0x1A2040), marking: Hex(0x3B4FD8),
		accent: Hex(0xB8158C), accentDeep: Hex(0x870F67), accentLight: Hex(0xFF9AE6),
		ground: CritterGround.Sage, deluxe: DeluxeArt.Glitch);

	public static readonly AxoPalette Magma = new(
		body: Hex(0x3A2A2E), gill: Hex(0x3A2A2E), outline: Hex(0x7A2A12), belly: Hex(0x5A3A30),
		eye: Hex(0xFFE9B0),
		inner: Hex(0x4E3432), nose: Hex(0xFF7A2A), marking: Hex(0x241A1C),
		accent: Hex(0x9E2B1E), accentDeep: Hex(0x6F1D14), accentLight: Hex(0xF29A8A),
		ground: CritterGround.Sand, deluxe: DeluxeArt.Magma);

	public static readonly AxoPalette Porcelain = new(
		body: Hex(0xF7F8FB), gill: Hex(0xF7F8FB), outline: Hex(0x23407A), belly: Hex(0xFFFFFF),
		eye: Hex(0x1B2E5C),
		inner: Hex(0x2F5CB8), nose: Hex(0x2F5CB8), marking: Hex(0x2F5CB8),
		accent: Hex(0x2A4FA8), accentDeep: Hex(0x1C3A80), accentLight: Hex(0xA8C0F5),
		ground: CritterGround.Glacier, deluxe: DeluxeArt.Porcelain);

	public static readonly AxoPalette IceCream = new(
		body: Hex(0xFFB8D2), gill: Hex(0xFFB8D2), outline: Hex(0x7A3F55), belly: Hex(0xFFF6DE),
		inner: Hex(0xFFE3EC), nose: Hex(0x5A2A3A), marking: Hex(0xBDEFD6),
		accent: Hex(0xB03A70), accentDeep: Hex(0x82284F), accentLight: Hex(0xFFA8CC),
		ground: CritterGround.Sand, deluxe: DeluxeArt.IceCream);

	/// <summary>
	/// The plain pink set has no deluxe attire. Its eye, mouth and nose all resolve to Ink, and
	/// Inner resolves to its own cheek.
	/// </summary>
	public static readonly AxoPalette Axo = new(
		body: Hex(0xFFC6D6), gill: Hex(0xFF6F9C), outline: Hex(0xA8486B), belly: Hex(0xFFE3EC),
		cheek: Hex(0xFF8FB1),
		accent: Hex(0xCC3672), accentDeep: Hex(0x9E2556), accentLight: Hex(0xFF9EC4),
		ground: CritterGround.Blush);

	/// <summary>
	/// The smallest preset, traced through the constructor. Eye, Mouth and Nose become Ink; Cheek
	/// and Inner become BlushColor; Marking copies the gill. AccentDeep and AccentLight take the
	/// glacier swatches and the ground is Glacier, so only its accent differs from the chrome
	/// defaults.
	/// </summary>
	public static readonly AxoPalette Blue = new(
		body: Hex(0x9FD8FF), gill: Hex(0x5FB3FF), outline: Hex(0x2F6F9E), belly: Hex(0xD4EEFF),
		accent: Hex(0x2776B8));
}
