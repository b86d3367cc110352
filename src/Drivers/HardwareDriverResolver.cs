/*
 * Picks the driver for a device type from the injected set. If several drivers share a type, the
 * first in enumeration order wins; if none matches, the result is null.
 */
using System.Collections.Generic;
using System.Linq;
using DBModel.Enums;

namespace HardwareShared.Drivers
{
    public class HardwareDriverResolver
    {
        private readonly IEnumerable<IHardwareDeviceDriver> drivers;

        public HardwareDriverResolver(IEnumerable<IHardwareDeviceDriver> drivers) => this.drivers = drivers;

        public IHardwareDeviceDriver? Resolve(HardwareDeviceType type)
            => drivers.FirstOrDefault(d => d.DeviceType == type);
    }
}
