/*
 * Each test builds its services on a settings file in a temporary folder of its own, which Dispose
 * deletes. A second UserPreferencesService opened on the same path plays the part of a restart.
 * The update tests set or clear the process-wide APPIMAGE variable and put the old value back in a
 * finally block. In the AppImage test, the updater's process calls go to a local function that
 * records their arguments. The window test runs on the headless UI dispatcher.
 */
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Core.Localization;
using Core.Platform;
using Core.Services;
using Core.Services.AI;
using Core.Services.GPU;
using Core.Services.Notifications;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Core.ViewModels;
using Core.Views;
using Platform.Desktop;
using Platform.Desktop.Services.RuntimeEnvironment;
using ReactiveUI;
using Xunit;

namespace Core.Tests;

/// <summary>
/// Start-up's own parts: the settings file behind the preferences, the AI catalog and the reporter's
/// install id; the update check as it runs outside an AppImage; the GPU probe where there is no Vulkan.
/// </summary>
public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and its own
    /// settings file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("startup-tests").FullName;

    /// <summary>
    /// Nothing exists at this path until a service writes it, and every service built on it in one
    /// test shares the same file.
    /// </summary>
    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The first service writes the catalog and install id; the second reads them back, as the next
    /// start would.
    /// </summary>
    [Fact]
    public void TheInstallIdAndTheAiCatalogAreKeptAcrossARestart()
    {
        var first = new UserPreferencesService(SettingsPath);
        var local = new OpenAiCompatibleConfiguration(new Uri("http://127.0.0.1:11434/v1"), "llama3") { Location = AiProviderLocation.Local };
        first.AddOrActivate(local);
        // The same identity with a new limit replaces the entry rather than adding a second one.
        first.AddOrActivate(local with { ContextWindowTokens = 8192 });
        first.AddOrActivate(new OpenAiCompatibleConfiguration(new Uri("http://127.0.0.1:1234/v1"), "qwen"));
        // Remove gets the original record, without the 8192 limit, yet only qwen is left, so
        // removal matches the entry the replacement kept. The active configuration then falls to
        // qwen, the last one activated.
        first.Remove(local);

        var restarted = new UserPreferencesService(SettingsPath);

        Assert.NotEqual(Guid.Empty, restarted.InstallId);
        Assert.Equal(first.InstallId, restarted.InstallId);
        // The reporter takes its install id from the preferences, so a crash report and the
        // settings carry the same id.
        Assert.Equal(first.InstallId, new ReporterIdentityService(restarted).InstallId);
        Assert.Equal("qwen", Assert.Single(restarted.Catalog).ModelId);
        Assert.Equal("qwen", restarted.Configuration.ModelId);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaultsAndIsWrittenAnew()
    {
        // Invalid JSON must not throw; the service starts from its defaults instead.
        File.WriteAllText(SettingsPath, "{ not json");

        var preferences = new UserPreferencesService(SettingsPath);

        Assert.True(preferences.AutomaticallyCheckForUpdates);
        Assert.Equal("{name}_ocr", preferences.OutputNamePattern);
        Assert.Equal(35, preferences.FilingSizeLimitMb);
        Assert.Equal(QueueViewMode.Cards, preferences.QueueViewMode);
        Assert.Equal(LocalizationService.SystemPreference, preferences.LanguagePreference);
        // Setting a property writes the file at once, so a fresh service reads back 20 rather than
        // the default 35, which shows the broken file was replaced.
        preferences.FilingSizeLimitMb = 20;
        Assert.Equal(20, new UserPreferencesService(SettingsPath).FilingSizeLimitMb);
    }

    [Fact]
    public async Task OutsideAnAppImageTheUpdateCheckIsUnsupportedWithoutError()
    {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        // Cleared so the runtime service finds no AppImage; the finally block puts the value back
        // for the other tests in the process.
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        try
        {
            var runtime = new LinuxRuntimeEnvironmentService();
            // NoHttp throws on any client, so this test also shows that no network request is
            // made.
            var service = new LinuxAppUpdateService(new NoHttp(), null, null, runtime, null, null, null);
            var installer = new LinuxAppImageUpdateInstaller(runtime, null, null, null);
            var toasts = new RecordingToasts();
            var preferences = new UserPreferencesService(SettingsPath);
            using var coordinator = new AppUpdateCoordinator(
                service, preferences, toasts, new LocalizationService(preferences),
                installer: installer, bus: new MessageBus());

            // Neither the start-up check nor the manual one may show a toast or record a
            // successful automatic check.
            await coordinator.OnUiReadyAsync();
            await coordinator.CheckManuallyAsync();

            Assert.False(coordinator.IsSupported);
            Assert.False(installer.IsSupported);
            Assert.Equal(AppUpdatePhase.Unsupported, coordinator.State.Phase);
            Assert.Empty(toasts.Shown);
            Assert.Null(preferences.LastSuccessfulAutomaticUpdateCheck);
            Assert.Equal(AppImageUpdateStageOutcome.Unsupported, (await coordinator.StageAsync()).Outcome);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", appImage);
        }
    }

    [Fact]
    public async Task FromAnAppImageAnUpdateIsCheckedStagedAndRestartedIntoThroughTheExternalUpdater()
    {
        string appImage = Path.Combine(_folder, "Program.AppImage");
        string updater = Path.Combine(_folder, "appimageupdatetool");
        // The files only need to exist: the updater is never started, since RunUpdater receives
        // its start info instead.
        File.WriteAllBytes(appImage, [0x7F]);
        File.WriteAllBytes(updater, []);
        // What the updater keeps of the replaced AppImage until the new one has shown its window.
        File.WriteAllBytes(appImage + ".zs-old", []);
        var calls = new List<string>();
        // Records each call as its joined arguments and reports one progress line before
        // returning.
        Task<AppImageUpdateProcessResult> RunUpdater(System.Diagnostics.ProcessStartInfo start, Action<string>? line, CancellationToken ct)
        {
            calls.Add(string.Join(' ', start.ArgumentList));
            line?.Invoke("42.5% done");
            // --check-for-update exits 1 when a newer file is there.
            return Task.FromResult(new AppImageUpdateProcessResult(start.ArgumentList[0] == "--check-for-update" ? 1 : 0, false));
        }

        string? previous = Environment.GetEnvironmentVariable("APPIMAGE");
        Environment.SetEnvironmentVariable("APPIMAGE", appImage);
        try
        {
            var runtime = new LinuxRuntimeEnvironmentService();
            var installer = new LinuxAppImageUpdateInstaller(runtime, updater, null, RunUpdater);
            // The restart delegate returns true only on its first call, and the test asserts there
            // was just one.
            var restarts = 0;
            var preferences = new UserPreferencesService(SettingsPath);
            using var coordinator = new AppUpdateCoordinator(
                new LinuxAppUpdateService(new NoHttp(), updater, null, runtime, null, RunUpdater, _ => null),
                preferences, new RecordingToasts(), new LocalizationService(preferences),
                installer: installer,
                restart: () => Task.FromResult(++restarts == 1),
                bus: new MessageBus());

            await coordinator.CheckManuallyAsync();
            Assert.Equal(AppUpdatePhase.Available, coordinator.State.Phase);
            Assert.Equal(AppImageUpdateStageOutcome.Staged, (await coordinator.StageAsync()).Outcome);
            // Polls up to 50 times at 50 ms, about 2.5 s in all, until the coordinator reports
            // that it can restart.
            for (int wait = 0; wait < 50 && !coordinator.CanRestart; wait++)
            {
                await Task.Delay(50);
            }

            // The periodic check still finds the staged version and leaves it ready to restart into.
            await coordinator.CheckAutomaticallyAsync();
            Assert.True(coordinator.CanRestart);
            await coordinator.RestartAsync();
            await installer.CompleteAfterUiReadyAsync();

            Assert.Equal(1, restarts);
            Assert.Equal(AppUpdatePhase.Restarting, coordinator.State.Phase);
            // The second check comes from the automatic check after staging, with the --overwrite
            // call between the two checks.
            Assert.Equal(["--check-for-update " + appImage, "--overwrite " + appImage, "--check-for-update " + appImage], calls);
            // CompleteAfterUiReadyAsync removes the kept copy of the replaced AppImage once the UI
            // is ready.
            Assert.False(File.Exists(appImage + ".zs-old"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", previous);
        }
    }

    [Fact]
    public Task TheMainWindowCarriesTheMenuAndItsCommandsOpenTheirScreens() =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(StartupTests).Assembly).Dispatch(async () =>
        {
            using var main = new MainViewModel(new UserPreferencesService(SettingsPath));
            var window = new MainWindow { DataContext = main };
            // The menu is attached before Show, so it is part of the window when the visual tree
            // is searched.
            var platform = new X11MainWindowPlatform();
            platform.AttachMenu(window);
            window.Show();

            // Clamping keeps a window that lies on the screen where it is, and starts a wider one at the area's left edge.
            var area = window.Screens.Primary!.WorkingArea;
            // A position inside the working area is left as it is; a window 200 pixels wider than
            // the area is moved to the area's left edge.
            window.Position = new PixelPoint(area.X + 10, area.Y + 20);
            platform.ClampToScreen(window);
            Assert.Equal(new PixelPoint(area.X + 10, area.Y + 20), window.Position);
            window.Width = area.Width + 200;
            platform.ClampToScreen(window);
            Assert.Equal(area.X, window.Position.X);

            var menu = window.GetVisualDescendants().OfType<Menu>().Single();
            var roots = menu.Items.OfType<MenuItem>().ToList();
            // Headers are localized strings; Key maps them back to their resource keys, so these
            // checks hold in any language.
            Assert.Equal(["Menu.File", "Menu.Help"], roots.Select(item => Key(item.Header)));
            Assert.Contains("Menu.Quit", roots[0].Items.OfType<MenuItem>().Select(item => Key(item.Header)));
            // Updates are not supported here, so the menu offers no check.
            Assert.DoesNotContain("Menu.CheckForUpdates", roots[1].Items.OfType<MenuItem>().Select(item => Key(item.Header)));
            // With updates unsupported, the view model has no command for them and the Help menu
            // has no entry.
            Assert.Null(main.CheckForUpdatesCommand);
            Assert.IsType<HomeView>(window.GetVisualDescendants().OfType<NavigationPage>().Single().NavigationStack.Single());

            roots[1].Items.OfType<MenuItem>().Single(item => Key(item.Header) == "Menu.KeyboardShortcuts").Command!.Execute(null);
            // The dialog opens through the dispatcher, so the test waits briefly and runs pending
            // jobs before looking for it.
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            var shortcuts = Assert.Single(window.OwnedWindows.OfType<KeyboardShortcutsDialog>());
            shortcuts.Close();
            window.Close();

            // A licence in its grace period puts the warning above the pages.
            using var licenses = new LicenseService(new LicenseState(LicenseTier.Personal, LicenseProofState.GracePeriod));
            using var graced = new MainViewModel(new UserPreferencesService(SettingsPath), licenses);
            var gracedWindow = new MainWindow { DataContext = graced };
            gracedWindow.Show();
            var banner = gracedWindow.GetVisualDescendants().OfType<Border>().Single(border => border.Name == "LicenseBanner");
            Assert.True(banner.IsVisible);
            Assert.Contains(banner.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>(),
                text => text.Text == LocalizationService.Current.GetString("License.Warning.GracePeriod"));
            gracedWindow.Close();
            return true;
        }, CancellationToken.None);

    /// <summary>The resource key a menu header was looked up from.</summary>
    private static string Key(object? header) =>
        new[] { "Menu.File", "Menu.Help", "Menu.Quit", "Menu.CheckForUpdates", "Menu.KeyboardShortcuts" }
            .FirstOrDefault(key => LocalizationService.Current.GetString(key) == (string?)header) ?? (string?)header ?? string.Empty;

    /// <summary>
    /// The loader name is one that no system provides, so loading fails and both Detect and
    /// MemoryUse return empty results.
    /// </summary>
    [Fact]
    public void WithoutAVulkanLoaderNoAcceleratorIsFound()
    {
        var detector = new VulkanAcceleratorDetector(new VulkanDevices("libvulkan-absent.so.9"));

        Assert.Empty(detector.Detect());
        Assert.Empty(detector.MemoryUse());
    }

    /// <summary>
    /// Any attempt to create a client fails the test, because the update paths tested here must not
    /// go to the network.
    /// </summary>
    private sealed class NoHttp : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => throw new InvalidOperationException("No request is expected.");
    }
}
