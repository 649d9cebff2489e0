/*
 * Downloads byte ranges of one file in parallel and records which ranges have finished. Run pulls
 * jobs off a shared counter on up to Workers tasks, and each job is expected to call Range for one
 * span. Range loops over attempts of Once, which issues a single HTTP Range request, checks the
 * status, Content-Range, length and optional SHA-256, and writes the bytes at their offset.
 * Progress flows outward through the add callbacks, and a failed attempt takes back its own
 * progress. ReadDone and MarkDone keep a sidecar list of finished range numbers so a later run can
 * skip them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Ranged downloads. A file is split into byte ranges that are fetched by several
// concurrent HTTP Range requests. Each response must be a 206 whose Content-Range
// and length match the requested range exactly; a server that answers with the
// whole file (200 not 206) is rejected rather than converted. When a SHA-256 is
// given, the range's bytes are hashed as they are written and the range is
// rejected if the hash does not match. A failing range is retried on its own.
// Writes are positioned, and opening with ReadWrite sharing lets several writers
// fill the same pre-sized file.
internal static class ParallelFetch
{
    /// <summary>
    /// Upper bound on concurrent jobs in Run; fewer workers start when there are fewer jobs.
    /// </summary>
    internal const int Workers = 6;

    /// <summary>
    /// Caps the attempts per range in Range, and Prepare also uses it as the minimum connection
    /// limit.
    /// </summary>
    internal const int MaxAttempts = 12;

    // Longest wait for the response or for the next bytes of a range, and the
    // upper bound of the delay between retries.
    private const int IdleSeconds = 30;

    /// <summary>
    /// 256 &lt;&lt; 10 is 262144 bytes, used both as the FileStream buffer and as the largest
    /// single read in Once.
    /// </summary>
    private const int BufferBytes = 256 << 10;

    // ServicePointManager.DefaultConnectionLimit defaults to 2 per host; raising it
    // is what allows the concurrent connections to one range host.
    internal static void Prepare()
    {
        // Only raises the limit, never lowers it, so a higher value set elsewhere stays in effect.
        if (ServicePointManager.DefaultConnectionLimit < MaxAttempts) ServicePointManager.DefaultConnectionLimit = MaxAttempts;
    }

    // Shared concurrency limiter: runs up to Workers jobs at once off one queue.
    // The first failure cancels the rest and is rethrown after every worker has
    // stopped—no pool remains running behind the caller's back.
    internal static async Task Run(IList<Func<CancellationToken, Task>> jobs, CancellationToken token)
    {
        Prepare();
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // Starts at -1 so the first Interlocked.Increment hands out index 0 and every index is
            // claimed exactly once across workers.
            int next = -1;
            Exception first = null;
            object gate = new object();
            var workers = new List<Task>();
            // With an empty job list no worker starts and WhenAll completes at once.
            for (int i = 0; i < Math.Min(Workers, jobs.Count); i++)
            {
                workers.Add(Task.Run(async () =>
                {
                    while (true)
                    {
                        int n = Interlocked.Increment(ref next);
                        // Cancellation is only seen between jobs here; a job already running
                        // learns of it through stop.Token.
                        if (n >= jobs.Count || stop.IsCancellationRequested) break;
                        try { await jobs[n](stop.Token).ConfigureAwait(false); }
                        catch (Exception ex) { lock (gate) { if (first == null) first = ex; } stop.Cancel(); break; }
                    }
                }));
            }
            await Task.WhenAll(workers).ConfigureAwait(false);
            // A cancelled caller token is reported before any job failure, so cancellation is
            // never surfaced as a download error.
            token.ThrowIfCancellationRequested();
            if (first != null) throw first;
        }
    }

    // One queued range. After a stream failure or a failed SHA-256 the progress
    // reported for the attempt is taken back, and only that range is retried after
    // a growing delay, up to MaxAttempts tries. Errors that are not transient fail
    // immediately.
    private sealed class RejectedRange : Exception
    {
        internal RejectedRange(string message) : base(message) { }
    }

    internal static async Task Range(Uri uri, string targetPath, long start, long length, long totalSize, string sha, string label, CancellationToken token, Action<long> add)
    {
        long got = 0;
        int attempt = 1;
        while (true)
        {
            // Reset per attempt so the catch block only takes back bytes counted by the attempt
            // that just failed.
            got = 0;
            try
            {
                await Once(uri, targetPath, start, length, totalSize, sha, token, delta => { got += delta; add(delta); }).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                if (got > 0) add(-got); // discard progress from a range being retried
                // Checked before classifying, so a caller cancellation, also an
                // OperationCanceledException, is rethrown rather than retried.
                token.ThrowIfCancellationRequested();
                bool transient = ex is IOException || ex is WebException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is RejectedRange;
                if (!transient || attempt >= MaxAttempts) throw new IOException("Download of " + label + " stopped after " + attempt.ToString(CultureInfo.InvariantCulture) + " tries; press the button again to resume. " + ex.Message, ex);
                // The delay is min(30, 2^min(attempt,5)) seconds: attempts 1 to 4 wait 2, 4, 8 and
                // 16 seconds, and from attempt 5 on the wait is 32 capped to 30.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(IdleSeconds, 1 << Math.Min(attempt, 5))), token).ConfigureAwait(false);
                attempt += 1;
            }
        }
    }

    // One request for one contiguous range.
    private static async Task Once(Uri uri, string targetPath, long start, long length, long totalSize, string sha, CancellationToken token, Action<int> add)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.AllowAutoRedirect = false;
        // Automatic decompression would change the transferred bytes and their
        // length, so the body is taken exactly as sent.
        request.AutomaticDecompression = DecompressionMethods.None;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
        // Loopback requests bypass any proxy.
        if (uri.IsLoopback) request.Proxy = null;
        // The end is inclusive, so start 0 with length 1000 asks for bytes=0-999; checked makes an
        // overflowing end throw instead of wrapping.
        request.AddRange(start, checked(start + length - 1));
        using (var watchdog = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (watchdog.Token.Register(request.Abort))
        using (var hash = sha == null ? null : SHA256.Create())
        {
            // Armed before GetResponseAsync so a server that never answers is aborted after
            // IdleSeconds.
            watchdog.CancelAfter(TimeSpan.FromSeconds(IdleSeconds));
            try
            {
                using (var raw = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    string encoding = raw.ContentEncoding;
                    if (!string.IsNullOrWhiteSpace(encoding) && !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download server encoded the signed bytes.");
                    // For start 0, length 1000 and totalSize 5000 the header must read exactly
                    // "bytes 0-999/5000".
                    string requestedRange = string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", start, checked(start + length - 1), totalSize);
                    if (raw.StatusCode != HttpStatusCode.PartialContent || !string.Equals(raw.Headers["Content-Range"], requestedRange, StringComparison.OrdinalIgnoreCase))
                        throw new RejectedRange("The download server did not return the requested byte range (asked " + requestedRange + ", got HTTP " + ((int)raw.StatusCode).ToString(CultureInfo.InvariantCulture) + " '" + (raw.Headers["Content-Range"] ?? "no Content-Range") + "', length " + raw.ContentLength.ToString(CultureInfo.InvariantCulture) + ", cache " + (raw.Headers["cf-cache-status"] ?? "-") + ").");
                    // ContentLength is -1 when the server sends none, so the check is skipped and
                    // the read loop enforces the length instead.
                    if (raw.ContentLength >= 0 && raw.ContentLength != length)
                        throw new RejectedRange("The download range has an unexpected length (" + raw.ContentLength.ToString(CultureInfo.InvariantCulture) + " for " + requestedRange + ").");
                    using (var stream = raw.GetResponseStream())
                    using (var file = new FileStream(targetPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, BufferBytes, true))
                    {
                        file.Position = start;
                        var data = new byte[BufferBytes];
                        long copied = 0;
                        while (copied < length)
                        {
                            // Re-armed before every read, so the limit applies to each stall
                            // rather than to the whole range.
                            watchdog.CancelAfter(TimeSpan.FromSeconds(IdleSeconds));
                            // Each read asks for no more than what remains, so bytes past the
                            // range are never consumed or written.
                            int count = await stream.ReadAsync(data, 0, (int)Math.Min(data.Length, length - copied), watchdog.Token).ConfigureAwait(false);
                            if (count == 0) throw new IOException("The connection closed early.");
                            if (hash != null) hash.TransformBlock(data, 0, count, null, 0);
                            await file.WriteAsync(data, 0, count, watchdog.Token).ConfigureAwait(false);
                            copied += count;
                            // Progress is reported only after the bytes have been written.
                            add(count);
                        }
                        // Flushing to disk before returning means a range is only treated as
                        // complete once its bytes are durable.
                        file.Flush(true);
                    }
                    if (hash != null)
                    {
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        // The hex digest is lowercased and compared with sha as given, so sha must
                        // be lowercase hex without separators to match.
                        if (BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != sha) throw new RejectedRange("A downloaded piece failed its signed SHA-256.");
                    }
                }
            }
            catch (WebException ex)
            {
                token.ThrowIfCancellationRequested();
                // The caller token was checked first, so a fired watchdog here means the idle
                // timer expired.
                if (watchdog.IsCancellationRequested) throw new IOException("The download server stopped responding.", ex);
                throw;
            }
        }
    }

    internal static HashSet<long> ReadDone(string sidecar, long count)
    {
        var result = new HashSet<long>();
        // A missing sidecar means nothing is recorded as done yet.
        if (!File.Exists(sidecar)) return result;
        foreach (string line in File.ReadAllLines(sidecar))
        {
            long value;
            // NumberStyles.None rejects signs and inner spaces, Trim strips the CR and padding,
            // numbers outside 0 to count-1 are dropped, and duplicates collapse in the set.
            if (long.TryParse(line.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 0 && value < count) result.Add(value);
        }
        return result;
    }

    // Appends the number of a completed range to the sidecar file, one per line.
    internal static void MarkDone(string sidecar, long n, object gate)
    {
        // Callers must share one gate object per sidecar so concurrent appends do not interleave.
        lock (gate)
        using (var mark = new FileStream(sidecar, FileMode.Append, FileAccess.Write, FileShare.Read))
        {
            byte[] line = Encoding.ASCII.GetBytes(n.ToString(CultureInfo.InvariantCulture) + "\r\n");
            mark.Write(line, 0, line.Length);
            // Flushed to disk so a range recorded here survives a crash right after MarkDone
            // returns.
            mark.Flush(true);
        }
    }
}
