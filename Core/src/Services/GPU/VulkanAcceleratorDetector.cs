namespace Core.Services.GPU;

using System.Collections.Generic;
using System.Linq;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;

/// <summary>
/// Lists the host's accelerators over Vulkan: each physical device surfaces once per compute
/// API an ONNX execution provider can reach it through, under both
/// <see cref="ComputeDevice.Vulkan"/> and <see cref="ComputeDevice.WebGpu"/>.
/// </summary>
public sealed class VulkanAcceleratorDetector : IAcceleratorDetector
{
    /// <summary>The API names a device surfaces under, each one a separately orderable device in its own bundle.</summary>
    private static readonly ComputeDevice[] Apis = [ComputeDevice.Vulkan, ComputeDevice.WebGpu];
    private readonly VulkanDevices vulkan;

    /// <summary>Creates a detector over the bundled Vulkan loader.</summary>
    /// <param name="vulkan">Enumerates the host's Vulkan devices.</param>
    public VulkanAcceleratorDetector(VulkanDevices vulkan)
        => this.vulkan = vulkan;

    /// <inheritdoc />
    public IReadOnlyList<Accelerator> Detect()
    {
        var detected = new List<Accelerator>();

        // Devices that are neither integrated nor discrete GPUs are dropped; each remaining device
        // yields one entry per API, so two GPUs give four accelerators, Vulkan and WebGpu for
        // each.
        detected.AddRange(
            this.vulkan.Enumerate()
                .Select(device => (device, kind: KindOf(device)))
                .Where(entry => entry.kind is not null)
                .SelectMany(entry => Apis, (entry, api) => new Accelerator(api, entry.kind!.Value, entry.device.DeviceLocalBytes, entry.device.Name, entry.device.HostVisibleBytes)));

        // Copies into a new collection so callers never hold the working list.
        return [..detected];
    }

    /// <inheritdoc />
    public IReadOnlyList<GpuMemoryUse> MemoryUse()
    {
        var uses = new List<GpuMemoryUse>();

        // Applies the same GPU filter as Detect, then drops devices with no reported usage, so the
        // result can be shorter than the device count and its order need not line up with Detect.
        uses.AddRange(this.vulkan.Enumerate().Where(device => KindOf(device) is not null).Select(device => device.DeviceLocalUse).OfType<GpuMemoryUse>());

        return [..uses];
    }

    /// <summary>Which accelerator kind a Vulkan device class is, or none for a non-GPU or unknown device.</summary>
    private static AcceleratorKind? KindOf(VulkanDevices.Device device) => device.Type switch
    {
        VulkanDevices.DeviceType.IntegratedGpu => AcceleratorKind.Integrated,
        VulkanDevices.DeviceType.DiscreteGpu => AcceleratorKind.Discrete,
        _ => null
    };
}
