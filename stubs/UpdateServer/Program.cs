/*
 * Stand-in for the Shardwake update server, an outside server that is not rebuilt here. It serves
 * a content folder over HTTPS on localhost: news.json, <build>/channel.json and <build>/repair.json
 * as signed envelopes made at each request from the plain payload file at that path, and every
 * other file as it is, in byte ranges. It also points a launcher folder at itself and its key.
 *
 * Use: dotnet run --project stubs/UpdateServer -- <content folder> <launcher folder> [port]
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

if (args.Length < 2) {
    Console.Error.WriteLine("Use: dotnet run --project stubs/UpdateServer -- <content folder> <launcher folder> [port]");
    return 2;
}
var content = Path.GetFullPath(args[0]);
var launcherFolder = Path.GetFullPath(args[1]);
var port = args.Length > 2 ? int.Parse(args[2]) : 8443;

// The signing key and the certificate are made on the first run and kept in the content folder
// under the private- prefix, which .gitignore covers and this server never serves.
var keyPath = Path.Combine(content, "private-signing-key.pem");
var pfxPath = Path.Combine(content, "private-localhost.pfx");
var crtPath = Path.Combine(content, "private-localhost.crt");
using var signer = RSA.Create(2048);
if (File.Exists(keyPath)) signer.ImportFromPem(File.ReadAllText(keyPath));
else File.WriteAllText(keyPath, signer.ExportRSAPrivateKeyPem());
if (!File.Exists(pfxPath)) {
    using var tlsKey = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(pfxPath, made.Export(X509ContentType.Pfx));
    File.WriteAllText(crtPath, made.ExportCertificatePem());
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);

Directory.CreateDirectory(launcherFolder);
File.WriteAllText(Path.Combine(launcherFolder, "Channel.public.xml"), signer.ToXmlString(false));
File.WriteAllText(Path.Combine(launcherFolder, "Channel.url.txt"), "https://localhost:" + port + "/");
Console.WriteLine("Launcher folder " + launcherFolder + " now points at https://localhost:" + port + "/.");
Console.WriteLine("Make Mono trust this server once: cert-sync --user " + crtPath);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.Run(async context => {
    // The path arrives unescaped; anything outside the content folder, private or missing is a 404.
    var relative = context.Request.Path.Value.TrimStart('/');
    var file = Path.GetFullPath(Path.Combine(content, relative));
    if (!file.StartsWith(content + Path.DirectorySeparatorChar) || Path.GetFileName(file).StartsWith("private-") || !File.Exists(file)) {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }
    var parts = relative.Split('/');
    if (relative == "news.json" || (parts.Length == 2 && (parts[1] == "channel.json" || parts[1] == "repair.json"))) {
        var payload = File.ReadAllBytes(file);
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        return;
    }
    await Results.File(file, "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(context);
});
app.Run();
return 0;
