/*
 * Holds the fixed art and colors the asteroids board draws: a star sprite written as rows of keyed
 * characters, three rock tints, a palette function that turns a rock art key into one tint's
 * color, and particle colors picked by index.
 */
using Avalonia;
using Avalonia.Media;
using System;

namespace FenneFen;

internal static class SpaceArt
{
	public static readonly string[] Star = new[] { "...Y...", "..YWY..", "YYYYYYY", ".YYYYO.", "..YYO..", ".YO.YO.", ".O...O." };

	// Each tint: main, light, dark and crater colors.
	public static readonly (Color Main, Color Light, Color Dark, Color Crater)[] RockTints =
	{
		(ColorExtensions.Rgb(0.62, 0.56, 0.52), ColorExtensions.Rgb(0.78, 0.72, 0.66), ColorExtensions.Rgb(0.42, 0.37, 0.35), ColorExtensions.Rgb(0.5, 0.44, 0.41)),
		(ColorExtensions.Rgb(0.55, 0.55, 0.62), ColorExtensions.Rgb(0.72, 0.72, 0.8), ColorExtensions.Rgb(0.36, 0.36, 0.44), ColorExtensions.Rgb(0.44, 0.44, 0.52)),
		(ColorExtensions.Rgb(0.66, 0.5, 0.42), ColorExtensions.Rgb(0.82, 0.66, 0.54), ColorExtensions.Rgb(0.45, 0.32, 0.27), ColorExtensions.Rgb(0.54, 0.4, 0.33)),
	};

	/// <summary>Colors a rock's art; '.' is transparent.</summary>
	public static Func<char, Color?> RockPalette(int tint)
	{
		// The tint index wraps around the table, so tint 4 gives 4 % 3 = 1 and selects the second
		// row.
		var colors = RockTints[tint % RockTints.Length];
		// Keys other than m, l, d and c return null, and the rock drawing skips those cells.
		return key => key switch
		{
			'm' => colors.Main,
			'l' => colors.Light,
			'd' => colors.Dark,
			'c' => colors.Crater,
			_ => null,
		};
	}

	/// <summary>A particle color by its palette index; 0 taupe, 1 tangerine, 2 apricot, any other ice.</summary>
	public static Color Particle(int index) => index switch
	{
		0 => ColorExtensions.Rgb(0.7, 0.64, 0.6),
		1 => ColorExtensions.Rgb(1, 0.62, 0.25),
		2 => ColorExtensions.Rgb(1, 0.88, 0.3),
		_ => ColorExtensions.Rgb(0.55, 0.85, 1),
	};
}
