/*
 * Bodies that RemoteApiClient sends and reads; the JSON names are the snake_case forms of these.
 */
using System.Collections.Generic;

namespace RemotePrint.Server.Models;

internal sealed class PrinterSyncRequest
{
    public string ServerId { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public List<PrinterRegistration> Printers { get; set; } = new();
}

internal sealed class PrinterRegistration
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}

/// <summary>
/// Dashboard counts; the cloud may fill either the *Jobs fields or the short ones.
/// </summary>
internal sealed class ServerStats
{
    public int PendingJobs { get; set; }
    public int Pending { get; set; }
    public int CompletedJobs { get; set; }
    public int Completed { get; set; }
    public SubscriptionInfo? Subscription { get; set; }
}

internal sealed class SubscriptionInfo
{
    public string? Status { get; set; }
    public bool IsUnlimited { get; set; }
    public int? RemainingPages { get; set; }
    public string? ExpiresAt { get; set; }
    public string? PlanName { get; set; }
}
