/*
 * Parses a signed news payload into a strictly checked LauncherNews, and decides whether live,
 * cached or built-in news is shown. NewsService.LoadAsync downloads signed bytes, then holds a
 * process-wide lock while it verifies and parses them through TryDecode and
 * LauncherNewsParser.ParsePayload and reads the cached copy the same way. It compares the two by
 * PublishedUtc and payload bytes, and writes a newer live copy to disk under a second,
 * cross-process lock file. Snapshot then wraps the chosen news in a NewsSnapshot. It keeps the
 * notice and server status only inside their signed time windows and orders announcements newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// One signed snapshot. Every authored timestamp is RFC 3339 UTC and remains
// part of the signed payload.
internal sealed class LauncherNews {
    /// <summary>
    /// ParsePayload accepts only 1 here and always stores 1.
    /// </summary>
    public int schema {
        get;
        set;
    }

    /// <summary>
    /// Kept as the exact signed text; the parsed instant lives in PublishedUtc.
    /// </summary>
    public string publishedUtc {
        get;
        set;
    }

    public LauncherArticle patchNotes {
        get;
        set;
    }

    public LauncherArticle[] announcements {
        get;
        set;
    }

    public LauncherNotice notice {
        get;
        set;
    }

    public LauncherServerStatus serverStatus {
        get;
        set;
    }

    /// <summary>
    /// ParsePayload sets this from publishedUtc. NewsService compares it to order the live and
    /// cached copies.
    /// </summary>
    internal DateTimeOffset PublishedUtc {
        get;
        set;
    }
}

internal sealed class LauncherArticle {
    public string title {
        get;
        set;
    }

    public string summary {
        get;
        set;
    }

    /// <summary>
    /// Snapshot parses this again to sort announcements newest first.
    /// </summary>
    public string dateUtc {
        get;
        set;
    }

    public string url {
        get;
        set;
    }

    /// <summary>
    /// The only optional text field of an article; absent or JSON null leaves it null.
    /// </summary>
    public string version {
        get;
        set;
    }
}

internal sealed class LauncherNotice {
    public string title {
        get;
        set;
    }

    public string body {
        get;
        set;
    }

    /// <summary>
    /// Inclusive start of the display window; endsUtc is the exclusive end and must be later.
    /// </summary>
    public string startsUtc {
        get;
        set;
    }

    public string endsUtc {
        get;
        set;
    }

    public string url {
        get;
        set;
    }
}

internal sealed class LauncherServerStatus {
    /// <summary>
    /// One of online, maintenance, degraded or offline, matched case-sensitively.
    /// </summary>
    public string state {
        get;
        set;
    }

    public string updatedUtc {
        get;
        set;
    }

    public string expiresUtc {
        get;
        set;
    }
}

/// <summary>
/// Every check throws InvalidDataException, so callers see a single failure type for any malformed
/// news.
/// </summary>
internal static class LauncherNewsParser {
    /// <summary>
    /// Checked against the raw byte count and reused as the serializer's MaxJsonLength, which
    /// counts decoded characters.
    /// </summary>
    internal const int MaxPayloadBytes = 65536;
    private const int MaxTitle = 120;
    private const int MaxSummary = 1600;
    private const int MaxBody = 2400;
    private const int MaxVersion = 64;
    private const int MaxUrl = 2048;

    // The parser accepts at most twelve announcements, so old articles cannot
    // accumulate into bandwidth or memory.
    private const int MaxAnnouncements = 12;

    /// <summary>
    /// throwOnInvalid is true, so malformed UTF-8 raises an exception instead of being replaced by
    /// U+FFFD. ParsePayload maps that exception to InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    // This intentionally rejects non-zero lexical offsets (`+03:00`) instead of
    // rendering/storing authored instants in device-local time.
    private static readonly Regex UtcSyntax = new Regex(
        @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T" +
        @"[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|\+00:00)\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Paired with UtcSyntax. FFFFFFF accepts the one to seven fraction digits the regex allows,
    /// and AssumeUniversal keeps the result at offset zero.
    /// </summary>
    private static readonly string[] UtcFormats = new string[] {
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss'+00:00'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'+00:00'"
    };

    /// <summary>
    /// Checks the size, decodes strict UTF-8 JSON and rejects unknown keys at every level. Each
    /// section is then parsed, and the first failing check throws.
    /// </summary>
    internal static LauncherNews ParsePayload(byte[] payload) {
        if (payload == null || payload.Length == 0 || payload.Length > MaxPayloadBytes) {
            throw new InvalidDataException("News payload length is invalid.");
        }

        var serializer = new JavaScriptSerializer {
            MaxJsonLength = MaxPayloadBytes,
            RecursionLimit = MaxAnnouncements
        };
        object decoded;
        try { decoded = serializer.DeserializeObject(StrictUtf8.GetString(payload)); }
        catch (ArgumentException exception) { throw new InvalidDataException("News is not valid UTF-8 JSON.", exception); }
        catch (InvalidOperationException exception) { throw new InvalidDataException("News is not valid JSON.", exception); }

        // Keys may be missing (Member then yields null), but any key outside this list rejects the
        // whole payload.
        var root = Object(decoded, "news", "schema", "publishedUtc", "patchNotes", "announcements", "notice", "serverStatus");
        var schema = Member(root, "schema");
        // The value must come out of the serializer as an int equal to 1; a string "1" or any
        // other number fails.
        if (!(schema is int) || (int)schema != 1) {
            throw new InvalidDataException("Unsupported news schema.");
        }

        // The cap of 35 is above the longest form the regex allows: 19 characters, plus 8 for a
        // seven-digit fraction, plus 6 for +00:00 gives 33.
        var published = Text(root, "publishedUtc", 35, false, false);
        var news = new LauncherNews {
            schema = 1,
            publishedUtc = published,
            PublishedUtc = Timestamp(published, "publishedUtc")
        };
        var patchValue = Member(root, "patchNotes");
        if (patchValue != null) {
            news.patchNotes = ParseArticle(patchValue, "patchNotes");
        }
        var announcements = Member(root, "announcements");
        // A missing or null array becomes empty, so Snapshot can sort it without a null check.
        if (announcements == null) {
            news.announcements = new LauncherArticle[0];
        } else {
            var items = announcements as object[];
            // A JSON object or string here is not an object[] and fails the same way as a list of
            // 13 articles.
            if (items == null || items.Length > MaxAnnouncements) {
                throw new InvalidDataException("Announcements must be an array of at most 12 articles.");
            }
            news.announcements = new LauncherArticle[items.Length];
            for (var index = 0; index < items.Length; index++) {
                news.announcements[index] = ParseArticle(items[index], "announcements");
            }
        }
        var noticeValue = Member(root, "notice");
        if (noticeValue != null) {
            news.notice = ParseNotice(noticeValue);
        }
        var statusValue = Member(root, "serverStatus");
        if (statusValue != null) {
            news.serverStatus = ParseStatus(statusValue);
        }
        return news;
    }

    /// <summary>
    /// Needs both checks. The regex limits the lexical form to Z or +00:00 offsets, and
    /// TryParseExact rejects impossible values such as month 13 or hour 25, which the regex lets
    /// through.
    /// </summary>
    internal static DateTimeOffset Timestamp(string text, string field) {
        DateTimeOffset value;
        if (text == null || !UtcSyntax.IsMatch(text) || !DateTimeOffset.TryParseExact(
                text, UtcFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out value)) {
            throw new InvalidDataException("Invalid UTC timestamp in " + field + ".");
        }
        return value;
    }

    private static LauncherArticle ParseArticle(object value, string label) {
        var fields = Object(value, label,
            "title", "summary", "dateUtc", "url", "version");
        var dateUtc = Text(fields, "dateUtc", 35, false, false);
        // Called only for validation; the original string is stored unchanged.
        Timestamp(dateUtc, label + ".dateUtc");
        return new LauncherArticle {
            title = Text(fields, "title", MaxTitle, false, false),
            summary = Text(fields, "summary", MaxSummary, false, true),
            dateUtc = dateUtc,
            url = Url(fields, "url"),
            version = Text(fields, "version", MaxVersion, true, false)
        };
    }

    private static LauncherNotice ParseNotice(object value) {
        var fields = Object(value, "notice",
            "title", "body", "startsUtc", "endsUtc", "url");
        var startsUtc = Text(fields, "startsUtc", 35, false, false);
        var endsUtc = Text(fields, "endsUtc", 35, false, false);
        // Equal instants are rejected too, so an accepted notice always has a non-empty window.
        if (Timestamp(endsUtc, "notice.endsUtc") <=
                Timestamp(startsUtc, "notice.startsUtc")) {
            throw new InvalidDataException("Notice end must be after its start.");
        }
        return new LauncherNotice {
            title = Text(fields, "title", MaxTitle, false, false),
            body = Text(fields, "body", MaxBody, false, true),
            startsUtc = startsUtc,
            endsUtc = endsUtc,
            url = Url(fields, "url")
        };
    }

    private static LauncherServerStatus ParseStatus(object value) {
        var fields = Object(value, "serverStatus",
            "state", "updatedUtc", "expiresUtc");
        var state = Text(fields, "state", 16, false, false);
        // Ordinal and case-sensitive: "Online" is rejected.
        if (state != "online" && state != "maintenance" && state != "degraded" && state != "offline") {
            throw new InvalidDataException("Unknown server status.");
        }
        var updatedUtc = Text(fields, "updatedUtc", 35, false, false);
        var expiresUtc = Text(fields, "expiresUtc", 35, false, false);
        if (Timestamp(expiresUtc, "serverStatus.expiresUtc") <=
                Timestamp(updatedUtc, "serverStatus.updatedUtc")) {
            throw new InvalidDataException("Status expiration must be after its update time.");
        }
        return new LauncherServerStatus {
            state = state,
            updatedUtc = updatedUtc,
            expiresUtc = expiresUtc
        };
    }

    /// <summary>
    /// Returns the decoded JSON object once every key is on the allowed list. A non-object such as
    /// an array or number throws.
    /// </summary>
    private static Dictionary<string, object> Object(
            object value, string label, params string[] properties) {
        var fields = value as Dictionary<string, object>;
        if (fields == null) {
            throw new InvalidDataException(label + " must be an object.");
        }
        foreach (var key in fields.Keys) {
            if (Array.IndexOf(properties, key) < 0) {
                throw new InvalidDataException("Unexpected field in " + label + ".");
            }
        }
        return fields;
    }

    /// <summary>
    /// An absent key and an explicit JSON null both come back as null, so optional fields treat
    /// them the same.
    /// </summary>
    private static object Member(Dictionary<string, object> obj, string key) {
        object value;
        return obj.TryGetValue(key, out value) ? value : null;
    }

    // Classify complete UTF-16/control-code semantics, not just ordinal
    // ranges, in every user-visible field.
    private static string Text(
            Dictionary<string, object> obj, string key,
            int maxLength, bool optional, bool multiline) {
        var value = Member(obj, key);
        if (value == null && optional) return null;
        var text = value as string;
        // A non-string value such as a number becomes null here and fails as whitespace. Length
        // counts UTF-16 units, so a surrogate pair uses two of maxLength.
        if (string.IsNullOrWhiteSpace(text) || text.Length > maxLength) {
            throw new InvalidDataException("Invalid text in " + key + ".");
        }
        for (var index = 0; index < text.Length; index++) {
            var code = text[index];
            // A high surrogate must be followed by a low one; the pair is skipped as a unit.
            if (char.IsHighSurrogate(code)) {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) {
                    throw new InvalidDataException("Invalid Unicode in " + key + ".");
                }
                index++;
                continue;
            }
            // Rejects a lone low surrogate and any control character. Multiline fields also accept
            // CR, LF and tab. Single-line fields additionally reject the Unicode line and
            // paragraph separators.
            if (char.IsLowSurrogate(code) ||
                    (char.IsControl(code) &&
                        (!multiline || (code != '\r' && code != '\n' && code != '\t'))) ||
                    (!multiline && (code == '\u2028' || code == '\u2029'))) {
                throw new InvalidDataException("Invalid text character in " + key + ".");
            }
        }
        return text;
    }

    // Links are inert navigation data. Require absolute HTTPS with a host and
    // no credentials.
    private static string Url(Dictionary<string, object> obj, string key) {
        // Optional: an absent url returns null before any URL checks.
        var text = Text(obj, key, MaxUrl, true, false);
        if (text == null) return null;
        Uri uri;
        if (!text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                text.IndexOf('\\') >= 0 ||
                !Uri.TryCreate(text, UriKind.Absolute, out uri) ||
                !uri.IsWellFormedOriginalString() || uri.Scheme != Uri.UriSchemeHttps ||
                string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) {
            throw new InvalidDataException("News links must use an absolute HTTPS URL without credentials.");
        }
        return text;
    }
}

/// <summary>
/// Holds the displayed news with its source, plus the notice and status windows parsed once at
/// construction.
/// </summary>
internal sealed class NewsSnapshot {
    private readonly LauncherNotice scheduledNotice;
    private readonly DateTimeOffset noticeStarts;
    private readonly DateTimeOffset noticeEnds;
    private readonly LauncherServerStatus scheduledStatus;
    private readonly DateTimeOffset statusUpdated;
    private readonly DateTimeOffset statusExpires;

    public LauncherNews Data {
        get;
        private set;
    }

    public NewsSource Source {
        get;
        private set;
    }

    /// <summary>
    /// Null data yields a snapshot whose NoticeAt and ServerStatusAt always return null. Timestamps
    /// re-parsed here were already accepted by the parser or are built in.
    /// </summary>
    internal NewsSnapshot(LauncherNews data, NewsSource source) {
        Data = data;
        Source = source;
        if (data == null) {
            return;
        }
        scheduledNotice = data.notice;
        if (scheduledNotice != null) {
            noticeStarts = LauncherNewsParser.Timestamp(scheduledNotice.startsUtc, "notice.startsUtc");
            noticeEnds = LauncherNewsParser.Timestamp(scheduledNotice.endsUtc, "notice.endsUtc");
        }
        scheduledStatus = data.serverStatus;
        if (scheduledStatus != null) {
            statusUpdated = LauncherNewsParser.Timestamp(scheduledStatus.updatedUtc, "serverStatus.updatedUtc");
            statusExpires = LauncherNewsParser.Timestamp(scheduledStatus.expiresUtc, "serverStatus.expiresUtc");
        }
    }

    // The signed timestamps carry the authored lifecycle. Evaluating them
    // against the current UTC instant makes expiry automatic without granting
    // the transport authority to widen or prolong a message.
    internal LauncherNotice NoticeAt(DateTimeOffset now) {
        // Half-open window: a notice is shown from the instant equal to startsUtc and hidden from
        // the instant equal to endsUtc.
        return scheduledNotice != null && noticeStarts <= now && now < noticeEnds
            ? scheduledNotice : null;
    }

    internal LauncherServerStatus ServerStatusAt(DateTimeOffset now) {
        // Same half-open rule: status is shown from updatedUtc up to, but not including,
        // expiresUtc.
        return scheduledStatus != null && statusUpdated <= now && now < statusExpires
            ? scheduledStatus : null;
    }
}

/// <summary>
/// Chooses between live, cached and built-in news, and keeps the newest verified signed bytes on
/// disk.
/// </summary>
internal sealed class NewsService {
    /// <summary>
    /// Static, so every NewsService in the process shares one critical section. The .lock file in
    /// StoreIfCurrent covers other processes.
    /// </summary>
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Bounds signed bytes before verification, both from the network and from the cache file; the
    /// payload inside is capped separately by the parser.
    /// </summary>
    private const int MaxSignedBytes = 98304;
    private readonly LauncherService launcher;
    private readonly string cacheFile;

    internal NewsService(LauncherService launcher, string cacheFile) {
        if (launcher == null) {
            throw new ArgumentNullException("launcher");
        }
        this.launcher = launcher;
        // Resolved once, so a relative path is fixed against the working directory at
        // construction.
        this.cacheFile = Path.GetFullPath(cacheFile);
    }

    // The complete authenticate/compare/write decision is one critical
    // section, and cancellation cannot race a file Move or Replace.
    internal async Task<NewsSnapshot> LoadAsync(
            CancellationToken token) {
        // Stays null if no channel is configured or the download fails with a recoverable error,
        // which later makes TryDecode return null and leaves the decision to the cache.
        byte[] signed = null;
        try {
            token.ThrowIfCancellationRequested();
            signed = await launcher.DownloadNewsAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
        } catch (OperationCanceledException) {
            token.ThrowIfCancellationRequested();
        } catch (Exception exception) {
            if (!IsRecoverable(exception)) {
                throw;
            }
        }

        token.ThrowIfCancellationRequested();
        var lockTaken = false;
        try {
            // No await occurs while the Monitor is held, so Exit runs on the thread that entered.
            Monitor.Enter(CacheLock, ref lockTaken);
            token.ThrowIfCancellationRequested();
            var live = TryDecode(signed);
            var cached = ReadCache();
            // Cached news wins when live is null, older, or the same instant with different bytes.
            if (PreferCache(cached, live)) return Snapshot(cached.Data, NewsSource.Cached);
            if (live == null) return Snapshot(BundledNews(), NewsSource.Bundled);
            // Only strictly newer live news is written. If StoreIfCurrent finds a cache that
            // should win, that copy is shown as Cached.
            if (cached == null || live.Data.PublishedUtc > cached.Data.PublishedUtc) {
                var stored = StoreIfCurrent(signed, live);
                if (stored != null) return Snapshot(stored.Data, NewsSource.Cached);
            }
            // Reached when live equals the cache byte for byte, or when the store was skipped or
            // failed.
            return Snapshot(live.Data, NewsSource.Live);
        } finally {
            if (lockTaken) {
                Monitor.Exit(CacheLock);
            }
        }
    }

    // The cache wins when live news is unavailable, older, or differs from it
    // at the same publication instant.
    private static bool PreferCache(VerifiedNews cached, VerifiedNews live) {
        // Equal instants with differing payloads keep the cached copy, so new content can replace
        // it only with a later publishedUtc.
        return cached != null && (live == null ||
            cached.Data.PublishedUtc > live.Data.PublishedUtc ||
            (cached.Data.PublishedUtc == live.Data.PublishedUtc &&
                !cached.Payload.SequenceEqual(live.Payload)));
    }

    // The signed envelope is the source of truth. The payload's
    // publishedUtc is a replay guard; the installed absolute clock remains a
    // lifecycle boundary independently honored by the snapshot.
    private VerifiedNews TryDecode(byte[] signedBytes) {
        // Empty or oversized input returns null without being verified.
        if (signedBytes == null || signedBytes.Length == 0 ||
                signedBytes.Length > MaxSignedBytes) {
            return null;
        }
        try {
            // Any recoverable failure in verification or parsing returns null, so a bad download
            // or a corrupted cache looks the same as a missing one.
            var payload = launcher.VerifySignedPayload(signedBytes);
            return new VerifiedNews(
                LauncherNewsParser.ParsePayload(payload), payload);
        } catch (Exception exception) {
            if (!IsRecoverable(exception)) {
                throw;
            }
            return null;
        }
    }

    private VerifiedNews ReadCache() {
        try {
            // The share flags let other readers and a concurrent replace or delete proceed while
            // this read is open.
            using (var input = new FileStream(cacheFile, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete)) {
                var length = input.Length;
                // The bound also keeps the cast to int and the allocation small; a missing file
                // throws and returns null through the catch.
                if (length <= 0 || length > MaxSignedBytes) {
                    return null;
                }
                var bytes = new byte[(int)length];
                var offset = 0;
                while (offset < bytes.Length) {
                    var read = input.Read(bytes, offset, bytes.Length - offset);
                    // A zero read before the buffer is full means the file shrank while open; it
                    // is treated as unreadable.
                    if (read == 0) {
                        return null;
                    }
                    offset += read;
                }
                return TryDecode(bytes);
            }
        } catch (Exception exception) {
            if (!IsRecoverable(exception)) {
                throw;
            }
            return null;
        }
    }

    private VerifiedNews StoreIfCurrent(byte[] wire, VerifiedNews live) {
        // The unique name in the cache file's own directory keeps Replace or Move within one
        // volume.
        var temporary = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
            // FileShare.None makes this file a cross-process mutex. A second writer gets an
            // IOException, which is recoverable, so nothing is stored.
            using (var guard = new FileStream(cacheFile + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None)) {
                // The cache is read again under the file lock because another process may have
                // written a newer copy since LoadAsync read it.
                var latest = ReadCache();
                // An equal or newer copy on disk stops the write. If it is identical to live,
                // PreferCache is false and the caller shows live news.
                if (latest != null && latest.Data.PublishedUtc >= live.Data.PublishedUtc) {
                    return PreferCache(latest, live) ? latest : null;
                }
                using (var output = new FileStream(temporary,
                        FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    output.Write(wire, 0, wire.Length);
                    // Flush(true) writes through to disk before the temporary file takes the cache
                    // file's place.
                    output.Flush(true);
                }
                // File.Replace requires an existing destination and File.Move requires an absent
                // one.
                if (File.Exists(cacheFile)) {
                    File.Replace(temporary, cacheFile, null);
                } else {
                    File.Move(temporary, cacheFile);
                }
            }
        } catch (Exception exception) {
            if (!IsRecoverable(exception)) {
                throw;
            }
        } finally {
            // Removes the temporary file whenever Replace or Move did not consume it, including
            // after an early return or a failed write.
            try {
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            } catch (Exception exception) {
                if (!IsRecoverable(exception)) {
                    throw;
                }
            }
        }
        return null;
    }

    private sealed class VerifiedNews {
        internal readonly LauncherNews Data;
        internal readonly byte[] Payload;
        internal VerifiedNews(LauncherNews data, byte[] payload) {
            Data = data;
            Payload = payload;
        }
    }

    /// <summary>
    /// Exceptions outside this list propagate from LoadAsync instead of falling back to cached or
    /// built-in news.
    /// </summary>
    private static bool IsRecoverable(Exception e) {
        return e is IOException || e is InvalidDataException ||
            e is UnauthorizedAccessException ||
            e is System.Security.SecurityException ||
            e is System.Security.Cryptography.CryptographicException ||
            e is WebException || e is FormatException || e is ArgumentException ||
            e is InvalidOperationException;
    }

    /// <summary>
    /// The NewsSnapshot constructor captures notice and status before this method overwrites them
    /// with the values active now. The LauncherNews object is changed in place. OrderByDescending
    /// is stable, so announcements with equal dates keep their signed order.
    /// </summary>
    private static NewsSnapshot Snapshot(LauncherNews news, NewsSource source) {
        var snapshot = new NewsSnapshot(news, source);
        var now = DateTimeOffset.UtcNow;
        news.notice = snapshot.NoticeAt(now);
        news.serverStatus = snapshot.ServerStatusAt(now);
        news.announcements = news.announcements
            .OrderByDescending(article => LauncherNewsParser.Timestamp(article.dateUtc, "announcements.dateUtc"))
            .ToArray();
        return snapshot;
    }

    // This identity belongs to the shipped Shardwake Windows alpha.
    private static LauncherNews BundledNews() {
        return new LauncherNews {
            schema = 1,
            publishedUtc = "2026-12-04T02:47:19Z",
            PublishedUtc = LauncherNewsParser.Timestamp(
                "2026-12-04T02:47:19Z", "publishedUtc"),
            patchNotes = new LauncherArticle { title = "Windows alpha released",
                summary = "The Shardwake Windows alpha is available. Optional content patches are delivered through the launcher when a signed patch channel is configured.",
                dateUtc = "2026-12-04T02:47:19Z",
                version = "20261203-alpha" },
            announcements = new LauncherArticle[0] };
    }
}
