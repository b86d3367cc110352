using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace HardwareShared;

/// <summary>
/// Shared mechanism de central Server gui "patch" xuong client yeu cau dong app.
/// Khi user dong SETTINGS > Shutdown Server → DbQueueService gui /system/shutdown
/// xuong qua DeviceRestClient.RequestShutdownAsync → set AppShutdown.Request() →
/// Application.Quit ngay, sau 2s grace period force kill process.
///
/// 2s grace ton tai vi Application.Quit() chi post exit signal vao main thread loop,
/// can them chut time cho no thuc su thoat. Force kill la safety net khi Quit() bi stuck.
/// </summary>
public static class AppShutdown
{
    private static int _requested;
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(2);

    public static void Request()
    {
        // Only the first call starts the kill timer and Quit; later calls return at once.
        if (Interlocked.Exchange(ref _requested, 1) == 1) return;

        // The timer starts before Quit, so the kill still happens if Quit blocks or throws.
        _ = Task.Run(async () =>
        {
            await Task.Delay(GracePeriod);
            // After GracePeriod (2 s) the process ends whether or not Quit finished.
            try { Process.GetCurrentProcess().Kill(); } catch { }
        });

        try { Microsoft.Maui.Controls.Application.Current?.Quit(); } catch { }
    }
}
