/*
 * Replaces the running launcher with a newer build through a temporary helper copy.
 * TrySelfUpdateAsync downloads a gzip-compressed executable to a fixed local path, checks its
 * SHA-256, and starts it with a swap flag, the installed path and its own process id, leaving the
 * caller to exit. In that copy HandleStartupArguments waits for the old process, copies itself
 * over the installed file and starts it with --updated. A start without the flag deletes any
 * leftover copy.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using CysaFen.Launcher.Models;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Auto-atualização do launcher: baixa o executável do launcher do blob, verifica SHA-256 e relança via helper temporário.
/// </summary>
public static class SelfUpdateService
{
    public const string CurrentLauncherVersion = "1.0.2";

    public static bool HandleStartupArguments(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The flag needs two following values, the installed path and the parent id; with
            // fewer, it is ignored and a normal start follows.
            if (string.Equals(args[i], "--self-update-swap", StringComparison.OrdinalIgnoreCase) && i + 2 < args.Length)
            {
                var targetExe = args[i + 1];
                // An unparsable id leaves 0, which skips waiting for the parent.
                int.TryParse(args[i + 2], out var parentPid);
                PerformSelfSwap(targetExe, parentPid);
                return true;
            }
        }

        CleanupStaleTempUpdate();
        return false;
    }

    /// <summary>
    /// Helper mode: replaces the installed executable and relaunches it.
    /// Called when the new EXE was spawned from Temp by TrySelfUpdateAsync.
    /// </summary>
    private static void PerformSelfSwap(string targetExe, int parentPid)
    {
        if (parentPid > 0)
        {
            try
            {
                using var parent = Process.GetProcessById(parentPid);
                parent.WaitForExit(15_000);
            }
            catch
            {
                // parent already exited
            }
        }

        // The running helper is the downloaded temporary file, so it copies itself.
        var sourceTemp = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? string.Empty;
        if (string.IsNullOrEmpty(sourceTemp))
            return;

        // The installed file may still be locked for a moment, so the copy is tried up to 15 times
        // at 400 ms intervals, about six seconds; if every attempt fails, nothing is relaunched.
        for (var attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                File.Copy(sourceTemp, targetExe, overwrite: true);
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetExe,
                    Arguments = "--updated",
                    WorkingDirectory = Path.GetDirectoryName(targetExe) ?? AppContext.BaseDirectory,
                    UseShellExecute = true
                });
                break;
            }
            catch
            {
                Thread.Sleep(400);
            }
        }
    }

    private static void CleanupStaleTempUpdate()
    {
        try
        {
            var tempExe = GetUpdateTempExePath();
            // If the temporary helper is still running, the delete fails and is ignored; a later
            // normal start tries again.
            if (File.Exists(tempExe))
                File.Delete(tempExe);
        }
        catch
        {
            // ignore
        }
    }

    /// <returns>True if a replacement was downloaded and the process was relaunched from Temp (caller must exit).</returns>
    public static async Task<bool> TrySelfUpdateAsync(
        HttpClient httpClient,
        PatchManifest manifest,
        bool launchedJustUpdated,
        CancellationToken ct)
    {
        if (launchedJustUpdated)
            return false;

        if (string.IsNullOrWhiteSpace(manifest.LauncherBlobPath) || string.IsNullOrWhiteSpace(manifest.LauncherSha256))
            return false;

        if (!Version.TryParse(CurrentLauncherVersion, out var currentVersion))
            return false;

        if (!Version.TryParse(manifest.LauncherVersion, out var remoteVersion))
            return false;

        // Example: with 1.0.2 installed, a manifest version of 1.0.10 compares as newer and
        // proceeds, while the default 1.0.0 returns false.
        if (remoteVersion <= currentVersion)
            return false;

        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe) || !File.Exists(currentExe))
            return false;

        var tempExe = GetUpdateTempExePath();
        Directory.CreateDirectory(Path.GetDirectoryName(tempExe)!);

        var relativeBlob = manifest.LauncherBlobPath.TrimStart('/');
        // Trimming both sides leaves exactly one slash: base root/ and path /x.gz give root/x.gz.
        var blobUrl = manifest.BlobBaseUrl.TrimEnd('/') + "/" + relativeBlob;
        using (var response = await httpClient.GetAsync(blobUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var netStream = await response.Content.ReadAsStreamAsync(ct);
            await using var gzip = new System.IO.Compression.GZipStream(netStream, System.IO.Compression.CompressionMode.Decompress);
            await using var fs = File.Create(tempExe);
            await gzip.CopyToAsync(fs, ct);
        }

        string actualHash;
        // The using block above has already closed the file, so the hash covers the complete
        // decompressed output.
        await using (var hashStream = File.OpenRead(tempExe))
        {
            actualHash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, ct)).ToLowerInvariant();
        }

        // The computed hash is lowercase hex, so case is ignored to accept either case in the
        // manifest.
        if (!string.Equals(actualHash, manifest.LauncherSha256, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                File.Delete(tempExe);
            }
            catch
            {
                // ignore
            }

            throw new InvalidDataException("Launcher self-update SHA-256 verification failed.");
        }

        var parentPid = Environment.ProcessId;
        // The installed path is quoted so spaces survive; the helper waits on this id before
        // overwriting the file.
        Process.Start(new ProcessStartInfo
        {
            FileName = tempExe,
            Arguments = $"--self-update-swap \"{currentExe}\" {parentPid}",
            WorkingDirectory = Path.GetDirectoryName(tempExe)!,
            UseShellExecute = true
        });

        // The helper has only been started; the caller still has to exit so the installed file can
        // be replaced.
        return true;
    }

    private static string GetUpdateTempExePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // One fixed path is shared by the download, the helper and the stale-file cleanup.
        return Path.Combine(localAppData, "BrameTix", "temp", "BrameTix.update.exe");
    }
}
