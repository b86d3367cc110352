using System;
using System.Threading;

namespace HardwareShared;

/// <summary>
/// State app o foreground/background + signal để hub biết khi nào phải refresh.
/// Set từ MainActivity.OnResume / OnPause.
/// Subscribe de biet khi app resume (vd re-scan discovery).
/// </summary>
public static class AppLifecycle
{
    /// <summary>
    /// Starts at 1 so the first MarkForeground does not raise Resumed.
    /// </summary>
    private static int foreground = 1;

    /// <summary>True khi Activity dang OnResume.</summary>
    public static bool IsForeground => Volatile.Read(ref foreground) == 1;

    /// <summary>Fires 1 lan moi lan app trai tu background len foreground.</summary>
    public static event Action? Resumed;

    public static void MarkForeground()
    {
        // Exchange lets only the 0 to 1 transition raise Resumed, even with concurrent calls.
        if (Interlocked.Exchange(ref foreground, 1) == 1)
            return; // da la foreground roi - skip
        // A throwing handler's exception is swallowed; handlers after it in the list do not run.
        try { Resumed?.Invoke(); } catch { }
    }

    public static void MarkBackground()
    {
        Interlocked.Exchange(ref foreground, 0);
    }
}
