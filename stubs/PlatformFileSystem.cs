// Stand-in for the MAUI platform's file system. A MAUI platform head registers its own IFileSystem;
// on plain net10.0 FileSystem.CacheDirectory throws NotImplementedInReferenceAssemblyException. This one
// keeps the cache under the temp folder. Compiled into the example and the tests, not into the library.
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace HardwareShared.Stubs;

public sealed class PlatformFileSystem : IFileSystem
{
    public string CacheDirectory => Path.Combine(Path.GetTempPath(), "HardwareShared-cache");

    public string AppDataDirectory => throw new NotSupportedException();

    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException();

    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();

    /// <summary>Hands an instance to FileSystem's internal SetCurrent, as a platform head does.</summary>
    public static void Install()
        => typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new PlatformFileSystem()]);
}
