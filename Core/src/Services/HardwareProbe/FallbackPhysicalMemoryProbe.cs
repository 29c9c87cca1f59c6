namespace Core.Services.HardwareProbe;

using System;
using NLog;

/// <summary>The fallback physical memory probe, estimating total physical memory from the runtime's GC memory information.</summary>
/// <remarks>Memory reported by <see cref="GCMemoryInfo.TotalAvailableMemoryBytes"/> may be less than the actual physical memory of the system. This probe is a fallback that provides a rough estimate when no specific platform probe is available.</remarks>
public sealed class FallbackPhysicalMemoryProbe : IPhysicalMemoryProbe
{
    /// <inheritdoc />
    public long GetTotalPhysicalMemoryBytes() => GetFallbackTotalPhysicalMemoryBytes();

    /// <summary>Gets the fallback total physical memory in bytes, from GC memory information.</summary>
    /// <returns>The total available memory in bytes, as reported by the runtime.</returns>
    public static long GetFallbackTotalPhysicalMemoryBytes()
        => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
}
