using Core.Platform;

namespace Core.Services;

/// <summary>
/// What every runtime environment reads the same way: the process's operating system and the
/// AppImage it was started from (the AppImage runtime sets <c>APPIMAGE</c>).
/// </summary>
public abstract class RuntimeEnvironmentServiceBase : IRuntimeEnvironmentService
{
    /// <summary>Set to 1 or true to ask the app for reduced motion whatever the desktop says.</summary>
    public const string ReducedMotionEnvironmentVariable = "APP_REDUCED_MOTION";

    public abstract bool IsReducedMotionRequested { get; }

    public virtual bool IsLinux => OperatingSystem.IsLinux();

    public virtual string? AppImagePath =>
        Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } path ? path : null;

    public bool IsRunningFromAppImage => IsLinux && AppImagePath is not null;

    protected static bool AppReducedMotionOverrideRequested(Func<string, string?> getEnvironmentVariable) =>
        getEnvironmentVariable(ReducedMotionEnvironmentVariable)?.Trim().ToLowerInvariant() is "1" or "true";
}
