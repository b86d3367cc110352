namespace DBModel;

/// <summary>
/// A configured hardware device; ConnectionPath is its printer path (see AndroidPrinterPath).
/// </summary>
public class HardwareDeviceDTO
{
    public string ConnectionPath { get; set; }
}
