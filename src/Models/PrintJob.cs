/*
 * One print job as the cloud hands it out, with the options PdfPrintService applies.
 */
namespace RemotePrint.Server.Models;

internal sealed class PrintJob
{
    public string JobId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
    /// <summary>ALL, ODD, EVEN or CUSTOM.</summary>
    public string? PagesMode { get; set; }
    /// <summary>Pages for CUSTOM, such as "1,3,5-8".</summary>
    public string? CustomPages { get; set; }
    public int PagesPerSheet { get; set; } = 1;
    public string? Duplex { get; set; }
    public bool? TwoSided { get; set; }
    public string? DuplexMode { get; set; }
    public string? PaperSize { get; set; }
    public string? Orientation { get; set; }
}
