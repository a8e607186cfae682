/*
 * Syncs the release, marks EQArena.exe executable where needed, and launches it through
 * ProcessWatchdogService.LaunchGameAsync. The ticket callback recheck the critical files and then
 * asks the portal, storing each granted ticket in _tickets. Tests read the client's log of its
 * pipe exchanges, the ActiveSessionCountChanged values and the refusal messages. They also check
 * that a client with a preloaded library is killed, both when the security report reaches the
 * portal and when it fails.
 */
using System.Runtime.InteropServices;
using CysaFen.Launcher.Models;
using CysaFen.Launcher.Services;

namespace CysaFen.Launcher.Tests;

/// <summary>
/// Play as BtnPlay_Click does it: check the critical files, then launch through the watchdog with
/// a ticket callback that checks them again and asks the portal.
/// </summary>
public sealed class PlayTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this list holds only that test's tickets, in
    /// the order they were granted.
    /// </summary>
    private readonly List<string> _tickets = [];

    [Fact]
    public async Task The_client_starts_with_a_portal_ticket_and_the_watchdog_answers_its_pipe()
    {
        using var portal = new PortalRun();
        var manifest = await SyncForPlayAsync(portal);
        var clientLog = Path.Combine(portal.DataDir, "client.log");
        // Set before the launch so the started client inherits it and writes its log to clientLog.
        Environment.SetEnvironmentVariable("EQARENA_LOG", clientLog);
        using var watchdog = new ProcessWatchdogService();
        var counts = new List<int>();
        watchdog.ActiveSessionCountChanged += counts.Add;

        try
        {
            await LaunchAsync(portal, watchdog, manifest);
            Assert.Equal(1, watchdog.ActiveCount);
            // Four lines are expected: the ticket it started with and three pipe requests with
            // their answers.
            await WaitUntilAsync(() => File.Exists(clientLog) && File.ReadAllLines(clientLog).Length == 4, 15);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EQARENA_LOG", null);
        }

        Assert.Equal(
            ["TICKET " + _tickets[0], "HELLO -> OK|WATCHDOG_ACTIVE", "PING -> PONG", "REFRESH_TICKET -> TICKET|" + _tickets[1]],
            File.ReadAllLines(clientLog));
        // REFRESH_TICKET must bring a new ticket from the portal, not the first one again.
        Assert.NotEqual(_tickets[0], _tickets[1]);
        await WaitUntilAsync(() => counts.Count == 2, 30);
        // The count goes 1 when the client starts and 0 when it exits, so the watchdog ends with
        // no sessions.
        Assert.Equal([1, 0], counts);
        Assert.Equal(0, watchdog.ActiveCount);
    }

    [Fact]
    public async Task A_ticket_the_portal_denies_stops_the_launch_with_its_message()
    {
        using var portal = new PortalRun();
        var manifest = await SyncForPlayAsync(portal);
        // The portal now lists client 1.0.1 while the synced manifest says 1.0.0, so it denies the
        // ticket and its message becomes the exception text.
        File.WriteAllText(Path.Combine(portal.DataDir, "portal.json"), """{ "clientVersion": "1.0.1", "launcherVersion": "1.0.2" }""");
        using var watchdog = new ProcessWatchdogService();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LaunchAsync(portal, watchdog, manifest));

        Assert.Equal("Client version 1.0.0 is outdated; the current one is 1.0.1.", refused.Message);
        Assert.Equal(0, watchdog.ActiveCount);
    }

    [Fact]
    public async Task An_eleventh_client_is_refused_while_ten_run()
    {
        using var portal = new PortalRun();
        var manifest = await SyncForPlayAsync(portal);
        using var watchdog = new ProcessWatchdogService();

        for (var i = 0; i < 10; i++)
            await LaunchAsync(portal, watchdog, manifest);
        // The eleventh launch is refused before the callback runs; _tickets still holds 10, so no
        // eleventh ticket was requested.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LaunchAsync(portal, watchdog, manifest));

        Assert.Equal("MAX_CLIENTS:10", refused.Message);
        Assert.Equal(10, _tickets.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_client_with_an_injected_module_is_killed_and_reported(bool reportReachesPortal)
    {
        using var portal = new PortalRun();
        var manifest = await SyncForPlayAsync(portal);
        // Any real shared library will do; the watchdog goes by the module's name.
        var injected = Path.Combine(portal.DataDir, "libspeedhack.so");
        File.Copy(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "libSystem.Native.so"), injected);
        using var watchdog = new ProcessWatchdogService();
        var counts = new List<int>();
        watchdog.ActiveSessionCountChanged += counts.Add;

        // The client inherits LD_PRELOAD, so the loader maps the library into it. It is cleared in
        // finally so later launches start clean.
        Environment.SetEnvironmentVariable("LD_PRELOAD", injected);
        try
        {
            await LaunchAsync(portal, watchdog, manifest,
                reportReachesPortal ? portal.ReportAsync(manifest) : (_, _) => throw new HttpRequestException("network down"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LD_PRELOAD", null);
        }

        // The watchdog looks at the modules every 7 seconds; the client would run 12.
        await WaitUntilAsync(() => counts.Count == 2, 11);
        // The portal log is checked only when the report could reach it.
        if (reportReachesPortal)
            await WaitUntilAsync(() => portal.SecurityEvents.Contains("InjectedModuleDetected libspeedhack.so"), 3);
    }

    /// <summary>
    /// A Linux download has no run bit; Windows needs none for an .exe.
    /// </summary>
    private static async Task<PatchManifest> SyncForPlayAsync(PortalRun portal)
    {
        var manifest = await portal.SyncAsync();
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(portal.GamePath("EQArena.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A failed check here stops the test before the watchdog is involved.
        Assert.True((await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest)).valid);
        return manifest;
    }

    /// <summary>
    /// The callback receives the hardware id from the watchdog. A tampered file gives a refusal
    /// without asking the portal; otherwise the portal's answer is passed through. report defaults
    /// to PortalRun.ReportAsync.
    /// </summary>
    private Task LaunchAsync(PortalRun portal, ProcessWatchdogService watchdog, PatchManifest manifest, Func<string, string, Task>? report = null) =>
        watchdog.LaunchGameAsync(
            manifest,
            portal.Patcher.GameDirectory,
            async hwid =>
            {
                var verify = await portal.Patcher.VerifyCriticalFilesLiveAsync(manifest);
                if (!verify.valid)
                    return (false, string.Empty, "tampered " + verify.failedFile);
                // The hashes from this live check go to the portal, so the ticket reflects what is
                // on disk at launch time.
                var ticket = await portal.Api.RequestLaunchTicketAsync(manifest.ClientVersion, verify.criticalFileHashesJson, hwid);
                if (ticket.Success)
                    _tickets.Add(ticket.Ticket!);
                return ticket;
            },
            report ?? portal.ReportAsync(manifest));

    private static async Task WaitUntilAsync(Func<bool> condition, int seconds)
    {
        // Polls every 100 ms and fails the test once the deadline passes with the condition still
        // false.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }
}
