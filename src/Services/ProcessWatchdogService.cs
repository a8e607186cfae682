/*
 * Starts game client processes up to a fixed limit and watches each one while it runs. For every
 * launch a ticket is requested for the machine's hardware id, and a named-pipe loop is started to
 * answer the client's handshake, ping and ticket-refresh lines. The client is started with the
 * ticket, pipe name and id as arguments, and a periodic module scan kills it when a listed module
 * appears. One lock guards the shared session list; the Exited event, the scan's exit, count reads
 * and Dispose each remove and dispose entries.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using CysaFen.Launcher.Models;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Gerencia sessões do EQArena.exe no Launcher WPF (até 10 processos).
/// </summary>
public sealed class ProcessWatchdogService : IDisposable
{
    /// <summary>
    /// Exited sessions are pruned before counting, so the limit applies only to running clients.
    /// </summary>
    public const int MaxConcurrentClients = 10;

    private readonly object _lock = new();
    private readonly List<ManagedSession> _sessions = [];

    /// <summary>
    /// Matched as case-insensitive substrings of each loaded module's name.
    /// </summary>
    private static readonly string[] ForbiddenModuleMarkers =
    [
        "bepinex", "doorstop", "melonloader", "unityexplorer", "universelib", "sharpmonoinjector",
        "0harmony", "harmony", "minhook", "vehdebug", "speedhack", "cheatengine", "ce_injected"
    ];

    /// <summary>
    /// Matched by exact name, and flagged only when loaded from inside the game folder.
    /// </summary>
    private static readonly string[] HijackProxyDlls =
    [
        "winhttp.dll", "version.dll", "dxgi.dll", "dinput8.dll", "winmm.dll"
    ];

    public int ActiveCount
    {
        get
        {
            lock (_lock)
            {
                CleanupExitedLocked();
                return _sessions.Count;
            }
        }
    }

    /// <summary>
    /// Raised with the new live count after a launch or a removal through RemoveSession; pruning
    /// inside ActiveCount raises nothing.
    /// </summary>
    public event Action<int>? ActiveSessionCountChanged;

    public async Task LaunchGameAsync(
        PatchManifest manifest,
        string gameDir,
        Func<string, Task<(bool Success, string? Ticket, string ErrorMessage)>> requestTicketAsync,
        Func<string, string, Task> reportSecurityEventAsync,
        CancellationToken ct = default)
    {
        if (ActiveCount >= MaxConcurrentClients)
            throw new InvalidOperationException($"MAX_CLIENTS:{MaxConcurrentClients}");

        var hwid = HardwareIdService.GetHardwareId();
        var ticketResult = await requestTicketAsync(hwid);
        if (!ticketResult.Success || string.IsNullOrWhiteSpace(ticketResult.Ticket))
            throw new InvalidOperationException(ticketResult.ErrorMessage ?? "Failed to acquire LaunchTicket.");

        var exePath = Path.Combine(gameDir, "EQArena.exe");
        if (!File.Exists(exePath))
            throw new FileNotFoundException("EQArena.exe não encontrado na pasta Game.", exePath);

        // Eight random bytes give sixteen lowercase hex characters, so each session gets its own
        // pipe name.
        var pipeName = "EQA_WD_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var sessionCts = new CancellationTokenSource();

        // The loop runs until sessionCts is cancelled, and that happens when the session is
        // disposed or the client fails to start.
        _ = Task.Run(() => RunSessionPipeLoopAsync(pipeName, gameDir, hwid, requestTicketAsync, reportSecurityEventAsync, sessionCts.Token));

        // The pipe loop was started first, so its server can already be waiting when the client
        // connects.
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = gameDir,
            UseShellExecute = false
        };
        psi.ArgumentList.Add($"--eq-ticket={ticketResult.Ticket}");
        psi.ArgumentList.Add($"--eq-pipe={pipeName}");
        psi.ArgumentList.Add($"--eq-hwid={hwid}");
        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException("Não foi possível iniciar EQArena.exe.");
        }
        catch
        {
            // No session will dispose sessionCts, so it is cancelled here to end the pipe loop.
            sessionCts.Cancel();
            sessionCts.Dispose();
            throw;
        }
        var session = new ManagedSession
        {
            PipeName = pipeName,
            Process = process,
            Cts = sessionCts
        };
        // Without EnableRaisingEvents the Exited handler never fires; it and the monitor's finally
        // both call RemoveSession, and only the first call finds and disposes the session.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => RemoveSession(session);
        lock (_lock) _sessions.Add(session);
        NotifyCount();

        _ = MonitorProcessLoopAsync(session, gameDir, reportSecurityEventAsync);
    }

    /// <summary>
    /// Serves one client connection at a time on the session's pipe; after a disconnect the server
    /// is disposed and a new one waits under the same name, so the client can reconnect.
    /// </summary>
    private async Task RunSessionPipeLoopAsync(
        string pipeName,
        string gameDir,
        string hwid,
        Func<string, Task<(bool Success, string? Ticket, string ErrorMessage)>> requestTicketAsync,
        Func<string, string, Task> reportSecurityEventAsync,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);

                var utf8NoBom = new UTF8Encoding(false);

                async Task WriteLineAsync(string text)
                {
                    var bytes = utf8NoBom.GetBytes(text + "\n");
                    await server.WriteAsync(bytes, 0, bytes.Length, ct);
                }

                // leaveOpen stops the reader from closing the pipe when it is disposed; the
                // finally below disposes the pipe on every pass.
                using var reader = new StreamReader(server, utf8NoBom, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
                while (server.IsConnected && !ct.IsCancellationRequested)
                {
                    // Null means the client closed its end, which ends this connection and returns
                    // to waiting.
                    var line = await reader.ReadLineAsync(ct);
                    if (line is null)
                        break;
                    line = line.TrimStart('\uFEFF').Trim();

                    // Commands ignore case, and HELLO accepts anything after the bar. Lines that
                    // match no command get no reply.
                    if (line.StartsWith("HELLO|", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteLineAsync("OK|WATCHDOG_ACTIVE");
                        continue;
                    }

                    if (string.Equals(line, "PING", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteLineAsync("PONG");
                        continue;
                    }

                    // Each refresh requests a fresh ticket for the same hardware id; a denial is
                    // reported before the client receives DENIED with the reason.
                    if (string.Equals(line, "REFRESH_TICKET", StringComparison.OrdinalIgnoreCase))
                    {
                        var res = await requestTicketAsync(hwid);
                        if (res.Success && !string.IsNullOrEmpty(res.Ticket))
                        {
                            await WriteLineAsync("TICKET|" + res.Ticket);
                        }
                        else
                        {
                            await reportSecurityEventAsync("RefreshTicketDenied", res.ErrorMessage ?? "unknown");
                            await WriteLineAsync("DENIED|" + (res.ErrorMessage ?? "denied"));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Other errors wait 250 ms and retry with a new server. Cancellation during this
                // wait leaves the method, since an exception thrown in a catch clause is not
                // handled by its sibling clauses.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            finally
            {
                server?.Dispose();
            }
        }
    }

    /// <summary>
    /// Every 7 seconds this enumerates the client's loaded modules. On the first match it kills
    /// the process tree and reports once.
    /// </summary>
    private async Task MonitorProcessLoopAsync(
        ManagedSession session,
        string gameDir,
        Func<string, string, Task> reportSecurityEventAsync)
    {
        var normalizedGameDir = Path.GetFullPath(gameDir);

        try
        {
            while (!session.Cts.IsCancellationRequested)
            {
                // The first scan runs seven seconds after launch; cancellation throws here and is
                // caught at the end.
                await Task.Delay(7000, session.Cts.Token);
                if (session.Process.HasExited)
                    break;

                try
                {
                    session.Process.Refresh();
                    foreach (ProcessModule module in session.Process.Modules)
                    {
                        var modName = module.ModuleName ?? string.Empty;
                        var filePath = module.FileName ?? string.Empty;

                        var isForbiddenByName = ForbiddenModuleMarkers.Any(m =>
                            modName.Contains(m, StringComparison.OrdinalIgnoreCase));
                        // Example: version.dll loaded from the system folder passes, but the same
                        // name under the game folder is flagged.
                        var isHijackDllInGame = HijackProxyDlls.Any(p =>
                                string.Equals(modName, p, StringComparison.OrdinalIgnoreCase))
                            && filePath.StartsWith(normalizedGameDir, StringComparison.OrdinalIgnoreCase);

                        // TamperReported limits each session to one kill and one report.
                        if ((isForbiddenByName || isHijackDllInGame) && !session.TamperReported)
                        {
                            session.TamperReported = true;
                            // The kill comes before the report, so a report that fails (for
                            // example with the network down) cannot leave the client running.
                            try
                            {
                                session.Process.Kill(entireProcessTree: true);
                            }
                            catch
                            {
                                // ignore kill failure
                            }
                            // If the report throws, the catch below swallows it; after a
                            // successful kill the next pass sees the exited process and stops.
                            await reportSecurityEventAsync("InjectedModuleDetected", $"{modName} ({filePath})");
                            break;
                        }
                    }
                }
                catch
                {
                    // processo pode encerrar durante enumeração
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, including cancellation, so the session leaves the list even
            // if Exited never fired.
            RemoveSession(session);
        }
    }

    /// <summary>
    /// A second call for the same session finds nothing to remove, so disposal and the count event
    /// happen once per session here.
    /// </summary>
    private void RemoveSession(ManagedSession session)
    {
        bool removed = false;
        lock (_lock)
        {
            if (_sessions.Remove(session))
            {
                removed = true;
                session.Dispose();
            }
            CleanupExitedLocked();
        }
        if (removed)
            NotifyCount();
    }

    private void CleanupExitedLocked()
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited; with A, B, C and B
        // exited, C is checked, B removed, then A checked.
        for (var i = _sessions.Count - 1; i >= 0; i--)
        {
            try
            {
                if (_sessions[i].Process.HasExited)
                {
                    var s = _sessions[i];
                    _sessions.RemoveAt(i);
                    s.Dispose();
                }
            }
            catch
            {
                _sessions.RemoveAt(i);
            }
        }
    }

    private void NotifyCount() => ActiveSessionCountChanged?.Invoke(ActiveCount);

    /// <summary>
    /// Cancels each session's token, which ends its pipe and monitor loops, and releases process
    /// handles; the game processes are not killed and no count event is raised.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var s in _sessions)
                s.Dispose();
            _sessions.Clear();
        }
    }

    private sealed class ManagedSession : IDisposable
    {
        public required Process Process { get; init; }
        public string PipeName { get; init; } = string.Empty;
        public CancellationTokenSource Cts { get; init; } = new();
        public bool TamperReported { get; set; }

        public void Dispose()
        {
            // Cancel comes before Dispose, since a disposed source cannot be cancelled.
            Cts.Cancel();
            Cts.Dispose();
            Process.Dispose();
        }
    }
}
