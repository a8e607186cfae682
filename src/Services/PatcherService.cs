using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CysaFen.Launcher.Models;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Fetches the signed manifest and keeps the Game folder equal to it.
/// </summary>
public sealed class PatcherService
{
    private readonly HttpClient _http;

    public PatcherService(HttpClient http)
    {
        _http = http;
    }

    public string GameDirectory => Path.Combine(AppContext.BaseDirectory, "Game");

    /// <summary>
    /// MainWindow.ReadLocalInstalledVersion reads the installed version back from this file.
    /// </summary>
    private static string StatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTix", "patch_state.json");

    /// <summary>
    /// HTTP failures surface as HttpRequestException, which the caller retries. A manifest whose
    /// signature does not match the launcher's public key is refused.
    /// </summary>
    public async Task<PatchManifest> FetchVerifiedManifestAsync(CancellationToken ct)
    {
        using var response = await _http.GetAsync(LauncherConstants.ApiBaseUrl + "launcher/manifest", ct);
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<PatchManifest>(ct)
            ?? throw new InvalidDataException("The portal sent an empty manifest.");

        using var rsa = RSA.Create();
        rsa.ImportFromPem(LauncherConstants.ManifestPublicKeyPem);
        // An empty signature decodes to no bytes and fails the check like a wrong one.
        var signature = Convert.FromBase64String(manifest.Signature);
        var payload = Encoding.UTF8.GetBytes(manifest.BuildCanonicalPayload());
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Manifest signature verification failed.");

        return manifest;
    }

    /// <summary>
    /// Deletes every file in the Game folder that the manifest does not list, and reports each one.
    /// </summary>
    public async Task EnforceStrictWhitelistAsync(PatchManifest manifest, Func<string, string, Task> report, CancellationToken ct)
    {
        if (!Directory.Exists(GameDirectory))
            return;

        var listed = new HashSet<string>(manifest.Files.Select(f => f.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.GetFiles(GameDirectory, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // Manifest paths use "/" on every system.
            var relativePath = Path.GetRelativePath(GameDirectory, path).Replace('\\', '/');
            if (listed.Contains(relativePath))
                continue;

            File.Delete(path);
            await report("UnlistedFileRemoved", relativePath);
        }
    }

    public async Task SyncGameFilesAsync(
        PatchManifest manifest,
        bool forceFullVerify,
        string language,
        IProgress<PatchProgressReport> progress,
        CancellationToken ct)
    {
        var state = LoadState();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var entry = manifest.Files[i];
            var path = Path.Combine(GameDirectory, entry.RelativePath);
            var percentage = 100.0 * i / manifest.Files.Count;
            progress.Report(new PatchProgressReport
            {
                Percentage = percentage,
                StatusText = LauncherLocalization.Get(language, "status_verifying"),
                DetailText = entry.RelativePath
            });

            // A file untouched since the last sync is trusted without hashing; a repair hashes
            // every file.
            if (!forceFullVerify
                && state.Files.TryGetValue(entry.RelativePath, out var known)
                && string.Equals(known.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase)
                && known.Size == entry.Size
                && known.LastWriteTicksUtc == File.GetLastWriteTimeUtc(path).Ticks)
                continue;

            if (!File.Exists(path) || !string.Equals(await HashFileAsync(path, ct), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                progress.Report(new PatchProgressReport
                {
                    Percentage = percentage,
                    StatusText = LauncherLocalization.Get(language, "status_downloading"),
                    DetailText = entry.RelativePath
                });
                await DownloadFileAsync(manifest, entry, path, ct);
            }

            state.Files[entry.RelativePath] = new LocalPatchFileState
            {
                Sha256 = entry.Sha256,
                Size = entry.Size,
                LastWriteTicksUtc = File.GetLastWriteTimeUtc(path).Ticks
            };
        }

        state.ClientVersion = manifest.ClientVersion;
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        await File.WriteAllTextAsync(StatePath, JsonSerializer.Serialize(state), ct);

        progress.Report(new PatchProgressReport
        {
            Percentage = 100,
            StatusText = LauncherLocalization.Get(language, "status_ready")
        });
    }

    /// <summary>
    /// On success the JSON maps each critical file's relative path to its hash, for the ticket
    /// request. The first missing or changed critical file fails the check.
    /// </summary>
    public async Task<(bool valid, string? failedFile, string criticalFileHashesJson)> VerifyCriticalFilesLiveAsync(PatchManifest manifest)
    {
        var hashes = new Dictionary<string, string>();
        foreach (var entry in manifest.Files.Where(f => f.IsCritical))
        {
            var path = Path.Combine(GameDirectory, entry.RelativePath);
            var hash = File.Exists(path) ? await HashFileAsync(path, CancellationToken.None) : string.Empty;
            if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, entry.RelativePath, string.Empty);
            hashes[entry.RelativePath] = hash;
        }

        return (true, null, JsonSerializer.Serialize(hashes));
    }

    /// <summary>
    /// The blob is downloaded beside the target and moved into place only when its decompressed
    /// bytes match the manifest, so a bad download never replaces a file.
    /// </summary>
    private async Task DownloadFileAsync(PatchManifest manifest, ManifestFileEntry entry, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".download";
        var blobUrl = manifest.BlobBaseUrl.TrimEnd('/') + "/" + entry.BlobPath.TrimStart('/');
        try
        {
            using (var response = await _http.GetAsync(blobUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var netStream = await response.Content.ReadAsStreamAsync(ct);
                await using var gzip = new GZipStream(netStream, CompressionMode.Decompress);
                await using var fs = File.Create(tempPath);
                await gzip.CopyToAsync(fs, ct);
            }

            if (new FileInfo(tempPath).Length != entry.Size
                || !string.Equals(await HashFileAsync(tempPath, ct), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Downloaded file {entry.RelativePath} does not match the manifest.");

            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    /// <summary>
    /// A missing or unreadable state file gives an empty state, so every file is hashed.
    /// </summary>
    private static LocalPatchState LoadState()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<LocalPatchState>(File.ReadAllText(StatePath)) ?? new LocalPatchState()
                : new LocalPatchState();
        }
        catch (JsonException)
        {
            return new LocalPatchState();
        }
    }
}
