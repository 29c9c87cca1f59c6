using Avalonia.Controls;

namespace Core.Platform;

/// <summary>
/// Platform-specific behaviour required to position and fit the main window.
/// </summary>
public interface IMainWindowPlatform
{
    /// <summary>
    /// Lets callers check whether positioning applies here before calling RestorePosition.
    /// </summary>
    bool SupportsPosition { get; }
    void RestorePosition(Window window, int x, int y);
    void ClampToScreen(Window window);
    void AttachMenu(Window window);
}
