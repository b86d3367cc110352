/*
 * Actions a hardware command asks a device driver to perform.
 */
namespace DBModel.Enums;

public enum HardwareActionType
{
    Test,
    Status,
    Open
}
