namespace Core.Services.HardwareProbe;

using System.Collections.Generic;

/// <summary>The host hardware relevant to performance: logical core count, the CPU model, total physical memory, and the general-purpose compute accelerators present.</summary>
public sealed record HardwareProfile
{
    /// <summary>The number of logical processor cores, as <see cref="System.Environment.ProcessorCount"/> reports.</summary>
    public required int LogicalCores { get; init; }

    /// <summary>The CPU model name, or <see langword="null"/> when it is unknown.</summary>
    public string? CpuModel { get; init; }

    /// <summary>The total physical memory in bytes.</summary>
    public required long TotalPhysicalMemoryBytes { get; init; }

    /// <summary>The general-purpose compute accelerators detected: GPU runtimes the app can run work on.</summary>
    public required IReadOnlyList<Accelerator> Accelerators { get; init; }
}
