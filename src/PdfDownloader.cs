using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ShareLibrary;

namespace HardwareShared;

/// <summary>
/// Lightweight PDF helpers: HTTP download and temp-file storage.
/// </summary>
public static class PdfDownloader
{
    /// <summary>
    /// Downloads a PDF from URL into the LocalAppData/TempPrint_HardwareHub folder and returns
    /// the absolute path. Returns null on empty url / empty body.
    /// </summary>
    public static async Task<string> DownloadAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // A new client per call, disposed on return; the 60 s timeout caps the whole download.
        using var http = new HttpClient(Helper.CreateHttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        // A non-success status throws HttpRequestException; only an empty body returns null.
        var bytes = await http.GetByteArrayAsync(url);
        if (bytes == null || bytes.Length == 0) return null;

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TempPrint_HardwareHub");
        Directory.CreateDirectory(dir);

        return await WriteTempAsync(bytes);
    }

    /// <summary>Writes raw PDF bytes into the temp folder and returns the absolute path.</summary>
    public static async Task<string> WriteTempAsync(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TempPrint_HardwareHub");
        Directory.CreateDirectory(dir);

        // A GUID name keeps concurrent jobs from colliding. The caller owns the returned file;
        // nothing here deletes it.
        var path = Path.Combine(dir, $"{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }
}
