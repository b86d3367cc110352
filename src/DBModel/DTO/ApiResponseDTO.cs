namespace DBModel.DTO;

/// <summary>
/// Envelope of an API answer: Result tells whether Data holds a value.
/// </summary>
public class ApiResponseDTO<T>
{
    public bool Result { get; set; }

    public T? Data { get; set; }
}
