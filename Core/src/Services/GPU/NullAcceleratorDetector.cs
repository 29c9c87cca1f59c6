namespace Core.Services.GPU;

using System.Collections.Generic;
using Core.Services.HardwareProbe;

/// <summary>Detects no accelerators, for hosts where none can be probed.</summary>
public sealed class NullAcceleratorDetector : IAcceleratorDetector
{
    /// <inheritdoc />
    public IReadOnlyList<Accelerator> Detect() => [];

    /// <inheritdoc />
    public IReadOnlyList<GpuMemoryUse> MemoryUse() => [];
}
