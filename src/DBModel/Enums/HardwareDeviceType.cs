/*
 * Device kinds that HardwareDriverResolver can pick a driver for.
 */
namespace DBModel.Enums;

public enum HardwareDeviceType
{
    CashDrawer
}
