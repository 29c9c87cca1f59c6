using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Core.Data;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Notifications;
using Core.ViewModels;
using Core.Views;
using NLog;
using Splat;

namespace Core;

/// <summary>
/// The desktop application: publishes the localized resources, brings the database up to date, starts
/// the queue and the hot folders, then opens the main window with its menu and toasts.
/// </summary>
public partial class App : Application
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var localization = LocalizationService.Current;
            localization.RefreshApplicationResources();
            if (!ApplyMigrations())
            {
                // Without its database the program cannot show the queue: say so and end with the
                // headless run's code.
                var failed = DialogWindow.Error(
                    localization.GetString("Window.Title"),
                    localization.GetString("Database.OpenFailed.Message"));
                failed.Closed += (_, _) => desktop.Shutdown(CommandLineConversion.Failed);
                desktop.MainWindow = failed;
                base.OnFrameworkInitializationCompleted();
                return;
            }

            Locator.Current.GetService<ProcessingQueue>()?.Start();
            Locator.Current.GetService<HotFolderWatcher>()?.Start();
            // Both loops stop with the window, before Program disposes the licence service they read.
            desktop.Exit += (_, _) =>
            {
                Locator.Current.GetService<HotFolderWatcher>()?.Dispose();
                Locator.Current.GetService<ProcessingQueue>()?.Dispose();
            };

            var main = new MainViewModel();
            var window = new MainWindow { DataContext = main };
            if (Locator.Current.GetService<IMainWindowPlatform>() is { } platform)
            {
                platform.AttachMenu(window);
                if (platform.SupportsPosition)
                {
                    window.Opened += (_, _) => platform.ClampToScreen(window);
                }
            }

            (Locator.Current.GetService<IToastService>() as AvaloniaToastService)?.Attach(window);
            window.Opened += async (_, _) =>
            {
                try
                {
                    await main.OnUiReadyAsync();
                    if (Locator.Current.GetService<AppUpdateCoordinator>() is { } updates)
                    {
                        await updates.OnUiReadyAsync();
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn(exception, "Start-up notices failed");
                }
            };
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates or upgrades the database under the application data folder; false when it cannot be opened.
    /// </summary>
    public static bool ApplyMigrations()
    {
        try
        {
            var comparison = Locator.Current.GetService<IFileSystemPlatform>()?.PathComparison ?? StringComparison.Ordinal;
            int applied = TranscriptionDatabase.Initialize(SqliteConnectionFactory.DefaultPath, comparison);
            Log.Info("Database ready; {0} patches applied", applied);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Error(exception, "The database could not be opened");
            return false;
        }
    }

    /// <summary>
    /// Starts the updated AppImage and, once it has started, ends this process; false when nothing was started.
    /// </summary>
    public static async Task<bool> RequestRestartAsync()
    {
        if (Locator.Current.GetService<IAppImageRelauncher>() is not { } relauncher
            || !await relauncher.LaunchAsync().ConfigureAwait(false))
        {
            return false;
        }

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        return true;
    }
}
