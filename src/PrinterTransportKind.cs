namespace HardwareShared;

/// <summary>
/// Connection kind encoded in a printer path (see <see cref="AndroidPrinterPath"/>).
/// </summary>
public enum PrinterTransportKind
{
    Unknown,
    Bluetooth,
    Usb,
    Network
}
