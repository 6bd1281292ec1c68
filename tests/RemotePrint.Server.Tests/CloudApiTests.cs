using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RemotePrint.CloudStandIn;
using RemotePrint.Server.Models;
using RemotePrint.Server.Services;
using Xunit;

namespace RemotePrint.Server.Tests;

public class CloudApiTests : CloudTest
{
    [Fact]
    public async Task ASecondPcIsRefusedUntilAllSessionsAreLoggedOut()
    {
        await RegisterAsync("office-1");
        await Api.LoginAsync("office-1", "secret-1", "pc-a");

        // pc-a holds the session, so a login from pc-b gets 409 SESSION_ALREADY_ACTIVE, which the
        // client raises as RemoteApiException with that code.
        var conflict = await Assert.ThrowsAsync<RemoteApiException>(() => Api.LoginAsync("office-1", "secret-1", "pc-b"));
        Assert.Equal("SESSION_ALREADY_ACTIVE", conflict.Code);
        // The password is checked before the session, so a wrong password from pc-b reports
        // INVALID_CREDENTIALS with the server's message rather than the session conflict.
        var wrong = await Assert.ThrowsAsync<RemoteApiException>(() => Api.LoginAsync("office-1", "nope", "pc-b"));
        Assert.Equal(("INVALID_CREDENTIALS", "The Server ID or password is wrong."), (wrong.Code, wrong.Message));

        // logout-all clears the session device, which lets pc-b take the session on the next
        // login.
        await Api.LogoutAllAsync("office-1", "secret-1");
        await Api.LoginAsync("office-1", "secret-1", "pc-b");
        Assert.Equal("pc-b", Cloud.Accounts.Single().SessionDevice);
    }

    [Fact]
    public async Task APasswordIsResetWithTheMailedCodeAndTheProfileOpensWithIt()
    {
        await RegisterAsync("office-2");
        var (sent, _) = await Api.PostJsonAsync("api/forgot-password", new { email = "office-2@example.test" });
        Assert.Equal(HttpStatusCode.OK, sent);
        var code = Regex.Match(Mail.ToString(), @"reset code is (\d{6})").Groups[1].Value;

        // Picks a code sure to differ from the real one. A wrong code leaves the stored code in
        // place, because VerifyCode removes it only on success, so the right code still works on
        // the next call.
        var (refused, _) = await Api.PostJsonAsync("api/forgot-password/verify", new { email = "office-2@example.test", otp = code == "000000" ? "000001" : "000000" });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        var (verified, token) = await Api.PostJsonAsync("api/forgot-password/verify", new { email = "office-2@example.test", otp = code });
        Assert.Equal(HttpStatusCode.OK, verified);
        // The reset token is single use and sets the password that the profile call below must
        // accept.
        var (reset, _) = await Api.PostJsonAsync("api/forgot-password/reset", new { reset_token = token.GetProperty("reset_token").GetString(), new_password = "new-secret" });
        Assert.Equal(HttpStatusCode.OK, reset);

        var (status, profile) = await Api.PostJsonAsync("api/user/profile", new { server_id = "office-2", password = "new-secret", action = "get" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("office-2@example.test", profile.GetProperty("profile").GetProperty("email").GetString());
    }

    [Fact]
    public async Task SharedPrintersAreSyncedAndStatsCountJobsAndSubscription()
    {
        var account = await RegisterAsync("office-3");
        await Api.SyncPrintersAsync(new PrinterSyncRequest { ServerId = "office-3", Password = "secret-1", Printers = { new PrinterRegistration { Name = "PDF", IsDefault = true }, new PrinterRegistration { Name = "Front Desk" } } });
        // The synced list replaces the account's printers and keeps the order sent.
        Assert.Equal(new[] { "PDF", "Front Desk" }, account.Printers.Select(printer => printer.Name));
        Assert.True(account.Printers[0].IsDefault);

        var inactive = await Api.GetServerStatsAsync("office-3", "secret-1");
        Assert.Equal("inactive", inactive.Subscription!.Status);

        // These changes go straight to the server's Account object, so the next stats call counts
        // them; job-a keeps the default pending status.
        account.Subscription = new Subscription { Status = "active", RemainingPages = 40, PlanName = "Office" };
        account.Jobs.Add(new Job { JobId = "job-a" });
        account.Jobs.Add(new Job { JobId = "job-b", Status = "completed" });
        var stats = await Api.GetServerStatsAsync("office-3", "secret-1");

        Assert.Equal((1, 1), (stats.PendingJobs, stats.CompletedJobs));
        Assert.Equal(("active", 40, "Office"), (stats.Subscription!.Status, stats.Subscription.RemainingPages, stats.Subscription.PlanName));
    }
}
