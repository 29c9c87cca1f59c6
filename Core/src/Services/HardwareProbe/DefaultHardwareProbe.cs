namespace Core.Services.HardwareProbe;

using System;
using System.Collections.Generic;
using Core.Services.GPU;
using NLog;

/// <summary>Collects the host's hardware profile, with <see cref="IAcceleratorDetector"/> supplying the accelerators and <see cref="IPhysicalMemoryProbe"/> the memory figure.</summary>
public sealed class DefaultHardwareProbe : IHardwareProbe
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly IAcceleratorDetector acceleratorDetector;
    private readonly IPhysicalMemoryProbe memoryProbe;
    private readonly ICpuModelProbe cpuModelProbe;

    /// <summary>Creates a probe that gathers hardware facts through the injected detectors.</summary>
    /// <param name="acceleratorDetector">Lists the host's general-purpose accelerators.</param>
    /// <param name="memoryProbe">Reports the host's physical memory.</param>
    /// <param name="cpuModelProbe">Reports the host's CPU model.</param>
    public DefaultHardwareProbe(IAcceleratorDetector acceleratorDetector, IPhysicalMemoryProbe memoryProbe, ICpuModelProbe cpuModelProbe)
    {
        this.acceleratorDetector = acceleratorDetector;
        this.memoryProbe = memoryProbe;
        this.cpuModelProbe = cpuModelProbe;
    }

    /// <inheritdoc />
    public HardwareProfile Detect()
    {
        // Starts empty so a failed detection still yields a profile with no accelerators instead
        // of aborting the whole probe.
        IReadOnlyList<Accelerator> accelerators = Array.Empty<Accelerator>();
        try
        {
            accelerators = this.acceleratorDetector.Detect();
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Accelerator detection failed");
        }

        // Stays null when the probe throws, which the profile treats as an unknown CPU.
        string? cpuModel = null;
        try
        {
            cpuModel = this.cpuModelProbe.GetCpuModel();
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "CPU model detection failed");
        }

        // Memory probing is not guarded here, so an exception from it propagates out of Detect;
        // core count comes straight from the runtime and cannot fail.
        var profile = new HardwareProfile { LogicalCores = Environment.ProcessorCount, CpuModel = cpuModel, TotalPhysicalMemoryBytes = this.memoryProbe.GetTotalPhysicalMemoryBytes(), Accelerators = accelerators };
        // The ":l" format writes the strings without quotes, and a null model or empty accelerator
        // list is logged as readable text rather than blank.
        Log.Info("Detected {LogicalCores} logical cores of {CpuModel:l}, {MemoryBytes} bytes of memory, accelerators: {Accelerators:l}", profile.LogicalCores, profile.CpuModel ?? "an unknown CPU", profile.TotalPhysicalMemoryBytes, accelerators.Count == 0 ? "none" : string.Join("; ", accelerators));

        return profile;
    }
}
