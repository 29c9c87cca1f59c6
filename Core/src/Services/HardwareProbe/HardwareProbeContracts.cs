/*
 * Declares synchronous probes for the CPU model string, total physical memory in bytes as a long,
 * and a whole HardwareProfile.
 */
namespace Core.Services.HardwareProbe;

public enum AcceleratorKind
{
    Discrete = 0,
    Integrated = 1,
}

public interface ICpuModelProbe
{
    string GetCpuModel();
}

public interface IHardwareProbe
{
    HardwareProfile Detect();
}

public interface IPhysicalMemoryProbe
{
    long GetTotalPhysicalMemoryBytes();
}
