/*
 * Checks the patch contract's rules for identifiers, pack names and digests, and its
 * pack-directory reader against hand-built headers. It also checks two download helpers: the
 * sidecar of finished ranges and the bounded parallel runner. Header writes only the fields the
 * reader looks at into a zeroed buffer, so each case changes one field and shows whether the pack
 * is still accepted.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public class PatchContractTests {
    [Fact]
    public void IdentifiersFollowTheContract() {
        Assert.True(PatchContract.IsVersion("1.0.1-beta_2"));
        Assert.False(PatchContract.IsVersion("1..2"));
        Assert.False(PatchContract.IsVersion(".1"));
        // 81 characters is one past the limit, while 80 passes.
        Assert.False(PatchContract.IsVersion(new string('a', 81)));
        Assert.True(PatchContract.IsVersion(new string('a', 80)));
        Assert.True(PatchContract.IsBuild("20261210-083000"));
        Assert.False(PatchContract.IsBuild("1.0."));
        // Device names are refused as builds, also in lower case and with an extension, while a
        // name that only starts with one, such as console, passes.
        Assert.False(PatchContract.IsBuild("COM1"));
        Assert.False(PatchContract.IsBuild("nul.x"));
        Assert.True(PatchContract.IsBuild("console"));
    }

    [Fact]
    public void PackNamesAndHashesFollowTheContract() {
        Assert.True(PatchContract.IsPackName("content-1.pck"));
        // Pack names must be lower case, end in .pck, and contain no double dot, device name or
        // path part.
        Assert.False(PatchContract.IsPackName("Content.pck"));
        Assert.False(PatchContract.IsPackName("a..b.pck"));
        Assert.False(PatchContract.IsPackName("nul.pck"));
        Assert.False(PatchContract.IsPackName("content.zip"));
        Assert.False(PatchContract.IsPackName("../x.pck"));
        Assert.True(PatchContract.IsDeviceName("LPT9"));
        Assert.False(PatchContract.IsDeviceName("lpt"));
        Assert.True(PatchContract.IsSha256(new string('a', 64)));
        // Digests must be exactly 64 lower-case hex digits.
        Assert.False(PatchContract.IsSha256(new string('A', 64)));
        Assert.False(PatchContract.IsSha256(new string('a', 63)));
        Assert.True(PatchContract.FitsChannel("b1", 2048, false));
        // The bundled base fits a channel only when the last argument is true, and 2049 is refused
        // even then.
        Assert.False(PatchContract.FitsChannel(PatchContract.BundledBase, 2048, false));
        Assert.True(PatchContract.FitsChannel(PatchContract.BundledBase, 2048, true));
        Assert.False(PatchContract.FitsChannel("b1", 2049, true));
    }

    /// <summary>
    /// Writes the GDPC tag at 0, the version at 4, flags at 20 and size at 24. For every version
    /// but 2 it also writes a directory offset at 32, and all other bytes stay zero.
    /// </summary>
    private static byte[] Header(uint version, uint flags, ulong size, ulong offset, int length) {
        var pack = new byte[length];
        Encoding.ASCII.GetBytes("GDPC").CopyTo(pack, 0);
        BitConverter.GetBytes(version).CopyTo(pack, 4);
        BitConverter.GetBytes(flags).CopyTo(pack, 20);
        BitConverter.GetBytes(size).CopyTo(pack, 24);
        if (version != 2) BitConverter.GetBytes(offset).CopyTo(pack, 32);
        return pack;
    }

    private static bool Readable(byte[] pack, bool checkEntries = true) {
        return PatchContract.HasReadablePackDirectory(new MemoryStream(pack), checkEntries);
    }

    [Fact]
    public void PackDirectoriesMustLieInsideThePack() {
        Assert.True(Readable(TestServer.Pack("")));
        var truncated = TestServer.Pack("");
        // 99 bytes cannot hold the 100-byte header of a version 2 pack.
        Array.Resize(ref truncated, 99);
        Assert.False(Readable(truncated));
        var wrongTag = TestServer.Pack("");
        wrongTag[0] = (byte)'X';
        Assert.False(Readable(wrongTag));
        Assert.False(Readable(Header(5, 0, 0, 0, 100)));
        // Versions 3 and 4 read the directory offset; a relative pack may place it before the data end.
        Assert.True(Readable(Header(3, 0, 0, 96, 100)));
        Assert.True(Readable(Header(4, 4, 200, 96, 200)));
        // Without flag 4, the same version 4 pack is refused.
        Assert.False(Readable(Header(4, 0, 200, 96, 200)));
        Assert.False(Readable(Header(3, 0, 0, 97, 100)));
        // One entry: a 4-byte path length, the path and 36 more bytes.
        var entry = Header(2, 0, 0, 0, 100 + 4 + 5 + 36);
        entry[96] = 1;
        entry[100] = 5;
        Assert.True(Readable(entry));
        // A path length of 6 runs one byte past the end.
        entry[100] = 6;
        Assert.False(Readable(entry));
        // With entry checks off, only the header and count are read, so the pack passes.
        Assert.True(Readable(entry, false));
        // A sparse pack passes on its file count alone.
        BitConverter.GetBytes(1u).CopyTo(entry, 20);
        Assert.True(Readable(entry));
        // A count of 9 still fails the sparse pack.
        entry[96] = 9;
        Assert.False(Readable(entry));
    }

    [Fact]
    public void FinishedRangesAreRecordedAndReadBack() {
        var sidecar = Path.Combine(TestServer.NewFolder(), "pack.part.blocks");
        // A missing sidecar reads as no finished blocks.
        Assert.Empty(ParallelFetch.ReadDone(sidecar, 4));
        var gate = new object();
        ParallelFetch.MarkDone(sidecar, 2, gate);
        ParallelFetch.MarkDone(sidecar, 0, gate);
        ParallelFetch.MarkDone(sidecar, 2, gate);
        // Out-of-range, negative, signed and non-numeric lines are dropped, while a padded 1 is
        // read. The sorted set collapses the duplicate 2.
        File.AppendAllText(sidecar, "7\r\n-1\r\n+3\r\n 1 \r\nx\r\n");
        Assert.Equal(new long[] { 0, 1, 2 }, new System.Collections.Generic.SortedSet<long>(ParallelFetch.ReadDone(sidecar, 4)));
    }

    [Fact]
    public void ParallelRunStopsOnCancellation() {
        using (var cancel = new CancellationTokenSource()) {
            var ran = 0;
            var jobs = new System.Collections.Generic.List<Func<CancellationToken, System.Threading.Tasks.Task>>();
            // Every job cancels the shared token as soon as it starts.
            for (var i = 0; i < 20; i++) jobs.Add(async token => { Interlocked.Increment(ref ran); cancel.Cancel(); await System.Threading.Tasks.Task.Delay(10); });
            var error = Assert.ThrowsAny<Exception>(() => ParallelFetch.Run(jobs, cancel.Token).Wait());
            Assert.IsAssignableFrom<OperationCanceledException>(((AggregateException)error).InnerException);
            // Only jobs already picked up before the cancellation run, at most one per worker.
            Assert.True(ran <= ParallelFetch.Workers);
        }
    }
}
