/*
 * Keeps a Shardwake install folder in step with a signed patch channel and starts the game. Each
 * public entry point first validates the folder through ReadInstall. PlanUpdate then fetches
 * channel.json, verifies its RSA signature against the configured public key, merges the feed's
 * packs with any bundled required pack and decides which packs must be downloaded. ApplyAsync
 * holds an exclusive lock file in the install root for the whole run and downloads missing packs
 * into a staging folder in fixed blocks, with a sidecar listing finished blocks. It verifies every
 * pack, writes a new installed.json and swaps everything in through ActivatePatches, which rolls
 * back on failure. Launch takes the same lock and repeats the on-disk checks before starting the
 * game process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LauncherService {
	/// <summary>
	/// Lock file in the install root that AcquireLock opens with FileShare.None. While one caller
	/// holds it, any other open of it fails, so updates and launches on the same install cannot
	/// overlap.
	/// </summary>
	private const string TransferLock = ".shardwake-launcher.lock";
	/// <summary>
	/// Marker file that EnsureOwnershipMarker creates in the install root. On rollback,
	/// ActivatePatches deletes it only if this run created it.
	/// </summary>
	private const string UpdateMarker = ".no_auto_update";
	/// <summary>
	/// Hidden staging folder under the install root. StagePath names each partial download inside
	/// it.
	/// </summary>
	private const string DownloadFolderName = ".shardwake-patch-downloads";
	private const int FlushCheckpointBytes = 8 * 1024 * 1024;
	/// <summary>
	/// Buffer size for file streams and network reads.
	/// </summary>
	private const int BufferBytes = 256 * 1024;
	/// <summary>
	/// Size cap shared by ReadSmall, Fetch and the JSON serializer's MaxJsonLength. Config files,
	/// installed.json, channel.json and news.json larger than 1 MiB are rejected.
	/// </summary>
	private const int MaxManifestBytes = 1024 * 1024;
	/// <summary>
	/// Idle timeout per request. Fetch re-arms it before every read, so it limits a stall between
	/// chunks, not the total transfer time.
	/// </summary>
	private const int RequestSeconds = 30;
	/// <summary>
	/// Download block size. Example: a 104857600-byte pack gives BlockCount 4, with three blocks of
	/// 33554432 bytes and a last block of 4194304 bytes.
	/// </summary>
	private const long PackBlockBytes = 32L * 1024 * 1024;
	/// <summary>
	/// Strict UTF-8: invalid byte sequences throw instead of becoming replacement characters.
	/// GetString keeps a leading byte-order mark as U+FEFF, so callers strip it after trimming.
	/// </summary>
	private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
	/// <summary>
	/// Matches a whole Content-Range value, for example "bytes 1048576-5242879/5242880", and
	/// captures the start, end and total for ResponseStart.
	/// </summary>
	private static readonly Regex ContentRange = new Regex(@"\Abytes ([0-9]+)-([0-9]+)/([0-9]+)\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// Folder that holds Channel.url.txt, Channel.public.xml and the optional
	/// Channel.repair-build.txt.
	/// </summary>
	private readonly string configDirectory;
	/// <summary>
	/// When true, ReadFeedRoot also accepts plain http, but only for a loopback host.
	/// </summary>
	private readonly bool allowLoopbackHttp;

	public LauncherService(string configDirectory, bool allowLoopbackHttp) {
		this.configDirectory = configDirectory;
		this.allowLoopbackHttp = allowLoopbackHttp;
	}

	public bool IsUpdateChannelConfigured {
		get {
			// Only checks that both files exist. Their contents are validated when ReadFeedRoot
			// and VerifyManifest read them.
			return File.Exists(Path.Combine(configDirectory, "Channel.url.txt")) && File.Exists(Path.Combine(configDirectory, "Channel.public.xml"));
		}
	}

	/// <summary>
	/// Channel URI for a given build instead of the install's own build. The identifier must pass
	/// PatchContract.IsBuild before it is appended as a path segment.
	/// </summary>
	internal Uri RepairChannel(string build) {
		if (!PatchContract.IsBuild(build)) throw new InvalidDataException("The Shardwake repair build identifier is invalid.");
		return ReadChannel(build);
	}

	internal string RepairFallbackBuild() {
		string pinPath = Path.Combine(configDirectory, "Channel.repair-build.txt");
		if (!File.Exists(pinPath)) return null;
		// Returns null when no pin file exists. Content that fails IsBuild throws instead, so a
		// damaged pin is never treated like a missing one.
		string build = Utf8.GetString(ReadSmall(pinPath)).Trim().TrimStart('\uFEFF');
		if (!PatchContract.IsBuild(build)) throw new InvalidDataException("The configured Shardwake repair build identifier is invalid.");
		return build;
	}

	/// <summary>
	/// Builds a minimal Install with only Root and Game, because ReadInstall refuses a folder that
	/// still has a pending repair marker. The caller owns the returned stream and releases the lock
	/// by disposing it. If the game is running, the lock is released before the exception escapes.
	/// </summary>
	internal IDisposable LockForRepair(string root) {
		Install place = new Install{ Root = root, Game = Path.Combine(root, "Shardwake.exe") };
		FileStream transferLock = AcquireLock(place);
		try {
			DemandGameClosed(place);
			return transferLock;
		} catch {
			transferLock.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Looser check that skips ReadInstall and returns false on any parse or validation failure.
	/// Example: for a build with a required pack, an installed list [required, x.pck] gives true,
	/// while [x.pck] gives false.
	/// </summary>
	internal bool HasValidPatchList(string root, string build) {
		string listPath = Path.Combine(root, "patches", "installed.json");
		if (!File.Exists(listPath)) return false;
		try {
			Install place = new Install { Root = root, Build = build, InstalledPath = listPath };
			InstalledList installed = ReadInstalled(place);
			Pack[] required = Required(build);
			// Only index 0 is compared, because PlanUpdate always puts the required pack first and
			// Launch demands it there.
			return required.Length == 0 || (installed.patches.Length >= required.Length && SamePack(installed.patches[0], required[0]));
		} catch (InvalidDataException) {
			return false;
		} catch (ArgumentException) {
			return false;
		} catch (InvalidOperationException) {
			return false;
		}
	}

	/// <summary>
	/// Returns the normalized full path of the root once every ReadInstall check has passed.
	/// </summary>
	public string ValidateInstall(string install) { return ReadInstall(install).Root; }

	public PatchStatus GetLocalStatus(string install) {
		Install place = ReadInstall(install);
		InstalledList installed = ReadInstalled(place);
		// Offline status built from the same constructor PlanUpdate uses: no channel version, zero
		// bytes to download and no update available.
		return new PatchStatus(place.Build, installed.version, null, 0, false);
	}

	/// <summary>
	/// Read-only check: no lock is taken and nothing is written. Task.Run keeps the network work
	/// and full pack hashing in PlanUpdate off the caller's thread.
	/// </summary>
	public Task<PatchStatus> CheckAsync(string install, CancellationToken token) {
		return Task.Run(async () => {
			Install place = ReadInstall(install);
			PatchPlan plan = await PlanUpdate(place, token).ConfigureAwait(false);
			return plan.Status;
		}, token);
	}

	public Task<PatchStatus> ApplyAsync(string install, IProgress<PatchProgress> progress, CancellationToken token) {
		return Task.Run(async () => {
			Install place = ReadInstall(install);
			// The lock is held from planning through download and activation. The game is checked
			// again after downloading, because a download can take long enough for it to be
			// started.
			using (FileStream transferLock = AcquireLock(place)) {
				DemandGameClosed(place);
				PatchPlan plan = await PlanUpdate(place, token).ConfigureAwait(false);
				if (!plan.Status.UpdateAvailable) return plan.Status;

				Directory.CreateDirectory(place.PatchFolder);
				DemandPlain(place.PatchFolder);
				// Free space is compared only against the bytes still to fetch, meaning each
				// pack's size minus what is already staged. Activation renames files within the
				// same root, so it needs no extra space.
				long freeBytes = new DriveInfo(Path.GetPathRoot(place.Root)).AvailableFreeSpace;
				if (freeBytes < plan.Status.DownloadBytes) throw new IOException("The game drive does not have enough space for the update.");

				List<KeyValuePair<Pack, string>> pending = new List<KeyValuePair<Pack, string>>();
				string listTemporary = null;
				try {
					// totalBytes starts at what is already staged, and downloadTotal is the full
					// size of every transfer. Example: packs of 100 and 50 bytes with 40 staged in
					// the first start reporting at 40 of 150.
					long totalBytes = plan.Downloads.Sum(transfer => transfer.AvailableBytes);
					long downloadTotal = plan.Downloads.Sum(transfer => transfer.Pack.size);
					if (plan.Downloads.Count > 0) {
						Directory.CreateDirectory(place.DownloadFolder);
						DemandPlain(place.DownloadFolder);
					}
					Report(progress, totalBytes, downloadTotal, totalBytes > 0 ? "Resuming update" : "Preparing update");
					foreach (PatchTransfer transfer in plan.Downloads) {
						Pack pack = transfer.Pack;
						// before is the byte count of all earlier packs, so each pack's own
						// progress is offset into the overall figure. Example: 20 bytes into a
						// second pack after a 100-byte first pack reports 120.
						long before = totalBytes - transfer.AvailableBytes;
						// A stage already complete without a sidecar, where AvailableBytes equals
						// the size, is not downloaded again. Stages tracked by a sidecar are
						// capped below the size, so they always pass through
						// DownloadPatchParallel's final verification.
						if (transfer.AvailableBytes < pack.size) {
							await DownloadPatchParallel(
								new Uri(plan.Channel, pack.file), transfer.StagePath, pack, token,
								(bytes, downloading, bytesPerSecond) => Report(progress, before + bytes, downloadTotal,
									(downloading ? "Downloading " : "Verifying ") + pack.file, downloading, bytesPerSecond)).ConfigureAwait(false);
						}
						pending.Add(new KeyValuePair<Pack, string>(pack, transfer.StagePath));
						// Snaps the running total to the exact pack size, whatever the block-level
						// reports added up to.
						totalBytes = before + pack.size;
						Report(progress, totalBytes, downloadTotal, "Verified " + pack.file);
					}
					// Time has passed since planning, so the game process and the patch folder's
					// reparse state are checked again before anything on disk changes.
					token.ThrowIfCancellationRequested();
					DemandGameClosed(place);
					DemandPlain(place.PatchFolder);
					Report(progress, totalBytes, downloadTotal, "Activating verified patches");
					// The new list records every requested pack, not only the downloaded ones,
					// together with the feed's version and sequence.
					InstalledList newList = new InstalledList {
						@base = place.Build,
						version = plan.Manifest.version,
						launcherSequence = plan.Manifest.sequence,
						patches = plan.Packs
					};
					// The list is written to a temporary file and flushed to disk, so
					// ActivatePatches only has to swap it in. The finally block removes it if
					// activation never consumed it.
					listTemporary = NewTemporary(place.PatchFolder);
					using (FileStream output = new FileStream(listTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
						byte[] listBytes = Utf8.GetBytes(Json().Serialize(newList) + "\n");
						output.Write(listBytes, 0, listBytes.Length);
						output.Flush(true);
					}
					// Last point where cancellation leaves the install untouched. After it,
					// ActivatePatches either completes or rolls back.
					token.ThrowIfCancellationRequested();
					ActivatePatches(place, pending, listTemporary);
					return new PatchStatus(place.Build, newList.version, newList.version, 0, false);
				} finally {
					RemoveTemporary(listTemporary);
				}
			}
		}, token);
	}

	public void Play(string install) { Launch(install, null, null); }

	/// <summary>
	/// A non-null ownSmokeLog selects a headless run with a redirected profile and returns the
	/// Process, which the caller then owns. A normal launch returns null.
	/// </summary>
	internal Process Launch(string install, string ownSmokeLog, string smokeProfile) {
		Install place = ReadInstall(install);
		using (FileStream transferLock = AcquireLock(place)) {
			DemandGameClosed(place);
			InstalledList installed = ReadInstalled(place);
			// The required pack must be the first installed entry and exist with the right size
			// and a readable pack directory. Only size and directory are checked here, not the
			// SHA-256.
			foreach (Pack pack in Required(place.Build)) {
				if (installed.patches.Length == 0 || !SamePack(installed.patches[0], pack) || !HasPackDirectory(Path.Combine(place.PatchFolder, pack.file), pack.size)) {
					throw new IOException("This alpha install is missing its bundled dependency pack. Select an intact installation.");
				}
			}
			// ReadInstalled reports sequence 0 when no list exists, so the per-pack check only
			// applies after the launcher has installed something.
			if (installed.launcherSequence > 0) {
				foreach (Pack pack in installed.patches) {
					if (!HasPackDirectory(Path.Combine(place.PatchFolder, pack.file), pack.size)) {
						throw new IOException("Patch " + pack.file + " is missing or damaged. Check for updates and apply the repair before playing.");
					}
				}
			}
			// Launching a newly retrieved release-1 build may install its first
			// patch pack. Publish the launcher boundary before we let the game query
			// the network, without treating a normal vanilla base-build launch as
			// permission to write into the user's install.
			if (installed.launcherSequence > 0 || ownSmokeLog != null || IsUpdateChannelConfigured) EnsureOwnershipMarker(place);
			// UseShellExecute must be false for the EnvironmentVariables set below to take effect.
			ProcessStartInfo startInfo = new ProcessStartInfo(place.Game) { WorkingDirectory = place.Root, UseShellExecute = false };
			if (ownSmokeLog != null) {
				// The smoke run is headless, writes its log to the quoted ownSmokeLog path and
				// points its servers at the IPv6 loopback address. The profile variables below
				// redirect per-user storage to smokeProfile.
				startInfo.Arguments = "--headless --max-fps 60 --quit-after 2700 --log-file \"" + ownSmokeLog + "\" -- --server=[::1] --update-server=http://[::1]:1";
				startInfo.EnvironmentVariables["APPDATA"] = smokeProfile;
				startInfo.EnvironmentVariables["LOCALAPPDATA"] = smokeProfile;
				startInfo.EnvironmentVariables["HOME"] = smokeProfile;
				startInfo.EnvironmentVariables["USERPROFILE"] = smokeProfile;
				startInfo.CreateNoWindow = true;
			}
			Process process = Process.Start(startInfo);
			// Process.Start can return null. For normal play the handle is disposed at once, which
			// does not end the game.
			if (process == null) throw new IOException("Windows could not start Shardwake.");
			if (ownSmokeLog == null) {
				process.Dispose();
				return null;
			}
			return process;
		}
	}

	/// <summary>
	/// Enforces a monotonic sequence. A feed older than the installed sequence is rejected. An
	/// equal sequence must repeat the installed version and pack list exactly. A higher sequence,
	/// or any missing or damaged pack, makes an update available.
	/// </summary>
	private async Task<PatchPlan> PlanUpdate(Install place, CancellationToken token) {
		Uri channel = ReadChannel(place.Build);
		byte[] signedBytes = await Fetch(new Uri(channel, "channel.json"), token).ConfigureAwait(false);
		Manifest manifest = VerifyManifest(signedBytes);
		// Only schema 1 is accepted, and the feed's base build must match the install's build
		// exactly (ordinal comparison).
		if (manifest.schema != 1 || !string.Equals(manifest.baseBuild, place.Build, StringComparison.Ordinal)) {
			throw new InvalidDataException("The patch channel does not match this base build.");
		}
		if (manifest.sequence <= 0 || !PatchContract.IsVersion(manifest.version)) throw new InvalidDataException("The patch channel has an invalid version.");
		ValidatePacks(manifest.patches);
		InstalledList installed = ReadInstalled(place);
		// Example: with installed sequence 5, a feed at sequence 4 throws here. A feed at sequence
		// 6 proceeds.
		if (manifest.sequence < installed.launcherSequence) throw new InvalidDataException("The channel is older than the installed patch version.");
		Pack[] required = Required(place.Build);
		// requested starts with the required packs, so a bundled pack stays at index 0. Feed
		// entries with the same name must be identical to it, and all other entries are appended
		// in feed order.
		List<Pack> requested = new List<Pack>(required);
		foreach (Pack next in manifest.patches) {
			Pack existing = requested.FirstOrDefault(pack => pack.file == next.file);
			if (existing != null) {
				if (!SamePack(existing, next)) throw new InvalidDataException("The channel conflicts with a required bundled patch.");
			} else {
				requested.Add(next);
			}
		}
		// Checked again after the merge. The merge compares names with ordinal ==, but
		// ValidatePacks treats names that differ only in case as duplicates. It also enforces the
		// 2048-entry limit on the combined list.
		ValidatePacks(requested.ToArray());
		// Example: installed sequence 3, version "1.2", packs [a, b]. The same feed again is
		// accepted. Sequence 3 with [a, c] or a different version string throws.
		if (manifest.sequence == installed.launcherSequence &&
			(!string.Equals(manifest.version, installed.version, StringComparison.Ordinal) || !SameList(installed.patches, requested))) {
			throw new InvalidDataException("The channel tried to reuse an installed patch sequence.");
		}

		// ValidatePacks has already rejected duplicate names, so ToDictionary cannot fail on a
		// repeated key here.
		Dictionary<string, Pack> installedByFile = installed.patches.ToDictionary(pack => pack.file, StringComparer.OrdinalIgnoreCase);
		DemandPlain(place.DownloadFolder);
		List<PatchTransfer> downloads = new List<PatchTransfer>();
		long requiredBytes = 0;
		foreach (Pack pack in requested) {
			token.ThrowIfCancellationRequested();
			Pack currentCopy;
			// A published file name stays tied to one exact content, so a reused name with new
			// bytes throws instead of overwriting.
			if (installedByFile.TryGetValue(pack.file, out currentCopy) && !SamePack(currentCopy, pack)) {
				throw new InvalidDataException("A published patch filename was reused with different contents.");
			}
			string finalPath = Path.Combine(place.PatchFolder, pack.file);
			// Every requested pack is hashed in full here, so a check reads all installed packs
			// from disk.
			if (!VerifyDiskPack(finalPath, pack, token)) {
				// A required pack that the feed does not also publish has nowhere to be downloaded
				// from, so its damage is fatal. If the feed lists the identical pack, it is
				// downloaded like any other.
				if (required.Contains(pack) && !manifest.patches.Any(next => SamePack(next, pack))) {
					throw new IOException("The bundled dependency pack is missing or damaged. Select an intact installation.");
				}
				string stagePath = StagePath(place, pack);
				long availableBytes = AvailableStagedBytes(stagePath, pack, token);
				downloads.Add(new PatchTransfer { Pack = pack, StagePath = stagePath, AvailableBytes = availableBytes });
				// Counts only the bytes still missing. checked makes an overflow throw instead of
				// wrapping.
				requiredBytes = checked(requiredBytes + pack.size - availableBytes);
			}
		}
		PatchStatus status = new PatchStatus(place.Build, installed.version, manifest.version, requiredBytes,
			manifest.sequence != installed.launcherSequence || downloads.Count > 0);
		status.HasRetainedDownload = downloads.Any(transfer => transfer.AvailableBytes > 0);
		return new PatchPlan { Channel = channel, Manifest = manifest, Packs = requested.ToArray(), Downloads = downloads, Status = status };
	}

	private Uri ReadChannel(string build) {
		// The trailing slash makes relative names such as "channel.json" resolve inside the build
		// folder instead of replacing its last segment.
		return new Uri(ReadFeedRoot(false), build + "/");
	}

	/// <summary>
	/// Returns null when no channel is configured. An 8-second overall limit is linked to the
	/// caller's token. The caller's own cancellation is rethrown as a cancellation, while the
	/// launcher's timeout becomes an IOException.
	/// </summary>
	internal async Task<byte[]> DownloadNewsAsync(CancellationToken token) {
		Uri feed = ReadFeedRoot(true);
		if (feed == null) return null;
		using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
			timeout.CancelAfter(TimeSpan.FromSeconds(8));
			try { return await Fetch(new Uri(feed, "news.json"), timeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) {
				token.ThrowIfCancellationRequested();
				throw new IOException("The launcher news request timed out.");
			}
		}
	}

	private Uri ReadFeedRoot(bool allowUnconfigured) {
		string urlPath = Path.Combine(configDirectory, "Channel.url.txt");
		if (!File.Exists(urlPath)) {
			if (allowUnconfigured) return null;
			throw new InvalidOperationException("The update channel has not been configured.");
		}
		string text = Utf8.GetString(ReadSmall(urlPath)).Trim().TrimStart('\uFEFF');
		Uri channel;
		// Rejects user info, a query or a fragment, and any scheme other than https, except
		// loopback http when allowLoopbackHttp is set.
		if (!Uri.TryCreate(text, UriKind.Absolute, out channel) || channel.UserInfo.Length != 0 || channel.Query.Length != 0 || channel.Fragment.Length != 0 ||
			(channel.Scheme != Uri.UriSchemeHttps && !(allowLoopbackHttp && channel.Scheme == Uri.UriSchemeHttp && channel.IsLoopback))) {
			throw new InvalidDataException("Use an HTTPS update channel URL.");
		}
		// Normalizes trailing slashes to exactly one, so "…/feed" and "…/feed//" both become
		// "…/feed/".
		return new Uri(channel.AbsoluteUri.TrimEnd('/') + "/");
	}

	/// <summary>
	/// The envelope carries a base64 payload and signature. The signature is checked over the raw
	/// payload bytes before the JSON inside is parsed. A key file containing a &lt;D&gt; element,
	/// the private exponent in RSA XML, is refused. Keys under 2048 bits fail, and verification
	/// uses SHA-256 with PKCS#1 v1.5 padding.
	/// </summary>
	private Manifest VerifyManifest(byte[] bytes) {
		string envelopeText = Utf8.GetString(bytes);
		Envelope envelope = Json().Deserialize<Envelope>(envelopeText);
		if (envelope == null || envelope.payload == null || envelope.signature == null) throw new InvalidDataException("The update channel is missing its signature.");
		byte[] payload = Convert.FromBase64String(envelope.payload);
		byte[] signature = Convert.FromBase64String(envelope.signature);
		byte[] publicKey = ReadSmall(Path.Combine(configDirectory, "Channel.public.xml"));
		string publicXml = Utf8.GetString(publicKey);
		if (publicXml.IndexOf("<D>", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("The launcher trust file must be a public key.");
		using (RSA rsa = RSA.Create()) {
			rsa.FromXmlString(publicXml.Trim().TrimStart('\uFEFF'));
			if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
				throw new InvalidDataException("The update channel signature did not verify.");
			}
		}
		string manifestText = Utf8.GetString(payload);
		Manifest manifest = Json().Deserialize<Manifest>(manifestText);
		if (manifest == null) throw new InvalidDataException("The signed patch list is empty.");
		return manifest;
	}

	/// <summary>
	/// Same envelope and signature checks as VerifyManifest, but returns the verified payload bytes
	/// without parsing them.
	/// </summary>
	internal byte[] VerifySignedPayload(byte[] bytes) {
		string envelopeText = Utf8.GetString(bytes);
		Envelope envelope = Json().Deserialize<Envelope>(envelopeText);
		if (envelope == null || envelope.payload == null || envelope.signature == null) throw new InvalidDataException("The update channel is missing its signature.");
		byte[] payload = Convert.FromBase64String(envelope.payload);
		byte[] signature = Convert.FromBase64String(envelope.signature);
		byte[] publicKey = ReadSmall(Path.Combine(configDirectory, "Channel.public.xml"));
		string publicXml = Utf8.GetString(publicKey);
		if (publicXml.IndexOf("<D>", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException("The launcher trust file must be a public key.");
		using (RSA rsa = RSA.Create()) {
			rsa.FromXmlString(publicXml.Trim().TrimStart('\uFEFF'));
			if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
				throw new InvalidDataException("The update channel signature did not verify.");
			}
		}
		return payload;
	}

	/// <summary>
	/// Changing the build, name, size or hash yields a different staging name, so an old partial
	/// file is never resumed against new contents. The name is 64 hex digits plus ".part".
	/// </summary>
	private static string StagePath(Install place, Pack pack) {
		// Identify an interrupted transfer by its published contents, not by the
		// feed shape. A pack can only be reused if this identity is unchanged.
		string identity = place.Build + "\n" + pack.file + "\n" + pack.size.ToString(CultureInfo.InvariantCulture) + "\n" + pack.sha256;
		using (SHA256 sha = SHA256.Create()) {
			return Path.Combine(place.DownloadFolder, Hex(sha.ComputeHash(Utf8.GetBytes(identity))) + ".part");
		}
	}

	/// <summary>
	/// Reports bytes already staged. With a sidecar, it sums the lengths of the listed blocks, for
	/// example 64 MiB when blocks 0 and 2 of a 100 MiB pack are done. That sum is capped at size−1
	/// so the pack still goes through download and verification. Without a sidecar, a shorter file
	/// counts the whole blocks before its last whole block, as DownloadPatchParallel trusts them,
	/// and only a full-length file that verifies counts in full.
	/// </summary>
	private static long AvailableStagedBytes(string stagePath, Pack pack, CancellationToken token) {
		DemandPlain(stagePath);
		if (!File.Exists(stagePath)) return 0;
		long length = new FileInfo(stagePath).Length;
		string sidecar = stagePath + ".blocks";
		if (File.Exists(sidecar)) {
			long confirmed = 0;
			foreach (long block in ParallelFetch.ReadDone(sidecar, BlockCount(pack)))
				confirmed += BlockLength(pack, block);
			return Math.Min(confirmed, pack.size - 1);
		}
		if (length < pack.size) return TrustedLegacyBlocks(length) * PackBlockBytes;
		// A complete legacy .part may have an interrupted rename afterwards.
		// The file must verify before it is treated as fully transferred.
		if (length != pack.size || !VerifyDiskPack(stagePath, pack, token)) return 0;
		return length;
	}

	private static HttpWebRequest CreateRequest(Uri uri) {
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
		request.AllowAutoRedirect = false;
		// Redirects are not followed, so a response must come from the requested host, and
		// BypassCache forces a fresh read of every response.
		request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
		// Never route loopback reads through an ambient Windows proxy. Ordinary
		// Internet and LAN endpoints keep the system proxy configuration.
		if (uri.IsLoopback) request.Proxy = null;
		return request;
	}

	/// <summary>
	/// Reads a small response into memory with a 30-second idle timeout that aborts the request.
	/// Errors are mapped as follows: the caller's cancellation propagates, the launcher's own
	/// timeout becomes an IOException, a WebException becomes an IOException with its message, and
	/// everything else is rethrown.
	/// </summary>
	internal static async Task<byte[]> Fetch(Uri uri, CancellationToken token) {
		HttpWebRequest request = CreateRequest(uri);
		using (CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
		using (CancellationTokenRegistration cancellation = attemptTimeout.Token.Register(request.Abort)) {
			attemptTimeout.CancelAfter(TimeSpan.FromSeconds(RequestSeconds));
			try {
				using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
				using (Stream stream = response.GetResponseStream())
				using (MemoryStream memory = new MemoryStream()) {
					// ContentLength is −1 when the server does not declare it, so the cap is
					// enforced again on every read.
					if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > MaxManifestBytes) throw new InvalidDataException("Unexpected response while downloading the patch list.");
					byte[] buffer = new byte[BufferBytes];
					while (true) {
						attemptTimeout.CancelAfter(TimeSpan.FromSeconds(RequestSeconds));
						int count = await stream.ReadAsync(buffer, 0, buffer.Length, attemptTimeout.Token).ConfigureAwait(false);
						if (count == 0) return memory.ToArray();
						if (memory.Length + count > MaxManifestBytes) throw new InvalidDataException("The update response exceeded its declared size.");
						memory.Write(buffer, 0, count);
					}
				}
			} catch (Exception exception) {
				token.ThrowIfCancellationRequested();
				if (attemptTimeout.IsCancellationRequested) throw new IOException("The update server stopped responding.", exception);
				if (exception is WebException) throw new IOException("Cannot reach the update channel. " + exception.Message, exception);
				throw;
			}
		}
	}

	/// <summary>
	/// Returns the offset where the body starts. A 200 with no Content-Range means the whole file,
	/// from 0. A 206 is accepted only when a resume was requested, and its range must run to the
	/// pack's last byte. Example: size 5242880 and offset 1048576 require "bytes
	/// 1048576-5242879/5242880" and a Content-Length of 4194304 if one is sent. Any encoding other
	/// than identity is refused, because the hash covers the raw bytes.
	/// </summary>
	private static long ResponseStart(HttpWebResponse response, long offset, Pack pack) {
		string contentRange = response.Headers["Content-Range"];
		string encoding = response.Headers["Content-Encoding"];
		if (!string.IsNullOrEmpty(encoding) && !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase)) {
			throw new InvalidDataException("The server encoded the signed bytes for " + pack.file + ".");
		}
		long start;
		if (response.StatusCode == HttpStatusCode.OK && string.IsNullOrEmpty(contentRange)) {
			start = 0;
		} else if (response.StatusCode == HttpStatusCode.PartialContent && offset > 0) {
			Match match = ContentRange.Match(contentRange ?? "");
			long parsedStart, parsedEnd, parsedTotal;
			if (!match.Success || !long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsedStart) ||
				!long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsedEnd) ||
				!long.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parsedTotal) ||
				parsedStart != offset || parsedEnd != pack.size - 1 || parsedTotal != pack.size) {
				throw new InvalidDataException("Invalid Content-Range while resuming " + pack.file + ".");
			}
			start = parsedStart;
		} else {
			throw new InvalidDataException("Unexpected response while downloading " + pack.file + ".");
		}
		if (response.ContentLength >= 0 && response.ContentLength != pack.size - start) {
			throw new InvalidDataException("Unexpected response size while downloading " + pack.file + ".");
		}
		return start;
	}

	/// <summary>
	/// Fetches every block not yet finished into a stage file sized to the full pack, recording
	/// each finished block in a ".blocks" sidecar. It then hashes the whole file. On failure it
	/// deletes both files so the next attempt starts over. On success it removes the sidecar.
	/// </summary>
	private static async Task DownloadPatchParallel(Uri uri, string stagePath, Pack pack, CancellationToken token, Action<long, bool, double> progress) {
		DemandPlain(stagePath);
		string sidecar = stagePath + ".blocks";
		long blocks = BlockCount(pack);
		HashSet<long> done;
		if (File.Exists(sidecar)) {
			// With a sidecar, only the blocks it lists count as finished.
			done = ParallelFetch.ReadDone(sidecar, blocks);
		} else {
			// Legacy resume: a prefix of whole blocks is already correct.
			done = new HashSet<long>();
			if (File.Exists(stagePath)) {
				long length = new FileInfo(stagePath).Length;
				if (length >= pack.size) {
					// A full-length stage without a sidecar is finished if it verifies. Otherwise
					// it is deleted and fetched from scratch.
					if (length == pack.size && VerifyDiskPack(stagePath, pack, token)) {
						progress(pack.size, false, 0);
						return;
					}
					File.Delete(stagePath);
				} else {
					// Only blocks before the last whole block are trusted. Example: a 100 MiB file
					// gives 100/32 = 3, so blocks 0 and 1 are marked and block 2 is fetched again.
					for (long b = 0; b < TrustedLegacyBlocks(length); b += 1) done.Add(b);
				}
			}
			// Remember which blocks are trusted.
			File.WriteAllLines(sidecar, done.Select(n => n.ToString(CultureInfo.InvariantCulture)));
		}
		using (FileStream output = new FileStream(stagePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
			// Sets the file to its final length so each block can be written at its own offset, in
			// any order.
			if (output.Length != pack.size) output.SetLength(pack.size);
		}
		long received = 0;
		// Progress starts from the bytes in blocks already done.
		foreach (long block in done) received += BlockLength(pack, block);
		object gate = new object();
		DownloadRate rate = new DownloadRate();
		Stopwatch timer = Stopwatch.StartNew();
		progress(received, true, 0);
		// Shared callback for all block tasks. The gate serializes updates to received and rate,
		// and progress is sent at most once every 120 ms.
		Action<long> add = bytes => {
			lock (gate) {
				received += bytes;
				if (bytes > 0) rate.Add((int)bytes);
				// Report by elapsed time rather than block count, so one
				// straggling transfer cannot freeze the display.
				if (timer.ElapsedMilliseconds >= 120) {
					progress(received, true, rate.Sample());
					timer.Restart();
				}
			}
		};
		List<Func<CancellationToken, Task>> work = new List<Func<CancellationToken, Task>>();
		for (long n = 0; n < blocks; n++) {
			if (done.Contains(n)) continue;
			// The loop variable is copied so each closure keeps its own block index instead of
			// sharing n.
			long block = n;
			work.Add(async t => {
				await ParallelFetch.Range(uri, stagePath, block * PackBlockBytes, BlockLength(pack, block), pack.size, null, pack.file, t, add).ConfigureAwait(false);
				// A block is recorded only after its range transfer returns without an exception.
				// MarkDone takes the same gate as the progress callback.
				ParallelFetch.MarkDone(sidecar, block, gate);
			});
		}
		await ParallelFetch.Run(work, token).ConfigureAwait(false);
		progress(pack.size, false, 0);
		// Sidecar entries carry no per-block hash, so this whole-file check is what catches a bad
		// block. Deleting both files means a retry begins again from zero.
		if (!VerifyDiskPack(stagePath, pack, token)) {
			File.Delete(stagePath);
			File.Delete(sidecar);
			throw new InvalidDataException("Downloaded patch failed its SHA-256, size, or format check: " + pack.file);
		}
		// Without its sidecar, the complete stage is accepted later only after
		// AvailableStagedBytes or this method verifies it again.
		File.Delete(sidecar);
	}

	private static async Task DownloadPatch(Uri uri, string stagePath, Pack pack, CancellationToken token, Action<long, bool, double> progress) {
		DemandPlain(stagePath);
		bool deleteUnsafeStage = false;
		if (File.Exists(stagePath)) {
			if (new FileInfo(stagePath).Length >= pack.size) {
				if (VerifyDiskPack(stagePath, pack, token)) {
					progress(pack.size, false, 0);
					return;
				}
				File.Delete(stagePath);
			}
		}

		try {
			using (FileStream output = new FileStream(stagePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, BufferBytes, true))
			using (SHA256 hash = SHA256.Create()) {
				long offset = output.Length;
				if (offset >= pack.size) throw new IOException("The staged patch changed before the download began.");
				byte[] buffer = new byte[BufferBytes];
				HashPrefix(output, hash, offset, buffer, token);
				HttpWebRequest request = CreateRequest(uri);
				if (offset > 0) request.AddRange(offset);
				using (CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
				using (CancellationTokenRegistration cancellation = attemptTimeout.Token.Register(request.Abort)) {
					long flushed = offset;
					attemptTimeout.CancelAfter(TimeSpan.FromSeconds(RequestSeconds));
					try {
						try {
							using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
							using (Stream input = response.GetResponseStream()) {
								long received = ResponseStart(response, offset, pack);
								if (received == 0 && offset != 0) {
									// The server sent the whole file; restart the staged
									// copy and its hash from the beginning.
									output.SetLength(0);
									output.Position = 0;
									hash.Initialize();
									flushed = 0;
								}
								progress(received, true, 0);
								DownloadRate transferRate = new DownloadRate();
								Stopwatch report = Stopwatch.StartNew();
								while (true) {
									attemptTimeout.CancelAfter(TimeSpan.FromSeconds(RequestSeconds));
									int count = await input.ReadAsync(buffer, 0, buffer.Length, attemptTimeout.Token).ConfigureAwait(false);
									if (count == 0) break;
									if (count > pack.size - received) {
										deleteUnsafeStage = true;
										throw new InvalidDataException("The update response exceeded its declared size.");
									}
									await output.WriteAsync(buffer, 0, count, attemptTimeout.Token).ConfigureAwait(false);
									transferRate.Add(count);
									hash.TransformBlock(buffer, 0, count, null, 0);
									received += count;
									if (received - flushed >= FlushCheckpointBytes) {
										output.Flush(true);
										flushed = received;
									}
									if (report.ElapsedMilliseconds >= 120 || received == pack.size) {
										progress(received, true, transferRate.Sample());
										report.Restart();
									}
								}

								progress(received, false, 0);
								if (received != pack.size) throw new IOException("Download ended early. " + pack.file + " can be resumed.");
								hash.TransformFinalBlock(new byte[0], 0, 0);
								if (Hex(hash.Hash) != pack.sha256) {
									deleteUnsafeStage = true;
									throw new InvalidDataException("Downloaded patch failed its SHA-256, size, or format check: " + pack.file);
								}
							}
						} catch (Exception exception) {
							token.ThrowIfCancellationRequested();
							if (attemptTimeout.IsCancellationRequested) throw new IOException("The update server stopped responding.", exception);
							if (exception is WebException) throw new IOException("Cannot reach the update channel. " + exception.Message, exception);
							throw;
						}
					} finally {
						if (!deleteUnsafeStage) output.Flush(true);
					}
				}
			}
			if (!VerifyDiskPack(stagePath, pack, token)) {
				deleteUnsafeStage = true;
				throw new InvalidDataException("Downloaded patch failed its SHA-256, size, or format check: " + pack.file);
			}
		} finally {
			if (deleteUnsafeStage) {
				DemandPlain(stagePath);
				File.Delete(stagePath);
			}
		}
	}

	private static void HashPrefix(FileStream file, SHA256 sha, long length, byte[] buffer, CancellationToken token) {
		file.Position = 0;
		while (length > 0) {
			token.ThrowIfCancellationRequested();
			int count = file.Read(buffer, 0, (int)Math.Min(length, buffer.LongLength));
			if (count == 0) throw new EndOfStreamException("The staged patch changed while it was read.");
			sha.TransformBlock(buffer, 0, count, null, 0);
			length -= count;
		}
	}

	private static long BlockCount(Pack pack) {
		// Ceiling division. ValidatePacks requires a size of at least 4, so every pack has at
		// least one block.
		return (pack.size + PackBlockBytes - 1) / PackBlockBytes;
	}

	/// <summary>
	/// How many leading blocks of a legacy stage without a sidecar are trusted, shared by
	/// AvailableStagedBytes and DownloadPatchParallel so the planned resume matches the download.
	/// </summary>
	private static long TrustedLegacyBlocks(long length) {
		return Math.Max(0, length / PackBlockBytes - 1);
	}

	private static long BlockLength(Pack pack, long n) {
		// Every block is PackBlockBytes long except the last, which holds the remainder. In the
		// 100 MiB example, block 3 is 4194304 bytes.
		return Math.Min(PackBlockBytes, pack.size - n * PackBlockBytes);
	}

	/// <summary>
	/// Checks, in order: a non-empty path, that the folder exists, no reparse point on the root or
	/// any ancestor, no pending repair marker, the exe and base pack present, and a build file
	/// whose pck name and size match the base pack on disk. Returns every derived path.
	/// </summary>
	private static Install ReadInstall(string input) {
		if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("Choose the folder containing Shardwake.exe.");
		string root = new DirectoryInfo(Path.GetFullPath(input)).FullName;
		if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Choose the folder containing Shardwake.exe.");
		// Every ancestor up to the drive root is checked, so a junction anywhere above the install
		// is rejected.
		for (DirectoryInfo parent = new DirectoryInfo(root); parent != null; parent = parent.Parent) DemandPlain(parent.FullName);
		string repairPath = Path.Combine(root, RepairManifestFormat.MarkerName);
		DemandPlain(repairPath);
		if (File.Exists(repairPath)) throw new IOException("Finish Verify & Repair before updating or playing this installation.");
		string game = Path.Combine(root, "Shardwake.exe");
		string basePack = Path.Combine(root, "Shardwake.pck");
		if (!File.Exists(game) || !File.Exists(basePack)) throw new FileNotFoundException("The selected folder must contain Shardwake.exe and Shardwake.pck.");
		DemandPlain(game);
		DemandPlain(basePack);
		// ReadSmall throws if Shardwake.build.json is missing, so a folder without it fails here.
		BuildInfo build = Json().Deserialize<BuildInfo>(Utf8.GetString(ReadSmall(Path.Combine(root, "Shardwake.build.json"))));
		if (build == null || !PatchContract.IsBuild(build.build) || build.pck != "Shardwake.pck" || build.size <= 0 || new FileInfo(basePack).Length != build.size) {
			throw new InvalidDataException("The selected install has an invalid base build or an incomplete base pack.");
		}
		string patchFolder = Path.Combine(root, "patches");
		DemandPlain(patchFolder);
		return new Install {
			Root = root, Build = build.build, Game = game, PatchFolder = patchFolder,
			InstalledPath = Path.Combine(patchFolder, "installed.json"),
			DownloadFolder = Path.Combine(root, DownloadFolderName)
		};
	}

	private static InstalledList ReadInstalled(Install place) {
		// With no list on disk, returns a base-build list with sequence 0 and no packs, which
		// PlanUpdate and Launch treat as "nothing installed by the launcher".
		if (!File.Exists(place.InstalledPath)) return new InstalledList { @base = place.Build, version = "Base build", patches = new Pack[0] };
		InstalledList installed = Json().Deserialize<InstalledList>(
			Utf8.GetString(ReadSmall(place.InstalledPath, FileShare.Read | FileShare.Delete)));
		// The list must name the same base build and a version of at most 80 characters. Its
		// patches go through the same checks as feed packs, so a missing patches field throws.
		if (installed == null || installed.@base != place.Build || installed.launcherSequence < 0 || installed.version == null || installed.version.Length > PatchContract.MaxIdentifierLength) {
			throw new InvalidDataException("The local patch state does not match the installed base build.");
		}
		ValidatePacks(installed.patches);
		return installed;
	}

	private static Pack[] Required(string build) {
		// Only PatchContract.BundledBase has a bundled required pack, whose name, size and hash
		// PatchContract fixes. Every other build gets an empty array.
		if (build != PatchContract.BundledBase) return new Pack[0];
		return new[] {
			new Pack { file = PatchContract.BundledPack, size = PatchContract.BundledSize,
				sha256 = PatchContract.BundledHash }
		};
	}

	private static void ValidatePacks(Pack[] packs) {
		// A null list or more than 2048 entries is rejected. Every pack needs a valid name, a size
		// of at least 4 and a valid hash, and names must be unique regardless of case.
		if (packs == null || packs.Length > PatchContract.MaxPacks) throw new InvalidDataException("The patch list is invalid.");
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (Pack pack in packs) {
			if (pack == null || !PatchContract.IsPackName(pack.file) || pack.size < 4 || !PatchContract.IsSha256(pack.sha256) || !names.Add(pack.file)) {
				throw new InvalidDataException("The list contains an invalid or duplicate patch pack.");
			}
		}
	}

	private static bool SameList(Pack[] first, List<Pack> second) {
		// Order matters: the same packs in a different order count as a different list.
		return first.Length == second.Count && first.Select((pack, i) => SamePack(pack, second[i])).All(equal => equal);
	}

	/// <summary>
	/// Name and hash are compared ordinally, so names that differ only in case count as different
	/// packs here, even though ValidatePacks treats them as duplicates.
	/// </summary>
	private static bool SamePack(Pack a, Pack b) { return a.file == b.file && a.size == b.size && a.sha256 == b.sha256; }

	/// <summary>
	/// The reparse check runs before the existence check, so a redirected path throws instead of
	/// returning false.
	/// </summary>
	private static bool HasCorrectLength(string path, long length) {
		DemandPlain(path);
		return File.Exists(path) && new FileInfo(path).Length == length;
	}

	/// <summary>
	/// A cheaper check than VerifyDiskPack: size and pack directory only, entries only when
	/// checkEntries is set, and no hash.
	/// </summary>
	private static bool HasPackDirectory(string path, long expectedSize, bool checkEntries = false) {
		if (!HasCorrectLength(path, expectedSize)) return false;
		using (FileStream pack = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes))
			return pack.Length == expectedSize && PatchContract.HasReadablePackDirectory(pack, checkEntries);
	}

	/// <summary>
	/// Returns false for a wrong length, an unreadable directory or a hash mismatch. Only
	/// cancellation throws. Hex produces lowercase, so the comparison with pack.sha256 is an exact
	/// ordinal match.
	/// </summary>
	private static bool VerifyDiskPack(string path, Pack pack, CancellationToken token) {
		if (!HasCorrectLength(path, pack.size)) return false;
		using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes))
		using (SHA256 sha = SHA256.Create()) {
			if (input.Length != pack.size || !PatchContract.HasReadablePackDirectory(input, true)) return false;
			input.Position = 0;
			byte[] buffer = new byte[BufferBytes];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
				token.ThrowIfCancellationRequested();
				sha.TransformBlock(buffer, 0, count, null, 0);
			}
			sha.TransformFinalBlock(new byte[0], 0, 0);
			return Hex(sha.Hash) == pack.sha256;
		}
	}

	private static bool IsGodotPack(byte[] data) {
		return data[0] == (byte)'G' && data[1] == (byte)'D' && data[2] == (byte)'P' && data[3] == (byte)'C';
	}

	private static FileStream AcquireLock(Install place) {
		string lockPath = Path.Combine(place.Root, TransferLock);
		DemandPlain(lockPath);
		// OpenOrCreate means the lock file stays in the root after use. A second open fails with
		// IOException while the first handle is held.
		return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
	}

	/// <summary>
	/// Matches by process name, then by full executable path, so a copy of the game in another
	/// folder does not block. A process whose module cannot be read is treated as this game unless
	/// it has already exited. A process that ends between the listing and the query is ignored.
	/// </summary>
	private static void DemandGameClosed(Install place) {
		Process[] processes = Process.GetProcessesByName("Shardwake");
		try {
			foreach (Process process in processes) {
				try {
					if (string.Equals(process.MainModule.FileName, place.Game, StringComparison.OrdinalIgnoreCase)) {
						throw new IOException("Close Shardwake before updating or starting it again.");
					}
				} catch (System.ComponentModel.Win32Exception) {
					if (!process.HasExited) throw new IOException("Close any running Shardwake client before continuing.");
				} catch (InvalidOperationException) {
					if (!process.HasExited) throw;
				}
			}
		} finally {
			foreach (Process process in processes) process.Dispose();
		}
	}

	/// <summary>
	/// Paths that do not exist yet pass, so callers can check a path before creating it. Only
	/// reparse points are rejected.
	/// </summary>
	private static void DemandPlain(string path) {
		try {
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose an installation without redirected files or folders.");
		} catch (FileNotFoundException) {
		} catch (DirectoryNotFoundException) {
		}
	}

	/// <summary>
	/// Moves each verified stage into the patch folder, keeping a backup of any file it replaces.
	/// It then creates the marker and swaps in the new list last, so installed.json names new packs
	/// only once they are all in place. On failure it restores in reverse and rethrows. If the
	/// restore also fails, an IOException wraps every error.
	/// </summary>
	private static void ActivatePatches(Install place, List<KeyValuePair<Pack, string>> pending, string newList) {
		List<ActivatedPatch> activated = new List<ActivatedPatch>();
		string marker = null;
		try {
			foreach (KeyValuePair<Pack, string> item in pending) {
				string target = Path.Combine(place.PatchFolder, item.Key.file);
				DemandPlain(item.Value);
				DemandPlain(target);
				string backup = null;
				if (File.Exists(target)) {
					backup = NewTemporary(place.PatchFolder);
					// The old pack is kept as a backup in the same folder until the whole
					// activation has succeeded.
					File.Replace(item.Value, target, backup);
				} else {
					File.Move(item.Value, target);
				}
				activated.Add(new ActivatedPatch { StagePath = item.Value, Target = target, Backup = backup });
			}
			marker = EnsureOwnershipMarker(place);
			ReplaceFile(newList, place.InstalledPath);
		} catch (Exception exception) {
			List<Exception> rollbackFailures = new List<Exception>();
			// Restore in reverse order so that sequence metadata can never point
			// to a dependency pack that is not back in place.
			for (int i = activated.Count - 1; i >= 0; i -= 1) {
				ActivatedPatch completed = activated[i];
				try {
					// A replaced file comes back from its backup, and the new pack returns to its
					// stage path. A newly added pack is simply moved back to its stage path.
					if (completed.Backup != null) File.Replace(completed.Backup, completed.Target, completed.StagePath);
					else File.Move(completed.Target, completed.StagePath);
				} catch (Exception rollbackFailure) { rollbackFailures.Add(rollbackFailure); }
			}
			// marker is null when the file already existed, so a marker from an earlier run is
			// left alone.
			try { if (marker != null) File.Delete(marker); } catch (Exception rollbackFailure) { rollbackFailures.Add(rollbackFailure); }
			if (rollbackFailures.Count != 0) {
				rollbackFailures.Insert(0, exception);
				throw new IOException("The update was not activated, and its rollback could not finish.", new AggregateException(rollbackFailures));
			}
			throw;
		}
		// Backups are removed only once the new list is in place. RemoveTemporary ignores null
		// entries and delete failures.
		foreach (ActivatedPatch completed in activated) RemoveTemporary(completed.Backup);
	}

	/// <summary>
	/// Returns the path only when this call created the file, or null when it already existed.
	/// CreateNew makes a concurrent creation fail instead of overwriting.
	/// </summary>
	private static string EnsureOwnershipMarker(Install place) {
		string markerPath = Path.Combine(place.Root, UpdateMarker);
		DemandPlain(markerPath);
		if (File.Exists(markerPath)) return null;
		using (FileStream marker = new FileStream(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) marker.Flush(true);
		return markerPath;
	}

	private static string NewTemporary(string directory) {
		// A random name in the target folder, so the later File.Replace or File.Move stays on the
		// same volume.
		return Path.Combine(directory, ".launcher-" + Guid.NewGuid().ToString("N") + ".part");
	}

	/// <summary>
	/// File.Replace requires an existing target, so a first-time list is moved into place instead.
	/// Returns true only in that case.
	/// </summary>
	private static bool ReplaceFile(string source, string target) {
		DemandPlain(target);
		if (File.Exists(target)) { File.Replace(source, target, null); return false; }
		File.Move(source, target);
		return true;
	}

	private static void RemoveTemporary(string path) {
		if (path == null) return;
		// Best-effort cleanup: null is ignored, and failures to delete are swallowed.
		try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}

	/// <summary>
	/// Reads the whole file, up to the size cap. It throws if the file ends before its reported
	/// length, for example when it shrinks during the read.
	/// </summary>
	internal static byte[] ReadSmall(string path, FileShare sharing = FileShare.Read) {
		DemandPlain(path);
		using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, sharing)) {
			if (file.Length > MaxManifestBytes) throw new InvalidDataException("A launcher configuration or patch list is too large.");
			// The size cap keeps the length within int range for this cast.
			byte[] data = new byte[(int)file.Length];
			for (int offset = 0; offset < data.Length; ) {
				int count = file.Read(data, offset, data.Length - offset);
				if (count <= 0) throw new EndOfStreamException("A launcher configuration changed while it was read.");
				offset += count;
			}
			return data;
		}
	}

	/// <summary>
	/// Lowercase hex with no separators. Example: bytes 0xAB 0x01 give "ab01".
	/// </summary>
	internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

	internal static void Report(IProgress<PatchProgress> progress, long received, long total, string message, bool isDownloading = false, double bytesPerSecond = 0) {
		// A null progress sink is allowed, and reports are then dropped.
		if (progress != null) progress.Report(new PatchProgress(received, total, message, isDownloading, bytesPerSecond));
	}

	/// <summary>
	/// A new serializer for each call, limited to MaxManifestBytes of JSON and 16 levels of
	/// nesting.
	/// </summary>
	internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaxManifestBytes, RecursionLimit = 16 }; }

	/// <summary>
	/// Paths derived from one install root. LockForRepair fills only Root and Game, and
	/// HasValidPatchList fills only Root, Build and InstalledPath.
	/// </summary>
	private sealed class Install {
		public string Root;
		public string Build;
		public string Game;
		public string PatchFolder;
		public string InstalledPath;
		public string DownloadFolder;
	}

	/// <summary>
	/// AvailableBytes is how much of the pack counts as already staged, as computed by
	/// AvailableStagedBytes.
	/// </summary>
	private sealed class PatchTransfer {
		public Pack Pack;
		public string StagePath;
		public long AvailableBytes;
	}

	/// <summary>
	/// StagePath is where rollback returns an activated pack. Backup is null when the pack had no
	/// earlier copy.
	/// </summary>
	private sealed class ActivatedPatch {
		public string StagePath;
		public string Target;
		public string Backup;
	}

	/// <summary>
	/// Packs is the full merged list that goes into installed.json, and Downloads holds only packs
	/// that failed the disk check.
	/// </summary>
	private sealed class PatchPlan {
		public Uri Channel;
		public Manifest Manifest;
		public Pack[] Packs;
		public List<PatchTransfer> Downloads;
		public PatchStatus Status;
	}

	/// <summary>
	/// Mirrors Shardwake.build.json. JavaScriptSerializer maps JSON keys to these lowercase
	/// property names.
	/// </summary>
	public sealed class BuildInfo {
		public string build { get; set; }
		public string pck { get; set; }
		public long size { get; set; }
	}

	/// <summary>
	/// One pack entry as it appears in both the channel feed and installed.json.
	/// </summary>
	public sealed class Pack {
		public string file { get; set; }
		public long size { get; set; }
		public string sha256 { get; set; }
	}

	public sealed class InstalledList {
		/// <summary>
		/// The @ prefix lets the JSON key "base" map to a property despite the C# keyword.
		/// </summary>
		public string @base { get; set; }
		public string version { get; set; }
		public long launcherSequence { get; set; }
		public Pack[] patches { get; set; }
	}

	/// <summary>
	/// Both values are base64 strings, decoded before the signature is checked.
	/// </summary>
	public sealed class Envelope {
		public string payload { get; set; }
		public string signature { get; set; }
	}

	/// <summary>
	/// Parsed only from a payload whose signature has already been verified.
	/// </summary>
	public sealed class Manifest {
		public int schema { get; set; }
		public string baseBuild { get; set; }
		public long sequence { get; set; }
		public string version { get; set; }
		public Pack[] patches { get; set; }
	}
}
