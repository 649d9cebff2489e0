/*
 * Estimates download speed in bytes per second over about the last three seconds. Add drops byte
 * counts into quarter-second buckets held in a ring. Sample divides the bytes still in the window
 * by the active time. Both call MoveWindow first, which retires aged-out buckets and subtracts
 * their bytes from recentBytes, so recentBytes always equals the ring's total.
 */
using System;
using System.Diagnostics;

internal sealed class DownloadRate {
	private const int WindowBuckets = 12;
	/// <summary>
	/// The extra slot keeps the bucket that straddles the window start, which Sample prorates.
	/// </summary>
	private const int BucketCount = WindowBuckets + 1;
	private static readonly long BucketTicks = Math.Max(1L, Stopwatch.Frequency / 4L);
	private static readonly long WindowTicks = BucketTicks * WindowBuckets;
	private struct Bucket {
		internal long Bytes;
		internal long First;
		internal long Last;
	}
	private readonly long started = Stopwatch.GetTimestamp();
	private readonly Bucket[] buckets = new Bucket[BucketCount];
	private long bucket;
	private long recentBytes;
	private long lastAdded;
	private long activityStart;

	internal void Add(int count) {
		var elapsed = Stopwatch.GetTimestamp() - started;
		// After a full window with no data, a new burst of activity begins, so idle time is not
		// counted in the rate.
		if (elapsed - lastAdded >= WindowTicks) activityStart = elapsed;
		lastAdded = elapsed;
		MoveWindow(elapsed);
		var index = bucket % BucketCount;
		// First is set only on an empty bucket, so it keeps the time of that bucket's earliest
		// bytes.
		if (buckets[index].Bytes == 0) buckets[index].First = elapsed;
		buckets[index].Last = elapsed;
		buckets[index].Bytes += count;
		recentBytes += count;
	}

	internal double Sample() {
		var elapsed = Stopwatch.GetTimestamp() - started;
		MoveWindow(elapsed);
		var activeFor = elapsed - activityStart;
		// Under an eighth of a second of activity, or with no recent bytes, the rate reads zero.
		if (activeFor < Stopwatch.Frequency / 8L || recentBytes == 0) return 0;
		var measured = (double)recentBytes;
		if (bucket >= WindowBuckets) {
			var oldest = buckets[(bucket + 1) % BucketCount];
			var windowStart = elapsed - WindowTicks;
			// Assumes the oldest bucket's bytes arrived evenly between First and Last. With First
			// 0, Last 100 and window start 40, 40% of its bytes are removed.
			if (oldest.Bytes > 0 && oldest.First < windowStart)
				measured -= oldest.Last <= windowStart
				? oldest.Bytes
				: oldest.Bytes * ((windowStart - (double)oldest.First) / (oldest.Last - oldest.First));
		}
		// A one-second burst of 500000 bytes gives 500000 per second; the divisor never exceeds
		// three seconds.
		var seconds = Math.Min(activeFor, WindowTicks) / (double)Stopwatch.Frequency;
		return measured / seconds;
	}

	private void MoveWindow(long elapsed) {
		var target = elapsed / BucketTicks;
		// A full ring or more behind means every bucket is stale, so all are cleared at once
		// instead of stepped through.
		if (target - bucket >= BucketCount) {
			Array.Clear(buckets, 0, buckets.Length);
			recentBytes = 0;
			bucket = target;
			return;
		}
		// Each slot being entered still holds data from BucketCount buckets earlier, so its bytes
		// leave recentBytes before the slot is reused.
		while (bucket < target) {
			++bucket;
			var finishedIndex = bucket % BucketCount;
			recentBytes -= buckets[finishedIndex].Bytes;
			buckets[finishedIndex] = new Bucket();
		}
	}
}
