namespace Core.Services.GPU;

/// <summary>An accelerator's device-local memory occupancy: how much is in use against its budget, both in bytes.</summary>
/// <param name="Used">The device-local bytes currently in use across every device-local heap of the accelerator.</param>
/// <param name="Budget">The device-local bytes the driver reports as available to this process.</param>
public readonly record struct GpuMemoryUse(long Used, long Budget);
