using DBModel.Enums;

namespace DBModel.DTO;

/// <summary>
/// A command for a hardware device; the response carries the same CorrelationId.
/// </summary>
public class HardwareCommandDTO
{
    public string CorrelationId { get; set; }

    public HardwareActionType Action { get; set; }
}
