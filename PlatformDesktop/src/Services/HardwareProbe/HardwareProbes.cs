/*
 * Reads hardware facts on Unix-like desktops from what the system exposes. Total memory comes from
 * /proc/meminfo, falling back to the runtime's estimate. The CPU model comes from /proc/cpuinfo on
 * Linux and from sysctl on macOS. Each probe stands alone and keeps no state.
 */
using System.Diagnostics;
using Core.Services.HardwareProbe;

namespace Platform.Desktop.Services.HardwareProbe;

/// <summary>Total physical memory from /proc/meminfo (MemTotal, in kB), or the runtime's estimate without it.</summary>
internal sealed class LinuxPhysicalMemoryProbe : IPhysicalMemoryProbe
{
    public long GetTotalPhysicalMemoryBytes()
    {
        try
        {
            foreach (string line in File.ReadLines("/proc/meminfo"))
            {
                if (!line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: "MemTotal:       16318480 kB" splits into ["16318480", "kB"], giving
                // 16318480 × 1024 bytes. A value that does not parse keeps the scan going, and a
                // file with no MemTotal ends in the fallback.
                var parts = line["MemTotal:".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && long.TryParse(parts[0], out long kilobytes))
                {
                    return kilobytes * 1024;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // This is also reached when the file cannot be read.
        return FallbackPhysicalMemoryProbe.GetFallbackTotalPhysicalMemoryBytes();
    }
}

/// <summary>The CPU model from /proc/cpuinfo: "model name" on x86, "Hardware" or "Model" on ARM.</summary>
internal sealed class LinuxCpuModelProbe : ICpuModelProbe
{
    private static readonly string[] Keys = ["model name", "Hardware", "Model"];

    public string GetCpuModel()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadLines("/proc/cpuinfo"))
        {
            int colon = line.IndexOf(':');
            // Skips lines with no colon, and lines whose colon comes first and so would give an
            // empty key.
            if (colon <= 0)
            {
                continue;
            }

            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (value.Length > 0)
            {
                // TryAdd keeps the first value for each key, so when the file repeats keys once
                // per processor, the first processor's value wins.
                values.TryAdd(key, value);
            }
        }

        // The order of Keys is the priority order. If none of the keys has a value, the result is
        // an empty string.
        return Keys.Select(key => values.GetValueOrDefault(key)).FirstOrDefault(value => value is not null) ?? string.Empty;
    }
}

/// <summary>The CPU model that sysctl reports on macOS (machdep.cpu.brand_string); empty where there is none.</summary>
internal sealed class MacOsCpuModelProbe : ICpuModelProbe
{
    public string GetCpuModel()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sysctl", ["-n", "machdep.cpu.brand_string"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null)
            {
                return string.Empty;
            }

            // Standard output is read to the end before the wait. The wait is then capped at 2000
            // ms, and the output is used only if the process has exited with code 0.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(2000);
            return process.HasExited && process.ExitCode == 0 ? output : string.Empty;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return string.Empty;
        }
    }
}
