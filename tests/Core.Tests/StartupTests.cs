using System.IO;
using System.Net.Http;
using Core.Localization;
using Core.Platform;
using Core.Services;
using Core.Services.AI;
using Core.Services.GPU;
using Core.Services.Notifications;
using Core.Services.Recognition;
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
    private readonly string _folder = Directory.CreateTempSubdirectory("startup-tests").FullName;

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TheInstallIdAndTheAiCatalogAreKeptAcrossARestart()
    {
        var first = new UserPreferencesService(SettingsPath);
        var local = new OpenAiCompatibleConfiguration(new Uri("http://127.0.0.1:11434/v1"), "llama3") { Location = AiProviderLocation.Local };
        first.AddOrActivate(local);
        // The same identity with a new limit replaces the entry rather than adding a second one.
        first.AddOrActivate(local with { ContextWindowTokens = 8192 });
        first.AddOrActivate(new OpenAiCompatibleConfiguration(new Uri("http://127.0.0.1:1234/v1"), "qwen"));
        first.Remove(local);

        var restarted = new UserPreferencesService(SettingsPath);

        Assert.NotEqual(Guid.Empty, restarted.InstallId);
        Assert.Equal(first.InstallId, restarted.InstallId);
        Assert.Equal(first.InstallId, new ReporterIdentityService(restarted).InstallId);
        Assert.Equal("qwen", Assert.Single(restarted.Catalog).ModelId);
        Assert.Equal("qwen", restarted.Configuration.ModelId);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaultsAndIsWrittenAnew()
    {
        File.WriteAllText(SettingsPath, "{ not json");

        var preferences = new UserPreferencesService(SettingsPath);

        Assert.True(preferences.AutomaticallyCheckForUpdates);
        Assert.Equal("{name}_ocr", preferences.OutputNamePattern);
        Assert.Equal(35, preferences.FilingSizeLimitMb);
        Assert.Equal(QueueViewMode.Cards, preferences.QueueViewMode);
        Assert.Equal(LocalizationService.SystemPreference, preferences.LanguagePreference);
        preferences.FilingSizeLimitMb = 20;
        Assert.Equal(20, new UserPreferencesService(SettingsPath).FilingSizeLimitMb);
    }

    [Fact]
    public async Task OutsideAnAppImageTheUpdateCheckIsUnsupportedWithoutError()
    {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        try
        {
            var runtime = new LinuxRuntimeEnvironmentService();
            var service = new LinuxAppUpdateService(new NoHttp(), null, null, runtime, null, null, null);
            var installer = new LinuxAppImageUpdateInstaller(runtime, null, null, null);
            var toasts = new RecordingToasts();
            var preferences = new UserPreferencesService(SettingsPath);
            using var coordinator = new AppUpdateCoordinator(
                service, preferences, toasts, new LocalizationService(preferences),
                installer: installer, bus: new MessageBus());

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
    public void WithoutAVulkanLoaderNoAcceleratorIsFound()
    {
        var detector = new VulkanAcceleratorDetector(new VulkanDevices("libvulkan-absent.so.9"));

        Assert.Empty(detector.Detect());
        Assert.Empty(detector.MemoryUse());
    }

    private sealed class NoHttp : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => throw new InvalidOperationException("No request is expected.");
    }

    private sealed class RecordingToasts : IToastService
    {
        public List<ToastRequest> Shown { get; } = [];

        public ToastHandle Show(ToastRequest request)
        {
            Shown.Add(request);
            return ToastHandle.New();
        }

        public void Dismiss(ToastHandle handle)
        {
        }

        public void DismissPersistent()
        {
        }
    }
}
