/*
 * Builds the desktop platform services and registers them with the Splat resolver, leaving each
 * OS-specific piece to a subclass through the abstract factory methods. Register creates the
 * probes, file system and identity source at once, sets the process-wide keyboard shortcuts and
 * image decoder, registers a mix of constants and lazy singletons, then wires recognition and
 * update services. Lazy factories that resolve other services through Locator.Current run on first
 * request, so those services only have to be registered by then. The returned record hands the
 * caller the instances it needs directly.
 */
using System.Diagnostics.CodeAnalysis;
using Core;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.AI;
using Core.Services.GPU;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.Models;
using Core.Services.Recognition.Selection;
using Microsoft.Extensions.DependencyInjection;
using Splat;
using Platform.Desktop.Services.MachineIdentity;
using Platform.Desktop.Services.Scan;

namespace Platform.Desktop;

[SuppressMessage(
    "Reliability",
    "CA1001:Types that own disposable fields should be disposable",
    Justification = "Application services are stored as constants for Splat and disposed by the application shell.")]
internal abstract partial class DesktopServiceRegistrarBase : IDesktopServiceRegistrar
{
    protected abstract IMainWindowPlatform CreateMainWindowPlatform();

    protected abstract IRuntimeEnvironmentService CreateRuntimeEnvironmentService();

    protected abstract IPlatformMachineIdentitySource CreateMachineIdentitySource();

    protected abstract IAiCredentialStore CreateAiCredentialStore();

    protected abstract IAcceleratorDetector CreateAcceleratorDetector();

    protected abstract IPhysicalMemoryProbe CreatePhysicalMemoryProbe();

    protected abstract ICpuModelProbe CreateCpuModelProbe();

    protected abstract IFileSystemPlatform CreateFileSystemPlatform();

    protected abstract IFileLauncher CreateFileLauncher();

    protected abstract AppKeyboardShortcuts CreateKeyboardShortcuts();

    protected abstract IPlatformImageDecoder CreatePlatformImageDecoder();

    protected abstract Naps2Scanner CreateScanner();

    protected abstract WebGpuRuntime CreateWebGpuRuntime();

    public DesktopServiceRegistration Register(IMutableDependencyResolver services)
    {
        var machineIdentitySource = CreateMachineIdentitySource();
        var acceleratorDetector = CreateAcceleratorDetector();
        var physicalMemoryProbe = CreatePhysicalMemoryProbe();
        // The detector and memory probe are created once and shared: the same instances feed the
        // hardware probe and are registered or passed on below.
        var hardwareProbe = new DefaultHardwareProbe(
            acceleratorDetector,
            physicalMemoryProbe,
            CreateCpuModelProbe());
        var fileSystemPlatform = CreateFileSystemPlatform();
        // These set static state rather than registering services, so they apply process-wide as
        // soon as Register runs.
        AppKeyboardShortcuts.Current = CreateKeyboardShortcuts();
        DocumentPages.PlatformDecoder = CreatePlatformImageDecoder();

        services.RegisterConstant<IMainWindowPlatform>(CreateMainWindowPlatform());
        // Passed as method groups, these factories run on first resolution, while the Create calls
        // passed to RegisterConstant run now.
        services.RegisterLazySingleton(CreateRuntimeEnvironmentService);
        services.RegisterConstant(machineIdentitySource);
        services.RegisterLazySingleton(CreateAiCredentialStore);
        services.RegisterConstant(physicalMemoryProbe);
        services.RegisterConstant<IHardwareProbe>(hardwareProbe);
        services.RegisterConstant(fileSystemPlatform);
        services.RegisterConstant(CreateFileLauncher());
        services.RegisterLazySingleton<IScanner>(CreateScanner);
        // The default returns null, in which case nothing is registered for start-at-login.
        var startAtLogin = CreateStartAtLogin();
        if (startAtLogin is not null)
        {
            services.RegisterConstant(startAtLogin);
        }

        RegisterRecognition(services, hardwareProbe, acceleratorDetector);
        RegisterUpdateServices(services);
        return new DesktopServiceRegistration(machineIdentitySource, hardwareProbe, fileSystemPlatform);
    }

    private void RegisterRecognition(
        IMutableDependencyResolver services,
        IHardwareProbe hardwareProbe,
        IAcceleratorDetector acceleratorDetector)
    {
        // The worker is looked up in a recognition-worker folder beside the app binaries, under
        // the name from RecognitionWorkerFileName.
        var workerPath = Path.Combine(AppContext.BaseDirectory, "recognition-worker", RecognitionWorkerFileName);
        // The second argument is half the processor count with a floor of one: 8 processors give
        // 4, while 1 gives 0, raised to 1.
        var host = new RecognitionHost(
            workerPath,
            Math.Max(1, Environment.ProcessorCount / 2),
            CreateWebGpuRuntime());
        var models = new ModelFiles(AppConstants.ModelsDirectory);
        // The same model files and factory back the speed probe, the activator and the model
        // store.
        var factory = new RecognitionEngineFactory(models, host);
        var probeResults = new SpeedProbeStore(SpeedProbeStore.DefaultPath);
        services.RegisterConstant(probeResults);
        services.RegisterLazySingleton(RecognitionCatalogReader.ReadBundled);
        services.RegisterLazySingleton<SpeedProbeService>(() => CreateSpeedProbeService(factory, probeResults, acceleratorDetector));
        // Catalog, preferences and speed probe service come from the resolver when the activator
        // is first requested, not when this runs.
        services.RegisterLazySingleton(() =>
        {
            var catalog = Locator.Current.GetService<RecognitionCatalog>();
            var preferences = Locator.Current.GetService<IUserPreferencesService>();
            var probe = Locator.Current.GetService<SpeedProbeService>();
            return new RecognitionActivator(hardwareProbe, probeResults, catalog, factory, preferences, probe);
        });
        // The store uses the named recognition-models client, so IHttpClientFactory must be
        // resolvable from Splat by the first request.
        services.RegisterLazySingleton<IModelStore>(() =>
        {
            var catalog = Locator.Current.GetService<RecognitionCatalog>();
            var httpClientFactory = Locator.Current.GetService<IHttpClientFactory>();
            return new ModelStore(catalog, models, httpClientFactory.CreateClient("recognition-models"));
        });
    }

    protected virtual Action? LowerThreadPriority => null;

    protected virtual string RecognitionWorkerFileName => "recw";

    protected virtual IStartAtLogin? CreateStartAtLogin() => null;

    /// <summary>
    /// Registers the no-op update service unless a subclass overrides this.
    /// </summary>
    protected virtual void RegisterUpdateServices(IMutableDependencyResolver services) =>
        services.RegisterConstant<IAppUpdateService>(NullAppUpdateService.Instance);
}

internal sealed record DesktopServiceRegistration(
    IPlatformMachineIdentitySource MachineIdentitySource,
    IHardwareProbe HardwareProbe,
    IFileSystemPlatform FileSystem);
