using Core.Services.HardwareProbe;

namespace Core.Services.Recognition.Selection;

/// <summary>
/// A machine's saved speed probe: the <see cref="Fingerprint"/> of the <c>HardwareProfile</c> it
/// was measured against and the <see cref="Results"/> of timing this machine's models on its own
/// accelerators. Its results are only returned by <see cref="ResultsFor"/> while that fingerprint
/// still matches; a stale probe — a different hardware profile — simply is not returned.
/// </summary>
public sealed record StoredSpeedProbe(string Fingerprint, IReadOnlyList<SpeedProbeResult> Results)
{
    /// <summary>
    /// The fingerprint of the hardware profile to key a probe by: the CPU model and logical-core
    /// count, followed by the profile's accelerators (<c>HardwareProfile.Accelerators</c> — kind,
    /// device, name, memory) sorted, all joined with "; ". Sorted so the accelerator <i>order</i>
    /// the profile happened to use is not part of the identity — only the set is.
    /// </summary>
    public static string FingerprintOf(HardwareProfile machine)
    {
        // Each accelerator becomes one invariant-culture string, so memory sizes never pick up
        // locale digit grouping and the same hardware yields the same text on every machine
        // setting. Ordinal ordering keeps the sort independent of culture too.
        var accelerators = machine.Accelerators
            .Select(accelerator =>
                FormattableString.Invariant(
                    $"{accelerator.Device} {accelerator.Kind} '{accelerator.Name}' {accelerator.MemoryBytes}"))
            .Order(StringComparer.Ordinal);

        // The CPU entry is prepended after sorting, so it always leads the fingerprint; with no
        // accelerators the fingerprint is just the CPU entry, e.g. "CPU 'X' 8 cores".
        return string.Join(
            "; ",
            accelerators.Prepend(
                FormattableString.Invariant($"CPU '{machine.CpuModel}' {machine.LogicalCores} cores")));
    }

    /// <summary>
    /// <c>Results</c> when <c>Fingerprint</c> is the fingerprint of <c>machine</c> — so a probe
    /// measured against a different machine comes back empty, not as timings of the wrong
    /// hardware.
    /// </summary>
    public IReadOnlyList<SpeedProbeResult> ResultsFor(HardwareProfile machine) =>
        Fingerprint == FingerprintOf(machine)
            ? Results
            : [];
}
