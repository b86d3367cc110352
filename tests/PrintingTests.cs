/*
 * Checks printer-path round trips and rejection of malformed paths, CUPS discovery, and the exact
 * bytes of a plain text ticket.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HardwareShared.Tests;

public class PrintingTests
{
    [Fact]
    public void PrinterPathsRoundTripAndRejectMalformedInput()
    {
        var bt = AndroidPrinterPath.FormatBluetooth("AA:BB:CC:DD:EE:FF", "Xprinter");
        Assert.Equal(PrinterTransportKind.Bluetooth, AndroidPrinterPath.GetKind(bt));
        Assert.Equal("AA:BB:CC:DD:EE:FF", AndroidPrinterPath.GetBluetoothMac(bt));

        var usb = AndroidPrinterPath.FormatUsb(1659, 8965, "CSN-A46");
        Assert.Equal(PrinterTransportKind.Usb, AndroidPrinterPath.GetKind(usb));
        Assert.Equal((1659, 8965), AndroidPrinterPath.GetUsbIds(usb));

        var net = AndroidPrinterPath.FormatNetwork("10.0.0.5", 9100, "Reception");
        Assert.Equal(PrinterTransportKind.Network, AndroidPrinterPath.GetKind(net));
        Assert.Equal(("10.0.0.5", 9100), AndroidPrinterPath.GetNetworkEndpoint(net));

        Assert.Equal(PrinterTransportKind.Unknown, AndroidPrinterPath.GetKind("EPSON TM-T20"));
        // Kind detection is case-sensitive, so a lowercase "bt" prefix counts as Unknown.
        Assert.Equal(PrinterTransportKind.Unknown, AndroidPrinterPath.GetKind("bt|AA:BB:CC:DD:EE:FF|x"));
        // A USB path with a non-numeric second id is rejected as a whole.
        Assert.Null(AndroidPrinterPath.GetUsbIds("USB|1659|x"));
        // An IPv6 host in a network path is not accepted as an endpoint.
        Assert.Null(AndroidPrinterPath.GetNetworkEndpoint("NET|fe80::1:9100|x"));
    }

    [Fact]
    public async Task DiscoveryListsTheCupsQueue()
    {
        // tests/run.sh adds this queue to CUPS.
        var printers = await HardwareDiscovery.GetInstalledDevicesAsync();

        // The CUPS queue name serves as both the display name and the path.
        Assert.Contains(printers, p => p.Name == "TestPrinter" && p.Path == "TestPrinter");
    }

    [Fact]
    public void TextTicketIsInitTextFeedAndCut()
    {
        var bytes = EscPosCommands.BuildTextTicket("Total 5€");

        // The ticket starts with ESC @ to reset the printer. Then comes the text as ASCII, with
        // the euro sign replaced by '?', followed by two line feeds. ESC d 3 feeds three lines,
        // and GS V 66 0 feeds to the cutter and cuts.
        byte[] expected = [0x1B, 0x40, .. Encoding.ASCII.GetBytes("Total 5?\n\n"), 0x1B, 0x64, 0x03, 0x1D, 0x56, 0x42, 0x00];
        Assert.Equal(expected, bytes);
    }
}
