/*
 * Reports detected accelerators and their GPU memory use, both as read-only lists from synchronous
 * calls.
 */
using System.Collections.Generic;
using Core.Services.HardwareProbe;

namespace Core.Services.GPU;

public interface IAcceleratorDetector
{
    IReadOnlyList<Accelerator> Detect();
    IReadOnlyList<GpuMemoryUse> MemoryUse();
}
