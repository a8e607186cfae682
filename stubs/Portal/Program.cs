// Stand-in for the game's portal/API server, which can't be had here. It answers the launcher's
// calls on 127.0.0.1, from the files of a data folder:
//   portal.json      the client version; optionally a launcher file and version for self-update
//   release/         the game files; the manifest is built from them on each request and signed
//                    with private_key.pem, the key that matches LauncherConstants' public key
//   status.json      important message, servers with heartbeat times, slides (images in slides/)
//   news.json        news posts by language
// Blobs are written to blobs/, and each security event received is appended to security_events.log.
// Usage, in stubs/Portal: dotnet run -- <port> <data folder>
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CysaFen.Launcher.Models;

namespace CysaFen.Portal;

public sealed record PortalConfig(string ClientVersion, string LauncherVersion, string? LauncherFile);

public sealed record TicketRequest(string ClientVersion, string CriticalFileHashesJson, string Hwid);

public sealed record SecurityEvent(string EventName, string Details, string Hwid, string ClientVersion);

public static class PortalServer
{
    private const int TicketLifetimeSeconds = 300;
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private static readonly object EventLogLock = new();

    public static async Task Main(string[] args)
    {
        var app = await StartAsync(int.Parse(args[0]), args[1]);
        Console.WriteLine($"Portal stand-in listening on {app.Urls.First()}/api/");
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Port 0 takes a free port; app.Urls then holds the address that was bound.
    /// </summary>
    public static async Task<WebApplication> StartAsync(int port, string dataDir)
    {
        dataDir = Path.GetFullPath(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.MapGet("/api/launcher/manifest", (HttpRequest http) => BuildManifest(dataDir, BaseUrl(http)));
        app.MapGet("/blobs/{name}", (string name) => Results.File(Path.Combine(dataDir, "blobs", name)));
        app.MapGet("/slides/{name}", (string name) => Results.File(Path.Combine(dataDir, "slides", name)));
        app.MapGet("/api/launcher/status", (HttpRequest http) =>
        {
            var status = Read<LauncherStatusPayload>(dataDir, "status.json");
            // Slide images are named relative to the portal; the launcher downloads absolute URLs.
            foreach (var slide in status.Slides)
                slide.ImageUrl = BaseUrl(http) + slide.ImageUrl;
            return Ok(status);
        });
        app.MapGet("/api/news/recent", (string lang) => Ok(NewsFor(dataDir, lang)));
        app.MapGet("/api/news/latest", (string lang) => Ok(NewsFor(dataDir, lang).MaxBy(p => p.Date)));
        app.MapPost("/api/launcher/ticket", (TicketRequest request, HttpRequest http) =>
            IssueTicket(BuildManifest(dataDir, BaseUrl(http)), request));
        app.MapPost("/api/launcher/security-event", (SecurityEvent e) =>
        {
            var line = $"{DateTime.UtcNow:O} {e.EventName} {e.Details} hwid={e.Hwid} client={e.ClientVersion}";
            Console.WriteLine("Security event: " + line);
            lock (EventLogLock)
                File.AppendAllText(Path.Combine(dataDir, "security_events.log"), line + Environment.NewLine);
            return Ok<object?>(null);
        });

        await app.StartAsync();
        return app;
    }

    private static string BaseUrl(HttpRequest http) => $"{http.Scheme}://{http.Host}/";

    private static T Read<T>(string dataDir, string name) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDir, name)), WebJson)!;

    private static ApiResult<T> Ok<T>(T value) => new() { Success = true, ResponseObject = value };

    private static List<PostSummaryPayload> NewsFor(string dataDir, string lang) =>
        Read<Dictionary<string, List<PostSummaryPayload>>>(dataDir, "news.json").GetValueOrDefault(lang, [])
            .OrderByDescending(p => p.IsFixed).ThenByDescending(p => p.Date).ToList();

    /// <summary>
    /// A ticket is issued only to a client of the current version whose critical files all carry
    /// the release's hashes.
    /// </summary>
    private static ApiResult<LauncherTicketData> IssueTicket(PatchManifest manifest, TicketRequest request)
    {
        if (request.ClientVersion != manifest.ClientVersion)
            return new() { Message = $"Client version {request.ClientVersion} is outdated; the current one is {manifest.ClientVersion}." };

        var sent = JsonSerializer.Deserialize<Dictionary<string, string>>(request.CriticalFileHashesJson) ?? [];
        if (manifest.Files.Where(f => f.IsCritical).Any(f =>
                !sent.TryGetValue(f.RelativePath, out var hash) || !string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase)))
            return new() { Message = "The critical game files do not match the current release." };

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Ok(new LauncherTicketData
        {
            Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            ExpiresAtUnix = now + TicketLifetimeSeconds,
            ServerUtc = now
        });
    }

    private static PatchManifest BuildManifest(string dataDir, string baseUrl)
    {
        var config = Read<PortalConfig>(dataDir, "portal.json");
        var releaseDir = Path.Combine(dataDir, "release");
        var manifest = new PatchManifest
        {
            ClientVersion = config.ClientVersion,
            LauncherVersion = config.LauncherVersion,
            BlobBaseUrl = baseUrl + "blobs/",
            PublishedAtUtc = DateTime.UtcNow
        };

        foreach (var path in Directory.GetFiles(releaseDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relativePath = Path.GetRelativePath(releaseDir, path).Replace('\\', '/');
            var blob = PublishBlob(dataDir, path);
            manifest.Files.Add(new ManifestFileEntry
            {
                RelativePath = relativePath,
                Sha256 = blob.Sha256,
                Size = blob.Size,
                BlobPath = blob.Name,
                CompressedSize = blob.CompressedSize,
                // The client executable and its libraries are checked again before every launch.
                IsCritical = relativePath == "EQArena.exe" || relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            });
        }

        if (config.LauncherFile != null)
        {
            var blob = PublishBlob(dataDir, Path.Combine(dataDir, config.LauncherFile));
            manifest.LauncherBlobPath = blob.Name;
            manifest.LauncherSha256 = blob.Sha256;
            manifest.LauncherSize = blob.Size;
        }

        var critical = manifest.Files.Where(f => f.IsCritical).Select(f => $"{f.RelativePath}:{f.Sha256}");
        manifest.CriticalBuildHash = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(";", critical))));

        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(dataDir, "private_key.pem")));
        var payload = Encoding.UTF8.GetBytes(manifest.BuildCanonicalPayload());
        manifest.Signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return manifest;
    }

    private sealed record Blob(string Name, string Sha256, long Size, long CompressedSize);

    /// <summary>
    /// Blobs are named by the hash of their content, so a file published before is not compressed
    /// again.
    /// </summary>
    private static Blob PublishBlob(string dataDir, string path)
    {
        var bytes = File.ReadAllBytes(path);
        var sha256 = Hex(SHA256.HashData(bytes));
        var blobPath = Path.Combine(dataDir, "blobs", sha256 + ".gz");
        if (!File.Exists(blobPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(blobPath)!);
            using var gzip = new GZipStream(File.Create(blobPath), CompressionLevel.Optimal);
            gzip.Write(bytes);
        }

        return new Blob(Path.GetFileName(blobPath), sha256, bytes.Length, new FileInfo(blobPath).Length);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
