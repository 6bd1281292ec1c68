/*
 * Loads and saves ServerSettings as JSON in local application data under RemotePrint. A missing
 * or unreadable file gives default settings, and settings without a device ID get a new one. The
 * password is kept protected with DPAPI for the current user.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemotePrint.Server.Models;

namespace RemotePrint.Server.Infrastructure;

internal sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemotePrint", "settings.json");

    public ServerSettings Load()
    {
        ServerSettings? settings = null;
        try
        {
            if (File.Exists(_path)) settings = JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(_path), JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // A broken file is replaced by defaults below.
        }

        settings ??= new ServerSettings();
        if (string.IsNullOrWhiteSpace(settings.DeviceId)) settings.DeviceId = Guid.NewGuid().ToString("N");
        return settings;
    }

    public void Save(ServerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Empty stays empty; anything else becomes Base64 of the DPAPI-protected UTF-8 bytes.
    /// </summary>
    public static string ProtectPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return string.Empty;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Throws FormatException for text that is not Base64 and CryptographicException for data this
    /// user cannot decrypt.
    /// </summary>
    public static string UnprotectPassword(string protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword)) return string.Empty;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
    }
}
