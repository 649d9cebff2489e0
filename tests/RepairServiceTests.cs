/*
 * Tests Verify & Repair against a build published on a TestServer. Publish copies the install's
 * files into the feed and signs a repair index listing their sizes and digests, with per-chunk
 * digests for one large file. Each test then damages the install, runs RepairAsync, and checks the
 * result counts, the bytes fetched by range requests, the repaired files and the repair marker.
 * The last two theories call RepairManifestFormat's path and index checks directly, without a
 * server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class RepairServiceTests {
    /// <summary>
    /// Matches the chunkBytes the signed index declares, so the chunk digests computed here line up
    /// with the repairer's.
    /// </summary>
    private const int Chunk = 65536;

    /// <summary>
    /// Publishes build b1 with a three-chunk file and a small one beside the install's own files,
    /// copies them all into the install, and returns the install folder.
    /// </summary>
    private static string Publish(TestServer server, string extraEntry = "") {
        var install = TestServer.Install("b1");
        // 2 * 65536 + 1000 = 132072 bytes, which makes three chunks, the last holding 1000 bytes.
        var big = new byte[2 * Chunk + 1000];
        // A fixed seed keeps the content the same on every run.
        new Random(7).NextBytes(big);
        Directory.CreateDirectory(Path.Combine(install, "data"));
        File.WriteAllBytes(Path.Combine(install, "data", "big.bin"), big);
        File.WriteAllText(Path.Combine(install, "data", "small.txt"), "small file");
        // The three base install files plus the two data files. Each is served under b1/ and
        // described by one index entry.
        var entries = new[] { "Shardwake.exe", "Shardwake.pck", "Shardwake.build.json", "data/big.bin", "data/small.txt" }.Select(path => {
            var bytes = File.ReadAllBytes(Path.Combine(install, path));
            server.Files["b1/" + path] = bytes;
            // Only big.bin gets chunk digests. Chunk n covers 65536 bytes from n * 65536, so the
            // third covers the last 1000.
            var chunks = path == "data/big.bin"
                ? ",\"chunks\":[" + string.Join(",", Enumerable.Range(0, 3).Select(n => "\"" + TestServer.Sha(bytes.Skip(n * Chunk).Take(Chunk).ToArray()) + "\"")) + "]"
                : "";
            return "{\"path\":\"" + path + "\",\"size\":" + bytes.Length + ",\"sha256\":\"" + TestServer.Sha(bytes) + "\"" + chunks + "}";
        });
        // extraEntry is pasted inside the files array, so it must start with a comma.
        server.Signed("b1/repair.json", "{\"schema\":1,\"baseBuild\":\"b1\",\"chunkBytes\":" + Chunk + ",\"files\":[" + string.Join(",", entries) + extraEntry + "]}");
        return install;
    }

    /// <summary>
    /// Overwrites bytes 65541 and 65542, both inside chunk 1 (65536 to 131071), and deletes
    /// small.txt.
    /// </summary>
    private static void Damage(string install) {
        using (var file = new FileStream(Path.Combine(install, "data", "big.bin"), FileMode.Open)) {
            file.Position = Chunk + 5;
            file.WriteByte(0);
            file.WriteByte(1);
        }
        File.Delete(Path.Combine(install, "data", "small.txt"));
    }

    [Fact]
    public void RepairFetchesOnlyTheDamagedChunksAndClearsTheMarker() {
        using (var server = new TestServer()) {
            var install = Publish(server);
            var launcher = server.Launcher();
            Damage(install);
            File.WriteAllText(Path.Combine(install, RepairManifestFormat.MarkerName), "");
            var result = new RepairService(launcher).RepairAsync(install, null, CancellationToken.None).Result;
            // All five entries are checked, and big.bin and small.txt are both damaged and
            // repaired.
            Assert.Equal(5, result.CheckedFiles);
            Assert.Equal(2, result.DamagedFiles);
            Assert.Equal(2, result.RepairedFiles);
            // 65536 bytes for the one bad chunk plus 10 for the missing small file text. The
            // server counted the same total through range requests.
            Assert.Equal(Chunk + 10, result.DownloadBytes);
            Assert.Equal(Chunk + 10, server.RangeBytes);
            Assert.Equal(server.Files["b1/data/big.bin"], File.ReadAllBytes(Path.Combine(install, "data", "big.bin")));
            Assert.Equal("small file", File.ReadAllText(Path.Combine(install, "data", "small.txt")));
            // A finished repair removes the marker, so the install validates again.
            Assert.False(File.Exists(Path.Combine(install, RepairManifestFormat.MarkerName)));
            Assert.Equal(new DirectoryInfo(install).FullName, launcher.ValidateInstall(install));
        }
    }

    [Fact]
    public void RepairTrimsAFileWhoseChunksAreIntact() {
        using (var server = new TestServer()) {
            var install = Publish(server);
            // Four extra bytes after the last chunk leave every chunk digest intact.
            File.AppendAllText(Path.Combine(install, "data", "big.bin"), "tail");
            var result = new RepairService(server.Launcher()).RepairAsync(install, null, CancellationToken.None).Result;
            Assert.Equal(1, result.DamagedFiles);
            // The file is cut back to its indexed size with nothing downloaded.
            Assert.Equal(0, result.DownloadBytes);
            Assert.Equal(server.Files["b1/data/big.bin"], File.ReadAllBytes(Path.Combine(install, "data", "big.bin")));
        }
    }

    [Fact]
    public void RepairRefusesATamperedIndexWithoutWriting() {
        using (var server = new TestServer()) {
            var install = Publish(server);
            Damage(install);
            var signed = Encoding.UTF8.GetString(server.Files["b1/repair.json"]);
            // The signed envelope starts with {"payload":" which is 12 characters, so the base64
            // payload runs from index 12 to the next quote.
            var payload = signed.Substring(12, signed.IndexOf('"', 12) - 12);
            // A space after the schema value keeps the JSON's meaning but changes the signed
            // bytes.
            var changed = Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("\"schema\":1", "\"schema\":1 ");
            server.Files["b1/repair.json"] = Encoding.UTF8.GetBytes(signed.Replace(payload, Convert.ToBase64String(Encoding.UTF8.GetBytes(changed))));
            var error = Assert.Throws<AggregateException>(() => new RepairService(server.Launcher()).RepairAsync(install, null, CancellationToken.None).Wait());
            Assert.IsType<InvalidDataException>(error.InnerException);
            // The refusal comes before any change: no marker, the deleted file still missing, and
            // no range bytes fetched.
            Assert.False(File.Exists(Path.Combine(install, RepairManifestFormat.MarkerName)));
            Assert.False(File.Exists(Path.Combine(install, "data", "small.txt")));
            Assert.Equal(0, server.RangeBytes);
        }
    }

    [Fact]
    public void CancelledRepairLeavesTheMarker() {
        using (var server = new TestServer())
        using (var cancel = new CancellationTokenSource()) {
            var install = Publish(server);
            var launcher = server.Launcher();
            Damage(install);
            // Range answers now block until Hold is set, which Dispose does at the end.
            server.Hold = new ManualResetEventSlim(false);
            var repair = new RepairService(launcher).RepairAsync(install, null, cancel.Token);
            var marker = Path.Combine(install, RepairManifestFormat.MarkerName);
            // Waits up to about 10 seconds for the marker, then 300 ms more, so a range request is
            // held open when the token is cancelled.
            for (var wait = 0; wait < 100 && !File.Exists(marker); wait++) Thread.Sleep(100);
            Thread.Sleep(300);
            cancel.Cancel();
            var error = Assert.Throws<AggregateException>(() => repair.Wait(30000));
            Assert.IsAssignableFrom<OperationCanceledException>(error.InnerException);
            // The cancelled repair leaves its marker, and validation keeps refusing the install.
            Assert.True(File.Exists(marker));
            Assert.Contains("Verify & Repair", Assert.Throws<IOException>(() => launcher.ValidateInstall(install)).Message);
        }
    }

    [Fact]
    public void RepairKeepsAValidPatchListAndFallsBackToThePinnedBuild() {
        using (var server = new TestServer()) {
            // An index entry for the patch list, whose size and digest describe the two-byte text
            // {}.
            var listed = "{\"path\":\"patches/installed.json\",\"size\":2,\"sha256\":\"" + TestServer.Sha(Encoding.ASCII.GetBytes("{}")) + "\"}";
            var install = Publish(server, "," + listed);
            server.Files["b1/patches/installed.json"] = Encoding.ASCII.GetBytes("{}");
            var list = Path.Combine(install, "patches", "installed.json");
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            // The install's own list is valid for b1 but differs from the indexed copy.
            File.WriteAllText(list, "{\"base\":\"b1\",\"version\":\"1.0.1\",\"launcherSequence\":1,\"patches\":[]}");
            var buildFile = Path.Combine(install, "Shardwake.build.json");
            // With the build file damaged the first repair fails. Writing Channel.repair-build.txt
            // then supplies the build.
            File.WriteAllText(buildFile, "damaged");
            var repair = new RepairService(server.Launcher());
            Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => repair.RepairAsync(install, null, CancellationToken.None).Wait()).InnerException);
            File.WriteAllText(Path.Combine(server.ConfigDirectory, "Channel.repair-build.txt"), "b1");
            var result = repair.RepairAsync(install, null, CancellationToken.None).Result;
            // Only the build file counts as damaged. The valid patch list is kept even though its
            // digest differs from the index.
            Assert.Equal(1, result.DamagedFiles);
            Assert.Equal(server.Files["b1/Shardwake.build.json"], File.ReadAllBytes(buildFile));
            Assert.Contains("1.0.1", File.ReadAllText(list));
            // A list that no longer validates is replaced by the build's own copy.
            File.WriteAllText(list, "{\"base\":\"other\"}");
            // This time the list counts as damaged and is overwritten with the indexed bytes.
            Assert.Equal(1, repair.RepairAsync(install, null, CancellationToken.None).Result.DamagedFiles);
            Assert.Equal("{}", File.ReadAllText(list));
        }
    }

    /// <summary>
    /// Accepted paths are relative, use forward slashes and have clean segments. Under patches,
    /// only installed.json and top-level .pck names pass. Refused are backslashes, a leading slash,
    /// empty or dot-dot segments, names ending in a dot or space, device names, the repair marker,
    /// a .part file, and the launcher's own files.
    /// </summary>
    [Theory]
    [InlineData("data/file.bin", true)]
    [InlineData("patches/installed.json", true)]
    [InlineData("patches/content-1.pck", true)]
    [InlineData("patches/sub/content-1.pck", false)]
    [InlineData("patches/notes.txt", false)]
    [InlineData("data\\file.bin", false)]
    [InlineData("/data/file.bin", false)]
    [InlineData("data//file.bin", false)]
    [InlineData("data/../file.bin", false)]
    [InlineData("data/file.", false)]
    [InlineData("data/file ", false)]
    [InlineData("aux/file.bin", false)]
    [InlineData("CONIN$", false)]
    [InlineData(".shardwake-repair.pending", false)]
    [InlineData("data/.launcher-x.part", false)]
    [InlineData("Channel.url.txt", false)]
    [InlineData("ShardwakeLauncher.exe", false)]
    [InlineData("Setup.exe", false)]
    public void RepairPathsStayInsideTheGameFiles(string path, bool safe) {
        Assert.Equal(safe, RepairManifestFormat.IsSafePath(path));
    }

    [Theory]
    [InlineData("\"chunkBytes\":65536", "\"chunkBytes\":98304")]
    [InlineData("\"chunkBytes\":65536", "\"chunkBytes\":32768")]
    [InlineData("\"baseBuild\":\"b1\"", "\"baseBuild\":\"b2\"")]
    [InlineData("\"size\":70000,", "\"size\":200000,")]
    [InlineData("\"size\":0,", "\"size\":0,\"chunks\":[],")]
    [InlineData("\"size\":0,", "\"size\":-1,")]
    [InlineData("\"Shardwake.pck\"", "\"Missing.pck\"")]
    [InlineData("\"other.bin\"", "\"DATA/A.BIN\"")]
    [InlineData("\"other.bin\"", "\"data\"")]
    [InlineData("\"other.bin\"", "\"Shardwake.exe/x\"")]
    public void RepairIndexesMustDescribeOneBuild(string valid, string broken) {
        // Any 64 lower-case hex digits serve here, because no file contents are compared.
        var hash = "\"sha256\":\"" + new string('a', 64) + "\"";
        // The valid index: the three required entries, one more file, and data/a.bin with 70000
        // bytes in two 65536-byte chunks, since 70000 / 65536 rounds up to 2.
        var index = "{\"schema\":1,\"baseBuild\":\"b1\",\"chunkBytes\":65536,\"files\":["
            + "{\"path\":\"Shardwake.exe\",\"size\":0," + hash + "},"
            + "{\"path\":\"Shardwake.pck\",\"size\":1," + hash + "},"
            + "{\"path\":\"Shardwake.build.json\",\"size\":1," + hash + "},"
            + "{\"path\":\"other.bin\",\"size\":1," + hash + "},"
            + "{\"path\":\"data/a.bin\",\"size\":70000," + hash + ",\"chunks\":[\"" + new string('b', 64) + "\",\"" + new string('c', 64) + "\"]}]}";
        Assert.NotNull(RepairManifestFormat.Parse(Encoding.UTF8.GetBytes(index), "b1"));
        // Each broken form breaks one rule. The cases are: other chunk sizes, another build,
        // 200000 bytes needing four chunks while two are listed, a chunk list on an empty file, a
        // negative size, a missing required entry, a case-only duplicate of data/a.bin, a file
        // named like an existing folder, and a path through a file.
        Assert.Throws<InvalidDataException>(() => RepairManifestFormat.Parse(Encoding.UTF8.GetBytes(index.Replace(valid, broken)), "b1"));
    }
}
