using System.Threading.Tasks;

namespace HardwareShared.Drivers
{
    /// <summary>
    /// Sends raw bytes to the device at a printer path; the caller of the library provides it.
    /// </summary>
    public interface IRawHardwareTransport
    {
        Task<bool> SendAsync(string connectionPath, byte[] data);
    }
}
