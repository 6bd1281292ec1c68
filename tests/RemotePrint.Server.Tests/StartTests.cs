/*
 * Tests the server's startup pieces from the outside: settings persistence through SettingsStore,
 * the --self-test command-line mode run as a separate mono process, AppLogger's log file, and two
 * private MainForm members reached by reflection. The two settings tests use the real per-user
 * settings file at SettingsPath rather than a temporary copy, so they overwrite any settings
 * already on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RemotePrint.Server.Infrastructure;
using RemotePrint.Server.Models;
using Xunit;

namespace RemotePrint.Server.Tests;

public class StartTests
{
    /// <summary>
    /// Assumes SettingsStore reads and writes exactly this file; the broken-file test relies on
    /// this to put bad JSON where Load will look.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemotePrint", "settings.json");

    [Fact]
    public void SettingsAndProtectedPasswordSurviveARestart()
    {
        // The "ä" checks that protecting and unprotecting keeps non-ASCII characters intact, and
        // the two shared printers check that list order survives the round trip.
        var saved = new ServerSettings { ServerId = "office-1", Email = "a@example.test", DeviceId = "device-1", ProtectedPassword = SettingsStore.ProtectPassword("pässword"), SharedPrinters = { "PDF", "Front Desk" }, JobPollSeconds = 45, DefaultPrinter = "PDF", AutoStart = true };
        new SettingsStore().Save(saved);

        var loaded = new SettingsStore().Load();

        Assert.Equal(("office-1", "a@example.test", "device-1", 45, "PDF", true), (loaded.ServerId, loaded.Email, loaded.DeviceId, loaded.JobPollSeconds, loaded.DefaultPrinter, loaded.AutoStart));
        Assert.Equal(new[] { "PDF", "Front Desk" }, loaded.SharedPrinters);
        // The stored value must differ from the plain password, yet UnprotectPassword must still
        // give the original back.
        Assert.NotEqual("pässword", loaded.ProtectedPassword);
        Assert.Equal("pässword", SettingsStore.UnprotectPassword(loaded.ProtectedPassword));
    }

    [Fact]
    public void ABrokenSettingsFileGivesDefaultsWithANewDeviceId()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Truncated JSON that cannot be parsed; Load is expected to fall back to defaults instead
        // of throwing.
        File.WriteAllText(SettingsPath, "{ \"ServerId\": ");

        var loaded = new SettingsStore().Load();

        Assert.Equal((string.Empty, 10), (loaded.ServerId, loaded.JobPollSeconds));
        // Only the length of the generated DeviceId is checked, because its value is new on each
        // load.
        Assert.Equal(32, loaded.DeviceId.Length);
    }

    [Fact]
    public void SelfTestPrintsThePageCountOrFails()
    {
        // A three-page PDF must give exit code 0 and, once trimmed, the output "3".
        Assert.Equal((0, "3"), RunSelfTest(TestPdf.Write(3)));

        var notPdf = Path.GetTempFileName();
        File.WriteAllText(notPdf, "not a PDF");
        // Only the exit code is checked for the text file; its output is ignored.
        Assert.Equal(1, RunSelfTest(notPdf).ExitCode);
    }

    [Fact]
    public void TheLogsDialogFileIsTheOneTheLoggerWrites()
    {
        var logger = new AppLogger(Path.Combine(Path.GetTempPath(), "remoteprint-logs-" + Guid.NewGuid().ToString("N")));
        // A fresh, uniquely named directory ensures no earlier log exists, so LatestLogFile starts
        // out null.
        Assert.Null(logger.LatestLogFile);

        logger.Warning("printer went offline");

        Assert.Contains("printer went offline", File.ReadAllText(logger.LatestLogFile!));
    }

    [Fact]
    public void ClosingTheWindowHidesItButASessionEndClosesIt()
    {
        using var form = new MainForm(new ServerSettings(), new SettingsStore(), new AppLogger(Path.Combine(Path.GetTempPath(), "remoteprint-test-logs")));
        // HandleFormClosing is private, so the test calls it directly instead of closing a shown
        // window.
        var handleClosing = typeof(MainForm).GetMethod("HandleFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // A user close must keep the form alive, so it is not disposed.
        handleClosing.Invoke(form, new object?[] { form, new FormClosingEventArgs(CloseReason.UserClosing, false) });
        Assert.False(form.IsDisposed);

        // For a Windows shutdown the handler must let the close go ahead, which disposes the form.
        handleClosing.Invoke(form, new object?[] { form, new FormClosingEventArgs(CloseReason.WindowsShutDown, false) });
        Assert.True(form.IsDisposed);
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("Office <a@example.test>", false)]
    [InlineData("a@example.test", true)]
    public void RegisterAndPasswordResetTakeOnlyABareEmailAddress(string email, bool valid)
    {
        // The display-name form with angle brackets is rejected even though it contains a valid
        // address.
        var isValidEmail = typeof(MainForm).GetMethod("IsValidEmail", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(valid, isValidEmail.Invoke(null, new object[] { email }));
    }

    private static (int ExitCode, string Output) RunSelfTest(string pdfPath)
    {
        // UseShellExecute must be false for standard output to be redirected; both paths are
        // quoted so spaces in them survive.
        var start = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\" --self-test \"{pdfPath}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
