using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Core.Platform;
using Core.Services.Notifications;
using ReactiveUI.Primitives.Disposables;

namespace Platform.Desktop;

internal sealed class DefaultMainWindowPlatform : IMainWindowPlatform
{
    public bool SupportsPosition => true;

    public void RestorePosition(Window window, int x, int y)
    {
        // Manual startup location is needed, or Avalonia would overwrite the restored position
        // when the window opens.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Position = new PixelPoint(x, y);
    }

    public void ClampToScreen(Window window)
    {
        var screens = window.Screens;
        // Falls back to the primary screen when the window's own screen can't be found, for
        // example before it is shown.
        var screen = (screens.ScreenFromWindow(window) ?? screens.Primary);

        if (screen is null)
        {
            return;
        }

        var workingArea = screen.WorkingArea;

        // Moves the window only as far as it takes to lie inside the working area. A window wider or
        // taller than the area starts at the area's left or top edge.
        window.Position = new PixelPoint(Math.Max(workingArea.X, Math.Min(window.Position.X, workingArea.Right - (int)window.Width)), Math.Max(workingArea.Y, Math.Min(window.Position.Y, workingArea.Bottom - (int)window.Height)));
    }

    public void AttachMenu(Window window)
    {
        // macOS keeps menus in the system menu bar, and every other platform draws the menu inside
        // the window.
        if (OperatingSystem.IsMacOS())
        {
            AttachNativeMenu(window);
            return;
        }

        InWindowMenuHelper.AttachInWindowMenu(window);
    }

    /// <summary>
    /// Installs the native macOS menu bar on the application. The built menu's <c>NativeMenuItem.Command</c>s resolve
    /// against the window's root <see cref="IMenuCommandSource"/> (its <c>DataContext</c>, falling back to a no-op
    /// source), so clicking an item runs the same command a keyboard shortcut or an in-window menu item does. Rebuilt
    /// on a UI-language change; cleared — and the rebuild subscription torn down — when the window closes.
    /// </summary>
    internal static void AttachNativeMenu(Window window)
    {
        var application = Application.Current!;
        var commands = window.DataContext as IMenuCommandSource ?? NullMenuCommandSource.Instance;
        var lifetime = new MultipleDisposable();

        var currentMenu = MenuDefinition.BuildNativeMenu(window, commands);
        NativeMenu.SetMenu(application, currentMenu);

        // If the app has no ILocalizationService, there is nothing to subscribe to.
        var localizer = Splat.Locator.Current.GetService<Core.Localization.ILocalizationService>();

        if (localizer is not null)
        {
            // CultureChanged may fire off the UI thread, and the menu must be rebuilt on it.
            EventHandler cultureChanged = (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The rebuild is posted, so it can run after the window has closed. Skipping it
                // then stops a closed window's menu from being reinstalled.
                if (lifetime.IsDisposed)
                {
                    return;
                }

                currentMenu = MenuDefinition.BuildNativeMenu(window, commands);
                NativeMenu.SetMenu(application, currentMenu);
            });

            localizer.CultureChanged += cultureChanged;
            lifetime.Add(Scope.Create(() => localizer.CultureChanged -= cultureChanged));
        }

        lifetime.Add(Scope.Create(() =>
        {
            // Only clear the menu if nothing else has replaced it since.
            if (NativeMenu.GetMenu(application) == currentMenu)
            {
                NativeMenu.SetMenu(application, null);
            }
        }));

        // Closing disposes the lifetime, which unsubscribes from culture changes, clears the menu
        // and removes this handler.
        EventHandler closed = (_, _) => lifetime.Dispose();
        window.Closed += closed;
        lifetime.Add(Scope.Create(() => window.Closed -= closed));
    }
}
