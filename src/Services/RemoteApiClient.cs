/*
 * The RemotePrint cloud API over HTTPS with snake_case JSON. The base address is the setting
 * REMOTEPRINT_API_URL (an environment variable), else the RemotePrint cloud. Calls that fail, by
 * status or by a body without "ok": true, throw RemoteApiException with the server's "code" and
 * "error". PostJsonAsync returns the raw status and body for callers that read them themselves.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RemotePrint.Server.Models;

namespace RemotePrint.Server.Services;

internal sealed class RemoteApiClient : IDisposable
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http = new() { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(100) };

    /// <summary>
    /// REMOTEPRINT_API_URL when set, else https://remoteprint.example/, always ending in a slash.
    /// </summary>
    internal static Uri BaseAddress
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("REMOTEPRINT_API_URL");
            var address = string.IsNullOrWhiteSpace(configured) ? "https://remoteprint.example/" : configured!.Trim();
            return new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/");
        }
    }

    public async Task<(HttpStatusCode statusCode, JsonElement body)> PostJsonAsync(string path, object payload, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync(path, ToContent(payload), cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, await ReadBodyAsync(response).ConfigureAwait(false));
    }

    public Task LoginAsync(string serverId, string password, string deviceId)
        => SendAsync("api/login", new { server_id = serverId, password, device_id = deviceId });

    public Task LogoutAllAsync(string serverId, string password)
        => SendAsync("api/logout-all", new { server_id = serverId, password });

    public async Task<ServerStats> GetServerStatsAsync(string serverId, string password)
    {
        var body = await SendAsync("api/server/stats", new { server_id = serverId, password }).ConfigureAwait(false);
        return body.Deserialize<ServerStats>(JsonOptions) ?? new ServerStats();
    }

    public Task SyncPrintersAsync(PrinterSyncRequest request) => SendAsync("api/printers/sync", request);

    /// <summary>
    /// The oldest waiting job for this server, or null when there is none.
    /// </summary>
    public async Task<PrintJob?> GetNextJobAsync(string serverId, string password, string deviceId, CancellationToken cancellationToken)
    {
        var body = await SendAsync("api/jobs/next", new { server_id = serverId, password, device_id = deviceId }, cancellationToken).ConfigureAwait(false);
        return body.TryGetProperty("job", out var job) && job.ValueKind == JsonValueKind.Object ? job.Deserialize<PrintJob>(JsonOptions) : null;
    }

    /// <summary>
    /// Writes the job's PDF to destinationPath.
    /// </summary>
    public async Task DownloadJobFileAsync(string serverId, string password, string deviceId, string jobId, string destinationPath, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync("api/jobs/download", ToContent(new { server_id = serverId, password, device_id = deviceId, job_id = jobId }), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "application/pdf")
            throw CreateException(response.StatusCode, await ReadBodyAsync(response).ConfigureAwait(false));
        using var file = File.Create(destinationPath);
        await response.Content.CopyToAsync(file).ConfigureAwait(false);
    }

    public Task CompleteJobAsync(string serverId, string password, string deviceId, string jobId, bool success, int printedPages, string? error, CancellationToken cancellationToken)
        => SendAsync("api/jobs/complete", new { server_id = serverId, password, device_id = deviceId, job_id = jobId, status = success ? "completed" : "failed", printed_pages = printedPages, error }, cancellationToken);

    public void Dispose() => _http.Dispose();

    private async Task<JsonElement> SendAsync(string path, object payload, CancellationToken cancellationToken = default)
    {
        var (statusCode, body) = await PostJsonAsync(path, payload, cancellationToken).ConfigureAwait(false);
        if ((int)statusCode is < 200 or > 299 || !body.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw CreateException(statusCode, body);
        return body;
    }

    private static StringContent ToContent(object payload)
        => new(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// The body as JSON; an empty or non-JSON body, such as a proxy's HTML page, reads as {}.
    /// </summary>
    private static async Task<JsonElement> ReadBodyAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }
        using var empty = JsonDocument.Parse("{}");
        return empty.RootElement.Clone();
    }

    private static RemoteApiException CreateException(HttpStatusCode statusCode, JsonElement body)
    {
        string? Read(string key) => body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var message = Read("error");
        return new RemoteApiException(Read("code"), string.IsNullOrWhiteSpace(message) ? $"RemotePrint request failed (HTTP {(int)statusCode})." : message!);
    }
}

internal sealed class RemoteApiException : Exception
{
    public RemoteApiException(string? code, string message) : base(message) => Code = code;

    /// <summary>
    /// The server's error code, such as SESSION_ALREADY_ACTIVE or SESSION_REVOKED, or null.
    /// </summary>
    public string? Code { get; }
}
