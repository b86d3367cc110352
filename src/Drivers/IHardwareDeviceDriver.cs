using System.Threading.Tasks;
using DBModel.DTO;
using DBModel.Enums;

namespace HardwareShared.Drivers
{
    /// <summary>
    /// Driver for one kind of hardware device; <see cref="HardwareDriverResolver"/> picks it by DeviceType.
    /// </summary>
    public interface IHardwareDeviceDriver
    {
        HardwareDeviceType DeviceType { get; }

        Task<HardwareResponseDTO> ExecuteAsync(DBModel.HardwareDeviceDTO device, HardwareCommandDTO cmd);
    }
}
