using System.Collections.Generic;
using System.Drawing.Printing;
using System.Threading.Tasks;

namespace HardwareShared;

/// <summary>
/// Windows discovery: enumerates installed Windows printers via System.Drawing.Printing.
/// </summary>
public static class HardwareDiscovery
{
    public static async Task<List<PrinterDeviceInfo>> GetInstalledDevicesAsync()
    {
        var list = new List<PrinterDeviceInfo>();
        try
        {
            // Name and path are both the printer name, matching the unencoded Windows format.
            foreach (string printerName in PrinterSettings.InstalledPrinters)
                list.Add(new PrinterDeviceInfo(printerName, printerName));
        }
        catch { /* Print spooler may be unavailable */ }
        // Runs synchronously; on a spooler failure the list is empty or holds the printers read
        // before the failure, never null.
        return await Task.FromResult(list);
    }
}
