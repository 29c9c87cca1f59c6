/*
 * Supplies the Linux implementation of each service that the base registrar asks for. The
 * constructor flag chooses between Wayland and X11 for the main window platform. A single Vulkan
 * wrapper is shared by the accelerator detector and the WebGPU runtime. A single runtime
 * environment service is returned as a service and is also given to start-at-login. The update
 * services are registered as lazy singletons, so their factories resolve dependencies from Locator
 * only when they are first requested.
 */
using System;
using System.Net.Http;
using System.Runtime.Versioning;
using Avalonia.Input;
using Core.Localization;
using Core.Platform;
using Core.Services;
using Core.Services.AI;
using Core.Services.GPU;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;
using Platform.Desktop.Services.AI;
using Platform.Desktop.Services.FileLauncher;
using Platform.Desktop.Services.FileSystem;
using Platform.Desktop.Services.HardwareProbe;
using Platform.Desktop.Services.Imaging;
using Platform.Desktop.Services.MachineIdentity;
using Platform.Desktop.Services.RuntimeEnvironment;
using Platform.Desktop.Services.Scan;
using Platform.Desktop.Services.Scheduling;
using Platform.Desktop.Services.StartAtLogin;
using Splat;

namespace Platform.Desktop;

#pragma warning disable CA1416 // Linux-only file; supported on Linux

[UnsupportedOSPlatform("windows")]
internal sealed class LinuxDesktopServiceRegistrar : DesktopServiceRegistrarBase
{
	private readonly bool _isWayland;
	/// <summary>
	/// Created once in the constructor and passed to both VulkanAcceleratorDetector and
	/// WebGpuRuntime, so they share one instance.
	/// </summary>
	private readonly VulkanDevices _vulkan;
	/// <summary>
	/// Kept as one instance so CreateRuntimeEnvironmentService and LinuxStartAtLogin use the same
	/// object.
	/// </summary>
	private readonly LinuxRuntimeEnvironmentService _runtime;

	public LinuxDesktopServiceRegistrar(bool isWayland)
	{
		_isWayland = isWayland;
		_vulkan = new("libvulkan.so.1");
		_runtime = new();
	}

	protected override IMainWindowPlatform CreateMainWindowPlatform()
	{
		if (!_isWayland)
			return new X11MainWindowPlatform();
		return new WaylandMainWindowPlatform();
	}

	protected override IRuntimeEnvironmentService CreateRuntimeEnvironmentService() =>
		_runtime;

	protected override IPlatformMachineIdentitySource CreateMachineIdentitySource() =>
		new LinuxMachineIdentitySource();

	protected override IAiCredentialStore CreateAiCredentialStore()
	{
		// Uses the literal label when no localization service is registered or GetString returns
		// null.
		var label = Locator.Current.GetService<ILocalizationService>()
		            ?.GetString("Preferences.AI.Credential.StoreLabel") ??
		            "Veldarex";
		return new LinuxSecretServiceAiCredentialStore(label);
	}

	protected override IAcceleratorDetector CreateAcceleratorDetector() =>
		new VulkanAcceleratorDetector(_vulkan);

	protected override IPhysicalMemoryProbe CreatePhysicalMemoryProbe() =>
		new LinuxPhysicalMemoryProbe();

	protected override ICpuModelProbe CreateCpuModelProbe() =>
		new LinuxCpuModelProbe();

	protected override IFileSystemPlatform CreateFileSystemPlatform() =>
		new UnixFileSystemPlatform(false);

	protected override IFileLauncher CreateFileLauncher() =>
		new LinuxFileLauncher();

	/// <summary>
	/// Control is the primary shortcut modifier on Linux.
	/// </summary>
	protected override AppKeyboardShortcuts CreateKeyboardShortcuts() =>
		new AppKeyboardShortcuts(KeyModifiers.Control, false);

	protected override IPlatformImageDecoder CreatePlatformImageDecoder() =>
		new LinuxImageDecoder();

	/// <summary>
	/// The scanner is limited to the SANE and eSCL drivers.
	/// </summary>
	protected override Naps2Scanner CreateScanner() =>
		new(new[]
		{
			NAPS2.Scan.Driver.Sane,
			NAPS2.Scan.Driver.Escl
		});

	protected override IStartAtLogin CreateStartAtLogin() =>
		new LinuxStartAtLogin(_runtime);

	protected override WebGpuRuntime CreateWebGpuRuntime() =>
		new("libonnxruntime_providers_webgpu.so", _vulkan);

	protected override Action LowerThreadPriority =>
		LinuxThreadNiceness.LowerCurrentThread;

	protected override void RegisterUpdateServices(IMutableDependencyResolver services)
	{
		// Each factory runs on first resolve, after other registrations are in place, and
		// GetService yields null for any service that is not registered.
		services.RegisterLazySingleton<IAppUpdateService>(() =>
			new LinuxAppUpdateService(
				Locator.Current.GetService<IHttpClientFactory>(),
				null,
				null,
				Locator.Current.GetService<IRuntimeEnvironmentService>(),
				null,
				null,
				null));
		services.RegisterLazySingleton<IAppImageRelauncher>(() =>
			new LinuxAppImageRelauncher(
				Locator.Current.GetService<IRuntimeEnvironmentService>()));
		services.RegisterLazySingleton<IAppImageUpdateInstaller>(() =>
			new LinuxAppImageUpdateInstaller(
				Locator.Current.GetService<IRuntimeEnvironmentService>(),
				null,
				null,
				null));
	}
}

#pragma warning restore CA1416
