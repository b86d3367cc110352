/*
 * Stages of the self-update flow, from idle through installing or failure.
 */
namespace HardwareShared.Updates
{
    public enum AppUpdateState
    {
        Idle,
        Available,
        Downloading,
        Verifying,
        Installing,
        Failed
    }
}
