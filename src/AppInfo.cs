/*
 * Reports the version, build and OS line that feedback emails and the beta label show. Each value
 * comes from assembly attributes or the environment, unless a test sets the matching override.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace FenneFen;

/// The version and build the game reports about itself, read from the
/// assembly's attributes. The override hooks let tests pin a value without
/// rebuilding.
public static class AppInfo {
	/// Whether this build is a beta; it changes the feedback subject and the
	/// beta label.
	public static bool IsBeta => false;

	/// <summary>
	/// A non-null override wins; null falls through to the assembly attribute.
	/// </summary>
	internal static string VersionOverride { get; set; }
	internal static string BuildOverride { get; set; }
	internal static string SystemLineOverride { get; set; }

	/// The informational version without its '+' metadata, or "dev" when
	/// there is none.
	public static string Version =>
		VersionOverride ??
		AssemblyVersion(typeof(AppInfo).Assembly
			.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

	/// The revision of the file version, or "dev" when it is missing or zero.
	public static string Build =>
		BuildOverride ??
		AssemblyBuild(typeof(AppInfo).Assembly
			.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version);

	/// The operating system version as major.minor.build.
	public static string Windows {
		get {
			var version = Environment.OSVersion.Version;
			// Version.Build is -1 when undefined, so it is clamped to 0.
			return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
		}
	}

	public static string SystemLine => SystemLineOverride ?? "Windows " + Windows;

	public static string? BetaLabel => IsBeta ? "FenneFen " + Version + " · Beta" : null;

	internal static string AssemblyVersion(string? text) {
		// "1.4.2+build.7" gives "1.4.2"; null, empty or a lone "+meta" gives "dev".
		string version = (text ?? "").Split('+')[0].Trim();
		return version.Length == 0 ? "dev" : version;
	}

	internal static string AssemblyBuild(string? fileVersion) =>
		System.Version.TryParse(fileVersion ?? "", out var version) && version.Revision > 0
			? version.Revision.ToString(CultureInfo.InvariantCulture)
			: "dev";
}
