/*
 * Lists the installed printers, each with a flag for whether it is the default, sorted by name
 * ignoring case under the current culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace RemotePrint.Server.Services;

internal sealed class PrinterCatalog
{
    public IReadOnlyList<PrinterEntry> GetInstalledPrinters()
    {
        var printers = new List<PrinterEntry>();
        foreach (string printerName in PrinterSettings.InstalledPrinters)
        {
            // A separate PrinterSettings is set to each name, because IsDefaultPrinter answers for
            // the printer it is set to.
            PrinterSettings probe = new() { PrinterName = printerName };
            printers.Add(new PrinterEntry(printerName, probe.IsDefaultPrinter));
        }

        return printers.OrderBy(printer => printer.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}

internal sealed record PrinterEntry(string Name, bool IsDefault);
