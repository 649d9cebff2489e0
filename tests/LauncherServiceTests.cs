using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherServiceTests {
    /// <summary>
    /// A version 2 pack of 100 header bytes followed by text. Publish serves it and Channel records
    /// its size and digest, so a channel built from it matches the served file.
    /// </summary>
    private static readonly byte[] PackBytes = TestServer.Pack("content patch one");

    /// <summary>
    /// Builds the unsigned channel text for base build b1 with one patch, content-1.pck, whose size
    /// and SHA-256 come from pack. Passing a different pack from the one served makes the signed
    /// digest disagree with the download.
    /// </summary>
    private static string Channel(int sequence, string version, byte[] pack) {
        return "{\"schema\":1,\"baseBuild\":\"b1\",\"sequence\":" + sequence + ",\"version\":\"" + version + "\",\"patches\":[{\"file\":\"content-1.pck\",\"size\":"
            + pack.Length + ",\"sha256\":\"" + TestServer.Sha(pack) + "\"}]}";
    }

    /// <summary>
    /// Signs the channel at sequence 1 with the key the launcher trusts and serves the matching
    /// pack under the same build folder.
    /// </summary>
    private static void Publish(TestServer server) {
        server.Signed("b1/channel.json", Channel(1, "1.0.1", PackBytes));
        server.Files["b1/content-1.pck"] = PackBytes;
    }

    [Fact]
    public void CheckReportsTheLatestVersionAndItsDownload() {
        using (var server = new TestServer()) {
            Publish(server);
            var status = server.Launcher().CheckAsync(TestServer.Install("b1"), CancellationToken.None).Result;
            Assert.Equal("1.0.1", status.Latest);
            // A fresh install has no patch list, so its current version is reported as the base
            // build.
            Assert.Equal("Base build", status.Current);
            // The channel lists one patch, so the download size is that pack's length.
            Assert.Equal(PackBytes.Length, status.DownloadBytes);
            Assert.True(status.UpdateAvailable);
            Assert.False(status.HasRetainedDownload);
        }
    }

    [Fact]
    public void UpdateInstallsThePackAndTheNextCheckFindsNothing() {
        using (var server = new TestServer()) {
            Publish(server);
            var launcher = server.Launcher();
            var install = TestServer.Install("b1");
            var reports = new List<PatchProgress>();
            // SynchronousProgress stores each report as it is made, so the list is complete once
            // Result returns.
            var status = launcher.ApplyAsync(install, new SynchronousProgress(reports), CancellationToken.None).Result;
            Assert.Equal("1.0.1", status.Current);
            Assert.Equal(PackBytes, File.ReadAllBytes(Path.Combine(install, "patches", "content-1.pck")));
            Assert.Equal("1.0.1", launcher.GetLocalStatus(install).Current);
            // At least one report must show the whole pack received.
            Assert.Contains(reports, report => report.Received == PackBytes.Length && report.Total == PackBytes.Length);
            Assert.True(File.Exists(Path.Combine(install, ".no_auto_update")));
            // The installed sequence now equals the feed's, so a second check finds nothing to do.
            Assert.False(launcher.CheckAsync(install, CancellationToken.None).Result.UpdateAvailable);
        }
    }

    [Fact]
    public void UpdateRefusesABadChannelWithoutTouchingTheInstall() {
        using (var server = new TestServer()) {
            var install = TestServer.Install("b1");
            var launcher = server.Launcher();
            // A pack whose bytes do not match the signed digest is downloaded but never activated.
            server.Signed("b1/channel.json", Channel(1, "1.0.1", PackBytes));
            server.Files["b1/content-1.pck"] = TestServer.Pack("content patch two");
            // Blocking with Wait wraps the failure in an AggregateException, and the inner one is
            // the digest refusal.
            var error = Assert.Throws<AggregateException>(() => launcher.ApplyAsync(install, null, CancellationToken.None).Wait());
            Assert.IsType<InvalidDataException>(error.InnerException);
            // No patch list was written, so the install still reports the base build.
            Assert.False(File.Exists(Path.Combine(install, "patches", "installed.json")));
            // Signed by another key.
            using (var other = new RSACryptoServiceProvider(2048)) server.Files["b1/channel.json"] = TestServer.Sign(Encoding.UTF8.GetBytes(Channel(1, "1.0.1", PackBytes)), other);
            error = Assert.Throws<AggregateException>(() => launcher.CheckAsync(install, CancellationToken.None).Wait());
            Assert.Contains("signature", error.InnerException.Message);
            // Once sequence 2 is installed, a feed at sequence 1 is refused as a rollback.
            server.Signed("b1/channel.json", Channel(2, "1.0.2", PackBytes));
            server.Files["b1/content-1.pck"] = PackBytes;
            // Installing sequence 2 records it in the install, so republishing sequence 1 next
            // makes the check refuse the feed.
            launcher.ApplyAsync(install, null, CancellationToken.None).Wait();
            server.Signed("b1/channel.json", Channel(1, "1.0.1", PackBytes));
            error = Assert.Throws<AggregateException>(() => launcher.CheckAsync(install, CancellationToken.None).Wait());
            Assert.Contains("older", error.InnerException.Message);
        }
    }

    [Fact]
    public void PlayStartsTheGameInItsFolder() {
        using (var server = new TestServer()) {
            var install = TestServer.Install("b1");
            server.Launcher().Play(install);
            var log = Path.Combine(install, "game.log");
            // Play returns without waiting for the game, so this polls every 100 ms, up to about
            // 10 seconds, until the script has written its log line.
            for (var wait = 0; wait < 100 && !(File.Exists(log) && new FileInfo(log).Length > 0); wait++) Thread.Sleep(100);
            // The script logs $(pwd) first, so a line starting with the install path shows the
            // game ran from that folder.
            Assert.StartsWith(install, File.ReadAllText(log));
            // A configured channel makes the launch publish the ownership marker.
            Assert.True(File.Exists(Path.Combine(install, ".no_auto_update")));
        }
    }

    [Fact]
    public void PlayRefusesMissingPacks() {
        // An empty config folder, so no channel is configured for these launches.
        var launcher = new LauncherService(TestServer.NewFolder(), false);
        var alpha = TestServer.Install(PatchContract.BundledBase);
        Assert.Contains("bundled dependency", Assert.Throws<IOException>(() => launcher.Play(alpha)).Message);
        var install = TestServer.Install("b1");
        Directory.CreateDirectory(Path.Combine(install, "patches"));
        // A patch list names content-1.pck while no pack file exists, so Play must name the
        // missing pack.
        File.WriteAllText(Path.Combine(install, "patches", "installed.json"), "{\"base\":\"b1\",\"version\":\"1.0.1\",\"launcherSequence\":1,\"patches\":[{\"file\":\"content-1.pck\",\"size\":"
            + PackBytes.Length + ",\"sha256\":\"" + TestServer.Sha(PackBytes) + "\"}]}");
        Assert.Contains("content-1.pck", Assert.Throws<IOException>(() => launcher.Play(install)).Message);
        // With the repair marker present, the error points the user to Verify & Repair instead,
        // even though the pack is still missing.
        File.WriteAllText(Path.Combine(install, RepairManifestFormat.MarkerName), "");
        Assert.Contains("Verify & Repair", Assert.Throws<IOException>(() => launcher.Play(install)).Message);
    }

    [Fact]
    public void SmokeLaunchRunsHeadlessWithItsLog() {
        var install = TestServer.Install("b1");
        var log = Path.Combine(install, "smoke.log");
        // Launch returns the process, and waiting up to 10 seconds lets the script finish writing
        // its arguments.
        using (var process = new LauncherService(TestServer.NewFolder(), false).Launch(install, log, TestServer.NewFolder())) {
            Assert.True(process.WaitForExit(10000));
        }
        var line = File.ReadAllText(Path.Combine(install, "game.log"));
        Assert.Contains("--headless", line);
        Assert.Contains("--log-file " + log, line);
    }

    [Fact]
    public void SignedPayloadsVerifyOnlyWithTheTrustedPublicKey() {
        using (var server = new TestServer()) {
            var launcher = server.Launcher();
            var payload = Encoding.UTF8.GetBytes("{\"schema\":1}");
            var signed = TestServer.Sign(payload, TestServer.Key);
            Assert.Equal(payload, launcher.VerifySignedPayload(signed));
            // Swaps in another payload while keeping the old signature, which must no longer
            // verify.
            var tampered = Encoding.UTF8.GetString(signed).Replace(Convert.ToBase64String(payload), Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schema\":2}")));
            Assert.Throws<InvalidDataException>(() => launcher.VerifySignedPayload(Encoding.UTF8.GetBytes(tampered)));
            // A payload with no signature field is refused as well.
            Assert.Throws<InvalidDataException>(() => launcher.VerifySignedPayload(Encoding.UTF8.GetBytes("{\"payload\":\"e30=\"}")));
            var trust = Path.Combine(server.ConfigDirectory, "Channel.public.xml");
            // A trust file that holds private key parameters is refused with a message about the
            // public key.
            File.WriteAllText(trust, TestServer.Key.ToXmlString(true));
            Assert.Contains("public key", Assert.Throws<InvalidDataException>(() => launcher.VerifySignedPayload(signed)).Message);
            // A 1024-bit key is refused even when it signed the payload itself.
            using (var small = new RSACryptoServiceProvider(1024)) {
                File.WriteAllText(trust, small.ToXmlString(false));
                Assert.Throws<InvalidDataException>(() => launcher.VerifySignedPayload(TestServer.Sign(payload, small)));
            }
        }
    }

    /// <summary>
    /// Appends reports straight into the caller's list. The lock keeps the list consistent if
    /// reports arrive from more than one thread.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<PatchProgress> {
        private readonly List<PatchProgress> reports;
        internal SynchronousProgress(List<PatchProgress> reports) { this.reports = reports; }
        public void Report(PatchProgress value) { lock (reports) reports.Add(value); }
    }
}
