extern alias portal;

using System.Net.Http;
using CysaFen.Launcher.Models;
using CysaFen.Launcher.Services;
using portal::CysaFen.Portal;
using Microsoft.AspNetCore.Builder;

// The launcher reads its portal address and local data folder from the process environment, and
// its Game folder is fixed beside the test assembly, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaFen.Launcher.Tests;

/// <summary>
/// One test's world: a copy of the stand-in portal's sample data served on a free loopback port,
/// the launcher pointed at it, an empty local data folder and an empty Game folder.
/// </summary>
public sealed class PortalRun : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cysafen-test-").FullName;
    private readonly WebApplication _portal;

    public PortalRun()
    {
        DataDir = Path.Combine(_root, "portal");
        var sample = Path.Combine(AppContext.BaseDirectory, "portal-data");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(DataDir, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        _portal = PortalServer.StartAsync(0, DataDir).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CYSAFEN_API_BASE_URL", _portal.Urls.First() + "/api/");
        // GetFolderPath gives an empty path for a data folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "local")).FullName);
        Patcher = new PatcherService(Http);
        Api = new LauncherApiService(Http, Log.Add);
        if (Directory.Exists(Patcher.GameDirectory))
            Directory.Delete(Patcher.GameDirectory, recursive: true);
    }

    public string DataDir { get; }
    public HttpClient Http { get; } = new();
    public PatcherService Patcher { get; }
    public LauncherApiService Api { get; }
    public List<string> Log { get; } = [];

    public string LauncherDataDir => Path.Combine(_root, "local", "BrameTix");

    public string SecurityEvents =>
        File.Exists(Path.Combine(DataDir, "security_events.log")) ? File.ReadAllText(Path.Combine(DataDir, "security_events.log")) : string.Empty;

    public string GamePath(string relativePath) => Path.Combine(Patcher.GameDirectory, relativePath);

    /// <summary>
    /// The start-up patch cycle without the window: fetch, whitelist, sync.
    /// </summary>
    public async Task<PatchManifest> SyncAsync(bool forceFullVerify = false, ReportList? progress = null)
    {
        var manifest = await Patcher.FetchVerifiedManifestAsync(CancellationToken.None);
        await Patcher.EnforceStrictWhitelistAsync(manifest, ReportAsync(manifest), CancellationToken.None);
        await Patcher.SyncGameFilesAsync(manifest, forceFullVerify, "en", progress ?? new ReportList(), CancellationToken.None);
        return manifest;
    }

    /// <summary>
    /// Reports a security event the way MainWindow does.
    /// </summary>
    public Func<string, string, Task> ReportAsync(PatchManifest manifest) =>
        (eventName, details) => Api.ReportSecurityEventAsync(eventName, details, HardwareIdService.GetHardwareId(), manifest.ClientVersion);

    public void Dispose()
    {
        _portal.StopAsync().GetAwaiter().GetResult();
        Http.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}

/// <summary>
/// Keeps progress reports in order, as the window's Progress does on its UI thread.
/// </summary>
public sealed class ReportList : IProgress<PatchProgressReport>
{
    public List<PatchProgressReport> Reports { get; } = [];

    public void Report(PatchProgressReport value) => Reports.Add(value);
}
