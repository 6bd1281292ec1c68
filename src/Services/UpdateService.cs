/*
 * Checks the RemotePrint update feed (api/update/latest at the same base address as
 * RemoteApiClient) and downloads the installer it names to the temporary folder, reporting the
 * bytes received and the total (0 when the server does not send a length).
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace RemotePrint.Server.Services;

internal sealed class UpdateService
{
    private readonly HttpClient _http = new() { BaseAddress = RemoteApiClient.BaseAddress, Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// The feed's release when its version is numerically newer than currentVersion, else null.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(string currentVersion)
    {
        var json = await _http.GetStringAsync("api/update/latest").ConfigureAwait(false);
        var update = JsonSerializer.Deserialize<UpdateInfo>(json, RemoteApiClient.JsonOptions)
            ?? throw new InvalidDataException("The update feed is empty.");
        if (!Version.TryParse(update.Version, out var latest) || string.IsNullOrWhiteSpace(update.DownloadUrl))
            throw new InvalidDataException("The update feed has no valid version or download address.");
        return latest > Version.Parse(currentVersion) ? update : null;
    }

    public async Task<string> DownloadInstallerAsync(UpdateInfo update, IProgress<(long Bytes, long Total)> progress)
    {
        var address = new Uri(_http.BaseAddress!, update.DownloadUrl);
        var fileName = Path.GetFileName(address.LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(fileName) ? $"RemotePrintSetup-{update.Version}.exe" : fileName);
        using var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? 0;
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            received += read;
            progress.Report((received, total));
        }
        return path;
    }
}

internal sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
}
