/*
 * The file names AppLogger writes, "server-<local time to the millisecond>.log", and the newest of
 * them for the Logs dialog.
 */
using System.IO;
using System.Linq;

namespace RemotePrint.Server.Infrastructure;

internal sealed partial class AppLogger
{
    private const string LogPrefix = "server";
    private const string LogExtension = ".log";

    /// <summary>
    /// The most recently written log file, or null while none exists.
    /// </summary>
    public string? LatestLogFile => new DirectoryInfo(_folder).GetFiles(LogPrefix + "-*" + LogExtension)
        .Where(file => SplitNumber(file.Name) is not null)
        .OrderByDescending(file => file.LastWriteTimeUtc)
        .Select(file => file.FullName)
        .FirstOrDefault();
}
