/*
 * Verifies an install against the signed repair index of its build and mends it in place. Every
 * listed file is checked by size and SHA-256, chunk by chunk where the index lists chunks. Only
 * the damaged chunks are fetched, in parallel ranges that ParallelFetch checks against their
 * digests, and each mended file is hashed again whole. The pending marker is written before the
 * first change and removed only once every file is intact, so update and play refuse a folder
 * whose repair was interrupted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class RepairService {
    private const int BufferBytes = 256 * 1024;
    private readonly LauncherService launcher;

    internal RepairService(LauncherService launcher) {
        this.launcher = launcher;
    }

    /// <summary>
    /// Skips ValidateInstall on purpose: a folder with a pending repair marker must stay
    /// repairable. Task.Run keeps the hashing and network work off the caller's thread.
    /// </summary>
    internal Task<RepairResult> RepairAsync(string install, IProgress<PatchProgress> progress, CancellationToken token) {
        return Task.Run(async () => {
            if (string.IsNullOrWhiteSpace(install)) throw new ArgumentException("Choose the folder containing Shardwake.exe.");
            var root = new DirectoryInfo(Path.GetFullPath(install)).FullName;
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Choose the folder containing Shardwake.exe.");
            var build = InstalledBuild(root) ?? launcher.RepairFallbackBuild();
            if (build == null) throw new InvalidDataException("The selected folder names no Shardwake build to repair.");
            using (launcher.LockForRepair(root)) {
                var channel = launcher.RepairChannel(build);
                var signed = await LauncherService.Fetch(new Uri(channel, "repair.json"), token).ConfigureAwait(false);
                var index = RepairManifestFormat.Parse(launcher.VerifySignedPayload(signed), build);
                var damaged = new List<KeyValuePair<RepairFile, List<Piece>>>();
                var checkTotal = index.files.Sum(file => file.size);
                long checkedBytes = 0;
                foreach (var file in index.files) {
                    // A valid list of applied patches differs from the build's own copy, and
                    // replacing it would forget the installed packs.
                    var pieces = file.path == RepairManifestFormat.InstalledList && launcher.HasValidPatchList(root, build)
                        ? new List<Piece>()
                        : DamagedPieces(PathOf(root, file), file, index.chunkBytes, token);
                    if (pieces == null || pieces.Count > 0) damaged.Add(new KeyValuePair<RepairFile, List<Piece>>(file, pieces ?? new List<Piece>()));
                    checkedBytes += file.size;
                    LauncherService.Report(progress, checkedBytes, checkTotal, "Checking " + file.path);
                }
                long downloaded = 0;
                if (damaged.Count > 0) {
                    downloaded = await Mend(root, channel, index.chunkBytes, damaged, progress, token).ConfigureAwait(false);
                }
                File.Delete(Path.Combine(root, RepairManifestFormat.MarkerName));
                return new RepairResult(build, index.files.Length, damaged.Count, damaged.Count, downloaded);
            }
        }, token);
    }

    /// <summary>
    /// Returns null when the build file is missing, unreadable or names no valid build, so the
    /// configured fallback build is used instead.
    /// </summary>
    private static string InstalledBuild(string root) {
        try {
            // Read as ReadInstall reads it: within the launcher's size cap and not through a reparse point.
            var text = new UTF8Encoding(false, true).GetString(LauncherService.ReadSmall(Path.Combine(root, "Shardwake.build.json")));
            var info = LauncherService.Json().Deserialize<LauncherService.BuildInfo>(text.TrimStart('\uFEFF'));
            return info != null && PatchContract.IsBuild(info.build) ? info.build : null;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        } catch (ArgumentException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    private static string PathOf(string root, RepairFile file) {
        return Path.Combine(root, file.path.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// One checked and fetched span of a file with its digest.
    /// </summary>
    private sealed class Piece {
        internal long Start;
        internal long Length;
        internal string Digest;
    }

    /// <summary>
    /// The file's chunks, or the whole file as one piece with the file's own digest; an empty file
    /// has none.
    /// </summary>
    private static IEnumerable<Piece> Pieces(RepairFile file, int chunkBytes) {
        if (file.chunks == null) return file.size > 0 ? new[] { new Piece { Start = 0, Length = file.size, Digest = file.sha256 } } : new Piece[0];
        return file.chunks.Select((digest, n) => new Piece { Start = (long)n * chunkBytes, Length = Math.Min(chunkBytes, file.size - (long)n * chunkBytes), Digest = digest });
    }

    /// <summary>
    /// Lists the pieces whose bytes on disk do not match their digests. An empty list means the
    /// file is intact; null means every piece matches but the file still differs, for example in
    /// its length, so it is damaged with nothing to fetch.
    /// </summary>
    private static List<Piece> DamagedPieces(string path, RepairFile file, int chunkBytes, CancellationToken token) {
        var damaged = new List<Piece>();
        var length = File.Exists(path) ? new FileInfo(path).Length : -1;
        using (var input = length < 0 ? null : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes))
        using (var whole = SHA256.Create()) {
            var buffer = new byte[BufferBytes];
            foreach (var piece in Pieces(file, chunkBytes)) {
                if (input == null || piece.Start + piece.Length > length || Digest(input, piece, whole, buffer, token) != piece.Digest) damaged.Add(piece);
            }
            if (damaged.Count > 0) return damaged;
            whole.TransformFinalBlock(new byte[0], 0, 0);
            return length == file.size && LauncherService.Hex(whole.Hash) == file.sha256 ? damaged : null;
        }
    }

    /// <summary>
    /// Hashes one piece and also feeds it to the whole-file hash, which sees every piece in order
    /// as long as none has failed.
    /// </summary>
    private static string Digest(FileStream input, Piece piece, SHA256 whole, byte[] buffer, CancellationToken token) {
        input.Position = piece.Start;
        var bytes = piece.Length;
        using (var sha = SHA256.Create()) {
            while (bytes > 0) {
                token.ThrowIfCancellationRequested();
                var count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, bytes));
                if (count == 0) break;
                sha.TransformBlock(buffer, 0, count, null, 0);
                whole.TransformBlock(buffer, 0, count, null, 0);
                bytes -= count;
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return LauncherService.Hex(sha.Hash);
        }
    }

    /// <summary>
    /// Writes the marker, sizes every damaged file, fetches its damaged pieces through one shared
    /// ParallelFetch.Run and hashes each file again. Returns the bytes downloaded.
    /// </summary>
    private static async Task<long> Mend(string root, Uri channel, int chunkBytes, List<KeyValuePair<RepairFile, List<Piece>>> damaged, IProgress<PatchProgress> progress, CancellationToken token) {
        using (var marker = new FileStream(Path.Combine(root, RepairManifestFormat.MarkerName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) marker.Flush(true);
        var total = damaged.Sum(item => item.Value.Sum(piece => piece.Length));
        long received = 0;
        var gate = new object();
        var rate = new DownloadRate();
        var timer = Stopwatch.StartNew();
        LauncherService.Report(progress, 0, total, "Repairing", true, 0);
        Action<long> add = bytes => {
            lock (gate) {
                received += bytes;
                if (bytes > 0) rate.Add((int)bytes);
                // Reported by elapsed time, as the update does, so the window is not flooded.
                if (timer.ElapsedMilliseconds >= 120) {
                    LauncherService.Report(progress, received, total, "Repairing", true, rate.Sample());
                    timer.Restart();
                }
            }
        };
        var work = new List<Func<CancellationToken, Task>>();
        foreach (var item in damaged) {
            var file = item.Key;
            var path = PathOf(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) output.SetLength(file.size);
            var uri = new Uri(channel, string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString)));
            foreach (var piece in item.Value) {
                work.Add(t => ParallelFetch.Range(uri, path, piece.Start, piece.Length, file.size, piece.Digest, file.path, t, add));
            }
        }
        await ParallelFetch.Run(work, token).ConfigureAwait(false);
        LauncherService.Report(progress, received, total, "Verifying repaired files");
        foreach (var item in damaged) {
            var left = DamagedPieces(PathOf(root, item.Key), item.Key, chunkBytes, token);
            if (left == null || left.Count > 0) throw new InvalidDataException("The repaired file failed its SHA-256 check: " + item.Key.path);
        }
        return received;
    }
}
