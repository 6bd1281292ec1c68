/*
 * Appends timestamped, leveled lines to size-capped log files in one folder and raises an event
 * for every line it writes. Info, Warning, Error and Data all go through Write. Under one lock,
 * Write picks the target file, rewrites any timestamps in the message to local time, and appends.
 * Data builds a flat key=value line through Word, so values with spaces or line breaks stay on one
 * line. SplitNumber recognises the file names using LogPrefix and LogExtension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RemotePrint.Server.Infrastructure;

internal sealed partial class AppLogger
{
    /// <summary>
    /// The size that decides when a new file is started: 5 × 1024 × 1024 = 5,242,880 bytes. The
    /// size is checked before appending, so the line that crosses the cap still goes into the old
    /// file.
    /// </summary>
    private const long MaxSingleLogBytes = 5L * 1024L * 1024L;
    private readonly string _folder;
    private readonly object _lock = new();

    public AppLogger(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Raised inside the lock, on the caller's thread, with the line minus its trailing newline; a
    /// slow handler holds up other writers.
    /// </summary>
    public event Action<string>? MessageWritten;

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Warning(string message)
    {
        Write("WARN", message);
    }

    public void Error(string message)
    {
        Write("ERROR", message);
    }

    /// <summary>
    /// Area "print job", status "ok" and fields job=42 and error=null give "[data] area=print_job
    /// status=ok job=42 error=-".
    /// </summary>
    public void Data(string area, string status, IEnumerable<KeyValuePair<string, string?>> fields)
    {
        var parts = new List<string> { "[data]", "area=" + Word(area), "status=" + Word(status) };
        foreach (var field in fields)
            parts.Add(Word(field.Key) + "=" + Word(field.Value));
        Info(string.Join(" ", parts));
    }

    private void Write(string level, string message)
    {
        lock (_lock)
        {
            var directory = new DirectoryInfo(_folder);
            directory.Refresh();
            // Takes the most recently written file that SplitNumber accepts and that is still
            // under the cap. If the newest file is full, an older file with room can be chosen
            // instead. Only whether SplitNumber returns a value matters here.
            var current = directory.GetFiles(LogPrefix + "-*" + LogExtension)
                .Where(file => SplitNumber(file.Name) is not null)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.FullName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(file => file.Length < MaxSingleLogBytes);
            // When no file qualifies, the new name is stamped with the local time to the
            // millisecond, in the form SplitNumber accepts.
            var path = current?.FullName
                ?? Path.Combine(_folder, $"{LogPrefix}-{DateTimeOffset.Now:yyyy-MM-dd_HHmmss_fff}{LogExtension}");
            var visibleMessage = NormalizeLocalTimestamps(message);
            var line = $"{DateTimeOffset.Now:O} [{level}] {visibleMessage}{Environment.NewLine}";
            File.AppendAllText(path, line, Encoding.UTF8);
            MessageWritten?.Invoke(line.TrimEnd());
        }
    }

    /// <summary>
    /// Trims the value and turns spaces, CR and LF into underscores, so "  a b\nc " becomes
    /// "a_b_c". Null or blank becomes "-".
    /// </summary>
    private static string Word(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" :
            value.Trim().Replace(" ", "_", StringComparison.Ordinal).Replace("\r", "_", StringComparison.Ordinal).Replace("\n", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC, so on a UTC+2 machine a time part of 10:00:00
    /// is shown as 12:00:00. Matches that fail to parse stay unchanged.
    /// </summary>
    private static string NormalizeLocalTimestamps(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return message;

        return System.Text.RegularExpressions.Regex.Replace(
            message,
            @"\b\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:?\d{2})?\b",
            match => DateTimeOffset.TryParse(
                match.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var value)
                ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                : match.Value);
    }

    /// <summary>
    /// A millisecond-stamped name gives 100000 plus any "-N" suffix, so a suffix of -3 gives
    /// 100003. A day-only name gives N, or 0 with no suffix. Any other name gives null.
    /// </summary>
    private static int? SplitNumber(string name)
    {
        var stamped = System.Text.RegularExpressions.Regex.Match(
            name,
            LogPrefix + @"-(?<stamp>\d{4}-\d{2}-\d{2}_\d{6}_\d{3})(?<split>-\d+)?" + System.Text.RegularExpressions.Regex.Escape(LogExtension) + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (stamped.Success)
        {
            int legacySplit = stamped.Groups["split"].Success ? int.Parse(stamped.Groups["split"].Value[1..]) : 0;
            return 100_000 + legacySplit;
        }

        var match = System.Text.RegularExpressions.Regex.Match(
            name,
            LogPrefix + @"-\d{4}-\d{2}-\d{2}(?:-(?<n>\d+))?" + System.Text.RegularExpressions.Regex.Escape(LogExtension) + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? (match.Groups["n"].Success ? int.Parse(match.Groups["n"].Value) : 0) : null;
    }
}
