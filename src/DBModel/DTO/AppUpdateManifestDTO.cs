namespace DBModel.DTO;

/// <summary>
/// The newest package the update server offers: version code, download url, SHA-256 and size in bytes.
/// </summary>
public class AppUpdateManifestDTO
{
    public int Code { get; set; }

    public string Url { get; set; }

    public string Sha256 { get; set; }

    public long Size { get; set; }
}
