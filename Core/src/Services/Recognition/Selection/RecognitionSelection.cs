using Core.Services.HardwareProbe;
using Core.Services.Recognition.Catalog;

namespace Core.Services.Recognition.Selection;

/// <summary>
/// The preset the recognizer should run, the presets worth offering beside it, and
/// which of those the user has already measured on this machine.
/// </summary>
/// <param name="Recommended">
/// The one to run. <see langword="null"/> when nothing can: a machine with nothing
/// but a GPU the catalog has never heard of, or none at all.
/// </param>
/// <param name="Candidates">
/// The runnable presets in order. When the recognizer fails to load a preset it
/// falls to the next entry, then the one after, until something loads or the list
/// runs out. None is <c>BenchOnly</c>.
/// </param>
/// <param name="Probed">
/// The candidates this machine has a measurement for. The settings list stars
/// these and only these, so a star is one the stopwatch actually confirmed.
/// </param>
public sealed record RecognitionPlan(
    RecognitionPreset? Recommended,
    IReadOnlyList<RecognitionPreset> Candidates,
    IReadOnlySet<PresetId> Probed);

/// <summary>
/// The recognizer's own decision about presets, separate from the hardware tier:
/// the tier is what the pipeline runs at, this is the OCR engine behind it.
/// </summary>
/// <remarks>
/// This never downloads anything and never loads a model. It answers one question
/// on demand, with a probe result in hand or without one, and stays silent the rest
/// of the time: what is the most accurate recognizer this machine can do at an
/// interactive speed.
/// </remarks>
public static class RecognitionSelection
{
    /// <summary>
    /// The floor the recommendation is measured against: a fifty-page document
    /// takes over three minutes below this, which no screening measurement should
    /// be allowed to recommend.
    /// </summary>
    public const double InteractivePagesPerSecond = 0.25;

    /// <summary>
    /// The share of a Vulkan device's memory a candidate may claim for itself.
    /// A recognizer that fills a device completely passes its probe and then fails
    /// the first real page, which reads to the user as an app that does not work.
    /// </summary>
    public const double GpuMemoryBudget = 0.8;

    /// <summary>
    /// Accuracies this close rank as one. Above the interactive floor the two
    /// differ by well under the gap between a word read and a word merged into the
    /// next one, and ranking on a measurement's last decimal would put a different
    /// preset on top of nearly every machine while saying nothing about any of them.
    /// Below the floor there is nothing to rank by at all: those presets are what a
    /// machine that cannot meet it is still offered, and they stay in speed order.
    /// </summary>
    public const double AccuracyStep = 0.005;

    /// <summary>A megabyte, the unit the catalog writes memory in.</summary>
    const double BytesPerMb = 1024.0 * 1024.0;

    /// <summary>
    /// Plan which recognizer to run and which candidates to fall through. A
    /// <paramref name="preferred"/> pin moves its own preset to the front of
    /// <see cref="RecognitionPlan.Candidates"/> when it is runnable and is left out
    /// of them when it is not; unless it is unknown or <c>BenchOnly</c>, it is the
    /// recommendation either way.
    /// </summary>
    /// <remarks>
    /// Among presets that can hold the promise, use the one with the best measured
    /// accuracy at an interactive speed; where accuracies are within a step, use
    /// whichever preset is fastest. Each preset is taken only when a hardware rule
    /// admits it, <c>BenchOnly</c> recognizers are never admitted, and the catalog's
    /// floors are availability bars rather than measured speeds, so a probe result
    /// always beats the nominal value here.
    /// </remarks>
    public static RecognitionPlan Plan(
        IReadOnlyList<Accelerator> accelerators,
        RecognitionCatalog catalog,
        IReadOnlySet<PresetId> runnable,
        PresetId? preferred,
        IReadOnlyList<SpeedProbeResult>? probed = null)
    {
        // Interactive presets sort ahead of the rest. Among them, accuracy is compared in whole
        // steps, for example 0.912 / 0.005 = 182.4, which rounds to 182, and 0.914 gives 182.8,
        // which rounds to 183. Below the floor, speed is the only order.
        var ranked = catalog.Presets
            .Select(preset => Rate(preset, ProbeOf(preset, probed ?? []), accelerators, catalog.Basis))
            .OfType<Rated>()
            .OrderByDescending(IsInteractive)
            .ThenByDescending(rated => IsInteractive(rated)
                ? Math.Round(rated.Preset.Measurement.Accuracy / AccuracyStep)
                : rated.PagesPerSecond)
            .ThenByDescending(rated => rated.PagesPerSecond)
            .ToList();

        // An id the catalog cannot find leaves no pin, and the plan then follows the ranking
        // alone.
        var pinned = preferred is { } id ? catalog.Find(id) : null;
        // A BenchOnly pin is dropped entirely, so it neither leads the candidates nor becomes the
        // recommendation.
        RecognitionPreset? pinnedPreset = pinned is null || pinned.BenchOnly
            ? null
            : pinned;

        // A pin the user chose always shadows the planner's own measurements. It
        // is the way out when a preset merges blocks on a specific machine,
        // which the measured speed does not show, so the only place left to say
        // so is the choice itself.
        IEnumerable<RecognitionPreset> ordered = pinnedPreset is not null && runnable.Contains(pinnedPreset.Id)
            ? [pinnedPreset]
            : [];
        // This skips the pinned preset's own ranked entry so it appears only once. Every preset
        // outside the runnable set is left out, whatever its rank.
        ordered = ordered.Concat(
            ranked.Select(rated => rated.Preset)
                .Where(preset => preset != pinnedPreset && runnable.Contains(preset.Id)));

        // The pin is the recommendation whether or not it is runnable yet;
        // without one, the top of the ranking is.
        var head = pinnedPreset ?? ranked.FirstOrDefault()?.Preset;
        // Materialized once here so the returned list does not re-run the ranking query each time
        // it is enumerated.
        IReadOnlyList<RecognitionPreset> candidates = [.. ordered];

        // The settings list stars only presets rated from a probe result: a
        // number from the catalog was not measured on this machine.
        var probedIds = ranked
            .Where(rated => rated.Probed)
            .Select(rated => rated.Preset.Id)
            .ToHashSet();

        // Head may be a pin that is not runnable, and so absent from Candidates. Candidates can
        // also be empty while Head is set.
        return new RecognitionPlan(head, candidates, probedIds);
    }

    /// <summary>
    /// The boundary counts as interactive: exactly 0.25 pages per second passes.
    /// </summary>
    static bool IsInteractive(Rated rated) =>
        rated.PagesPerSecond >= InteractivePagesPerSecond;

    /// <summary>
    /// The successful probe of this exact build, or none. A result for the same
    /// preset name measured against a different package hash does not count: the
    /// catalog rotated since the stopwatch ran.
    /// </summary>
    static SpeedProbeResult? ProbeOf(RecognitionPreset preset, IReadOnlyList<SpeedProbeResult> probed) =>
        probed.FirstOrDefault(result => result.Failure is null && result.IsFor(preset));

    /// <summary>
    /// One preset against the machine, or nothing when it cannot meet its own
    /// requirements there.
    /// </summary>
    /// <remarks>
    /// Every GPU the preset needs must hold its measured peak within budget: this
    /// machine's probe when there is one, otherwise the catalog's own measurement,
    /// which only speaks for the kind of GPU it was taken on.
    /// </remarks>
    static Rated? Rate(
        RecognitionPreset preset,
        SpeedProbeResult? probe,
        IReadOnlyList<Accelerator> accelerators,
        MeasurementBasis? basis)
    {
        // Without a measurement basis no preset can be judged, so every preset is rejected and
        // only a pin can still be recommended.
        if (preset.BenchOnly || preset.Measurement is not { } measurement || basis is null) return null;

        // A hybrid with a VLM also needs Vulkan, so each required device must be satisfied on its
        // own.
        foreach (var device in RequiredDevices(preset))
        {
            // The CPU has no memory budget here, so it never rules a preset out.
            if (device == ComputeDevice.Cpu) continue;

            // One matching accelerator that fits is enough for this device.
            var fits = accelerators.Any(accelerator =>
            {
                // An accelerator of a different device cannot host this part of the preset.
                if (accelerator.Device != device) return false;

                // This build on this machine, when there is one to ask, with the
                // catalog's peak standing in when the probe has no GPU figure.
                if (probe is not null)
                {
                    // A probe without a GPU figure borrows the catalog peak, and that peak is then
                    // applied to any GPU kind.
                    var used = probe.GpuMemoryMb ?? measurement.PeakVramMb;
                    // With neither figure available, there is nothing to check against the budget,
                    // so the preset does not fit here.
                    return used is { } mb && mb <= Budget(accelerator);
                }

                // Otherwise the catalog's measurement, and only on the kind of
                // GPU it was taken on.
                if (accelerator.Kind != basis.GpuKind) return false;
                // A catalog measurement with no peak cannot prove a fit, so the preset is
                // rejected.
                return measurement.PeakVramMb is { } fallback && fallback <= Budget(accelerator);
            });

            // One unmet device disqualifies the whole preset.
            if (!fits) return null;
        }

        // A probe's rate replaces the catalog floor, and Probed records which of the two was used.
        return new Rated(preset, probe?.PagesPerSecond ?? measurement.PagesPerSecond, probe is not null);
    }

    /// <summary>
    /// How many megabytes of a GPU a candidate may claim: the budget share of its
    /// memory, and for an integrated GPU of the host-visible memory it shares too.
    /// </summary>
    static double Budget(Accelerator accelerator) =>
        (accelerator.Kind == AcceleratorKind.Integrated
            ? accelerator.MemoryBytes + accelerator.HostVisibleBytes
            : accelerator.MemoryBytes) * GpuMemoryBudget / BytesPerMb;

    /// <summary>Every device a preset's process would try to take.</summary>
    internal static IEnumerable<ComputeDevice> RequiredDevices(RecognitionPreset preset) =>
        preset.Engine is HybridSpec { Vlm: not null }
            ? [preset.Device, ComputeDevice.Vulkan]
            : [preset.Device];

    /// <summary>
    /// A preset this machine can run, and how fast. <c>Probed</c> is what lets the
    /// settings screen put a star next to a speed instead of a margin of error: a
    /// number from the catalog was not measured anywhere near a user.
    /// </summary>
    sealed record Rated(RecognitionPreset Preset, double PagesPerSecond, bool Probed);
}
