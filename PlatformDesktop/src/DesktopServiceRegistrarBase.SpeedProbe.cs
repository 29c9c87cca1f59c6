using Core.Queue;
using Core.Services.GPU;
using Core.Services.Notifications;
using Core.Services.Recognition;
using Core.Services.Recognition.Selection;
using Splat;

namespace Platform.Desktop;

internal abstract partial class DesktopServiceRegistrarBase
{
    /// <summary>
    /// The speed probe: it starts recognition through the engine factory, keeps its results in the shared
    /// store, runs between queue jobs (the queue is resolved when a probe runs, since the queue itself
    /// depends on recognition), reads GPU memory from the detector and lowers its thread the platform's way.
    /// </summary>
    private SpeedProbeService CreateSpeedProbeService(
        RecognitionEngineFactory factory,
        SpeedProbeStore probeResults,
        IAcceleratorDetector acceleratorDetector) =>
        new(
            factory.CreateAsync,
            probeResults,
            work => Locator.Current.GetService<ProcessingQueue>()!.RunBetweenJobsAsync(work),
            Locator.Current.GetService<IToastService>(),
            gpuMemory: acceleratorDetector.MemoryUse,
            lowerThreadPriority: LowerThreadPriority);
}
