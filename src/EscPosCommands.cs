using System.IO;
using System.Text;

namespace HardwareShared;

/// <summary>
/// Helper sinh byte stream ESC/POS cho printer text/raw. Khong co emoji/CJK (dung ASCII only).
/// </summary>
public static class EscPosCommands
{
    /// <summary>Init printer + plain text + line feed + cut.</summary>
    public static byte[] BuildTextTicket(string text)
    {
        // Init comes first so earlier printer settings don't carry over; the cut comes last, after
        // the feed.
        using var ms = new MemoryStream();
        ms.Write([0x1B, 0x40], 0, 2);                       // ESC @ (init)
        // Non-ASCII characters become '?'; null text prints only the two blank lines.
        var content = Encoding.ASCII.GetBytes((text ?? "") + "\n\n");
        ms.Write(content, 0, content.Length);
        ms.Write([0x1B, 0x64, 0x03], 0, 3);                 // ESC d 3 (feed 3)
        ms.Write([0x1D, 0x56, 0x42, 0x00], 0, 4);           // GS V B 0 (cut)
        return ms.ToArray();
    }

    /// <summary>ESC p 0 50 250 = mo cash drawer pin 2.</summary>
    public static readonly byte[] DrawerOpen = [0x1B, 0x70, 0x00, 0x32, 0xFA];
}
