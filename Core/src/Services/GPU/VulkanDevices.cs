/*
 * Lists Vulkan physical devices by opening the loader library once, resolving every entry point
 * through vkGetInstanceProcAddr, creating a short-lived instance and reading each device's
 * properties and memory properties from raw byte buffers at fixed C offsets. Enumerate takes the
 * cached library handle and returns an empty list when it is zero or when any exception other than
 * OutOfMemoryException is thrown. EnumerateDevices sums the heap sizes, asking HostCanMap about
 * heaps that are not device-local. When the instance is 1.1 or later and the device lists the
 * budget extension, ReadBudget chains a budget struct into the properties2 query. The instance is
 * destroyed in a finally block once it exists.
 */
using System.Runtime.InteropServices;
using System.Text;
using Core.Services.GPU;
using NLog;

namespace Core.Services.Recognition;

/// <summary>
/// Lists the host's Vulkan physical devices through the Vulkan loader: each device's name, class, memory
/// sizes and, where the driver reports it, its current device-local memory use against its budget. The
/// loader is opened on the first enumeration; where it is missing or no instance can be made, no device
/// is reported.
/// </summary>
public sealed unsafe class VulkanDevices
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Vulkan result codes; VK_INCOMPLETE means the caller's array was too small, and the entries
    /// written are still used.
    /// </summary>
    private const int VkSuccess = 0;
    private const int VkIncomplete = 5;
    private const int StructureTypeApplicationInfo = 0;
    private const int StructureTypeInstanceCreateInfo = 1;
    /// <summary>
    /// sType values of the extended memory-properties struct and of the budget struct chained
    /// behind it.
    /// </summary>
    private const int StructureTypeMemoryProperties2 = 1000059006;
    private const int StructureTypeMemoryBudgetProperties = 1000237000;
    /// <summary>
    /// Heap flag for device-local memory and memory-type flag for host-visible memory, as Vulkan
    /// defines them.
    /// </summary>
    private const uint MemoryHeapDeviceLocal = 0x1;
    private const uint MemoryPropertyHostVisible = 0x2;
    /// <summary>
    /// Sizes of the fixed arrays in the Vulkan memory struct; counts from the driver are clamped to
    /// these so reads stay inside the buffers.
    /// </summary>
    private const int MaxMemoryTypes = 32;
    private const int MaxMemoryHeaps = 16;
    private const string MemoryBudgetExtension = "VK_EXT_memory_budget";
    /// <summary>
    /// Vulkan packs a version as major &lt;&lt; 22 | minor &lt;&lt; 12, so this is 1.1, and 1u
    /// &lt;&lt; 22 alone is 1.0.
    /// </summary>
    private static readonly uint ApiVersion11 = (1u << 22) | (1u << 12);

    private readonly string _libraryName;
    /// <summary>
    /// ExecutionAndPublication runs Load once across threads and caches a zero handle too, so a
    /// missing loader is not retried.
    /// </summary>
    private readonly Lazy<IntPtr> _library;

    /// <param name="libraryName">The Vulkan loader's file name, e.g. <c>libvulkan.so.1</c>.</param>
    public VulkanDevices(string libraryName)
    {
        _libraryName = libraryName;
        _library = new Lazy<IntPtr>(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The class of a physical device, as Vulkan numbers it.</summary>
    public enum DeviceType
    {
        Other = 0,
        IntegratedGpu = 1,
        DiscreteGpu = 2,
        VirtualGpu = 3,
        Cpu = 4,
    }

    /// <summary>One physical device.</summary>
    /// <param name="Name">The name the driver reports.</param>
    /// <param name="Type">The device class.</param>
    /// <param name="DeviceLocalBytes">The size of the device-local heaps together.</param>
    /// <param name="HostVisibleBytes">The size of the heaps outside device-local memory that the host can map.</param>
    /// <param name="DeviceLocalUse">Use and budget of the device-local heaps, or null where the driver lacks VK_EXT_memory_budget.</param>
    public sealed record Device(string Name, DeviceType Type, long DeviceLocalBytes, long HostVisibleBytes, GpuMemoryUse? DeviceLocalUse);

    /// <summary>Enumerates the devices now; the memory use is read afresh on every call.</summary>
    public IReadOnlyList<Device> Enumerate()
    {
        var library = _library.Value;
        if (library == IntPtr.Zero)
        {
            return [];
        }

        try
        {
            return EnumerateDevices(library);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed native lookup or call yields no devices rather than an error to the caller.
            Log.Warn(exception, "Vulkan device enumeration failed");
            return [];
        }
    }

    private IntPtr Load()
    {
        if (NativeLibrary.TryLoad(_libraryName, out var handle))
        {
            return handle;
        }

        Log.Info("Vulkan loader {0} is not available", _libraryName);
        return IntPtr.Zero;
    }

    private static IReadOnlyList<Device> EnumerateDevices(IntPtr library)
    {
        var getInstanceProcAddr = (delegate* unmanaged<IntPtr, byte*, IntPtr>)NativeLibrary.GetExport(library, "vkGetInstanceProcAddr");
        // Defaults to 1.0; vkEnumerateInstanceVersion is resolved only from 1.1 loaders, so a null
        // pointer keeps the default.
        uint apiVersion = (1u << 22);
        var enumerateVersion = (delegate* unmanaged<uint*, int>)Proc(getInstanceProcAddr, IntPtr.Zero, "vkEnumerateInstanceVersion");
        if (enumerateVersion != null && enumerateVersion(&apiVersion) != VkSuccess)
        {
            // A failed call may have written the variable, so the 1.0 default is restored.
            apiVersion = 1u << 22;
        }

        var createInstance = (delegate* unmanaged<void*, void*, IntPtr*, int>)Proc(getInstanceProcAddr, IntPtr.Zero, "vkCreateInstance");
        if (createInstance == null)
        {
            return [];
        }

        var appName = Encoding.ASCII.GetBytes(AppConstants.StorageFolderName + "\0");
        IntPtr instance;
        fixed (byte* name = appName)
        {
            // The requested version is clamped to 1.1 at most: a 1.3 loader gets 1.1, a 1.0 loader
            // gets 1.0.
            var app = new ApplicationInfo
            {
                SType = StructureTypeApplicationInfo,
                ApplicationName = name,
                ApiVersion = apiVersion >= ApiVersion11 ? ApiVersion11 : 1u << 22,
            };
            var create = new InstanceCreateInfo { SType = StructureTypeInstanceCreateInfo, ApplicationInfo = &app };
            // All other create-info fields stay zero, so no layers or extensions are enabled.
            if (createInstance(&create, null, &instance) != VkSuccess)
            {
                Log.Info("No Vulkan instance could be created");
                return [];
            }
        }

        // Resolved before the try block so the finally block can destroy the instance on every
        // path out.
        var destroyInstance = (delegate* unmanaged<IntPtr, void*, void>)Proc(getInstanceProcAddr, instance, "vkDestroyInstance");
        try
        {
            var enumerateDevices = (delegate* unmanaged<IntPtr, uint*, IntPtr*, int>)Proc(getInstanceProcAddr, instance, "vkEnumeratePhysicalDevices");
            var getProperties = (delegate* unmanaged<IntPtr, byte*, void>)Proc(getInstanceProcAddr, instance, "vkGetPhysicalDeviceProperties");
            var getMemory = (delegate* unmanaged<IntPtr, byte*, void>)Proc(getInstanceProcAddr, instance, "vkGetPhysicalDeviceMemoryProperties");
            // Stays null on a 1.0 instance, which turns off budget reading for every device.
            var getMemory2 = apiVersion >= ApiVersion11
                ? (delegate* unmanaged<IntPtr, void*, void>)Proc(getInstanceProcAddr, instance, "vkGetPhysicalDeviceMemoryProperties2")
                : null;
            var enumerateExtensions = (delegate* unmanaged<IntPtr, byte*, uint*, byte*, int>)Proc(getInstanceProcAddr, instance, "vkEnumerateDeviceExtensionProperties");

            uint count = 0;
            // Two-call pattern: the first call only fills count, and zero devices ends the listing
            // early.
            if (enumerateDevices(instance, &count, null) != VkSuccess || count == 0)
            {
                return [];
            }

            var handles = new IntPtr[count];
            fixed (IntPtr* handlesPointer = handles)
            {
                // The second call may lower count, and the loop below uses that lowered value.
                int result = enumerateDevices(instance, &count, handlesPointer);
                if (result is not (VkSuccess or VkIncomplete))
                {
                    return [];
                }
            }

            // Both native buffers are stack-allocated once and reused for each device.
            var devices = new List<Device>((int)count);
            // VkPhysicalDeviceProperties is 824 bytes; deviceType sits at 16 and deviceName[256] at 20.
            var properties = stackalloc byte[1024];
            // VkPhysicalDeviceMemoryProperties: typeCount, 32 types of (flags, heap), heapCount at 260, heaps from 264.
            var memory = stackalloc byte[520];
            for (int index = 0; index < count; index++)
            {
                var handle = handles[index];
                // Cleared so that no bytes from the previous device remain in the buffer.
                new Span<byte>(properties, 1024).Clear();
                getProperties(handle, properties);
                var type = (DeviceType)(*(int*)(properties + 16));
                var name = Marshal.PtrToStringUTF8((IntPtr)(properties + 20)) ?? string.Empty;

                getMemory(handle, memory);
                var typeCount = Math.Min(*(uint*)memory, MaxMemoryTypes);
                var heapCount = Math.Min(*(uint*)(memory + 260), MaxMemoryHeaps);
                long deviceLocal = 0, hostVisible = 0;
                var deviceLocalHeaps = new bool[heapCount];
                // Each heap entry is 16 bytes from offset 264: an 8-byte size, then 4-byte flags.
                for (int heap = 0; heap < heapCount; heap++)
                {
                    var size = *(long*)(memory + 264 + heap * 16);
                    var flags = *(uint*)(memory + 264 + heap * 16 + 8);
                    deviceLocalHeaps[heap] = (flags & MemoryHeapDeviceLocal) != 0;
                    // A heap counts toward exactly one total, device-local or host-visible. For
                    // example, an 8 GiB device-local heap and a 16 GiB mappable system heap give 8
                    // GiB and 16 GiB.
                    if (deviceLocalHeaps[heap])
                    {
                        deviceLocal += size;
                    }
                    else if (HostCanMap(memory, typeCount, heap))
                    {
                        hostVisible += size;
                    }
                }

                GpuMemoryUse? use = null;
                // Budget reading needs the 1.1 entry point, the extension enumerator and the
                // extension on this device.
                if (getMemory2 != null && enumerateExtensions != null && HasExtension(enumerateExtensions, handle, MemoryBudgetExtension))
                {
                    use = ReadBudget(getMemory2, handle, deviceLocalHeaps);
                }

                devices.Add(new Device(name, type, deviceLocal, hostVisible, use));
            }

            return devices;
        }
        finally
        {
            if (destroyInstance != null)
            {
                destroyInstance(instance, null);
            }
        }
    }

    private static bool HostCanMap(byte* memory, uint typeCount, int heap)
    {
        // Memory types start at offset 4, 8 bytes each: flags, then heap index. A heap is mappable
        // when any type on it is host-visible.
        for (int type = 0; type < typeCount; type++)
        {
            var flags = *(uint*)(memory + 4 + type * 8);
            var heapIndex = *(uint*)(memory + 4 + type * 8 + 4);
            if (heapIndex == heap && (flags & MemoryPropertyHostVisible) != 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasExtension(delegate* unmanaged<IntPtr, byte*, uint*, byte*, int> enumerate, IntPtr device, string extension)
    {
        uint count = 0;
        // The first call counts the extensions; none at all means the extension is absent.
        if (enumerate(device, null, &count, null) != VkSuccess || count == 0)
        {
            return false;
        }

        // VkExtensionProperties: extensionName[256], specVersion.
        var buffer = new byte[count * 260];
        // The buffer is sized from the first count, and the second call may lower count, so the
        // loop reads only the written entries.
        fixed (byte* pointer = buffer)
        {
            if (enumerate(device, null, &count, pointer) is not (VkSuccess or VkIncomplete))
            {
                return false;
            }

            for (int index = 0; index < count; index++)
            {
                if (Marshal.PtrToStringUTF8((IntPtr)(pointer + index * 260)) == extension)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static GpuMemoryUse ReadBudget(delegate* unmanaged<IntPtr, void*, void> getMemory2, IntPtr device, bool[] deviceLocalHeaps)
    {
        // The driver fills this struct through the pNext chain; each heap index has one budget and
        // one usage value.
        var budget = new MemoryBudgetProperties { SType = StructureTypeMemoryBudgetProperties };
        // VkPhysicalDeviceMemoryProperties2: sType, pNext, then the 520-byte properties.
        var properties = stackalloc byte[16 + 520];
        *(int*)properties = StructureTypeMemoryProperties2;
        *(void**)(properties + 8) = &budget;
        // Only the chained budget is read afterwards; the base properties in the buffer are
        // ignored.
        getMemory2(device, properties);
        long used = 0, available = 0;
        // Only heaps that getMemory marked device-local are summed, matched by heap index. Usage 2
        // and 3 GiB on two device-local heaps give 5 GiB used.
        for (int heap = 0; heap < deviceLocalHeaps.Length; heap++)
        {
            if (deviceLocalHeaps[heap])
            {
                used += budget.HeapUsage[heap];
                available += budget.HeapBudget[heap];
            }
        }

        return new GpuMemoryUse(used, available);
    }

    private static IntPtr Proc(delegate* unmanaged<IntPtr, byte*, IntPtr> getInstanceProcAddr, IntPtr instance, string name)
    {
        // The name is null-terminated for C and pinned while the loader reads it.
        var bytes = Encoding.ASCII.GetBytes(name + "\0");
        fixed (byte* pointer = bytes)
        {
            return getInstanceProcAddr(instance, pointer);
        }
    }

    /// <summary>
    /// Sequential layout mirrors the Vulkan C struct field by field, so pointers and counts fall at
    /// the offsets the loader expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ApplicationInfo
    {
        public int SType;
        public void* Next;
        public byte* ApplicationName;
        public uint ApplicationVersion;
        public byte* EngineName;
        public uint EngineVersion;
        public uint ApiVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InstanceCreateInfo
    {
        public int SType;
        public void* Next;
        public uint Flags;
        public ApplicationInfo* ApplicationInfo;
        public uint EnabledLayerCount;
        public byte** EnabledLayerNames;
        public uint EnabledExtensionCount;
        public byte** EnabledExtensionNames;
    }

    /// <summary>
    /// Both arrays hold MaxMemoryHeaps entries, with the budget array before the usage array,
    /// matching the Vulkan struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBudgetProperties
    {
        public int SType;
        public void* Next;
        public fixed long HeapBudget[MaxMemoryHeaps];
        public fixed long HeapUsage[MaxMemoryHeaps];
    }
}
