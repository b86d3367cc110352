using System.Threading.Tasks;

namespace HardwareShared;

/// <summary>
/// No-op implementation of <see cref="IEscPosRenderer"/>. PDF to ESC/POS rendering is not
/// available here, so the result is always null.
/// </summary>
public class EscPosRenderer : IEscPosRenderer
{
    public Task<byte[]> RenderPdfToEscPosAsync(string pdfPath, decimal paperWidthInch)
    {
        // Callers must handle null; the task is already completed and no rendering happens.
        return Task.FromResult<byte[]>(null);
    }
}
