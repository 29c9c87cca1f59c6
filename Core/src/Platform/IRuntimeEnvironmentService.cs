/*
 * Reports runtime facts: reduced-motion request, Linux host, and nullable AppImage path.
 */
namespace Core.Platform;

public interface IRuntimeEnvironmentService
{
    bool IsReducedMotionRequested { get; }

    bool IsLinux { get; }

    bool IsRunningFromAppImage { get; }

    string? AppImagePath { get; }
}
