/*
 * One line of the print history: when a job ended, how, where and with how many pages.
 */
using System;

namespace RemotePrint.Server.Models;

internal sealed class PrintJobHistoryEntry
{
    public DateTimeOffset Time { get; set; }
    /// <summary>"completed" or "failed".</summary>
    public string Status { get; set; } = string.Empty;
    public string Printer { get; set; } = string.Empty;
    public string Document { get; set; } = string.Empty;
    public int Pages { get; set; }
    public string? Error { get; set; }
}
