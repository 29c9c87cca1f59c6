/*
 * Desktop startup and service wiring: Main initializes Sentry, configures logging, chooses a
 * platform registrar from the OS and Wayland session hints, and registers every service in Splat's
 * locator, which is backed by a Microsoft DI container. Registration must finish before either run
 * path, because headless conversion and the Avalonia app both resolve their services from
 * Locator.Current. Many registrations are lazy singletons whose factories resolve other services
 * only when they are first requested, so the order of registration matters less than the order of
 * resolution. The HTTP client factory is shared through a closure that is only filled in after the
 * provider is built. A small relauncher starts the installed AppImage after a self-update.
 */
using Avalonia;
using Core;
using Core.Data;
using Core.Localization;
using Core.Logging;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.AI;
using Core.Services.Diagnostics;
using Core.Services.Feedback;
using Core.Services.Export;
using Core.Services.HardwareProbe;
using Core.Services.Licensing;
using Core.Services.Notifications;
using Core.Services.Recognition;
using Core.Services.Recognition.Models;
using Core.Services.Recognition.Selection;
using Core.Versioning;
using Core.Views;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Splat;
using Splat.Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Logging;
using Logger = NLog.Logger;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Disposables;

namespace Platform.Desktop;

internal static class Program
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    [STAThread]
    public static int Main(string[] args)
    {
        // Sentry is set up before anything else and disposed when Main returns, so the catch block
        // below can still capture and flush startup failures.
        using var sentry = SentryConfigurator.Initialize();
        try
        {
            // The list pattern matches only when there is exactly one argument and it equals this
            // flag; the check returns before logging is configured or services are registered.
            if (args is
                    [ "--license-configuration-smoke-test" ])
            {
                LicenseService.VerifyProductionConfiguration();
                Console.WriteLine("Production license configuration verified.");
                return 0;
            }

            LoggingConfigurator.Configure();
            Log.Info(
                "{0} desktop startup beginning; version={1}; os={2}; arch={3}; framework={4}; args={5}",
                "Veldarex",
                ApplicationVersion.Current.DiagnosticVersion,
                Environment.OSVersion,
                RuntimeInformation.ProcessArchitecture,
                RuntimeInformation.FrameworkDescription,
                args.Length);
            // Headless mode is decided before registration because it selects the console toast
            // service and is passed to the recognition starter.
            bool headless = CommandLineConversion.IsRequested(args);

            IDesktopServiceRegistrar platformServices = CreatePlatformServices(out bool isWayland);
            // Blocks on the async registration. The returned disposable owns the deferred license
            // service and stays alive until Main returns, which covers both the conversion run and
            // the desktop lifetime.
            using var _ = RegisterServicesAsync(platformServices, isWayland, headless).GetAwaiter().GetResult();
            Log.Info("Desktop services registered");
            if (headless)
            {
                return ConvertAsync(args).GetAwaiter().GetResult();
            }

            Log.Info("Starting Avalonia desktop lifetime");
            int exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Log.Info("Avalonia desktop lifetime ended");
            return exitCode;
        }
        catch (Exception exception)
        {
            // Logs, reports and flushes Sentry before rethrowing, so the event is sent before the
            // unhandled exception ends the process.
            Log.Fatal(exception, "{0} desktop startup failed", "Veldarex");
            SentryConfigurator.CaptureUnhandledException(exception, "Program.Main");
            SentryConfigurator.Flush();
            throw;
        }
    }

    private static IDesktopServiceRegistrar CreatePlatformServices(out bool isWayland)
    {
        string? waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        string? sessionType = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        // The session counts as Wayland if WAYLAND_DISPLAY is non-empty or XDG_SESSION_TYPE equals
        // "wayland" ignoring case; for example, XDG_SESSION_TYPE="Wayland" with no display
        // variable still gives true.
        isWayland = !string.IsNullOrEmpty(waylandDisplay)
            || string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows())
        {
            return new WindowsDesktopServiceRegistrar();
        }

        // Any OS that is neither Windows nor Linux gets the fallback registrar, and the Wayland
        // flag is then only logged.
        return OperatingSystem.IsLinux()
            ? new LinuxDesktopServiceRegistrar(isWayland)
            : new FallbackDesktopServiceRegistrar();
    }

    private static async Task<IDisposable> RegisterServicesAsync(
        IDesktopServiceRegistrar platformServices,
        bool isWayland,
        bool headless)
    {
        var serviceCollection = new ServiceCollection();
        // Points Splat at this service collection, so the Locator.CurrentMutable registrations
        // below are added to the collection that is built later.
        serviceCollection.UseMicrosoftDependencyResolver();
        LoggingConfigurator.AttachSplatLogger();
        IMutableDependencyResolver services = Locator.CurrentMutable;
        Log.Info(
            "Registering desktop services with {0}; wayland={1}",
            platformServices.GetType().Name,
            isWayland);

        var loopbackEndpointPolicy = new LoopbackEndpointPolicy();
        HttpClientFactoryRegistration.Register(serviceCollection, loopbackEndpointPolicy);
        // Stays null until the provider is built. The closure reads it with Volatile.Read and
        // throws if a factory calls it first, so the services that call it are registered lazily.
        IHttpClientFactory? httpClientFactory = null;
        Func<IHttpClientFactory> getHttpClientFactory = () => Volatile.Read(ref httpClientFactory)
            ?? throw new InvalidOperationException("The desktop HTTP client factory is not initialized.");

        DesktopServiceRegistration registration = platformServices.Register(services);
        var preferences = new UserPreferencesService();
        var localization = new LocalizationService(preferences);
        IToastService toasts = headless
            ? new ConsoleToastService()
            : new AvaloniaToastService(localization);
        var reporterIdentity = new ReporterIdentityService(preferences);
        var startupLifetime = new MultipleDisposable();
        // Registered at once so other services can take an ILicenseService now; the real
        // configured service is handed to it only at the end of registration, after its async
        // creation.
        var licenses = new DeferredLicenseService();
        startupLifetime.Add(licenses);
        services.RegisterConstant<ILicenseService>(licenses);
        services.RegisterConstant<IUserPreferencesService>(preferences);
        services.RegisterConstant<IAiProviderConfigurationStore>(preferences);
        services.RegisterConstant<ILocalizationService>(localization);
        services.RegisterConstant<IProUpsellService>(new AvaloniaProUpsellService(
            localization,
            licenses,
            toasts,
            () => licenses.CheckoutEndpoint));
        services.RegisterConstant(toasts);
        services.RegisterConstant<IReporterIdentityService>(reporterIdentity);
        // On first resolution this resolves the update service, the AppImage installer and the
        // file launcher, so the platform registrar must have registered them.
        services.RegisterLazySingleton(() => new AppUpdateCoordinator(
            Locator.Current.GetService<IAppUpdateService>(),
            preferences,
            toasts,
            localization,
            installer: Locator.Current.GetService<IAppImageUpdateInstaller>(),
            launchUri: uri => Locator.Current.GetService<IFileLauncher>().OpenUriAsync(uri),
            restart: App.RequestRestartAsync));
        services.RegisterConstant<IDiagnosticEnvelopeCollector>(new DiagnosticEnvelopeCollector(
            reporterIdentity,
            LoggingConfigurator.RecentLogs,
            getHardware: () =>
            {
                // Runs each time diagnostics are collected and resolves the recognition activator
                // and speed-probe store at that moment.
                HardwareProfile snapshot = Locator.Current.GetService<RecognitionActivator>().Machine;
                return new DiagnosticHardware(
                    StoredSpeedProbe.FingerprintOf(snapshot),
                    snapshot.Accelerators,
                    Locator.Current.GetService<SpeedProbeStore>().Load());
            }));
        services.RegisterLazySingleton<IFeedbackTransport>(() => new SentryFeedbackTransport());
        services.RegisterLazySingleton<IFeedbackReporterService>(() => new FeedbackReporterService(
            Locator.Current.GetService<IFeedbackTransport>(),
            reporterIdentity,
            Locator.Current.GetService<IDiagnosticEnvelopeCollector>()));

        var endpointPolicy = new OpenAiCompatibleEndpointPolicy(loopbackEndpointPolicy);
        ExternalModelCapabilityCatalog externalModelCapabilities =
            ExternalModelCapabilityCatalogReader.ReadBundled();
        services.RegisterConstant(loopbackEndpointPolicy);
        services.RegisterConstant(endpointPolicy);
        services.RegisterConstant(externalModelCapabilities);
        services.RegisterLazySingleton<IOpenAiCompatibleConfigurationService>(() =>
            new OpenAiCompatibleConfigurationService(
                Locator.Current.GetService<IAiProviderConfigurationStore>(),
                endpointPolicy,
                externalModelCapabilities,
                Locator.Current.GetService<IAiCredentialStore>(),
                getHttpClientFactory()));
        // Resolves the configuration service and casts it, so its implementation must also
        // implement IConfiguredChatClientSource; both interfaces share one instance.
        services.RegisterLazySingleton<IConfiguredChatClientSource>(() =>
            (IConfiguredChatClientSource)Locator.Current.GetService<IOpenAiCompatibleConfigurationService>());
        services.RegisterLazySingleton<ILocalAiRuntimeDetector>(() => new LocalAiRuntimeDetector(
            loopbackEndpointPolicy,
            externalModelCapabilities,
            getHttpClientFactory()));
        services.RegisterLazySingleton(() => new AiProviderReadinessService(
            Locator.Current.GetService<IAiProviderConfigurationStore>(),
            Locator.Current.GetService<IOpenAiCompatibleConfigurationService>()));
        // Both readiness interfaces resolve to the single concrete AiProviderReadinessService
        // singleton, so they share one state.
        services.RegisterLazySingleton<IAiProviderReadinessService>(() =>
            Locator.Current.GetService<AiProviderReadinessService>());
        services.RegisterLazySingleton<IConfiguredAiProviderHealthCheck>(() =>
            Locator.Current.GetService<AiProviderReadinessService>());
        services.RegisterLazySingleton<IAiOnboardingWizard>(() => new AiOnboardingWizardLauncher(
            Locator.Current.GetService<ILocalAiRuntimeDetector>(),
            Locator.Current.GetService<IOpenAiCompatibleConfigurationService>(),
            Locator.Current.GetService<ILocalizationService>()));
        RegisterDataServices(services, registration.FileSystem, headless);
        // After this call Splat resolves from the built provider; everything above had to be
        // registered before this point.
        var serviceProvider = serviceCollection.BuildServiceProvider();
        serviceProvider.UseMicrosoftDependencyResolver();
        httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
        // Confirms that the locator resolves the same factory instance, i.e. that both are backed
        // by this provider.
        if (!ReferenceEquals(httpClientFactory, Locator.Current.GetService<IHttpClientFactory>()))
        {
            throw new InvalidOperationException(
                "The desktop locator and HTTP client factory are backed by different providers.");
        }

        LicenseService licenseService = await LicenseService.CreateConfiguredAsync(
            registration.MachineIdentitySource,
            httpClientFactory)
            .ConfigureAwait(false);
        // Hands the created license service to the deferred wrapper that was registered earlier.
        licenses.Initialize(licenseService);
        return startupLifetime;
    }

    private static async Task<int> ConvertAsync(string[] args)
    {
        using var cancel = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from ending the process, so the token cancels and the
        // conversion can unwind; the handler is removed in finally.
        ConsoleCancelEventHandler cancelHandler = (_, e) =>
        {
            e.Cancel = true;
            cancel.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            // The database schema must be migrated before the queue uses it; on failure a
            // localized message is printed and the failure code is returned.
            if (!App.ApplyMigrations())
            {
                await Console.Error.WriteLineAsync(
                    LocalizationService.Current.GetString("Database.OpenFailed.Message")).ConfigureAwait(false);
                return CommandLineConversion.Failed;
            }

            var licenses = Locator.Current.GetService<ILicenseService>();
            try
            {
                // A failed license refresh is only logged and the conversion continues;
                // cancellation and out-of-memory are excluded from the filter so they propagate.
                await licenses.RefreshAsync(cancel.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                Log.Warn(exception, "License refresh failed");
            }
            // The queue is resolved only now, which builds the recognition starter and queue
            // singletons, and it is disposed when this method returns.
            using var queue = Locator.Current.GetService<ProcessingQueue>();
            return await CommandLineConversion.RunAsync(
                args,
                queue,
                licenses,
                Locator.Current.GetService<IUserPreferencesService>().AlsoWrite,
                Console.Error,
                Locator.Current.GetService<IFileSystemPlatform>().PathComparison,
                cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only a cancellation caused by this token counts as a user cancel; any other
            // OperationCanceledException falls through to the general handler.
            return CommandLineConversion.Failed;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Error(exception, "The command-line conversion failed");
            await Console.Error.WriteLineAsync(
                LocalizationService.Current.GetString("Queue.Failure.Unexpected"))
                .ConfigureAwait(false);
            return CommandLineConversion.Failed;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    private static void RegisterDataServices(
        IMutableDependencyResolver services,
        IFileSystemPlatform fileSystem,
        bool headless)
    {
        // One connection factory is shared by the queue and the hot-folder watcher and uses the
        // platform's path comparison.
        SqliteConnectionFactory databaseConnections = new(
            SqliteConnectionFactory.DefaultPath,
            true,
            fileSystem.PathComparison);
        services.RegisterLazySingleton(() => new RecognitionStarter(
            Locator.Current.GetService<RecognitionActivator>(),
            Locator.Current.GetService<IModelStore>(),
            headless));
        // Creating the queue also resolves the recognition starter, whose StartAsync is passed as
        // a method group.
        services.RegisterLazySingleton(() => new ProcessingQueue(
            databaseConnections,
            Locator.Current.GetService<RecognitionStarter>().StartAsync,
            Locator.Current.GetService<IUserPreferencesService>(),
            Locator.Current.GetService<ILicenseService>()));
        services.RegisterLazySingleton(() => new HotFolderWatcher(
            databaseConnections,
            Locator.Current.GetService<ProcessingQueue>()));
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Schedulers are assigned before the builder is configured, so ReactiveUI code that runs
        // during startup already uses them.
        ConfigureReactiveUi();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }

    private static void ConfigureReactiveUi()
    {
        // UI work goes to Avalonia's scheduler and background work to the default task-pool
        // sequencer.
        RxSchedulers.MainThreadScheduler = AvaloniaScheduler.Instance;
        RxSchedulers.TaskpoolScheduler = TaskPoolSequencer.Default;
    }
}

/// <summary>
///     Relaunches the bundle installed by a completed AppImage self-update.
/// </summary>
internal sealed class LinuxAppImageRelauncher : IAppImageRelauncher
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly IRuntimeEnvironmentService _runtimeEnvironment;

    public LinuxAppImageRelauncher(IRuntimeEnvironmentService runtimeEnvironment)
    {
        _runtimeEnvironment = runtimeEnvironment;
    }

    public Task<bool> LaunchAsync()
    {
        // The canonical path is computed first; the launch is skipped, returning false, when not
        // on Linux, not running from an AppImage, or when no path resolves.
        string? appImagePath = LinuxAppImageUpdateInstaller.GetCanonicalAppImagePath(_runtimeEnvironment.AppImagePath);
        if (!_runtimeEnvironment.IsLinux
            || !_runtimeEnvironment.IsRunningFromAppImage
            || appImagePath == null)
        {
            return Task.FromResult(false);
        }

        try
        {
            // Starts the AppImage directly without the shell, in its own folder or the current
            // directory if it has none; disposing the Process only releases the handle and does
            // not wait for the child.
            using var process = Process.Start(new ProcessStartInfo(appImagePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(appImagePath) ?? Environment.CurrentDirectory
            });

            // True means a process object was returned; any start failure is logged and reported
            // as false.
            return Task.FromResult(process != null);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Could not relaunch the updated AppImage");
            return Task.FromResult(false);
        }
    }
}
