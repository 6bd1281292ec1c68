/*
 * The print history as a JSON list in local application data under RemotePrint, oldest first.
 * The worker adds from its own thread while the window reads, so both go through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RemotePrint.Server.Models;

namespace RemotePrint.Server.Infrastructure;

internal sealed class PrintHistoryStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemotePrint", "print-history.json");
    private readonly object _lock = new();

    public void Add(PrintJobHistoryEntry entry)
    {
        lock (_lock)
        {
            var entries = Load();
            entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(entries));
        }
    }

    public IReadOnlyList<PrintJobHistoryEntry> GetAll()
    {
        lock (_lock) return Load();
    }

    private List<PrintJobHistoryEntry> Load()
    {
        try
        {
            if (File.Exists(_path)) return JsonSerializer.Deserialize<List<PrintJobHistoryEntry>>(File.ReadAllText(_path)) ?? new();
        }
        catch (JsonException)
        {
            // An unreadable history starts over.
        }
        return new();
    }
}
