using System.Threading.Tasks;

namespace HardwareShared;

/// <summary>
/// Renders a PDF into an ESC/POS byte stream for a receipt printer of the given paper width.
/// </summary>
public interface IEscPosRenderer
{
    Task<byte[]> RenderPdfToEscPosAsync(string pdfPath, decimal paperWidthInch);
}
