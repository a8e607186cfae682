/*
 * Runs LauncherApiService against the portal held by a PortalRun, with a fresh PortalRun in each
 * test that is disposed at its end. The tests check server status, news by language, ticket
 * refusals carrying the portal's messages, and empty results without exceptions when the portal
 * cannot be reached.
 */
using System.Text.Json;
using CysaFen.Launcher.Models;

namespace CysaFen.Launcher.Tests;

public sealed class LauncherApiServiceTests
{
    [Fact]
    public async Task Status_gives_servers_that_the_window_reads_as_online_and_offline_and_absolute_slide_urls()
    {
        using var portal = new PortalRun();
        var statusPath = Path.Combine(portal.DataDir, "status.json");
        var sample = JsonSerializer.Deserialize<LauncherStatusPayload>(File.ReadAllText(statusPath), JsonSerializerOptions.Web)!;
        // One minute old falls inside the five-minute rule and thirty minutes falls outside it,
        // which gives the [true, false] asserted below.
        sample.Servers[0].Heartbeat = DateTime.UtcNow.AddMinutes(-1);
        sample.Servers[1].Heartbeat = DateTime.UtcNow.AddMinutes(-30);
        // The file is written with default PascalCase names. The portal reads it with web
        // defaults, which match names case-insensitively, so it still reads the file.
        File.WriteAllText(statusPath, JsonSerializer.Serialize(sample));

        var status = await portal.Api.GetStatusAsync(CancellationToken.None);

        Assert.NotNull(status);
        Assert.Contains("Manutenção", status.ImportantMessage);
        // The window's rule: online only with a heartbeat at most 5 minutes old.
        var online = status.Servers.Select(s => (DateTime.UtcNow - s.Heartbeat.ToUniversalTime()).TotalMinutes <= 5);
        Assert.Equal([true, false], online);
        // The URL works as given only because the portal put its own base address in front of the
        // relative image name.
        var slide = await portal.Http.GetAsync(status.Slides[0].ImageUrl);
        Assert.True(slide.IsSuccessStatusCode);
    }

    [Fact]
    public async Task News_comes_in_the_language_asked_for()
    {
        using var portal = new PortalRun();

        var pt = await portal.Api.GetRecentNewsAsync("pt", CancellationToken.None);
        var en = await portal.Api.GetRecentNewsAsync("en", CancellationToken.None);
        var latest = await portal.Api.GetLatestNewsAsync("es", CancellationToken.None);

        // The order comes from the portal: pinned posts first, then newest first.
        Assert.Equal(["Bem-vindo ao servidor", "Evento TvT Storm"], pt.Select(p => p.Title));
        Assert.Equal(["Welcome to the server", "TvT Storm event"], en.Select(p => p.Title));
        // The latest post is picked by newest date regardless of pinning, so it need not be the
        // first item of the recent list.
        Assert.Equal("Evento TvT Storm", latest?.Title);
    }

    [Fact]
    public async Task Ticket_is_denied_with_the_portal_message_for_an_old_client_or_changed_critical_files()
    {
        using var portal = new PortalRun();
        var manifest = await portal.SyncAsync();
        var (_, _, hashesJson) = await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest);
        var wrongHashes = hashesJson.Replace(manifest.Files.First(f => f.IsCritical).Sha256, new string('0', 64));

        // The hashes are correct here, but the portal checks the version first, so the version
        // message comes back.
        var oldClient = await portal.Api.RequestLaunchTicketAsync("0.9.0", hashesJson, "hw");
        var changedFiles = await portal.Api.RequestLaunchTicketAsync(manifest.ClientVersion, wrongHashes, "hw");
        var granted = await portal.Api.RequestLaunchTicketAsync(manifest.ClientVersion, hashesJson, "hw");

        Assert.Equal((false, null, "Client version 0.9.0 is outdated; the current one is 1.0.0."), oldClient);
        Assert.Equal((false, null, "The critical game files do not match the current release."), changedFiles);
        Assert.True(granted.Success);
        // The ticket is 24 random bytes written as lowercase hex, hence 48 characters.
        Assert.Matches("^[0-9a-f]{48}$", granted.Ticket);
    }

    [Fact]
    public async Task An_unreachable_portal_gives_empty_results_without_throwing()
    {
        using var portal = new PortalRun();
        // ApiBaseUrl is read on each call, so this address takes effect at once without rebuilding
        // the service.
        Environment.SetEnvironmentVariable("CYSAFEN_API_BASE_URL", "http://127.0.0.1:9/api/");

        Assert.Null(await portal.Api.GetStatusAsync(CancellationToken.None));
        Assert.Empty(await portal.Api.GetRecentNewsAsync("pt", CancellationToken.None));
        Assert.Null(await portal.Api.GetLatestNewsAsync("pt", CancellationToken.None));
        Assert.False((await portal.Api.RequestLaunchTicketAsync("1.0.0", "{}", "hw")).Success);
        await portal.Api.ReportSecurityEventAsync("Test", "details", "hw", "1.0.0");
        // One log line per call: each of the five calls fails inside SendAsync's catch.
        Assert.Equal(5, portal.Log.Count);
    }
}
