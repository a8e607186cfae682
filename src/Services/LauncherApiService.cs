using System.Net.Http;
using System.Net.Http.Json;
using CysaFen.Launcher.Models;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Portal calls for status, news, launch tickets and security reports. None of them throws: the
/// window awaits them without try/catch, so failures are logged and give null, an empty list or a
/// failed result.
/// </summary>
public sealed class LauncherApiService
{
    private readonly HttpClient _http;
    private readonly Action<string> _log;

    public LauncherApiService(HttpClient http, Action<string> log)
    {
        _http = http;
        _log = log;
    }

    public async Task<LauncherStatusPayload?> GetStatusAsync(CancellationToken ct) =>
        (await SendAsync<LauncherStatusPayload>(HttpMethod.Get, "launcher/status", null, ct))?.ResponseObject;

    public async Task<List<PostSummaryPayload>> GetRecentNewsAsync(string lang, CancellationToken ct) =>
        (await SendAsync<List<PostSummaryPayload>>(HttpMethod.Get, "news/recent?lang=" + Uri.EscapeDataString(lang), null, ct))?.ResponseObject ?? [];

    public async Task<PostSummaryPayload?> GetLatestNewsAsync(string lang, CancellationToken ct) =>
        (await SendAsync<PostSummaryPayload>(HttpMethod.Get, "news/latest?lang=" + Uri.EscapeDataString(lang), null, ct))?.ResponseObject;

    public async Task<(bool Success, string? Ticket, string ErrorMessage)> RequestLaunchTicketAsync(
        string clientVersion,
        string criticalFileHashesJson,
        string hwid)
    {
        var result = await SendAsync<LauncherTicketData>(
            HttpMethod.Post,
            "launcher/ticket",
            new { ClientVersion = clientVersion, CriticalFileHashesJson = criticalFileHashesJson, Hwid = hwid },
            CancellationToken.None);
        if (result is null)
            return (false, null, "The portal could not be reached.");
        if (!result.Success || result.ResponseObject is not { } data || string.IsNullOrWhiteSpace(data.Ticket))
            return (false, null, result.Message ?? "Launch ticket denied.");

        // The expiry is compared with the server's own clock, so a wrong local clock does not matter.
        if (data.ExpiresAtUnix <= data.ServerUtc)
            return (false, null, "The launch ticket has already expired.");

        return (true, data.Ticket, string.Empty);
    }

    public async Task ReportSecurityEventAsync(string eventName, string details, string hwid, string clientVersion) =>
        await SendAsync<object>(
            HttpMethod.Post,
            "launcher/security-event",
            new { EventName = eventName, Details = details, Hwid = hwid, ClientVersion = clientVersion },
            CancellationToken.None);

    /// <summary>
    /// The envelope is read whatever the HTTP status, so a refusal still carries the portal's
    /// Message. Returns null when the portal cannot be reached or answers with no envelope.
    /// </summary>
    private async Task<ApiResult<T>?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(method, LauncherConstants.ApiBaseUrl + path);
            if (body != null)
                request.Content = JsonContent.Create(body);
            using var response = await _http.SendAsync(request, ct);
            var result = await response.Content.ReadFromJsonAsync<ApiResult<T>>(ct);
            if (result is not { Success: true })
                _log($"Portal {path} failed: {result?.Message ?? response.StatusCode.ToString()}");
            return result;
        }
        catch (Exception ex)
        {
            _log($"Portal {path} error: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
