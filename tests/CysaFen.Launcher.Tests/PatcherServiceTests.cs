/*
 * Drives PatcherService and SelfUpdateService against a fresh PortalRun in each test. The manifest
 * is fetched and verified first, then synced, live-checked or used for a self-update. The results
 * are read from the Game folder, the local patch_state.json, the progress reports and the portal's
 * security event log. WriteBlob plants a gzip blob with chosen bytes so that a download can be
 * made to disagree with the manifest.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CysaFen.Launcher.Models;
using CysaFen.Launcher.Services;

namespace CysaFen.Launcher.Tests;

public sealed class PatcherServiceTests
{
    /// <summary>
    /// Each installed file is compared byte for byte with the portal's release copy under the same
    /// relative path.
    /// </summary>
    private static readonly string[] ReleaseFiles = ["Data/world.dat", "EQArena.exe", "GameAssembly.dll"];

    [Fact]
    public async Task First_sync_installs_the_release_and_a_second_sync_downloads_nothing()
    {
        using var portal = new PortalRun();
        var progress = new ReportList();

        // The Game folder starts empty, so this sync has to download every listed file.
        var manifest = await portal.SyncAsync(progress: progress);

        foreach (var file in ReleaseFiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(portal.DataDir, "release", file)), File.ReadAllBytes(portal.GamePath(file)));
        // The file MainWindow.ReadLocalInstalledVersion reads at start.
        var state = JsonSerializer.Deserialize<LocalPatchState>(File.ReadAllText(Path.Combine(portal.LauncherDataDir, "patch_state.json")));
        Assert.Equal("1.0.0", state?.ClientVersion);
        // GameAssembly.dll must appear as the detail of at least one downloading report; the texts
        // are English because SyncAsync passes "en".
        Assert.Contains(progress.Reports, r => r.StatusText == "Downloading files..." && r.DetailText == "GameAssembly.dll");
        Assert.Equal((100.0, "Ready to play"), (progress.Reports[^1].Percentage, progress.Reports[^1].StatusText));

        // With the portal's blobs gone, any download would fail.
        Directory.Delete(Path.Combine(portal.DataDir, "blobs"), recursive: true);
        // Finishing without an exception is the check: the second normal sync must find every file
        // current and fetch nothing.
        await portal.Patcher.SyncGameFilesAsync(manifest, false, "en", new ReportList(), CancellationToken.None);
    }

    [Fact]
    public async Task A_file_changed_in_place_is_kept_by_a_normal_sync_and_restored_by_repair()
    {
        using var portal = new PortalRun();
        await portal.SyncAsync();
        var path = portal.GamePath("Data/world.dat");
        var original = File.ReadAllBytes(path);
        var written = File.GetLastWriteTimeUtc(path);
        // The new bytes are zeros of the same length, and the old write time is put back below, so
        // size and timestamp look unchanged.
        File.WriteAllBytes(path, new byte[original.Length]);
        File.SetLastWriteTimeUtc(path, written);

        // The normal sync keeps the zeroed file, so it does not rehash a file whose size and write
        // time match.
        await portal.SyncAsync();
        Assert.Equal(new byte[original.Length], File.ReadAllBytes(path));

        // The repair path hashes the file, sees the mismatch and downloads the original again.
        await portal.SyncAsync(forceFullVerify: true);
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Files_the_manifest_does_not_list_are_deleted_and_reported_to_the_portal()
    {
        using var portal = new PortalRun();
        await portal.SyncAsync();
        // Two files the manifest does not list, one at the root and one in a subfolder, for the
        // whitelist step in SyncAsync to find.
        File.WriteAllText(portal.GamePath("winhttp.dll"), "proxy");
        File.WriteAllText(portal.GamePath("Data/extra.dat"), "extra");

        await portal.SyncAsync();

        // Only the three manifest files may remain; paths are relative to the Game folder and
        // ordered ordinally so the comparison does not depend on enumeration order.
        Assert.Equal(["Data/world.dat", "EQArena.exe", "GameAssembly.dll"],
            Directory.GetFiles(portal.Patcher.GameDirectory, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(portal.Patcher.GameDirectory, f)).Order(StringComparer.Ordinal));
        // The log line carries the event name, the path, this machine's hardware id and the
        // manifest's client version 1.0.0, as PortalRun.ReportAsync sends them.
        Assert.Contains($"UnlistedFileRemoved winhttp.dll hwid={HardwareIdService.GetHardwareId()} client=1.0.0", portal.SecurityEvents);
        Assert.Contains("UnlistedFileRemoved Data/extra.dat", portal.SecurityEvents);
    }

    [Fact]
    public async Task A_manifest_signed_with_another_key_is_refused_and_http_failures_surface_for_retry()
    {
        using var portal = new PortalRun();
        using var otherKey = RSA.Create(2048);
        // A freshly generated key replaces the portal's signing key, so the manifest signature no
        // longer matches what the launcher checks it with.
        File.WriteAllText(Path.Combine(portal.DataDir, "private_key.pem"), otherKey.ExportPkcs8PrivateKeyPem());

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => portal.Patcher.FetchVerifiedManifestAsync(CancellationToken.None));
        Assert.Equal("Manifest signature verification failed.", refused.Message);

        // The base URL points to a path the portal does not serve; the failure must surface as
        // exactly HttpRequestException. The next PortalRun resets this variable.
        Environment.SetEnvironmentVariable("CYSAFEN_API_BASE_URL", LauncherConstants.ApiBaseUrl + "missing/");
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.Patcher.FetchVerifiedManifestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_blob_that_does_not_match_the_manifest_fails_the_sync_and_leaves_no_file()
    {
        using var portal = new PortalRun();
        var manifest = await portal.Patcher.FetchVerifiedManifestAsync(CancellationToken.None);
        var entry = manifest.Files.Single(f => f.RelativePath == "GameAssembly.dll");
        // The blob decompresses to zeros of the listed size, so only the hash can reveal the
        // mismatch.
        WriteBlob(Path.Combine(portal.DataDir, "blobs", entry.BlobPath), new byte[entry.Size]);

        var failure = await Assert.ThrowsAsync<InvalidDataException>(() =>
            portal.Patcher.SyncGameFilesAsync(manifest, false, "en", new ReportList(), CancellationToken.None));

        // The exception must name the file, and neither the file nor its ".download" partial may
        // be left behind.
        Assert.Contains("GameAssembly.dll", failure.Message);
        Assert.False(File.Exists(portal.GamePath("GameAssembly.dll")));
        Assert.False(File.Exists(portal.GamePath("GameAssembly.dll.download")));
    }

    [Fact]
    public async Task Live_check_passes_intact_critical_files_and_names_a_changed_or_missing_one()
    {
        using var portal = new PortalRun();
        var manifest = await portal.SyncAsync();

        // The same manifest is checked three times: intact, then with bytes appended to
        // GameAssembly.dll, then with EQArena.exe deleted.
        var intact = await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest);
        File.AppendAllText(portal.GamePath("GameAssembly.dll"), "patched");
        var changed = await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest);
        File.Delete(portal.GamePath("EQArena.exe"));
        var missing = await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest);

        Assert.True(intact.valid);
        // On success, the JSON maps each critical file to its manifest SHA-256, which is what the
        // ticket request sends to the portal.
        Assert.Equal(
            manifest.Files.Where(f => f.IsCritical).ToDictionary(f => f.RelativePath, f => f.Sha256),
            JsonSerializer.Deserialize<Dictionary<string, string>>(intact.criticalFileHashesJson));
        Assert.Equal((false, "GameAssembly.dll"), (changed.valid, changed.failedFile));
        Assert.Equal((false, "EQArena.exe"), (missing.valid, missing.failedFile));
    }

    [Fact]
    public async Task Self_update_refuses_a_launcher_whose_bytes_do_not_match_and_leaves_no_temp_file()
    {
        using var portal = new PortalRun();
        File.WriteAllText(Path.Combine(portal.DataDir, "BrameTix.exe"), "new launcher");
        // Declaring launcher version 1.1.0 with a launcher file makes the manifest carry a
        // launcher blob. That blob is then overwritten with other bytes.
        File.WriteAllText(Path.Combine(portal.DataDir, "portal.json"),
            """{ "clientVersion": "1.0.0", "launcherVersion": "1.1.0", "launcherFile": "BrameTix.exe" }""");
        var manifest = await portal.Patcher.FetchVerifiedManifestAsync(CancellationToken.None);
        WriteBlob(Path.Combine(portal.DataDir, "blobs", manifest.LauncherBlobPath!), Encoding.UTF8.GetBytes("old launcher"));

        // The mismatch must throw InvalidDataException rather than quietly skip the update.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            SelfUpdateService.TrySelfUpdateAsync(portal.Http, manifest, false, CancellationToken.None));

        // The downloaded temporary launcher must be removed after the refusal.
        Assert.False(File.Exists(Path.Combine(portal.LauncherDataDir, "temp", "BrameTix.update.exe")));
    }

    /// <summary>
    /// Disposing the GZipStream also flushes and closes the FileStream it wraps, so the blob is
    /// complete once this returns.
    /// </summary>
    private static void WriteBlob(string path, byte[] content)
    {
        using var gzip = new GZipStream(File.Create(path), CompressionMode.Compress);
        gzip.Write(content);
    }
}
