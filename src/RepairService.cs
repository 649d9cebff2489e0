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
using System.Web.Script.Serialization;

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
                var damaged = new List<KeyValuePair<RepairFile, List<long>>>();
                var checkTotal = index.files.Sum(file => file.size);
                long checkedBytes = 0;
                foreach (var file in index.files) {
                    // A valid list of applied patches differs from the build's own copy, and
                    // replacing it would forget the installed packs.
                    var pieces = file.path == RepairManifestFormat.InstalledList && launcher.HasValidPatchList(root, build)
                        ? new List<long>()
                        : DamagedPieces(PathOf(root, file), file, index.chunkBytes, token);
                    if (pieces == null) damaged.Add(new KeyValuePair<RepairFile, List<long>>(file, new List<long>()));
                    else if (pieces.Count > 0) damaged.Add(new KeyValuePair<RepairFile, List<long>>(file, pieces));
                    checkedBytes += file.size;
                    Report(progress, new PatchProgress(checkedBytes, checkTotal, "Checking " + file.path));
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
            var text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(Path.Combine(root, "Shardwake.build.json")));
            var info = new JavaScriptSerializer().Deserialize<LauncherService.BuildInfo>(text.TrimStart('\uFEFF'));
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
    /// A file without chunks is one piece with the file's own digest; an empty one has none.
    /// </summary>
    private static long PieceCount(RepairFile file) {
        return file.chunks != null ? file.chunks.LongLength : (file.size > 0 ? 1 : 0);
    }

    private static long PieceBytes(RepairFile file, int chunkBytes) {
        return file.chunks != null ? chunkBytes : file.size;
    }

    /// <summary>
    /// Lists the pieces whose bytes on disk do not match their digests. An empty list means the
    /// file is intact; null means every piece matches but the file still differs, for example in
    /// its length, so it is damaged with nothing to fetch.
    /// </summary>
    private static List<long> DamagedPieces(string path, RepairFile file, int chunkBytes, CancellationToken token) {
        var damaged = new List<long>();
        var length = File.Exists(path) ? new FileInfo(path).Length : -1;
        var pieceBytes = PieceBytes(file, chunkBytes);
        using (var input = length < 0 ? null : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes))
        using (var whole = SHA256.Create()) {
            var buffer = new byte[BufferBytes];
            for (long piece = 0; piece < PieceCount(file); piece++) {
                var start = piece * pieceBytes;
                var bytes = Math.Min(pieceBytes, file.size - start);
                var digest = file.chunks != null ? file.chunks[piece] : file.sha256;
                if (input == null || start + bytes > length || Digest(input, start, bytes, whole, buffer, token) != digest) damaged.Add(piece);
            }
            if (damaged.Count > 0) return damaged;
            whole.TransformFinalBlock(new byte[0], 0, 0);
            return length == file.size && Hex(whole.Hash) == file.sha256 ? damaged : null;
        }
    }

    /// <summary>
    /// Hashes one piece and also feeds it to the whole-file hash, which sees every piece in order
    /// as long as none has failed.
    /// </summary>
    private static string Digest(FileStream input, long start, long bytes, SHA256 whole, byte[] buffer, CancellationToken token) {
        input.Position = start;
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
            return Hex(sha.Hash);
        }
    }

    /// <summary>
    /// Writes the marker, sizes every damaged file, fetches its damaged pieces through one shared
    /// ParallelFetch.Run and hashes each file again. Returns the bytes downloaded.
    /// </summary>
    private static async Task<long> Mend(string root, Uri channel, int chunkBytes, List<KeyValuePair<RepairFile, List<long>>> damaged, IProgress<PatchProgress> progress, CancellationToken token) {
        using (var marker = new FileStream(Path.Combine(root, RepairManifestFormat.MarkerName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) marker.Flush(true);
        var total = damaged.Sum(item => item.Value.Sum(piece => Math.Min(PieceBytes(item.Key, chunkBytes), item.Key.size - piece * PieceBytes(item.Key, chunkBytes))));
        long received = 0;
        var gate = new object();
        var rate = new DownloadRate();
        var timer = Stopwatch.StartNew();
        Report(progress, new PatchProgress(0, total, "Repairing", true, 0));
        Action<long> add = bytes => {
            lock (gate) {
                received += bytes;
                if (bytes > 0) rate.Add((int)bytes);
                // Reported by elapsed time, as the update does, so the window is not flooded.
                if (timer.ElapsedMilliseconds >= 120) {
                    Report(progress, new PatchProgress(received, total, "Repairing", true, rate.Sample()));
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
            var pieceBytes = PieceBytes(file, chunkBytes);
            foreach (var piece in item.Value) {
                var start = piece * pieceBytes;
                var digest = file.chunks != null ? file.chunks[piece] : file.sha256;
                work.Add(t => ParallelFetch.Range(uri, path, start, Math.Min(pieceBytes, file.size - start), file.size, digest, file.path, t, add));
            }
        }
        await ParallelFetch.Run(work, token).ConfigureAwait(false);
        Report(progress, new PatchProgress(received, total, "Verifying repaired files"));
        foreach (var item in damaged) {
            var left = DamagedPieces(PathOf(root, item.Key), item.Key, chunkBytes, token);
            if (left == null || left.Count > 0) throw new InvalidDataException("The repaired file failed its SHA-256 check: " + item.Key.path);
        }
        return received;
    }

    private static string Hex(byte[] bytes) {
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static void Report(IProgress<PatchProgress> progress, PatchProgress value) {
        if (progress != null) progress.Report(value);
    }
}
