namespace Core.Services.HardwareProbe;

using Core.Services.Recognition;

/// <summary>A general-purpose compute accelerator present on the host: the API it would run through, what it is, how much memory it has, and its reported name.</summary>
/// <param name="Device">The compute API the accelerator is reached through.</param>
/// <param name="Kind">Whether the accelerator is integrated or discrete.</param>
/// <param name="MemoryBytes">Dedicated memory in bytes, or <c>0</c> when it is unknown or negligible.</param>
/// <param name="Name">The device name the API reported, empty when unknown.</param>
/// <param name="HostVisibleBytes">Host-visible memory that lives in system RAM rather than on the device, or <c>0</c> when the accelerator does not report it.</param>
public sealed record Accelerator(ComputeDevice Device, AcceleratorKind Kind, long MemoryBytes, string Name, long HostVisibleBytes = 0);
