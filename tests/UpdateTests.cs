/*
 * Runs AppUpdateService against LocalHttpServer, which serves a handwritten manifest at the check
 * endpoint and the package at the manifest's url. The check test compares local and offered
 * version codes. The download tests go through check, download, hash comparison and package
 * inspection, and each must end in Failed with its own error text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HardwareShared.Stubs;
using HardwareShared.Updates;
using Xunit;

namespace HardwareShared.Tests;

public class UpdateTests
{
    /// <summary>
    /// Builds the lower-case JSON of a successful ApiResponseDTO wrapping an AppUpdateManifestDTO;
    /// the doubled braces are literal braces in the interpolated string.
    /// </summary>
    static byte[] Manifest(int code, string url, string sha256, long size) => Encoding.UTF8.GetBytes(
        $"{{\"result\":true,\"data\":{{\"code\":{code},\"url\":\"{url}\",\"sha256\":\"{sha256}\",\"size\":{size}}}}}");

    [Fact]
    public async Task CheckOffersOnlyANewerCode()
    {
        using var server = new LocalHttpServer();
        server.Files["/api/Updates/CheckAsync"] = Manifest(8, "/hub-windows-8.zip", "ab", 10);

        using var newer = new AppUpdateService(new AppUpdateOptions("hub", 7, server.BaseUrl));
        await newer.CheckNowAsync();
        Assert.Equal(AppUpdateState.Available, newer.State);
        Assert.Equal(8, newer.Available!.Code);
        Assert.Equal("/hub-windows-8.zip", newer.Available.Url);

        // An offered code equal to the local code 8 leaves the state Idle and Available null, so
        // only a strictly higher code is offered.
        using var same = new AppUpdateService(new AppUpdateOptions("hub", 8, server.BaseUrl));
        await same.CheckNowAsync();
        Assert.Equal(AppUpdateState.Idle, same.State);
        Assert.Null(same.Available);
    }

    static async Task<AppUpdateService> DownloadAndInstall(string app, byte[] package, string sha256)
    {
        // The file system is registered first because the service saves downloads under the cache
        // directory.
        PlatformFileSystem.Install();
        using var server = new LocalHttpServer();
        server.Files["/api/Updates/CheckAsync"] = Manifest(9, $"/{app}-windows-9.zip", sha256, package.Length);
        server.Files[$"/{app}-windows-9.zip"] = package;
        // The local code 1 makes the offered code 9 newer. Each test passes its own app name, so
        // the cached app-9.zip files do not collide.
        var service = new AppUpdateService(new AppUpdateOptions(app, 1, server.BaseUrl));
        await service.CheckNowAsync();
        await service.DownloadAndInstallAsync();
        return service;
    }

    /// <summary>
    /// Writes a single-entry zip whose entry holds the text "content". The inner usings close the
    /// archive before ToArray, so the bytes form a complete archive.
    /// </summary>
    static byte[] Zip(string entryName)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            writer.Write("content");
        return ms.ToArray();
    }

    [Fact]
    public async Task HashMismatchFailsAndDeletesTheDownload()
    {
        // A 64-character hex digest that differs from the package's hash makes verification fail.
        using var service = await DownloadAndInstall("hub-bad", Zip("readme.txt"), new string('0', 64));

        Assert.Equal(AppUpdateState.Failed, service.State);
        Assert.Contains("integrity", service.LastError);
        // After the failure, the download must be gone from the cache's updates folder, where it
        // is named app-code.zip.
        Assert.False(File.Exists(Path.Combine(new PlatformFileSystem().CacheDirectory, "updates", "hub-bad-9.zip")));
    }

    [Fact]
    public async Task PackageWithoutTheRunningExecutableIsRefused()
    {
        // With a correct hash the package passes verification, so the failure can only come from
        // its contents, which are just readme.txt.
        var package = Zip("readme.txt");
        var sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();

        using var service = await DownloadAndInstall("hub-wrong", package, sha256);

        Assert.Equal(AppUpdateState.Failed, service.State);
        Assert.Contains("wrong package", service.LastError);
    }
}
