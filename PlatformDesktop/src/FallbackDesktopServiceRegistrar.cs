/*
 * Supplies the non-Windows services for DesktopServiceRegistrarBase, picking macOS variants where
 * OperatingSystem.IsMacOS() is true and generic Unix ones elsewhere. Machine identity, file system
 * behavior, the shortcut modifier and the WebGPU provider library differ between macOS and other
 * systems, while AI credentials, accelerator detection and platform image decoding get null or
 * unavailable implementations everywhere.
 */
using System.Runtime.Versioning;
using Avalonia.Input;
using Core.Platform;
using Core.Services;
using Core.Services.AI;
using Core.Services.GPU;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;
using Platform.Desktop.Services.FileLauncher;
using Platform.Desktop.Services.FileSystem;
using Platform.Desktop.Services.HardwareProbe;
using Platform.Desktop.Services.MachineIdentity;
using Platform.Desktop.Services.Scan;

namespace Platform.Desktop;

[UnsupportedOSPlatform("windows")]
internal sealed class FallbackDesktopServiceRegistrar : DesktopServiceRegistrarBase
{
    protected override IMainWindowPlatform CreateMainWindowPlatform() => new DefaultMainWindowPlatform();

    protected override IRuntimeEnvironmentService CreateRuntimeEnvironmentService() =>
        new FallbackRuntimeEnvironmentService();

    protected override IPlatformMachineIdentitySource CreateMachineIdentitySource() =>
        OperatingSystem.IsMacOS()
            ? new MacOsMachineIdentitySource()
            : new UnsupportedMachineIdentitySource();

    protected override IAiCredentialStore CreateAiCredentialStore() => UnavailableAiCredentialStore.Instance;

    protected override IAcceleratorDetector CreateAcceleratorDetector() => new NullAcceleratorDetector();

    protected override IPhysicalMemoryProbe CreatePhysicalMemoryProbe() => new FallbackPhysicalMemoryProbe();

    /// <summary>
    /// Returned on every non-Windows platform, not only macOS.
    /// </summary>
    protected override ICpuModelProbe CreateCpuModelProbe() => new MacOsCpuModelProbe();

    protected override IFileSystemPlatform CreateFileSystemPlatform() =>
        new UnixFileSystemPlatform(OperatingSystem.IsMacOS());

    protected override IFileLauncher CreateFileLauncher() => new DesktopFileLauncher();

    /// <summary>
    /// Command on macOS, Control elsewhere.
    /// </summary>
    protected override AppKeyboardShortcuts CreateKeyboardShortcuts() =>
        new(
            OperatingSystem.IsMacOS()
                ? KeyModifiers.Meta
                : KeyModifiers.Control,
            false);

    protected override IPlatformImageDecoder CreatePlatformImageDecoder() =>
        UnavailablePlatformImageDecoder.Instance;

    /// <summary>
    /// Scanning is limited to the eSCL network driver.
    /// </summary>
    protected override Naps2Scanner CreateScanner() => new([NAPS2.Scan.Driver.Escl]);

    /// <summary>
    /// The provider library name follows the platform's shared-library extension: .dylib on macOS,
    /// .so elsewhere.
    /// </summary>
    protected override WebGpuRuntime CreateWebGpuRuntime() =>
        new(OperatingSystem.IsMacOS() ? "libonnxruntime_providers_webgpu.dylib" : "libonnxruntime_providers_webgpu.so", null);
}
