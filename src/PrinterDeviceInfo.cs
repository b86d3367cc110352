namespace HardwareShared;

/// <summary>
/// Printer found during discovery: display name + path used to reach it.
/// </summary>
public class PrinterDeviceInfo
{
    public string Name { get; set; }

    public string Path { get; set; }

    /// <summary>
    /// Leaves Name and Path null until they are set.
    /// </summary>
    public PrinterDeviceInfo()
    {
    }

    public PrinterDeviceInfo(string name, string path)
    {
        Name = name;
        Path = path;
    }
}
