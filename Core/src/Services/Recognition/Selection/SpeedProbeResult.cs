using Core.Services.Recognition.Catalog;

namespace Core.Services.Recognition.Selection;

/// <summary>
/// One preset, timed on a single page of a sample the catalog ships, on this machine.
/// </summary>
/// <remarks>
/// The catalog's speed figures are floors: true for every machine the floor was
/// written for, and about nobody's machine. A stopwatch on this machine is the number
/// that decides what runs there, which at document count is the difference between a
/// wait measured in seconds and one measured in hours.
/// </remarks>
/// <remarks>
/// One page and no more: a second page would be a second number for the same job
/// rather than a better one.
/// </remarks>
public sealed record SpeedProbeResult(
    /// <summary>The preset that was warmed and timed.</summary>
    string Preset,
    /// <summary>
    /// The seal of the package the stopwatch ran. A result only answers the package it
    /// was measured on: a preset name can be given to a replaced package. Match with
    /// <see cref="IsFor"/>, never on the name alone.
    /// </summary>
    string DefinitionHash,
    /// <summary>The measured sustained rate.</summary>
    double PagesPerSecond,
    /// <summary>
    /// The worker process's peak memory across this run, CPU and GPU. Not a GPU
    /// figure; that is <see cref="GpuMemoryMb"/>.
    /// </summary>
    double PeakMemoryMb,
    /// <summary>
    /// What went wrong, when something did. A failed result is not a reading to use.
    /// </summary>
    string? Failure = null,
    /// <summary>The warm-up's cost, kept beside the per-page rate.</summary>
    double LoadSeconds = 0d,
    /// <summary>
    /// The driver's own count of memory this process handed the GPU, across the whole
    /// run, or nothing where that has nothing real to say.
    /// </summary>
    double? GpuMemoryMb = null)
{
    /// <summary>
    /// Whether this result was measured against the same package the catalog
    /// describes: identity rather than the name.
    /// </summary>
    public bool IsFor(RecognitionPreset preset) =>
        Preset == preset.Id.Value && DefinitionHash == preset.DefinitionHash;
}
