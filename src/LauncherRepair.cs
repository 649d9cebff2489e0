/*
 * Parses and validates a signed repair index, the list of files, sizes and SHA-256 digests that
 * make up one installed game build. Parse decodes the JSON into RepairIndex and RepairFile, then
 * Validate enforces the schema, a matching build, a power-of-two chunk size and per-file rules. It
 * also rejects path collisions, size overflow and missing essential client files. IsSafePath and
 * IsExcluded decide which relative paths a repair may touch. RepairResult carries the counts
 * produced by a repair run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// Repair is intentionally separate from LauncherService.Manifest: its input is a build on
// disk, not an update channel.
internal sealed class RepairIndex {
    public int schema {
        get;
        set;
    }

    public string baseBuild {
        get;
        set;
    }

    /// <summary>
    /// Validate requires a power of two between MinChunkBytes and MaxChunkBytes.
    /// </summary>
    public int chunkBytes {
        get;
        set;
    }

    public RepairFile[] files {
        get;
        set;
    }
}

internal sealed class RepairFile {
    public string path {
        get;
        set;
    }

    /// <summary>
    /// Must be non-negative; the running total across all files must not exceed long.MaxValue.
    /// </summary>
    public long size {
        get;
        set;
    }

    public string sha256 {
        get;
        set;
    }

    // Omitted on files smaller than one chunk; the object's sha256 is the one
    // content digest. This avoids publishing a duplicate chunk for every entry.
    public string[] chunks {
        get;
        set;
    }
}

/// <summary>
/// Every rejection throws InvalidDataException; the path checks return false instead of throwing.
/// </summary>
internal static class RepairManifestFormat {
    internal const int MinChunkBytes = 64 * 1024;
    internal const int MaxChunkBytes = 16 * 1024 * 1024;
    internal const int MaxPayloadBytes = 716800;
    internal const string MarkerName = ".shardwake-repair.pending";
    internal const string InstalledList = "patches/installed.json";
    /// <summary>
    /// Used per path segment, so a slash never reaches this check.
    /// </summary>
    private static readonly char[] InvalidName = Path.GetInvalidFileNameChars();
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Matches these names alone or followed by a dot, so CONIN$ and CONIN$.txt are both refused.
    /// </summary>
    private static readonly Regex ExtraDeviceName = new Regex(
        @"\A(?:CONIN\$|CONOUT\$|CLOCK\$|COM[\u00B9\u00B2\u00B3]|LPT[\u00B9\u00B2\u00B3])(?:\.|" + "\\z" + ")",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The expected build is compared with ordinal equality against baseBuild inside Validate.
    /// </summary>
    internal static RepairIndex Parse(byte[] payload, string expectedBuild) {
        if (payload == null || payload.Length == 0 ||
                payload.Length > MaxPayloadBytes) {
            throw new InvalidDataException("The signed repair index has an invalid size.");
        }
        var serializer = new JavaScriptSerializer {
            MaxJsonLength = MaxPayloadBytes,
            RecursionLimit = 16
        };
        RepairIndex index;
        try { index = serializer.Deserialize<RepairIndex>(Utf8.GetString(payload)); }
        catch (ArgumentException exception) { throw new InvalidDataException("The signed repair index is not valid JSON.", exception); }
        catch (InvalidOperationException exception) { throw new InvalidDataException("The signed repair index is not valid JSON.", exception); }
        Validate(index, expectedBuild);
        return index;
    }

    internal static void Validate(RepairIndex index, string expectedBuild) {
        // (chunkBytes & (chunkBytes - 1)) is zero only for powers of two: 65536 & 65535 is 0,
        // while 98304 & 98303 is not.
        if (index == null || index.schema != 1 || !PatchContract.IsBuild(index.baseBuild) ||
                index.baseBuild != expectedBuild || index.chunkBytes < MinChunkBytes ||
                index.chunkBytes > MaxChunkBytes || (index.chunkBytes & (index.chunkBytes - 1)) != 0 ||
                index.files == null || index.files.Length == 0) {
            throw new InvalidDataException("The signed repair index does not match the selected Shardwake build.");
        }
        // Both sets ignore case, so A.pck and a.pck collide as they would on a case-insensitive
        // file system.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ancestors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        RepairFile dependencies = null;
        foreach (var file in index.files) {
            if (file == null || !IsSafePath(file.path) || file.size < 0 ||
                    !PatchContract.IsSha256(file.sha256) || !paths.Add(file.path) ||
                    ancestors.Contains(file.path) || file.size > long.MaxValue - total) {
                throw new InvalidDataException("The repair index contains an invalid, duplicate, or conflicting file.");
            }
            total += file.size;
            // Each prefix before a slash is a directory. If a file of that name was listed
            // earlier, both cannot exist, which covers the reverse order of the check above.
            for (var slash = file.path.IndexOf('/');
                    slash >= 0;
                    slash = file.path.IndexOf('/', slash + 1)) {
                var ancestor = file.path.Substring(0, slash);
                if (paths.Contains(ancestor)) {
                    throw new InvalidDataException("Two repair paths conflict.");
                }
                ancestors.Add(ancestor);
            }
            if (file.chunks != null) {
                // The number of chunks rounds up: a size of 65537 with 65536-byte chunks gives
                // (65536 / 65536) + 1 = 2. A zero-size file must not list chunks, because its
                // count is 0.
                var chunkCount = file.size == 0
                    ? 0L
                    : ((file.size - 1) / index.chunkBytes) + 1;
                if (chunkCount == 0L || file.chunks.LongLength != chunkCount) {
                    throw new InvalidDataException("A repair file has an invalid chunk count.");
                }
                foreach (var digest in file.chunks) {
                    if (!PatchContract.IsSha256(digest)) {
                        throw new InvalidDataException("A repair chunk has an invalid SHA-256.");
                    }
                }
            }
            if (file.path == "patches/" + PatchContract.BundledPack) {
                dependencies = file;
            }
        }
        // Ordinal set lookup under the set's case-insensitive comparer.
        if (!paths.Contains("Shardwake.exe") || !paths.Contains("Shardwake.pck") ||
                !paths.Contains("Shardwake.build.json")) {
            throw new InvalidDataException("The repair index is missing essential Shardwake client files.");
        }
        // The alpha build's dependency pack is required with its exact digest,
        // not by trust of all patches/*.
        if (expectedBuild == PatchContract.BundledBase) {
            if (!paths.Contains(InstalledList) || dependencies == null ||
                    dependencies.size != PatchContract.BundledSize ||
                    dependencies.sha256 != PatchContract.BundledHash) {
                throw new InvalidDataException("The repair index is missing the verified bundled alpha dependency.");
            }
        }
    }

    // Exclusions are launcher/distribution ownership, not user save data.
    // The release Setup installer is in this exclusion set because it is not a
    // member of the signed build.
    internal static bool IsSafePath(string path) {
        // Only forward slashes separate segments; any backslash refuses the path.
        if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0) return false;
        var parts = path.Split('/');
        foreach (var part in parts) {
            // Empty segments refuse leading, trailing and doubled slashes. Trailing dots or
            // spaces, reserved device names and launcher-owned prefixes are refused in any
            // segment.
            if (part.Length == 0 || part == "." || part == ".." ||
                    part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(InvalidName) >= 0 ||
                    PatchContract.IsDeviceName(part) ||
                    ExtraDeviceName.IsMatch(part) ||
                    part.StartsWith(".shardwake-", StringComparison.OrdinalIgnoreCase) ||
                    part.StartsWith(".launcher-", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
        }
        // Only a path two segments long passes here. The installed list is matched exactly and
        // ordinally; any other name must pass IsPackName.
        if (string.Equals(parts[0], "patches", StringComparison.OrdinalIgnoreCase)) {
            // Under patches/ only the installed list and pack files directly
            // inside the folder are accepted.
            return parts.Length == 2 &&
                (path == InstalledList || PatchContract.IsPackName(parts[1]));
        }
        // Paths outside patches/ must also be outside the launcher-owned set.
        return !IsExcluded(path);
    }

    /// <summary>
    /// Compares the whole relative path, so the prefix rules also match paths nested under a folder
    /// with such a name.
    /// </summary>
    internal static bool IsExcluded(string path) {
        return string.Equals(path, ".no_auto_update", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, ".shardwake-launcher.lock", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "INSTALL-RECEIPT.txt", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("Channel.", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("ShardwakeLauncher.", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("Publisher.", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "Setup.exe", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Immutable summary of a repair run, set only through the internal constructor.
/// </summary>
internal sealed class RepairResult {
    public string Build {
        get;
        private set;
    }

    public int CheckedFiles {
        get;
        private set;
    }

    public int DamagedFiles {
        get;
        private set;
    }

    public int RepairedFiles {
        get;
        private set;
    }

    public long DownloadBytes {
        get;
        private set;
    }

    internal RepairResult(
            string build, int checkedFiles, int damagedFiles,
            int repairedFiles, long downloadBytes) {
        Build = build;
        CheckedFiles = checkedFiles;
        DamagedFiles = damagedFiles;
        RepairedFiles = repairedFiles;
        DownloadBytes = downloadBytes;
    }
}
