/*
 * Keeps, in local application data under RemotePrint, a receipt for each job that was printed but
 * not yet reported to the cloud, so that after a restart the job is reported from its receipt
 * instead of being printed again. A receipt is removed once its report went through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RemotePrint.Server.Infrastructure;

internal sealed class CompletionReceiptStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemotePrint", "completion-receipts.json");
    private readonly object _lock = new();

    public CompletionReceipt? Get(string jobId)
    {
        lock (_lock) return Load().TryGetValue(jobId, out var receipt) ? receipt : null;
    }

    public void Save(CompletionReceipt receipt)
    {
        lock (_lock)
        {
            var receipts = Load();
            receipts[receipt.JobId] = receipt;
            Write(receipts);
        }
    }

    public void Remove(string jobId)
    {
        lock (_lock)
        {
            var receipts = Load();
            if (receipts.Remove(jobId)) Write(receipts);
        }
    }

    private Dictionary<string, CompletionReceipt> Load()
    {
        try
        {
            if (File.Exists(_path)) return JsonSerializer.Deserialize<Dictionary<string, CompletionReceipt>>(File.ReadAllText(_path)) ?? new();
        }
        catch (JsonException)
        {
            // An unreadable file holds no usable receipts.
        }
        return new();
    }

    private void Write(Dictionary<string, CompletionReceipt> receipts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(receipts));
    }
}

internal sealed class CompletionReceipt
{
    public string JobId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int Pages { get; set; }
    public string? Error { get; set; }
}
