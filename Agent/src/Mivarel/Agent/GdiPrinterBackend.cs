using System.Drawing.Printing;
using Mivarel.Agent.Core;

namespace Mivarel.Agent;

/// <summary>Prints page images through System.Drawing on the installed printers.</summary>
internal sealed class GdiPrinterBackend : IPrinterBackend {
    public IReadOnlyList<PrinterInfo> List() {
        var system = new PrinterSettings().PrinterName;
        var list = new List<PrinterInfo>();
        foreach (string name in PrinterSettings.InstalledPrinters) {
            var resolution = new PrinterSettings { PrinterName = name }.DefaultPageSettings.PrinterResolution;
            list.Add(new PrinterInfo(name, name == system, resolution.X > 0 ? resolution.X : null));
        }
        return list;
    }

    /// <summary>Every page scaled to the job's size in millimetres, the job's copies, on its printer or the system default.</summary>
    public void Print(PrintJob job) {
        var settings = new PrinterSettings { Copies = (short)job.Copies };
        if (job.Printer is not null) {
            // Checked against the installed printers: setting an unknown name fails differently per platform.
            settings.PrinterName = PrinterSettings.InstalledPrinters.Cast<string>()
                .FirstOrDefault(n => string.Equals(n, job.Printer, StringComparison.OrdinalIgnoreCase))
                ?? throw new PrinterNotFoundException(job.Printer);
        }
        var pages = job.Pages.Select(p => Image.FromStream(new MemoryStream(p))).ToList();
        try {
            using var doc = new PrintDocument { PrinterSettings = settings, DocumentName = "tordaria label" };
            // PaperSize and Graphics' default unit are both hundredths of an inch.
            var width = (float)(job.WidthMm / 25.4 * 100);
            var height = (float)(job.HeightMm / 25.4 * 100);
            doc.DefaultPageSettings.PaperSize = new PaperSize("Label", (int)Math.Round(width), (int)Math.Round(height));
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            var next = 0;
            doc.PrintPage += (_, e) => {
                // The origin sits at the printable area's corner; shift back to the paper's.
                var hard = e.PageSettings;
                e.Graphics!.DrawImage(pages[next], -hard.HardMarginX, -hard.HardMarginY, width, height);
                e.HasMorePages = ++next < pages.Count;
            };
            doc.Print();
        } finally {
            pages.ForEach(p => p.Dispose());
        }
    }
}
