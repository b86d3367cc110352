namespace DBModel.DTO;

/// <summary>
/// Result of a hardware command.
/// </summary>
public class HardwareResponseDTO
{
    public string CorrelationId { get; set; }

    public bool Success { get; set; }

    public string? Error { get; set; }
}
