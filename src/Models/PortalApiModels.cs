/*
 * Carries data between the launcher and its web API and within the launcher. It holds a generic
 * wrapper with success flag, message and result, a ticket with its expiry, server and slide lists
 * grouped in a status payload, post summaries, and a progress report with percentage, status and
 * detail text.
 */
using System;
using System.Collections.Generic;

namespace CysaFen.Launcher.Models;

/// <summary>
/// Generic over the payload type; Message and ResponseObject are nullable and stay null unless set.
/// </summary>
public sealed class ApiResult<T>
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public T? ResponseObject { get; set; }
}

public sealed class LauncherTicketData
{
    public string Ticket { get; set; } = string.Empty;
    public long ExpiresAtUnix { get; set; }
    public long ServerUtc { get; set; }
}

public sealed class ServerStatusItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int CurrentPlayers { get; set; }
    public int MaxPlayers { get; set; }
    public string? ConnectionVersion { get; set; }
    public DateTime Heartbeat { get; set; }
    public bool StarterServer { get; set; }
}

public sealed class LauncherSlideItem
{
    public string ImageUrl { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
}

public sealed class LauncherStatusPayload
{
    public string? ImportantMessage { get; set; }
    public bool OpenBetaPeriod { get; set; }
    public List<ServerStatusItem> Servers { get; set; } = [];
    public List<LauncherSlideItem> Slides { get; set; } = [];
}

public sealed class PostSummaryPayload
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public DateTime? Date { get; set; }
    public bool IsFixed { get; set; }
    public string? AuthorName { get; set; }
}

/// <summary>
/// Percentage is a double with no range enforced here.
/// </summary>
public sealed class PatchProgressReport
{
    public double Percentage { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string DetailText { get; set; } = string.Empty;
}
