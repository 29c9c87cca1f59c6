/*
 * Answers each factory hook of the shared desktop registrar base with one fixed choice, making a
 * new object per call or returning a shared Instance; the base decides when each hook runs. The
 * scanner is given a driver list holding eSCL alone, and the WebGPU runtime and recognition worker
 * get Windows file names.
 */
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

/// <summary>
/// Windows, in its plainest form: the platform-neutral services the other registrars use, with Windows'
/// conventions where they differ (paths compare without case, Alt+F4 quits, the worker is an .exe).
/// </summary>
internal sealed class WindowsDesktopServiceRegistrar : DesktopServiceRegistrarBase
{
    protected override IMainWindowPlatform CreateMainWindowPlatform() => new DefaultMainWindowPlatform();

    protected override IRuntimeEnvironmentService CreateRuntimeEnvironmentService() => new FallbackRuntimeEnvironmentService();

    protected override IPlatformMachineIdentitySource CreateMachineIdentitySource() => new UnsupportedMachineIdentitySource();

    protected override IAiCredentialStore CreateAiCredentialStore() => UnavailableAiCredentialStore.Instance;

    protected override IAcceleratorDetector CreateAcceleratorDetector() => new NullAcceleratorDetector();

    protected override IPhysicalMemoryProbe CreatePhysicalMemoryProbe() => new FallbackPhysicalMemoryProbe();

    protected override ICpuModelProbe CreateCpuModelProbe() => new MacOsCpuModelProbe();

    protected override IFileSystemPlatform CreateFileSystemPlatform() => new UnixFileSystemPlatform(true);

    protected override IFileLauncher CreateFileLauncher() => new DesktopFileLauncher();

    protected override AppKeyboardShortcuts CreateKeyboardShortcuts() =>
        new(KeyModifiers.Control, true);

    protected override IPlatformImageDecoder CreatePlatformImageDecoder() => UnavailablePlatformImageDecoder.Instance;

    protected override Naps2Scanner CreateScanner() => new([NAPS2.Scan.Driver.Escl]);

    /// <summary>
    /// The native provider library is named as a Windows .dll, and the second argument is left
    /// null.
    /// </summary>
    protected override WebGpuRuntime CreateWebGpuRuntime() => new("onnxruntime_providers_webgpu.dll", null);

    protected override string RecognitionWorkerFileName => "recw.exe";
}
