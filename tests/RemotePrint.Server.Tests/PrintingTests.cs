using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RemotePrint.CloudStandIn;
using RemotePrint.Server.Infrastructure;
using RemotePrint.Server.Models;
using RemotePrint.Server.Services;
using Xunit;

namespace RemotePrint.Server.Tests;

/// <summary>
/// Printing runs through CUPS: the default printer "PDF" is a cups-pdf queue writing to ~/PDF.
/// </summary>
public class PrintingTests : CloudTest
{
    /// <summary>
    /// This is the cups-pdf output folder in the user's home; files already there before a run are
    /// excluded by name.
    /// </summary>
    private static readonly string PrintedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
    private readonly PdfPrintService _pdf = new();

    [Fact]
    public async Task TheWorkerPrintsReportsOnceAndRecordsWaitingJobs()
    {
        var account = await RegisterAsync("office-4");
        await Api.LoginAsync("office-4", "secret-1", "pc-a");
        var pdf = File.ReadAllBytes(TestPdf.Write(3));
        // Against the three-page PDF: job-1 selects 2 pages, job-2 asks for page 7 and must fail,
        // job-3 names a printer outside the shared list and EVEN leaves only page 2, and job-4
        // already has a completion receipt.
        account.Jobs.Add(new Job { JobId = "job-1", FileName = "pages-2-3.pdf", PrinterName = "PDF", PagesMode = "CUSTOM", CustomPages = "2-3", Pdf = pdf });
        account.Jobs.Add(new Job { JobId = "job-2", FileName = "bad-pages.pdf", PrinterName = "PDF", PagesMode = "CUSTOM", CustomPages = "7", Pdf = pdf });
        account.Jobs.Add(new Job { JobId = "job-3", FileName = "elsewhere.pdf", PrinterName = "Not Shared", PagesMode = "EVEN", Pdf = pdf });
        account.Jobs.Add(new Job { JobId = "job-4", FileName = "printed-before.pdf", PrinterName = "PDF", Pdf = pdf });
        // With this receipt the worker reports job-4 as completed with 3 pages without printing
        // it, so job-4 adds neither a history entry nor a printed file.
        new CompletionReceiptStore().Save(new CompletionReceipt { JobId = "job-4", Success = true, Pages = 3 });
        var before = new HashSet<string>(PrintedFiles());
        var history = new PrintHistoryStore();
        int historyBefore = history.GetAll().Count;

        using var stop = new CancellationTokenSource();
        var run = NewWorker("office-4", "pc-a", history).RunAsync(stop.Token);
        // Polls every 100 ms for up to 60 seconds, until no job is pending.
        for (int wait = 0; wait < 600 && account.Jobs.Any(job => job.Status == "pending"); wait++) await Task.Delay(100);
        stop.Cancel();
        // Cancellation is the only way the run ends here, so it must surface as
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        Assert.Equal(new[] { ("completed", 2, 1), ("failed", 0, 1), ("completed", 1, 1), ("completed", 3, 1) }, account.Jobs.Select(job => (job.Status, job.PrintedPages, job.Reports)));
        Assert.StartsWith("Invalid custom pages", account.Jobs[1].Error);
        var recorded = history.GetAll().Skip(historyBefore).ToList();
        // job-3 is recorded against PDF even though it named Not Shared.
        Assert.Equal(new[] { ("completed", "PDF", "pages-2-3.pdf"), ("failed", "PDF", "bad-pages.pdf"), ("completed", "PDF", "elsewhere.pdf") }, recorded.Select(entry => (entry.Status, entry.Printer, entry.Document)));

        // The pages are printed as images, so the printed files are told apart by their page counts.
        var pageCounts = new List<string>();
        // Only job-1 and job-3 print, so the loop waits up to 30 seconds for two new files with a
        // readable page count: job-3 gives 1 page and job-1 gives 2.
        for (int wait = 0; wait < 300 && pageCounts.Count < 2; wait++, await Task.Delay(100))
            pageCounts = PrintedFiles().Where(file => !before.Contains(file)).Select(ReadPageCount).Where(count => count.Length > 0).OrderBy(count => count).ToList();
        Assert.Equal(new[] { "1", "2" }, pageCounts);
    }

    [Fact]
    public async Task ARevokedSessionEndsTheRun()
    {
        var account = await RegisterAsync("office-5");
        await Api.LoginAsync("office-5", "secret-1", "pc-b");

        var revoked = await Assert.ThrowsAsync<RemoteApiException>(() => NewWorker("office-5", "pc-a", new PrintHistoryStore()).RunAsync(CancellationToken.None));

        Assert.Equal("SESSION_REVOKED", revoked.Code);
    }

    /// <summary>
    /// Worked on six pages: no mode with 0 copies gives 6, so copies count as at least 1.
    /// Lower-case odd gives pages 1, 3 and 5. EVEN gives 2, 4 and 6, and 15 is 3 × 5, so 8 copies
    /// count as 5. The list 5-8,1,3,3 gives 4 pages (1, 3, 5 and 6): the range is cut at the last
    /// page and the repeated 3 counts once.
    /// </summary>
    [Theory]
    [InlineData(null, null, 0, 6)]
    [InlineData("odd", null, 1, 3)]
    [InlineData("EVEN", null, 8, 15)]
    [InlineData("CUSTOM", "5-8,1,3,3", 1, 4)]
    public void SelectedPagesTimesClampedCopiesArePrinted(string? mode, string? customPages, int copies, int expected)
    {
        var job = new PrintJob { PagesMode = mode, CustomPages = customPages, Copies = copies };
        Assert.Equal(expected, _pdf.GetPrintablePageCount(TestPdf.Write(6), job));
    }

    /// <summary>
    /// Refused cases: an empty list, a negative page, a page past the six-page end and a range
    /// lying wholly after that end.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("-3")]
    [InlineData("7")]
    [InlineData("9-12")]
    public void CustomPagesOutsideTheDocumentAreRefused(string customPages)
    {
        var job = new PrintJob { PagesMode = "CUSTOM", CustomPages = customPages };
        Assert.Throws<InvalidOperationException>(() => _pdf.GetPrintablePageCount(TestPdf.Write(6), job));
    }

    /// <summary>
    /// The worker gets a shared-printer list holding only PDF and writes its history through
    /// history.Add.
    /// </summary>
    private RemotePrintWorker NewWorker(string serverId, string deviceId, PrintHistoryStore history)
        => new(serverId, "secret-1", deviceId, () => new[] { "PDF" }, Api, new PrinterCatalog(), _pdf, new CompletionReceiptStore(), new AppLogger(Path.Combine(Path.GetTempPath(), "remoteprint-test-logs")), 8, history.Add, string.Empty);

    private static IEnumerable<string> PrintedFiles()
        => Directory.Exists(PrintedFolder) ? Directory.GetFiles(PrintedFolder, "*.pdf") : Array.Empty<string>();

    /// <summary>
    /// Returns an empty string when pdfinfo prints no Pages line, and the caller drops those
    /// results.
    /// </summary>
    private static string ReadPageCount(string pdfPath)
    {
        using var process = Process.Start(new ProcessStartInfo("pdfinfo", $"\"{pdfPath}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var pages = process.StandardOutput.ReadToEnd().Split('\n').FirstOrDefault(line => line.StartsWith("Pages:"));
        process.WaitForExit();
        return pages?.Substring("Pages:".Length).Trim() ?? string.Empty;
    }
}
