using Avalonia.Controls;
using Core.Platform;

namespace Platform.Desktop;

/// <summary>The main window under X11: placed and clamped like any desktop window, with the menu inside it.</summary>
internal sealed class X11MainWindowPlatform : IMainWindowPlatform
{
    private readonly DefaultMainWindowPlatform _default = new();

    public bool SupportsPosition => _default.SupportsPosition;

    public void RestorePosition(Window window, int x, int y) => _default.RestorePosition(window, x, y);

    public void ClampToScreen(Window window) => _default.ClampToScreen(window);

    public void AttachMenu(Window window) => _default.AttachMenu(window);
}

/// <summary>
/// The main window under Wayland, where the compositor alone places windows: a client can neither set
/// nor read its window's position, so positioning is not offered. The menu is drawn inside the window.
/// </summary>
internal sealed class WaylandMainWindowPlatform : IMainWindowPlatform
{
    private readonly DefaultMainWindowPlatform _default = new();

    public bool SupportsPosition => false;

    public void RestorePosition(Window window, int x, int y)
    {
    }

    public void ClampToScreen(Window window)
    {
    }

    public void AttachMenu(Window window) => _default.AttachMenu(window);
}
