using System;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareShared.Updates
{
    /// <summary>
    /// Self-update: periodic check against the update server, then download, verify and install.
    /// </summary>
    public interface IAppUpdateService
    {
        AppUpdateState State { get; }
        DBModel.DTO.AppUpdateManifestDTO? Available { get; }
        double DownloadProgress { get; }
        string? LastError { get; }
        bool NeedsInstallPermission { get; }
        bool InstallNotCompleted { get; }

        event Action? Changed;

        void EnsureStarted();
        Task CheckNowAsync(CancellationToken ct = default);
        Task DownloadAndInstallAsync(CancellationToken ct = default);
    }
}
