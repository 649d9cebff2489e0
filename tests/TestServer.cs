/*
 * Test helpers: a signed feed served by an HttpListener on 127.0.0.1, a launcher folder that
 * trusts it, and stand-in install folders.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class TestServer : IDisposable {
    internal static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    private readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Paths below the root as the launcher asks for them, for example "b1/channel.json".
    /// </summary>
    internal readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    internal long RangeBytes;
    /// <summary>
    /// When set, range answers wait for it, so a test can cancel a download in flight.
    /// </summary>
    internal ManualResetEventSlim Hold;
    internal readonly Uri Root;
    internal readonly string ConfigDirectory = NewFolder();

    internal TestServer() {
        var port = FreePort();
        Root = new Uri("http://127.0.0.1:" + port + "/");
        listener.Prefixes.Add(Root.AbsoluteUri);
        listener.Start();
        Task.Run(async () => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var _ = Task.Run(() => Serve(context));
            }
        });
        File.WriteAllText(Path.Combine(ConfigDirectory, "Channel.url.txt"), Root.AbsoluteUri);
        lock (Key) File.WriteAllText(Path.Combine(ConfigDirectory, "Channel.public.xml"), Key.ToXmlString(false));
    }

    internal LauncherService Launcher() { return new LauncherService(ConfigDirectory, true); }

    internal void Signed(string path, string payload) { Files[path] = Sign(Encoding.UTF8.GetBytes(payload), Key); }

    internal static byte[] Sign(byte[] payload, RSA key) {
        byte[] signature;
        // Under Mono, one key signing on several test threads at once can give bad signatures.
        lock (key) signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
    }

    private void Serve(HttpListenerContext context) {
        try {
            byte[] data;
            var response = context.Response;
            if (!Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data)) {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var range = context.Request.Headers["Range"];
            long start = 0, end = data.Length - 1;
            if (range != null) {
                var bounds = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(bounds[0]);
                end = long.Parse(bounds[1]);
                if (Hold != null) Hold.Wait();
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                Interlocked.Add(ref RangeBytes, end - start + 1);
            }
            response.ContentLength64 = end - start + 1;
            response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
            response.Close();
        } catch (Exception) {
            context.Response.Abort();
        }
    }

    public void Dispose() {
        if (Hold != null) Hold.Set();
        listener.Close();
    }

    internal static int FreePort() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static string NewFolder() {
        var path = Path.Combine(Path.GetTempPath(), "shardwake-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A stand-in install: a game script that logs its working folder and arguments, a base pack
    /// and a build file that names them.
    /// </summary>
    internal static string Install(string build) {
        var root = NewFolder();
        File.WriteAllText(Path.Combine(root, "Shardwake.exe"), "#!/bin/sh\necho \"$(pwd) $*\" >> \"$(dirname \"$0\")/game.log\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(root, "Shardwake.exe") + "\"").WaitForExit();
        File.WriteAllText(Path.Combine(root, "Shardwake.pck"), "base pack");
        File.WriteAllText(Path.Combine(root, "Shardwake.build.json"), "{\"build\":\"" + build + "\",\"pck\":\"Shardwake.pck\",\"size\":9}");
        return root;
    }

    /// <summary>
    /// A version 2 pack with no directory entries, followed by the given text.
    /// </summary>
    internal static byte[] Pack(string text) {
        var pack = new byte[100 + text.Length];
        Encoding.ASCII.GetBytes("GDPC").CopyTo(pack, 0);
        pack[4] = 2;
        Encoding.ASCII.GetBytes(text).CopyTo(pack, 100);
        return pack;
    }

    internal static string Sha(byte[] data) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
