using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ShareLibrary;

/// <summary>
/// HTTP helpers shared by the app's clients.
/// </summary>
public static class Helper
{
    /// <summary>
    /// Server certificate check for the app's own server; null keeps the default validation.
    /// </summary>
    public static Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool>? ServerCertificateCustomValidationCallback { get; set; }

    /// <summary>A handler that uses ServerCertificateCustomValidationCallback when it is set.</summary>
    public static HttpClientHandler CreateHttpClientHandler()
        => new HttpClientHandler { ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };
}
