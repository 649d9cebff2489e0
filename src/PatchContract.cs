/*
 * Validates updater strings: version and build identifiers, lowercase .pck pack names and
 * lowercase hex SHA-256 hashes. FitsChannel checks that a channel's pack count stays within
 * MaxPacks. When the build is BundledBase, it also leaves room for the bundled pack.
 */
using System;
using System.Text.RegularExpressions;

internal static partial class PatchContract {
	internal const int MaxIdentifierLength = 80;
	internal const int MaxPacks = 2048;
	internal const string BundledBase = "20261203-190711";
	internal const string BundledPack = "release-dependencies.pck";
	internal const long BundledSize = 50390180;
	internal const string BundledHash = "79b8ac8e22a68ebb29337524b6b936fa445f56651874a091e00c591839fa8417";
	/// <summary>
	/// Allows 1 to 80 characters, matching MaxIdentifierLength: a leading letter or digit, then
	/// letters, digits, dots, underscores or hyphens.
	/// </summary>
	private static readonly Regex Identifier = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\z", RegexOptions.CultureInvariant);
	/// <summary>
	/// Lowercase only, with up to 100 characters before the .pck suffix.
	/// </summary>
	private static readonly Regex PackName = new Regex(@"\A[a-z0-9][a-z0-9._-]{0,99}\.pck\z", RegexOptions.CultureInvariant);
	/// <summary>
	/// Matches con, prn, aux, nul, com0-9 or lpt0-9 as the whole value or before a dot, so nul.pck
	/// and COM1 match but console does not.
	/// </summary>
	private static readonly Regex DeviceName = new Regex(@"\A(?:con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex Hash = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

	internal static bool IsVersion(string value) {
		// The pattern allows dots, so a double dot has to be rejected separately.
		return value != null && Identifier.IsMatch(value) && !value.Contains("..");
	}

	internal static bool IsBuild(string value) {
		return IsVersion(value) && !value.EndsWith(".", StringComparison.Ordinal) && !DeviceName.IsMatch(value);
	}

	internal static bool IsPackName(string value) {
		return value != null && PackName.IsMatch(value) && !value.Contains("..") && !DeviceName.IsMatch(value);
	}

	internal static bool IsDeviceName(string value) {
		return DeviceName.IsMatch(value);
	}

	internal static bool IsSha256(string value) {
		return value != null && Hash.IsMatch(value);
	}

	internal static bool FitsChannel(string build, int count, bool listsBundledPack) {
		// For BundledBase without the bundled pack listed, the count must be below MaxPacks. For
		// example, 2047 passes and 2048 fails, so the count plus that pack stays within MaxPacks.
		return count <= MaxPacks && (build != BundledBase || listsBundledPack || count < MaxPacks);
	}
}
