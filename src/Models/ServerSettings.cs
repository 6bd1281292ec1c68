/*
 * The settings SettingsStore keeps as JSON: the account, the password in protected form, the
 * shared printers and the printing preferences.
 */
using System.Collections.Generic;

namespace RemotePrint.Server.Models;

internal sealed class ServerSettings
{
    public string ServerId { get; set; } = string.Empty;
    public string ProtectedPassword { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public List<string> SharedPrinters { get; set; } = new();
    /// <summary>
    /// Seconds between job polls; the settings dialog allows 8 to 3600.
    /// </summary>
    public int JobPollSeconds { get; set; } = 10;
    /// <summary>
    /// Printer used when a job's printer is not shared or installed; empty means the Windows default.
    /// </summary>
    public string DefaultPrinter { get; set; } = string.Empty;
    public bool AutoStart { get; set; }
}
