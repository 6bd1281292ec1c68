/*
 * The print loop behind Start printing. Every poll interval, while printers are shared, it takes
 * the cloud's waiting jobs one by one: downloads the PDF to a temporary file, prints it on the
 * job's printer (or the fallback printer when that one is not shared or installed), keeps a
 * completion receipt, reports the result once and records it in the history. A revoked session
 * ends the run with its RemoteApiException; other failures are logged and polling goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RemotePrint.Server.Infrastructure;
using RemotePrint.Server.Models;

namespace RemotePrint.Server.Services;

internal sealed class RemotePrintWorker
{
    private readonly string _serverId;
    private readonly string _password;
    private readonly string _deviceId;
    private readonly Func<IReadOnlyCollection<string>> _getSharedPrinters;
    private readonly RemoteApiClient _api;
    private readonly PrinterCatalog _printerCatalog;
    private readonly PdfPrintService _pdfPrintService;
    private readonly CompletionReceiptStore _receiptStore;
    private readonly AppLogger _logger;
    private readonly int _jobPollSeconds;
    private readonly Action<PrintJobHistoryEntry> _recordHistory;
    private readonly string _defaultPrinter;

    public RemotePrintWorker(string serverId, string password, string deviceId, Func<IReadOnlyCollection<string>> getSharedPrinters, RemoteApiClient api, PrinterCatalog printerCatalog, PdfPrintService pdfPrintService, CompletionReceiptStore receiptStore, AppLogger logger, int jobPollSeconds, Action<PrintJobHistoryEntry> recordHistory, string defaultPrinter)
    {
        _serverId = serverId;
        _password = password;
        _deviceId = deviceId;
        _getSharedPrinters = getSharedPrinters;
        _api = api;
        _printerCatalog = printerCatalog;
        _pdfPrintService = pdfPrintService;
        _receiptStore = receiptStore;
        _logger = logger;
        _jobPollSeconds = Math.Clamp(jobPollSeconds, 8, 3600);
        _recordHistory = recordHistory;
        _defaultPrinter = defaultPrinter;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _logger.Info($"Print worker started; polling every {_jobPollSeconds} seconds.");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var sharedPrinters = _getSharedPrinters();
                if (sharedPrinters.Count == 0) _logger.Warning("No printers are shared; waiting for a shared printer before asking for jobs.");
                else
                {
                    PrintJob? job;
                    while ((job = await _api.GetNextJobAsync(_serverId, _password, _deviceId, cancellationToken).ConfigureAwait(false)) is not null)
                        await ProcessJobAsync(job, sharedPrinters, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not RemoteApiException { Code: "SESSION_REVOKED" } && !cancellationToken.IsCancellationRequested)
            {
                _logger.Error("Print job poll failed: " + exception.Message);
            }
            await Task.Delay(TimeSpan.FromSeconds(_jobPollSeconds), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ProcessJobAsync(PrintJob job, IReadOnlyCollection<string> sharedPrinters, CancellationToken cancellationToken)
    {
        var requestedPrinter = job.PrinterName;
        job.PrinterName = ChoosePrinter(job.PrinterName, sharedPrinters);
        if (!string.Equals(requestedPrinter, job.PrinterName, StringComparison.OrdinalIgnoreCase))
            _logger.Warning($"Job {job.JobId}: printer '{requestedPrinter}' is not shared or installed; using '{job.PrinterName}'.");

        // A receipt means the job was printed before its report went through: report it, do not
        // print it again.
        var receipt = _receiptStore.Get(job.JobId);
        if (receipt is null)
        {
            _logger.Info($"Job {job.JobId}: downloading '{job.FileName}'.");
            var pdfPath = Path.Combine(Path.GetTempPath(), "remoteprint-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                await _api.DownloadJobFileAsync(_serverId, _password, _deviceId, job.JobId, pdfPath, cancellationToken).ConfigureAwait(false);
                _logger.Info($"Job {job.JobId}: printing on '{job.PrinterName}'.");
                try
                {
                    var pages = await Task.Run(() => _pdfPrintService.Print(pdfPath, job), cancellationToken).ConfigureAwait(false);
                    receipt = new CompletionReceipt { JobId = job.JobId, Success = true, Pages = pages };
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    receipt = new CompletionReceipt { JobId = job.JobId, Success = false, Error = exception.Message };
                }
                _receiptStore.Save(receipt);
                _recordHistory(new PrintJobHistoryEntry { Time = DateTimeOffset.Now, Status = receipt.Success ? "completed" : "failed", Printer = job.PrinterName, Document = job.FileName, Pages = receipt.Pages, Error = receipt.Error });
            }
            finally
            {
                if (File.Exists(pdfPath)) File.Delete(pdfPath);
            }
        }

        await _api.CompleteJobAsync(_serverId, _password, _deviceId, job.JobId, receipt.Success, receipt.Pages, receipt.Error, cancellationToken).ConfigureAwait(false);
        _receiptStore.Remove(job.JobId);
        _logger.Data("print job", receipt.Success ? "completed" : "failed", new Dictionary<string, string?>
        {
            ["job"] = job.JobId,
            ["printer"] = job.PrinterName,
            ["document"] = job.FileName,
            ["pages"] = receipt.Pages.ToString(),
            ["error"] = receipt.Error
        });
    }

    /// <summary>
    /// The job's printer when it is shared and installed; else the fallback printer, which is the
    /// configured one when installed, or the system default.
    /// </summary>
    private string ChoosePrinter(string requested, IReadOnlyCollection<string> sharedPrinters)
    {
        var installed = _printerCatalog.GetInstalledPrinters();
        bool IsInstalled(string name) => installed.Any(printer => string.Equals(printer.Name, name, StringComparison.OrdinalIgnoreCase));
        if (sharedPrinters.Contains(requested, StringComparer.OrdinalIgnoreCase) && IsInstalled(requested)) return requested;
        if (!string.IsNullOrWhiteSpace(_defaultPrinter) && IsInstalled(_defaultPrinter)) return _defaultPrinter;
        return installed.FirstOrDefault(printer => printer.IsDefault)?.Name ?? requested;
    }
}
