/*
 * Supplies a machine identity for each platform. Linux reads the first non-empty machine-id file,
 * macOS parses IOPlatformUUID from ioreg's output, and any other system fails. A successful read
 * pairs the id with the host name and a platform label. Every source returns an empty legacy id,
 * and failures surface as PlatformNotSupportedException.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Core.Platform;

namespace Platform.Desktop.Services.MachineIdentity;

/// <summary>The Linux machine identity: the systemd/D-Bus machine id and the host name.</summary>
internal sealed class LinuxMachineIdentitySource : IPlatformMachineIdentitySource
{
    /// <summary>
    /// Checked in this order: the systemd file first, then the D-Bus copy.
    /// </summary>
    private static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    public async Task<PlatformMachineIdentity> ReadAsync(CancellationToken ct)
    {
        foreach (string file in MachineIdFiles)
        {
            if (!File.Exists(file))
            {
                continue;
            }

            // Trimmed because the file ends with a newline. A file that is empty after trimming is
            // skipped, as if it were absent.
            string id = (await File.ReadAllTextAsync(file, ct).ConfigureAwait(false)).Trim();
            if (id.Length > 0)
            {
                return new PlatformMachineIdentity(id, Environment.MachineName, "Linux");
            }
        }

        // Reached when neither file exists or both are empty.
        throw new PlatformNotSupportedException("This system has no machine id (/etc/machine-id).");
    }

    /// <summary>Linux has no legacy source.</summary>
    public Task<string> ReadLegacyIdAsync(CancellationToken ct) => Task.FromResult(string.Empty);
}

/// <summary>The macOS machine identity: the platform UUID that ioreg reports, and the host name.</summary>
internal sealed partial class MacOsMachineIdentitySource : IPlatformMachineIdentitySource
{
    public async Task<PlatformMachineIdentity> ReadAsync(CancellationToken ct)
    {
        // A null from Process.Start is turned into PlatformNotSupportedException through the ??
        // operator.
        using var process = Process.Start(new ProcessStartInfo("ioreg", ["-rd1", "-c", "IOPlatformExpertDevice"])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new PlatformNotSupportedException("ioreg could not be started.");
        // Standard output is read before waiting, so the process cannot stall on a full output
        // pipe.
        string output = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        // Example: a line such as "IOPlatformUUID" = "X" matches, and group 1 captures X, the text
        // between the quotes.
        var match = PlatformUuid().Match(output);
        if (!match.Success)
        {
            throw new PlatformNotSupportedException("ioreg reported no IOPlatformUUID.");
        }

        return new PlatformMachineIdentity(match.Groups[1].Value, Environment.MachineName, "macOS");
    }

    public Task<string> ReadLegacyIdAsync(CancellationToken ct) => Task.FromResult(string.Empty);

    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex PlatformUuid();
}

/// <summary>For systems with no known machine identity: reading one fails, and there is no legacy id.</summary>
internal sealed class UnsupportedMachineIdentitySource : IPlatformMachineIdentitySource
{
    /// <summary>
    /// The failure is returned as a faulted task rather than thrown at the call, so callers see it
    /// when they await.
    /// </summary>
    public Task<PlatformMachineIdentity> ReadAsync(CancellationToken ct) =>
        Task.FromException<PlatformMachineIdentity>(new PlatformNotSupportedException("This system offers no machine identity."));

    public Task<string> ReadLegacyIdAsync(CancellationToken ct) => Task.FromResult(string.Empty);
}
