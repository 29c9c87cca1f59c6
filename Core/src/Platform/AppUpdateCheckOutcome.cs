/*
 * Possible results of an update check, including unsupported platforms and failures.
 */
namespace Core.Platform;

public enum AppUpdateCheckOutcome
{
    Unsupported,
    Current,
    UpdateAvailable,
    Failed
}
