/*
 * Stand-in for the RemotePrint cloud API and its update feed, which cannot be had. It serves, over
 * HttpListener on this machine, every endpoint the program calls, with its state kept in memory:
 * accounts, one active session per server, one-time codes for password resets (written to the
 * mail writer instead of sent), shared printers, a job queue holding PDF files, and stats counted
 * from that queue. Subscriptions are billing: none is ever active unless a test sets one on an
 * account. The update feed offers the version given at start and a dummy installer file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace RemotePrint.CloudStandIn;

public sealed class CloudServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    private readonly HttpListener _listener = new();
    private readonly string _updateVersion;
    private readonly TextWriter _mail;
    private readonly object _lock = new();
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, (Account Account, string Code, DateTime Expires)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _resetTokens = new();
    private int _nextJob = 1;

    public CloudServer(string prefix, string updateVersion, TextWriter mail)
    {
        _listener.Prefixes.Add(prefix);
        _updateVersion = updateVersion;
        _mail = mail;
    }

    public IReadOnlyList<Account> Accounts
    {
        get { lock (_lock) return _accounts.ToList(); }
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            try { Handle(context); }
            catch (Exception exception) { Reply(context, 500, new { ok = false, code = "SERVER_ERROR", error = exception.Message }); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        if (context.Request.HttpMethod == "GET")
        {
            if (path == "api/update/latest")
                Reply(context, 200, new { version = _updateVersion, release_notes = $"RemotePrint {_updateVersion} from the stand-in feed.", download_url = "api/update/download" });
            else if (path == "api/update/download")
                Send(context, 200, "application/octet-stream", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat($"RemotePrint {_updateVersion} installer stand-in\n", 8192))));
            else Reply(context, 404, Error("NOT_FOUND", "Unknown endpoint."));
            return;
        }

        JsonElement body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        using (var document = JsonDocument.Parse(reader.ReadToEnd()))
            body = document.RootElement.Clone();

        lock (_lock)
        {
            var (status, reply) = path switch
            {
                "api/register" => Register(body),
                "api/forgot-password" => ForgotPassword(body),
                "api/forgot-password/verify" => VerifyCode(body),
                "api/forgot-password/reset" => ResetPassword(body),
                _ => WithAccount(path, body, context)
            };
            if (reply is not null) Reply(context, status, reply);
        }
    }

    /// <summary>
    /// The calls that carry server_id and password. Calls from the print worker also carry its
    /// device_id, which must hold the server's active session.
    /// </summary>
    private (int, object?) WithAccount(string path, JsonElement body, HttpListenerContext context)
    {
        var account = _accounts.FirstOrDefault(candidate => candidate.ServerId == Text(body, "server_id"));
        if (account is null || account.Password != Text(body, "password"))
            return (401, Error("INVALID_CREDENTIALS", "The Server ID or password is wrong."));
        if (path.StartsWith("api/jobs/", StringComparison.Ordinal) && path != "api/jobs/submit" && account.SessionDevice != Text(body, "device_id"))
            return (401, Error("SESSION_REVOKED", "This session was ended; sign in again."));

        switch (path)
        {
            case "api/login":
                if (account.SessionDevice is not null && account.SessionDevice != Text(body, "device_id"))
                    return (409, Error("SESSION_ALREADY_ACTIVE", "This account is active on another PC."));
                account.SessionDevice = Text(body, "device_id");
                return (200, new { ok = true });
            case "api/logout-all":
                account.SessionDevice = null;
                return (200, new { ok = true });
            case "api/user/profile":
                return (200, new { ok = true, profile = new { email = account.Email, server_id = account.ServerId } });
            case "api/printers/sync":
                account.Printers = body.GetProperty("printers").Deserialize<List<SharedPrinter>>(JsonOptions) ?? new();
                return (200, new { ok = true });
            case "api/server/stats":
                return (200, new
                {
                    ok = true,
                    pending_jobs = account.Jobs.Count(job => job.Status == "pending"),
                    completed_jobs = account.Jobs.Count(job => job.Status == "completed"),
                    subscription = account.Subscription ?? new Subscription { Status = "inactive" }
                });
            case "api/jobs/submit":
                var submitted = body.Deserialize<Job>(JsonOptions)!;
                submitted.JobId = "job-" + _nextJob++;
                submitted.Pdf = Convert.FromBase64String(Text(body, "pdf_base64"));
                account.Jobs.Add(submitted);
                return (201, new { ok = true, job_id = submitted.JobId });
            case "api/jobs/next":
                return (200, new { ok = true, job = account.Jobs.FirstOrDefault(job => job.Status == "pending") });
        }

        var found = account.Jobs.FirstOrDefault(job => job.JobId == Text(body, "job_id"));
        if (found is null) return (404, Error("JOB_NOT_FOUND", "No such print job."));
        if (path == "api/jobs/download")
        {
            Send(context, 200, "application/pdf", found.Pdf);
            return (200, null);
        }
        if (path != "api/jobs/complete") return (404, Error("NOT_FOUND", "Unknown endpoint."));
        found.Reports++;
        if (found.Status != "pending") return (409, Error("JOB_ALREADY_REPORTED", "This print job was already reported."));
        found.Status = Text(body, "status") == "completed" ? "completed" : "failed";
        found.PrintedPages = body.GetProperty("printed_pages").GetInt32();
        found.Error = Text(body, "error");
        _mail.WriteLine($"Job {found.JobId} ({found.FileName}) {found.Status}: {found.PrintedPages} page(s) {found.Error}");
        return (200, new { ok = true });
    }

    private (int, object?) Register(JsonElement body)
    {
        string email = Text(body, "email"), serverName = Text(body, "server_name"), password = Text(body, "password");
        if (email.Length == 0 || serverName.Length == 0 || password.Length == 0)
            return (400, Error("INVALID_REQUEST", "Email, server name and password are required."));
        if (_accounts.Any(account => account.ServerId.Equals(serverName, StringComparison.OrdinalIgnoreCase) || account.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            return (409, Error("ACCOUNT_EXISTS", "That email or server name is already registered."));
        _accounts.Add(new Account { Email = email, ServerId = serverName, Password = password });
        return (201, new { ok = true, server_id = serverName, server_name = serverName });
    }

    private (int, object?) ForgotPassword(JsonElement body)
    {
        var account = _accounts.FirstOrDefault(candidate => candidate.Email.Equals(Text(body, "email"), StringComparison.OrdinalIgnoreCase));
        if (account is null) return (404, Error("EMAIL_NOT_FOUND", "No account uses that email."));
        var bytes = new byte[4];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        var code = (BitConverter.ToUInt32(bytes, 0) % 1_000_000).ToString("D6");
        _codes[account.Email] = (account, code, DateTime.UtcNow.AddMinutes(10));
        _mail.WriteLine($"To: {account.Email} - your RemotePrint password reset code is {code}");
        return (200, new { ok = true });
    }

    private (int, object?) VerifyCode(JsonElement body)
    {
        if (!_codes.TryGetValue(Text(body, "email"), out var entry) || entry.Code != Text(body, "otp") || entry.Expires < DateTime.UtcNow)
            return (400, Error("INVALID_OTP", "Invalid or expired OTP."));
        _codes.Remove(entry.Account.Email);
        var token = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(token);
        var resetToken = string.Concat(token.Select(value => value.ToString("x2")));
        _resetTokens[resetToken] = entry.Account;
        return (200, new { ok = true, reset_token = resetToken });
    }

    private (int, object?) ResetPassword(JsonElement body)
    {
        if (!_resetTokens.TryGetValue(Text(body, "reset_token"), out var account))
            return (400, Error("INVALID_TOKEN", "The reset link is invalid or was already used."));
        _resetTokens.Remove(Text(body, "reset_token"));
        account.Password = Text(body, "new_password");
        return (200, new { ok = true });
    }

    private static string Text(JsonElement body, string key)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

    private static object Error(string code, string message) => new { ok = false, code, error = message };

    private static void Reply(HttpListenerContext context, int status, object body)
        => Send(context, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonOptions)));

    private static void Send(HttpListenerContext context, int status, string contentType, byte[] content)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = content.Length;
        context.Response.OutputStream.Write(content, 0, content.Length);
        context.Response.Close();
    }
}

public sealed class Account
{
    public string Email { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>The device holding the one active session, or null.</summary>
    public string? SessionDevice { get; set; }
    public List<SharedPrinter> Printers { get; set; } = new();
    public List<Job> Jobs { get; } = new();
    public Subscription? Subscription { get; set; }
}

public sealed class SharedPrinter
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}

public sealed class Subscription
{
    public string Status { get; set; } = "inactive";
    public bool IsUnlimited { get; set; }
    public int? RemainingPages { get; set; }
    public string? ExpiresAt { get; set; }
    public string? PlanName { get; set; }
}

/// <summary>
/// A queued job: the print options as the mobile app sends them, the PDF and what the server
/// reported back.
/// </summary>
public sealed class Job
{
    public string JobId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
    public string? PagesMode { get; set; }
    public string? CustomPages { get; set; }
    public int PagesPerSheet { get; set; } = 1;
    public string? Duplex { get; set; }
    public bool? TwoSided { get; set; }
    public string? DuplexMode { get; set; }
    public string? PaperSize { get; set; }
    public string? Orientation { get; set; }
    [JsonIgnore] public byte[] Pdf { get; set; } = Array.Empty<byte>();
    [JsonIgnore] public string Status { get; set; } = "pending";
    [JsonIgnore] public int PrintedPages { get; set; }
    [JsonIgnore] public string? Error { get; set; }
    [JsonIgnore] public int Reports { get; set; }
}
