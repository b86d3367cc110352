using System;
using System.Text;

namespace HardwareShared;

/// <summary>
/// Encoding de path cua printer de route sang dung duong ket noi tren Android.
/// Path duoc luu trong DB (printer.printer_path) va local-printers.json.
///
/// Format:
///   Bluetooth : "BT|<mac>|<name>"          vd: "BT|AA:BB:CC:DD:EE:FF|Xprinter"
///   USB       : "USB|<vid>:<pid>|<name>"   vd: "USB|1659:8965|CSN-A46"
///   Network   : "NET|<ip>:<port>|<name>"   vd: "NET|192.168.1.100:9100|Reception"
///   Win       : ten printer            (chua qua encode, dung PrintService thang)
/// </summary>
public static class AndroidPrinterPath
{
    /// <summary>
    /// A name containing '|' does not affect parsing, since readers only take the part at index 1.
    /// </summary>
    public const char Separator = '|';

    public const int DefaultRawPort = 9100;

    public static string FormatBluetooth(string mac, string name)
        => $"BT{Separator}{mac}{Separator}{name}";

    public static string FormatUsb(int vendorId, int productId, string name)
        => $"USB{Separator}{vendorId}:{productId}{Separator}{name}";

    public static string FormatNetwork(string ip, int port, string name)
        => $"NET{Separator}{ip}:{port}{Separator}{name}";

    /// <summary>
    /// Parse printer_path va tra kind + thanh phan.
    /// Khong phai formatted → tra Kind = Unknown.
    /// </summary>
    public static PrinterTransportKind GetKind(string printerPath)
    {
        if (string.IsNullOrEmpty(printerPath))
            return PrinterTransportKind.Unknown;
        // Prefix match is case-sensitive, so "bt|..." and plain Windows printer names return
        // Unknown.
        if (printerPath.StartsWith("BT|"))
            return PrinterTransportKind.Bluetooth;
        if (printerPath.StartsWith("USB|"))
            return PrinterTransportKind.Usb;
        if (printerPath.StartsWith("NET|"))
            return PrinterTransportKind.Network;
        return PrinterTransportKind.Unknown;
    }

    /// <summary>
    /// Index 1 always exists after the "BT|" prefix matched; a bare "BT|" gives an empty MAC, not
    /// null.
    /// </summary>
    public static string? GetBluetoothMac(string printerPath)
        => GetKind(printerPath) == PrinterTransportKind.Bluetooth
            ? Split(printerPath)[1]
            : null;

    public static (int Vid, int Pid)? GetUsbIds(string printerPath)
    {
        if (GetKind(printerPath) != PrinterTransportKind.Usb)
            return null;
        // A missing or non-numeric id returns null, e.g. "USB|1659|x" splits into one part.
        var parts = Split(printerPath)[1].Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], out var vid) && int.TryParse(parts[1], out var pid)
            ? (vid, pid)
            : null;
    }

    public static (string Ip, int Port)? GetNetworkEndpoint(string printerPath)
    {
        if (GetKind(printerPath) != PrinterTransportKind.Network)
            return null;
        // An IPv6 address has several colons, fails the two-part check and returns null. Port is
        // not range-checked: "NET|host:99999|x" parses.
        var parts = Split(printerPath)[1].Split(':');
        return parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && int.TryParse(parts[1], out var port)
            ? (parts[0], port)
            : null;
    }

    /// <summary>
    /// Empty for null or empty input; the getters only call this after GetKind matched a prefix.
    /// </summary>
    private static string[] Split(string printerPath)
        => string.IsNullOrEmpty(printerPath)
            ? Array.Empty<string>()
            : printerPath.Split(Separator);
}
