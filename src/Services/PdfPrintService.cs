/*
 * Renders a PDF's pages through PDFium into bitmaps and draws them on Windows print pages, taking
 * the page selection, pages-per-sheet layout, paper size, orientation, duplex and copy count from
 * a PrintJob. Every public entry point loads the document under one shared lock, checks the page
 * count and closes the document in a finally block. Print builds one PrintDocument per copy. Two
 * event handlers share a sheet counter: the QueryPageSettings handler picks the orientation for
 * the coming sheet, and the PrintPage handler draws that sheet's pages into a grid of cells. The
 * page totals returned equal the selected page count times the clamped copy count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using PDFiumCore;
using RemotePrint.Server.Models;

namespace RemotePrint.Server.Services;

internal sealed class PdfPrintService
{
    /// <summary>
    /// Target render resolution; PDF sizes are in points of 1/72 inch, so each point becomes 240/72
    /// ≈ 3.33 pixels before any capping.
    /// </summary>
    private const int RenderDpi = 240;
    /// <summary>
    /// Upper bound on the pixels of one rendered page; RenderPage lowers the scale for pages that
    /// would exceed it.
    /// </summary>
    private const long MaximumRenderedPixels = 36_000_000;
    private const int BitmapFormatBgra = 4;
    private const int RenderAnnotations = 1;

    /// <summary>
    /// Serializes all PDFium calls made through this instance; every public method holds it for the
    /// whole time a document is open.
    /// </summary>
    private readonly object _pdfiumLock = new();

    public PdfPrintService()
    {
        // Initializes PDFium once per instance; the static Shutdown releases it and must not run
        // while any instance is still in use.
        fpdfview.FPDF_InitLibrary();
    }

    /// <summary>
    /// Gets the raw page count without applying any page selection or copies.
    /// </summary>
    public int GetPageCount(string pdfPath)
    {
        lock (_pdfiumLock)
        {
            FpdfDocumentT? document = fpdfview.FPDF_LoadDocument(pdfPath, null);

            if (document is null)
            {
                throw new InvalidDataException("PDFium could not open the print document.");
            }

            try
            {
                int pageCount = fpdfview.FPDF_GetPageCount(document);
                // Rejects empty documents and those over 2,000 pages before any page selection is
                // parsed.
                if (pageCount <= 0 || pageCount > 2000)
                {
                    throw new InvalidDataException("The PDF page count is invalid or exceeds the 2,000-page limit.");
                }

                return pageCount;
            }
            finally
            {
                fpdfview.FPDF_CloseDocument(document);
            }
        }
    }

    /// <summary>
    /// Returns the number of selected pages multiplied by the number of copies.
    /// </summary>
    public int GetPrintablePageCount(string pdfPath, PrintJob job)
    {
        lock (_pdfiumLock)
        {
            FpdfDocumentT? document = fpdfview.FPDF_LoadDocument(pdfPath, null);

            if (document is null)
            {
                throw new InvalidDataException("PDFium could not open the print document.");
            }

            try
            {
                int pageCount = fpdfview.FPDF_GetPageCount(document);
                if (pageCount <= 0 || pageCount > 2000)
                {
                    throw new InvalidDataException("The PDF page count is invalid or exceeds the 2,000-page limit.");
                }

                // Copies are clamped to 1..5, the same clamp Print uses, so this count matches
                // what Print returns; for example, 3 selected pages with Copies = 8 gives 15.
                return ParseSelectedPages(pageCount, job).Count * Math.Clamp(job.Copies, 1, 5);
            }
            finally
            {
                fpdfview.FPDF_CloseDocument(document);
            }
        }
    }

    /// <summary>
    /// Renders page 1 into a 400×500 offscreen bitmap and discards it; success is simply the
    /// absence of an exception.
    /// </summary>
    internal void RenderFirstPageForSelfTest(string pdfPath)
    {
        lock (_pdfiumLock)
        {
            FpdfDocumentT? document = fpdfview.FPDF_LoadDocument(pdfPath, null);
            if (document is null)
            {
                throw new InvalidDataException("PDFium could not reopen the smoke-test document.");
            }

            try
            {
                FpdfPageT? page = fpdfview.FPDF_LoadPage(document, 0);
                if (page is null)
                {
                    throw new InvalidDataException("PDFium could not load the smoke-test page.");
                }

                try
                {
                    (double width, double height) = GetPageDimensions(document, 0);
                    using Bitmap image = new(400, 500);
                    using Graphics graphics = Graphics.FromImage(image);
                    graphics.Clear(Color.White);
                    RenderPage(page, width, height, graphics, new Rectangle(0, 0, 400, 500));
                }
                finally
                {
                    fpdfview.FPDF_ClosePage(page);
                }
            }
            finally
            {
                fpdfview.FPDF_CloseDocument(document);
            }
        }
    }

    /// <summary>
    /// Prints every copy as a separate spool job and returns the selected pages times the clamped
    /// copies; it throws when the printer is missing, duplex or paper size is unsupported, or a
    /// copy ends short of its sheets.
    /// </summary>
    public int Print(string pdfPath, PrintJob job)
    {
        lock (_pdfiumLock)
        {
            FpdfDocumentT? document = fpdfview.FPDF_LoadDocument(pdfPath, null);
            if (document is null)
            {
                throw new InvalidDataException("PDFium could not open the print document.");
            }

            try
            {
                int pageCount = fpdfview.FPDF_GetPageCount(document);
                if (pageCount <= 0 || pageCount > 2000)
                {
                    throw new InvalidDataException("The PDF page count is invalid or exceeds the 2,000-page limit.");
                }

                // IsValid is false when the named printer cannot be found, so the job fails before
                // anything is spooled.
                PrinterSettings printerSettings = new() { PrinterName = job.PrinterName };
                if (!printerSettings.IsValid)
                {
                    throw new InvalidOperationException($"Printer '{job.PrinterName}' is not installed or available.");
                }

                ApplyDuplex(printerSettings, job);
                // A null result leaves the printer's default paper in place.
                PaperSize? paperSize = FindPaperSize(printerSettings, job.PaperSize);

                List<int> selectedPages = ParseSelectedPages(pageCount, job);
                int pagesPerSheet = GetPagesPerSheet(job.PagesPerSheet);
                // Ceiling division: 7 selected pages at 4 per sheet gives (7 + 3) / 4 = 2 sheets.
                int sheetCount = (selectedPages.Count + pagesPerSheet - 1) / pagesPerSheet;
                // Shared by both handlers below through the closure; it picks the sheet being set
                // up or drawn and is reset after each copy.
                int nextSheetIndex = 0;
                string jobName = BuildJobName(job);

                for (int copy = 0; copy < Math.Clamp(job.Copies, 1, 5); copy++)
                {
                    using PrintDocument printDocument = new();
                    // From the second copy on, the job name gets a copy suffix, so each copy shows
                    // as its own entry in the spooler.
                    printDocument.DocumentName = copy == 0 ? jobName : $"{jobName} (copy {copy + 1})";
                    printDocument.PrinterSettings = printerSettings;
                    // Margins are in hundredths of an inch, so 25 is a quarter inch; with
                    // OriginAtMargins off, drawing positions come from MarginBounds.
                    printDocument.OriginAtMargins = false;
                    printDocument.DefaultPageSettings.Margins = new Margins(25, 25, 25, 25);
                    printDocument.DefaultPageSettings.Color = true;

                    if (paperSize is not null)
                    {
                        printDocument.DefaultPageSettings.PaperSize = paperSize;
                    }

                    // Runs before each page; it bases orientation on the first PDF page of the
                    // coming sheet, and falls back to PDF page 1 when that sheet is past the
                    // selection.
                    printDocument.QueryPageSettings += (_, args) =>
                    {
                        int firstPageIndex = nextSheetIndex * pagesPerSheet;
                        int pageIndexForPrinter = firstPageIndex < selectedPages.Count
                            ? selectedPages[firstPageIndex] - 1
                            : 0;
                        (double width, double height) = GetPageDimensions(document, pageIndexForPrinter);
                        args.PageSettings.Landscape = GetLandscape(job.Orientation, width, height);

                        if (paperSize is not null)
                        {
                            args.PageSettings.PaperSize = paperSize;
                        }
                    };

                    // Draws one sheet per event and advances nextSheetIndex; HasMorePages stays
                    // true until every sheet has been drawn.
                    printDocument.PrintPage += (_, args) =>
                    {
                        // Guards against a further call after the last sheet, so no blank page is
                        // drawn.
                        if (nextSheetIndex >= sheetCount)
                        {
                            args.HasMorePages = false;
                            return;
                        }

                        Graphics graphics = args.Graphics
                            ?? throw new InvalidOperationException("The Windows print system did not provide a page graphics context.");

                        (int columns, int rows) = GetNupGrid(pagesPerSheet);
                        // Integer division splits the margin area evenly; for example, 2 columns
                        // over 780 units gives cells 390 wide.
                        int cellWidth = args.MarginBounds.Width / columns;
                        int cellHeight = args.MarginBounds.Height / rows;

                        // Fills cells row by row, left to right; on the last sheet the loop stops
                        // early when the selection runs out, leaving later cells blank.
                        for (int sheetPosition = 0; sheetPosition < pagesPerSheet; sheetPosition++)
                        {
                            int selectedPageIndex = nextSheetIndex * pagesPerSheet + sheetPosition;
                            if (selectedPageIndex >= selectedPages.Count)
                            {
                                break;
                            }

                            // Selected pages are 1-based, while PDFium page indexes are 0-based.
                            int pdfPageIndex = selectedPages[selectedPageIndex] - 1;
                            FpdfPageT? page = fpdfview.FPDF_LoadPage(document, pdfPageIndex);
                            if (page is null)
                            {
                                throw new InvalidDataException($"PDFium could not load page {pdfPageIndex + 1}.");
                            }

                            try
                            {
                                (double pageWidth, double pageHeight) = GetPageDimensions(document, pdfPageIndex);
                                int column = sheetPosition % columns;
                                int row = sheetPosition / columns;
                                Rectangle cellBounds = new(
                                    args.MarginBounds.Left + column * cellWidth,
                                    args.MarginBounds.Top + row * cellHeight,
                                    cellWidth,
                                    cellHeight);

                                RenderPage(page, pageWidth, pageHeight, graphics, cellBounds);
                            }
                            finally
                            {
                                fpdfview.FPDF_ClosePage(page);
                            }
                        }

                        // Advancing here lets the next QueryPageSettings call look at the
                        // following sheet.
                        nextSheetIndex++;
                        args.HasMorePages = nextSheetIndex < sheetCount;
                    };

                    printDocument.Print();
                    // A print that ends early, with the handler called fewer times than there are
                    // sheets, is turned into an exception naming the copy.
                    if (nextSheetIndex != sheetCount)
                    {
                        throw new InvalidOperationException($"The printer accepted {nextSheetIndex} of {sheetCount} sheets for copy {copy + 1}.");
                    }

                    // The next copy's PrintDocument starts again from sheet 0.
                    nextSheetIndex = 0;
                }

                return selectedPages.Count * Math.Clamp(job.Copies, 1, 5);
            }
            finally
            {
                fpdfview.FPDF_CloseDocument(document);
            }
        }
    }

    /// <summary>
    /// Releases PDFium for the whole process; call it only after no instance is printing or
    /// rendering.
    /// </summary>
    public static void Shutdown()
    {
        fpdfview.FPDF_DestroyLibrary();
    }

    private static List<int> ParseSelectedPages(int pageCount, PrintJob job)
    {
        // A null or unknown mode prints all pages; ODD and EVEN count 1-based, so on 5 pages ODD
        // gives 1,3,5 and EVEN gives 2,4.
        string mode = (job.PagesMode ?? "ALL").Trim().ToUpperInvariant();

        return mode switch
        {
            "ODD" => Enumerable.Range(1, pageCount).Where(page => page % 2 == 1).ToList(),
            "EVEN" => Enumerable.Range(1, pageCount).Where(page => page % 2 == 0).ToList(),
            "CUSTOM" => ParseCustomPages(pageCount, job.CustomPages),
            _ => Enumerable.Range(1, pageCount).ToList()
        };
    }

    /// <summary>
    /// Returns the pages ascending with duplicates removed; for example, "5-8,1,3,3" on a 6-page
    /// PDF gives 1,3,5,6.
    /// </summary>
    private static List<int> ParseCustomPages(int pageCount, string? customPages)
    {
        if (string.IsNullOrWhiteSpace(customPages))
        {
            throw new InvalidOperationException("Custom pages are empty. Example: 1,3,5-8");
        }

        SortedSet<int> values = new();

        foreach (string token in customPages.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            // Any token containing a dash is read as a range, so "-3" splits into an empty start,
            // fails to parse and throws.
            if (token.Contains('-'))
            {
                string[] range = token.Split('-', 2);
                if (!int.TryParse(range[0].Trim(), out int start) ||
                    !int.TryParse(range[1].Trim(), out int end) ||
                    start < 1 ||
                    end < start)
                {
                    throw new InvalidOperationException("Invalid custom pages. Use: 1,3,5 or 1-5 or 1,3,5-8");
                }

                // Range ends past the document are clipped, while a single page past the document
                // throws; a range starting beyond the last page adds nothing.
                int last = Math.Min(end, pageCount);
                for (int page = start; page <= last; page++)
                {
                    values.Add(page);
                }
            }
            else if (int.TryParse(token, out int page) && page >= 1 && page <= pageCount)
            {
                values.Add(page);
            }
            else
            {
                throw new InvalidOperationException("Invalid custom pages. Use: 1,3,5 or 1-5 or 1,3,5-8");
            }
        }

        // Reached when every token was a range lying wholly past the last page, for example "9-12"
        // on a 6-page PDF.
        if (values.Count == 0)
        {
            throw new InvalidOperationException($"No valid custom pages found. PDF has {pageCount} page(s).");
        }

        return values.ToList();
    }

    private static int GetPagesPerSheet(int requested)
    {
        // Unsupported counts such as 3 or 8 fall back to one page per sheet.
        return requested is 1 or 2 or 4 or 6 or 9 or 16 ? requested : 1;
    }

    /// <summary>
    /// Returns columns then rows; 2 pages stack vertically in one column, and 6 pages use 2 columns
    /// by 3 rows.
    /// </summary>
    private static (int Columns, int Rows) GetNupGrid(int count)
    {
        return count switch
        {
            2 => (1, 2),
            4 => (2, 2),
            6 => (2, 3),
            9 => (3, 3),
            16 => (4, 4),
            _ => (1, 1)
        };
    }

    private static void ApplyDuplex(PrinterSettings settings, PrintJob job)
    {
        string duplex = (job.Duplex ?? "SIMPLEX").Trim().ToUpperInvariant();
        // TwoSided = true overrides whatever the Duplex text says.
        if (job.TwoSided == true)
        {
            duplex = "BOTH";
        }

        bool twoSided = duplex is "BOTH" or "DUPLEX" or "TWO_SIDED" or "DOUBLE_SIDED";
        if (twoSided)
        {
            if (!settings.CanDuplex)
            {
                throw new InvalidOperationException($"Printer '{settings.PrinterName}' does not support duplex printing.");
            }

            string mode = (job.DuplexMode ?? "LONG_EDGE").Trim().ToUpperInvariant();
            // Only the short-edge spellings select Duplex.Horizontal (short-edge binding); a null or
            // any other mode selects Duplex.Vertical (long-edge binding).
            settings.Duplex = mode is "SHORT_EDGE" or "SHORT" or "SHORTEDGE"
                ? Duplex.Horizontal
                : Duplex.Vertical;
        }
        else
        {
            settings.Duplex = Duplex.Simplex;
        }
    }

    private static PaperSize? FindPaperSize(PrinterSettings settings, string? requestedSize)
    {
        // A null size means A4; names outside the switch map to PaperKind.Custom.
        string normalized = (requestedSize ?? "A4").Trim().ToUpperInvariant();
        PaperKind desired = normalized switch
        {
            "A4" => PaperKind.A4,
            "LETTER" => PaperKind.Letter,
            "LEGAL" => PaperKind.Legal,
            "A3" => PaperKind.A3,
            "A5" => PaperKind.A5,
            "B4" => PaperKind.B4,
            "B5" => PaperKind.B5,
            _ => PaperKind.Custom
        };

        // Returns the first printer paper whose standard kind matches or whose name equals the
        // normalized text ignoring case, so an unlisted name can still match the printer's own
        // paper name.
        foreach (PaperSize paperSize in settings.PaperSizes)
        {
            if ((desired != PaperKind.Custom && paperSize.Kind == desired) || paperSize.PaperName.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return paperSize;
            }
        }

        // Only an unmatched unknown size returns null and keeps the printer's default paper; an
        // unmatched standard size throws.
        return desired == PaperKind.Custom ? null : throw new InvalidOperationException($"Printer '{settings.PrinterName}' does not support the requested {normalized} paper size.");
    }

    private static bool GetLandscape(string? orientation, double width, double height)
    {
        // AUTO, null and any other value pick landscape only when the PDF page is wider than tall;
        // a square page stays portrait.
        return (orientation ?? "AUTO").Trim().ToUpperInvariant() switch
        {
            "LANDSCAPE" => true,
            "PORTRAIT" => false,
            _ => width > height
        };
    }

    /// <summary>
    /// Returns the page size in PDF points and throws when PDFium reports failure or a non-positive
    /// side.
    /// </summary>
    private static (double Width, double Height) GetPageDimensions(FpdfDocumentT document, int pageIndex)
    {
        double width = 0;
        double height = 0;
        if (fpdfview.FPDF_GetPageSizeByIndex(document, pageIndex, ref width, ref height) == 0 || width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"PDFium could not read the dimensions for page {pageIndex + 1}.");
        }

        return (width, height);
    }

    private static void RenderPage(FpdfPageT page, double pageWidth, double pageHeight, Graphics graphics, Rectangle bounds)
    {
        // Example: a 595×842-point page at 240/72 gives about 5.6 million pixels, under the cap; a
        // 2000×3000-point page would give about 66.7 million pixels.
        double scale = RenderDpi / 72d;
        double estimatedPixels = pageWidth * scale * pageHeight * scale;
        if (estimatedPixels > MaximumRenderedPixels)
        {
            // Shrinks both sides by the square root of the ratio, so the area lands on the cap;
            // the 2000×3000 page drops to scale ≈ 2.449, giving 4899×7349 pixels.
            scale *= Math.Sqrt(MaximumRenderedPixels / estimatedPixels);
        }

        // Ceiling and the minimum of 1 keep every bitmap at least one pixel in each direction.
        int renderedWidth = Math.Max(1, (int)Math.Ceiling(pageWidth * scale));
        int renderedHeight = Math.Max(1, (int)Math.Ceiling(pageHeight * scale));

        FpdfBitmapT? bitmap = fpdfview.FPDFBitmapCreateEx(renderedWidth, renderedHeight, BitmapFormatBgra, IntPtr.Zero, 0);
        if (bitmap is null)
        {
            throw new InvalidOperationException("PDFium could not allocate a bitmap for the print page.");
        }

        try
        {
            // Fills the whole bitmap before rendering, so areas the page leaves unpainted have a
            // set background.
            fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, renderedWidth, renderedHeight, 0xFFFFFFFF);

            using FS_MATRIX_ matrix = new()
            {
                A = (float)scale,
                B = 0,
                C = 0,
                D = (float)scale,
                E = 0,
                F = 0
            };
            using FS_RECTF_ clip = new()
            {
                Left = 0,
                Right = renderedWidth,
                Bottom = renderedHeight,
                Top = 0
            };

            fpdfview.FPDF_RenderPageBitmapWithMatrix(
                bitmap,
                page,
                matrix,
                clip,
                RenderAnnotations);

            IntPtr buffer = fpdfview.FPDFBitmapGetBuffer(bitmap);
            int stride = fpdfview.FPDFBitmapGetStride(bitmap);
            // The stride must hold at least 4 bytes per pixel for the 32-bit Bitmap built on this
            // buffer below.
            if (buffer == IntPtr.Zero || stride < renderedWidth * 4)
            {
                throw new InvalidOperationException("PDFium returned an invalid rendered page buffer.");
            }

            using Bitmap renderedPage = new(renderedWidth, renderedHeight, stride, PixelFormat.Format32bppArgb, buffer);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            // The wrapping Bitmap is built over PDFium's buffer, and its using scope ends before
            // the finally below destroys that buffer.
            graphics.DrawImage(renderedPage, FitToBounds(renderedWidth, renderedHeight, bounds));
        }
        finally
        {
            fpdfview.FPDFBitmapDestroy(bitmap);
        }
    }

    /// <summary>
    /// Scales the image uniformly to fit the cell and centres it.
    /// </summary>
    private static Rectangle FitToBounds(int imageWidth, int imageHeight, Rectangle bounds)
    {
        // Example: a 1983×2807 image in a 500×400 cell gives fit = min(0.252, 0.1425) = 0.1425, so
        // 283×400, offset (500 − 283) / 2 = 108 from the left.
        double fit = Math.Min(
            (double)bounds.Width / imageWidth,
            (double)bounds.Height / imageHeight);
        int width = Math.Max(1, (int)Math.Round(imageWidth * fit));
        int height = Math.Max(1, (int)Math.Round(imageHeight * fit));

        return new Rectangle(
            bounds.Left + (bounds.Width - width) / 2,
            bounds.Top + (bounds.Height - height) / 2,
            width,
            height);
    }

    private static string BuildJobName(PrintJob job)
    {
        // Only the file-name part of job.FileName is kept; when it is blank, the job id stands in
        // its place.
        string fileName = Path.GetFileName(job.FileName);
        return $"RemotePrint {job.JobId} - {(string.IsNullOrWhiteSpace(fileName) ? job.JobId : fileName)}";
    }
}
